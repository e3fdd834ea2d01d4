// Tests of PelvoTro (issue 11, ranching): each job through the loaded plug-in, played on the stand-in world.
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static Tests.FarmingTests;

namespace Tests
{
    /// <summary>
    /// Tests the ranching perks on live creatures. Each test sets a Ranching level, spawns tame or
    /// wild animals near x = 11000, steps frames or the clock, and asserts on pregnancy, taming,
    /// damage, drops, mount speeds and crafting. Beast spawns and tames, Setting reaches the
    /// plug-in's Perks config, Craft supplies a recipe's materials and reports whether the product
    /// count grew, and NextDay moves the clock just past the next day's start. Dispose resets the
    /// level, dismounts, restores the time offset and clears the area with CleanUp; CleanUp, Count,
    /// Near and Season come in through the static using of FarmingTests.
    /// </summary>
    [Collection("Pack")]
    public class RanchingTests : IDisposable
    {
        private static readonly Vector3 At = new Vector3(11000f, 0f, 0f);
        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// The time offset from before the test; Dispose puts it back after NextDay has moved the
        /// clock.
        /// </summary>
        private readonly double m_time = ZNet.instance.m_timeOffset;

        public RanchingTests() => Me.transform.position = At;

        public void Dispose()
        {
            Host.Profession("Ranching", 0);
            Me.StopDoodadControl();
            Me.transform.position = Vector3.zero;
            ZNet.instance.m_timeOffset = m_time;
            CleanUp(At);
        }

        /// <summary>
        /// tame false leaves the animal wild, for use as a breeding partner or a taming target.
        /// </summary>
        private static Character Beast(string prefab, float dx, bool tame = true)
        {
            var c = World.Spawn(prefab, At + new Vector3(dx, 0f, 0f)).GetComponent<Character>();
            c.SetTamed(tame);
            return c;
        }

        /// <summary>
        /// Binding the same section and key returns the plug-in's existing entry, so the default
        /// and empty description given here do not replace its value.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string key) =>
            Host.Plugin("fentetor.vargheim.ranching").Config.Bind("Perks", key, default(T), "");

        private static bool Craft(string item)
        {
            // Single throws if the recipe is missing or duplicated. Materials are given first, so
            // the result shows only whether the gate allows the craft.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_" + item);
            foreach (var r in recipe.m_resources) Me.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount);
            // Counts are compared by the item's shared name before and after the craft.
            int had = Me.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name);
            InventoryGui.instance.Craft(Me, recipe);
            return Me.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name) > had;
        }

        [Fact]
        public void TannedHideIsCraftedAt35AndRefusedBelow()
        {
            // Refused at 34; at 35 one craft gives 2 Tanned Hide.
            Host.Profession("Ranching", 34);
            Assert.False(Craft("VP_TannedHide"));
            Me.GetSkills().CheatRaiseSkill("Ranching", 35);
            Assert.True(Craft("VP_TannedHide"));
            Assert.Equal(2, Count("Tanned Hide"));
        }

        [Fact]
        public void StockmanGatesAreSetAgainOnEverySettingChange()
        {
            // Both values are saved and restored in finally, so a failing assert cannot leave the
            // gates changed.
            var items = Setting<string>("RancherCraftedItems");
            var level = Setting<int>("StockmanLevel");
            string was = items.Value;
            int lv = level.Value;
            Host.Profession("Ranching", 30);
            try
            {
                items.Value = was + ",VP_TannedHide";       // gated at Stockman's 25 now
                Assert.True(Craft("VP_TannedHide"));
                // Raising StockmanLevel to 35, above the player's 30, takes the hide away again,
                // so the gates are applied again when either setting changes.
                level.Value = 35;
                Assert.False(Craft("VP_TannedHide"));
            }
            finally
            {
                items.Value = was;
                level.Value = lv;
            }
        }

        [Fact]
        public void PartnerRangeIsAtLeastFiveMetres()
        {
            var mum = Beast("Boar", 0f);
            // The wild partner stands 4 m away, within the at-least-5 m range; a low roll makes
            // the mother pregnant in one frame.
            Beast("Boar", 4f, false);
            UnityEngine.Random.value = 0.1f;
            Host.Frames(1);
            Assert.True(mum.GetComponent<Procreation>().IsPregnant());
        }

        [Fact]
        public void StockmanTamesAModdedCreatureOnlyWithARancherNear()
        {
            var horse = Beast("Boar", 2f, false);
            // Renamed, the boar is treated as a modded creature.
            horse.name = "rae_Horse(Clone)";
            var tameable = horse.GetComponent<Tameable>();
            Assert.Contains("Needs a Rancher (level 25) nearby to tame", tameable.GetHoverText());
            // With no Rancher of 25 near, Tame fails and the center message gives the reason.
            tameable.Tame();
            Assert.False(horse.IsTamed());
            Assert.StartsWith("It won't settle: a Rancher of level 25", MessageHud.instance.m_center.Last());

            var boar = Beast("Boar", 4f, false);        // the game's own creatures: anyone tames them
            boar.GetComponent<Tameable>().Tame();
            Assert.True(boar.IsTamed());

            // At 25 the local player is the Rancher the modded creature needs.
            Host.Profession("Ranching", 25);
            Assert.DoesNotContain("Needs a Rancher", tameable.GetHoverText());
            tameable.Tame();
            Assert.True(horse.IsTamed());
        }

        [Fact]
        public void GentleHandCutsDamageToATamedAnimal()
        {
            Host.Profession("Ranching", 35);
            var boar = Beast("Boar", 3f);
            var hit = new HitData();
            hit.m_damage.m_slash = 20f;
            // The hit has no attacker, so the cut does not depend on who strikes.
            boar.Damage(hit);
            Assert.Equal(83f, boar.GetHealth(), 3);
        }

        [Fact]
        public void HerdBreederBreedsAndRaisesFasterAndBloodlineAddsAStar()
        {
            Host.Profession("Ranching", 100);
            var mum = Beast("Boar", 0f).GetComponent<Procreation>();
            Beast("Boar", 2f, false);
            UnityEngine.Random.value = 0.6f;            // above the chance of 0.5, below 0.5 / 0.75
            Host.Frames(1);
            Assert.True(mum.IsPregnant());
            // The prefab's chance and duration fields still read 0.5 and 60, so the faster rates
            // do not change these fields.
            Assert.Equal(0.5f, mum.m_pregnancyChance);
            Assert.Equal(60f, mum.m_pregnancyDuration);

            // Roll 0.05 lets Bloodline add a star, so the piggy is level 2.
            UnityEngine.Random.value = 0.05f;
            Host.Frames(1, 46f);                        // past 0.75 x 60 s
            var piggy = Assert.Single(Near<Character>("Boar_piggy", At, 3f));
            Assert.Equal(2, piggy.GetLevel());
            Vector3 young = piggy.transform.position;
            Host.Frames(1);
            // A frame after birth m_growTime still reads 60; 46 s later (past 45) the piggy has
            // become a level-2 Boar at the same spot.
            Assert.Equal(60f, piggy.GetComponent<Growup>().m_growTime);
            Host.Frames(1, 46f);
            // Unity's overloaded == reports the destroyed piggy as null.
            Assert.True(piggy == null);
            Assert.Equal(2, Near<Character>("Boar", young, 0.1f).Single().GetLevel());
        }

        [Fact]
        public void WinterHerdBreedsInWinterOnlyNearARancher()
        {
            Season("Winter");
            Host.Profession("Ranching", 25);
            var near = Beast("Boar", 0f).GetComponent<Procreation>();
            Beast("Boar", 2f, false);
            // The pair 40 m off, away from the Rancher, does not breed at the same roll.
            var far = Beast("Boar", 40f).GetComponent<Procreation>();
            Beast("Boar", 42f, false);
            UnityEngine.Random.value = 0.2f;            // below 0.5 x 0.5
            Host.Frames(1);
            Assert.True(near.IsPregnant());
            Assert.False(far.IsPregnant());
        }

        /// <summary>
        /// Jumps to the start of the next day plus into seconds. For example, a day length of 1200
        /// and a time of 3000 give floor(2.5) + 1 = 3, so 3600 + 10 = 3610.
        /// </summary>
        private static void NextDay(double into = 10)
        {
            double len = EnvMan.instance.m_dayLengthSec, now = ZNet.instance.GetTimeSeconds();
            ZNet.instance.SetTime((Math.Floor(now / len) + 1) * len + into);
        }

        [Fact]
        public void MilkmaidGivesEachAnimalsDropOncePerDay()
        {
            Host.Profession("Ranching", 50);
            // A fresh day, so a gift already taken earlier that day cannot block this one.
            NextDay();
            var boar = Beast("Boar", 3f);
            Host.Frames(1, 20.1f);                      // the scan runs every 20 s
            Assert.Equal(1, Count("$item_rawmeat"));
            Assert.Contains("Milkmaid: 1 animal gave you something today.", MessageHud.instance.m_topLeft);
            // A second scan on the same day gives nothing more; after NextDay the boar gives
            // again.
            Host.Frames(1, 20.1f);
            Assert.Equal(1, Count("$item_rawmeat"));
            NextDay();
            Host.Frames(1, 20.1f);
            Assert.Equal(2, Count("$item_rawmeat"));
        }

        [Fact]
        public void MilkmaidDropsTheGiftWhenTheInventoryIsFull()
        {
            Host.Profession("Ranching", 50);
            NextDay();
            // 50 × 32 Stone fill the inventory, so the meat lands as a drop 1 m above the boar.
            Host.Give("Stone", 50 * 32);
            var boar = Beast("Boar", 3f);
            Host.Frames(1, 20.1f);
            Assert.Equal(0, Count("$item_rawmeat"));
            Assert.Single(Near<ItemDrop>("RawMeat", boar.transform.position + Vector3.up, 0.1f));
        }

        [Fact]
        public void TrailRiderSpeedsUpTheRiddenMountUntilDismount()
        {
            Host.Profession("Ranching", 60);
            var lox = Beast("Lox", 3f);
            var saddle = lox.GetComponentInChildren<Sadle>();
            Assert.True(saddle.Interact(Me, false, false));
            Host.Frames(1, 0.6f);                       // the plug-in's Update runs every 0.5 s
            // Riding at 60 raises run, walk and swim speed and saddle stamina and regen by 15%: 7
            // → 8.05, 100 → 115, 10 → 11.5.
            Assert.Equal(7f * 1.15f, lox.m_runSpeed, 3);
            Assert.Equal(2f * 1.15f, lox.m_speed, 3);
            Assert.Equal(2f * 1.15f, lox.m_swimSpeed, 3);
            Assert.Equal(115f, saddle.m_maxStamina, 3);
            Assert.Equal(11.5f, saddle.m_staminaRegen, 3);

            Me.StopDoodadControl();
            Host.Frames(1, 0.6f);
            // After dismounting, the base values come back exactly.
            Assert.Equal(new[] { 7f, 2f, 2f, 100f, 10f }, new[] { lox.m_runSpeed, lox.m_speed, lox.m_swimSpeed, saddle.m_maxStamina, saddle.m_staminaRegen });
        }

        [Fact]
        public void ButcherAddsMeatAndHidesFromATamedAnimal()
        {
            Host.Profession("Ranching", 75);
            var boar = Beast("Boar", 3f);
            Vector3 drops = boar.transform.position + Vector3.up;
            var hit = new HitData();
            hit.m_damage.m_slash = 1000f;
            hit.SetAttacker(Me);
            // At 75, killing a tamed boar with the player as attacker gives 2 meat, 2 scraps and
            // one trophy.
            UnityEngine.Random.value = 0.05f;           // every drop rolls, one of each, and the extra
            boar.Damage(hit);
            Assert.Equal(2, Near<ItemDrop>("RawMeat", drops, 0.1f).Count);
            Assert.Equal(2, Near<ItemDrop>("LeatherScraps", drops, 0.1f).Count);
            Assert.Single(Near<ItemDrop>("TrophyBoar", drops, 0.1f));
        }
    }
}
