// Stand-in for the game's Pickable and Plant: plain members for the plug-ins, not the game.
using System.Runtime.CompilerServices;
using UnityEngine;

// Something picked once: it gives its item to the picker.
public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    private bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_itemPrefab == null) return false;
        m_picked = true;
        if (!character.GetInventory().AddItem(m_itemPrefab, m_amount))
            for (int i = 0; i < m_amount; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up, Quaternion.identity);
        return true;
    }

    public bool CanBePicked() => !m_picked && m_itemPrefab != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_picked ? "" : GetHoverName() + "\n[E] $inventory_pickup";
    }

    public string GetHoverName()
    {
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : "";
    }
}

// A sapling: healthy in its biomes, it grows into m_grownPrefabs[0] after the grow time.
public partial class Plant : MonoBehaviour
{
    public enum Status { Healthy, WrongBiome, TooHot, TooCold }

    public float m_growTime = 3000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    private Status m_status;
    private double m_plantTime;

    private void Awake()
    {
        m_plantTime = World.Now();
    }

    private void Update()
    {
        double t = World.Now() - m_plantTime;
        UpdateHealth(t);
        // the sapling goes after Grow, so that Grow's postfixes still see it
        if (m_status == Status.Healthy && t >= GetGrowTime() && Grow() != null) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        return m_growTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHealth(double timeSincePlanted)
    {
        m_status = (m_biome & Heightmap.FindBiome(transform.position)) != 0 ? Status.Healthy : Status.WrongBiome;
    }

    public Status GetStatus() => m_status;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0) return null;
        return Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
    }
}
