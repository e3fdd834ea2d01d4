// Stand-in for the game's Fish, FishingFloat, IMonoUpdater and EffectList: plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// What the game updates in batches (here only the list of live fish).
public interface IMonoUpdater
{
}

// Effects spawned at a point: each enabled prefab once.
public partial class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Scale and variant are ignored here, so every enabled prefab is spawned unscaled at the base
    /// pose; the game's EffectList uses both, skipping prefabs whose variant does not match and
    /// scaling those set to scale.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null) made.Add(Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent));
        return made.ToArray();
    }
}

// A fish in the water; hooked, it makes a run (Escape) every m_escapeInterval that takes line.
public partial class Fish : MonoBehaviour, IMonoUpdater
{
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance = 1f;
    }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public float m_hookForce = 2f;
    public float m_escapeInterval = 5f;     // a hooked fish runs this often
    public float m_escapeDuration = 1f;
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    private ItemDrop m_itemDrop;
    private ZNetView m_nview;
    private float m_escapeTime;
    private float m_hookedFor;
    private FishingFloat m_fishingFloat;

    private void Awake()
    {
        m_itemDrop = GetComponent<ItemDrop>();
        m_nview = GetComponent<ZNetView>();
    }

    private void OnEnable()
    {
        Instances.Add(this);
    }

    private void OnDisable()
    {
        Instances.Remove(this);
    }

    private void FixedUpdate()
    {
        if (m_escapeTime > 0f) m_escapeTime -= Time.fixedDeltaTime;
        else if (IsHooked() && (m_hookedFor += Time.fixedDeltaTime) >= m_escapeInterval) Escape();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHooked(FishingFloat ff)
    {
        m_fishingFloat = ff;
        m_hookedFor = 0f;
    }

    public bool IsHooked() => m_fishingFloat != null;
    public bool IsEscaping() => m_escapeTime > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Escape()
    {
        m_hookedFor = 0f;
        m_escapeTime = m_escapeDuration;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_escape, m_escapeTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(Humanoid character)
    {
        return m_itemDrop != null && character.Pickup(m_itemDrop.gameObject, false, false);
    }
}

// The cast float: a fish in range nibbles, blocking hooks it and reels it in (stamina per
// second), its runs take line, and past m_breakDistance the line breaks. Picking the fish up
// ends the cast.
public partial class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> s_floats = new List<FishingFloat>();
    public float m_maxDistance = 30f;
    public float m_breakDistance = 35f;
    public float m_range = 10f;
    public float m_hookedStaminaPerSec = 1f;
    public float m_hookedStaminaPerSecMaxSkill = 0.2f;
    public float m_pullStaminaUse = 10f;
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 4f;
    private EffectList m_lineBreakEffect = new EffectList();
    private ZNetView m_nview;
    private Character m_owner;
    private float m_skill;
    private float m_lineLength;
    private Fish m_nibbler;
    private Fish m_catch;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_floats.Add(this);
    }

    private void OnDestroy()
    {
        s_floats.Remove(this);
    }

    /// <summary>
    /// Velocity and ammo are ignored here, so the float is not thrown and only the owner, skill and
    /// starting line length are kept; the game's Setup also uses them to launch the float.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float fishingSkill, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_skill = Mathf.Clamp01(fishingSkill / 100f);
        m_lineLength = Vector3.Distance(owner.transform.position, transform.position);
    }

    private Character GetOwner() => m_owner;
    public Fish GetCatch() => m_catch != null ? m_catch : null;

    private static FishingFloat FindFloat(Character owner)
    {
        return s_floats.Find(f => f != null && f.m_owner == owner);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Character owner = GetOwner();
        if (owner == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        bool reel = owner.IsBlocking() && owner.HaveStamina(0f);
        Fish fish = GetCatch();
        if (fish == null)
        {
            if ((object)m_catch != null) { m_catch = null; m_nview.Destroy(); return; }
            m_nibbler = null;
            foreach (IMonoUpdater u in Fish.Instances)
                if (u is Fish f && !f.IsHooked() && Vector3.Distance(f.transform.position, transform.position) <= m_range) { m_nibbler = f; break; }
            if (m_nibbler != null && reel)
            {
                m_catch = m_nibbler;
                m_nibbler = null;
                m_catch.OnHooked(this);
            }
            return;
        }
        owner.UseStamina(Mathf.Lerp(m_hookedStaminaPerSec, m_hookedStaminaPerSecMaxSkill, m_skill) * dt);
        if (fish.IsEscaping()) m_lineLength += fish.m_hookForce * dt;
        else if (reel)
        {
            m_lineLength = Mathf.Max(1f, m_lineLength - Mathf.Lerp(m_pullLineSpeed, m_pullLineSpeedMaxSkill, m_skill) * dt);
            owner.UseStamina(m_pullStaminaUse * dt);
        }
        if (m_lineLength > m_breakDistance)
        {
            owner.Message(MessageHud.MessageType.Center, "$msg_fishing_linebroke");
            fish.OnHooked(null);
            m_catch = null;
            m_lineBreakEffect.Create(transform.position, transform.rotation);
            m_nview.Destroy();
            return;
        }
        Vector3 away = transform.position - owner.transform.position;
        away.y = 0f;
        transform.position = owner.transform.position + (away.sqrMagnitude > 0.01f ? away.normalized : owner.transform.forward) * m_lineLength;
        fish.transform.position = transform.position;
    }
}
