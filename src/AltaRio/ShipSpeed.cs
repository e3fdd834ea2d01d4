/*
 * Bind reads the settings and clears both caches on any setting change or reload. For works out
 * one Target per prefab name, building a length-sorted table of vanilla ratios from ZNetScene
 * prefabs on first use. Apply writes that Target in a Ship.Awake postfix, and the ZNetScene.Awake
 * postfix resets the caches and logs the table. Nothing is cached until ZNetScene.instance exists,
 * so early calls recompute each time.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace AltaRio
{
    // Ship speed. The sail and paddle push of a modded ship are matched to a vanilla
    // ship of the same length: the vanilla ships give m_sailForceFactor / m_dampingForward
    // and m_backwardForce / m_dampingForward, interpolated by length, and the target is
    // that ratio times the modded ship's own damping.
    internal static class ShipSpeed
    {
        internal static ConfigEntry<bool> Normalize;
        internal static ConfigEntry<bool> AutoRowboats;
        internal static ConfigEntry<float> Tune;
        internal static ConfigEntry<string> Exclude;
        internal static ConfigEntry<string> Vanilla;

        internal static void Bind(ConfigFile cfg)
        {
            Normalize = cfg.Bind("Ship Speed", "MatchVanilla", true, "Modded ships get the sail and paddle push of a vanilla ship of the same length (Raft, Karve, Longship, Drakkar). Multi-player bonuses (Oarsmen, Crew bonus) still apply on top.");
            Tune = cfg.Bind("Ship Speed", "Tune", 1f, "Extra multiplier on the matched push of modded ships (1 = same as vanilla of that size).");
            Exclude = cfg.Bind("Ship Speed", "Exclude", "Trailership", "Ship prefabs left exactly as their mod made them, separated by ','.");
            Vanilla = cfg.Bind("Ship Speed", "VanillaShips", "Raft,Karve,VikingShip,VikingShip_Ashlands", "The vanilla ships used as the yardstick (left untouched).");
            // SettingChanged fires for every entry in this file, so any edit drops the cached
            // targets and reference table. Ships that are already awake keep the values written
            // earlier until they wake again.
            cfg.SettingChanged += (o, e) => Reset();
            cfg.ConfigReloaded += (o, e) => Reset();
            AutoRowboats = cfg.Bind("Rowboats", "AutoDetect", true, "Ships without a sail count as rowboats: half and full speed ignore the wind.");
        }

        /// <summary>
        /// Splits on commas, trims each part and drops blanks, with case-sensitive matching. Null
        /// gives an empty set, and " Raft, ,Karve" gives {Raft, Karve}.
        /// </summary>
        internal static HashSet<string> List(string s)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            foreach (string p in (s ?? string.Empty).Split(','))
            {
                if (p.Trim().Length > 0) { set.Add(p.Trim()); }
            }
            return set;
        }

        /// <summary>
        /// One vanilla ship's length with its sail and paddle forces divided by its forward
        /// damping.
        /// </summary>
        private sealed class Ref
        {
            public float Length, Sail, Paddle;
        }

        internal sealed class Target
        {
            public float Sail;   // sail force factor, -1 to leave as is
            public float Paddle; // paddle force, -1 to leave as is
            public bool Row;     // no sail: half and full ship speed ignore the wind
        }

        /// <summary>
        /// A null value is cached too, meaning the prefab is left untouched.
        /// </summary>
        private static readonly Dictionary<string, Target> s_targets = new Dictionary<string, Target>(StringComparer.Ordinal);
        /// <summary>
        /// Null means not built yet. The list can be empty when no listed vanilla prefab yields a
        /// ship with a length.
        /// </summary>
        private static List<Ref> s_refs;
        private static bool s_logged;

        /// <summary>
        /// Length is the float collider box's local z size times its world z scale, taken as
        /// absolute. It is 0 when there is no collider or the read throws.
        /// </summary>
        private static float Length(Ship s)
        {
            try
            {
                if (s.m_floatCollider != null) { return Mathf.Abs(s.m_floatCollider.size.z * s.m_floatCollider.transform.lossyScale.z); }
            }
            catch (Exception ex) { VargheimProfessions.Api.Oops("AltaRio/ShipSpeed.cs", ex); }
            return 0f;
        }

        /// <summary>
        /// Clamped above zero so the ratios in BuildRefs cannot divide by zero. For multiplies the
        /// same value back in.
        /// </summary>
        private static float Damp(Ship s) { return Mathf.Max(0.0001f, s.m_dampingForward); }

        private static void BuildRefs()
        {
            // Built once; without a scene it stays null, which also stops For from caching.
            if (s_refs != null || ZNetScene.instance == null) { return; }
            List<Ref> list = new List<Ref>();
            foreach (string name in List(Vanilla.Value))
            {
                GameObject pg = ZNetScene.instance.GetPrefab(name);
                Ship s = pg != null ? pg.GetComponent<Ship>() : null;
                float len = s != null ? Length(s) : 0f;
                // Names with no prefab, no Ship or a zero length are skipped.
                if (s != null && len > 0f)
                {
                    list.Add(new Ref { Length = len, Sail = s.m_sailForceFactor / Damp(s), Paddle = s.m_backwardForce / Damp(s) });
                }
            }
            // Interp relies on ascending length.
            list.Sort((a, b) => a.Length.CompareTo(b.Length));
            s_refs = list;
        }

        // Sail and paddle ratios of a vanilla ship of the same length, interpolated
        // between the vanilla ships sorted by length.
        private static void Interp(float len, out float sail, out float paddle)
        {
            sail = paddle = 0f;
            if (s_refs == null || s_refs.Count == 0) { return; }
            // Ships shorter than the smallest reference take its ratios unchanged.
            if (len <= s_refs[0].Length) { sail = s_refs[0].Sail; paddle = s_refs[0].Paddle; return; }
            for (int i = 1; i < s_refs.Count; i++)
            {
                if (len <= s_refs[i].Length)
                {
                    Ref a = s_refs[i - 1], b = s_refs[i];
                    // With references of length 4 and 10 and a ship of length 7, u = 0.5, so both
                    // ratios land halfway. The 0.001 floor keeps two equal lengths from dividing
                    // by zero.
                    float u = (len - a.Length) / Mathf.Max(0.001f, b.Length - a.Length);
                    sail = Mathf.Lerp(a.Sail, b.Sail, u);
                    paddle = Mathf.Lerp(a.Paddle, b.Paddle, u);
                    return;
                }
            }
            // Ships longer than every reference take the longest one's ratios.
            Ref last = s_refs[s_refs.Count - 1];
            sail = last.Sail;
            paddle = last.Paddle;
        }

        internal static Target For(Ship s)
        {
            if (s == null) { return null; }
            // Keyed by prefab name, so every clone of a prefab shares one Target.
            string prefab = Utils.GetPrefabName(s.gameObject);
            Target cached;
            if (s_targets.TryGetValue(prefab, out cached)) { return cached; }
            BuildRefs();
            Target t = null;
            bool vanilla = List(Vanilla.Value).Contains(prefab);
            bool excluded = List(Exclude.Value).Contains(prefab);
            // The rowboat test comes first: a name known to Plugin.Patches, or, with AutoRowboats,
            // any sailless ship not in the vanilla list. Excluded prefabs never qualify. Rowboats
            // keep their forces (-1) and only get the Row flag.
            if (!excluded && (Plugin.Patches.IsRowboatName(prefab) || (AutoRowboats.Value && !s.m_hasSail && !vanilla)))
            {
                t = new Target { Sail = -1f, Paddle = -1f, Row = true };
            }
            else if (Normalize.Value && !vanilla && !excluded && s_refs != null && s_refs.Count > 0)
            {
                float sail, paddle;
                Interp(Length(s), out sail, out paddle);
                float damp = Damp(s);
                // With an interpolated sail ratio of 0.1, this ship's damping 0.5 and Tune 1, Sail
                // = 0.1 × 0.5 × 1 = 0.05.
                t = new Target { Sail = sail * damp * Tune.Value, Paddle = paddle * damp * Tune.Value, Row = false };
            }
            // Cache only once the scene's prefabs exist.
            if (s_refs != null) { s_targets[prefab] = t; }
            return t;
        }

        /// <summary>
        /// A null Target (vanilla, excluded or unmatched) counts as not a rowboat.
        /// </summary>
        internal static bool IsRow(Ship s)
        {
            Target t = For(s);
            return t != null && t.Row;
        }

        // Writes the targets. Called from Ship.Awake.
        internal static void Apply(Ship s)
        {
            Target t = For(s);
            if (t == null) { return; }
            // A negative value means keep the ship's own force.
            if (t.Sail >= 0f && !Mathf.Approximately(s.m_sailForceFactor, t.Sail)) { s.m_sailForceFactor = t.Sail; }
            if (t.Paddle >= 0f && !Mathf.Approximately(s.m_backwardForce, t.Paddle)) { s.m_backwardForce = t.Paddle; }
        }

        /// <summary>
        /// s_logged is not cleared, so the table is logged only once per session.
        /// </summary>
        internal static void Reset()
        {
            s_targets.Clear();
            s_refs = null;
        }

        internal static void Log()
        {
            if (s_logged || ZNetScene.instance == null) { return; }
            s_logged = true;
            BuildRefs();
            StringBuilder sb = new StringBuilder("AltaRio ship speeds (prefab | length | sail x damping-ratio before -> after | paddle before -> after | rowboat):");
            // Every registered prefab with a Ship is listed, and each For call also fills the
            // target cache.
            foreach (GameObject pg in ZNetScene.instance.m_prefabs)
            {
                Ship s = pg != null ? pg.GetComponent<Ship>() : null;
                if (s == null) { continue; }
                Target t = For(s);
                sb.Append("\n  " + pg.name + " | " + Length(s).ToString("0.0", CultureInfo.InvariantCulture) + " | " + s.m_sailForceFactor.ToString("0.###", CultureInfo.InvariantCulture) + " -> " + (t != null && t.Sail >= 0f ? t.Sail.ToString("0.###", CultureInfo.InvariantCulture) : "same")
                    + " | " + s.m_backwardForce.ToString("0.###", CultureInfo.InvariantCulture) + " -> " + (t != null && t.Paddle >= 0f ? t.Paddle.ToString("0.###", CultureInfo.InvariantCulture) : "same")
                    + " | damp " + s.m_dampingForward.ToString("0.###", CultureInfo.InvariantCulture) + " | " + (t != null && t.Row ? "row" : s.m_hasSail ? "sail" : "no sail"));
            }
            Plugin.Log(sb.ToString());
        }

        // Writes the targets whenever a ship object wakes, and rebuilds the table and
        // logs it when the scene wakes.
        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Priority.Last runs this after other Ship.Awake postfixes, so the values written here
            /// are the ones that remain.
            /// </summary>
            [HarmonyPatch(typeof(Ship), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Awake(Ship __instance)
            {
                // The error is reported and swallowed so the ship's Awake still completes.
                try { ShipSpeed.Apply(__instance); }
                catch (Exception ex) { VargheimProfessions.Api.Oops("AltaRio/ShipSpeed.cs", ex); }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Scene()
            {
                // Reset comes first so the new scene's prefabs and the current settings rebuild
                // the table before Log reads it.
                try { Reset(); Log(); }
                catch (Exception ex) { Plugin.Log("ship speed table: " + ex.Message); }
            }
        }
    }
}
