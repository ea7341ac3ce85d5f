/*
 * A stand-in for the game's items (ItemDrop, its ItemData and SharedData), damage (HitData), the
 * inventory, the item database (ObjectDB) and build piece tables, not the game's: item values as
 * plain fields, with the rules the plug-in reads of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Consumable, OneHandedWeapon, Bow, Shield, TwoHandedWeapon, Torch, Tool, TwoHandedWeaponLeft }

        public enum AnimationState { Unarmed, OneHanded, Bow, Crossbow, Staves, MagicItem, DualAxes }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.OneHandedWeapon;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public bool m_useDurability = true;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public bool m_tamedOnly;
            public PieceTable m_buildPieces;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public float m_durability = 100f;
        public bool m_equipped;
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        /// <summary>
        /// This stub returns the shared maximum for every quality. The game adds a durability bonus
        /// for each quality level above the first.
        /// </summary>
        public float GetMaxDurability() { return m_shared.m_maxDurability; }

        // An attack is there when it has an animation to play.
        public bool HavePrimaryAttack() { return !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation); }

        public bool HaveSecondaryAttack() { return !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation); }

        /// <summary>
        /// This stub ignores quality and world level and returns the shared damages. The game adds
        /// per-level damage for each quality level above the first.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) { return m_shared.m_damages; }
    }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
        }

        public float GetTotalDamage() { return m_blunt + m_slash + m_pierce; }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); }

    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }
}

public class PieceTable : MonoBehaviour { }
