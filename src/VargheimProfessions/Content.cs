using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VargheimProfessions
{
    /// <summary>
    /// Items, recipes, pieces and status effects that the plug-ins add, with the gates on them.
    /// Everything is recorded first and put into the game's item database and prefab registry
    /// whenever they wake (and at once if they are already up), once per database.
    /// </summary>
    public static class Content
    {
        private sealed class ItemDef { public string CloneOf, Prefab, Name, Description; public Action<ItemDrop.ItemData.SharedData> Setup; public GameObject Go; }
        private sealed class PieceDef { public string CloneOf, Prefab, Name, Description, Tool, Requirements; public Action<GameObject> Setup; public GameObject Go; }
        private sealed class RecipeDef { public string Item, Station, Requirements; public int MinStationLevel, Amount; }
        internal sealed class ActionDef { public string Prof, Label, Last; public int Level; public Func<string> Run; }

        private static readonly List<ItemDef> s_items = new List<ItemDef>();
        private static readonly List<PieceDef> s_pieces = new List<PieceDef>();
        private static readonly List<RecipeDef> s_recipes = new List<RecipeDef>();
        private static readonly List<StatusEffect> s_effects = new List<StatusEffect>();
        private static readonly MethodInfo s_memberwise = AccessTools.Method(typeof(object), "MemberwiseClone");
        private static readonly MethodInfo s_updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private static readonly FieldInfo s_namedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        internal static readonly List<Func<ItemDrop.ItemData, string>> s_tooltips = new List<Func<ItemDrop.ItemData, string>>();
        internal static readonly List<ActionDef> s_actions = new List<ActionDef>();
        internal static readonly Dictionary<string, Plugin.Gate> s_gates = new Dictionary<string, Plugin.Gate>(StringComparer.Ordinal);
        private static HashSet<string> s_vanilla;
        private static GameObject s_holder;

        /// <summary>
        /// A new item cloned from the game's prefab cloneOf, with its own SharedData so the base
        /// item keeps its own; named prefab, with setup run on the copy.
        /// </summary>
        public static void AddItem(string cloneOf, string prefab, string name, string description, Action<ItemDrop.ItemData.SharedData> setup)
        {
            if (string.IsNullOrEmpty(prefab) || s_items.Exists(d => d.Prefab == prefab)) return;
            s_items.Add(new ItemDef { CloneOf = cloneOf, Prefab = prefab, Name = name, Description = description, Setup = setup });
            Sync();
        }

        /// <summary>
        /// A recipe for item at station (a piece name, maybe one from AddPiece); crafting it needs
        /// prof at level. Requirements: "Item:n,Item:n".
        /// </summary>
        public static void AddRecipe(string item, string station, int minStationLevel, int amount, string requirements, string prof, int level)
        {
            SetGate(item, prof, level);
            s_recipes.Add(new RecipeDef { Item = item, Station = station, MinStationLevel = minStationLevel, Amount = amount, Requirements = requirements });
            Sync();
        }

        /// <summary>
        /// A build piece cloned from a piece, put in the tool's piece table; placing it needs prof
        /// at level.
        /// </summary>
        public static void AddPiece(string cloneOf, string prefab, string name, string description, string tool, string requirements, string prof, int level, Action<GameObject> setup = null)
        {
            SetGate(prefab, prof, level);
            if (string.IsNullOrEmpty(prefab) || s_pieces.Exists(d => d.Prefab == prefab)) return;
            s_pieces.Add(new PieceDef { CloneOf = cloneOf, Prefab = prefab, Name = name, Description = description, Tool = tool, Requirements = requirements, Setup = setup });
            Sync();
        }

        /// <summary>
        /// Crafting (an item) or building (a piece) this prefab needs prof at level. The latest
        /// call wins.
        /// </summary>
        public static void SetGate(string prefab, string prof, int level)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            if (!s_gates.TryGetValue(prefab, out Plugin.Gate g)) s_gates[prefab] = g = new Plugin.Gate();
            g.Prof = prof;
            g.Level = level;
        }

        /// <summary>
        /// A button under the profession's ladder in the Professions window; it runs with
        /// HasPerk(prof, level) and the text it returns is shown there.
        /// </summary>
        public static void AddAction(string prof, int level, string label, Func<string> action)
        {
            s_actions.Add(new ActionDef { Prof = prof, Level = level, Label = label, Run = action });
        }

        public static void AddTooltip(Func<ItemDrop.ItemData, string> provider)
        {
            if (provider != null) s_tooltips.Add(provider);
        }

        public static void AddStatusEffect(StatusEffect se)
        {
            if (se == null || s_effects.Contains(se)) return;
            s_effects.Add(se);
            Sync();
        }

        /// <summary>
        /// The world's in-game day, from the game's time and day length.
        /// </summary>
        public static int Day()
        {
            try
            {
                if (ZNet.instance == null) return 0;
                double len = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 0;
                return (int)Math.Floor(ZNet.instance.GetTimeSeconds() / (len > 0 ? len : 1800.0));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Once-a-day uses, kept per character in the player's custom data: the day last used.
        /// </summary>
        public static bool UsedToday(string key)
        {
            Player p = Player.m_localPlayer;
            return p != null && p.m_customData != null && p.m_customData.TryGetValue("vp_day_" + key, out string v)
                && v == Day().ToString(CultureInfo.InvariantCulture);
        }

        public static void MarkUsedToday(string key)
        {
            Player p = Player.m_localPlayer;
            if (p != null && p.m_customData != null) p.m_customData["vp_day_" + key] = Day().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True only for prefabs the game itself registered, before any plug-in added to the
        /// registry.
        /// </summary>
        public static bool IsVanillaPrefab(string name)
        {
            if (s_vanilla == null && ZNetScene.instance != null) Snapshot(ZNetScene.instance);
            return name != null && s_vanilla != null && s_vanilla.Contains(name);
        }

        internal static void Snapshot(ZNetScene zns)
        {
            if (zns == null || zns.m_prefabs == null) return;
            s_vanilla = new HashSet<string>(zns.m_prefabs.Where(g => g != null).Select(g => g.name)
                .Where(n => !s_items.Exists(d => d.Prefab == n) && !s_pieces.Exists(d => d.Prefab == n)), StringComparer.Ordinal);
            // a registry not filled yet: taken again at the next chance
            if (s_vanilla.Count == 0) s_vanilla = null;
        }

        /// <summary>
        /// Puts everything recorded into the live item database and prefab registry: each item,
        /// piece, recipe and status effect once, without duplicates.
        /// </summary>
        internal static void Sync() => Sync(ObjectDB.instance, ZNetScene.instance);

        internal static void Sync(ObjectDB db, ZNetScene zns)
        {
            if (zns != null && s_vanilla == null) Snapshot(zns);
            if (db != null && db.m_items != null && db.m_items.Count > 0)
            {
                foreach (StatusEffect se in s_effects)
                    if (!db.m_StatusEffects.Exists(x => x != null && x.name == se.name)) db.m_StatusEffects.Add(se);
                bool added = false;
                foreach (ItemDef d in s_items)
                {
                    if (d.Go == null) d.Go = MakeItem(db, d);
                    if (d.Go != null && Item(db, d.Prefab) == null) { db.m_items.Add(d.Go); added = true; }
                }
                if (added) s_updateRegisters?.Invoke(db, null);
                foreach (PieceDef d in s_pieces)
                {
                    if (d.Go == null) d.Go = MakePiece(db, zns, d);
                    if (d.Go == null) continue;
                    PieceTable table = Item(db, d.Tool)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                    if (table == null) Api.WarnOnce("AddPiece " + d.Prefab + ": no tool " + d.Tool + " with a piece table.");
                    else if (!table.m_pieces.Contains(d.Go))
                    {
                        // a new database: the requirements point at its own items
                        d.Go.GetComponent<Piece>().m_resources = Reqs(db, d.Requirements, d.Prefab);
                        table.m_pieces.Add(d.Go);
                    }
                }
                foreach (RecipeDef d in s_recipes) MakeRecipe(db, zns, d);
            }
            if (zns != null)
                foreach (GameObject go in s_items.Select(d => d.Go).Concat(s_pieces.Select(d => d.Go)))
                    if (go != null && !zns.m_prefabs.Exists(g => g != null && g.name == go.name))
                    {
                        zns.m_prefabs.Add(go);
                        var named = s_namedPrefabs?.GetValue(zns) as Dictionary<int, GameObject>;
                        if (named != null) named[go.name.GetStableHashCode()] = go;
                    }
        }

        private static GameObject Holder()
        {
            if (s_holder != null) return s_holder;
            // Clones live under an inactive holder that survives scene loads, so they never run.
            s_holder = new GameObject("VargheimProfessions_Prefabs");
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
            return s_holder;
        }

        private static GameObject Item(ObjectDB db, string name)
        {
            foreach (GameObject g in db.m_items)
                if (g != null && g.name == name) return g;
            return null;
        }

        private static GameObject Piece(ObjectDB db, ZNetScene zns, string name)
        {
            GameObject g = s_pieces.FirstOrDefault(d => d.Go != null && d.Prefab == name)?.Go;
            if (g == null && zns != null) g = zns.GetPrefab(name);
            if (g != null) return g;
            foreach (GameObject it in db.m_items)
            {
                PieceTable t = it != null ? it.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                if (t != null) foreach (GameObject p in t.m_pieces) if (p != null && p.name == name) return p;
            }
            return null;
        }

        private static GameObject MakeItem(ObjectDB db, ItemDef d)
        {
            GameObject b = Item(db, d.CloneOf);
            if (b == null || b.GetComponent<ItemDrop>() == null) { Api.WarnOnce("AddItem " + d.Prefab + ": no item " + d.CloneOf + " to clone, skipped."); return null; }
            GameObject go = UnityEngine.Object.Instantiate(b, Holder().transform, false);
            go.name = d.Prefab;
            ItemDrop id = go.GetComponent<ItemDrop>();
            // its own ItemData and SharedData: the setup below must not reach the base item
            id.m_itemData = id.m_itemData.Clone();
            var s = (ItemDrop.ItemData.SharedData)s_memberwise.Invoke(id.m_itemData.m_shared, null);
            id.m_itemData.m_shared = s;
            id.m_itemData.m_dropPrefab = go;
            s.m_name = d.Name;
            s.m_description = d.Description;
            try { d.Setup?.Invoke(s); } catch (Exception e) { Api.Oops("VargheimProfessions/AddItem " + d.Prefab, e); }
            return go;
        }

        private static GameObject MakePiece(ObjectDB db, ZNetScene zns, PieceDef d)
        {
            GameObject b = Piece(db, zns, d.CloneOf);
            if (b == null || b.GetComponent<Piece>() == null)
            {
                if (zns != null) Api.WarnOnce("AddPiece " + d.Prefab + ": no piece " + d.CloneOf + " to clone, skipped.");
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(b, Holder().transform, false);
            go.name = d.Prefab;
            Piece pc = go.GetComponent<Piece>();
            pc.m_name = d.Name;
            pc.m_description = d.Description;
            try { d.Setup?.Invoke(go); } catch (Exception e) { Api.Oops("VargheimProfessions/AddPiece " + d.Prefab, e); }
            return go;
        }

        private static void MakeRecipe(ObjectDB db, ZNetScene zns, RecipeDef d)
        {
            string rname = "Recipe_" + d.Item;
            if (db.m_recipes.Exists(r => r != null && r.name == rname)) return;
            GameObject item = Item(db, d.Item);
            CraftingStation st = string.IsNullOrEmpty(d.Station) ? null : Piece(db, zns, d.Station)?.GetComponent<CraftingStation>();
            if (item == null || (st == null && !string.IsNullOrEmpty(d.Station)))
            {
                // The station may be a piece that comes with the prefab registry: only complain
                // once that is up.
                if (zns != null) Api.WarnOnce("AddRecipe " + d.Item + ": no " + (item == null ? "item " + d.Item : "station " + d.Station) + ", skipped.");
                return;
            }
            var rec = ScriptableObject.CreateInstance<Recipe>();
            rec.name = rname;
            rec.m_item = item.GetComponent<ItemDrop>();
            rec.m_amount = Math.Max(1, d.Amount);
            rec.m_enabled = true;
            rec.m_craftingStation = st;
            rec.m_minStationLevel = Math.Max(1, d.MinStationLevel);
            rec.m_resources = Reqs(db, d.Requirements, d.Item);
            db.m_recipes.Add(rec);
        }

        /// <summary>
        /// "Item:n,Item:n"; a name that resolves to no item, or a bad amount, is skipped with a
        /// warning.
        /// </summary>
        private static Piece.Requirement[] Reqs(ObjectDB db, string text, string forWhat)
        {
            var list = new List<Piece.Requirement>();
            var bad = new List<string>();
            foreach (string part in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                GameObject it = kv.Length == 2 ? Item(db, kv[0].Trim()) : null;
                if (it == null || !int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n <= 0) bad.Add(part.Trim());
                else list.Add(new Piece.Requirement { m_resItem = it.GetComponent<ItemDrop>(), m_amount = n, m_amountPerLevel = n, m_recover = true });
            }
            if (bad.Count > 0) Api.WarnOnce(forWhat + ": unknown requirement " + string.Join(", ", bad) + " skipped.");
            return list.ToArray();
        }
    }
}
