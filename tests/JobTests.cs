/*
 * One test for each job of the plug-in, through the plug-in as the loader loads it and the game
 * drives it.
 */
using System.Collections.Generic;
using System.Threading;
using DualWieldCore;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives each feature of the plug-in end to end. Most tests build a fresh World, equip items
/// through the player, then run attacks, hits and frames, and finally check hands, health, stamina,
/// durability, skills and console output. World.Frame sends Update to the loader object, and
/// World.Hit sends OnAttackTrigger to the player body, so a paired attack deals no damage until Hit
/// runs. Config entries and Localization are shared by the whole process, so the one test that
/// changes them restores them in a finally block.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The skill id is cast from a fixed integer, and the localization key below carries the same
    /// integer.
    /// </summary>
    private static readonly Skills.SkillType Dual = (Skills.SkillType)1846298701;

    [Fact]
    public void StartBindsTheConfigAndPatchesTheGame()
    {
        // The read is only for its side effect: the static initializer loads the plug-in once and
        // writes the config file first.
        _ = World.Loader;
        // The expected value comes from the config file that World.Load writes, not from a
        // default.
        Assert.Equal("AxeFlint, KnifeChitin", Plugin.ExcludedPrefabs.Value);
        Assert.Equal(.75f, Plugin.CostMultiplier.Value);
        // The patch owner is the plug-in's Guid, which shows the plug-in's own Harmony instance
        // patched StartAttack.
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), "StartAttack")).Owners);
    }

    [Fact]
    public void DualWieldSkillIsRegisteredWithIconAndNames()
    {
        var skills = new World().Body.GetComponent<Skills>();
        // The private list is read so the test can count definitions; exactly one entry with the
        // id is allowed, even though every test builds new Skills.
        var list = AccessTools.FieldRefAccess<Skills, List<Skills.SkillDef>>("m_skills")(skills);
        Assert.Single(list, definition => definition.m_skill == Dual);
        Assert.Equal(32, skills.GetSkillDef(Dual).m_icon.texture.width);
        Assert.True(skills.IsSkillValid(Dual));
        skills.RaiseSkill(Dual, 5f);
        // Raising the skill by 5 gives a factor of .05, checked to four decimal places.
        Assert.Equal(.05f, skills.GetSkillFactor(Dual), 4);
        try
        {
            Localization.instance.SetupLanguage("English");
            Assert.Equal("Dual Wield", Localization.instance.Localize("$skill_1846298701"));
            Localization.instance.SetupLanguage("Russian");
            Assert.Equal("Парное оружие", Localization.instance.Localize("$skill_1846298701"));
            // With the config language set to Russian, switching the game to English must still
            // give the Russian name.
            Plugin.Language.Value = "Russian";
            Localization.instance.SetupLanguage("English");
            Assert.Equal("Парное оружие", Localization.instance.Localize("$skill_1846298701"));
            Plugin.Language.Value = "English";
            // Adding a FejdStartup, the main-menu component, after the config is set back to
            // English is when the English name is expected again.
            new GameObject("Main menu").AddComponent<FejdStartup>();
            Assert.Equal("Dual Wield", Localization.instance.Localize("$skill_1846298701"));
        }
        finally
        {
            // Config and game language are restored even when an assertion fails, because other
            // tests expect English and Auto.
            Plugin.Language.Value = "Auto";
            Localization.instance.SetupLanguage("English");
        }
    }

    [Fact]
    public void EquippingASecondWeaponPairsTheHands()
    {
        var world = new World();
        var (main, offhand) = world.Pair();
        Assert.Same(main, world.Player.m_rightItem);
        Assert.Same(offhand, world.Player.m_leftItem);
        // Two axes together put the player into the DualAxes animation state.
        Assert.Equal(ItemDrop.ItemData.AnimationState.DualAxes, world.Player.m_animationState);
    }

    [Fact]
    public void ExclusiveItemsAndBuildingToolsClearTheOtherHand()
    {
        var world = new World();
        world.Pair();
        var bow = world.Weapon("Bow", Skills.SkillType.Bows);
        // The Bow item type makes the bow exclusive: the pair is dropped, the right hand stays
        // empty and the bow is held on the left.
        bow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        world.Player.EquipItem(bow);
        Assert.Null(world.Player.m_rightItem);
        Assert.Same(bow, world.Player.m_leftItem);
        var hammer = world.Weapon("$item_hammer");
        // A Tool named as the hammer goes to the right hand and empties the left.
        hammer.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        world.Player.EquipItem(hammer);
        Assert.Same(hammer, world.Player.m_rightItem);
        Assert.Null(world.Player.m_leftItem);
    }

    [Fact]
    public void UnequippingTheMainWeaponMovesTheOffhandRight()
    {
        var world = new World();
        var (main, offhand) = world.Pair();
        // With the main weapon removed, the off-hand weapon moves to the right hand instead of
        // staying on the left.
        world.Player.UnequipItem(main);
        Assert.Same(offhand, world.Player.m_rightItem);
        Assert.Null(world.Player.m_leftItem);
    }

    [Fact]
    public void SheathingAndDrawingKeepTheHands()
    {
        var world = new World();
        var (main, offhand) = world.Pair();
        world.Player.HideHandItems();
        Assert.Null(world.Player.m_rightItem);
        // Drawing again with these arguments must bring back both weapons, in the same hands,
        // after sheathing emptied the right hand.
        world.Player.ShowHandItems(false, true);
        Assert.Same(main, world.Player.m_rightItem);
        Assert.Same(offhand, world.Player.m_leftItem);
    }

    [Fact]
    public void SwapKeyTradesTheHandsAndNamesThem()
    {
        var world = new World();
        var (main, offhand) = world.Pair(Skills.SkillType.Knives);
        // The half-used off-hand weapon shows as 50% in the printed hand names.
        offhand.m_durability = 50f;
        var printed = World.Printed(() => Input.Press(Plugin.SwapKey.Value, World.Frame));
        Assert.Same(offhand, world.Player.m_rightItem);
        Assert.Same(main, world.Player.m_leftItem);
        // After the swap the off-hand weapon, named Second, is listed as the right hand.
        Assert.Contains("Right: Second (50%) • Left: Axe (100%)", printed);
    }

    [Fact]
    public void PairedAttackStrikesWithBothHandsOnTheHit()
    {
        var world = new World();
        var (main, offhand) = world.Pair();
        Assert.True(world.Player.StartAttack(world.Target, false));
        Assert.Equal("dualaxes", world.Body.GetComponent<Animator>().trigger);
        // Starting the attack alone does no damage; the target stays at 100 until Hit.
        Assert.Equal(100f, world.Target.GetHealth());
        world.Hit();
        // Each hand: 20 × .6 damage and 20 × .75 stamina.
        Assert.Equal(76f, world.Target.GetHealth(), 3);
        // Two hands at 15 stamina each take 30 in all.
        Assert.Equal(70f, world.Player.m_stamina, 3);
        // Each hand loses one point of durability for its strike.
        Assert.Equal(99f, main.m_durability);
        Assert.Equal(99f, offhand.m_durability);
        // One paired hit leaves the dual-wield skill at .02.
        Assert.Equal(.02f, world.Player.GetSkillFactor(Dual), 4);
    }

    [Fact]
    public void SingleWeaponAttacksAreMadeToStrike()
    {
        var world = new World();
        var axe = world.Weapon("Axe");
        world.Player.EquipItem(axe);
        Assert.True(world.Player.StartAttack(world.Target, true));
        // A single axe's secondary attack still starts, using the item's own swing animation.
        Assert.Equal("swing", world.Body.GetComponent<Animator>().trigger);
        world.Player.UnequipItem(axe);
        var torch = world.Weapon("Torch");
        torch.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
        world.Player.EquipItem(torch);
        Assert.True(world.Player.StartAttack(world.Target, false));
        // The projectile torch gets spear_poke, which is set only on the SpearBronze item in the
        // ObjectDB built by World.Load.
        Assert.Equal("spear_poke", world.Player.m_currentAttack.m_attackAnimation);
        world.Hit();
        // A single weapon deals its full 20 slash damage, 100 − 20 = 80, without the paired .6
        // scale.
        Assert.Equal(80f, world.Target.GetHealth());
    }

    [Fact]
    public void LowDurabilityIsWarnedOnceUntilRepaired()
    {
        var world = new World();
        var (main, _) = world.Pair();
        main.m_durability = 10f;
        // 10% durability is at the warning threshold, which RuleTests resets to 10.
        Assert.Contains("Low durability — Right: Axe (10%)", World.Printed(World.Frame));
        Thread.Sleep(600);
        // After the pause the same low durability is not reported a second time.
        Assert.DoesNotContain("Low durability", World.Printed(World.Frame));
        main.m_durability = 50f;
        Thread.Sleep(600);
        // A frame at 50% durability clears the warning, so 5% later warns again.
        World.Frame();
        main.m_durability = 5f;
        Thread.Sleep(600);
        Assert.Contains("Low durability — Right: Axe (5%)", World.Printed(World.Frame));
    }

    [Fact]
    public void BrokenOffhandIsUnequippedOutsideAttacks()
    {
        var world = new World();
        var (main, offhand) = world.Pair();
        world.Player.StartAttack(world.Target, false);
        offhand.m_durability = 0f;
        World.Frame();
        // While the attack runs, the broken off-hand weapon stays equipped.
        Assert.Same(offhand, world.Player.m_leftItem);
        world.Player.m_currentAttack.Stop();
        World.Frame();
        Assert.Same(main, world.Player.m_rightItem);
        // Once the attack is stopped, the next frame unequips the broken weapon and leaves the
        // main weapon on the right.
        Assert.Null(world.Player.m_leftItem);
    }
}
