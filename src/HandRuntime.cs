/*
 * Lets each hand's cloned Attack act for the driver: the driver's character and animation
 * references are copied onto the clone by reflection and its weapon is set, and the per-hand
 * stamina and health costs are read through the game's private cost methods.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DualWieldCore
{
    internal static class HandRuntime
    {
        private static readonly string[] SharedFields =
            { "m_character", "m_baseAI", "m_body", "m_zanim", "m_animEvent",
              "m_visEquipment", "m_attackDrawPercentage" };
        private static readonly FieldInfo Weapon = AccessTools.Field(typeof(Attack), "m_weapon");
        private static readonly MethodInfo Stamina = GameAccess.Require(typeof(Attack), "GetAttackStamina");
        private static readonly MethodInfo Health = GameAccess.Require(typeof(Attack), "GetAttackHealth");

        internal static void Bind(Attack driver, HandAttack hand)
        {
            foreach (var name in SharedFields)
            {
                // A missing field throws here, at bind time, before any strike happens.
                var field = AccessTools.Field(typeof(Attack), name) ?? throw new MissingFieldException(typeof(Attack).FullName, name);
                field.SetValue(hand.Runtime, field.GetValue(driver));
            }
            Weapon.SetValue(hand.Runtime, hand.Weapon);
        }

        /// <summary>
        /// Negative costs are clamped to zero.
        /// </summary>
        internal static float StaminaCost(HandAttack hand)
        { return Math.Max(0f, Convert.ToSingle(Stamina.Invoke(hand.Runtime, new object[0]))); }

        internal static float HealthCost(HandAttack hand)
        { return Math.Max(0f, Convert.ToSingle(Health.Invoke(hand.Runtime, new object[0]))); }
    }
}
