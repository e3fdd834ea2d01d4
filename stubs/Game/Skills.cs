// Stand-in for the game's Skills: plain members for the plug-ins, not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills
{
    public enum SkillType { None, Axes, Pickaxes, ElementalMagic, BloodMagic, Fishing }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    // The skills the stand-in holds: the named ones, and any added by a name the enum lacks,
    // under the id Math.Abs(name.GetStableHashCode()), as mods number their own skills.
    private static readonly Dictionary<SkillType, string> s_names = new Dictionary<SkillType, string>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    static Skills()
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType))) if (t != SkillType.None) s_names[t] = t.ToString();
    }

    public static bool IsSkillValid(SkillType type) => s_names.ContainsKey(type);

    public Skill GetSkill(SkillType skillType)
    {
        Skill s;
        if (!m_skillData.TryGetValue(skillType, out s)) m_skillData[skillType] = s = new Skill();
        return s;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        Skill s;
        return m_skillData.TryGetValue(skillType, out s) ? s.m_level : 0f;
    }

    // Experience: every 100 points make a level, up to 100.
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (!IsSkillValid(skillType)) return;
        Skill s = GetSkill(skillType);
        s.m_accumulator += factor;
        while (s.m_accumulator >= 100f && s.m_level < 100f)
        {
            s.m_accumulator -= 100f;
            s.m_level++;
        }
    }

    // The console's raise: the skill, by name or id, is set to value, within 0..100.
    public void CheatRaiseSkill(string name, float value)
    {
        SkillType type;
        int id;
        if (int.TryParse(name, out id)) type = (SkillType)id;
        else if (!Enum.TryParse(name, true, out type))
        {
            type = (SkillType)Math.Abs(name.GetStableHashCode());
            s_names[type] = name;
        }
        Skill s = GetSkill(type);
        s.m_level = Mathf.Clamp(value, 0f, 100f);
    }
}
