// VargheimMining (issue 7): Prospector, Strong back, Tempering flux, the ore bonuses, Tough pick and
// Ore hauler, through the loaded plug-in.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks the mining perks end to end. Each test sets profession levels, spawns deposits or
    /// players around one point, acts as the local player and asserts on lights, carry weight,
    /// crafted counts, landed ore, tool wear and inventory weight. The constructor snapshots the
    /// inventory and moves the player to that point. Dispose undoes everything a test may leave
    /// behind, so the next test in the Pack collection starts from the same state. Dig is the
    /// shared ore check: it pins the roll, counts the plain drops, breaks the deposit and compares
    /// the two.
    /// </summary>
    [Collection("Pack")]
    public class MiningTests : IDisposable
    {
        /// <summary>
        /// Every spawn and the player are placed relative to this point, and Dig finds landed ore
        /// by its distance from it.
        /// </summary>
        private static readonly Vector3 At = new Vector3(5500f, 0f, 0f);
        private readonly Player m_p = Player.m_localPlayer;
        /// <summary>
        /// A copy of the inventory list from before the test, handed to BuildingTests.Restore in
        /// Dispose.
        /// </summary>
        private readonly List<ItemDrop.ItemData> m_had;
        /// <summary>
        /// Everything a test spawns is destroyed in Dispose, including landed ore and other
        /// players.
        /// </summary>
        private readonly List<GameObject> m_spawned = new List<GameObject>();

        public MiningTests()
        {
            // A new list is built so later adds and removes on the inventory leave the snapshot's
            // list as it was; the items in it are the same objects.
            m_had = new List<ItemDrop.ItemData>(m_p.GetInventory().GetAllItems());
            m_p.transform.position = At;
        }

        public void Dispose()
        {
            // All three professions are reset because the Strong back tests raise Lumberjacking
            // and Farming as well.
            foreach (string prof in new[] { "Mining", "Lumberjacking", "Farming" }) Host.Profession(prof, 0);
            Group("LeaveGroup");
            // The crew test leaves vp_mine_crew at 1 or 0 on the player's ZDO; forcing it to 0
            // keeps a stale value from reaching the next test.
            m_p.GetComponent<ZNetView>().GetZDO().Set("vp_mine_crew", 0);
            foreach (GameObject go in m_spawned) UnityEngine.Object.Destroy(go);
            // Tests pin Random.value, and reseeding from the tick count keeps a fixed roll from
            // carrying into later tests.
            UnityEngine.Random.InitState(Environment.TickCount);
            BuildingTests.Restore(m_p, m_had);
        }

        /// <summary>
        /// Calls a static method of Groups.API by reflection, passing args as its parameter list;
        /// if no method has that name, Invoke is called on null and throws.
        /// </summary>
        private static void Group(string method, params object[] args) => AccessTools.Method("Groups.API:" + method).Invoke(null, args);

        /// <summary>
        /// Spawns relative to At and records the object so Dispose destroys it.
        /// </summary>
        private GameObject Spawn(string prefab, Vector3 offset)
        {
            GameObject go = World.Spawn(prefab, At + offset);
            m_spawned.Add(go);
            return go;
        }

        // The local player breaks a fresh deposit at that roll: the ore that lands there, against
        // what its table gives at the same roll outside a hit (also after the hit: the digger is cleared).
        private void Dig(string prefab, Vector3 offset, float roll, int times)
        {
            GameObject go = Spawn(prefab, offset);
            // MineRock5, MineRock and DropOnDestroyed keep their tables in different fields, and
            // the ?? chain takes the first one present. A prefab with none of them throws on the
            // last access.
            DropTable t = go.GetComponent<MineRock5>()?.m_dropItems ?? go.GetComponent<MineRock>()?.m_dropItems
                ?? go.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed;
            UnityEngine.Random.value = roll;
            // This is the plain count at the pinned roll before the hit; the equal assert after
            // the hit shows the table itself is not changed.
            int plain = t.GetDropList().Count;
            HitData hit = new HitData();
            hit.m_damage.m_pickaxe = 100f;
            hit.SetAttacker(m_p);
            // The player is set as attacker so the perk can see who dug. The drop count is taken
            // right after, so 100 pickaxe damage has to break the deposit at once.
            go.GetComponent<IDestructible>().Damage(hit);
            Assert.Equal(plain, t.GetDropList().Count);
            // Drops count as landed if they lie within 1 m of the deposit, and they go into
            // m_spawned for cleanup. For example, a plain count of 1 with times 2 needs exactly 2
            // landed drops.
            List<ItemDrop> landed = new List<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>())
                .FindAll(d => Vector3.Distance(d.transform.position, At + offset) < 1f);
            m_spawned.AddRange(landed.ConvertAll(d => d.gameObject));
            // A plain count of zero would let the times check pass with nothing landed.
            Assert.True(plain > 0);
            Assert.Equal(plain * times, landed.Count);
        }

        [Fact]
        public void ProspectorLightsOreDepositsInRangeUntilThePickaxeIsPutAway()
        {
            Host.Profession("Mining", 25);
            BuildingTests.Wield(m_p, "PickaxeAntler");
            GameObject[] ore = { Spawn("rock4_copper", new Vector3(5f, 0f, 0f)), Spawn("MineRock_Tin", new Vector3(0f, 0f, 8f)), Spawn("MudPile", new Vector3(-6f, 0f, 0f)) };
            GameObject[] none = { Spawn("Birch1_Stub", new Vector3(0f, 0f, -4f)), Spawn("rock4_copper", new Vector3(40f, 0f, 0f)) };
            // The glow is found by its child name. The three ore sources 5 to 8 m away get a point
            // light; the stub and the copper rock 40 m out get none.
            Host.Frames(1, 2f);
            foreach (GameObject go in ore) Assert.Equal(LightType.Point, go.transform.Find("VargheimProspectorGlow").GetComponent<Light>().type);
            foreach (GameObject go in none) Assert.Null(go.transform.Find("VargheimProspectorGlow"));

            // Using the wielded pickaxe again unequips it, and every glow must then be gone after
            // the next step.
            m_p.UseItem(null, m_p.GetCurrentWeapon(), false);
            Host.Frames(1, 2f);
            foreach (GameObject go in ore) Assert.Null(go.transform.Find("VargheimProspectorGlow"));
        }

        [Fact]
        public void StrongBackGrowsCarryWeightFromLevel20To50()
        {
            // Baseline before any Mining level. The expected bonuses are nothing at 20, +75 at 35
            // (halfway to 50) and +150 at 80, so the bonus grows from 20 up to a cap at 50.
            float w = m_p.GetMaxCarryWeight();
            Host.Profession("Mining", 20);
            Assert.Equal(w, m_p.GetMaxCarryWeight(), 3);
            Host.Profession("Mining", 35);
            Assert.Equal(w + 75f, m_p.GetMaxCarryWeight(), 3);
            Host.Profession("Mining", 80);
            Assert.Equal(w + 150f, m_p.GetMaxCarryWeight(), 3);
        }

        [Fact]
        public void StrongBackTakesTheBestProfessionWithoutStackingForAnyPlayer()
        {
            float w = m_p.GetMaxCarryWeight();
            Host.Profession("Mining", 50);
            Host.Profession("Lumberjacking", 50);
            // Two professions at 50 give 150, not 300, so only the best one counts.
            Assert.Equal(w + 150f, m_p.GetMaxCarryWeight(), 3);
            Host.Profession("Mining", 20);
            Host.Profession("Lumberjacking", 0);
            Host.Profession("Farming", 35);
            // Mining 20 gives nothing and Farming 35 gives 75, so the higher of the two wins.
            Assert.Equal(w + 75f, m_p.GetMaxCarryWeight(), 3);

            Player other = World.SpawnPlayer("Other", At + new Vector3(3f, 0f, 0f));
            m_spawned.Add(other.gameObject);
            // Another player's level is read from vp_lvl_<profession> on its ZDO, and its bonus is
            // measured against its own m_maxCarryWeight.
            other.GetComponent<ZNetView>().GetZDO().Set("vp_lvl_Lumberjacking", 50);
            Assert.Equal(other.m_maxCarryWeight + 150f, other.GetMaxCarryWeight(), 3);
        }

        [Fact]
        public void TemperingFluxIsCraftedFourAtATimeFromMining35()
        {
            Recipe flux = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_VP_TemperingFlux");
            Host.Give("Coal", 4);
            Host.Give("Resin", 2);
            Host.Give("Stone", 4);
            // At 34 the craft yields nothing and leaves all 4 Coal. At 35 one craft gives 4 flux
            // and uses up the coal.
            Host.Profession("Mining", 34);
            InventoryGui.instance.Craft(m_p, flux);
            Assert.Equal(0, m_p.GetInventory().CountItems("Tempering Flux"));
            Assert.Equal(4, m_p.GetInventory().CountItems("$item_coal"));

            Host.Profession("Mining", 35);
            InventoryGui.instance.Craft(m_p, flux);
            Assert.Equal(4, m_p.GetInventory().CountItems("Tempering Flux"));
            Assert.Equal(0, m_p.GetInventory().CountItems("$item_coal"));
        }

        [Fact]
        public void RichVeinAddsOreFromEveryKindOfDeposit()
        {
            // At 35 each of the three deposit prefabs gives twice its plain drops at roll 0.1;
            // they cover the different drop sources Dig handles.
            Host.Profession("Mining", 35);
            Dig("rock4_copper", new Vector3(0f, 0f, 20f), 0.1f, 2);
            Dig("MineRock_Tin", new Vector3(5f, 0f, 20f), 0.1f, 2);
            Dig("MudPile", new Vector3(10f, 0f, 20f), 0.1f, 2);
        }

        [Fact]
        public void CrewBossNearbyAndMotherlodeEachAddOre()
        {
            // The boss is a second player 5 m away with Mining 75 on its ZDO. Grouping with it
            // sets vp_mine_crew to 1 after a frame.
            Player boss = World.SpawnPlayer("Boss", At + new Vector3(5f, 0f, 0f));
            m_spawned.Add(boss.gameObject);
            boss.GetComponent<ZNetView>().GetZDO().Set("vp_lvl_Mining", 75);
            Group("CreateGroup", (object)new[] { "Player", "Boss" });
            Host.Frames(1, 2f);
            ZDO mine = m_p.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(1, mine.GetInt("vp_mine_crew"));
            // At roll 0.2 with the boss near, the plain drops are doubled.
            Dig("MineRock_Tin", new Vector3(0f, 0f, -20f), 0.2f, 2);
            // At 20 m the boss no longer counts, and the marker falls back to 0.
            boss.transform.position = At + new Vector3(20f, 0f, 0f);
            Host.Frames(1, 2f);
            Assert.Equal(0, mine.GetInt("vp_mine_crew"));

            // At Mining 100 with no boss near, the ore is still doubled at the same roll.
            Host.Profession("Mining", 100);
            Dig("rock4_copper", new Vector3(5f, 0f, -20f), 0.2f, 2);
        }

        [Fact]
        public void ToughPickGivesBackWearOfPickaxeSwingsOnly()
        {
            // The axe ends its swing at 99 and the pickaxe 0.3 higher, so part of a pickaxe
            // swing's wear is given back and an axe's is not. The stamina lets each attack start.
            Host.Profession("Mining", 45);
            foreach ((string tool, float left) in new[] { ("PickaxeAntler", 99.3f), ("AxeBronze", 99f) })
            {
                BuildingTests.Wield(m_p, tool);
                m_p.AddStamina(100f);
                Assert.True(m_p.StartAttack(null, false));
                Assert.Equal(left, m_p.GetCurrentWeapon().m_durability, 3);
            }
        }

        [Fact]
        public void OreHaulerLightensOreInTheMinersOwnInventory()
        {
            Host.Profession("Mining", 60);
            float w = m_p.GetInventory().GetTotalWeight();
            Host.Give("CopperOre", 20);
            Host.Give("Wood", 10);
            // At Mining 60, 20 CopperOre and 10 Wood add only 25 to the player's weight, while the
            // same ore in a chest weighs its full 20.
            Assert.Equal(w + 25f, m_p.GetInventory().GetTotalWeight(), 3);
            Inventory chest = new Inventory("Chest", null, 4, 4);
            chest.AddItem(ZNetScene.instance.GetPrefab("CopperOre"), 20);
            Assert.Equal(20f, chest.GetTotalWeight(), 3);
        }
    }
}
