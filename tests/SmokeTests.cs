// Smoke test of the build (issue 2, section 8): the pack loads through the loader as the start uses it.
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using SolsaNor;
using Xunit;

namespace Tests
{
    [Collection("Pack")]
    public class SmokeTests
    {
        private const string Core = "fentetor.vargheim.professions";

        [Fact]
        public void CoreAndAllTwelvePlugInsLoadInOrderWithNoWarning()
        {
            var load = Host.Log.TakeWhile(l => !l.Contains("Chainloader startup complete")).ToList();
            var guids = Pack.Guids.Prepend(Core).ToList();
            Assert.Equal(13, guids.Count);
            Assert.All(guids, g => Assert.True(Chainloader.PluginInfos.ContainsKey(g), g + " was not loaded"));

            // Dependencies load first, the core before every plug-in of the pack.
            int At(string guid) => load.FindIndex(l => l.StartsWith("[Info   : BepInEx] Loading [" + Chainloader.PluginInfos[guid].Metadata.Name + " "));
            foreach (var g in guids)
            {
                Assert.True(At(g) >= 0, g + " has no Loading line");
                foreach (var d in Chainloader.PluginInfos[g].Dependencies.Where(d => Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)))
                {
                    Assert.True(At(d.DependencyGUID) < At(g), d.DependencyGUID + " loaded after " + g);
                }
                Assert.True(g == Core || At(Core) < At(g), "the core loaded after " + g);

                var name = Chainloader.PluginInfos[g].Metadata.Name;
                Assert.Contains(load, l => l.StartsWith("[Info   : " + name + "] ") && l.EndsWith(" loaded."));
            }

            // No plug-in skipped or failed, and no warning (SafePatch's go through each plug-in's Logger).
            Assert.DoesNotContain(load, l => l.StartsWith("[Warning") || l.StartsWith("[Error") || l.StartsWith("[Fatal"));
        }

        // The bridges to other mods find nothing when those mods are absent.
        [Fact]
        public void WithoutTheFishingAndSailingModsTheirBridgesStandDown()
        {
            string output = Start(0, "Hooked.dll", "Sailing.dll");
            Assert.Contains("[Info   : WeldaVex] Hooked not loaded: minigame perks off.", output);
            Assert.Contains("IncreaseHealth not found - nothing to guard.", output);
        }

        // Without the core, every plug-in of the pack is skipped with its reason; the mods still load.
        [Fact]
        public void WithoutTheCoreEveryPlugInIsSkippedWithItsReason()
        {
            string output = Start(1, "VargheimProfessions.dll");
            Assert.Contains("Skipping [VargheimBlacksmithing 1.1.1] because it needs fentetor.vargheim.professions, which is missing.", output);
            Assert.Contains("Chainloader startup complete: 6 of 18 plugins loaded.", output);
        }

        // The start, in its own process, on a copy of the plug-in folder without the files named.
        private static string Start(int exitCode, params string[] leftOut)
        {
            var dir = Directory.CreateTempSubdirectory("vargheim-start").FullName;
            foreach (var f in Directory.GetFiles(Path.Combine(Host.Repo(), "plugins"), "*.dll"))
            {
                if (!leftOut.Contains(Path.GetFileName(f))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            }
            var run = Process.Start(new ProcessStartInfo("dotnet", new[] { "run", "--no-build", "--project", Path.Combine(Host.Repo(), "example"), "--", dir }) { RedirectStandardOutput = true });
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Equal(exitCode, run.ExitCode);
            return output;
        }
    }
}
