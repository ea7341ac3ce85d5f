/*
 * The rules, branches and error paths that the jobs rest on.
 */
using System;
using DualWieldCore;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Covers the edge cases beneath the features: an API check that fails at load, the clamping in
/// CombatBalance, items that must not pair, refused swaps and attacks, hands that cannot strike,
/// limits on health and durability, where experience goes, cancelled pairs and rolled-back hand
/// changes. Failures are forced with Breaking, which puts a throwing prefix on a method under its
/// own Harmony id and then removes only that id. Shared static state, such as config entries,
/// InventoryGui.m_visible and CombatPatches.Resolving, is reset in finally blocks so later tests
/// start from the defaults.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// As a Harmony prefix this throws before the patched method body runs, so each call fails the
    /// way a missing member would.
    /// </summary>
    private static bool Throw() { throw new MissingMethodException("Attack", "Start"); }

    /// <summary>
    /// Runs the action with the method made to throw, as a game without that member would.
    /// </summary>
    private static void Breaking(Type type, string method, Action action)
    {
        // The separate id means UnpatchAll removes only this test's prefix and leaves the
        // plug-in's patches in place.
        var harmony = new Harmony("tests");
        harmony.Patch(AccessTools.Method(type, method), new HarmonyMethod(typeof(RuleTests), nameof(Throw)));
        try { action(); }
        finally { harmony.UnpatchAll("tests"); }
    }

    [Fact]
    public void StartLogsAndPatchesNothingWhenTheGameLacksAMember()
    {
        // Loads the plug-in first, so its patches exist before the prefixes are counted.
        _ = World.Loader;
        var equip = AccessTools.Method(typeof(Humanoid), "EquipItem");
        var before = Harmony.GetPatchInfo(equip).Prefixes.Count;
        string printed = null;
        // Validate is made to throw while a second Plugin component starts, and its console log is
        // captured.
        Breaking(typeof(GameAccess), "Validate",
            () => printed = World.Printed(() => new GameObject("Loader").AddComponent<Plugin>()));
        Assert.Contains("[Error  :DualWieldCore] The game's API has changed, nothing is patched", printed);
        // The failed start must not add any prefix to EquipItem.
        Assert.Equal(before, Harmony.GetPatchInfo(equip).Prefixes.Count);
    }

    [Fact]
    public void CombatBalanceClampsAndFallsBack()
    {
        Assert.Equal(.675f, CombatBalance.DamageScale(.6f, 50f, .25f), 4);
        Assert.Equal(.6f, CombatBalance.DamageScale(float.NaN, -5f, .25f), 4);
        Assert.Equal(2.5f, CombatBalance.DamageScale(9f, 300f, float.PositiveInfinity), 4);
        Assert.Equal(0f, CombatBalance.ResourceCost(-5f, float.NegativeInfinity, 1f));
        Assert.Equal(22.5f, CombatBalance.ResourceCost(10f, 20f, float.NaN), 4);
        Assert.Equal(201f, CombatBalance.SkillAdjustedEitr(300f, 1f), 3);
    }

    [Fact]
    public void ExcludedBrokenConsumingOrMagicWeaponsDoNotPair()
    {
        // Each spoiler breaks pairing a different way: a prefab named in the config's excluded
        // list, zero durability, an attack that consumes the item, and the Staves animation state.
        foreach (Action<ItemDrop.ItemData> spoil in new Action<ItemDrop.ItemData>[]
        {
            item => item.m_dropPrefab = new GameObject("KnifeChitin"),
            item => item.m_durability = 0f,
            item => item.m_shared.m_attack.m_consumeItem = true,
            item => item.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.Staves,
        })
        {
            // A fresh world for each case keeps one case's equipment from affecting the next.
            var world = new World();
            var main = world.Weapon("Axe");
            var other = world.Weapon("Other");
            spoil(other);
            world.Player.EquipItem(main);
            world.Player.EquipItem(other);
            Assert.Null(world.Player.m_leftItem);
        }
    }

    [Fact]
    public void SwapIsRefusedWhileAttackingOrWithAScreenOpen()
    {
        var world = new World();
        var (main, _) = world.Pair();
        world.Player.StartAttack(world.Target, false);
        world.Hit();
        // The first press comes while the attack is still running after its hit.
        Input.Press(Plugin.SwapKey.Value, World.Frame);
        world.Player.m_currentAttack.Stop();
        InventoryGui.m_visible = true;
        // The second press comes with the inventory screen marked open; the finally block closes
        // it again even if the press throws.
        try { Input.Press(Plugin.SwapKey.Value, World.Frame); }
        finally { InventoryGui.m_visible = false; }
        Assert.Same(main, world.Player.m_rightItem);
    }

    [Fact]
    public void NewAttackIsRefusedUntilBothHandsStruck()
    {
        var world = new World();
        world.Pair();
        Assert.True(world.Player.StartAttack(world.Target, false));
        // The first pair has not struck yet, so a second attack is refused.
        Assert.False(world.Player.StartAttack(world.Target, false));
        world.Hit();
        Assert.True(world.Player.StartAttack(world.Target, false));
    }

    [Fact]
    public void HandWithoutStaminaOrWithABrokenWeaponDoesNotStrike()
    {
        var tired = new World();
        tired.Pair();
        tired.Player.m_stamina = 20f;
        tired.Player.StartAttack(tired.Target, false);
        // With 20 stamina the first hand pays 15 and strikes, leaving 5, which is too little for
        // the second.
        tired.Hit();
        // One hand's 12 damage gives 100 − 12 = 88.
        Assert.Equal(88f, tired.Target.GetHealth(), 3);
        Assert.Equal(5f, tired.Player.m_stamina, 3);

        var broken = new World();
        var (_, offhand) = broken.Pair();
        broken.Player.StartAttack(broken.Target, false);
        offhand.m_durability = 0f;
        // The off-hand weapon breaks after the attack starts but before the hit, so only the main
        // hand deals damage.
        broken.Hit();
        Assert.Equal(88f, broken.Target.GetHealth(), 3);
    }

    [Fact]
    public void HealthCostLeavesOneHealth()
    {
        var world = new World();
        var (main, offhand) = world.Pair();
        // Each hand costs 8 health against only 5, yet both still strike: the target ends at 76
        // and the player is held at 1.
        main.m_shared.m_attack.m_attackHealth = offhand.m_shared.m_attack.m_attackHealth = 8f;
        world.Player.m_health = 5f;
        world.Player.StartAttack(world.Target, false);
        world.Hit();
        Assert.Equal(1f, world.Player.GetHealth());
        Assert.Equal(76f, world.Target.GetHealth(), 3);
    }

    [Fact]
    public void OffhandKeepsItsDurabilityWhenOffhandDurabilityIsOff()
    {
        var world = new World();
        var (main, offhand) = world.Pair();
        Plugin.OffhandDurability.Value = false;
        try
        {
            world.Player.StartAttack(world.Target, false);
            world.Hit();
        }
        finally { Plugin.OffhandDurability.Value = true; }
        Assert.Equal(99f, main.m_durability);
        Assert.Equal(100f, offhand.m_durability);
    }

    [Fact]
    public void ExperienceComesOnceAndOnlyFromTheStrikingWeaponsSkill()
    {
        var world = new World();
        world.Pair();
        world.Player.StartAttack(world.Target, false);
        var pair = CombatPatches.Context(world.Player.m_currentAttack);
        var skills = world.Body.GetComponent<Skills>();
        // Sets the strike scope by hand for the right weapon, as if that hit were being resolved;
        // the static is cleared afterwards.
        CombatPatches.Resolving = new StrikeScope(pair, pair.Right);
        try
        {
            // Blocking is not the striking weapon's skill, so the core skill stays at 0.
            skills.RaiseSkill(Skills.SkillType.Blocking, 1f);
            Assert.Equal(0f, skills.GetSkillFactor(CoreSkill.Type));
            skills.RaiseSkill(Skills.SkillType.Axes, 1f);
            skills.RaiseSkill(Skills.SkillType.Axes, 1f);
            // Two Axes raises within one scope give only .01, so the experience counts once.
            Assert.Equal(.01f, skills.GetSkillFactor(CoreSkill.Type), 4);
        }
        finally { CombatPatches.Resolving = null; }
    }

    [Fact]
    public void StopDeathOrASwappedWeaponCancelThePair()
    {
        // Each cancel runs after the attack starts and before Hit: stopping it, killing the
        // player, or swapping the hands.
        foreach (Action<World> cancel in new Action<World>[]
        {
            world => world.Player.m_currentAttack.Stop(),
            world => world.Player.m_health = 0f,
            world => Equipment.Swap(world.Player),
        })
        {
            var world = new World();
            world.Pair();
            world.Player.StartAttack(world.Target, false);
            cancel(world);
            world.Hit();
            Assert.Equal(100f, world.Target.GetHealth());
        }
    }

    [Fact]
    public void PairAnimationsFollowTheWeaponsAndTheRequest()
    {
        var knife = new World();
        // The main weapon keeps the Axes skill and only the off-hand weapon is a knife, yet the
        // secondary attack uses the dual knife animation.
        knife.Pair(Skills.SkillType.Knives);
        knife.Player.StartAttack(knife.Target, true);
        Assert.Equal("dual_knives_secondary", knife.Player.m_currentAttack.m_attackAnimation);

        var swords = new World();
        var (main, _) = swords.Pair(Skills.SkillType.Swords);
        // Both hands use swords here, and the secondary request picks dualaxes3.
        main.m_shared.m_skillType = Skills.SkillType.Swords;
        swords.Player.StartAttack(swords.Target, true);
        Assert.Equal("dualaxes3", swords.Player.m_currentAttack.m_attackAnimation);
    }

    [Fact]
    public void HandsArePutBackWhenTheRefreshThrows()
    {
        var world = new World();
        var (main, offhand) = world.Pair();
        string printed = null;
        // SetupEquipment throws during the swap, so the hand update fails partway and must be
        // undone.
        Breaking(typeof(Humanoid), "SetupEquipment", () => printed = World.Printed(() => Equipment.Swap(world.Player)));
        Assert.Same(main, world.Player.m_rightItem);
        Assert.Same(offhand, world.Player.m_leftItem);
        // Rollback restores the equipped flags as well as the hand slots.
        Assert.True(main.m_equipped && offhand.m_equipped);
        Assert.Contains("Hand update was rolled back", printed);
    }

    [Fact]
    public void DurabilityWarningIsOffAtZero()
    {
        var world = new World();
        var (main, _) = world.Pair();
        main.m_durability = 1f;
        // A threshold of 0 turns the warning off even at 1% durability; the finally block restores
        // 10 for the other tests.
        Plugin.DurabilityWarningPercent.Value = 0;
        try { Assert.DoesNotContain("Low durability", World.Printed(World.Frame)); }
        finally { Plugin.DurabilityWarningPercent.Value = 10; }
    }
}
