// The tests' host: once per process it does what the start does (the loader on <repo>/plugins with a
// fresh config folder, then the stand-in game, then a few frames), so every test class in the
// "Pack" collection drives the same loaded pack.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Host
    {
        private static bool s_booted;

        /// <summary>
        /// Every line the loader logged, the engine's Debug.Log* lines too.
        /// </summary>
        public static List<string> Log => BepInEx.Logging.Logger.Lines;

        public static void Boot()
        {
            if (s_booted) return;
            s_booted = true;
            BepInEx.Logging.Logger.Echo = false;
            Chainloader.Start(Path.Combine(Repo(), "plugins"), Path.Combine(Path.GetTempPath(), "vargheim-tests-" + Guid.NewGuid().ToString("N")));
            World.Boot();
            Frames(5);
        }

        public static void Frames(int n, float dt = 0.02f)
        {
            for (int i = 0; i < n; i++) EngineLoop.Frame(dt);
        }

        /// <summary>
        /// Sets the local player's skill (CheatRaiseSkill), then takes the profession in the
        /// Professions window, or leaves it at level 0.
        /// </summary>
        public static Player Profession(string prof, int level)
        {
            Player p = Player.m_localPlayer;
            p.GetSkills().CheatRaiseSkill(prof, level);
            if (p.m_customData.ContainsKey("vp_prof_" + prof) != level > 0) Window((level > 0 ? "Take " : "Leave ") + prof);
            return p;
        }

        /// <summary>
        /// Opens the Professions window (F8), clicks the button (none: only looks), shuts it; returns what it drew.
        /// </summary>
        public static List<string> Window(string button = null)
        {
            EngineLoop.Press(KeyCode.F8);
            Frames(1);
            if (!EngineLoop.Drawn.Contains("Professions")) { EngineLoop.Press(KeyCode.F8); Frames(1); }
            if (button != null) EngineLoop.Click(button);
            Frames(1);
            var drawn = new List<string>(EngineLoop.Drawn);
            EngineLoop.Press(KeyCode.F8);
            Frames(1);
            return drawn;
        }

        /// <summary>
        /// Puts n of the item prefab in the local player's inventory; returns the last stack.
        /// </summary>
        public static ItemDrop.ItemData Give(string prefab, int n = 1)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            Player.m_localPlayer.GetInventory().AddItem(go, n);
            return Player.m_localPlayer.GetInventory().GetAllItems().FindLast(i => i.m_dropPrefab == go);
        }

        /// <summary>
        /// Unequips and removes everything the local player carries.
        /// </summary>
        public static void ClearInventory()
        {
            Player p = Player.m_localPlayer;
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems().ToArray()) { p.UnequipItem(i); p.GetInventory().RemoveItem(i); }
        }

        /// <summary>
        /// The loaded plug-in of that GUID (its Config holds its settings).
        /// </summary>
        public static BaseUnityPlugin Plugin(string guid) => Chainloader.PluginInfos[guid].Instance;

        // The folder holding the solution, above the tests; else the one they were built from.
        internal static string Repo()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                if (d.GetFiles("*.sln*").Length > 0) return d.FullName;
            }
            return typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;
        }
    }

    public class PackFixture
    {
        public PackFixture() => Host.Boot();
    }

    [CollectionDefinition("Pack")]
    public class PackCollection : ICollectionFixture<PackFixture>
    {
    }
}
