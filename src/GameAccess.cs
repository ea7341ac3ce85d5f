/*
 * EquipmentState counts nested equipment transactions per humanoid through disposable leases.
 * GameAccess resolves private Humanoid members once by reflection and exposes field references so
 * other code can read and assign hand and hidden-hand slots directly.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DualWieldCore
{
    /// <summary>
    /// A TransactionDepth above zero means a mod-driven equipment change is in progress.
    /// </summary>
    internal sealed class EquipmentState
    {
        internal int TransactionDepth { get; private set; }

        internal IDisposable Enter()
        {
            return new Lease(this);
        }

        /// <summary>
        /// Dispose clears owner before decrementing, so disposing twice lowers the depth only once.
        /// </summary>
        private sealed class Lease : IDisposable
        {
            private EquipmentState owner;

            internal Lease(EquipmentState state)
            {
                owner = state;
                state.TransactionDepth++;
            }

            public void Dispose()
            {
                EquipmentState state = owner;
                owner = null;
                if (state != null) state.TransactionDepth--;
            }
        }
    }

    internal static class GameAccess
    {
        /// <summary>
        /// Resolved during static initialization, so a missing method makes the first use of
        /// GameAccess throw.
        /// </summary>
        private static readonly MethodInfo Setup = Require(typeof(Humanoid), "SetupEquipment");
        private static readonly MethodInfo Animation = Require(typeof(Humanoid), "SetAnimationState");
        /// <summary>
        /// A FieldRef returns a ref, so an assignment such as GameAccess.Right(player) = item
        /// writes the private field.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Right =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Left =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        internal static MethodInfo Require(Type type, string name)
        {
            // Throws instead of returning null, so a missing method fails at lookup rather than at
            // invocation.
            return AccessTools.Method(type, name) ?? throw new MissingMethodException(type.FullName, name);
        }

        internal static void RefreshEquipment(Humanoid player)
        {
            Setup.Invoke(player, Array.Empty<object>());
        }

        internal static void SetAnimation(Humanoid player, ItemDrop.ItemData.AnimationState state)
        {
            Animation.Invoke(player, new object[] { state });
        }

        /// <summary>
        /// Probes the methods the patches and reflection depend on and throws on the first missing
        /// one. GetAttackEitr is looked up with an empty parameter list, which requires a
        /// parameterless overload.
        /// </summary>
        internal static void Validate()
        {
            foreach (string name in new[] { "EquipItem", "UnequipItem", "HideHandItems",
                "ShowHandItems", "UnequipAllItems" })
            {
                Require(typeof(Humanoid), name);
            }
            foreach (string name in new[] { "Start", "DoMeleeAttack", "OnAttackTrigger" })
            {
                Require(typeof(Attack), name);
            }
            foreach (string name in new[] { "GetSkillDef", "IsSkillValid", "RaiseSkill" })
            {
                Require(typeof(Skills), name);
            }
            Require(typeof(VisEquipment), "SetBackEquipped");
            Require(typeof(Humanoid), "StartAttack");
            if (AccessTools.Method(typeof(Attack), "GetAttackEitr", Type.EmptyTypes) == null)
            {
                throw new MissingMethodException("Attack.GetAttackEitr()");
            }
        }
    }
}
