// AltaRio (issue 12): each job through the loaded plug-in, with ships another mod would add, near x = 800.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests the sailing perks with ship prefabs built in code the way another mod would register
    /// them. Boat makes an inactive prefab under m_mod and instantiates it near x = 800, where the
    /// plug-in adjusts its forces. The tests check the scaled forces, the rowboat push in set
    /// winds, the Shipwright bench taking over hammer pieces and recipes when ObjectDB is copied,
    /// and the guard on another mod's prefix. Dispose destroys the prefab holder and every Ship at
    /// x of 800 or more and resets Sailing; config values changed by a test are put back in
    /// finally.
    /// </summary>
    [Collection("Pack")]
    public class SailingTests : IDisposable
    {
        private const string Prof = "Sailing";
        /// <summary>
        /// Parent of the ship prefabs built here, kept inactive so its children stay prefabs rather
        /// than live ships.
        /// </summary>
        private readonly GameObject m_mod = new GameObject("SailingTests_Prefabs");
        private readonly Player m_p = Player.m_localPlayer;

        /// <summary>
        /// Deactivated before any child is added.
        /// </summary>
        public SailingTests() => m_mod.SetActive(false);

        public void Dispose()
        {
            UnityEngine.Object.Destroy(m_mod);
            foreach (Ship s in UnityEngine.Object.FindObjectsOfType<Ship>())
                if (s.transform.position.x >= 800f) UnityEngine.Object.Destroy(s.gameObject);
            Host.Profession(Prof, 0);
        }

        // A modded ship prefab (inactive, as registered) and an instance of it at sea.
        private Ship Boat(string name, float length, bool sail, float damping = 0.1f)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(m_mod.transform, false);
            go.AddComponent<Rigidbody>();
            go.AddComponent<WearNTear>();
            Ship s = go.AddComponent<Ship>();
            GameObject hull = new GameObject("FloatCollider");
            hull.transform.SetParent(go.transform, false);
            s.m_floatCollider = hull.AddComponent<BoxCollider>();
            // The float collider's z size is the ship's length and its width is a third of that.
            s.m_floatCollider.size = new Vector3(length / 3f, 1f, length);
            s.m_hasSail = sail;
            s.m_dampingForward = damping;
            s.m_sailForceFactor = 0.5f;
            s.m_backwardForce = 5f;
            // Each new ship is placed 20 m further along z by the holder's child count, so ships
            // in one test do not overlap.
            return UnityEngine.Object.Instantiate(go, new Vector3(800f, 0f, 20f * m_mod.transform.childCount), Quaternion.identity).GetComponent<Ship>();
        }

        /// <summary>
        /// A bare Piece with the given components, used as a ship piece or crafting station built
        /// for the test.
        /// </summary>
        private static GameObject Piece(string name, Transform under, params Type[] parts)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(under, false);
            go.AddComponent<Piece>();
            foreach (Type t in parts) go.AddComponent(t);
            return go;
        }

        [Fact]
        public void ModdedShipGetsTheForcesOfAVanillaShipOfItsLength()
        {
            // Length 15 lies halfway between the Karve (10 m, 0.3 and 8 per damping) and the
            // VikingShip (20 m, 0.5 and 10); this ship's damping is 0.2.
            Ship s = Boat("BigCargoShip", 15f, true, 0.2f);
            // Halfway gives 0.4 and 9 per unit of damping; times 0.2 that is 0.08 and 1.8.
            Assert.Equal(0.08f, s.m_sailForceFactor, 4);
            Assert.Equal(1.8f, s.m_backwardForce, 4);
            // The log lists the Karve at 10 m with 0.03 = 0.3 × 0.1 and 0.8 = 8 × 0.1, so it is
            // marked same.
            Assert.Single(Host.Log, l => l.Contains("AltaRio ship speeds") && l.Contains("\n  Karve | 10.0 | 0.03 -> same | 0.8 -> same | damp 0.1 | sail"));
        }

        [Fact]
        public void ExcludedAndVanillaShipsKeepTheirForces()
        {
            Ship trailer = Boat("Trailership", 15f, true, 0.2f);
            // Trailership keeps the 0.5 and 5 set by Boat, and a spawned Karve keeps 0.03 and 0.8.
            Assert.Equal((0.5f, 5f), (trailer.m_sailForceFactor, trailer.m_backwardForce));
            Ship karve = World.Spawn("Karve", new Vector3(800f, 0f, -20f)).GetComponent<Ship>();
            Assert.Equal((0.03f, 0.8f), (karve.m_sailForceFactor, karve.m_backwardForce));
        }

        [Fact]
        public void RowboatsKeepTheirForcesAndRowAgainstTheWind()
        {
            EnvMan env = EnvMan.instance;
            // Setting this entry makes NamedRowboat count as a rowboat; finally empties it again.
            var names = Host.Plugin("fentetor.vargheim.sailing").Config.Bind("Rowboats", "Names", "", "");
            try
            {
                // A fixed wind lets the test set the direction and strength for each frame.
                env.m_windFixed = true;
                names.Value = "NamedRowboat";
                Ship[] row = { Boat("Rowboat", 8f, false), Boat("NamedRowboat", 15f, true) };
                Ship sailer = Boat("Sailer", 15f, true);
                // Neither rowboat gets scaled forces, not even the 15 m one with a sail.
                Assert.All(row, s => Assert.Equal((0.5f, 5f), (s.m_sailForceFactor, s.m_backwardForce)));
                foreach (Ship s in row.Append(sailer)) s.m_speed = Ship.Speed.Full;
                // A calm, a full head wind and a light side wind: the rowboats get the same push.
                foreach ((Vector3 wind, float strength) in new[] { (Vector3.forward, 0f), (-Vector3.forward, 1f), (new Vector3(1f, 0f, 0f), 0.3f) })
                {
                    env.m_windDir = wind;
                    env.m_windIntensity = strength;
                    Host.Frames(1);
                    // At full speed both rowboats get a push of 0.5 forward in every wind.
                    Assert.All(row, s => Assert.True(s.m_push == Vector3.forward * 0.5f));
                    // Against the wind a sailing ship gets no push.
                    Assert.True(wind != -Vector3.forward || sailer.m_push == Vector3.zero);
                }
                // A rowboat at half speed gets half of it.
                row[0].m_speed = Ship.Speed.Half;
                Host.Frames(1);
                Assert.True(row[0].m_push == Vector3.forward * 0.25f);
            }
            finally
            {
                // Restored even if an assert fails.
                env.m_windFixed = false;
                names.Value = "";
            }
        }

        [Fact]
        public void ShipwrightBenchBecomesAStationWhereSailorsCraftTheHammer()
        {
            // The dock kit's bench and dock (put in the Hammer at boot), a modded ship among its
            // pieces and a station whose recipes move to the bench.
            ObjectDB db = ObjectDB.instance;
            // The pieces of the Hammer and of VP_ShipwrightHammer, which the plug-in changes in
            // place when CopyOtherDB runs.
            var hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var own = db.GetItemPrefab("VP_ShipwrightHammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject bench = hammer.m_pieces.Single(g => g.name == "VRH_vd_shipwright_bench");
            GameObject dock = own.m_pieces.Single(g => g.name == "VRH_vd_dock");
            // A modded ship piece and a carpenter station built here are added to the Hammer, with
            // a nails recipe made at that station.
            GameObject boat = Piece("VRH_vd_longboat", m_mod.transform, typeof(Ship));
            GameObject carpenter = Piece("CarpentersTable", m_mod.transform, typeof(CraftingStation));
            Recipe nails = ScriptableObject.CreateInstance<Recipe>();
            nails.name = "Recipe_BronzeNails";
            nails.m_item = db.GetItemPrefab("BronzeNails").GetComponent<ItemDrop>();
            nails.m_craftingStation = carpenter.GetComponent<CraftingStation>();
            hammer.m_pieces.AddRange(new[] { boat, carpenter });
            db.m_recipes.Add(nails);
            try
            {
                // Copying ObjectDB onto itself runs the plug-in's setup again over the added
                // pieces and recipe.
                db.CopyOtherDB(db);
                CraftingStation station = bench.GetComponent<CraftingStation>();
                Assert.Equal("Shipwright bench", station.m_name);
                // The shipwright hammer holds exactly bench then dock. The Hammer keeps the bench
                // and the modded ship but loses the dock and the carpenter station.
                Assert.Equal(new[] { bench, dock }, own.m_pieces);
                Assert.True(hammer.m_pieces.Contains(bench) && hammer.m_pieces.Contains(boat));
                Assert.False(hammer.m_pieces.Contains(dock) || hammer.m_pieces.Contains(carpenter));
                // The nails recipe now points at the bench station.
                Assert.Same(station, nails.m_craftingStation);
                // The ship ballista bolt is the Weaponsmith's: it is made at the forge.
                Assert.Equal("forge", db.m_recipes.Single(r => r.name == "Recipe_BoltIron_OdinShip").m_craftingStation.name);
                Assert.Contains(Host.Log, l => l.EndsWith("Shipwright: bench VRH_vd_shipwright_bench is the 'Shipwright bench' station (Sailing 25); hammer shows 2 parts (removed from the vanilla Hammer); 0 recipe(s) moved to the bench; 1 Weaponsmith boat item(s) at forge; 0 station(s) taken out of the build menu."));

                // The hammer (Wood 3, Bronze 1) is crafted at the bench from Sailing 25; so is the
                // bench (FineWood 10) built.
                Recipe recipe = db.m_recipes.Single(r => r.name == "Recipe_VP_ShipwrightHammer");
                Assert.Same(station, recipe.m_craftingStation);
                Host.Give("Wood", 3);
                Host.Give("Bronze", 1);
                Host.Give("FineWood", 10);
                // At 24 the hammer craft and the bench placement both fail, and PlacePiece returns
                // null. At 25 both work and use up all the Wood, Bronze and FineWood.
                Host.Profession(Prof, 24);
                InventoryGui.instance.Craft(m_p, recipe);
                Assert.Null(m_p.PlacePiece(bench.GetComponent<Piece>(), new Vector3(450f, 0f, 0f), Quaternion.identity));
                Host.Profession(Prof, 25);
                InventoryGui.instance.Craft(m_p, recipe);
                Piece placed = m_p.PlacePiece(bench.GetComponent<Piece>(), new Vector3(450f, 0f, 0f), Quaternion.identity);
                // The placed bench is destroyed at once so it does not outlast the test.
                UnityEngine.Object.Destroy(placed.gameObject);
                Assert.Equal(1, m_p.GetInventory().CountItems("Shipwright hammer"));
                Assert.Equal(0, m_p.GetInventory().CountItems("$item_wood") + m_p.GetInventory().CountItems("$item_bronze") + m_p.GetInventory().CountItems("$item_finewood"));
            }
            finally
            {
                // Removes the added pieces and recipe even when an assert fails.
                hammer.m_pieces.RemoveAll(g => g == boat || g == carpenter);
                db.m_recipes.Remove(nails);
                Host.ClearInventory();
            }
        }

        [Fact]
        public void ShipwrightWithNoBenchPieceSaysSoOnce()
        {
            var benchPiece = Host.Plugin("fentetor.vargheim.sailing").Config.Bind("Shipwright", "BenchPiece", "", "");
            try
            {
                // With a bench name that does not exist, reloading ObjectDB must log the not-found
                // line exactly once.
                benchPiece.Value = "NoSuchBench";
                ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
                Assert.Single(Host.Log, l => l.Contains("Shipwright: bench piece NoSuchBench not found (is DraravoRoundhouse installed?)"));
            }
            finally { benchPiece.Value = "VRH_vd_shipwright_bench"; }
        }

        [Fact]
        public void MenuGuardSkipsTheSailingModsPrefixUntilThereIsALocalPlayer()
        {
            // The guard's log line names the prefix it wraps.
            Assert.Contains(Host.Log, l => l.EndsWith("Sailing menu guard on (Sailing.Sailing+IncreaseHealth.Prefix)."));
            m_p.GetSkills().CheatRaiseSkill(Prof, 50f);
            // With no local player, the prefix is skipped and the ship keeps 100 health. finally
            // puts the player back before any assert.
            Player.m_localPlayer = null;
            WearNTear menu;
            try { menu = Boat("MenuShip", 10f, true).GetComponent<WearNTear>(); }
            finally { m_p.SetLocalPlayer(); }
            Assert.Equal(100f, menu.m_health);
            // In the world the prefix runs: +1% ship health per Sailing level.
            Assert.Equal(150f, Boat("WorldShip", 10f, true).GetComponent<WearNTear>().m_health);
        }
    }
}
