// Stand-in for the game's DropTable, Destructible, DropOnDestroyed, MineRock and MineRock5: plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// What something drops: m_dropMin..m_dropMax rolls (at m_dropChance) among m_drops by weight.
public partial class DropTable
{
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    // One prefab per item dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList()
    {
        List<GameObject> list = new List<GameObject>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return list;
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        for (int n = Random.Range(m_dropMin, m_dropMax + 1); n > 0; n--)
        {
            float pick = Random.value * total;
            DropData d = m_drops[m_drops.Count - 1];
            foreach (DropData e in m_drops)
                if ((pick -= e.m_weight) <= 0f) { d = e; break; }
            for (int s = Random.Range(d.m_stackMin, d.m_stackMax + 1); s > 0; s--) list.Add(d.m_item);
        }
        return list;
    }

    internal static void Drop(List<GameObject> drops, Vector3 pos)
    {
        foreach (GameObject go in drops)
            if (go != null) Object.Instantiate(go, pos + Vector3.up * 0.5f, Quaternion.identity);
    }
}

// Drops of a Destructible, when it breaks.
public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void OnDestroyed()
    {
        DropTable.Drop(m_dropWhenDestroyed.GetDropList(), transform.position);
    }
}

// A stump or small rock: chop and pickaxe damage break it.
public partial class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (m_health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hit)
    {
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null) drops.OnDestroyed();
        Object.Destroy(gameObject);
    }
}

// A one-piece deposit: pickaxe damage to an area drops its ore once that area breaks.
public partial class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public DropTable m_dropItems = new DropTable();
    private Dictionary<int, float> m_damaged;

    private void Awake()
    {
        m_damaged = new Dictionary<int, float>();
    }

    public void Damage(HitData hit)
    {
        RPC_Hit(0L, hit, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!MineRock5.Broke(m_damaged, hitAreaIndex, m_health, hit)) return;
        DropTable.Drop(m_dropItems.GetDropList(), transform.position);
        Destroy(gameObject);
    }
}

// A deposit of several areas: each area that breaks drops a roll of its table.
public partial class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public DropTable m_dropItems = new DropTable();
    private Dictionary<int, float> m_damaged;

    private void Awake()
    {
        m_damaged = new Dictionary<int, float>();
    }

    public void Damage(HitData hit)
    {
        DamageArea(0, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamageArea(int hitAreaIndex, HitData hit)
    {
        if (Broke(m_damaged, hitAreaIndex, m_health, hit)) DropTable.Drop(m_dropItems.GetDropList(), transform.position);
    }

    // Adds the hit's pickaxe damage to the area; true once, when it reaches the area's health.
    internal static bool Broke(Dictionary<int, float> damaged, int area, float health, HitData hit)
    {
        damaged.TryGetValue(area, out float d);
        if (d >= health) return false;
        damaged[area] = d += hit.m_damage.m_pickaxe;
        return d >= health;
    }
}
