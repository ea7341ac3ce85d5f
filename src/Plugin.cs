/*
 * The mod loader's plug-in: Awake binds the config entries, checks the game's API and applies
 * every Harmony patch of this assembly, or logs the error and patches nothing; each frame, for
 * the local player, Update removes a broken off-hand weapon, warns of low durability and swaps
 * the hands when the swap key is pressed.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DualWieldCore
{
    /// <summary>
    /// The same Guid names the plug-in to the loader, its config file and the Harmony instance that
    /// applies the patches below.
    /// </summary>
    [BepInPlugin(Guid, "DualWieldCore", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "DualWieldCore";
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<float> CostMultiplier;
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> MaxSkillBonus;
        internal static ConfigEntry<float> ExperienceMultiplier;
        internal static ConfigEntry<string> ExcludedPrefabs;
        internal static ConfigEntry<bool> ShowSwapMessage;
        internal static ConfigEntry<int> DurabilityWarningPercent;
        internal static ConfigEntry<bool> OffhandDurability;
        internal static ConfigEntry<KeyCode> SwapKey;
        internal static ManualLogSource Log;

        /// <summary>
        /// Every entry is bound before the API check, so Update can read SwapKey even when nothing
        /// is patched, instead of meeting a null entry. Log is assigned first because the catch
        /// below uses it.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Language = Config.Bind("General", "Language", "Auto", "Auto, English or Russian.");
            CostMultiplier = Config.Bind("Combat", "CostMultiplier", .75f, "Each hand's stamina cost multiplier.");
            DamageMultiplier = Config.Bind("Combat", "DamageMultiplier", .6f, "Each hand's damage multiplier.");
            MaxSkillBonus = Config.Bind("Combat", "MaxSkillBonus", .25f, "Damage bonus at dual skill 100.");
            ExperienceMultiplier = Config.Bind("Combat", "ExperienceMultiplier", 1f, "Dual skill experience multiplier.");
            OffhandDurability = Config.Bind("Combat", "OffhandDurability", true, "Whether the off-hand weapon wears.");
            ExcludedPrefabs = Config.Bind("Equipment", "ExcludedPrefabs", "", "Comma-separated prefab names that never pair.");
            ShowSwapMessage = Config.Bind("Equipment", "ShowSwapMessage", true, "Show the hands after a swap.");
            DurabilityWarningPercent = Config.Bind("Equipment", "DurabilityWarningPercent", 10, "Warn at this durability %; 0 turns it off.");
            SwapKey = Config.Bind("Equipment", "SwapKey", KeyCode.G, "The key that swaps the hands.");
            // When Validate throws, Awake logs the exception and returns before PatchAll runs, so
            // no patch of this assembly is applied at all.
            try
            {
                GameAccess.Validate();
            }
            catch (Exception exception)
            {
                Log.LogError("The game's API has changed, nothing is patched: " + exception);
                return;
            }
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// Update runs each frame whether or not Awake patched anything. The steps run in order, so
        /// the durability feedback and the swap see the hands as they are after a broken off-hand
        /// has been removed.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            Equipment.RemoveBrokenOffhand(player);
            EquipmentFeedback.Update(player);
            // GetKeyDown is true only on the frame the key goes down, so holding the key swaps
            // once. Because of the short-circuit, CanSwapNow is evaluated only on that frame.
            if (Input.GetKeyDown(SwapKey.Value) && Equipment.CanSwapNow(player))
            {
                Equipment.Swap(player);
            }
        }
    }
}
