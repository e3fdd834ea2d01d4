// VargheimBlacksmithing (issue 4): the repair kit and efficient smelting, through the loaded plug-in.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Pack")]
    public class BlacksmithingTests : IDisposable
    {
        private const string Prof = "Blacksmithing";
        private const string Extra = "Efficient smelting: an extra bar's worth goes in.";
        /// <summary>
        /// Stations are spawned around x 4400, away from the origin where Dispose puts the player
        /// back.
        /// </summary>
        private static readonly Vector3 s_at = new Vector3(4400f, 0f, 0f);
        private readonly Player m_player = Player.m_localPlayer;
        private Player m_miner;

        /// <summary>
        /// Undoes each test's changes: the second player, position, both professions and the
        /// inventory, and reseeds Random because tests pin Random.value.
        /// </summary>
        public void Dispose()
        {
            if (m_miner != null) UnityEngine.Object.Destroy(m_miner.gameObject);
            m_player.transform.position = Vector3.zero;
            Host.Profession(Prof, 0);
            Host.Profession("Mining", 0);
            Host.ClearInventory();
            UnityEngine.Random.InitState(Environment.TickCount);
        }

        /// <summary>
        /// GetQueueSize is not public, so Harmony's Traverse calls it by reflection.
        /// </summary>
        private static int Queue(Smelter s) => Traverse.Create(s).Method("GetQueueSize").GetValue<int>();

        // The local player puts one piece of ore in a station spawned at x; the station's queue after.
        private Smelter AddOre(string station, string ore, float x, float roll, int maxOre = 10)
        {
            var s = World.Spawn(station, s_at + new Vector3(x, 0f, 0f)).GetComponent<Smelter>();
            s.m_maxOre = maxOre;
            // Random.value is pinned just before OnAddOre so the plug-in's roll sees it, then
            // reseeded; the station is destroyed before returning and callers only read its queue.
            UnityEngine.Random.value = roll;
            Assert.True(s.OnAddOre(null, m_player, Host.Give(ore)));
            UnityEngine.Random.InitState(Environment.TickCount);
            UnityEngine.Object.Destroy(s.gameObject);
            return s;
        }

        /// <summary>
        /// Last centre message, or null when none has been shown.
        /// </summary>
        private static string Center => MessageHud.instance.m_center.LastOrDefault();

        [Fact]
        public void RepairKitCraftedAtTheForgeFromLevel40RepairsTheWornArmour()
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_VP_RepairKit");
            Assert.Equal("forge", Utils.GetPrefabName(recipe.m_craftingStation.gameObject));
            Host.Give("Bronze", 2);
            Host.Give("LeatherScraps", 4);
            Host.Give("Resin", 4);
            // The kit recipe is gated at 40: level 39 crafts nothing, 40 crafts one kit.
            Host.Profession(Prof, 39);
            InventoryGui.instance.Craft(m_player, recipe);
            Assert.Null(m_player.GetInventory().GetItem("Repair Kit"));

            Host.Profession(Prof, 40);
            InventoryGui.instance.Craft(m_player, recipe);
            ItemDrop.ItemData kit = m_player.GetInventory().GetItem("Repair Kit");
            Assert.Equal(1, kit.m_stack);
            Assert.Equal(ItemDrop.ItemData.ItemType.Consumable, kit.m_shared.m_itemType);
            Assert.Equal(10, kit.m_shared.m_maxStackSize);
            // Bronze falls from 2 to 1, so one kit costs one bronze.
            Assert.Equal(1, m_player.GetInventory().CountItems("$item_bronze"));

            // a worn set: chest and legs damaged, the helmet whole; a damaged sword and unworn legs don't count
            ItemDrop.ItemData[] worn = { Host.Give("ArmorBronzeChest"), Host.Give("ArmorBronzeLegs"), Host.Give("HelmetBronze"), Host.Give("SwordBronze") };
            foreach (ItemDrop.ItemData i in worn) m_player.EquipItem(i);
            ItemDrop.ItemData spare = Host.Give("ArmorBronzeLegs");
            worn[0].m_durability = 12f;
            worn[1].m_durability = 0f;
            worn[3].m_durability = 5f;
            spare.m_durability = 7f;
            m_player.UseItem(m_player.GetInventory(), kit, true);

            // Only equipped, damaged armour counts: chest (12) and legs (0) make the two pieces,
            // the whole helmet is not counted, and the sword (5) and unworn spare legs (7) are
            // left as they were; the three worn pieces all end at 100.
            Assert.Equal("Repaired 2 pieces of armor.", Center);
            Assert.All(worn.Take(3), i => Assert.Equal(100f, i.m_durability));
            Assert.Equal(5f, worn[3].m_durability);
            Assert.Equal(7f, spare.m_durability);
            Assert.Null(m_player.GetInventory().GetItem("Repair Kit"));
        }

        [Fact]
        public void RepairKitIsKeptWhenNothingNeedsRepairing()
        {
            // Freshly given armour is at full durability, so the kit is refused and the stack
            // stays at 2.
            ItemDrop.ItemData kit = Host.Give("VP_RepairKit", 2);
            m_player.EquipItem(Host.Give("ArmorBronzeChest"));
            m_player.UseItem(m_player.GetInventory(), kit, true);
            Assert.Equal("Your armor doesn't need repairing.", Center);
            Assert.Equal(2, kit.m_stack);
        }

        [Fact]
        public void EfficientSmeltingQueuesAnExtraOreAtTheRolledChance()
        {
            Host.Profession(Prof, 55);
            int notes = MessageHud.instance.m_topLeft.Count;
            // At level 55 a roll of 0.09 queues a second ore and posts one note, 0.10 does not, so
            // the chance lies above 0.09 and at most 0.10; the blast furnace gets the same bonus.
            Smelter s = AddOre("smelter", "CopperOre", 0f, 0.09f);
            Assert.Equal(2, Queue(s));
            Assert.Equal(Extra, MessageHud.instance.m_topLeft.Last());
            Assert.Equal(notes + 1, MessageHud.instance.m_topLeft.Count);
            Assert.Equal(2, Queue(AddOre("blastfurnace", "IronOre", 10f, 0.09f)));
            Assert.Equal(1, Queue(AddOre("smelter", "CopperOre", 20f, 0.10f)));
            // The one CopperOre given for each call is taken every time, so the extra ore is not
            // paid from the inventory.
            Assert.Equal(0, m_player.GetInventory().CountItems("$item_copperore"));
        }

        [Fact]
        public void EfficientSmeltingDoublesWithAnotherMinerNearButNotTheSmithHimself()
        {
            Host.Profession(Prof, 55);
            Host.Profession("Mining", 25);
            m_player.transform.position = s_at;
            // The smith's own Mining 25 does not count: 0.15 gives no extra while he stands alone
            // at the station.
            Assert.Equal(1, Queue(AddOre("smelter", "CopperOre", 0f, 0.15f)));
            m_miner = World.SpawnPlayer("Miner", s_at + new Vector3(10f, 0f, 20f));
            m_miner.GetComponent<ZNetView>().GetZDO().Set("vp_lvl_Mining", 24);
            // A second player with Mining 24 changes nothing; at 25 the roll of 0.15 now queues an
            // extra ore, while 0.20 still does not, so the doubled chance lies between them.
            Assert.Equal(1, Queue(AddOre("smelter", "CopperOre", 10f, 0.15f)));
            m_miner.GetComponent<ZNetView>().GetZDO().Set("vp_lvl_Mining", 25);
            Assert.Equal(2, Queue(AddOre("smelter", "CopperOre", 20f, 0.15f)));
            Assert.Equal(1, Queue(AddOre("smelter", "CopperOre", 20f, 0.20f)));
        }

        [Fact]
        public void EfficientSmeltingNeedsRoomInTheQueueAndASmelterOrBlastFurnace()
        {
            Host.Profession(Prof, 55);
            int notes = MessageHud.instance.m_topLeft.Count;
            // A roll of 0 always succeeds, yet a queue limit of 1 leaves no room for the extra
            // ore, a limit of 2 does, and a charcoal kiln never gets it; the single new note shows
            // only the limit-2 smelter triggered.
            Assert.Equal(1, Queue(AddOre("smelter", "CopperOre", 0f, 0f, 1)));
            Assert.Equal(2, Queue(AddOre("smelter", "CopperOre", 10f, 0f, 2)));
            Assert.Equal(1, Queue(AddOre("charcoal_kiln", "Wood", 20f, 0f)));
            Assert.Equal(notes + 1, MessageHud.instance.m_topLeft.Count);
        }
    }
}
