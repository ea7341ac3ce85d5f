/*
 * A stand-in for the game's Skills, not the game's: one definition for each of the game's skill
 * types, and a level from 0 to 100 that RaiseSkill raises by the definition's step times the
 * factor, for a valid skill that has a definition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Crossbows }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    private List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    private void Awake()
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (type != SkillType.None) m_skills.Add(new SkillDef { m_skill = type });
    }

    public SkillDef GetSkillDef(SkillType type) { return m_skills.Find(definition => definition.m_skill == type); }

    /// <summary>
    /// Only the game's own skill types are valid.
    /// </summary>
    public bool IsSkillValid(SkillType type) { return type != SkillType.None && Enum.IsDefined(typeof(SkillType), type); }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (!IsSkillValid(skillType)) return;
        var definition = GetSkillDef(skillType);
        if (definition == null) return;
        m_levels[skillType] = Math.Min(100f, GetSkillFactor(skillType) * 100f + definition.m_increseStep * factor);
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return m_levels.TryGetValue(skillType, out var level) ? level / 100f : 0f;
    }
}
