// VargheimLumberjacking (issue 6): each job through the loaded plug-in, played near x = 700.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The class shares the "Pack" collection with the other tests and is never run in parallel
    /// with them.
    /// </summary>
    [Collection("Pack")]
    public class LumberjackingTests : IDisposable
    {
        private const string Prof = "Lumberjacking";
        /// <summary>
        /// This is a 90° turn about y, so the player's forward points along +x, the east of the
        /// felling test.
        /// </summary>
        private static readonly Quaternion East = new Quaternion(0f, 0.7071068f, 0f, 0.7071068f);
        /// <summary>
        /// This is a 90° turn about x, so forward points straight down and has no horizontal part.
        /// </summary>
        private static readonly Quaternion Down = new Quaternion(0.7071068f, 0f, 0f, 0.7071068f);
        private readonly Player m_p = Player.m_localPlayer;

        // Puts the player back at the origin, out of the profession, and clears what the test left.
        public void Dispose()
        {
            Host.Profession(Prof, 0);
            m_p.transform.position = Vector3.zero;
            m_p.transform.rotation = Quaternion.identity;
            m_p.SetCrouch(false);
            // vp_day_felling holds the felling crew's once-per-day state. Removing it lets the
            // next test use the perk again.
            m_p.m_customData.Remove("vp_day_felling");
            Host.ClearInventory();
            // Every object between x = 690 and 790 is destroyed. The tests work from 700 to 775,
            // so the strip covers all of them.
            foreach (Component c in UnityEngine.Object.FindObjectsOfType<Component>())
                if (c != null && c.transform.position.x > 690f && c.transform.position.x < 790f) UnityEngine.Object.Destroy(c.gameObject);
            UnityEngine.Random.InitState(Environment.TickCount);
        }

        private Player At(float x, float z, Quaternion facing)
        {
            m_p.transform.position = new Vector3(x, 0f, z);
            m_p.transform.rotation = facing;
            return m_p;
        }

        private static T Spawn<T>(string prefab, float x, float z, float health = -1f) where T : Component
        {
            T c = World.Spawn(prefab, new Vector3(x, 0f, z)).GetComponent<T>();
            // The health is written into the private m_health by reflection. The default of -1
            // keeps the prefab's own health.
            if (health > 0f) AccessTools.Field(typeof(T), "m_health").SetValue(c, health);
            return c;
        }

        /// <summary>
        /// The hit carries only chop damage and a direction. The player is set as attacker, so the
        /// plug-in can look up that player's level.
        /// </summary>
        private HitData Hit(float chop, Vector3 dir)
        {
            HitData h = new HitData { m_dir = dir };
            h.m_damage.m_chop = chop;
            h.SetAttacker(m_p);
            return h;
        }

        private void Hold(string item)
        {
            m_p.EquipItem(Host.Give(item));
            // Stamina is topped up after equipping, so the swing that follows is not refused for
            // lack of stamina.
            m_p.AddStamina(1000f);
        }

        private static int Dropped(string item, Vector3 at, float range)
        {
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                .Where(d => Utils.GetPrefabName(d.gameObject) == item && Vector3.Distance(d.transform.position, at) < range).Sum(d => d.m_itemData.m_stack);
        }

        [Fact]
        public void TimberFellsTreesTheWayTheCutterFaces()
        {
            Host.Profession(Prof, 25);
            At(700f, -2f, East);
            // At health 10, the 50-chop hit fells the tree. It falls toward +x, the way the player
            // faces, not along the hit's forward direction.
            TreeBase tree = Spawn<TreeBase>("Birch1", 700f, 0f, 10f);
            tree.Damage(Hit(50f, Vector3.forward));
            Assert.True(tree.m_fallDir == new Vector3(1f, 0f, 0f));

            // Facing straight down gives no direction: the hit's own is kept.
            At(705f, -2f, Down);
            tree = Spawn<TreeBase>("Birch1", 705f, 0f, 10f);
            tree.Damage(Hit(50f, Vector3.forward));
            Assert.True(tree.m_fallDir == Vector3.forward);
        }

        [Fact]
        public void CleanCutsAddFineWoodToTreeAndLogDropsOnly()
        {
            Host.Profession(Prof, 35);
            At(710f, -2f, Quaternion.identity);
            TreeBase tree = Spawn<TreeBase>("Birch1", 710f, 0f, 10f);
            // With the roll pinned at 0, clean cuts fire on every roll.
            UnityEngine.Random.value = 0f;
            tree.Damage(Hit(50f, Vector3.forward));
            // Two rolls of two fine wood, each doubled.
            Assert.Equal(8, Dropped("FineWood", new Vector3(710f, 0.5f, 0f), 0.1f));

            // The felled tree leaves a log at (710, 1, 2). It is found there within 0.1 m.
            TreeLog log = UnityEngine.Object.FindObjectsOfType<TreeLog>().Single(l => Vector3.Distance(l.transform.position, new Vector3(710f, 1f, 2f)) < 0.1f);
            // The 100-chop hit breaks the log, and its drops get 4 more fine wood, 0.5 m above it.
            log.Damage(Hit(100f, Vector3.forward));
            Assert.Equal(4, Dropped("FineWood", log.transform.position + Vector3.up * 0.5f, 0.1f));

            // A table rolled outside a cut is left alone.
            Assert.Equal(4, ZNetScene.instance.GetPrefab("Birch1").GetComponent<TreeBase>().m_dropWhenDestroyed.GetDropList().Count);
        }

        [Fact]
        public void ShipGradeTimberIsCraftedAt45AndRequiredOnShipsGatedAt45()
        {
            Player p = Host.Profession(Prof, 44);
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_VP_SeasonedTimber");
            // The recipe is made at a workbench of level 2 or higher.
            Assert.Equal(("$piece_workbench", 2), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
            Host.Give("FineWood", 8);
            Host.Give("Resin", 4);
            InventoryGui.instance.Craft(p, recipe);
            // At level 44 the craft is refused. The fine wood and resin stay in the inventory, so
            // the craft at 45 uses them.
            Assert.Equal(0, p.GetInventory().CountItems("Seasoned Timber"));
            Host.Profession(Prof, 45);
            InventoryGui.instance.Craft(p, recipe);
            Assert.Equal(1, p.GetInventory().CountItems("Seasoned Timber"));

            // Ships another mod would add to the Hammer, gated by a sailing plug-in (BigCargoShip is not installed).
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var gate = AccessTools.Method("VargheimProfessions.Content:SetGate");
            // Three bare ship pieces are made and added to the Hammer's table. CargoShip and
            // WarShip are gated at Sailing 45, and MercantShip has no gate.
            Piece[] ships = { new GameObject("CargoShip").AddComponent<Piece>(), new GameObject("WarShip").AddComponent<Piece>(), new GameObject("MercantShip").AddComponent<Piece>() };
            // A local helper that counts the resource entries whose item object is
            // VP_SeasonedTimber.
            int Timber(Piece s) => s.m_resources.Count(r => r.m_resItem.gameObject.name == "VP_SeasonedTimber");
            try
            {
                foreach (Piece s in ships) table.m_pieces.Add(s.gameObject);
                gate.Invoke(null, new object[] { "CargoShip", "Sailing", 45 });
                gate.Invoke(null, new object[] { "WarShip", "Sailing", 45 });
                // OnSpawned runs the plug-in's pass over the Hammer's pieces. After it, each of
                // the three ships needs one timber entry.
                p.OnSpawned();
                Assert.Equal(new[] { 1, 1, 1 }, ships.Select(Timber));
                // Gated below 45 now: the timber goes. Run again, nothing is added twice.
                gate.Invoke(null, new object[] { "WarShip", "Sailing", 30 });
                p.OnSpawned();
                Assert.Equal(new[] { 1, 0, 1 }, ships.Select(Timber));
                // CargoShip keeps a single resource entry, 4 timber, so the second pass did not
                // add it again.
                Assert.Equal(4, ships[0].m_resources.Single().m_amount);
                Assert.EndsWith("[VargheimLumberjacking] Seasoned Timber on ships CargoShip(45), MercantShip(-1); not needed (gate below 45) on WarShip(30).",
                    Host.Log.Last(l => l.Contains("Seasoned Timber on ships")));
            }
            finally
            {
                // The test's ships leave the Hammer's table and are destroyed, even when an assert
                // failed.
                foreach (Piece s in ships)
                {
                    table.m_pieces.Remove(s.gameObject);
                    UnityEngine.Object.Destroy(s.gameObject);
                }
            }
        }

        [Fact]
        public void KindlingDoublesCoalOfAKilnNearALumberjackWhileActive()
        {
            Player p = Host.Profession(Prof, 50);
            At(730f, -3f, Quaternion.identity);
            Smelter kiln = Spawn<Smelter>("charcoal_kiln", 730f, 0f);
            // A tiny time per product lets the coal come out within one frame.
            kiln.m_secPerProduct = 0.01f;
            // The coal is looked for 1 m in front of the kiln.
            Vector3 outlet = kiln.transform.position + kiln.transform.forward;
            Host.Give("Wood", 2);
            kiln.OnAddOre(null, p, null);
            Host.Frames(1);
            // One feed with a lumberjack nearby gives two coal.
            Assert.Equal(2, Dropped("Coal", outlet, 0.1f));

            // With the professions switched off, one coal per wood.
            var active = Host.Plugin("fentetor.vargheim.professions").Config.Bind("General", "Active", true, "");
            try
            {
                active.Value = false;
                kiln.OnAddOre(null, p, null);
                Host.Frames(1);
            }
            finally { active.Value = true; }
            // With Active off, the next feed adds one coal, three in all.
            Assert.Equal(3, Dropped("Coal", outlet, 0.1f));
        }

        [Fact]
        public void StumpPullerBreaksStumpAndLogInOneSwing()
        {
            Host.Profession(Prof, 60);
            At(740f, 0f, Quaternion.identity);
            // The stump and the log share one spot, each with 1000 health. One swing of the bronze
            // axe destroys both.
            Destructible stump = Spawn<Destructible>("Birch1_Stub", 740f, 1f, 1000f);
            TreeLog log = Spawn<TreeLog>("Birch_log", 740f, 1f, 1000f);
            Hold("AxeBronze");
            Assert.True(m_p.StartAttack(null, false));
            Host.Frames(1);
            Assert.True(stump == null && log == null);
        }

        [Fact]
        public void SteadyAxeRefundsOneAxeSwingPerHalfSecondButNoOtherTool()
        {
            Player p = Host.Profession(Prof, 75);
            At(750f, 0f, Quaternion.identity);
            Spawn<TreeBase>("Birch1", 750f, 1f, 1000f);
            Hold("AxeBronze");
            // A frame of 0.5 s makes the refund ready. The stamina is then topped up and read as
            // full.
            Host.Frames(1, 0.5f);
            p.AddStamina(100f);
            float full = p.GetStamina();
            p.StartAttack(null, false);
            // The first swing costs nothing.
            Assert.Equal(full, p.GetStamina());
            // Within 0.4 s of the refund the next swing pays.
            p.StartAttack(null, false);
            // A swing straight after pays its 10.
            Assert.Equal(full - 10f, p.GetStamina());

            // A sword hitting the tree pays its stamina.
            Host.Frames(1, 0.5f);
            p.AddStamina(100f);
            Hold("SwordBronze");
            p.StartAttack(null, false);
            // Topped up again after 0.5 s, a bronze sword swinging at the same tree pays 10.
            Assert.Equal(full - 10f, p.GetStamina());
        }

        [Fact]
        public void FellingCrewFellsTheTreesAroundOncePerDay()
        {
            Player p = Host.Profession(Prof, 100);
            At(760f, 0f, Quaternion.identity);
            // The player crouches before the swing. Dispose stands the player back up.
            p.SetCrouch(true);
            TreeBase hit = Spawn<TreeBase>("Birch1", 760f, 1f, 1000f);
            // Trees 5 m and 6 m from the player are felled by the crew. The tree at 15 m stays
            // standing.
            TreeBase[] near = { Spawn<TreeBase>("Birch1", 765f, 0f), Spawn<TreeBase>("Birch1", 760f, -6f) };
            TreeBase far = Spawn<TreeBase>("Birch1", 775f, 0f);
            Hold("AxeBronze");
            p.StartAttack(null, false);
            Host.Frames(1);
            Assert.True(near.All(t => t == null));
            // The tree struck, with 1000 health, takes only the swing's damage and stays standing.
            Assert.True(hit != null && far != null && hit.m_health < 1000f);
            Assert.Equal("Felling crew! 2 trees come down. (Once per day.)", MessageHud.instance.m_center.Last());

            // The same day only the tree hit takes the blow.
            int said = MessageHud.instance.m_center.Count;
            TreeBase other = Spawn<TreeBase>("Birch1", 763f, 0f);
            float before = hit.m_health;
            p.StartAttack(null, false);
            Assert.True(other != null && hit.m_health < before);
            // The same day, the tree at 3 m stays, the struck tree takes the blow again, and no
            // new message appears.
            Assert.Equal(said, MessageHud.instance.m_center.Count);
        }
    }
}
