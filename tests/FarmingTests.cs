// Tests of VargheimFarming (issue 9): each job through the loaded plug-in, played on the stand-in world.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The class shares the collection named "Pack" with the other test classes, so xUnit never
    /// runs it in parallel with them; all of them change the same local player, inventory, season
    /// and world time.
    /// </summary>
    [Collection("Pack")]
    public class FarmingTests : IDisposable
    {
        /// <summary>
        /// Every object these tests make is offset along x from this spot, from 100 m to 413 m
        /// away. CleanUp then sweeps everything within 500 m of it.
        /// </summary>
        private static readonly Vector3 At = new Vector3(9000f, 0f, 0f);
        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// xUnit builds a new instance for each test, so this holds the time offset from before
        /// that one test, and Dispose puts it back after Later has moved it on.
        /// </summary>
        private readonly double m_time = ZNet.instance.m_timeOffset;
        /// <summary>
        /// The region count from before the test. Dispose cuts the list back to this length, which
        /// drops any region the test added, such as the mountain in the grow lamp test.
        /// </summary>
        private readonly int m_regions = Heightmap.s_regions.Count;

        /// <summary>
        /// Sets the static current season by reflection. Enum.Parse throws if the name is not a
        /// member of Seasons.Season, so only real season names work here.
        /// </summary>
        internal static void Season(string season) => AccessTools.Field(AccessTools.TypeByName("Seasons.SeasonState"), "s_current").SetValue(null, Enum.Parse(AccessTools.TypeByName("Seasons.Season"), season));

        /// <summary>
        /// Counts by the name the inventory matches on. The tests pass both tokens such as
        /// "$item_carrot" and display names such as "Farm Produce".
        /// </summary>
        internal static int Count(string item) => Me.GetInventory().CountItems(item);

        // Live objects of that prefab within r of p.
        internal static List<T> Near<T>(string prefab, Vector3 p, float r = 3f) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().Where(c => (prefab == null || Utils.GetPrefabName(c.gameObject) == prefab) && Vector3.Distance(c.transform.position, p) <= r).ToList();

        // Everything left around the test's spot goes; the player, world and season are put back.
        internal static void CleanUp(Vector3 at)
        {
            // Only root objects within 500 m are destroyed, and never the player's. This removes
            // spawned bushes, crops, drops and placed pieces, and their children go with them.
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Component>())
                if (c != null && c.GetComponent<Player>() == null && c.transform.parent == null && Vector3.Distance(c.transform.position, at) < 500f) UnityEngine.Object.Destroy(c.gameObject);
            Host.ClearInventory();
            Season("Summer");
            // Several tests pin Random.value. Reseeding from the tick count means later draws no
            // longer return that pinned number.
            UnityEngine.Random.InitState(Environment.TickCount);
            Host.Frames(1, 5.1f);                       // the farming plug-in looks up lamps and totems again
        }

        /// <summary>
        /// The skill is dropped to 0 before CleanUp. The season reset and the 5.1 s frame then run
        /// with no farming level in force.
        /// </summary>
        public void Dispose()
        {
            Host.Profession("Farming", 0);
            // For example, with 3 regions at the start and one added by the test, this removes 1
            // entry from index 3.
            Heightmap.s_regions.RemoveRange(m_regions, Heightmap.s_regions.Count - m_regions);
            ZNet.instance.m_timeOffset = m_time;
            CleanUp(At);
        }

        /// <summary>
        /// This returns the Pickable component, which is null for a prefab without one. Each spawn
        /// lies dx metres east of At.
        /// </summary>
        private static Pickable Spawn(string prefab, float dx) => World.Spawn(prefab, At + new Vector3(dx, 0f, 0f)).GetComponent<Pickable>();

        // Places a piece as a player builds it, with its resources given; null when refused.
        private static GameObject Place(string prefab, float dx)
        {
            var piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
            // Each resource the piece costs is put in the inventory first, so the placement is not
            // refused for missing materials. Only the Farming level or the ground can refuse it.
            // ClearInventory removes any leftovers.
            foreach (var r in piece.m_resources) Me.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount);
            return Me.PlacePiece(piece, At + new Vector3(dx, 0f, 0f), Quaternion.identity)?.gameObject;
        }

        /// <summary>
        /// Growth marks such as vp_hardy are read from the piece's networked ZDO, not from its
        /// components.
        /// </summary>
        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        private static void Later(double seconds)
        {
            // This moves world time forward without running that many frames. The one frame that
            // follows lets plants notice the elapsed time and grow, or lets a grown plant be
            // replaced.
            ZNet.instance.m_timeOffset += seconds;
            Host.Frames(1);
        }

        [Fact]
        public void FarmProduceIsCraftedAt35AndRefusedBelow()
        {
            // Single throws unless exactly one recipe has this name, so a missing or duplicated
            // recipe fails the test here.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_VP_FarmProduce");
            Host.Profession("Farming", 34);
            foreach (var r in recipe.m_resources) Me.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount);
            InventoryGui.instance.Craft(Me, recipe);
            // At level 34 the craft is refused. The ingredients just given are still held, so the
            // second craft below uses them.
            Assert.Equal(0, Count("Farm Produce"));

            Me.GetSkills().CheatRaiseSkill("Farming", 35);
            InventoryGui.instance.Craft(Me, recipe);
            var made = Me.GetInventory().GetItem("Farm Produce");
            Assert.Equal(4, made.m_stack);
            // The produce is checked as a material that stacks to 50 and gives no food value.
            Assert.Equal((ItemDrop.ItemData.ItemType.Material, 50, 0f), (made.m_shared.m_itemType, made.m_shared.m_maxStackSize, made.m_shared.m_food));
            // All three ingredients were used up by the craft at 35.
            Assert.Equal(0, Count("$item_carrot") + Count("$item_raspberry") + Count("$item_dandelion"));
        }

        [Fact]
        public void WildHarvestPicksTheSameBerriesAroundButACropPicksAlone()
        {
            Host.Profession("Farming", 35);
            // Bushes stand at 0, 3, 4.5 and 8 m. Picking the first also picks those at 3 and 4.5,
            // one raspberry each, for the count of 3. The bush at 8 m lies beyond reach and stays
            // pickable.
            var bushes = new[] { 0f, 3f, 4.5f, 8f }.Select(dx => Spawn("RaspberryBush", dx)).ToArray();
            // A dandelion stands 1 m away, well within reach, but it is not the same kind as the
            // bush picked, so it is left.
            Spawn("Pickable_Dandelion", 1f);
            Assert.True(bushes[0].Interact(Me, false, false));
            Assert.Equal(3, Count("$item_raspberry"));
            Assert.True(bushes[3].CanBePicked());
            Assert.Equal(0, Count("$item_dandelion"));

            // Two carrots stand 2 m apart. Picking one leaves the other, so wild harvest skips
            // crops.
            var crops = new[] { 20f, 22f }.Select(dx => Spawn("Pickable_Carrot", dx)).ToArray();
            Assert.True(crops[0].Interact(Me, false, false));
            Assert.True(crops[1].CanBePicked());
        }

        [Fact]
        public void SeedSaverDropsTheCropsSeedAboveIt()
        {
            Host.Profession("Farming", 60);
            var crop = Spawn("Pickable_Carrot", 100f);
            // With the roll pinned at 0.19, Seed Saver fires at level 60.
            UnityEngine.Random.value = 0.19f;
            crop.Interact(Me, false, false);
            // The seed must appear 0.6 m above the crop, within 0.1 m.
            Assert.Single(Near<ItemDrop>("CarrotSeeds", crop.transform.position + Vector3.up * 0.6f, 0.1f));
        }

        [Fact]
        public void SeedSaverFindsAWildSeedButNoneOfAnUnknownName()
        {
            Host.Profession("Farming", 60);
            UnityEngine.Random.value = 0.1f;
            // A wild bush has no seed of its own. With the default setting, picking it still drops
            // CarrotSeeds within 3 m.
            Spawn("RaspberryBush", 150f).Interact(Me, false, false);
            Assert.Single(Near<ItemDrop>("CarrotSeeds", At + new Vector3(150f, 0f, 0f)));

            // Bind hands back the plug-in's existing entry for this section and key, so writing
            // Value changes the live setting. The finally block restores it.
            var seeds = Host.Plugin("fentetor.vargheim.farming").Config.Bind("Perks", "SeedSaverWildSeeds", "", "");
            string was = seeds.Value;
            seeds.Value = "NoSuchSeeds";
            try
            {
                Spawn("RaspberryBush", 180f).Interact(Me, false, false);
                // With an unknown seed name, nothing at all drops near the bush.
                Assert.Empty(Near<ItemDrop>(null, At + new Vector3(180f, 0f, 0f)));
                // The pick itself still works: 2 raspberries in all, one from the bush at 150 m
                // and one from this one.
                Assert.Equal(2, Count("$item_raspberry"));
            }
            finally { seeds.Value = was; }
        }

        [Fact]
        public void HardyCropsSurviveWinterAndKeepTheMarkWhenGrown()
        {
            Host.Profession("Farming", 39);
            // Planted at level 39 this sapling gets no mark. The one planted after the raise to 40
            // does.
            var frail = Place("sapling_carrot", 200f);
            Me.GetSkills().CheatRaiseSkill("Farming", 40);
            var hardy = Place("sapling_carrot", 210f);
            Assert.False(Zdo(frail).GetBool("vp_hardy"));
            Assert.True(Zdo(hardy).GetBool("vp_hardy"));

            Season("Winter");
            Host.Frames(1);
            // Unity's == null is true for a destroyed object. A single winter frame removes the
            // unmarked sapling and leaves the hardy one.
            Assert.True(frail == null);
            Assert.False(hardy == null);

            Season("Summer");
            // 3000 s of summer lets the hardy sapling grow into a Pickable_Carrot on the same
            // spot, and the mark carries over to it.
            Later(3000);
            var grown = Near<Pickable>("Pickable_Carrot", At + new Vector3(210f, 0f, 0f), 0.1f);
            Assert.True(Zdo(grown.Single().gameObject).GetBool("vp_hardy"));
        }

        [Fact]
        public void FertilityTotemIsBuiltAt75AndCropsAnyonePlantsByItGrowFaster()
        {
            Host.Profession("Farming", 74);
            // At level 74 the totem is refused and Place returns null. At 75 it is built.
            Assert.Null(Place("VP_FertilityTotem", 300f));
            Me.GetSkills().CheatRaiseSkill("Farming", 75);
            Assert.NotNull(Place("VP_FertilityTotem", 300f));
            // The planter's own level is back to 0, so the faster growth below comes from the
            // totem alone.
            Host.Profession("Farming", 0);
            Host.Frames(1, 5.1f);                       // lamps and totems are looked up every 5 s
            // This sapling is 14 m from the totem and the next is 16 m. After 2500 s only the
            // nearer one has grown, so the totem's reach ends between those two distances.
            Place("sapling_carrot", 314f);
            Place("sapling_carrot", 316f);
            Later(2500);
            Assert.Single(Near<Pickable>("Pickable_Carrot", At + new Vector3(314f, 0f, 0f), 0.1f));
            Assert.Single(Near<Plant>("sapling_carrot", At + new Vector3(316f, 0f, 0f), 0.1f));
        }

        [Fact]
        public void GrowLampKeepsPlantsOutOfTheirBiomeAndThroughWinter()
        {
            // Adds a mountain region of radius 50 centred 400 m east of At, where a carrot sapling
            // would not normally take. Dispose removes it again.
            Heightmap.s_regions.Add((At + new Vector3(400f, 0f, 0f), 50f, Heightmap.Biome.Mountain));
            Host.Profession("Farming", 100);
            Assert.NotNull(Place("VP_GrowLamp", 400f));
            Host.Profession("Farming", 0);
            Host.Frames(1, 5.1f);
            // The spot 13 m from the lamp is refused, while the one at 11 m is accepted and
            // healthy. The lamp's reach ends between them.
            Assert.Null(Place("sapling_carrot", 413f));    // out of the lamp's reach: wrong biome
            var plant = Place("sapling_carrot", 411f).GetComponent<Plant>();
            Host.Frames(1);
            Assert.Equal(Plant.Status.Healthy, plant.GetStatus());

            Season("Winter");
            var lit = Spawn("RaspberryBush", 389f);
            var dark = Spawn("RaspberryBush", 387f);
            // In winter, the bush 11 m from the lamp can be picked and the one at 13 m cannot.
            Assert.True(lit.Interact(Me, false, false));
            Assert.False(dark.Interact(Me, false, false));
            Later(3000);
            // The season is still winter here, yet the sapling in the lamp's reach grows into a
            // carrot within 3000 s.
            Assert.Single(Near<Pickable>("Pickable_Carrot", At + new Vector3(411f, 0f, 0f), 0.1f));
        }
    }
}
