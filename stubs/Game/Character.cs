/*
 * A stand-in for the game's characters (Character, Humanoid, Player), not the game: health,
 * stamina, skills and messages; the two hands, their hidden copies while sheathed and equipping
 * by item type; attacks started from the weapon in hand. No movement, physics or network.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> Characters = new List<Character>();
    public float m_health = 100f;
    public float m_stamina = 100f;
    public bool m_dodging;

    protected virtual void Awake() { Characters.Add(this); }

    /// <summary>
    /// The living characters that a hit by the attacker reaches; the stand-in has no ranges.
    /// </summary>
    internal static IEnumerable<Character> Others(Character attacker)
    {
        return Characters.Where(character => character != attacker && !character.IsDead()).ToList();
    }

    public float GetHealth() { return m_health; }

    public void UseHealth(float health) { m_health -= health; }

    public void Damage(HitData.DamageTypes damage) { m_health -= damage.GetTotalDamage(); }

    public bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }

    public void UseStamina(float stamina) { m_stamina = System.Math.Max(0f, m_stamina - stamina); }

    public bool IsDead() { return m_health <= 0f; }

    public bool InDodge() { return m_dodging; }

    // The stand-in has no stagger, teleport, intro or cutscene, so a character is never in one.
    public bool IsStaggering() { return false; }

    public bool IsTeleporting() { return false; }

    public bool InIntro() { return false; }

    public bool InCutscene() { return false; }

    public float GetSkillFactor(Skills.SkillType skill)
    {
        var skills = GetComponent<Skills>();
        return skills ? skills.GetSkillFactor(skill) : 0f;
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        var skills = GetComponent<Skills>();
        if (skills) skills.RaiseSkill(skill, value);
    }

    public void Message(MessageHud.MessageType type, string msg) { System.Console.WriteLine("[" + type + "] " + msg); }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem;
    public Attack m_currentAttack;
    public ItemDrop.ItemData.AnimationState m_animationState;
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() { return m_inventory; }

    public bool InAttack() { return m_currentAttack != null && !m_currentAttack.IsDone(); }

    /// <summary>
    /// A shield or bow goes to the left hand, a two-handed weapon to the right with the left
    /// cleared, any other weapon, tool or torch to the right; what the hand held is unequipped.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
    }

    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        m_hiddenRightItem = m_rightItem;
        m_hiddenLeftItem = m_leftItem;
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        var left = onlyRightHand ? null : m_hiddenLeftItem;
        var right = m_hiddenRightItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        if (left != null) EquipItem(left);
        if (right != null) EquipItem(right);
    }

    private void SetupEquipment() { SetupAnimationState(); }

    private void SetupAnimationState()
    {
        var item = m_rightItem ?? m_leftItem;
        SetAnimationState(item == null ? ItemDrop.ItemData.AnimationState.Unarmed : item.m_shared.m_animationState);
    }

    private void SetAnimationState(ItemDrop.ItemData.AnimationState state) { m_animationState = state; }

    /// <summary>
    /// Clones the attack of the weapon in hand, the right one first, and keeps it when it starts.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = m_rightItem ?? m_leftItem;
        if (weapon == null || (secondaryAttack ? !weapon.HaveSecondaryAttack() : !weapon.HavePrimaryAttack())) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, GetComponent<Rigidbody>(), GetComponent<ZSyncAnimation>(),
            GetComponentInChildren<CharacterAnimEvent>(), GetComponent<VisEquipment>(), weapon, 1f)) return false;
        m_currentAttack = attack;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }
}
