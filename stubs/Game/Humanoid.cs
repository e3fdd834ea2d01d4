// Stand-in for the game's Humanoid: plain members for the plug-ins, not the game.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    public bool m_blocking;                 // stand-in: set by tests while the block is held
    public GameObject m_hovering;           // stand-in: what the crosshair rests on
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    private Attack m_currentAttack;
    private Attack m_previousAttack;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public GameObject GetHoverObject() => m_hovering;
    public override bool IsBlocking() => m_blocking;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    private ItemDrop.ItemData GetRightItem() => m_rightItem;

    // Equipable items are put on or taken off; consumables are eaten or drunk.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return false;
        if (item.IsEquipable()) return item.m_equipped ? UnequipItem(item) : EquipItem(item);
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !(this is Player p && p.EatFood(item))) return false;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }

    // Weapons and tools go to the right hand; other gear replaces the worn piece of its type.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems())
            if (it.m_equipped && it.m_shared.m_itemType == item.m_shared.m_itemType) UnequipItem(it);
        if (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
        {
            if (m_rightItem != null) UnequipItem(m_rightItem);
            m_rightItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    public bool UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
        return true;
    }

    // Takes the drop's item into the inventory and removes the drop.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go);
        return true;
    }

    // The swing of the weapon in hand: the attack pays its stamina and hits what is in reach (see Attack.Start).
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack);
        if (attack == null) return false;
        Attack prev = m_currentAttack;
        m_previousAttack = prev;
        m_currentAttack = attack.Clone();
        if (m_currentAttack.Start(this, weapon)) return true;
        m_currentAttack = prev;
        return false;
    }
}
