// Stand-in for the game's CraftingStation, CookingStation, Smelter and Switch: plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    /// <summary>
    /// Neither flag is read in this stub, while the game's station checks for a roof and a nearby
    /// fire when they are set.
    /// </summary>
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_showBasicRecipies;

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }
}

// Raw food goes on with an Interact; once cooked, the next Interact takes it off.
public partial class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private List<KeyValuePair<ItemConversion, double>> m_slots;

    private void Awake()
    {
        m_slots = new List<KeyValuePair<ItemConversion, double>>();
    }

    // A slot whose food has cooked, for the next Interact to take off.
    private bool HaveDoneItem() => m_slots.Exists(s => World.Now() - s.Value >= s.Key.m_cookTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Inventory inv = user.GetInventory();
        foreach (KeyValuePair<ItemConversion, double> s in m_slots)
        {
            // Food never overcooks here and no fire is needed, while the game's cooking station
            // needs a fire and turns food left on too long into an overcooked item.
            if (World.Now() - s.Value < s.Key.m_cookTime) continue;
            m_slots.Remove(s);
            ItemDrop.ItemData dish = s.Key.m_to.m_itemData.Clone();
            dish.m_stack = 1;
            dish.m_dropPrefab = s.Key.m_to.gameObject;
            if (!inv.AddItem(dish)) ItemDrop.DropItem(dish, 1, transform.position + Vector3.up, Quaternion.identity);
            return true;
        }
        foreach (ItemConversion c in m_conversion)
        {
            ItemDrop.ItemData raw = inv.GetItem(c.m_from.m_itemData.m_shared.m_name);
            if (raw == null) continue;
            inv.RemoveItem(raw, 1);
            m_slots.Add(new KeyValuePair<ItemConversion, double>(c, World.Now()));
            return true;
        }
        return false;
    }
}

// Queues ore (one RPC per piece) and turns one into its product every m_secPerProduct.
public partial class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_maxOre = 10;
    public float m_secPerProduct = 30f;
    private ZNetView m_nview;
    private List<string> m_queue;
    private float m_progress;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_queue = new List<string>();
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
    }

    private void Update()
    {
        // Ore converts with no fuel in this stub, while the game's smelters that have a fuel item
        // also use fuel up.
        if (m_queue.Count == 0) return;
        m_progress += Time.deltaTime;
        if (m_progress < m_secPerProduct) return;
        m_progress = 0f;
        string ore = m_queue[0];
        m_queue.RemoveAt(0);
        Spawn(ore, 1);
    }

    private ItemConversion GetConversion(string ore)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == ore);
    }

    // A null item takes the first ore held that this smelter converts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user.GetInventory();
        if (item == null)
            foreach (ItemConversion c in m_conversion)
                if ((item = inv.GetItem(c.m_from.m_itemData.m_shared.m_name)) != null) break;
        if (item == null || item.m_dropPrefab == null || GetConversion(item.m_dropPrefab.name) == null) return false;
        if (GetQueueSize() >= m_maxOre) return false;
        inv.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, true);
        return true;
    }

    private void RPC_AddOre(long sender, string name, bool effects)
    {
        // The effects flag is ignored here, while the game plays its ore-added effects when it is
        // true.
        if (GetConversion(name) != null && GetQueueSize() < m_maxOre) m_queue.Add(name);
    }

    private int GetQueueSize() => m_queue.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(string ore, int stack)
    {
        ItemConversion c = GetConversion(ore);
        if (c == null) return;
        for (int i = 0; i < stack; i++) Instantiate(c.m_to.gameObject, transform.position + transform.forward, Quaternion.identity);
    }
}

// A smelter's ore or fuel slot that players use.
public partial class Switch : MonoBehaviour
{
}
