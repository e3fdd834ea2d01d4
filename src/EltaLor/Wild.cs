/*
 * Blocks the local player from picking wild pickables added by other mods unless their Exploration
 * perk level meets the level of the biome they stand in, and marks that level on the hover text. A
 * plant counts as wild if NeverWild does not name it and either AlsoWild names it or it is
 * non-vanilla, has no Piece and is no crop's grown form. Verdicts are cached per prefab name and
 * cleared with the crop set whenever a ZNetScene wakes. Every four seconds the local player's
 * update also adds or drops minimap pins for nearby wild plants.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace EltaLor
{
    // The Herbalist's eye pins modded wild plants within range on the minimap
    // while you carry no weapon.
    internal static class Wild
    {
        private const string Prof = "Exploration";
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_pinsRef =
            SafePatch.FieldRef<Minimap, List<Minimap.PinData>>("m_pins",
                m => UnityEngine.Debug.LogWarning("EltaLor: " + m));
        /// <summary>
        /// Reads Pickable's private picked flag, so that harvested plants are neither pinned nor
        /// kept pinned.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, bool> s_pickedRef =
            SafePatch.FieldRef<Pickable, bool>("m_picked",
                m => UnityEngine.Debug.LogWarning("EltaLor: " + m));
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Extra;
        internal static ConfigEntry<string> Never;
        internal static ConfigEntry<int> EyeLevel;
        internal static ConfigEntry<float> EyeRange;
        /// <summary>
        /// Caches the IsWild verdict per prefab name, compared case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, bool> s_wild = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the names of every grown crop form. Null means not built yet or reset, and Grown
        /// rebuilds it.
        /// </summary>
        private static HashSet<string> s_grown;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Wild", "ExplorerOnlyPickables", true,
                "Wild pickables from other mods can only be picked by an Explorer at the biome's " +
                "tier level (Meadows / Black Forest 25 ... Ashlands 75). Vanilla pickables and planted crops are untouched.");
            Extra = cfg.Bind("Wild", "AlsoWild", "",
                "Extra pickable prefabs (or *patterns) to treat as wild, separated by ','.");
            Never = cfg.Bind("Wild", "NeverWild", "",
                "Pickable prefabs (or *patterns) that are never gated, separated by ','.");
            EyeLevel = cfg.Bind("Perks", "HerbalistsEyeLevel", 45, "Herbalist's eye level.");
            EyeRange = cfg.Bind("Perks", "HerbalistsEyeRange", 60f,
                "Herbalist's eye: modded wild plants within this range are pinned while you carry no weapon.");
        }

        /// <summary>
        /// Matches a comma-separated list case-sensitively. "Herb*" is a prefix match on "HerbRed",
        /// "*Bush" is a suffix match on "BerryBush", and other entries must equal the name exactly.
        /// A lone "*" matches every name, and a null list matches nothing.
        /// </summary>
        private static bool Match(string list, string name)
        {
            foreach (var f in (list ?? "").Split(','))
            {
                var t = f.Trim();
                if (t.Length == 0) continue;
                if (t.EndsWith("*", StringComparison.Ordinal) ? name.StartsWith(t.Substring(0, t.Length - 1), StringComparison.Ordinal) :
                    t.StartsWith("*", StringComparison.Ordinal) ? name.EndsWith(t.Substring(1), StringComparison.Ordinal) : name == t)
                    return true;
            }
            return false;
        }

        private static HashSet<string> Grown()
        {
            if (s_grown != null) return s_grown;
            var h = new HashSet<string>(StringComparer.Ordinal);
            // Without a ZNetScene the empty set is returned but not cached, so the next call tries
            // again.
            if (ZNetScene.instance != null)
            {
                foreach (var go in ZNetScene.instance.m_prefabs)
                {
                    var pl = go != null ? go.GetComponent<Plant>() : null;
                    if (pl == null || pl.m_grownPrefabs == null) continue;
                    foreach (var g in pl.m_grownPrefabs) if (g != null) h.Add(g.name);
                }
                s_grown = h;
            }
            return h;
        }

        internal static bool IsWild(Pickable p)
        {
            if (p == null || !Enabled.Value) return false;
            string name = Utils.GetPrefabName(p.gameObject);
            if (s_wild.TryGetValue(name, out var known)) return known;
            var grown = Grown();
            // NeverWild is checked first, so it overrides AlsoWild. Pieces and grown crop prefabs
            // are excluded so that built or planted things stay untouched.
            bool r = !Match(Never.Value, name) && (Match(Extra.Value, name) ||
                (!Content.IsVanillaPrefab(name) && p.GetComponent<Piece>() == null && !grown.Contains(name)));
            // The verdict is cached only once the crop set exists, so a guess made against an
            // empty set is not kept. Cached names ignore later list edits until ResetCache runs.
            if (s_grown != null) s_wild[name] = r;
            return r;
        }

        internal static int NeedLevel(Vector3 pos)
        {
            var biome = Heightmap.FindBiome(pos);
            // A biome tier below 1 is raised to 1, so unknown biomes still ask for the lowest tier
            // level.
            return Api.TierLevel(Math.Max(1, Api.BiomeTier(biome)));
        }

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(Pickable), "Interact"), HarmonyPrefix]
            private static bool Interact(Pickable __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
            {
                try
                {
                    // Returning true lets the game's own Interact run. Other characters, remote
                    // players and non-wild plants always pass.
                    if (!Api.Active || character == null || character != Player.m_localPlayer || !IsWild(__instance)) return true;
                    int need = NeedLevel(__instance.transform.position);
                    if (Api.Has(Prof) && Api.PerkLevel(Prof) >= need) return true;
                    Api.Message("Only an Explorer (" + need + ") knows how to take this without ruining it.");
                    // Skipping the original with a false result makes the pick attempt fail.
                    __result = false;
                    return false;
                }
                catch { return true; }
            }

            [HarmonyPatch(typeof(Pickable), "GetHoverText"), HarmonyPostfix]
            private static void Hover(Pickable __instance, ref string __result)
            {
                try
                {
                    if (!Api.Active || !IsWild(__instance)) return;
                    int need = NeedLevel(__instance.transform.position);
                    bool ok = Api.Has(Prof) && Api.PerkLevel(Prof) >= need;
                    // The label is gold when the player qualifies and red when they do not.
                    __result += "\n<color=" + (ok ? "#c9a84c" : "#b04040") + ">Explorer " + need + "</color>";
                }
                catch (Exception e) { Api.Oops("EltaLor/Wild.cs", e); }
            }

            [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
            private static void Update(Player __instance)
            {
                try { if (__instance == Player.m_localPlayer) Tick(__instance); }
                catch (Exception e) { Api.Oops("EltaLor/Wild.cs", e); }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
            private static void Reset() => ResetCache();
        }

        internal static void ResetCache()
        {
            s_wild.Clear();
            s_grown = null;
            s_eyePins.Clear();
        }

        /// <summary>
        /// Maps each pinned plant to its minimap pin so that the pin can be removed later.
        /// </summary>
        private static readonly Dictionary<Pickable, Minimap.PinData> s_eyePins = new Dictionary<Pickable, Minimap.PinData>();
        /// <summary>
        /// Earliest Time.time for the next scan, which limits the pin work to once every four
        /// seconds.
        /// </summary>
        private static float s_nextEye;

        internal static void Tick(Player p)
        {
            if (p == null || !Api.Active || Time.time < s_nextEye) return;
            s_nextEye = Time.time + 4f;
            if (Minimap.instance == null) return;
            bool active = Api.HasPerk(Prof, EyeLevel.Value);
            var weapon = p.GetCurrentWeapon();
            // Holding a tool does not turn the eye off; any other equipped item type does.
            if (weapon != null && weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool) active = false;
            // Drop expired/claimed/unwanted pins.
            List<Pickable> remove = null;
            foreach (var kv in s_eyePins)
            {
                var pk = kv.Key;
                bool keep = active && pk != null && !s_pickedRef(pk) &&
                            Vector3.Distance(pk.transform.position, p.transform.position) <= EyeRange.Value * 1.5f;
                if (!keep) (remove ?? (remove = new List<Pickable>())).Add(pk);
            }
            if (remove != null)
                foreach (var pk in remove)
                {
                    if (s_eyePins.TryGetValue(pk, out var pin) && pin != null) Minimap.instance.RemovePin(pin);
                    s_eyePins.Remove(pk);
                }
            // When inactive, the loop above has already dropped every pin, so no new ones are
            // added.
            if (!active) return;
            // Scans every Pickable in the scene and skips plants already pinned or picked.
            foreach (var pk in UnityEngine.Object.FindObjectsOfType<Pickable>())
            {
                if (pk == null || s_eyePins.ContainsKey(pk) || s_pickedRef(pk)) continue;
                if (!IsWild(pk)) continue;
                if (Vector3.Distance(pk.transform.position, p.transform.position) > EyeRange.Value) continue;
                var pin = Minimap.instance.AddPin(pk.transform.position, Minimap.PinType.Icon3, pk.GetHoverName(), false, false, 0L, default(Splatform.PlatformUserID));
                // Only pins that were actually created are tracked.
                if (pin != null) s_eyePins[pk] = pin;
            }
        }
    }
}
