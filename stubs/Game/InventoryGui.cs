// Stand-in for the game's InventoryGui (its crafting panel): plain members for the plug-ins, not the game.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;

    private void Awake()
    {
        instance = this;
    }

    // Stand-in: what picking a recipe (and the item to upgrade) and pressing Craft does.
    public void Craft(Player player, Recipe recipe, ItemDrop.ItemData upgrade = null)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgrade;
        DoCrafting(player);
    }

    // A craft adds a new item, an upgrade raises the item's quality; either pays the resources.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.HaveRequirements(recipe, false, quality, 1)) return;
        Inventory inv = player.GetInventory();
        bool done;
        if (m_craftUpgradeItem != null)
        {
            done = inv.ContainsItem(m_craftUpgradeItem) && quality <= m_craftUpgradeItem.m_shared.m_maxQuality;
            if (done)
            {
                m_craftUpgradeItem.m_quality = quality;
                m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            }
        }
        else
        {
            ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
            item.m_dropPrefab = recipe.m_item.gameObject;
            item.m_stack = recipe.m_amount;
            item.m_quality = 1;
            item.m_worldLevel = Game.m_worldLevel;
            item.m_durability = item.GetMaxDurability();
            done = inv.AddItem(item);
        }
        if (done) player.ConsumeResources(recipe.m_resources, quality);
    }
}
