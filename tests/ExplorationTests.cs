// EltaLor (issue 13): the Exploration jobs, run as a player runs them through the loaded plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

namespace Tests
{
    /// <summary>
    /// Drives the exploration plug-in's jobs (landmark pins, weather warnings, trailblazer drain
    /// and swimming, group map sharing, the daily pathfinder, wild-plant gating and herb pins) by
    /// setting the Exploration level and advancing frames, then reading the map pins, messages, ZDO
    /// values and player stats they change. xUnit makes a fresh instance for each test: the
    /// constructor clears centre messages and the field initialisers record the time. Dispose
    /// destroys spawned objects, drops the level, removes the pins, forests and biome regions
    /// inside the test band, restores the time and runs frames. Each test stands the player at its
    /// own x between 20000 and 27000, so Mine finds what it leaves.
    /// </summary>
    [Collection("Pack")]
    public class ExplorationTests : IDisposable
    {
        private const string Prof = "Exploration";
        private readonly Player m_p = Player.m_localPlayer;
        private readonly List<GameObject> m_spawned = new List<GameObject>();
        /// <summary>
        /// Read when the instance is built, before any test moves the clock; Dispose restores it
        /// and the pathfinder test counts its next day from it.
        /// </summary>
        private readonly double m_time = ZNet.instance.GetTimeSeconds();

        public ExplorationTests() => MessageHud.instance.m_center.Clear();

        public void Dispose()
        {
            foreach (GameObject go in m_spawned) UnityEngine.Object.Destroy(go);
            Host.Profession(Prof, 0);
            // The pathfinder's once-per-day mark, removed so the next test can use it again.
            m_p.m_customData.Remove("vp_day_pathfinder");
            m_p.transform.position = Vector3.zero;
            // Only entries inside the test band are removed, so the world's other regions, forests
            // and pins stay.
            Heightmap.s_regions.RemoveAll(r => Mine(r.centre));
            WorldGenerator.s_forests.RemoveAll(f => Mine(f.centre));
            Pins.RemoveAll(p => Mine(p.m_pos));
            ZNet.instance.SetTime(m_time);
            Host.Frames(6, 1f);     // the plug-in's timers see the player back as found
        }

        // These tests stand the player at x 20000..27000.
        private static bool Mine(Vector3 pos) => pos.x > 19000f && pos.x < 29000f;
        /// <summary>
        /// m_pins is private, so Traverse reads it; the live list is returned, so RemoveAll on it
        /// changes the map.
        /// </summary>
        private static List<Minimap.PinData> Pins => Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
        private static List<Minimap.PinData> MyPins => Pins.Where(p => Mine(p.m_pos)).ToList();
        /// <summary>
        /// Null when no pin lies within 1 m.
        /// </summary>
        private static Minimap.PinData PinAt(Vector3 pos) => Pins.FirstOrDefault(p => Vector3.Distance(p.m_pos, pos) < 1f);
        private static Vector3 V(float x, float z) => new Vector3(x, 0f, z);
        private static List<string> Center => MessageHud.instance.m_center;

        /// <summary>
        /// Returns the position it set, so tests can place things relative to it.
        /// </summary>
        private Vector3 Stand(float x) => m_p.transform.position = V(x, 0f);

        private T Make<T>(string name, Vector3 pos) where T : Component
        {
            // Every object made is tracked so Dispose can destroy it.
            m_spawned.Add(new GameObject(name));
            m_spawned.Last().transform.position = pos;
            return m_spawned.Last().AddComponent<T>();
        }

        // A pickable of no vanilla prefab: a modded one.
        private Pickable Plant(string name, Vector3 pos)
        {
            Pickable pk = Make<Pickable>(name, pos);
            // The pickable yields thistles, which the tests count and use as the pin name.
            pk.m_itemPrefab = ZNetScene.instance.GetPrefab("Thistle");
            return pk;
        }

        [Fact]
        public void LandmarkSensePinsNearbyPlacesOnceWithTheirLabels()
        {
            Vector3 me = Stand(20000f);
            // Troll cave at 50 m, interior ruin at 80 m, runestone at 60 m, crypt at 200 m and
            // altar at 100 m, against a 150 m range.
            Make<Location>("TrollCave02(Clone)", me + V(50f, 0f));
            Make<Location>("Ruin3(Clone)", me + V(0f, 80f)).m_hasInterior = true;
            Make<Location>("Runestone(Clone)", me + V(-60f, 0f));
            Make<Location>("Crypt4(Clone)", me + V(200f, 0f));
            Make<Location>("GDKing(Clone)", me + V(0f, -100f));
            // A pin 10 m from the altar makes it count as already marked.
            Minimap.instance.AddPin(me + V(10f, -100f), Minimap.PinType.Icon0, "mine", true, false);
            Host.Profession(Prof, 25);
            Host.Frames(8, 1f);
            Assert.Equal(("Troll cave", Minimap.PinType.Icon3), (PinAt(me + V(50f, 0f)).m_name, PinAt(me + V(50f, 0f)).m_type));
            Assert.Equal("Dungeon", PinAt(me + V(0f, 80f)).m_name);
            // The three are the troll cave, the dungeon and the existing pin.
            Assert.Equal(3, MyPins.Count);      // no runestone, nothing beyond 150 m, the altar already pinned, none twice
            Assert.Contains("Landmark sense: Dungeon marked on your map.", MessageHud.instance.m_topLeft);
        }

        [Fact]
        public void WeatherEyeWarnsOfAStormAndOfAWindTurn()
        {
            EnvMan em = EnvMan.instance;
            // Kept to restore the Meadows weather list afterwards.
            List<EnvEntry> was = em.GetAvailableEnvironments(Heightmap.Biome.Meadows);
            void Weather(string env) => em.m_biomeEnvironments[Heightmap.Biome.Meadows] = new List<EnvEntry> { new EnvEntry { m_env = new EnvSetup { m_name = env } } };
            // Clear is forced for now while the Meadows list offers only a thunderstorm.
            em.m_forceEnv = new EnvSetup { m_name = "Clear" };
            try
            {
                Stand(21000f);
                Host.Profession(Prof, 35);
                Weather("ThunderStorm");
                // 40 s before the start of environment period 100, so after six one-second frames
                // the warning should say 34 to 40 seconds.
                ZNet.instance.SetTime(em.m_environmentDuration * 100 - 40);
                Host.Frames(6, 1f);
                Assert.Contains(Center, m => System.Text.RegularExpressions.Regex.IsMatch(m, @"^Weather eye: a storm is coming in about (3[4-9]|40) seconds\.$"));

                // a time whose wind turns 60 degrees or more within a minute, for each second of the wait
                Weather("Clear");
                // Sums the same wind octaves at t and 60 s later and returns the angle between
                // them in degrees.
                float Turn(long t)
                {
                    float a0 = 0f, a1 = 0f, i = 0f;
                    foreach (int o in new[] { 1, 2, 4, 8 }) { em.AddWindOctave(t, o, ref a0, ref i); em.AddWindOctave(t + 60, o, ref a1, ref i); }
                    return Mathf.Abs(Mathf.DeltaAngle(a0 * Mathf.Rad2Deg, a1 * Mathf.Rad2Deg));
                }
                // Steps from 200000 by 10 s to a time where each of the next 8 seconds sees a turn
                // of 60 degrees or more, whichever second the plug-in checks on.
                long at = 200000;
                while (Enumerable.Range(0, 8).Any(k => Turn(at + k) < 60f)) at += 10;
                // Reseeds Unity's random generator from the clock so later draws are not a fixed
                // sequence.
                Random.InitState(Environment.TickCount);
                Center.Clear();
                ZNet.instance.SetTime(at);
                Host.Frames(6, 1f);
                // Exactly one centre message, naming a compass direction.
                Assert.Matches(@"^Weather eye: the wind will turn soon - it will blow toward the (north|south|east|west)(-east|-west)?\.$", Assert.Single(Center));
            }
            finally
            {
                em.m_forceEnv = null;
                em.m_biomeEnvironments[Heightmap.Biome.Meadows] = was;
            }
        }

        [Fact]
        public void TrailblazerCutsRunDrainInForestsAndSwampsAndSpeedsSwimming()
        {
            Vector3 me = Stand(22000f);
            // Tops up stamina, runs for one 0.1 s frame and returns the stamina used.
            float Drain()
            {
                m_p.AddStamina(1000f);
                m_p.SetRun(true);
                float s = m_p.GetStamina();
                Host.Frames(1, 0.1f);
                m_p.SetRun(false);
                return s - m_p.GetStamina();
            }
            Host.Profession(Prof, 60);
            Host.Frames(4, 1f);
            // Level 60 raises swim speed to 2.4 and, in open ground, run drain stays 1 per frame.
            Assert.Equal(2.4f, m_p.m_swimSpeed, 3);
            Assert.Equal(1f, Drain(), 3);
            // A 50 m forest around the player cuts the drain to 0.75, a quarter less.
            WorldGenerator.s_forests.Add((me, 50f));
            Assert.Equal(0.75f, Drain(), 3);
            WorldGenerator.s_forests.Clear();
            // A swamp region gives the same 0.75.
            Heightmap.s_regions.Add((me, 50f, Heightmap.Biome.Swamp));
            Assert.Equal(0.75f, Drain(), 3);

            // At 59 both effects go: drain back to 1, swim speed back to 2.
            Host.Profession(Prof, 59);
            Host.Frames(4, 1f);
            Assert.Equal(1f, Drain(), 3);
            Assert.Equal(2f, m_p.m_swimSpeed, 3);
        }

        [Fact]
        public void GroupCartographerRevealsWhatANearbyMemberExplores()
        {
            Type groups = AccessTools.TypeByName("Groups.API");
            Vector3 me = Stand(23000f);
            // One member stands 30 m away, the other 80 m.
            Player near = World.SpawnPlayer("Bjorn", me + V(30f, 0f)), far = World.SpawnPlayer("Sigrun", me + V(0f, 80f));
            foreach (Player o in new[] { near, far })
            {
                m_spawned.Add(o.gameObject);
                // Each member publishes a 20 m reveal radius.
                o.GetComponent<ZNetView>().GetZDO().Set("vp_cart_r", 20f);      // what their own plug-in writes
            }
            AccessTools.Method(groups, "CreateGroup").Invoke(null, new object[] { new[] { m_p.GetPlayerName(), "Bjorn", "Sigrun" } });
            try
            {
                ZDO mine = m_p.GetComponent<ZNetView>().GetZDO();
                Host.Profession(Prof, 75);
                Host.Frames(3, 1f);
                // At level 75 the player's own ZDO carries the map's explore radius for other
                // members.
                Assert.Equal(Minimap.instance.m_exploreRadius, mine.GetFloat("vp_cart_r", -1f));
                // A point 15 m past the near member lies inside their 20 m radius and is revealed;
                // the member 80 m off reveals nothing.
                Assert.True(Minimap.instance.IsExplored(near.transform.position + V(15f, 0f)));
                Assert.False(Minimap.instance.IsExplored(far.transform.position));

                Host.Profession(Prof, 74);
                Host.Frames(3, 1f);
                // At 74 the published radius falls to 0.
                Assert.Equal(0f, mine.GetFloat("vp_cart_r", -1f));
            }
            finally { AccessTools.Method(groups, "LeaveGroup").Invoke(null, null); }
        }

        [Fact]
        public void PathfinderPinsTheNearestUnknownPlaceOncePerDay()
        {
            Vector3 me = Stand(24000f);
            // Places go into the zone system's location table under zone keys 9000 to 9003,
            // removed again in finally.
            Dictionary<Vector2i, ZoneSystem.LocationInstance> locs = ZoneSystem.instance.m_locationInstances;
            void Place(int k, string prefab, Heightmap.Biome biome, Vector3 off) => locs[new Vector2i(9000 + k, 0)] =
                new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = prefab, m_biome = biome }, m_position = me + off };
            Place(0, "TrollCave02", Heightmap.Biome.Meadows, V(0f, 400f));      // nearest, but pinned
            Place(1, "Crypt2", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, V(600f, 0f));
            Place(2, "SunkenCrypt4", Heightmap.Biome.Meadows, V(200f, 0f));     // too close
            Place(3, "GDKing", Heightmap.Biome.Swamp, V(350f, 0f));             // another biome
            // This pin, about 22 m from the troll cave, makes that cave count as known.
            Minimap.instance.AddPin(me + V(20f, 410f), Minimap.PinType.Icon0, "cave", true, false);
            try
            {
                Host.Profession(Prof, 100);
                // Fixes the random draw so the pin's placement is repeatable.
                Random.value = 0.3f;
                Assert.Contains("You study the land...", Host.Window("Pathfinder (once per day)"));
                Random.InitState(Environment.TickCount);
                Minimap.PinData pin = MyPins.Single(p => p.m_name.StartsWith("Pathfinder"));
                Assert.Equal("Pathfinder: Burial chambers?", pin.m_name);
                // The pin lands within 75 m of the crypt 600 m east, not exactly on it.
                Assert.InRange(Vector3.Distance(pin.m_pos, me + V(600f, 0f)), 0f, 75f);
                // 600 m to the east is reported as about 0.6 km.
                Assert.Contains("Pathfinder: a burial chambers lies to the east, about 0.6 km. Marked on your map.", Center);

                Assert.Contains("Pathfinder can be used again tomorrow.", Host.Window("Pathfinder (once per day)"));
                // A second use the same day is refused, leaving the cave pin and the pathfinder
                // pin.
                Assert.Equal(2, MyPins.Count);

                // One day after the test's start time, the job may run again.
                ZNet.instance.SetTime(m_time + EnvMan.instance.m_dayLengthSec);
                // A 100 m Mistlands region puts the player in a biome with none of the listed
                // places, so nothing is found.
                Heightmap.s_regions.Add((me, 100f, Heightmap.Biome.Mistlands));
                Host.Window("Pathfinder (once per day)");
                Assert.Equal("Pathfinder: nothing left to find in this land.", Center.Last());
            }
            finally { for (int k = 0; k < 4; k++) locs.Remove(new Vector2i(9000 + k, 0)); }
        }

        [Fact]
        public void WildHarvestRightsGateModdedWildPlantsByTheBiomeTier()
        {
            // The same keys bound again return the plug-in's wild-plant lists, so tests can set
            // them.
            var cfg = Host.Plugin("fentetor.vargheim.exploration").Config;
            Vector3 me = Stand(25000f);
            // A 10 m swamp circle at 40 m covers the swamp herb and the built herb 4 m beyond it.
            Heightmap.s_regions.Add((me + V(40f, 0f), 10f, Heightmap.Biome.Swamp));
            Pickable herb = Plant("Pickable_Seaweed_T", me + V(3f, 0f)), swamp = Plant("Pickable_SwampHerb_T", me + V(40f, 0f));
            Pickable built = Plant("PlantedHerb_T", me + V(44f, 0f)), never = Plant("Pickable_Never_T", me + V(6f, 0f)), plain = Plant("PlantedPot_T", me + V(9f, 0f));
            built.gameObject.AddComponent<Piece>();
            plain.gameObject.AddComponent<Piece>();
            m_spawned.Add(World.Spawn("RaspberryBush", me + V(12f, 0f)));
            Pickable bush = m_spawned.Last().GetComponent<Pickable>();
            // NeverWild frees the "never" plant; AlsoWild keeps the built herb gated despite its
            // Piece.
            cfg.Bind("Wild", "NeverWild", "", "").Value = "Pickable_Never*";
            cfg.Bind("Wild", "AlsoWild", "", "").Value = "*Herb_T";
            Inventory inv = m_p.GetInventory();
            int had = inv.CountItems("$item_thistle");
            try
            {
                // At 24 the meadow herb shows a red "Explorer 25" line and refuses to be picked.
                Host.Profession(Prof, 24);
                Assert.EndsWith("\n<color=#b04040>Explorer 25</color>", herb.GetHoverText());
                Assert.False(herb.Interact(m_p, false, false));
                Assert.Equal("Only an Explorer (25) knows how to take this without ruining it.", Center.Last());
                // NeverWild, a piece, a vanilla plant: anyone picks them
                Assert.DoesNotContain("Explorer", never.GetHoverText() + plain.GetHoverText() + bush.GetHoverText());
                // These three give one thistle, one thistle and one raspberry, later removed in
                // finally.
                Assert.True(never.Interact(m_p, false, false) && plain.Interact(m_p, false, false) && bush.Interact(m_p, false, false));

                Host.Profession(Prof, 25);
                Assert.EndsWith("\n<color=#c9a84c>Explorer 25</color>", herb.GetHoverText());
                // At 25 the herb's line turns gold and picking works, bringing thistles to three
                // more than before.
                Assert.True(herb.Interact(m_p, false, false));
                Assert.Equal(had + 3, inv.CountItems("$item_thistle"));
                // The swamp herb needs 35.
                Assert.False(swamp.Interact(m_p, false, false));
                Assert.Equal("Only an Explorer (35) knows how to take this without ruining it.", Center.Last());
                Assert.False(built.Interact(m_p, false, false));      // a piece, but in AlsoWild
            }
            finally
            {
                cfg.Bind("Wild", "NeverWild", "", "").Value = cfg.Bind("Wild", "AlsoWild", "", "").Value = "";
                inv.RemoveItem("$item_thistle", 3);
                inv.RemoveItem("$item_raspberry", 1);
            }
        }

        [Fact]
        public void HerbalistsEyePinsWildPlantsWhileUnarmedAndDropsThePins()
        {
            Vector3 me = Stand(27000f);
            // Herbs at 30 m, 50 m and 70 m with a vanilla bush at 20 m, against a 60 m pin range.
            Pickable herb = Plant("Pickable_EyeHerb_T", me + V(30f, 0f));
            Plant("Pickable_EyeHerb2_T", me + V(0f, -50f));
            Plant("Pickable_EyeFar_T", me + V(0f, 70f));
            m_spawned.Add(World.Spawn("RaspberryBush", me + V(20f, 0f)));
            Inventory inv = m_p.GetInventory();
            ItemDrop.ItemData sword = Host.Give("SwordBronze"), hammer = Host.Give("Hammer");
            try
            {
                Host.Profession(Prof, 45);
                // Equipping the hammer still counts as unarmed, so pins appear.
                m_p.UseItem(inv, hammer, false);      // a tool still counts as unarmed
                Host.Frames(5, 1f);
                Assert.Equal("$item_thistle", PinAt(herb.transform.position).m_name);
                Assert.Equal(2, MyPins.Count);        // not the one beyond 60 m, not the vanilla bush
                // Picking the herb removes its pin within a few frames.
                Assert.True(herb.Interact(m_p, false, false));
                Host.Frames(5, 1f);
                Assert.Null(PinAt(herb.transform.position));
                // Equipping a sword removes all herb pins.
                m_p.UseItem(inv, sword, false);
                Host.Frames(5, 1f);
                Assert.Empty(MyPins);
            }
            finally
            {
                m_p.UnequipItem(sword);
                inv.RemoveItem(sword);
                inv.RemoveItem(hammer);
                inv.RemoveItem("$item_thistle", 1);
            }
        }
    }
}
