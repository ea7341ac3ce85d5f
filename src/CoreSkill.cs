/*
 * Defines the custom dual-wield skill: a fixed skill type id, a definition built once whose icon
 * is decoded from an embedded PNG, and the localized name and description added to the game's
 * Localization.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace DualWieldCore
{
    internal static class CoreSkill
    {
        internal const Skills.SkillType Type = (Skills.SkillType)1846298701;
        private static Skills.SkillDef definition;

        internal static Skills.SkillDef Definition
        {
            get
            {
                // The definition is cached after the first success; a throw leaves the cache
                // empty, so the next read tries again.
                if (definition != null) return definition;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DualWieldCore.skill-icon.png") ?? throw new InvalidOperationException("Missing embedded skill icon."))
                using (var buffer = new System.IO.MemoryStream())
                {
                    stream.CopyTo(buffer);
                    // LoadImage replaces the 2×2 size with the image's own size.
                    var texture = new Texture2D(2, 2);
                    // ImageConversion is reached by reflection, so no direct reference to that
                    // module is needed; passing true marks the texture as not readable after
                    // upload.
                    var image = Assembly.Load("UnityEngine.ImageConversionModule").GetType("UnityEngine.ImageConversion", true);
                    var load = image.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }) ?? throw new MissingMethodException("UnityEngine.ImageConversion.LoadImage");
                    if (!(bool)load.Invoke(null, new object[] { texture, buffer.ToArray(), true }))
                        throw new InvalidOperationException("Could not decode skill icon.");
                    definition = new Skills.SkillDef
                    {
                        m_skill = Type,
                        m_description = "$skilldesc_dualwieldcore",
                        m_icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f)),
                        m_increseStep = 1f
                    };
                    return definition;
                }
            }
        }

        internal static void Translate(Localization localization, string language)
        {
            // Russian is chosen when the config forces it, or when the config is Auto and the game
            // language is Russian; any other setting gives English.
            var russian = Plugin.Language.Value == "Russian" ||
                (Plugin.Language.Value == "Auto" && language == "Russian");
            // The name key is built from the skill type's integer value.
            AddWord(localization, "skill_" + ((int)Type).ToString(), russian ? "Парное оружие" : "Dual Wield");
            AddWord(localization, "skilldesc_dualwieldcore", russian ?
                "Увеличивает урон при одновременном использовании двух одноручных оружий." :
                "Increases damage while fighting with two one-handed weapons.");
        }
        private static void AddWord(Localization localization, string key, string value)
        { GameAccess.Require(typeof(Localization), "AddWord").Invoke(localization, new object[] { key, value }); }
    }
}
