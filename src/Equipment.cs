/*
 * Decides which held items may form a two-weapon pair and rewrites the player's right and left
 * hand slots directly. The predicates BuildingTool, Exclusive, SupportedWeapon and Eligible feed
 * Pair, Swap, Normalize and AssignHands. AssignHands makes every slot write inside a per-player
 * EquipmentState lease, rolling back on failure. Because Normalize returns early while a lease is
 * open, hand changes made by the mod do not trigger another correction. EquipmentFeedback reads
 * the same pair to show swap messages and throttled low-durability warnings. The exclusion list is
 * parsed once and re-parsed only when its configured text changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DualWieldCore
{
    internal static class Equipment
    {
        /// <summary>
        /// The weak table keys state by Humanoid, so an entry lives only as long as its Humanoid
        /// and needs no manual cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, EquipmentState> States =
            new ConditionalWeakTable<Humanoid, EquipmentState>();
        /// <summary>
        /// Holds the parsed exclusion names, matched case-insensitively against drop prefab names
        /// and rebuilt only when the configured text changes.
        /// </summary>
        private static readonly HashSet<string> Exclusions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raw configuration text last parsed. It starts null, so the first non-null configured
        /// value always triggers a parse.
        /// </summary>
        private static string cachedExclusions;

        internal static EquipmentState State(Humanoid player)
        {
            // On the first lookup for a player this creates a fresh EquipmentState with
            // TransactionDepth 0.
            return States.GetOrCreateValue(player);
        }

        internal static bool Owns(Player player)
        {
            // Every mutating entry point checks this, so only the client that owns the network
            // view rewrites hands; a missing or invalid view counts as not owned.
            ZNetView view = player.GetComponent<ZNetView>();
            return view && view.IsValid() && view.IsOwner();
        }

        internal static bool Eligible(ItemDrop.ItemData item)
        {
            // Rejects unsupported items first, then broken ones. An item that does not use
            // durability passes the durability check whatever its m_durability holds.
            if (!SupportedWeapon(item)) return false;
            if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
            // Items with no drop prefab get an empty name. Blank entries are never added to the
            // set, so such items are never excluded.
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            string configured = Plugin.ExcludedPrefabs.Value;
            // Uses an ordinal comparison to detect a configuration change. For example, "Club,
            // Torch" yields the set {Club, Torch} after trimming, and ",," yields an empty set.
            if (!string.Equals(configured, cachedExclusions, StringComparison.Ordinal))
            {
                Exclusions.Clear();
                foreach (string value in configured.Split(','))
                {
                    string trimmed = value.Trim();
                    if (trimmed.Length > 0)
                    {
                        Exclusions.Add(trimmed);
                    }
                }
                cachedExclusions = configured;
            }
            return !Exclusions.Contains(prefab);
        }

        /// <summary>
        /// Matches items that have build pieces, or hammers and hoes identified by shared name
        /// token or by prefab name ignoring case. A null item or null shared data gives false.
        /// </summary>
        internal static bool BuildingTool(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && (item.m_shared.m_buildPieces != null
                || item.m_shared.m_name == "$item_hammer" || item.m_shared.m_name == "$item_hoe"
                || item.m_dropPrefab && (string.Equals(item.m_dropPrefab.name, "Hammer",
                    StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.m_dropPrefab.name, "Hoe", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Marks items that must occupy the hands alone: building tools and anything tied to bow,
        /// crossbow or magic skills or animation states. A null item gives false.
        /// </summary>
        internal static bool Exclusive(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            return BuildingTool(item) || shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || shared.m_skillType == Skills.SkillType.Bows
                || shared.m_skillType == Skills.SkillType.Crossbows
                || shared.m_skillType == Skills.SkillType.ElementalMagic
                || shared.m_skillType == Skills.SkillType.BloodMagic
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.Bow
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.Crossbow
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.Staves
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.MagicItem;
        }

        /// <summary>
        /// The checks run from cheapest to most specific. It first rejects null, building tools,
        /// tamed-only items, items with no primary attack and attacks that consume an item. It then
        /// allows only the listed item types, rejects ranged and magic skills and animation states,
        /// and rejects eitr costs. Finally it requires a primary attack type other than None.
        /// </summary>
        internal static bool SupportedWeapon(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || BuildingTool(item) || item.m_shared.m_tamedOnly
                || !item.HavePrimaryAttack())
            {
                return false;
            }
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared.m_attack.m_consumeItem) return false;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    break;
                default:
                    return false;
            }
            if (shared.m_skillType == Skills.SkillType.Bows
                || shared.m_skillType == Skills.SkillType.Crossbows
                || shared.m_skillType == Skills.SkillType.ElementalMagic
                || shared.m_skillType == Skills.SkillType.BloodMagic)
            {
                return false;
            }
            if (shared.m_animationState == ItemDrop.ItemData.AnimationState.Bow
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.Crossbow
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.Staves
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.MagicItem)
            {
                return false;
            }
            // Because && binds tighter than ||, the secondary attack is inspected only if it
            // exists. An eitr-costing secondary disqualifies the item even when the primary attack
            // is free.
            if (UsesMagic(shared.m_attack) || item.HaveSecondaryAttack()
                && UsesMagic(shared.m_secondaryAttack))
            {
                return false;
            }
            return shared.m_attack.m_attackType != Attack.AttackType.None;
        }

        /// <summary>
        /// Any positive eitr cost, draw drain or reload drain counts as magic use.
        /// </summary>
        private static bool UsesMagic(Attack attack)
        {
            return attack.m_attackEitr > 0f || attack.m_drawEitrDrain > 0f
                || attack.m_reloadEitrDrain > 0f;
        }

        internal static bool Melee(Attack attack)
        {
            return attack.m_attackType == Attack.AttackType.Horizontal
                || attack.m_attackType == Attack.AttackType.Vertical;
        }

        /// <summary>
        /// DirectDamage widens the melee swings with Area attacks.
        /// </summary>
        internal static bool DirectDamage(Attack attack)
        {
            return Melee(attack) || attack.m_attackType == Attack.AttackType.Area;
        }

        /// <summary>
        /// Picks the secondary attack only when it is requested, exists and deals direct damage,
        /// and otherwise falls back to the primary. For example, asking for the secondary attack of
        /// an item whose secondary is a projectile returns the primary attack.
        /// </summary>
        internal static Attack PairAttack(ItemDrop.ItemData item, bool secondary)
        {
            return secondary && item.HaveSecondaryAttack()
                && DirectDamage(item.m_shared.m_secondaryAttack)
                    ? item.m_shared.m_secondaryAttack
                    : item.m_shared.m_attack;
        }

        /// <summary>
        /// Both out values always receive the current hands, even when the result is false. The
        /// result is true only for two distinct, eligible items that are both in the inventory; an
        /// empty hand fails Eligible through SupportedWeapon.
        /// </summary>
        internal static bool Pair(Player player, out ItemDrop.ItemData right,
            out ItemDrop.ItemData left)
        {
            right = GameAccess.Right(player);
            left = GameAccess.Left(player);
            return !ReferenceEquals(right, left) && Eligible(right) && Eligible(left)
                && player.GetInventory().ContainsItem(right) && player.GetInventory().ContainsItem(left);
        }

        /// <summary>
        /// Refuses while the player is busy, dead or in transit, or while any menu or text input
        /// has focus, then applies the same pair test Swap uses.
        /// </summary>
        internal static bool CanSwapNow(Player player)
        {
            if (!Owns(player) || player.IsDead() || player.InAttack() || player.InDodge()
                || player.InIntro() || player.InCutscene() || player.IsTeleporting()
                || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                || TextInput.IsVisible() || Chat.instance && Chat.instance.HasFocus())
            {
                return false;
            }
            return Pair(player, out _, out _);
        }

        internal static void Swap(Player player)
        {
            // Passing left as main and right as offhand exchanges the hands. Feedback therefore
            // reports the old left item as the new right.
            if (!Pair(player, out ItemDrop.ItemData right, out ItemDrop.ItemData left)) return;
            if (AssignHands(player, left, right))
            {
                EquipmentFeedback.Swapped(player, left, right);
            }
        }

        /// <summary>
        /// Writes both hand slots, where null empties a hand. It rejects a building tool in the
        /// offhand, an exclusive item paired with anything, items missing from the inventory, and
        /// one item placed in both hands.
        /// </summary>
        internal static bool AssignHands(Player player, ItemDrop.ItemData main,
            ItemDrop.ItemData offhand)
        {
            if (BuildingTool(offhand) || Exclusive(main) && offhand != null
                || Exclusive(offhand) && main != null)
            {
                return false;
            }
            if (main != null && !player.GetInventory().ContainsItem(main)
                || offhand != null && !player.GetInventory().ContainsItem(offhand)
                || main != null && ReferenceEquals(main, offhand))
            {
                return false;
            }

            // Snapshots the previous hands and the equipped flags of up to four distinct items so
            // a failed refresh can be undone exactly.
            ItemDrop.ItemData previousRight = GameAccess.Right(player);
            ItemDrop.ItemData previousLeft = GameAccess.Left(player);
            Dictionary<ItemDrop.ItemData, bool> equippedStates = new Dictionary<ItemDrop.ItemData, bool>();
            // Items that repeat are recorded once. For example, when main is the previous left
            // item, the four candidates yield three entries.
            foreach (ItemDrop.ItemData candidate in new[] { previousRight, previousLeft, main, offhand })
            {
                if (candidate != null && !equippedStates.ContainsKey(candidate))
                {
                    equippedStates.Add(candidate, candidate.m_equipped);
                }
            }

            // The lease raises TransactionDepth so Normalize, reached through the unequip patch
            // during the refresh, returns early. The using block releases it on every exit,
            // including the returns inside try and catch.
            using (State(player).Enter())
            {
                GameAccess.Right(player) = main;
                GameAccess.Left(player) = offhand;
                foreach (ItemDrop.ItemData item in equippedStates.Keys)
                {
                    // Items that leave the hands get m_equipped false; only the two new hand items
                    // are marked equipped.
                    item.m_equipped = ReferenceEquals(item, main) || ReferenceEquals(item, offhand);
                }
                try
                {
                    // SetupEquipment rebuilds the character from the new slots, and any exception
                    // it throws triggers the rollback below.
                    GameAccess.RefreshEquipment(player);
                    return true;
                }
                catch (Exception exception)
                {
                    // Restores slots and flags and then refreshes again. A second failure is only
                    // logged, and the false result stops Swap from showing a message.
                    GameAccess.Right(player) = previousRight;
                    GameAccess.Left(player) = previousLeft;
                    foreach (KeyValuePair<ItemDrop.ItemData, bool> entry in equippedStates)
                    {
                        entry.Key.m_equipped = entry.Value;
                    }
                    Plugin.Log.LogError("Hand update was rolled back: " + exception);
                    try
                    {
                        GameAccess.RefreshEquipment(player);
                    }
                    catch (Exception refreshException)
                    {
                        Plugin.Log.LogError("Could not refresh restored equipment: " + refreshException);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Repairs disallowed hand combinations left after an unequip. A building tool ends up
        /// alone in the right hand, an exclusive item stays alone in its own hand, and a lone
        /// eligible left item moves to the right. It does nothing for non-owners, for dead players,
        /// or while any lease is open.
        /// </summary>
        internal static void Normalize(Player player)
        {
            if (!Owns(player) || State(player).TransactionDepth != 0 || player.IsDead()) return;
            ItemDrop.ItemData right = GameAccess.Right(player);
            ItemDrop.ItemData left = GameAccess.Left(player);
            if (BuildingTool(left) || BuildingTool(right) && left != null)
            {
                // A right-hand tool is kept; otherwise the left-hand tool moves right. For
                // example, a hammer in the right hand with a sword in the left leaves the hammer
                // alone in the right hand.
                AssignHands(player, BuildingTool(right) ? right : left, null);
                return;
            }
            if (Exclusive(right) && left != null || Exclusive(left) && right != null)
            {
                if (Exclusive(right))
                {
                    AssignHands(player, right, null);
                }
                else
                {
                    AssignHands(player, null, left);
                }
                return;
            }
            // Continues only when the right hand is empty and the left item is eligible and still
            // in the inventory.
            if (right != null || !Eligible(left) || !player.GetInventory().ContainsItem(left))
            {
                return;
            }
            AssignHands(player, left, null);
        }

        /// <summary>
        /// Unequips an offhand weapon whose durability has reached zero, but never mid-attack, so
        /// an ongoing swing is not interrupted.
        /// </summary>
        internal static void RemoveBrokenOffhand(Player player)
        {
            if (!Owns(player) || player.IsDead() || player.InAttack()) return;
            ItemDrop.ItemData left = GameAccess.Left(player);
            if (SupportedWeapon(left) && left.m_shared.m_useDurability && left.m_durability <= 0f)
            {
                player.UnequipItem(left, false);
            }
        }
    }

    /// <summary>
    /// Warning state belongs to one owner at a time and is reset whenever the player or the
    /// threshold changes.
    /// </summary>
    internal static class EquipmentFeedback
    {
        private static Player owner;
        private static float nextCheck;
        private static int previousThreshold = -1;
        /// <summary>
        /// Per-item warning state, replaced wholesale on reset so stale flags from another player
        /// or threshold do not carry over.
        /// </summary>
        private static ConditionalWeakTable<ItemDrop.ItemData, WarningState> warnings =
            new ConditionalWeakTable<ItemDrop.ItemData, WarningState>();

        /// <summary>
        /// Warned suppresses repeat warnings until durability rises or climbs back above the
        /// threshold.
        /// </summary>
        private sealed class WarningState
        {
            internal bool Warned;
            internal float LastDurability;
        }

        /// <summary>
        /// True when the configuration selects Russian explicitly, or selects Auto while the game's
        /// selected language is Russian.
        /// </summary>
        private static bool Russian
        {
            get
            {
                return Plugin.Language.Value == "Russian"
                    || Plugin.Language.Value == "Auto" && Localization.instance != null
                        && Localization.instance.GetSelectedLanguage() == "Russian";
            }
        }
        private static string Hand(bool right) { return Russian ? (right ? "Правая" : "Левая") : (right ? "Right" : "Left"); }
        private static string Name(ItemDrop.ItemData item)
        {
            return Localization.instance == null ? item.m_shared.m_name
                : Localization.instance.Localize(item.m_shared.m_name);
        }
        /// <summary>
        /// Builds a hand label and localized name, plus a percentage rounded up and clamped to
        /// 0–100. For example, 37.2 of 100 durability shows 38%. Items without durability, or with
        /// a zero maximum, get no percentage.
        /// </summary>
        private static string Describe(ItemDrop.ItemData item, bool right)
        {
            string text = Hand(right) + ": " + Name(item);
            float maximum = item.m_shared.m_useDurability ? item.GetMaxDurability() : 0f;
            if (maximum > 0f)
            {
                text += " (" + Mathf.CeilToInt(Mathf.Clamp01(item.m_durability / maximum) * 100f) + "%)";
            }
            return text;
        }

        /// <summary>
        /// The first item is labelled as the right hand; Swap passes the new right item first.
        /// </summary>
        internal static void Swapped(Player player, ItemDrop.ItemData right, ItemDrop.ItemData left)
        {
            if (!Plugin.ShowSwapMessage.Value) return;
            player.Message(MessageHud.MessageType.TopLeft, Describe(right, true) + " • "
                + Describe(left, false));
        }

        /// <summary>
        /// Polled repeatedly. It resets state on owner or threshold change and checks at most every
        /// 0.5 seconds of unscaled time. A threshold of 0 disables checks, and warnings are shown
        /// only while a valid pair is held.
        /// </summary>
        internal static void Update(Player player)
        {
            int threshold = Plugin.DurabilityWarningPercent.Value;
            if (!ReferenceEquals(owner, player) || previousThreshold != threshold)
            {
                owner = player;
                previousThreshold = threshold;
                warnings = new ConditionalWeakTable<ItemDrop.ItemData, WarningState>();
                nextCheck = 0f;
            }
            if (threshold == 0 || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f;
            if (!Equipment.Owns(player) || player.IsDead() || player.InIntro()
                || player.InCutscene() || player.IsTeleporting()
                || !Equipment.Pair(player, out ItemDrop.ItemData right, out ItemDrop.ItemData left))
            {
                return;
            }
            // Both items are evaluated before the early return so each one's recorded durability
            // stays current.
            bool warningRight = NeedsWarning(right, threshold);
            bool warningLeft = NeedsWarning(left, threshold);
            if (!warningRight && !warningLeft) return;
            string text = Russian ? "Низкая прочность — " : "Low durability — ";
            if (warningRight) text += Describe(right, true);
            if (warningRight && warningLeft) text += " • ";
            if (warningLeft) text += Describe(left, false);
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// Worked example with threshold 25 and maximum 200: durability 60 is 30%, so no warning
        /// and the flag resets. Durability 40 is 20%, so it warns once, and a later 38 stays
        /// silent. Any rise in durability, such as a repair, clears the flag.
        /// </summary>
        private static bool NeedsWarning(ItemDrop.ItemData item, int threshold)
        {
            if (!item.m_shared.m_useDurability) return false;
            float maximum = item.GetMaxDurability();
            if (maximum <= 0f) return false;
            WarningState state = warnings.GetOrCreateValue(item);
            // A new state has LastDurability 0, so any positive durability on first sight clears
            // Warned, which is already false.
            if (item.m_durability > state.LastDurability)
            {
                state.Warned = false;
            }
            state.LastDurability = item.m_durability;
            if (item.m_durability / maximum * 100f > threshold)
            {
                state.Warned = false;
                return false;
            }
            if (state.Warned) return false;
            state.Warned = true;
            return true;
        }
    }
}
