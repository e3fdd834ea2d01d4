/*
 * Keeps a per-player fishing log of catches per species, best quality and perfect catches, stored
 * as one string in the player's m_customData. Every Record call loads the whole log, updates one
 * entry and saves it back, so no state is kept in memory between calls. Records take the form
 * "name|count|best|perfect" and are joined by ';'. Show renders the log for the local player as
 * sorted lines followed by totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using VargheimProfessions;

namespace WeldaVex
{
    internal static class FishLog
    {
        private const string Key = "vf_log";

        private sealed class Entry
        {
            public int Count; // fish landed
            /// <summary>
            /// Highest quality landed for this species; quality 1 shows no stars.
            /// </summary>
            public int Best;
            /// <summary>
            /// Number of catches flagged as perfect.
            /// </summary>
            public int Perfect;
        }

        private static Dictionary<string, Entry> Load(Player p)
        {
            Dictionary<string, Entry> d = new Dictionary<string, Entry>(StringComparer.Ordinal);
            string raw;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw))
                return d;
            // Records with fewer than four fields or a non-integer number are skipped, extra
            // fields are ignored, and a repeated name keeps its last record.
            foreach (string rec in raw.Split(';')) {
                string[] f = rec.Split('|');
                int a, b, c;
                if (f.Length >= 4 && int.TryParse(f[1], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out a)
                    && int.TryParse(f[2], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out b)
                    && int.TryParse(f[3], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out c))
                {
                    d[f[0]] = new Entry { Count = a, Best = b, Perfect = c };
                }
            }
            return d;
        }

        private static void Save(Player p, Dictionary<string, Entry> d)
        {
            if (p == null || p.m_customData == null)
                return;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Entry> kv in d) {
                if (sb.Length > 0) sb.Append(';');
                // Separator characters in names become spaces so the string splits back the same
                // way in Load.
                sb.Append(kv.Key.Replace(';', ' ').Replace('|', ' '))
                  .Append('|').Append(kv.Value.Count).Append('|').Append(kv.Value.Best).Append('|').Append(kv.Value.Perfect);
            }
            p.m_customData[Key] = sb.ToString();
        }

        internal static void Record(Player p, string name, int quality, bool perfect)
        {
            try {
                if (p == null || string.IsNullOrEmpty(name)) return;
                Dictionary<string, Entry> d = Load(p);
                Entry e;
                // The new-species note is shown on the first catch of a name.
                if (!d.TryGetValue(name, out e)) { e = new Entry(); d[name] = e; Api.Note("New species in your fish log: " + name + "."); }
                e.Count++;
                // The personal-best note needs an earlier best above 0, so a first catch sets Best
                // silently. Quality 3 gives two stars.
                if (quality > e.Best) {
                    if (e.Best > 0) Api.Note("Personal best " + name + ": " + (quality > 1 ? new string('\u2605', quality - 1) : "no stars") + ".");
                    e.Best = quality;
                }
                if (perfect) e.Perfect++;
                Save(p, d);
            } catch (Exception e) {
                // Failures are reported as a warning and do not reach the caller; a failed save
                // leaves the stored log unchanged.
                Plugin.Warn("fish log: " + e.Message);
            }
        }

        internal static string Show()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "Not in game.";
            Dictionary<string, Entry> d = Load(p);
            if (d.Count == 0) return "Your fish log is empty. Land a fish in the Vargheim fight to start it.";
            List<string> names = new List<string>(d.Keys);
            // Sorted case-insensitively for display only; lookups stay ordinal.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            StringBuilder sb = new StringBuilder();
            int caught = 0, perfect = 0;
            foreach (string name in names) {
                Entry e = d[name];
                caught += e.Count;
                perfect += e.Perfect;
                sb.Append(name).Append(": ").Append(e.Count).Append(e.Count == 1 ? " caught" : " caught")
                  .Append(", best ").Append(e.Best > 1 ? new string('\u2605', e.Best - 1) : "plain");
                if (e.Perfect > 0) sb.Append(", ").Append(e.Perfect).Append(" perfect");
                sb.Append('\n');
            }
            sb.Append("\n").Append(d.Count).Append(" species, ").Append(caught).Append(" fish, ")
              .Append(perfect).Append(" perfect catches.");
            return sb.ToString();
        }
    }
}
