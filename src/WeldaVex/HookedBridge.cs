/*
 * Finds the Hooked assembly at runtime and, if its fishing types and key members resolve, uses
 * Harmony to add a prefix and postfix to the session's Start method. The prefix skips Hooked's
 * start while this mod's own minigame is active. The postfix rescales the new session's
 * difficulty, wander and escape values and widens the bar from the player's level and configured
 * curves. Patch caches every reflected member in static fields, so AfterStart relies on Patch
 * having run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace WeldaVex
{

    // --- Hooked bridge: soft dependency, reflection only ---
    internal static class HookedBridge
    {
        /// <summary>
        /// Set true only after the patch is applied; it stays false on any missing type or member,
        /// or on an exception.
        /// </summary>
        internal static bool Found;
        static Type s_session, s_bar;
        static PropertyInfo s_active;
        static FieldInfo s_sessBar, s_sessPlayer, s_sessPreset, s_sessSkill, s_sessBase, s_barDifficulty, s_barHeight, s_barMin, s_barTrack, s_barWander, s_presetEscape;

        internal static void Patch(Harmony h)
        {
            try
            {
                Assembly a = null;
                // Matches by simple assembly name, ignoring case, and the first match wins.
                foreach (Assembly x in AppDomain.CurrentDomain.GetAssemblies())
                    if (string.Equals(x.GetName().Name, "Hooked", StringComparison.OrdinalIgnoreCase)) { a = x; break; }
                if (a == null) { Plugin.Log("Hooked not loaded: minigame perks off."); return; }
                s_session = a.GetType("Hooked.Fishing.FishingSession");
                s_bar = a.GetType("Hooked.Fishing.BobberBar");
                Type tuning = a.GetType("Hooked.Fishing.DifficultyTuning");
                if (s_session == null || s_bar == null || tuning == null)
                { Plugin.Warn("Hooked: FishingSession/BobberBar not found (different version?): minigame perks off."); return; }
                // One flag set covers both instance and static members, since Active,
                // MinDifficulty and TrackHeight are read below with a null target.
                const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                s_active = s_session.GetProperty("Active", any);
                s_sessBar = s_session.GetField("Bar", any);
                s_sessPlayer = s_session.GetField("player", any);
                s_sessPreset = s_session.GetField("preset", any);
                s_sessSkill = s_session.GetField("SkillLevel", any);
                s_sessBase = s_session.GetField("baseDifficulty", any);
                s_barDifficulty = s_bar.GetField("Difficulty", any);
                s_barHeight = s_bar.GetField("BarHeight", any);
                s_barMin = s_bar.GetField("MinDifficulty", any);
                s_barTrack = s_bar.GetField("TrackHeight", any);
                s_barWander = s_bar.GetField("WanderScale", any);
                s_presetEscape = tuning.GetField("Escape", any);
                MethodInfo start = s_session.GetMethod("Start", any, null, new[] { typeof(FishingFloat), typeof(Fish) }, null);
                // Only these four members are required; the others are optional, and each use in
                // AfterStart checks them for null.
                if (start == null || s_sessBar == null || s_barDifficulty == null || s_barHeight == null)
                { Plugin.Warn("Hooked: session members not found: minigame perks off."); return; }
                h.Patch(start, new HarmonyMethod(typeof(HookedBridge), "BeforeStart"),
                        new HarmonyMethod(typeof(HookedBridge), "AfterStart"));
                Found = true;
                Plugin.Log("Hooked minigame perks on.");
            }
            catch (Exception e) { Plugin.Warn("Hooked bridge: " + e.Message); }
        }

        // Our own fight is running: stay out of Hooked's way.
        static bool BeforeStart() { return !Minigame.Active; }

        static void AfterStart()
        {
            try
            {
                if (!Api.Active) return;
                object sess = s_active != null ? s_active.GetValue(null, null) : null;
                if (sess == null) return;
                // If the player field is missing, the session is treated as the local player's, so
                // tuning still applies.
                Player p = s_sessPlayer != null ? s_sessPlayer.GetValue(sess) as Player : Player.m_localPlayer;
                if (p != null && p != Player.m_localPlayer) return;
                object bar = s_sessBar.GetValue(sess);
                if (bar == null) return;
                float lv = Plugin.Level();
                // Below SteadyLevel every curve is evaluated at level 0 rather than at the real
                // level.
                if (lv < Plugin.SteadyLevel.Value) lv = 0f;
                // Speed stays within 0.1 to 2 and thrash within 0 to 2, whatever the curve
                // returns.
                float speed = Mathf.Clamp(Plugin.Curve(Plugin.SpeedCurve.Value, lv, 1f), 0.1f, 2f);
                float thrash = Mathf.Clamp(Plugin.Curve(Plugin.ThrashCurve.Value, lv, 1f), 0f, 2f);
                // The curve part of the bonus is never negative, and DeepBar is added once the
                // level reaches DeepLevel.
                float barBonus = Mathf.Max(0f, Plugin.Curve(Plugin.BarCurve.Value, lv, 0f)) + (Plugin.DeepLevel != null && lv >= Plugin.DeepLevel.Value ? Plugin.DeepBar.Value : 0f);
                if (s_sessBase != null) s_sessBase.SetValue(sess, (float)s_sessBase.GetValue(sess) * speed);
                float diff = (float)s_barDifficulty.GetValue(bar);
                float dmin = s_barMin != null ? (float)s_barMin.GetValue(null) : 0f;
                // Scaled difficulty is floored at MinDifficulty: with 50 × 0.8 = 40 and a minimum
                // of 45, the bar gets 45.
                s_barDifficulty.SetValue(bar, Mathf.Max(dmin, diff * speed));
                float height = (float)s_barHeight.GetValue(bar);
                float track = s_barTrack != null ? (float)s_barTrack.GetValue(null) : 0f;
                float newH = height + barBonus;
                // The bar is capped at 90% of the track when the track height is known: 100 + 350
                // = 450 on a 400 track becomes 360.
                if (track > 0f) newH = Mathf.Min(newH, track * 0.9f);
                s_barHeight.SetValue(bar, newH);
                if (s_barWander != null) s_barWander.SetValue(bar, (float)s_barWander.GetValue(bar) * speed);
                if (s_sessPreset != null && s_presetEscape != null)
                {
                    object prs = s_sessPreset.GetValue(sess);
                    float et = (float)s_presetEscape.GetValue(prs);
                    s_presetEscape.SetValue(prs, et * thrash);
                    // Writing the preset back matters if it is a value type, because the edit
                    // above changed only the boxed copy that GetValue returned.
                    s_sessPreset.SetValue(sess, prs);
                }
                // Logs only when a perk level applies, with the bar height before and after.
                if (lv > 0f)
                    Plugin.Log("angler " + Mathf.FloorToInt(lv) + ": fish speed x" + speed.ToString("0.00") + ", thrash x" + thrash.ToString("0.00") + ", bar " + height.ToString("0") + " -> " + newH.ToString("0"));
            }
            catch (Exception e) { Plugin.Warn("Hooked angler tuning: " + e.Message); }
        }
    }
}
