/*
 * Registers CoreSkill with the game's skill system. It adds the definition to the skill list once
 * on Awake, answers GetSkillDef for that type without running the original, forces IsSkillValid to
 * true, and reapplies translations whenever a language is set up and when the main menu wakes.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace DualWieldCore
{
    [HarmonyPatch]
    internal static class SkillPatches
    {
        [HarmonyPatch(typeof(Skills), "Awake"), HarmonyPostfix]
        private static void Register(List<Skills.SkillDef> ___m_skills)
        {
            // The existence check keeps a second copy of the definition out of the list.
            if (!___m_skills.Exists(definition => definition.m_skill == CoreSkill.Type))
            {
                ___m_skills.Add(CoreSkill.Definition);
            }
        }

        [HarmonyPatch(typeof(Skills), "GetSkillDef"), HarmonyPrefix]
        private static bool Definition(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            // Returning false from a prefix skips the original lookup and returns the definition
            // set here.
            if (type != CoreSkill.Type) return true;
            __result = CoreSkill.Definition;
            return false;
        }

        [HarmonyPatch(typeof(Skills), "IsSkillValid"), HarmonyPostfix]
        private static void Valid(Skills.SkillType type, ref bool __result)
        {
            if (type == CoreSkill.Type)
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Localization), "SetupLanguage"), HarmonyPostfix]
        private static void Language(Localization __instance, string language)
        {
            CoreSkill.Translate(__instance, language);
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake"), HarmonyPostfix]
        private static void MenuLanguage()
        {
            if (Localization.instance != null)
            {
                CoreSkill.Translate(Localization.instance, Localization.instance.GetSelectedLanguage());
            }
        }
    }
}
