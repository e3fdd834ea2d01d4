// Tests of the core (issue 3): ladders, gates, content, days, published levels, SafePatch and the
// Professions window's actions, through the loaded core and the stand-in game.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The core as a player and a plug-in meet it: its Api/Content by reflection (the tests don't
    /// reference plug-in assemblies).
    /// </summary>
    public static class CoreUse
    {
        /// <summary>
        /// Reaches the core's Api and Content by reflection and crafts through InventoryGui with a
        /// recipe found by name, and CoreTests use these to check ladder perks by skill, recipe and
        /// tier gates with their admin and Active overrides, added item prefabs, once-per-day
        /// marks, levels published on player ZDOs, patch application that skips bad patch methods,
        /// and the Professions window's action buttons. Each test undoes the levels, inventory,
        /// time, config and patches it changed in a finally block, since the tests share one game.
        /// </summary>
        public static Player P => Player.m_localPlayer;

        /// <summary>
        /// The type name gets the core's namespace prefix and the static method is invoked with a
        /// null target; the result comes back boxed, so callers cast it.
        /// </summary>
        public static object Call(string type, string method, params object[] args) =>
            AccessTools.Method(AccessTools.TypeByName("VargheimProfessions." + type), method).Invoke(null, args);

        public static bool Has(string prof) => (bool)Call("Api", "Has", prof);

        /// <summary>
        /// LINQ First throws if no recipe named "Recipe_" plus the given name exists, failing the
        /// test at once.
        /// </summary>
        public static void Craft(string recipe) =>
            InventoryGui.instance.Craft(P, ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_" + recipe));
    }

    [Collection("Pack")]
    public class CoreTests
    {
        private static Player P => CoreUse.P;

        [Fact]
        public void LadderTakenInTheWindowGrantsPerksBySkillAndLeavingDropsThem()
        {
            try
            {
                // With Mining at 30, the perk at 25 is held, the one at 35 isn't, and PerkLevel
                // reports 30.
                Host.Profession("Mining", 30);
                Assert.True(CoreUse.Has("Mining"));
                Assert.True((bool)CoreUse.Call("Api", "HasPerk", "Mining", 25));
                Assert.False((bool)CoreUse.Call("Api", "HasPerk", "Mining", 35));
                Assert.Equal(30, (int)CoreUse.Call("Api", "PerkLevel", "Mining"));
                // The window's drawn texts mark reached perks "[x]" and the rest "[ ]".
                List<string> drawn = Host.Window();
                Assert.Contains("Level 30, taken", drawn);
                Assert.Contains(drawn, t => t.StartsWith("[x] 25 "));
                Assert.Contains(drawn, t => t.StartsWith("[ ] 35 "));

                // Pressing the leave button drops the profession, its perks and its perk level.
                Host.Window("Leave Mining");
                Assert.False(CoreUse.Has("Mining"));
                Assert.False((bool)CoreUse.Call("Api", "HasPerk", "Mining", 25));
                Assert.Equal(0, (int)CoreUse.Call("Api", "PerkLevel", "Mining"));
            }
            finally { Host.Profession("Mining", 0); }
        }

        [Fact]
        public void GatedRecipeIsRefusedBelowItsLevelAndLiftedByLevelAdminOrActiveOff()
        {
            // Binding the same section and key returns the plug-in's existing Active entry, so
            // setting Value here switches the gates.
            var active = Host.Plugin("fentetor.vargheim.professions").Config.Bind("General", "Active", true, "");
            // The kit's shared name is the plain text "Repair Kit", as the content test checks, so
            // it is counted by that name.
            int Kits() => P.GetInventory().CountItems("Repair Kit");
            void TryCraft()
            {
                Host.Give("Bronze", 1);
                Host.Give("LeatherScraps", 2);
                Host.Give("Resin", 2);
                CoreUse.Craft("VP_RepairKit");
            }
            try
            {
                // 39 is one below the kit's gate of 40, so the first craft is refused.
                Host.Profession("Blacksmithing", 39);
                TryCraft();
                Assert.Equal(0, Kits());
                P.GetSkills().CheatRaiseSkill("Blacksmithing", 40);
                TryCraft();
                Assert.Equal(1, Kits());

                // After this call the craft is expected to pass only through admin rights.
                P.GetSkills().CheatRaiseSkill("Blacksmithing", 0);
                ZNet.instance.m_adminOrHost = true;
                TryCraft();
                Assert.Equal(2, Kits());
                // Admin rights lift the gate but grant no perk.
                Assert.False((bool)CoreUse.Call("Api", "HasPerk", "Blacksmithing", 1));

                ZNet.instance.m_adminOrHost = false;
                // With Active off, the gate is lifted even without admin rights.
                active.Value = false;
                TryCraft();
                Assert.Equal(3, Kits());
            }
            finally
            {
                active.Value = true;
                ZNet.instance.m_adminOrHost = false;
                Host.Profession("Blacksmithing", 0);
                Host.ClearInventory();
            }
        }

        [Fact]
        public void TierMaterialIsRefusedBelowItsTierLevelAndMadeAtIt()
        {
            try
            {
                Host.Give("CopperOre", 2);
                Host.Give("Coal", 1);
                // 24 is one below the tier level of 25.
                Host.Profession("Mining", 24);
                CoreUse.Craft("VP_MiningT1");
                Assert.Equal(0, P.GetInventory().CountItems("Copper Flux"));
                Host.Profession("Mining", 25);
                CoreUse.Craft("VP_MiningT1");
                Assert.Equal(1, P.GetInventory().CountItems("Copper Flux"));
                // Only the successful craft uses up the ore and coal.
                Assert.Equal(0, P.GetInventory().CountItems("$item_copperore") + P.GetInventory().CountItems("$item_coal"));
            }
            finally
            {
                Host.Profession("Mining", 0);
                Host.ClearInventory();
            }
        }

        [Fact]
        public void AddedItemHasItsOwnSharedDataAndTheBaseIsUnchanged()
        {
            // Comparing the kit with BronzeNails checks that the added item got its own SharedData
            // and left the base item's name and type as they were.
            GameObject kit = ObjectDB.instance.GetItemPrefab("VP_RepairKit");
            GameObject nails = ObjectDB.instance.GetItemPrefab("BronzeNails");
            ItemDrop.ItemData.SharedData k = kit.GetComponent<ItemDrop>().m_itemData.m_shared, n = nails.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.NotSame(n, k);
            Assert.Equal("Repair Kit", k.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.Consumable, k.m_itemType);
            Assert.Equal("$item_bronzenails", n.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.Material, n.m_itemType);
            Assert.Equal("VP_RepairKit", kit.GetComponent<ItemDrop>().m_itemData.m_dropPrefab.name);
            // The added prefab must be the same object in ZNetScene and appear exactly once in
            // ObjectDB.
            Assert.Same(kit, ZNetScene.instance.GetPrefab("VP_RepairKit"));
            Assert.Single(ObjectDB.instance.m_items, g => g.name == "VP_RepairKit");
            Assert.True((bool)CoreUse.Call("Content", "IsVanillaPrefab", "BronzeNails"));
            Assert.False((bool)CoreUse.Call("Content", "IsVanillaPrefab", "VP_RepairKit"));
        }

        [Fact]
        public void UsedTodayTurnsFalseOnTheNextInGameDay()
        {
            // Kept so the finally block can put the world clock back for later tests.
            double t0 = ZNet.instance.GetTimeSeconds();
            try
            {
                CoreUse.Call("Content", "MarkUsedToday", "coretest");
                Assert.True((bool)CoreUse.Call("Content", "UsedToday", "coretest"));
                // One full day length later, the mark no longer counts as today.
                ZNet.instance.SetTime(t0 + EnvMan.instance.m_dayLengthSec);
                Assert.False((bool)CoreUse.Call("Content", "UsedToday", "coretest"));
            }
            finally
            {
                ZNet.instance.SetTime(t0);
                // MarkUsedToday's mark lives in the player's custom data under this key.
                P.m_customData.Remove("vp_day_coretest");
            }
        }

        [Fact]
        public void PerkLevelOfReadsAnotherPlayersPublishedLevel()
        {
            // Spawned at x -7000, away from every other test's area.
            Player other = World.SpawnPlayer("Astrid", new Vector3(-7000f, 0f, 0f));
            try
            {
                // The local core publishes on its own ZDO; another player's core does the same on theirs.
                Host.Profession("Mining", 42);
                // Two one-second frames give the local core time to publish the level on its ZDO.
                Host.Frames(2, 1f);
                Assert.Equal(42, P.GetComponent<ZNetView>().GetZDO().GetInt("vp_lvl_Mining"));
                other.GetComponent<ZNetView>().GetZDO().Set("vp_lvl_Mining", 42);
                Assert.Equal(42, (int)CoreUse.Call("Api", "PerkLevelOf", other, "Mining"));
                // A profession with nothing published reads as 0.
                Assert.Equal(0, (int)CoreUse.Call("Api", "PerkLevelOf", other, "Farming"));
            }
            finally
            {
                Host.Profession("Mining", 0);
                UnityEngine.Object.Destroy(other.gameObject);
                Host.Frames(2, 1f);
            }
        }

        /// <summary>
        /// One patch class with a missing target, a postfix whose parameter matches nothing in the
        /// original, and a valid postfix.
        /// </summary>
        [HarmonyPatch]
        public static class Sample
        {
            [HarmonyPatch(typeof(Player), "NoSuchMethod"), HarmonyPrefix]
            private static void Missing() { }

            [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight)), HarmonyPostfix]
            private static void BadParameter(int noSuchArgument) { }

            [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight)), HarmonyPostfix]
            private static void Good(ref float __result) { __result += 1000f; }
        }

        [Fact]
        public void SafePatchSkipsEachBadPatchMethodAndAppliesTheRest()
        {
            var h = new Harmony("tests.safepatch");
            var warnings = new List<string>();
            try
            {
                // The fourth argument is null; every warning is collected, and the test expects
                // one per bad method while the good postfix still adds its 1000.
                CoreUse.Call("SafePatch", "Apply", h, typeof(Sample), (Action<string>)warnings.Add, null);
                Assert.Equal(2, warnings.Count);
                Assert.Contains(warnings, w => w.Contains("Missing"));
                Assert.Contains(warnings, w => w.Contains("BadParameter"));
                Assert.Equal(P.m_maxCarryWeight + 1000f, P.GetMaxCarryWeight());
            }
            finally { h.UnpatchAll(h.Id); }
        }

        [Fact]
        public void ActionButtonRunsAtItsLevelAndShowsItsTextButNotBelow()
        {
            const string Button = "Field sharpening: repair my weapons";
            try
            {
                Host.Give("SwordBronze", 1);
                ItemDrop.ItemData sword = P.GetInventory().GetItem("$item_swordbronze");
                // Durability 10 marks the sword as worn, so a repair is visible.
                sword.m_durability = 10f;
                Host.Profession("Weaponsmithing", 69);
                // Host.Window presses the button and returns what is drawn; at 69 the button only
                // reports the level it needs and changes nothing.
                Assert.Contains("needs Weaponsmithing 70", Host.Window(Button));
                Assert.Equal(10f, sword.m_durability);

                P.GetSkills().CheatRaiseSkill("Weaponsmithing", 70);
                Assert.Contains("Sharpened and repaired 1 weapon.", Host.Window(Button));
                // At 70 the sword is back at full durability.
                Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
            }
            finally
            {
                Host.Profession("Weaponsmithing", 0);
                Host.ClearInventory();
            }
        }
    }
}
