/*
 * Clamps config floats into fixed ranges, mapping NaN or infinity to a fallback, and turns them
 * into a damage scale, a combined stamina cost and an eitr reduction, with no shared state.
 */
using System;

namespace DualWieldCore
{
    internal static class CombatBalance
    {
        internal static float FiniteRange(float value, float fallback, float min, float max)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// The skill level is read as 0–100 and scaled to 0–1, so multiplier .6, level 50 and bonus
        /// .25 give .6 × (1 + .5 × .25) = .675.
        /// </summary>
        internal static float DamageScale(float multiplier, float skillLevel, float maxSkillBonus)
        {
            var damage = FiniteRange(multiplier, .6f, 0f, 2f);
            var skill = FiniteRange(skillLevel, 0f, 0f, 100f) / 100f;
            var maximum = FiniteRange(maxSkillBonus, .25f, 0f, 2f);
            return damage * (1f + skill * maximum);
        }

        internal static float ResourceCost(float main, float offhand, float multiplier)
        {
            main = FiniteRange(main, 0f, 0f, 100000f);
            offhand = FiniteRange(offhand, 0f, 0f, 100000f);
            return (main + offhand) * FiniteRange(multiplier, .75f, 0f, 2f);
        }

        /// <summary>
        /// Full weapon skill (1) cuts the base by a third, so 300 becomes 201.
        /// </summary>
        internal static float SkillAdjustedEitr(float combinedBase, float weaponSkill)
        {
            var original = FiniteRange(combinedBase, 0f, 0f, 400000f);
            var skill = FiniteRange(weaponSkill, 0f, 0f, 1f);
            return original * (1f - skill * .33f);
        }
    }
}
