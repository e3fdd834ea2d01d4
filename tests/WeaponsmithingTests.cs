// VargheimWeaponsmithing (issue 8): whetstones, crafting perks, field sharpening and the tempered edge, through the loaded plug-in.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Pack")]
    public class WeaponsmithingTests : IDisposable
    {
        private const string Prof = "Weaponsmithing";
        private const string Field = "Field sharpening: repair my weapons";
        private static readonly Vector3 s_at = new Vector3(4800f, 0f, 0f);
        /// <summary>
        /// Captured once per test instance; the tests in the "Pack" collection all act on this one
        /// local player, so whatever a test changes on it must be undone in Dispose.
        /// </summary>
        private readonly Player m_player = Player.m_localPlayer;
        private GameObject m_boar, m_made;

        public void Dispose()
        {
            // Removes the sharpening buff a test may have applied, so the next test's swing damage
            // is not raised by it.
            m_player.GetSEMan().RemoveStatusEffect("VP_Sharpened".GetStableHashCode());
            m_player.m_hovering = null;
            m_player.transform.position = Vector3.zero;
            if (m_boar != null) UnityEngine.Object.Destroy(m_boar);
            if (m_made != null) UnityEngine.Object.Destroy(m_made);
            // Puts the profession back to level 0 so perks unlocked by one test do not carry into
            // the next.
            Host.Profession(Prof, 0);
            Host.ClearInventory();
        }

        /// <summary>
        /// The newest top-left HUD message, or null when none has been shown.
        /// </summary>
        private static string Note => MessageHud.instance.m_topLeft.LastOrDefault();
        /// <summary>
        /// Looks up a recipe by its asset name; gives null if no recipe has that name.
        /// </summary>
        private static Recipe Find(string name) => ObjectDB.instance.m_recipes.Find(r => r.name == name);

        // Swings the weapon at a boar spawned in front of the player; the damage it took and the stamina paid.
        private (float damage, float stamina) Swing(ItemDrop.ItemData weapon)
        {
            m_player.EquipItem(weapon);
            m_player.transform.position = s_at;
            m_boar = World.Spawn("Boar", s_at + Vector3.forward);
            // Tops stamina up before it is read so the attack cannot be refused for lack of
            // stamina, and the stamina cost is the drop from this reading.
            m_player.AddStamina(100f);
            float stamina = m_player.GetStamina();
            Assert.True(m_player.StartAttack(null, false));
            // Damage is taken as 100 minus the boar's remaining health, so the returned figure
            // depends on the boar starting at 100.
            return (100f - m_boar.GetComponent<Character>().GetHealth(), stamina - m_player.GetStamina());
        }

        // A new item prefab of this type and stack size, as a content mod would add.
        private ItemDrop Made(string name, ItemDrop.ItemData.ItemType type, int stack)
        {
            m_made = new GameObject(name);
            // Deactivated before the ItemDrop is added, as Unity does not run Awake on components
            // of an inactive object, so the shared data can be filled in first.
            m_made.SetActive(false);
            ItemDrop drop = m_made.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = stack };
            // Kept in m_made so Dispose destroys it after the test.
            drop.m_itemData.m_dropPrefab = m_made;
            return drop;
        }

        private static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

        // A recipe for the item (or its upgrade) needing one res per level.
        private static Recipe Make(ItemDrop item, ItemDrop res)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.m_item = item;
            // With amount 1 and amountPerLevel 1, how many items an upgrade takes depends on the
            // target quality.
            r.m_resources = new[] { new Piece.Requirement { m_resItem = res, m_amount = 1, m_amountPerLevel = 1 } };
            return r;
        }

        [Fact]
        public void WhetstoneCraftedAtLevel30SharpensForTenPercentMoreDamage()
        {
            Host.Profession(Prof, 30);
            Host.Give("Stone", 2);
            Host.Give("Flint", 2);
            // One craft gives a stack of 2 whetstones at level 30, which the next assertion
            // checks.
            InventoryGui.instance.Craft(m_player, Find("Recipe_VP_Whetstone"));
            ItemDrop.ItemData stone = m_player.GetInventory().GetItem("Whetstone");
            Assert.Equal(2, stone.m_stack);

            // Dropped to 0 before use, showing that sharpening works regardless of the level the
            // user has.
            Host.Profession(Prof, 0);
            m_player.UseItem(m_player.GetInventory(), stone, true);
            Assert.Equal(1, stone.m_stack);
            Assert.Equal("Your weapons are sharpened.", Note);
            StatusEffect se = m_player.GetSEMan().GetStatusEffect("VP_Sharpened".GetStableHashCode());
            Assert.Equal(600f, se.m_ttl);
            // A bronze sword deals 30 here (from the masterwork test, 31.5 / 1.05), so 10% more
            // gives 33.
            Assert.Equal(33f, Swing(Host.Give("SwordBronze")).damage, 3);
        }

        [Fact]
        public void WhetstoneFromTheHotbarWhileHoveringGoesToTheGamesUseItem()
        {
            ItemDrop.ItemData stone = Host.Give("VP_Whetstone", 3);
            // While the player hovers over something, the hotbar use is handled by the game's own
            // UseItem: one stone is spent but no buff is applied.
            m_player.m_hovering = m_player.gameObject;
            Assert.True(m_player.UseItem(m_player.GetInventory(), stone, false));
            Assert.False(m_player.GetSEMan().HaveStatusEffect("VP_Sharpened".GetStableHashCode()));
            Assert.Equal(2, stone.m_stack);
            m_player.m_hovering = null;
            m_player.UseItem(m_player.GetInventory(), stone, false);
            Assert.True(m_player.GetSEMan().HaveStatusEffect("VP_Sharpened".GetStableHashCode()));
        }

        [Fact]
        public void WeaponCraftedAtLevel90IsQuenchedBalancedAndMasterwork()
        {
            // Level 90 unlocks all three perks, so one craft checks all three.
            Host.Profession(Prof, 90);
            Host.Give("Bronze", 8);
            Host.Give("Wood", 2);
            InventoryGui.instance.Craft(m_player, Find("Recipe_SwordBronze"));
            ItemDrop.ItemData sword = m_player.GetInventory().GetItem("$item_swordbronze");
            Assert.Equal("Player", sword.m_customData["vp_masterwork"]);
            // Quenched adds 25%, so 100 × 1.25 = 125 for both the maximum and the starting
            // durability.
            Assert.Equal(125f, sword.GetMaxDurability());
            Assert.Equal(125f, sword.m_durability);
            Assert.Contains("\n<color=#c9a84c>Quenched</color> (+25% durability)\n<color=#ffd27a>Balanced</color>: 10% less stamina per swing\n"
                + "<color=#ffd27a>Masterwork</color>: +5% damage. Forged by Player", ItemDrop.ItemData.GetTooltip(sword, 1, false, 0f));

            (float damage, float stamina) = Swing(sword);
            // Masterwork gives 30 × 1.05 = 31.5 damage, and Balanced takes a 10 stamina swing down
            // to 9.
            Assert.Equal(31.5f, damage, 3);
            Assert.Equal(9f, stamina, 3);
        }

        [Fact]
        public void NoTagWithoutAPerkOrOnStackedWeapons()
        {
            // At level 39 no perk applies, so the sword has no custom data and keeps its base
            // durability of 100.
            Host.Profession(Prof, 39);
            Host.Give("Bronze", 8);
            Host.Give("Wood", 3);
            InventoryGui.instance.Craft(m_player, Find("Recipe_SwordBronze"));
            ItemDrop.ItemData sword = m_player.GetInventory().GetItem("$item_swordbronze");
            Assert.Empty(sword.m_customData);
            Assert.Equal(100f, sword.m_durability);

            Host.Profession(Prof, 90);
            Recipe darts = Make(Made("Darts", ItemDrop.ItemData.ItemType.OneHandedWeapon, 50), Item("Wood"));
            // The recipe makes a stack of 10 darts, a stackable one-handed weapon, which stays
            // untagged even at level 90.
            darts.m_amount = 10;
            InventoryGui.instance.Craft(m_player, darts);
            Assert.Empty(m_player.GetInventory().GetItem("Darts").m_customData);
        }

        [Fact]
        public void FieldSharpeningButtonRepairsEveryWeapon()
        {
            // Host.Window presses the field-sharpening button and returns the window text.
            Host.Profession(Prof, 70);
            ItemDrop.ItemData[] weapons = { Host.Give("SwordBronze"), Host.Give("AxeBronze") };
            ItemDrop.ItemData chest = Host.Give("ArmorBronzeChest");
            foreach (ItemDrop.ItemData i in weapons.Append(chest)) i.m_durability = 10f;
            Assert.Contains("Sharpened and repaired 2 weapons.", Host.Window(Field));
            Assert.All(weapons, i => Assert.Equal(100f, i.m_durability));
            // The chest is armour, so it stays at 10.
            Assert.Equal(10f, chest.m_durability);
            // A second press finds nothing to repair and reports that instead.
            Assert.Contains("Your weapons are already sharp.", Host.Window(Field));
        }

        [Fact]
        public void TemperedEdgeReturnsOneFluxOnAThirdLevelUpgrade()
        {
            Host.Profession(Prof, 60);
            ItemDrop.ItemData sword = Host.Give("SwordBronze");
            sword.m_quality = 2;
            Host.Give("VP_MiningT2", 2);
            // Taking the sword from quality 2 to 3 is the third-level upgrade; two flux are used
            // and one is returned.
            InventoryGui.instance.Craft(m_player, Make(Item("SwordBronze"), Item("VP_MiningT2")), sword);
            Assert.Equal(3, sword.m_quality);
            Assert.Equal(1, m_player.GetInventory().CountItems("Bog Iron Flux"));
            Assert.Equal("Tempered edge: one Bog Iron Flux returned.", Note);
        }

        [Fact]
        public void TemperedEdgeReturnsNothingToAFullInventory()
        {
            Host.Profession(Prof, 60);
            ItemDrop.ItemData sword = Host.Give("SwordBronze");
            sword.m_quality = 2;
            // flux from a higher world level: the one left after the upgrade takes no returned one on its stack
            Host.Give("VP_MiningT2", 3).m_worldLevel = 1;
            // Enough stone to leave no empty slot, which the next assertion checks.
            Host.Give("Stone", 50 * 30);
            Assert.False(m_player.GetInventory().HaveEmptySlot());
            int notes = MessageHud.instance.m_topLeft.Count;
            InventoryGui.instance.Craft(m_player, Make(Item("SwordBronze"), Item("VP_MiningT2")), sword);
            Assert.Equal(3, sword.m_quality);
            // Only the one flux left over from the three remains, so none was returned.
            Assert.Equal(1, m_player.GetInventory().CountItems("Bog Iron Flux", -1, false));
            // No new HUD message was shown, so no return was announced.
            Assert.Equal(notes, MessageHud.instance.m_topLeft.Count);
        }
    }
}
