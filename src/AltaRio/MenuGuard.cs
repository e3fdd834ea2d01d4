/*
 * Looks up another mod's nested Prefix method by name through reflection and adds a Harmony prefix
 * to it. If that type or method is absent, it only logs and patches nothing.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace AltaRio
{
    // Keeps Smoothbrain Sailing's IncreaseHealth prefix from running until a local
    // player exists.
    internal static class MenuGuard
    {
        internal static void Patch(Harmony h)
        {
            Type t = AccessTools.TypeByName("Sailing.Sailing+IncreaseHealth");
            MethodInfo m = t != null
                ? AccessTools.Method(t, "Prefix")
                : null;
            if (m == null) { Plugin.Log("Sailing menu guard: Smoothbrain Sailing's IncreaseHealth not found - nothing to guard."); return; }
            h.Patch(m, prefix: new HarmonyMethod(typeof(MenuGuard), nameof(Skip)));
            Plugin.Log("Sailing menu guard on (" + t.FullName + ".Prefix).");
        }

        /// <summary>
        /// Returning false makes Harmony skip the guarded Prefix, so it runs only once
        /// Player.m_localPlayer is set.
        /// </summary>
        private static bool Skip() => Player.m_localPlayer != null;
    }
}
