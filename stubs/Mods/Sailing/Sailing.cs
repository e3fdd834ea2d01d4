// Stand-in for the sailing mod (Sailing) whose IncreaseHealth prefix AltaRio's menu guard guards; not
// the mod, just its plug-in patching Ship.Awake with that prefix.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace Sailing
{
    [BepInPlugin("org.bepinex.plugins.sailing", "Sailing", "1.0.0")]
    public class Sailing : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("org.bepinex.plugins.sailing").Patch(AccessTools.Method(typeof(Ship), "Awake"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(IncreaseHealth), "Prefix")));
            Logger.LogInfo("Sailing 1.0.0 loaded.");
        }

        // A waking ship gets 1% more health per level of the local player's Sailing skill. With no
        // local player (the main menu) it throws.
        private static class IncreaseHealth
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void Prefix(Ship __instance)
            {
                WearNTear wear = __instance.GetComponent<WearNTear>();
                if (wear != null) wear.m_health *= 1f + Player.m_localPlayer.GetSkillLevel((Skills.SkillType)Math.Abs("Sailing".GetStableHashCode())) / 100f;
            }
        }
    }
}
