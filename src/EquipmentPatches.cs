/*
 * Harmony hooks on Humanoid equipment methods that keep weapon pairs intact. The equip prefix
 * records the right-hand item, decides whether the new item should join it, and opens a lease. The
 * postfix enforces tool and exclusive rules and then places the old main item right and the new
 * one left. The finalizer always closes the lease. Hide and unequip-all hold a lease so Normalize
 * ignores their intermediate unequips. The draw hooks capture the hidden pair, fix a reversed draw
 * and restore hidden slots, and a stance postfix forces the dual-axes animation while a pair is
 * held.
 */
using System;
using HarmonyLib;

namespace DualWieldCore
{
    /// <summary>
    /// Carries data from the equip prefix to its postfix and finalizer through Harmony's __state
    /// parameter.
    /// </summary>
    internal sealed class EquipAttempt
    {
        internal Player Player;
        internal ItemDrop.ItemData Main;
        internal bool MakePair;
        internal IDisposable Lease;
    }

    internal sealed class DrawAttempt
    {
        internal Player Player;
        internal ItemDrop.ItemData Right;
        internal ItemDrop.ItemData Left;
        internal IDisposable Lease;
    }

    [HarmonyPatch]
    internal static class EquipmentPatches
    {
        /// <summary>
        /// Runs after the game picks an animation state and overrides it with DualAxes while a
        /// valid pair is held by the owner.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "SetupAnimationState"), HarmonyPostfix]
        private static void PairStance(Humanoid __instance)
        {
            if (!(__instance is Player player) || !Equipment.Owns(player)
                || !Equipment.Pair(player, out _, out _))
            {
                return;
            }
            GameAccess.SetAnimation(player, ItemDrop.ItemData.AnimationState.DualAxes);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix]
        private static void BeforeEquip(Humanoid __instance, ItemDrop.ItemData item, out EquipAttempt __state)
        {
            // A null state marks non-players and non-owners, so the postfix and finalizer skip
            // them.
            __state = null;
            if (!(__instance is Player player) || !Equipment.Owns(player)) return;
            ItemDrop.ItemData main = GameAccess.Right(player);
            ItemDrop.ItemData offhand = GameAccess.Left(player);
            // MakePair requires a living player, a distinct new item, an eligible current main
            // item with both items in the inventory, and an offhand that is empty or eligible.
            __state = new EquipAttempt
            {
                Player = player,
                Main = main,
                MakePair = !player.IsDead() && Equipment.Eligible(item)
                    && Equipment.Eligible(main) && !ReferenceEquals(item, main)
                    && !ReferenceEquals(item, offhand)
                    && player.GetInventory().ContainsItem(item) && player.GetInventory().ContainsItem(main)
                    && (offhand == null || Equipment.Eligible(offhand)),
                Lease = Equipment.State(player).Enter()
            };
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPostfix]
        private static void AfterEquip(ItemDrop.ItemData item, bool __result, EquipAttempt __state)
        {
            // Does nothing when the game's equip failed.
            if (!__result || __state == null) return;
            Player player = __state.Player;
            ItemDrop.ItemData right = GameAccess.Right(player);
            ItemDrop.ItemData left = GameAccess.Left(player);
            // When the new item landed in a hand, a building tool is kept alone in the right hand
            // and an exclusive item alone in its own hand. Otherwise any exclusive item still held
            // is unequipped.
            if (ReferenceEquals(right, item) || ReferenceEquals(left, item))
            {
                if (Equipment.BuildingTool(item))
                {
                    if (!ReferenceEquals(right, item) || left != null)
                    {
                        Equipment.AssignHands(player, item, null);
                    }
                    return;
                }
                if (Equipment.Exclusive(item))
                {
                    if (ReferenceEquals(right, item))
                    {
                        Equipment.AssignHands(player, item, null);
                    }
                    else
                    {
                        Equipment.AssignHands(player, null, item);
                    }
                    return;
                }
                if (Equipment.Exclusive(right)) player.UnequipItem(right, false);
                if (Equipment.Exclusive(left)) player.UnequipItem(left, false);
            }

            // Without a pairing, an eligible item the game placed in the left hand while both
            // hands were empty is moved to the right.
            if (!__state.MakePair)
            {
                if (__state.Main == null && ReferenceEquals(GameAccess.Left(__state.Player), item)
                    && GameAccess.Right(__state.Player) == null && Equipment.Eligible(item))
                {
                    Equipment.AssignHands(__state.Player, item, null);
                }
                return;
            }
            // Pairing stops if the player died, the old main item became ineligible, or the new
            // item is in neither hand.
            if (player.IsDead() || !Equipment.Eligible(__state.Main)
                || !ReferenceEquals(GameAccess.Right(player), item) && !ReferenceEquals(GameAccess.Left(player), item))
            {
                return;
            }
            ItemDrop.ItemData currentLeft = GameAccess.Left(player);
            // A third item in the left hand means the game resolved the equip differently, so it
            // is left alone.
            if (currentLeft != null && !ReferenceEquals(currentLeft, item) && !ReferenceEquals(currentLeft, __state.Main))
            {
                return;
            }
            // For example, with an axe in the right hand, equipping a club yields the axe in the
            // right hand and the club in the left.
            Equipment.AssignHands(player, __state.Main, item);
        }

        /// <summary>
        /// The finalizer runs even when EquipItem throws, so the transaction depth always returns
        /// to its prior value.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyFinalizer]
        private static void FinishEquip(EquipAttempt __state)
        {
            __state?.Lease?.Dispose();
        }

        /// <summary>
        /// Normalize runs after every unequip but exits while any lease is open.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem)), HarmonyPostfix]
        private static void AfterUnequip(Humanoid __instance)
        {
            if (__instance is Player player) Equipment.Normalize(player);
        }

        /// <summary>
        /// Returns null for non-players and non-owners, which the null-conditional Dispose calls
        /// tolerate.
        /// </summary>
        private static IDisposable Hold(Humanoid character)
        {
            return character is Player player && Equipment.Owns(player)
                ? Equipment.State(player).Enter()
                : null;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems)), HarmonyPrefix]
        private static void BeforeHide(Humanoid __instance, out IDisposable __state)
        {
            __state = Hold(__instance);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems)), HarmonyFinalizer]
        private static void AfterHide(IDisposable __state)
        {
            __state?.Dispose();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems)), HarmonyPrefix]
        private static void BeforeUnequipAll(Humanoid __instance, out IDisposable __state)
        {
            __state = Hold(__instance);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems)), HarmonyFinalizer]
        private static void AfterUnequipAll(IDisposable __state)
        {
            __state?.Dispose();
        }

        /// <summary>
        /// Captures only full draws of two distinct, eligible hidden items that are both still in
        /// the inventory.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems)), HarmonyPrefix]
        private static void CaptureDraw(Humanoid __instance, bool onlyRightHand, out DrawAttempt __state)
        {
            __state = null;
            if (onlyRightHand || !(__instance is Player player) || !Equipment.Owns(player)
                || player.IsDead()) return;
            ItemDrop.ItemData rightHidden = GameAccess.HiddenRight(player);
            ItemDrop.ItemData leftHidden = GameAccess.HiddenLeft(player);
            if (ReferenceEquals(rightHidden, leftHidden) || !Equipment.Eligible(rightHidden)
                || !Equipment.Eligible(leftHidden) || !player.GetInventory().ContainsItem(rightHidden)
                || !player.GetInventory().ContainsItem(leftHidden)) return;
            __state = new DrawAttempt
            {
                Player = player,
                Right = rightHidden,
                Left = leftHidden,
                Lease = Hold(player)
            };
        }

        /// <summary>
        /// If the game drew the pair into reversed hands, the hands are reassigned. Then any
        /// captured item missing from both hands is put back into its empty hidden slot, followed
        /// by one refresh. The non-short-circuit | makes both restores run, and finally releases
        /// the lease even on the early return for a dead player.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems)), HarmonyFinalizer]
        private static void ReconcileDraw(DrawAttempt __state)
        {
            if (__state == null) return;
            Player player = __state.Player;
            try
            {
                if (player.IsDead()) return;
                ItemDrop.ItemData right = GameAccess.Right(player);
                ItemDrop.ItemData left = GameAccess.Left(player);
                if (ReferenceEquals(right, __state.Left) && ReferenceEquals(left, __state.Right))
                {
                    Equipment.AssignHands(player, __state.Right, __state.Left);
                }
                if (RestoreHidden(player, __state.Right, true) | RestoreHidden(player, __state.Left, false))
                {
                    GameAccess.RefreshEquipment(player);
                }
            }
            finally
            {
                __state.Lease?.Dispose();
            }
        }

        /// <summary>
        /// Returns false when the item is already in a hand, left the inventory, or its hidden slot
        /// is occupied; true means a refresh is needed.
        /// </summary>
        private static bool RestoreHidden(Player player, ItemDrop.ItemData item, bool main)
        {
            if (ReferenceEquals(GameAccess.Right(player), item)
                || ReferenceEquals(GameAccess.Left(player), item)
                || !player.GetInventory().ContainsItem(item)) return false;
            if (main && GameAccess.HiddenRight(player) == null)
            {
                GameAccess.HiddenRight(player) = item;
                return true;
            }
            if (!main && GameAccess.HiddenLeft(player) == null)
            {
                GameAccess.HiddenLeft(player) = item;
                return true;
            }
            return false;
        }
    }
}
