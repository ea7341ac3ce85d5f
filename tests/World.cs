/*
 * The host's part for the tests: the plug-in loaded once, as the loader loads it, with a config
 * file that names excluded prefabs; the item database; and, for each test, a fresh local player
 * with an animator and skills, facing a target.
 */
using System;
using System.IO;
using DualWieldCore;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class World
{
    internal static readonly GameObject Loader = Load();
    internal readonly GameObject Body = new GameObject("Player");
    internal readonly Player Player;
    internal readonly Character Target = new GameObject("Target").AddComponent<Character>();

    // The static constructor loads the plug-in before the first world is made.
    static World() { }

    internal World()
    {
        Body.AddComponent<ZNetView>();
        Body.AddComponent<Animator>();
        Body.AddComponent<CharacterAnimEvent>();
        Body.AddComponent<Skills>();
        Player = Body.AddComponent<Player>();
    }

    private static GameObject Load()
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", "DualWieldCore.cfg"),
            "[Equipment]\nExcludedPrefabs = AxeFlint, KnifeChitin\n");
        var loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();
        var spear = new GameObject("SpearBronze").AddComponent<ItemDrop>();
        spear.m_itemData.m_shared.m_attack.m_attackAnimation = "spear_poke";
        new GameObject("ObjectDB").AddComponent<ObjectDB>().m_items.Add(spear.gameObject);
        return loader;
    }

    internal ItemDrop.ItemData Weapon(string name, Skills.SkillType skill = Skills.SkillType.Axes)
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = name;
        item.m_shared.m_skillType = skill;
        item.m_shared.m_damages.m_slash = 20f;
        item.m_shared.m_attack.m_attackAnimation = "swing";
        Player.GetInventory().AddItem(item);
        return item;
    }

    /// <summary>
    /// Equips the main-hand weapon, then the off-hand one.
    /// </summary>
    internal (ItemDrop.ItemData Main, ItemDrop.ItemData Offhand) Pair(Skills.SkillType offhand = Skills.SkillType.Axes)
    {
        var pair = (Weapon("Axe"), Weapon("Second", offhand));
        Player.EquipItem(pair.Item1);
        Player.EquipItem(pair.Item2);
        return pair;
    }

    internal void Hit() { Body.SendMessage("OnAttackTrigger"); }

    internal static void Frame() { Loader.SendMessage("Update"); }

    internal static string Printed(Action action)
    {
        var output = System.Console.Out;
        var printed = new StringWriter();
        System.Console.SetOut(printed);
        try { action(); }
        finally { System.Console.SetOut(output); }
        return printed.ToString();
    }
}
