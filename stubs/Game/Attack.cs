/*
 * A stand-in for the game's Attack, not the game's: the values of one swing, its start, which
 * takes the stamina it costs and triggers its animation, and its hit, which deals the weapon's
 * damage to every other living character, wears the weapon and raises the attacker's weapon
 * skill. No ranges, rays or projectiles.
 */
using System;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_attackKillsSelf;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_drawEitrDrain;
    public float m_reloadEitrDrain;
    public bool m_bowDraw;
    public bool m_requiresReload;
    public float m_attackRange = 1.5f;
    public float m_attackRayWidth;
    public float m_attackAngle = 90f;
    public float m_attackOffset;
    public string m_attackOriginJoint = "";
    public float m_raiseSkillAmount = 1f;

    private Humanoid m_character;
    private BaseAI m_baseAI;
    private Rigidbody m_body;
    private ZSyncAnimation m_zanim;
    private CharacterAnimEvent m_animEvent;
    private VisEquipment m_visEquipment;
    private float m_attackDrawPercentage;
    private ItemDrop.ItemData m_weapon;
    private bool m_done;

    public Attack Clone() { return (Attack)MemberwiseClone(); }

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent,
        VisEquipment visEquipment, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        m_character = character;
        m_baseAI = character.GetComponent<BaseAI>();
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        var stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina)) return false;
        character.UseStamina(stamina);
        var animator = character.GetComponentInChildren<Animator>();
        if (animator) animator.SetTrigger(m_attackAnimation);
        return true;
    }

    public bool IsDone() { return m_done; }

    public void Stop() { m_done = true; }

    public void Abort() { m_done = true; }

    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical
            || m_attackType == AttackType.Area) DoMeleeAttack();
    }

    private void DoMeleeAttack()
    {
        // This stub uses the weapon's base damage alone. The game also scales each hit by the
        // attack's damage multiplier and a random factor from the attacker's weapon skill.
        var damage = m_weapon.GetDamage(m_weapon.m_quality, 0f);
        foreach (var target in Character.Others(m_character)) target.Damage(damage);
        if (m_weapon.m_shared.m_useDurability)
            m_weapon.m_durability = Math.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    /// <summary>
    /// This stub returns the fixed cost. The game lowers it as the attacker's skill in the weapon
    /// rises, by up to a third at full skill.
    /// </summary>
    private float GetAttackStamina() { return m_attackStamina; }

    private float GetAttackHealth() { return m_attackHealth; }

    public float GetAttackEitr() { return m_attackEitr; }
}
