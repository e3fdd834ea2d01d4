using BepInEx.Configuration;
using HarmonyLib;

namespace EltaLor
{
    // Plugin.Awake binds Pins' settings and applies it as a patch class, but no line says what
    // it holds: this is the smallest class those two calls need, with no settings and no patches.
    [HarmonyPatch]
    internal static class Pins
    {
        internal static void Bind(ConfigFile cfg) { }
    }
}
