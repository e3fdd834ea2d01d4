// Stand-in for the seasons mod (Seasons) that VargheimFarming and PelvoTro look up by reflection;
// not the mod, just a current season and winter's hold on plants, pickables and breeding.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Seasons
{
    [BepInPlugin("shudnal.Seasons", "Seasons", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var h = new Harmony("shudnal.Seasons");
            h.Patch(AccessTools.Method(typeof(Procreation), "Procreate"), new HarmonyMethod(typeof(Plugin), nameof(Breed)), finalizer: new HarmonyMethod(typeof(Plugin), nameof(Bred)));
            h.Patch(AccessTools.Method(typeof(Plant), "Grow"), new HarmonyMethod(typeof(Plugin), nameof(Grow)));
            h.Patch(AccessTools.Method(typeof(Pickable), "Interact"), new HarmonyMethod(typeof(Plugin), nameof(Pick)));
            Logger.LogInfo("Seasons 1.0.0 loaded.");
        }

        // In winter the plants that should not survive it wither.
        private void Update()
        {
            if (!SeasonState.IsWinter()) return;
            foreach (Plant p in FindObjectsOfType<Plant>()) if (!p.ShouldSurviveWinter()) Destroy(p.gameObject);
        }

        // The pregnancy chance is scaled by the season's livestock multiplier for the call.
        private static void Breed(Procreation __instance, out float __state)
        {
            __state = __instance.m_pregnancyChance;
            __instance.m_pregnancyChance *= SeasonState.GetLivestockProcreationMultiplier();
        }

        private static void Bred(Procreation __instance, float __state) { __instance.m_pregnancyChance = __state; }

        // In winter a plant whose growth the seasons control stays a sapling, and a pickable they
        // don't ignore gives nothing.
        private static bool Grow(Plant __instance) => !SeasonState.IsWinter() || !__instance.ControlPlantGrowth();

        private static bool Pick(Pickable __instance, ref bool __result)
        {
            __result = false;
            return !SeasonState.IsWinter() || __instance.IsIgnored();
        }
    }

    public enum Season { Summer, Winter }

    public class SeasonState
    {
        public static Season s_current = Season.Summer;     // stand-in: the season, settable by tests

        public static bool IsWinter() => s_current == Season.Winter;

        // Animals don't breed in winter.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetLivestockProcreationMultiplier() => IsWinter() ? 0f : 1f;
    }

    public static class ControlledComponentsExtentions
    {
        // Nothing planted survives winter.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldSurviveWinter(this MonoBehaviour behaviour) => false;

        // The seasons rule every plant's growth.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ControlPlantGrowth(this MonoBehaviour behaviour) => behaviour is Plant;

        // No pickable is left out of the seasons.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsIgnored(this Pickable pickable) => false;
    }
}
