/*
 * Splits a dual-wield attack into a driver Attack, which animates but strikes nothing, and two
 * cloned per-hand Attacks that each strike when Dispatch is called with index 0, then 1.
 * StartAttack's prefix records the requested secondary flag in a thread-static request, and it
 * refuses new attacks while a pair is unfinished. Attack.Start's prefix registers an AttackContext
 * for the driver, and its finalizer binds the hand clones or drops the context. During a hand's
 * strike, the thread-static Resolving scope drives the damage scaling and the dual-skill
 * experience.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace DualWieldCore
{
    [HarmonyPatch]
    internal static class CombatPatches
    {
        /// <summary>
        /// Weak keys let a context go away together with its Attack.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, AttackContext> Contexts =
            new ConditionalWeakTable<Attack, AttackContext>();
        [ThreadStatic] private static AttackRequest request;
        /// <summary>
        /// Non-null only while Dispatch runs a hand's OnAttackTrigger.
        /// </summary>
        [ThreadStatic] internal static StrikeScope Resolving;

        /// <summary>
        /// Returns null for any attack Prepare did not register, which is how the other patches
        /// tell a normal attack from a pair driver.
        /// </summary>
        internal static AttackContext Context(Attack attack)
        {
            AttackContext result;
            return Contexts.TryGetValue(attack, out result) ? result : null;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPrefix]
        private static bool CaptureRequest(Humanoid __instance, ref bool secondaryAttack,
            ref bool __result, out AttackRequest __state)
        {
            // The outer request is kept in __state and restored by the finalizer, so nested or
            // throwing StartAttack calls leave request as it was.
            __state = request;
            request = new AttackRequest(__instance, secondaryAttack);
            var player = __instance as Player;
            if (player == null || !Equipment.Owns(player)) return true;
            var current = GameAccess.CurrentAttack(player);
            var context = current == null ? null : Context(current);
            // While the pair still holds and a hand has not yet struck, the new attack is refused
            // instead of replacing the driver mid-swing.
            if (context != null && context.StillEquipped && !context.Complete && !current.IsDone())
            {
                __result = false; return false;
            }
            ItemData main, offhand;
            // A pair always starts as primary; the original secondary choice is already stored in
            // request for Prepare.
            if (Equipment.Pair(player, out main, out offhand)) secondaryAttack = false;
            else if (secondaryAttack && Equipment.SupportedWeapon(GameAccess.Right(player)))
            {
                // A single supported weapon keeps its secondary attack only if that attack exists
                // and deals direct damage.
                if (!GameAccess.Right(player).HaveSecondaryAttack() ||
                    !Equipment.DirectDamage(GameAccess.Right(player).m_shared.m_secondaryAttack))
                    secondaryAttack = false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyFinalizer]
        private static void ReleaseRequest(AttackRequest __state) { request = __state; }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        [HarmonyPrefix]
        private static void Prepare(Attack __instance, Humanoid character,
            ItemData weapon, out AttackContext __state)
        {
            __state = null;
            var player = character as Player;
            if (player == null || !Equipment.Owns(player)) return;
            ItemData main, offhand;
            if (!Equipment.Pair(player, out main, out offhand))
            {
                // Without a pair, a supported weapon whose attack deals no direct damage is
                // rewritten into a short horizontal swing, using the same values as HandAttack.
                if (Equipment.SupportedWeapon(weapon) && !Equipment.DirectDamage(__instance))
                {
                    __instance.m_attackType = Attack.AttackType.Horizontal;
                    __instance.m_consumeItem = false;
                    __instance.m_attackRange = 1.8f;
                    __instance.m_attackRayWidth = .25f;
                    __instance.m_attackAngle = 90f;
                    __instance.m_attackOriginJoint = "";
                    // The animation is borrowed only if that prefab exists; otherwise the original
                    // animation stays.
                    var prefab = ObjectDB.instance.GetItemPrefab("SpearBronze");
                    if (prefab)
                    {
                        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
                        __instance.m_attackAnimation = shared.m_attackAnimation;
                        __instance.m_attackChainLevels = shared.m_attackChainLevels;
                        __instance.m_attackRandomAnimations = shared.m_attackRandomAnimations;
                    }
                }
                return;
            }
            if (weapon != main) return;
            // Returning here keeps the changes below off the item's shared attack objects.
            if (__instance == main.m_shared.m_attack ||
                __instance == main.m_shared.m_secondaryAttack) return;
            // The request counts only if it came from this player; otherwise the pair is primary.
            var secondary = request != null && request.Character == player && request.Secondary;
            PairedAnimation.Ensure(player);
            var context = new AttackContext(player, main, offhand, secondary);
            // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed
            // first.
            Contexts.Remove(__instance);
            Contexts.Add(__instance, context);
            __state = context;
            // Any knife picks the knife animations, and two swords on secondary pick dualaxes3;
            // for example, a knife and an axe on secondary give dual_knives_secondary.
            var usesKnives = context.Main.m_shared.m_skillType == Skills.SkillType.Knives ||
                context.Offhand.m_shared.m_skillType == Skills.SkillType.Knives;
            var swords = context.Main.m_shared.m_skillType == Skills.SkillType.Swords &&
                context.Offhand.m_shared.m_skillType == Skills.SkillType.Swords;
            __instance.m_attackAnimation = secondary && swords ? "dualaxes3" :
                (usesKnives ? "dual_knives" : "dualaxes") + (secondary ? "_secondary" : "");
            __instance.m_attackChainLevels = secondary ? 1 : 4;
            __instance.m_attackRandomAnimations = 0;
            // Keep the driver resource-free; each runtime copy owns exact cost.
            __instance.m_attackType = Attack.AttackType.Horizontal;
            __instance.m_attackStamina = __instance.m_attackEitr =
                __instance.m_attackHealth = __instance.m_attackHealthPercentage = 0f;
            // Item use, looping, drawing, reloading and self-kill are all cleared on the driver.
            __instance.m_consumeItem = false;
            __instance.m_loopingAttack = false;
            __instance.m_bowDraw = false;
            __instance.m_requiresReload = false;
            __instance.m_attackKillsSelf = false;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        [HarmonyFinalizer]
        private static void CompleteStart(Attack __instance, bool __result,
            Exception __exception, AttackContext __state)
        {
            if (__state == null) return;
            // A failed or throwing Start cancels and unregisters the context, so the hands are
            // never bound and StartAttack stops treating the pair as in progress.
            if (!__result || __exception != null)
            {
                __state.Cancelled = true;
                Contexts.Remove(__instance);
                return;
            }
            HandRuntime.Bind(__instance, __state.Right);
            HandRuntime.Bind(__instance, __state.Left);
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), new Type[0])]
        [HarmonyPostfix]
        private static void DriverEitr(Attack __instance, ref float __result)
        {
            if (Context(__instance) != null) __result = 0f;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        [HarmonyPrefix]
        private static bool SuppressDriver(Attack __instance) { return Context(__instance) == null; }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
        [HarmonyPrefix]
        private static void StopPair(Attack __instance)
        {
            var context = Context(__instance);
            if (context != null) context.Cancelled = true;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Abort))]
        [HarmonyPrefix]
        private static void AbortPair(Attack __instance) { StopPair(__instance); }

        /// <summary>
        /// Strikes one hand: index 0 is the right hand and index 1 the left, and the left strikes
        /// only after the right has been tried. Attempted is set before the durability and stamina
        /// checks, so a broken weapon or missing stamina uses up that hand's turn without a hit.
        /// </summary>
        internal static void Dispatch(Attack driver, int index)
        {
            var context = Context(driver);
            if (context == null || !context.StillEquipped || driver.IsDone() ||
                index < 0 || index > 1) return;
            var hand = index == 0 ? context.Right : context.Left;
            if (hand.Attempted || (index == 1 && !context.Right.Attempted)) return;
            hand.Attempted = true;
            if (hand.Weapon.m_shared.m_useDurability && hand.Weapon.m_durability <= 0f) return;
            var cost = HandRuntime.StaminaCost(hand);
            // The tiny margin means a cost exactly equal to the current stamina is refused.
            if (!context.Player.HaveStamina(cost + .0001f)) return;
            context.Player.UseStamina(cost);
            // The health cost is capped at current health minus one, so 5 health and a cost of 8
            // take 4; at 1 health or less, nothing is taken.
            context.Player.UseHealth(Math.Min(Math.Max(0f,
                context.Player.GetHealth() - 1f), HandRuntime.HealthCost(hand)));
            // The snapshot lets an off-hand hit's durability loss be undone when OffhandDurability
            // is off.
            var before = hand.Weapon.m_durability;
            var previous = Resolving;
            Resolving = new StrikeScope(context, hand);
            try { hand.Runtime.OnAttackTrigger(); }
            finally
            {
                if (hand.Left && !Plugin.OffhandDurability.Value)
                    hand.Weapon.m_durability = before;
                Resolving = previous;
            }
        }

        [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetDamage), typeof(int), typeof(float))]
        [HarmonyPostfix]
        private static void HandDamage(ItemData __instance, ref HitData.DamageTypes __result)
        {
            var scope = Resolving;
            // Only the striking hand's weapon is scaled; other GetDamage calls made during the
            // strike are left unchanged.
            if (scope != null && __instance == scope.Hand.Weapon) __result.Modify(scope.Pair.DamageScale);
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        [HarmonyPostfix]
        private static void AwardExperience(Skills __instance, Skills.SkillType skillType, float factor)
        {
            var scope = Resolving;
            // Experience is awarded at most once per hand, only to this player's Skills, only for
            // a positive factor and only for the striking weapon's own skill. The flag is set
            // first, so the nested RaiseSkill call, which re-enters this postfix, returns early.
            if (scope == null || scope.Hand.ExperienceAwarded || __instance != scope.Pair.Skills ||
                factor <= 0f || skillType != scope.Hand.Weapon.m_shared.m_skillType) return;
            scope.Hand.ExperienceAwarded = true;
            // A factor of 1 with an experience multiplier of 1.5 raises the dual skill by 1.5.
            __instance.RaiseSkill(CoreSkill.Type,
                CombatBalance.FiniteRange(factor, 0f, 0f, 100f) * scope.Pair.Experience);
        }
    }

    /// <summary>
    /// Holds one hand's edited clone of its weapon attack, plus flags for whether that hand has
    /// struck and whether it has earned experience.
    /// </summary>
    internal sealed class HandAttack
    {
        internal readonly ItemData Weapon;
        internal readonly Attack Runtime;
        internal readonly bool Left;
        internal bool Attempted;
        internal bool ExperienceAwarded;

        internal HandAttack(ItemData weapon, bool left, bool secondary)
        {
            Weapon = weapon;
            Left = left;
            Runtime = Equipment.PairAttack(weapon, secondary).Clone();
            // Stamina is scaled here, so 20 × .75 = 15 per hand.
            Runtime.m_attackStamina *= CombatBalance.FiniteRange(
                Plugin.CostMultiplier.Value, .75f, 0f, 2f);
            Runtime.m_consumeItem = false;
            Runtime.m_loopingAttack = false;
            Runtime.m_bowDraw = false;
            Runtime.m_requiresReload = false;
            Runtime.m_attackChainLevels = 1;
            if (!Equipment.DirectDamage(Runtime))
            {
                Runtime.m_attackType = Attack.AttackType.Horizontal;
                Runtime.m_attackRange = 1.8f;
                Runtime.m_attackRayWidth = .25f;
                Runtime.m_attackAngle = 90f;
                Runtime.m_attackOriginJoint = "";
            }
            // The left hand mirrors the offset and swaps Right for Left in the joint name, so the
            // hit comes from the off-hand side.
            if (left)
            {
                Runtime.m_attackOffset = -Runtime.m_attackOffset;
                Runtime.m_attackOriginJoint = Runtime.m_attackOriginJoint.Replace("Right", "Left");
            }
        }
    }

    /// <summary>
    /// Damage scale and experience are fixed when the attack starts, so config or skill changes
    /// only affect later attacks.
    /// </summary>
    internal sealed class AttackContext
    {
        internal readonly Player Player;
        internal readonly Skills Skills;
        internal readonly ItemData Main, Offhand;
        internal readonly HandAttack Right, Left;
        internal readonly float DamageScale, Experience;
        internal readonly bool Secondary;
        internal bool Cancelled;
        internal bool Complete { get { return Right.Attempted && Left.Attempted; } }

        internal AttackContext(Player player, ItemData main, ItemData offhand, bool secondary)
        {
            Player = player;
            Skills = player.GetComponent<Skills>();
            Main = main;
            Offhand = offhand;
            Secondary = secondary;
            Right = new HandAttack(main, false, secondary);
            Left = new HandAttack(offhand, true, secondary);
            DamageScale = CombatBalance.DamageScale(Plugin.DamageMultiplier.Value,
                player.GetSkillFactor(CoreSkill.Type) * 100f, Plugin.MaxSkillBonus.Value);
            Experience = CombatBalance.FiniteRange(Plugin.ExperienceMultiplier.Value, 1f, 0f, 5f);
        }

        /// <summary>
        /// Becomes false on cancel, death, stagger, dodge or lost ownership, or if either weapon is
        /// swapped out or leaves the inventory.
        /// </summary>
        internal bool StillEquipped
        {
            get
            {
                return !Cancelled && Player && !Player.IsDead() && Equipment.Owns(Player) &&
                    !Player.IsStaggering() && !Player.InDodge() &&
                    GameAccess.Right(Player) == Main &&
                    GameAccess.Left(Player) == Offhand &&
                    Player.GetInventory().ContainsItem(Main) &&
                    Player.GetInventory().ContainsItem(Offhand);
            }
        }
    }

    internal sealed class StrikeScope
    {
        internal readonly AttackContext Pair;
        internal readonly HandAttack Hand;
        internal StrikeScope(AttackContext pair, HandAttack hand) { Pair = pair; Hand = hand; }
        internal ItemData Weapon { get { return Hand.Weapon; } }
    }

    /// <summary>
    /// Carries the character and the unmodified secondary flag from StartAttack to Prepare.
    /// </summary>
    internal sealed class AttackRequest
    {
        internal readonly Humanoid Character;
        internal readonly bool Secondary;
        internal AttackRequest(Humanoid character, bool secondary)
        { Character = character; Secondary = secondary; }
    }
}
