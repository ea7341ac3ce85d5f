/*
 * Builds the per-swing values for a dual-wield melee attack and holds state carried between
 * swings. CombatProfile merges the runtime attack's stamina and eitr costs with the offhand pair
 * attack's, scales damage from config and skill, and picks an animation and chain length.
 * MeleeFrame pairs the previous and current attack contexts with a durability snapshot and flags.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DualWieldCore
{
    internal readonly struct CombatProfile
    {
        internal readonly float Stamina;
        internal readonly float Eitr;
        internal readonly float DamageScale;
        internal readonly float Experience;
        internal readonly string Animation;
        internal readonly int ChainLength;

        internal CombatProfile(Player player, ItemDrop.ItemData main, ItemDrop.ItemData offhand, bool secondary, Attack runtime)
        {
            Attack pairAttack = Equipment.PairAttack(offhand, secondary);
            Stamina = CombatBalance.ResourceCost(runtime.m_attackStamina, pairAttack.m_attackStamina, Plugin.CostMultiplier.Value);
            Eitr = CombatBalance.ResourceCost(runtime.m_attackEitr, pairAttack.m_attackEitr, Plugin.CostMultiplier.Value);
            // The skill factor is multiplied by 100 before being passed along with the configured
            // maximum bonus.
            DamageScale = CombatBalance.DamageScale(Plugin.DamageMultiplier.Value,
                player.GetSkillFactor(CoreSkill.Type) * 100f, Plugin.MaxSkillBonus.Value);
            Experience = CombatBalance.FiniteRange(Plugin.ExperienceMultiplier.Value, 1f, 0f, 5f);

            // A knife in either hand selects the knives animation, so a secondary swing becomes
            // "dual_knives_secondary".
            bool usesKnives = main.m_shared.m_skillType == Skills.SkillType.Knives ||
                offhand.m_shared.m_skillType == Skills.SkillType.Knives;
            Animation = (usesKnives ? "dual_knives" : "dualaxes") + (secondary ? "_secondary" : "");
            ChainLength = secondary ? 1 : 4;

            // Area attacks drop the dual-wield animation and chain length and keep the runtime
            // attack's own.
            if (runtime.m_attackType == Attack.AttackType.Area)
            {
                Animation = runtime.m_attackAnimation;
                ChainLength = runtime.m_attackChainLevels;
            }
        }
    }

    internal sealed class MeleeFrame
    {
        internal AttackContext Previous;
        internal AttackContext Current;
        internal float DurabilityBefore;
        /// <summary>
        /// These flags record whether damage and experience were already handled for the previous
        /// attack.
        /// </summary>
        internal bool PreviousDamageBuilt;
        internal bool PreviousExperienceAwarded;
    }
}
