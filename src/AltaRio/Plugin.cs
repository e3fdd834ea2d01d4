/*
 * Loads the sailing add-on on top of the professions core. Awake binds the ShipSpeed and
 * Shipwright settings and the rowboat list, then applies their patches and its own through
 * SafePatch, which reports failures as warnings. Its own patches share one field, s_rowing: a
 * prefix on Ship.GetSailForce sets it for a rowing ship, a finalizer clears it, and in between the
 * environment's wind lookups answer for that ship instead of the weather.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using VargheimProfessions;

namespace AltaRio
{
    [BepInPlugin(Guid, "AltaRio", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    [BepInDependency("org.bepinex.plugins.sailing", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.vargheim.sailing";
        public const string Version = "1.0.0";
        internal static Plugin Instance;
        internal static ConfigEntry<string> RowboatNames;

        internal static void Log(string m) { Instance.Logger.LogInfo(m); }

        private void Awake()
        {
            // Log reads Instance, so any Log call made before this line would fail on null.
            Instance = this;
            ShipSpeed.Bind(Config);
            Shipwright.Bind(Config);
            // Bound before any patch is applied, since IsRowboatName reads RowboatNames.Value and
            // can be reached once the patches are live.
            RowboatNames = Config.Bind("Rowboats", "Names", "", "Ship prefabs that always count as rowboats, separated by ','.");
            Harmony h = new Harmony(Guid);
            SafePatch.Apply(h, typeof(ShipSpeed.Patches), m => Logger.LogWarning(m));
            SafePatch.Apply(h, typeof(Shipwright.Patches), m => Logger.LogWarning(m));
            SafePatch.Apply(h, typeof(Patches), m => Logger.LogWarning(m));
            MenuGuard.Patch(h);
            Logger.LogInfo("AltaRio " + Version + " loaded.");
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// True when prefab is among the names ShipSpeed.List yields for the setting's current
            /// text.
            /// </summary>
            internal static bool IsRowboatName(string prefab) { return ShipSpeed.List(RowboatNames.Value).Contains(prefab); }

            // A rowboat at half or full speed gets the push it would get with a full wind straight
            // behind: while its sail force is worked out, the wind blows at full strength where
            // the ship points.
            private static Ship s_rowing;

            [HarmonyPatch(typeof(Ship), "GetSailForce"), HarmonyPrefix]
            private static void SailForce(Ship __instance)
            {
                try
                {
                    Ship.Speed sp = __instance.GetSpeedSetting();
                    // Set before the original runs, so the wind postfixes below act for the length
                    // of this call. Stop, Back or Slow, or a ship IsRow rejects, leaves null and
                    // the real wind.
                    s_rowing = (sp == Ship.Speed.Half || sp == Ship.Speed.Full) && ShipSpeed.IsRow(__instance) ? __instance : null;
                }
                catch (Exception ex) { Api.Oops("AltaRio/Plugin.cs", ex); }
            }

            /// <summary>
            /// A finalizer runs after the original whether it returns or throws, so s_rowing does
            /// not carry over to wind lookups outside this call.
            /// </summary>
            [HarmonyPatch(typeof(Ship), "GetSailForce"), HarmonyFinalizer]
            private static void SailForceDone() { s_rowing = null; }

            /// <summary>
            /// Every GetWindDir caller reached while s_rowing is set gets the ship's forward
            /// vector, not only the sail code.
            /// </summary>
            [HarmonyPatch(typeof(EnvMan), "GetWindDir"), HarmonyPostfix]
            private static void WindDir(ref Vector3 __result)
            {
                if (s_rowing != null) { __result = s_rowing.transform.forward; }
            }

            [HarmonyPatch(typeof(EnvMan), "GetWindIntensity"), HarmonyPostfix]
            private static void WindIntensity(ref float __result)
            {
                if (s_rowing != null) { __result = 1f; }
            }
        }
    }
}
