// VargheimMysticCrafting (issue 10), Plugin.cs: gem gates, the gem furnace, the socket cap,
// Appraiser and Attuned focus, Master cutter; with the jewelcrafting mod's stand-in loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    // What both Alchemist test classes share: count, craft, call the jewelcrafting mod, reset.
    internal static class Alch
    {
        /// <summary>
        /// These are tests for the Jewelcrafting profession's gem and crafting perks; the game's
        /// messages call the profession Alchemist. Alch gathers the shortcuts the tests use: the
        /// local player, inventory and message lists, counting by prefab, crafting by recipe name,
        /// reflection calls into the mod, and Reset. Each test raises the level, gives items,
        /// crafts or calls the mod, then asserts on counts, center messages or item data. Dispose
        /// calls Reset so the level, inventory, status effects, admin flag and messages start clean
        /// for the next test in the Pack collection.
        /// </summary>
        public const string Prof = "Jewelcrafting";
        public static Player P => Player.m_localPlayer;
        public static Inventory Inv => P.GetInventory();
        public static List<string> Center => MessageHud.instance.m_center;
        public static List<string> Notes => MessageHud.instance.m_topLeft;

        /// <summary>
        /// Counts by drop prefab name and sums the stacks; items without a drop prefab are skipped
        /// rather than throwing.
        /// </summary>
        public static int Count(string prefab) => Inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// List.Find gives null when no recipe is named Recipe_&lt;item&gt;.
        /// </summary>
        public static void Craft(string item) => InventoryGui.instance.Craft(P, ObjectDB.instance.m_recipes.Find(x => x.name == "Recipe_" + item));

        // Calls the jewelcrafting mod the way its own UI would.
        public static object Jc(string type, string method, params object[] args) => AccessTools.Method(AccessTools.TypeByName("Jewelcrafting." + type), method).Invoke(null, args);

        // A time step long enough for throttled messages to show again.
        public static void Later() => Host.Frames(1, 3.5f);

        public static void Reset()
        {
            Host.Profession(Prof, 0);
            Host.Profession("Building", 0);
            // The skill is looked up by the absolute stable hash of the profession name, and its
            // accumulator is zeroed so experience gained here is not carried over.
            P.GetSkills().GetSkill((Skills.SkillType)Math.Abs(Prof.GetStableHashCode())).m_accumulator = 0f;
            Host.ClearInventory();
            P.m_customData.Remove("vp_day_vp_panacea");
            // Status effects are removed by the stable hash of each space-separated name.
            foreach (string se in "VP_KitCooldown VP_PotionCooldown VP_FieldDressing Potion_poisonresist Poison VP_DraughtOfVigour VP_DeepBreath VP_StarWard VP_WarriorsDraught VP_NemesisBane VP_LoxVitality VP_Nightsight".Split(' '))
                P.GetSEMan().RemoveStatusEffect(se.GetStableHashCode());
            P.SetHealth(P.GetMaxHealth());
            // m_adminOrHost is the bypass the gate tests turn on; left true, it would lift the
            // gates in later tests.
            ZNet.instance.m_adminOrHost = false;
            Center.Clear();
            Notes.Clear();
            UnityEngine.Random.InitState(Environment.TickCount);
        }
    }

    [Collection("Pack")]
    public class MysticCraftingTests : IDisposable
    {
        public void Dispose() => Alch.Reset();

        [Fact]
        public void GemGatesHoldAdvancedCutsBelow35AndMergedGemsBelow50ButNotDiscoveryOrBypass()
        {
            // 4 Simple_Red are enough for two Advanced_Red crafts, and the count is 0 after both.
            Host.Give("Simple_Red", 4);
            Host.Profession(Alch.Prof, 34);
            // HaveRequirements is still true at 34, so the gate leaves discovery alone and acts on
            // the craft, which then yields nothing.
            Assert.True(Alch.P.HaveRequirements(ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_Advanced_Red"), true, 1, 1));
            Alch.Craft("Advanced_Red");
            Assert.Equal(0, Alch.Count("Advanced_Red"));

            // With admin or host on, the level gate is bypassed.
            ZNet.instance.m_adminOrHost = true;
            Alch.Craft("Advanced_Red");
            Assert.Equal(1, Alch.Count("Advanced_Red"));
            ZNet.instance.m_adminOrHost = false;

            Host.Profession(Alch.Prof, 35);
            Alch.Craft("Advanced_Red");
            Assert.Equal(2, Alch.Count("Advanced_Red"));
            Assert.Equal(0, Alch.Count("Simple_Red"));

            // Merged_Red needs 50: nothing is made at 49 and one is made at 50.
            Host.Give("Perfect_Red", 2);
            Host.Profession(Alch.Prof, 49);
            Alch.Craft("Merged_Red");
            Assert.Equal(0, Alch.Count("Merged_Red"));
            Host.Profession(Alch.Prof, 50);
            Alch.Craft("Merged_Red");
            Assert.Equal(1, Alch.Count("Merged_Red"));
        }

        [Fact]
        public void GemFurnaceRefusesALockedGemAndTakesTheFirstUnlockedOne()
        {
            // Destroyed in finally even when an assert fails.
            Smelter furnace = World.Spawn("JC_Gemstone_Furnace", new Vector3(300f, 0f, 0f)).GetComponent<Smelter>();
            try
            {
                // Waits past the message throttle so the refusal is shown.
                Alch.Later();
                Host.Profession(Alch.Prof, 35);
                ItemDrop.ItemData advanced = Host.Give("Advanced_Red");
                Host.Give("Simple_Red");
                // At 35 the furnace refuses the advanced gem, says that refining it needs 55, and
                // leaves the gem in the inventory.
                Assert.False(furnace.OnAddOre(null, Alch.P, advanced));
                Assert.Contains("You need Alchemist 55 to refine that gem.", Alch.Center);
                Assert.Equal(1, Alch.Count("Advanced_Red"));

                // No item given: Advanced_Red (locked, listed first) is passed over for Simple_Red.
                Assert.True(furnace.OnAddOre(null, Alch.P, null));
                Assert.Equal(0, Alch.Count("Simple_Red"));
                Assert.Equal(1, Alch.Count("Advanced_Red"));
            }
            finally { UnityEngine.Object.Destroy(furnace.gameObject); }
        }

        [Fact]
        public void SocketCapFollowsTheLevelAndLiftsUnderBypass()
        {
            ItemDrop.ItemData sword = Host.Give("SwordBronze");
            // A local function so each call runs AddSocket again on the same sword.
            bool Add() => (bool)Alch.Jc("GemStones", "AddSocket", sword);
            Alch.Later();
            // With no level one socket is allowed: the first add works and the second fails.
            Assert.True(Add());
            Assert.False(Add());
            Assert.Contains("You can add 1 socket at your Alchemist level.", Alch.Center);

            Host.Profession(Alch.Prof, 35);
            Assert.True(Add());
            Assert.False(Add());
            // The refusal just above came too soon after the earlier message; after Later, the
            // same refusal shows the two-socket text.
            Alch.Later();
            Assert.False(Add());
            Assert.Contains("You can add 2 sockets at your Alchemist level.", Alch.Center);

            // Under bypass a third socket is added, a fourth is still refused, and the stored
            // value holds three empty comma-separated entries.
            ZNet.instance.m_adminOrHost = true;
            Assert.True(Add());
            Assert.False(Add());
            Assert.Equal(",,", sword.m_customData["org.bepinex.plugins.jewelcrafting#Jewelcrafting.Sockets"]);
        }

        [Fact]
        public void AppraiserFillsFusionBoxesAQuarterFaster()
        {
            ItemDrop.ItemData box = Host.Give("JC_Fusion_Box");
            Host.Profession(Alch.Prof, 74);
            // The same progress { 4, 2 } adds 6 at level 74 and 7.5 at 75, which is 6 × 1.25.
            Alch.Jc("FusionBoxSetup", "IncreaseBoxProgress", box, new[] { 4f, 2f });
            Host.Profession(Alch.Prof, 75);
            Alch.Jc("FusionBoxSetup", "IncreaseBoxProgress", box, new[] { 4f, 2f });
            Assert.Equal(6f + 7.5f, (float)Alch.Jc("FusionBoxSetup", "Progress", box), 3);
        }

        [Fact]
        public void AttunedStaffsCostLessEitrAndSaySo()
        {
            // Enough materials for both crafts.
            Host.Give("YggdrasilWood", 40);
            Host.Give("SurtlingCore", 32);
            Host.Profession(Alch.Prof, 59);
            Alch.Craft("StaffFireball");
            Host.Profession(Alch.Prof, 60);
            Alch.Craft("StaffFireball");
            // The staff made at 59 comes first in the inventory and has no vp_attuned.
            var staffs = Alch.Inv.GetAllItems().Where(i => i.m_dropPrefab.name == "StaffFireball").ToList();
            Assert.False(staffs[0].m_customData.ContainsKey("vp_attuned"));
            ItemDrop.ItemData staff = staffs[1];
            // vp_attuned holds the crafter's name, and the tooltip repeats it.
            Assert.Equal("Player", staff.m_customData["vp_attuned"]);
            Assert.Contains("Attuned</color>: 10% less eitr. Made by Player", ItemDrop.ItemData.GetTooltip(staff, 1, false, 0f));

            Alch.P.UseItem(Alch.Inv, staff, true);
            Alch.P.AddStamina(100f);
            Assert.True(Alch.P.StartAttack(null, false));
            // The attack's eitr is read from the private m_currentAttack field; 18 is the cost
            // after the 10% cut, so 20 before it.
            Assert.Equal(18f, Traverse.Create(Alch.P).Field("m_currentAttack").GetValue<Attack>().GetAttackEitr(), 3);
        }

        [Fact]
        public void MasterCutterTurnsOneSimpleGemInTenPerfect()
        {
            Host.Profession(Alch.Prof, 100);
            Host.Give("Uncut_Red_Stone", 2);
            // Roll 0.05 turns the craft into a Perfect_Red. The second craft at 0.1 gives the
            // plain gem, so the chance lies between 0.05 and 0.1.
            UnityEngine.Random.value = 0.05f;
            Alch.Craft("Simple_Red");
            Assert.Equal(0, Alch.Count("Simple_Red"));
            Assert.Equal(1, Alch.Count("Perfect_Red"));
            Assert.Contains("Master cutter: a perfect gem!", Alch.Center);

            UnityEngine.Random.value = 0.1f;
            Alch.Craft("Simple_Red");
            Assert.Equal(1, Alch.Count("Simple_Red"));
            Assert.Equal(1, Alch.Count("Perfect_Red"));
        }
    }
}
