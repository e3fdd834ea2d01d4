// Stand-in for the game's ObjectDB, ZNetScene and Recipe: plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The item database: item prefabs, recipes and status effects, filled before it wakes.
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    // Takes the other database's items, recipes and effects (as when a world loads).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
        {
            if (go == null) continue;
            m_itemByHash[go.name.GetStableHashCode()] = go;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = go;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        // After the hash lookup this stub also searches by exact name, so a prefab with no hash
        // entry is still found; the game's lookup goes by hash alone.
        return name == null ? null : GetItemPrefab(name.GetStableHashCode()) ?? m_items.Find(g => g != null && g.name == name);
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject go) && go != null ? go : null;
    }
}

// The prefab registry: every prefab the world can spawn, by name.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject go in m_prefabs)
            if (go != null) m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetPrefab(string name)
    {
        return name == null ? null : GetPrefab(name.GetStableHashCode()) ?? m_prefabs.Find(g => g != null && g.name == name);
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject go) && go != null ? go : null;
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
