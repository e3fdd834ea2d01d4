// Stand-in for the game's Tameable, Procreation, Growup, CharacterDrop and Sadle: plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable : MonoBehaviour
{
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (m_character != null && !m_character.IsTamed()) m_character.SetTamed(true);
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return (m_character != null ? m_character.m_name : "") + (IsTamed() ? " ( $hud_tame )" : "");
    }
}

// A tame animal with a partner of its kind in range may fall pregnant; after the pregnancy
// it gives birth to m_offspring of its own level. Checked every m_updateInterval seconds.
public partial class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 60f;
    public GameObject m_offspring;
    private Character m_character;
    private double m_pregnantSince = -1;
    private float m_nextCheck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    private void Update()
    {
        if (Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + m_updateInterval;
        Procreate();
    }

    public bool IsPregnant() => m_pregnantSince >= 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        // Unlike the game's Procreation, this stub keeps no love points and no cap on how many
        // creatures may be nearby. One other character of the same prefab within
        // m_partnerCheckRange and a passed chance roll are enough to start a pregnancy.
        if (m_character == null || !m_character.IsTamed() || m_offspring == null) return;
        if (IsPregnant())
        {
            if (World.Now() - m_pregnantSince < m_pregnancyDuration) return;
            m_pregnantSince = -1;
            Character young = Instantiate(m_offspring, transform.position + transform.forward, transform.rotation).GetComponent<Character>();
            if (young != null)
            {
                young.SetTamed(true);
                young.SetLevel(m_character.GetLevel());
            }
            return;
        }
        string kind = Utils.GetPrefabName(gameObject);
        foreach (Character c in Character.GetAllCharacters())
            if (c != m_character && Utils.GetPrefabName(c.gameObject) == kind && Vector3.Distance(c.transform.position, transform.position) <= m_partnerCheckRange)
            {
                if (Random.value <= m_pregnancyChance) m_pregnantSince = World.Now();
                return;
            }
    }
}

// A young animal grows into m_grownPrefab (same level, same tameness) after m_growTime.
public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    private double m_born;

    private void Awake()
    {
        m_born = World.Now();
    }

    private void Update()
    {
        GrowUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_grownPrefab == null || World.Now() - m_born < m_growTime) return;
        Character young = GetComponent<Character>();
        Character grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (young != null && grown != null)
        {
            grown.SetLevel(young.GetLevel());
            grown.SetTamed(young.IsTamed());
        }
        Destroy(gameObject);
    }
}

// What a creature drops when it dies.
public partial class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops)
            if (d.m_prefab != null && Random.value <= d.m_chance)
                list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, Random.Range(d.m_amountMin, d.m_amountMax + 1)));
        return list;
    }

    private void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> d in GenerateDropList())
            for (int i = 0; i < d.Value; i++) Instantiate(d.Key, transform.position + Vector3.up, Quaternion.identity);
    }
}

// A mount's saddle: using it puts the player in control of the mount.
public partial class Sadle : MonoBehaviour
{
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 10f;
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        Player p = character as Player;
        if (p == null || m_character == null || !m_character.IsTamed()) return false;
        p.StartDoodadControl(this);
        return true;
    }
}
