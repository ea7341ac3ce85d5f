/*
 * An example host that plays the mod loader's and the game's part in a few lines: it loads the
 * plug-in as the loader does, opens the main menu and the local player, who holds two one-handed
 * axes and faces a target, equips the pair, swings once with the hit event, presses the swap key
 * for one frame and prints what came of each step.
 */
using DualWieldCore;
using UnityEngine;

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
new GameObject("Main menu").AddComponent<FejdStartup>();

var body = new GameObject("Player");
body.AddComponent<ZNetView>();
var animator = body.AddComponent<Animator>();
body.AddComponent<CharacterAnimEvent>();
body.AddComponent<Skills>();
var player = body.AddComponent<Player>();
var target = new GameObject("Target").AddComponent<Character>();
var dualSkill = (Skills.SkillType)1846298701;

ItemDrop.ItemData Axe(string name)
{
    var item = new ItemDrop.ItemData();
    item.m_shared.m_name = name;
    item.m_shared.m_skillType = Skills.SkillType.Axes;
    item.m_shared.m_damages.m_slash = 20f;
    item.m_shared.m_attack.m_attackAnimation = "swing_axe";
    player.GetInventory().AddItem(item);
    return item;
}

void Print(string step)
{
    System.Console.WriteLine(step + ": right " + player.m_rightItem?.m_shared.m_name + ", left "
        + player.m_leftItem?.m_shared.m_name + ", stance " + player.m_animationState + ", target health "
        + target.GetHealth() + ", stamina " + player.m_stamina + ", "
        + Localization.instance.Localize("$skill_" + (int)dualSkill) + " " + player.GetSkillFactor(dualSkill) * 100f);
}

player.EquipItem(Axe("Bronze axe"));
player.EquipItem(Axe("Flint axe"));
Print("Equipped");
player.StartAttack(target, false);
System.Console.WriteLine("Animation: " + animator.trigger);
body.SendMessage("OnAttackTrigger");
player.m_currentAttack.Stop();
Print("Swung");
// G is the swap key unless the config names another.
Input.Press(KeyCode.G, () => loader.SendMessage("Update"));
Print("Swapped");
