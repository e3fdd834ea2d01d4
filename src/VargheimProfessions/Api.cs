using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VargheimProfessions
{
    /// <summary>
    /// What the profession plug-ins ask of the core: the switch, who has taken what at which
    /// level, groups, tiers, messages and the ladders shown in the Professions window.
    /// </summary>
    public static class Api
    {
        public sealed class Perk
        {
            public readonly int Level;
            public readonly string Name, Text;
            public Perk(int level, string name, string text) { Level = level; Name = name; Text = text; }
        }

        internal sealed class Ladder
        {
            public string Prof, Source, Summary;
            public Perk[] Perks;
        }

        internal static readonly List<Ladder> s_ladders = new List<Ladder>();
        private static readonly HashSet<string> s_oops = new HashSet<string>();
        private static readonly string[] s_tiers = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands" };
        private static bool s_groupLookup;
        private static MethodInfo s_groupPlayers;

        /// <summary>
        /// The whole system's switch. Off: no perks, and no gate holds anyone back.
        /// </summary>
        public static bool Active => Plugin.s_active != null && Plugin.s_active.Value;

        /// <summary>
        /// The game's admin or host while the bypass setting is on: lifts gates, grants no perk.
        /// </summary>
        public static bool AdminBypass()
        {
            try { return Plugin.s_bypass != null && Plugin.s_bypass.Value && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost(); }
            catch { return false; }
        }

        internal static string TakenKey(string prof) => "vp_prof_" + prof;

        /// <summary>
        /// The local player has taken this profession (kept in the player's custom data).
        /// </summary>
        public static bool Has(string prof)
        {
            Player p = Player.m_localPlayer;
            return p != null && prof != null && p.m_customData != null && p.m_customData.ContainsKey(TakenKey(prof));
        }

        /// <summary>
        /// The game skill behind a profession: Fishing is the game's own, any other is the id
        /// made from the name's stable hash.
        /// </summary>
        internal static Skills.SkillType SkillOf(string prof)
        {
            return prof == "Fishing" ? Skills.SkillType.Fishing : (Skills.SkillType)Math.Abs(prof.GetStableHashCode());
        }

        internal static int SkillLevel(Player p, string prof)
        {
            return p == null || prof == null ? 0 : Mathf.FloorToInt(p.GetSkills().GetSkillLevel(SkillOf(prof)));
        }

        /// <summary>
        /// The local player's level: 0 when the profession isn't taken or the system is off.
        /// </summary>
        public static int PerkLevel(string prof)
        {
            return Active && Has(prof) ? SkillLevel(Player.m_localPlayer, prof) : 0;
        }

        public static bool HasPerk(string prof, int level) => Active && Has(prof) && PerkLevel(prof) >= level;

        /// <summary>
        /// Another player's level comes from what their own core publishes on their ZDO.
        /// </summary>
        public static int PerkLevelOf(Player p, string prof)
        {
            if (p == null || prof == null || !Active) return 0;
            if (p == Player.m_localPlayer) return PerkLevel(prof);
            ZNetView view = p.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO().GetInt(Plugin.LevelKey(prof), 0) : 0;
        }

        /// <summary>
        /// The live players of the local player's group within range, the local player left out.
        /// </summary>
        public static IEnumerable<Player> GroupMembersNear(Vector3 pos, float range)
        {
            var found = new List<Player>();
            HashSet<string> names = GroupMemberNames();
            if (names.Count == 0) return found;
            var near = new List<Player>();
            Player.GetPlayersInRange(pos, range, near);
            foreach (Player p in near)
                if (p != null && p != Player.m_localPlayer && names.Contains(p.GetPlayerName())) found.Add(p);
            return found;
        }

        /// <summary>
        /// The names in the local player's group, at any distance, from the group mod if one is
        /// loaded (looked up by reflection); empty without one.
        /// </summary>
        public static HashSet<string> GroupMemberNames()
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                if (!s_groupLookup)
                {
                    s_groupLookup = true;
                    Type t = AccessTools.TypeByName("Groups.API");
                    s_groupPlayers = t != null ? AccessTools.Method(t, "GroupPlayers") : null;
                }
                if (s_groupPlayers == null || !(s_groupPlayers.Invoke(null, null) is IEnumerable list)) return names;
                foreach (object o in list)
                {
                    string n = o as string ?? (o == null ? null : AccessTools.Field(o.GetType(), "name")?.GetValue(o) as string);
                    if (!string.IsNullOrEmpty(n)) names.Add(n);
                }
            }
            catch (Exception e) { Oops("VargheimProfessions/Groups", e); }
            return names;
        }

        /// <summary>
        /// Meadows 0, Black Forest 1, Swamp 2, Mountain 3, Plains 4, Mistlands 5, Ashlands 6;
        /// any other biome 0.
        /// </summary>
        public static int BiomeTier(Heightmap.Biome biome)
        {
            return Math.Max(0, Array.FindIndex(s_tiers, n => string.Equals(n, biome.ToString(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The level a tier needs: 10 for tier 0, then 25, 35 ... 75 (15 + 10 per tier).
        /// </summary>
        public static int TierLevel(int tier) => tier <= 0 ? 10 : 15 + 10 * tier;

        /// <summary>
        /// A centre-screen message: answers and refusals.
        /// </summary>
        public static void Message(string text) => Show(MessageHud.MessageType.Center, text);

        /// <summary>
        /// The small top-left message: incidental perk events.
        /// </summary>
        public static void Note(string text) => Show(MessageHud.MessageType.TopLeft, text);

        private static void Show(MessageHud.MessageType type, string text)
        {
            try { if (MessageHud.instance != null && !string.IsNullOrEmpty(text)) MessageHud.instance.ShowMessage(type, text); }
            catch { }
        }

        /// <summary>
        /// Logs a caught exception once per place and message; never throws.
        /// </summary>
        public static void Oops(string where, Exception e)
        {
            try { WarnOnce("[" + where + "] " + (e == null ? "(no exception)" : e.GetType().Name + ": " + e.Message)); }
            catch { }
        }

        /// <summary>
        /// A warning through the core's log, once per text.
        /// </summary>
        internal static void WarnOnce(string line)
        {
            lock (s_oops) if (!s_oops.Add(line)) return;
            if (Plugin.s_log != null) Plugin.s_log.LogWarning(line); else Debug.LogWarning(line);
        }

        /// <summary>
        /// A profession's ladder for the Professions window; registering it again replaces it.
        /// </summary>
        public static void RegisterLadder(string prof, string source, string summary, params Perk[] perks)
        {
            // a stable sort: perks of one level keep the order given
            var l = new Ladder { Prof = prof, Source = source, Summary = summary, Perks = (perks ?? new Perk[0]).Where(k => k != null).OrderBy(k => k.Level).ToArray() };
            int i = s_ladders.FindIndex(x => x.Prof == prof);
            if (i >= 0) s_ladders[i] = l; else s_ladders.Add(l);
        }
    }
}
