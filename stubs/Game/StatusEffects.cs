// Stand-in for the game's status effects (StatusEffect, SE_Stats, SEMan): plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    protected Character m_character;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ResetTime() { m_time = 0f; }
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public float GetRemaningTime() => m_ttl - m_time;
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    private float m_healthOverTimeTimer;
    private int m_healthOverTimeTicks;
    private float m_healthOverTimeTickHP;

    // Heals m_healthOverTime in equal ticks, one each interval, over the duration.
    public override void Setup(Character character)
    {
        base.Setup(character);
        m_healthOverTimeTimer = 0f;
        m_healthOverTimeTicks = m_healthOverTimeInterval > 0f ? Mathf.Max(1, (int)(m_healthOverTimeDuration / m_healthOverTimeInterval)) : 0;
        m_healthOverTimeTickHP = m_healthOverTimeTicks > 0 ? m_healthOverTime / m_healthOverTimeTicks : 0f;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTimeTicks <= 0 || m_healthOverTimeTickHP == 0f) return;
        m_healthOverTimeTimer += dt;
        if (m_healthOverTimeTimer < m_healthOverTimeInterval) return;
        m_healthOverTimeTimer = 0f;
        m_healthOverTimeTicks--;
        m_character.Heal(m_healthOverTimeTickHP);
    }
}

public partial class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    // Adds a running copy of the effect; one already running is returned (its time reset when asked).
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        // itemLevel and skillLevel are ignored here, while the game passes them on to set the new
        // effect's level.
        StatusEffect se = Object.Instantiate(statusEffect);
        se.name = statusEffect.name;
        se.m_time = 0f;
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    // The effect of that name hash from the game's status-effect list.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = 0)
    {
        if (ObjectDB.instance == null) return null;
        foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return AddStatusEffect(se, resetTime, itemLevel, skillLevel);
        return null;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        // quiet is ignored, and the effect is simply dropped, while the game first lets a removed
        // effect stop.
        m_statusEffects.RemoveAll(se => se.NameHash() == nameHash);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(se => se.IsDone());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }

    // Running drains stamina; no stand-in effect changes the drain.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
    }
}
