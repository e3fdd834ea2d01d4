/*
 * Turns a configured build piece into a crafting station and gives a new hammer item its own piece
 * table of harbour parts. It also moves chosen recipes to that station, and sends configured boat
 * items to a smithing station. Bind reads the settings, registers the hammer, and uses OwnTable to
 * point the hammer's shared data at one private PieceTable copy. OnObjectDB does the main work and
 * is rerun after ObjectDB.Awake, ZNetScene.Awake, ObjectDB.CopyOtherDB and every settings change.
 * Each run finds the bench in the vanilla Hammer's table, gets or makes its station, rebuilds the
 * hammer's part list, adds the hammer recipe if it is absent, and reassigns recipes. State kept
 * between runs: the private table (which still lists parts removed from the vanilla Hammer), the
 * last bench found, and two log-once flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace AltaRio
{
    // The Shipwright bench: a build piece of the Roundhouse dock kit that
    // becomes a crafting station. The Shipwright hammer, crafted there, has
    // its own piece table with only the harbour and shipwright parts (docks,
    // piles, rails, awnings, the shipyard...); with ExclusiveParts they leave
    // the vanilla Hammer. Boat item recipes move to the bench.
    internal static class Shipwright
    {
        internal const string HammerPrefab = "VP_ShipwrightHammer";
        /// <summary>
        /// Becomes m_name only when MakeStation has to add a station; if the bench already has a
        /// CraftingStation, its own name stays.
        /// </summary>
        internal const string StationName = "Shipwright bench";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Exclusive;
        internal static ConfigEntry<string> BenchPrefab;
        internal static ConfigEntry<string> HammerRecipe;
        internal static ConfigEntry<string> Parts;
        internal static ConfigEntry<string> BenchRecipes;
        internal static ConfigEntry<string> BenchStations;
        internal static ConfigEntry<string> HiddenStations;
        internal static ConfigEntry<string> SmithItems;
        internal static ConfigEntry<string> SmithStation;
        internal static ConfigEntry<int> BenchLevel;
        internal static ConfigEntry<int> HammerLevel;

        /// <summary>
        /// The clone made by OwnTable. It sits under an inactive, DontDestroyOnLoad holder, so it
        /// outlives scene loads and never runs as an active object.
        /// </summary>
        private static GameObject s_tableGo;
        private static PieceTable s_table;
        /// <summary>
        /// The bench from an earlier run. It is used only if the bench is no longer in the vanilla
        /// table and its name still equals BenchPiece.
        /// </summary>
        private static GameObject s_bench;
        /// <summary>
        /// Set once and never reset, so the missing-bench message appears at most once per process.
        /// </summary>
        private static bool s_loggedMissing;
        /// <summary>
        /// Cleared on every settings change, so the summary line is logged again after a change.
        /// </summary>
        private static bool s_loggedOk;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Shipwright", "Enabled", true,
                "The Shipwright bench is a crafting station and Sailors craft the Shipwright hammer there.");
            BenchPrefab = cfg.Bind("Shipwright", "BenchPiece", "VRH_vd_shipwright_bench",
                "Build piece that becomes the Shipwright bench (the Roundhouse dock kit's bench).");
            BenchLevel = cfg.Bind("Shipwright", "BenchLevel", 25,
                "Sailing level to build the Shipwright bench.");
            HammerLevel = cfg.Bind("Shipwright", "HammerLevel", 25,
                "Sailing level to craft the Shipwright hammer.");
            HammerRecipe = cfg.Bind("Shipwright", "HammerRecipe", "Wood:3,Bronze:1",
                "Materials for the Shipwright hammer (crafted at the Shipwright bench).");
            Parts = cfg.Bind("Shipwright", "HammerParts",
                "VRH_vd_*,VRH_village_boat_shed,ShipyardStation,ShipConstruction",
                "Build pieces the Shipwright hammer shows (prefab names, * = any characters). " +
                "Ships are always left out.");
            Exclusive = cfg.Bind("Shipwright", "ExclusiveParts", true,
                "true = the Shipwright hammer's parts leave the vanilla Hammer, so only Sailors with the Shipwright hammer can place them.");
            BenchRecipes = cfg.Bind("Shipwright", "BenchRecipes",
                "BBA_LargeHull,BBA_SmallHull,BBA_SturdyHull,BBA_Mast",
                "Items (prefab names, ',') whose existing recipes move to the Shipwright bench. Never ships.");
            BenchStations = cfg.Bind("Shipwright", "BenchStations", "piece_scribetable,CarpentersTable",
                "Stations (prefab names, ',') whose every recipe moves to the Shipwright bench: the boat items (ship plans, sail ink, sail canvas, rope, caulked wood). WeaponsmithItems are left out.");
            SmithItems = cfg.Bind("Shipwright", "WeaponsmithItems", "Bolt*_OdinShip",
                "Boat items that are the Weaponsmith's, not the Sailor's (prefab names, * = any characters): made at WeaponsmithStation instead of the bench. Default: the ship ballista bolts.");
            SmithStation = cfg.Bind("Shipwright", "WeaponsmithStation", "FletcherTable_TW,forge",
                "Where WeaponsmithItems are made: the first of these stations that exists (Therzie's Fletcher table, where all other bolts and arrows are made; else the forge).");
            HiddenStations = cfg.Bind("Shipwright", "HiddenStations",
                "piece_scribetable,CarpentersTable",
                "Stations taken out of every build menu once their recipes moved to the bench. Ones already built stay in the world.");

            // Fires for any entry in this config file and reruns the whole pass. When Enabled is
            // false, OnObjectDB returns at once, so turning it off leaves earlier changes in
            // place.
            cfg.SettingChanged += (o, e) =>
            {
                try
                {
                    s_loggedOk = false;
                    if (ObjectDB.instance != null) OnObjectDB(ObjectDB.instance);
                }
                catch (Exception ex) { Api.Oops("AltaRio/Shipwright.cs", ex); }
            };
            // With Enabled false at startup, no hammer item is added and no level gates are set;
            // those steps happen only here.
            if (!Enabled.Value) return;
            Content.AddItem("Hammer", HammerPrefab, "Shipwright hammer",
                "A caulking mallet and a line of pegs. Shows only the harbour and shipwright parts: docks, " +
                "piles, rails, awnings, the shipyard. Ships are built with the ordinary hammer.",
                s => OwnTable(s));
            // The gates use the level values read at bind time; the settings handler does not call
            // SetGate again.
            Content.SetGate(HammerPrefab, "Sailing", HammerLevel.Value);
            Content.SetGate(BenchPrefab.Value, "Sailing", BenchLevel.Value);
        }

        /// <summary>
        /// The first call clones the piece table the given data points to and empties its list;
        /// later calls reuse that clone, so every caller shares one table. OnObjectDB fills the
        /// list.
        /// </summary>
        private static void OwnTable(ItemDrop.ItemData.SharedData s)
        {
            if (s == null || s.m_buildPieces == null) return;
            if (s_tableGo == null)
            {
                var hold = new GameObject("AltaRio_Shipwright");
                hold.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(hold);
                s_tableGo = UnityEngine.Object.Instantiate(s.m_buildPieces.gameObject, hold.transform, false);
                s_tableGo.name = "_ShipwrightPieceTable";
                s_table = s_tableGo.GetComponent<PieceTable>();
                s_table.m_pieces = new List<GameObject>();
            }
            s.m_buildPieces = s_table;
        }

        /// <summary>
        /// Case-sensitive. A * stands for any characters, so "VRH_vd_*" matches "VRH_vd_dock" and
        /// "Bolt*_OdinShip" matches "BoltIron_OdinShip". Blank entries, as from ",,", are skipped.
        /// </summary>
        private static bool Matches(string name, string[] pats)
        {
            foreach (string raw in pats)
            {
                string p = raw.Trim();
                if (p.Length == 0) continue;
                // Escaping turns * into \*, which is then swapped for .*; ^ and $ make the pattern
                // match the whole name.
                if (Regex.IsMatch(name, "^" + Regex.Escape(p).Replace(@"\*", ".*") + "$"))
                    return true;
            }
            return false;
        }

        private static GameObject Item(ObjectDB db, string name)
        {
            // Linear scan that returns the first object with this exact name, or null.
            foreach (var it in db.m_items)
                if (it != null && it.name == name) return it;
            return null;
        }

        private static PieceTable HammerTable(ObjectDB db)
        {
            var hammer = Item(db, "Hammer");
            var drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            // Null when there is no "Hammer" item or it has no ItemDrop.
            return drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
        }

        private static GameObject Piece(PieceTable t, string name)
        {
            if (t == null) return null;
            foreach (var p in t.m_pieces)
                if (p != null && p.name == name) return p;
            return null;
        }

        internal static void OnObjectDB(ObjectDB db)
        {
            // An ObjectDB without the Wood item is treated as not yet loaded, and the pass is
            // skipped.
            if (!Enabled.Value || db == null || db.m_items == null || Item(db, "Wood") == null) return;
            var vanilla = HammerTable(db);
            // The vanilla Hammer's list wins. The remembered bench is the fallback only while its
            // name still equals BenchPiece, so renaming the setting drops it.
            var bench = Piece(vanilla, BenchPrefab.Value)
                ?? (s_bench != null && s_bench.name == BenchPrefab.Value ? s_bench : null);
            if (bench == null)
            {
                // Waits for ZNetScene, so early ObjectDB passes before the scene exists do not log
                // the miss or use up the one-time message.
                if (!s_loggedMissing && ZNetScene.instance != null)
                {
                    Plugin.Log("Shipwright: bench piece " + BenchPrefab.Value + " not found (is DraravoRoundhouse installed?) - no Shipwright bench or hammer recipe.");
                    s_loggedMissing = true;
                }
                return;
            }
            s_bench = bench;
            // The workbench is only a template, used when the bench piece has no CraftingStation
            // of its own.
            var station = MakeStation(bench, Piece(vanilla, "piece_workbench"));
            if (station == null) return;

            var pats = (Parts.Value ?? "").Split(',');
            var hiddenPats = (HiddenStations.Value ?? "").Split(',');
            int shown = 0, hidden = 0;
            // Take the hidden stations out of the vanilla hammer; already-built
            // ones remain in the world.
            foreach (var p in new List<GameObject>(vanilla.m_pieces))
                if (p != null && Matches(p.name, hiddenPats)) { vanilla.m_pieces.Remove(p); hidden++; }

            // s_table is null when OwnTable never ran. Then the part list is skipped, but recipes
            // are still moved below.
            if (s_table != null)
            {
                // The new hammer's parts are gathered from the vanilla hammer
                // and its own earlier list: they leave the vanilla hammer while
                // they show under the new one (Exclusive, default), and are
                // restored if the setting goes off.
                var candidates = new List<GameObject>(vanilla.m_pieces);
                foreach (var p in s_table.m_pieces)
                    if (p != null && !candidates.Contains(p)) candidates.Add(p);
                s_table.m_pieces.Clear();
                foreach (var p in candidates)
                {
                    // Ships are never shown, and a piece matching HiddenStations is dropped even
                    // if it also matches HammerParts.
                    if (p == null || p.GetComponent<Ship>() != null) continue;
                    if (!Matches(p.name, pats) || Matches(p.name, hiddenPats)) continue;
                    s_table.m_pieces.Add(p);
                    shown++;
                    // The bench stays in the vanilla Hammer even when exclusive. It can still be
                    // built with the ordinary hammer and found by Piece on the next pass.
                    if (Exclusive.Value && p != bench) vanilla.m_pieces.Remove(p);
                    else if (!Exclusive.Value && !vanilla.m_pieces.Contains(p)) vanilla.m_pieces.Add(p);
                }
            }

            int moved = 0;
            var hammerItem = Item(db, HammerPrefab);
            // Looked up by name, so repeated passes add the recipe once. A later HammerRecipe
            // change does not alter a recipe that already exists.
            if (hammerItem != null && db.m_recipes.Find(r => r != null && r.name == "Recipe_VP_ShipwrightHammer") == null)
            {
                var rec = ScriptableObject.CreateInstance<Recipe>();
                rec.name = "Recipe_VP_ShipwrightHammer";
                rec.m_item = hammerItem.GetComponent<ItemDrop>();
                rec.m_amount = 1;
                rec.m_enabled = true;
                // Level 1 is enough, since the bench may have its own level scheme rather than the
                // workbench's.
                rec.m_minStationLevel = 1;
                rec.m_craftingStation = station;
                rec.m_resources = Reqs(db, HammerRecipe.Value);
                db.m_recipes.Add(rec);
            }

            // ship build materials move from their vanilla stations to the new one
            var names = new HashSet<string>((BenchRecipes.Value ?? "").Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.Ordinal);
            var smith = (SmithItems.Value ?? "").Split(',');
            CraftingStation smithStation = null;
            // Takes the first listed name that is in the vanilla Hammer's table and has a
            // CraftingStation. If none qualifies, smithStation stays null and the Weaponsmith
            // items keep their stations.
            foreach (var n in (SmithStation.Value ?? "").Split(','))
            {
                var g = Piece(vanilla, n.Trim());
                smithStation = g != null ? g.GetComponent<CraftingStation>() : null;
                if (smithStation != null) break;
            }
            int smithCount = 0;
            var benchStations = new HashSet<string>((BenchStations.Value ?? "").Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.Ordinal);
            // Order per recipe: ships are skipped, Weaponsmith items go first (so they never reach
            // the bench even if listed for it), recipes already at the bench are only counted, and
            // then listed items or stations are moved.
            foreach (var rec in db.m_recipes)
            {
                if (rec == null || rec.m_item == null) continue;
                string itemName = rec.m_item.gameObject.name;
                if (rec.m_item.GetComponent<Ship>() != null) continue;
                if (Matches(itemName, smith))
                {
                    // the Weaponsmith's boat items move to WeaponsmithStation
                    if (smithStation != null && rec.m_craftingStation != smithStation)
                    {
                        rec.m_craftingStation = smithStation;
                        rec.m_minStationLevel = 1;
                    }
                    // Counts every Weaponsmith recipe at the station, including ones moved on
                    // earlier passes, so the logged total matches what is there now.
                    if (smithStation != null) smithCount++;
                    continue;
                }
                if (rec.m_craftingStation == station)
                {
                    // Recipes moved on an earlier pass are counted here, which keeps the logged
                    // total the same across passes; the hammer's own recipe is left out.
                    if (rec.m_item != hammerItem?.GetComponent<ItemDrop>()) moved++;
                    continue;
                }
                if (names.Contains(itemName)
                    || (rec.m_craftingStation != null && benchStations.Contains(rec.m_craftingStation.gameObject.name)))
                {
                    rec.m_craftingStation = station;
                    rec.m_minStationLevel = 1;
                    moved++;
                }
            }
            if (!s_loggedOk)
            {
                Plugin.Log("Shipwright: bench " + bench.name + " is the '" + StationName + "' station (Sailing "
                    + BenchLevel.Value + "); hammer shows " + shown
                    + " parts" + (Exclusive.Value ? " (removed from the vanilla Hammer)" : "") + "; " + moved
                    + " recipe(s) moved to the bench; " + smithCount + " Weaponsmith boat item(s) at "
                    + (smithStation != null ? smithStation.gameObject.name : "(no station found, left where they were)") + "; " + hidden
                    + " station(s) taken out of the build menu.");
                s_loggedOk = true;
            }
        }

        /// <summary>
        /// "Wood:3,Bronze:1" gives two requirements: Wood 3 and Bronze 1. The per-level amount
        /// equals the base amount, and materials are recovered.
        /// </summary>
        private static Piece.Requirement[] Reqs(ObjectDB db, string text)
        {
            var list = new List<Piece.Requirement>();
            foreach (string part in (text ?? "").Split(','))
            {
                var bits = part.Split(':');
                int amt;
                // Entries without exactly one colon or with an amount that is not an integer are
                // skipped without a log; empty or null text gives an empty array.
                if (bits.Length != 2 || !int.TryParse(bits[1].Trim(), out amt)) continue;
                var it = Item(db, bits[0].Trim());
                // Unknown item names are logged and skipped, so the recipe may end up with fewer
                // materials than configured.
                if (it == null) { Plugin.Log("Shipwright: unknown material '" + part + "'."); continue; }
                list.Add(new Piece.Requirement { m_resItem = it.GetComponent<ItemDrop>(), m_amount = amt, m_amountPerLevel = amt, m_recover = true });
            }
            return list.ToArray();
        }

        // the bench kit's existing station, or a copy of the Workbench when the
        // bench piece is plain
        private static CraftingStation MakeStation(GameObject bench, GameObject workbench)
        {
            var st = bench.GetComponent<CraftingStation>();
            // An existing station, or one added on an earlier pass, is returned unchanged; the
            // overrides below apply only when the component is first added.
            if (st != null) return st;
            var wb = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
            if (wb == null) { Plugin.Log("Shipwright: workbench station not found; no Shipwright bench."); return null; }
            st = bench.AddComponent<CraftingStation>();
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // Copies the workbench's field values by reflection. Read-only and const fields are
            // skipped, as are fields holding components, GameObjects, ZNetViews, arrays of them or
            // generic collections of components, so the new station holds no references to the
            // workbench's objects.
            foreach (var fi in typeof(CraftingStation).GetFields(F))
            {
                if (fi.IsInitOnly || fi.IsLiteral) continue;
                var ft = fi.FieldType;
                var elem = ft.IsArray ? ft.GetElementType() : ft;
                if (elem == typeof(ZNetView) || typeof(Component).IsAssignableFrom(elem)
                    || elem == typeof(GameObject)) continue;
                if (ft.IsGenericType && typeof(Component).IsAssignableFrom(ft.GetGenericArguments()[0])) continue;
                // Fields that cannot be set are ignored, and the rest of the copy goes on.
                try { fi.SetValue(st, fi.GetValue(wb)); } catch { }
            }
            st.m_name = StationName;
            var piece = bench.GetComponent<Piece>();
            // The station takes the bench piece's icon when it has one; otherwise it keeps the
            // workbench icon copied above.
            if (piece != null && piece.m_icon != null) st.m_icon = piece.m_icon;
            st.m_craftRequireRoof = false;
            st.m_craftRequireFire = false;
            // No roof or fire is needed to craft, and the basic recipes are not listed.
            st.m_showBasicRecipies = false;
            return st;
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// VeryLow priority runs this after other postfixes on the same method, so recipes they
            /// add are already in the database.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.VeryLow)]
            private static void DbAwake(ObjectDB __instance)
            {
                try { Shipwright.OnObjectDB(__instance); } catch (Exception e) { Api.Oops("AltaRio/Shipwright.cs", e); }
            }

            /// <summary>
            /// Reruns the pass on the current ObjectDB when the scene loads, and logs the missing
            /// bench now that ZNetScene exists.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.VeryLow)]
            private static void SceneAwake()
            {
                try { if (ObjectDB.instance != null) Shipwright.OnObjectDB(ObjectDB.instance); }
                catch (Exception e) { Api.Oops("AltaRio/Shipwright.cs", e); }
            }

            /// <summary>
            /// Reruns the pass after another database is copied in, so newly copied recipes and
            /// pieces are handled too.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.VeryLow)]
            private static void DbCopy(ObjectDB __instance)
            {
                try { Shipwright.OnObjectDB(__instance); } catch (Exception e) { Api.Oops("AltaRio/Shipwright.cs", e); }
            }
        }
    }
}
