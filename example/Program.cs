// The start: does the host's part and no more. The loader loads every plug-in of the build from
// <repo>/plugins, the stand-in game boots (item database, prefab registry, a world with a local
// player), some frames run, then the loader's log and which of the pack's plug-ins loaded are printed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using SolsaNor;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var repo = Repo();
            BepInEx.Logging.Logger.Echo = false;
            // The plug-in folder may be given, e.g. to start without some of the other mods.
            Chainloader.Start(args.Length > 0 ? args[0] : Path.Combine(repo, "plugins"), Path.Combine(repo, "BepInEx", "config"));
            World.Boot();
            for (int i = 0; i < 50; i++) EngineLoop.Frame();

            BepInEx.Logging.Logger.Lines.ForEach(System.Console.WriteLine);
            System.Console.WriteLine("\nPack " + Pack.Version + ": " + Pack.Guids.Count(Chainloader.PluginInfos.ContainsKey) + " of " + Pack.Guids.Length + " loaded");
            foreach (var guid in Pack.Guids)
            {
                System.Console.WriteLine("  " + guid + (Chainloader.PluginInfos.ContainsKey(guid) ? "  loaded" : "  MISSING"));
            }
            return Pack.Guids.All(Chainloader.PluginInfos.ContainsKey) ? 0 : 1;
        }

        // The folder holding the solution, above the program; else the one it was built from.
        private static string Repo()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                if (d.GetFiles("*.sln*").Length > 0) return d.FullName;
            }
            return typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;
        }
    }
}
