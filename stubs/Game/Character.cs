// Stand-in for the game's Character: plain members for the plug-ins, not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    public bool m_boss;
    public float m_speed = 2f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public Action m_onDeath;
    protected SEMan m_seman;
    protected bool m_run;
    private bool m_tamed;
    private int m_level = 1;
    private float m_hitPoints = -1f;
    private HitData m_lastHit;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
        m_onDeath = null;       // a copy of a prefab must not run the prefab's hooks
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }

    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => m_level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        m_level = level;
    }

    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public void SetRun(bool run) { m_run = run; }

    /// <summary>
    /// Health is kept in m_hitPoints, where any negative value means full health, so a fresh
    /// character reads GetMaxHealth(); the game itself keeps health in the character's network data
    /// instead.
    /// </summary>
    public float GetHealth() => m_hitPoints < 0f ? GetMaxHealth() : m_hitPoints;
    public virtual float GetMaxHealth() => m_health;
    public void SetHealth(float health) { m_hitPoints = Mathf.Clamp(health, 0f, GetMaxHealth()); }
    public void Heal(float hp) { if (!IsDead()) SetHealth(GetHealth() + hp); }
    public bool IsDead() => GetHealth() <= 0f;

    // The stand-in has one machine: a hit is handed to RPC_Damage directly.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (IsDead()) OnDeath();
    }

    // m_onDeath runs (a creature's drops hook there); a creature's body goes, a player's stays.
    protected virtual void OnDeath()
    {
        if (m_onDeath != null) m_onDeath();
        if (!(this is Player)) Destroy(gameObject);
    }

    public virtual bool IsCrouching() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void AddStamina(float v) { }
    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual float GetStaminaPercentage() => 1f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}
