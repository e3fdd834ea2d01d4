// Stand-in for the game's Inventory: plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // This stub drops name and bkg, unlike the game's Inventory, which keeps its name and
        // background sprite.
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_totalWeight;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(i => i.m_shared.m_name == name);

    // Stacks onto free stacks of the same item first, then takes an empty slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            int n = free == null || free == item ? 0 : Mathf.Min(item.m_stack, free.m_shared.m_maxStackSize - free.m_stack);
            if (n <= 0) break;
            free.m_stack += n;
            item.m_stack -= n;
        }
        bool ok = item.m_stack <= 0 || Place(item, EmptySlot());
        UpdateTotalWeight();
        return ok;
    }

    // Into that slot when it is empty and no free stack waits, else as AddItem(item).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        if (GetItemAt(pos.x, pos.y) != null || FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel) != null) return AddItem(item);
        bool ok = Place(item, pos);
        UpdateTotalWeight();
        return ok;
    }

    // New items of the prefab, in full stacks, each through AddItem(item).
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_worldLevel = Game.m_worldLevel;
            item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
            amount -= item.m_stack;
            if (!AddItem(item)) return false;
        }
        return true;
    }

    private bool Place(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || !HaveEmptySlot()) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    private Vector2i EmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && it.m_quality == quality && it.m_stack < it.m_shared.m_maxStackSize && it.m_worldLevel == worldLevel) return it;
        return null;
    }

    // An empty slot, or room for the whole stack on stacks of the same item.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (HaveEmptySlot()) return true;
        if (stack <= 0) stack = item.m_stack;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == item.m_shared.m_name && it.m_quality == item.m_quality && it.m_worldLevel == item.m_worldLevel)
                stack -= Mathf.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
        return stack <= 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool ok = m_inventory.Remove(item);
        UpdateTotalWeight();
        return ok;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        UpdateTotalWeight();
        return true;
    }

    // Removes up to amount of the named item (of that quality when given), smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        List<ItemDrop.ItemData> match = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        match.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData it in match)
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, it.m_stack);
            it.m_stack -= n;
            amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        UpdateTotalWeight();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality) && (!matchWorldLevel || it.m_worldLevel >= Game.m_worldLevel)) n += it.m_stack;
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData it in m_inventory) m_totalWeight += it.GetWeight();
    }
}
