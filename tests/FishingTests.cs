// Tests of WeldaVex (fishing, issue 15): the plug-in as the loader loaded it, driven through the stand-in world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

namespace Tests
{
    /// <summary>
    /// The class shares the "Pack" collection, so it never runs in parallel with the other tests
    /// that move the same player and fill the same inventory.
    /// </summary>
    [Collection("Pack")]
    public class FishingTests : IDisposable
    {
        private const string Prof = "Fishing";
        /// <summary>
        /// The tests' own lake. The player is moved here, and fish and floats are spawned along z
        /// from this spot.
        /// </summary>
        private static readonly Vector3 At = new Vector3(-3000f, 0f, 3000f);
        private readonly Player m_p = Player.m_localPlayer;
        private readonly Vector3 m_was;
        private readonly float m_stamina;
        /// <summary>
        /// The items held before the test. Dispose removes every item not in this list, which
        /// covers fish, wood and rods alike.
        /// </summary>
        private readonly List<ItemDrop.ItemData> m_had;
        /// <summary>
        /// Every object spawned through Spawn is kept here, so Dispose can destroy what is still
        /// alive.
        /// </summary>
        private readonly List<GameObject> m_made = new List<GameObject>();
        /// <summary>
        /// The number of top-left messages from before the test. Notes skips that many, so
        /// assertions see only this test's messages.
        /// </summary>
        private readonly int m_notes;

        // A well-fed angler at a lake of the tests' own, by day, the dice fixed high.
        public FishingTests()
        {
            m_was = m_p.transform.position;
            m_p.transform.position = At;
            // A copy of the list, so later pickups do not change the snapshot.
            m_had = m_p.GetInventory().GetAllItems().ToList();
            m_notes = MessageHud.instance.m_topLeft.Count;
            m_stamina = m_p.GetStamina();
            // 150 extra stamina, filled to the top, so a long fight of pulls does not run dry.
            // Dispose takes both back.
            m_p.m_baseStamina += 150f;
            m_p.AddStamina(1000f);
            EnvMan.s_forceNight = false;
            // Tests that need a perk to fire lower this roll to 0.1 or 0.4.
            Random.value = 0.9f;
        }

        public void Dispose()
        {
            // Blocking is how the tests pull on the line. It is cleared so no later frame counts
            // as a pull.
            m_p.m_blocking = false;
            foreach (GameObject go in m_made) if (go != null) UnityEngine.Object.Destroy(go);
            // Mode is a setting that outlives the test, so it goes back to Hooked before the next
            // test starts.
            Mode("Hooked");
            Host.Profession(Prof, 0);
            // This clears the Fishing level and the progress toward the next level.
            // Catch_ACleanFightIsGradedLoggedAndPaysXp and the lost-fish test read the accumulator
            // from zero.
            Xp.m_level = Xp.m_accumulator = 0f;
            // vf_log holds the fish log in the player's custom data. Removing it makes the next
            // catch count again as a new species.
            m_p.m_customData.Remove("vf_log");
            // New items are unequipped before removal, so an equipped rod does not stay in a hand
            // slot.
            foreach (ItemDrop.ItemData it in m_p.GetInventory().GetAllItems().Except(m_had).ToList()) { m_p.UnequipItem(it); m_p.GetInventory().RemoveItem(it); }
            m_p.m_baseStamina -= 150f;
            // This drains whatever stamina is above the amount saved at the start, so the player
            // leaves the test with the stamina it came in with.
            m_p.UseStamina(m_p.GetStamina() - m_stamina);
            m_p.transform.position = m_was;
            // Null hands day and night back to the game's own clock.
            EnvMan.s_forceNight = null;
            Random.InitState(Environment.TickCount);
        }

        private List<string> Notes => MessageHud.instance.m_topLeft.Skip(m_notes).ToList();
        private Skills.Skill Xp => m_p.GetSkills().GetSkill(Skills.SkillType.Fishing);
        /// <summary>
        /// Every Fish1 in the inventory, one entry per stack. The tests read each stack's m_quality
        /// as its star count.
        /// </summary>
        private List<ItemDrop.ItemData> Caught => m_p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_fish1").ToList();

        // WeldaVex's setting Minigame.Mode: Hooked, or Draravo (the plug-in's own fight).
        private static void Mode(string mode) => ((ConfigEntryBase)Host.Plugin("fentetor.vargheim.fishing").GetType().Assembly
            .GetType("WeldaVex.Minigame").GetField("ModeSetting", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).SetSerializedValue(mode);

        private GameObject Spawn(string prefab, float z)
        {
            // The spawn is made z metres north of At and recorded for Dispose.
            m_made.Add(World.Spawn(prefab, At + new Vector3(0f, 0f, z)));
            return m_made.Last();
        }

        private Fish Fish(float z, int quality = 1)
        {
            GameObject go = Spawn("Fish1", z);
            // Quality is set on the spawned drop itself, so each fish starts with the given star
            // count.
            go.GetComponent<ItemDrop>().m_itemData.m_quality = quality;
            return go.GetComponent<Fish>();
        }

        // The cast: the float lands at z and the game sets it up for its owner.
        private FishingFloat Cast(float z)
        {
            FishingFloat ff = Spawn("FishingFloat", z).GetComponent<FishingFloat>();
            // The float is set up with the player as owner. That is what later lets it hook a fish
            // for this player.
            ff.Setup(m_p, Vector3.zero, 0f, null);
            return ff;
        }

        // Cast by the fish and block: it bites.
        private FishingFloat Hook(Fish fish)
        {
            // The float lands at the fish's own z, so it sits on the fish.
            FishingFloat ff = Cast(fish.transform.position.z - At.z);
            // Holding block through the next frame makes the fish bite. The assert fails the test
            // at once if it did not.
            m_p.m_blocking = true;
            Host.Frames(1);
            Assert.True(fish.IsHooked());
            return ff;
        }

        // The fight, frame by frame: after each the player pulls (blocks) or not, from what the panel
        // drew. Returns its headline labels in the order they came.
        private List<string> Fight(Func<List<string>, bool> pull, Func<bool> until)
        {
            List<string> seen = new List<string>();
            // The 2000-frame cap ends the loop even if until never turns true, so a stuck fight
            // fails its asserts instead of hanging.
            for (int i = 0; i < 2000 && !until(); i++)
            {
                Host.Frames(1);
                // Only the first of the four headlines found in this frame's drawn text counts.
                // The array order decides which one wins if several appear.
                string label = new[] { "REEL", "GET READY", "HOLD!", "LAND IT" }.FirstOrDefault(EngineLoop.Drawn.Contains);
                // Only changes are recorded. A phase that lasts many frames appears once, and a
                // phase that returns after another appears again.
                if (label != null && label != seen.LastOrDefault()) seen.Add(label);
                // The callback sees this frame's drawn text and decides whether the player pulls
                // during the next frame.
                m_p.m_blocking = pull(EngineLoop.Drawn);
            }
            return seen;
        }

        // Every empty slot filled with wood, then `free` of them emptied.
        private void Fill(int free)
        {
            Inventory inv = m_p.GetInventory();
            while (inv.HaveEmptySlot()) Host.Give("Wood", 50);
            // The last wood stacks are removed one at a time, which leaves exactly free empty
            // slots.
            for (int i = 0; i < free; i++) inv.RemoveItem(inv.GetAllItems().Last(it => it.m_shared.m_name == "$item_wood"));
        }

        [Fact]
        public void Fight_PullingOnRedCracksTheLineTillItSnaps()
        {
            // Draravo is the plug-in's own fight, which draws the panel and the labels read by
            // Fight.
            Mode("Draravo");
            // A five-star fish, pulled on every frame, including on red.
            Fish fish = Fish(6f, 5);
            FishingFloat ff = Hook(fish);
            List<string> line = new List<string>(), creaks = new List<string>();
            List<string> seen = Fight(d =>
            {
                // Each crack label is kept once, in the order it first appeared.
                line.AddRange(d.Where(t => t.EndsWith(" cracks") || t == "snaps next!").Except(line));
                // the line's creak loops while pulling on red, and stops when the fish rests
                if (Resources.FindObjectsOfTypeAll<AudioSource>().Any(a => a.isPlaying && a.loop)) creaks.AddRange(new[] { "REEL", "HOLD!" }.Where(d.Contains).Except(creaks));
                return true;
            }, () => ff == null);
            // The fight goes through the cycle twice and never reaches LAND IT, because the line
            // snaps during the second HOLD!.
            Assert.Equal(new[] { "REEL", "GET READY", "HOLD!", "REEL", "GET READY", "HOLD!" }, seen);
            Assert.Equal(new[] { "HOLD!" }, creaks);
            // The line counts up through 0, 1 and 2 of 4 cracks, then shows "snaps next!".
            Assert.Equal(new[] { "0 of 4 cracks", "1 of 4 cracks", "2 of 4 cracks", "snaps next!" }, line);
            Assert.Contains("$msg_fishing_linebroke", MessageHud.instance.m_center);
            Assert.Contains("It got away, but you learned from the fight.", Notes);
            Assert.False(fish.IsHooked());
            // A lost fight still pays some progress toward the next level.
            Assert.True(Xp.m_accumulator > 1f);
        }

        [Fact]
        public void Fight_ACrackHealsInHalfTheTimeAtSteadyHands_ABigOneWithOneSlipLandsClean()
        {
            Host.Profession(Prof, 10);
            Mode("Draravo");
            EnvMan.s_forceNight = true;
            // The settings that change this run are level 10, night and a roll of 0.1. The fish
            // has three stars.
            Random.value = 0.1f;
            Fish fish = Fish(6f, 3);
            Hook(fish);
            float let = 0f, healed = 0f;
            Fight(d =>
            {
                // This marks the first frame that shows REEL with one crack. A crack made on red
                // starts to heal from that frame.
                if (let == 0f && d.Contains("REEL") && d.Contains("1 of 4 cracks")) let = Time.time;
                if (let > 0f && healed == 0f && d.Contains("0 of 4 cracks")) healed = Time.time;
                return true;
            }, () => EngineLoop.Drawn.Contains("LAND IT"));
            // From the first frame reeling with one crack to the first frame showing none is about
            // 3 s, within 2.9 to 3.05.
            Assert.InRange(healed - let, 2.9f, 3.05f);
            Assert.Contains("A big one!", MessageHud.instance.m_center);
            Assert.True(fish.Pickup(m_p));
            // The landed three-star fish is picked up as four stars. The single crack on the way
            // cost it nothing.
            Assert.Equal(4, Caught.Single().m_quality);
            Assert.Contains("Clean catch - one slip, the $item_fish1 keeps its size.", Notes);
        }

        [Fact]
        public void Fight_AnIdleFloatLeavesItAlone_LosingTheCatchEndsIt()
        {
            Mode("Draravo");
            Fish fish = Fish(6f);
            Hook(fish);
            // A second float cast 60 m off and left alone for 10 frames does not end the fight,
            // and the panel still shows "perfect".
            Cast(60f);
            Host.Frames(10);
            Assert.Contains("perfect", EngineLoop.Drawn);
            // Once the hooked fish is gone, the next frame draws neither the grade nor the reel
            // label.
            UnityEngine.Object.Destroy(fish.gameObject);
            Host.Frames(1);
            Assert.False(EngineLoop.Drawn.Contains("perfect") || EngineLoop.Drawn.Contains("REEL"));
        }

        [Fact]
        public void Fight_AFishLostPastTheBreakDistanceEndsIt_ItsPickupIsNotGraded()
        {
            Mode("Draravo");
            // The fish is 30 m out, and with no pulling at all the line breaks on distance. The
            // loop ends when the float is destroyed.
            Fish fish = Fish(30f);
            FishingFloat ff = Hook(fish);
            Fight(d => false, () => ff == null);
            Assert.Equal("$msg_fishing_linebroke", MessageHud.instance.m_center.Last());
            Assert.True(fish.Pickup(m_p));
            // A fish lost this way is picked up ungraded: it keeps one star, gives no note and
            // pays no progress.
            Assert.Equal(1, Caught.Single().m_quality);
            Assert.Empty(Notes);
            Assert.Equal(0f, Xp.m_accumulator);
        }

        [Fact]
        public void Catch_ACleanFightIsGradedLoggedAndPaysXp()
        {
            Host.Profession(Prof, 10);
            Mode("Draravo");
            Fish fish = Fish(6f);
            Hook(fish);
            // These flags record whether the fish ever tries to escape while green or while red is
            // showing.
            bool escapedOnGreen = false, escapedOnRed = false;
            List<string> seen = Fight(d =>
            {
                escapedOnGreen |= d.Contains("REEL") && fish.IsEscaping();
                escapedOnRed |= d.Contains("HOLD!") && fish.IsEscaping();
                // This pulls only while REEL or LAND IT is showing and holds on red. That is the
                // clean fight the grade rewards.
                return d.Contains("REEL") || d.Contains("LAND IT");
            }, () => EngineLoop.Drawn.Contains("LAND IT"));
            Assert.Equal(new[] { "REEL", "GET READY", "HOLD!", "REEL", "GET READY", "HOLD!", "LAND IT" }, seen);
            // The fish tries to escape only on red, never while reeling.
            Assert.True(!escapedOnGreen && escapedOnRed);
            Assert.Contains("perfect", EngineLoop.Drawn);

            Assert.True(fish.Pickup(m_p));
            // A perfect fight raises the fish from one star to two.
            Assert.Equal(2, Caught.Single().m_quality);
            Assert.Contains("Perfect catch! The $item_fish1 is a size bigger.", Notes);
            Assert.Contains("New species in your fish log: $item_fish1.", Notes);
            // lerp(1, 12, hook force 2 of 8) x (1 + one star x 0.5), then the perfect catch's 2
            Assert.Equal(3.75f * 1.5f + 2f, Xp.m_accumulator, 3);
            // The log window shows the species line with its best stars, followed by the totals.
            Assert.Contains("$item_fish1: 1 caught, best \u2605, 1 perfect\n\n1 species, 1 fish, 1 perfect catches.", Host.Window("Fish log"));
        }

        [Fact]
        public void Catch_TwoCracksCostAStar_NeverBelowOne()
        {
            Mode("Draravo");
            // Two rounds, with a two-star fish and then a one-star fish. Both pick up at one star,
            // so the second star is lost and the floor of one holds.
            foreach (int quality in new[] { 2, 1 })
            {
                Fish fish = Fish(6f, quality);
                Hook(fish);
                bool two = false;
                // pulls on red till the second crack, then on green only
                Fight(d =>
                {
                    two |= d.Any(t => t.StartsWith("2 of "));
                    // Until the second crack shows, the player pulls on every frame. From then on
                    // only on REEL and LAND IT.
                    return !two || d.Contains("REEL") || d.Contains("LAND IT");
                }, () => EngineLoop.Drawn.Contains("LAND IT"));
                Assert.True(fish.Pickup(m_p));
            }
            Assert.Equal(new[] { 1, 1 }, Caught.Select(i => i.m_quality));
            Assert.Contains("Sloppy catch - you pulled on red 2 times. The $item_fish1 lost a star.", Notes);
            Assert.Contains("Sloppy catch - you pulled on red 2 times. Hold on red next time.", Notes);
        }

        [Fact]
        public void Catch_FullBagStagesNothing_RefusedKeepsGrade_RetryNotGradedTwice()
        {
            // Level 45 with a roll of 0.1 makes a big catch, which adds one star.
            Host.Profession(Prof, 45);
            Random.value = 0.1f;
            Fish fish = Fish(6f);
            ItemDrop.ItemData item = fish.GetComponent<ItemDrop>().m_itemData;
            Fill(0);
            // With no free slot, the pickup is refused and the fish keeps its one star, so nothing
            // was applied in advance.
            Assert.False(fish.Pickup(m_p));
            Assert.Equal(1, item.m_quality);

            // a stack of one-star fish with room takes it in; the big catch's second star then does not fit
            item.m_shared.m_maxStackSize = 20;
            try
            {
                Fill(1);
                // Fill(1) freed one slot and this one-star fish fills it. The bag now holds only a
                // stack that could take a one-star fish.
                Host.Give("Fish1");
                Assert.False(fish.Pickup(m_p));
                // The pickup is refused, but the fish now has its second star, and a two-star fish
                // cannot join the one-star stack.
                Assert.Equal(2, item.m_quality);
                Fill(1);
                // With one slot freed again, the two-star fish goes in.
                Assert.True(fish.Pickup(m_p));
            }
            finally { item.m_shared.m_maxStackSize = 1; }
            Assert.Equal(2, Caught.Max(i => i.m_quality));
            // Exactly one "Big catch!" note, so the retried pickup was not graded a second time.
            Assert.Single(Notes, n => n == "Big catch!");
        }

        [Fact]
        public void BigCatch_OneSizeBigger()
        {
            Host.Profession(Prof, 45);
            Random.value = 0.1f;
            Assert.True(Fish(6f).Pickup(m_p));
            Assert.Contains("Big catch!", Notes);
            // Every Fish1 held has two stars.
            Assert.All(Caught, i => Assert.Equal(2, i.m_quality));
        }

        [Fact]
        public void DoubleCatch_MasterDoublesTheChance_NotIntoAFullBag()
        {
            Host.Profession(Prof, 30);
            // At level 30 a roll of 0.4 gives no second fish. At level 100 the same roll does.
            Random.value = 0.4f;
            Assert.True(Fish(6f).Pickup(m_p));
            Assert.Single(Caught);
            Host.Profession(Prof, 100);
            Assert.True(Fish(8f, 3).Pickup(m_p));
            // The double is a copy of the fish, three stars like the original.
            Assert.Equal(2, Caught.Count(i => i.m_quality == 3));
            Assert.Contains("Double catch: a second $item_fish1.", Notes);

            // With only one slot free, the pickup succeeds, but no second fish and no second note
            // come from it.
            Fill(1);
            Assert.True(Fish(10f).Pickup(m_p));
            Assert.Single(Notes, n => n.StartsWith("Double catch"));
        }

        [Fact]
        public void StrongLineAndBoatAngler_TuneTheFloat()
        {
            Host.Profession(Prof, 55);
            FishingFloat ff = Cast(6f);
            float[] got = { ff.m_pullStaminaUse, ff.m_hookedStaminaPerSec, ff.m_hookedStaminaPerSecMaxSkill, ff.m_maxDistance, ff.m_breakDistance, ff.m_range };
            // The float's values at level 55 are rounded to four places before the comparison.
            Assert.Equal(new[] { 7f, 0.7f, 0.14f, 45f, 52.5f, 15f }, got.Select(v => (float)Math.Round(v, 4)));
            Mode("Draravo");
            // In the plug-in's own fight, the float's hooked stamina drain is 0.
            Assert.Equal(0f, Cast(6f).m_hookedStaminaPerSec);
        }

        [Fact]
        public void FishFinder_ListsFishAndBaits_ThenTheNibbler()
        {
            Host.Profession(Prof, 10);
            Mode("Draravo");
            m_p.EquipItem(Host.Give("FishingRod"));
            // Thirty frames give the finder panel time to draw with the rod in hand.
            Host.Frames(30);
            Assert.Contains("nothing within 15 m", EngineLoop.Drawn);
            Fish(10f);
            Host.Frames(30);
            Assert.Contains("FISH FINDER  15 m", EngineLoop.Drawn);
            // The fish 10 m away is listed with its count and its bait.
            Assert.Contains("$item_fish1 \u00d71  \u00b7  $item_fishingbait", EngineLoop.Drawn);
            Cast(12f);
            Host.Frames(1);
            // A float cast at 12 m makes the list show that fish nibbling.
            Assert.Contains("$item_fish1 is nibbling...", EngineLoop.Drawn);
        }

        [Fact]
        public void ReadTheWater_PinsFishForAMinute()
        {
            // The map's private pin list is read by reflection, so the test can count the fish
            // pins and see them expire.
            List<Minimap.PinData> pins = (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Minimap.instance);
            Host.Profession(Prof, 65);
            // At level 65 the search reaches 160 m. At 50 it reaches 80 m, so the fish at 120 m is
            // not found.
            Assert.Contains("No fish within 160 m.", Host.Window("Read the water"));
            Host.Profession(Prof, 50);
            Fish(120f);
            Assert.Contains("No fish within 80 m.", Host.Window("Read the water"));
            Host.Profession(Prof, 65);
            Fish(30f);
            // Back at 65, the fish at 120 m and the one at 30 m are both pinned.
            Assert.Contains("2 fish marked on the map for a minute.", Host.Window("Read the water"));
            Assert.Equal(2, pins.Count(p => p.m_name == "$item_fish1"));
            // A 61 s frame passes the minute, and the pins are gone.
            Host.Frames(1, 61f);
            Assert.DoesNotContain(pins, p => p.m_name == "$item_fish1");

            Minimap map = Minimap.instance;
            // With no map instance, the window answers "Not in game." The finally block restores
            // the map.
            Minimap.instance = null;
            try { Assert.Contains("Not in game.", Host.Window("Read the water")); }
            finally { Minimap.instance = map; }
        }

        [Fact]
        public void RoeKeeper_OneExtra()
        {
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_VP_FishingT0");
            Host.Profession(Prof, 75);
            Host.Give("Fish1", 2);
            // Level 75 with a roll of 0.1 makes Roe keeper add one to the craft's output. The
            // inventory ends with two Fish Oil.
            Random.value = 0.1f;
            InventoryGui.instance.Craft(m_p, recipe);
            Assert.Equal(2, m_p.GetInventory().CountItems("Fish Oil"));
            Assert.Contains("Roe keeper: one extra.", Notes);
        }

        [Fact]
        public void Hooked_SessionTunedByLevel_SkippedInTheOwnFight()
        {
            // The session type lives in the Hooked assembly. It is found by assembly name, so
            // nothing here is compiled against it.
            Type session = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "Hooked").GetType("Hooked.Fishing.FishingSession");
            Host.Profession(Prof, 65);
            Fish fish = Fish(6f);
            Hook(fish);
            // The active session is read through dynamic, so its fields can be used without
            // compiling against Hooked.
            dynamic s = session.GetProperty("Active").GetValue(null);
            // level 65: speed x0.51 (floored at 15), thrash x0.38, bar +62.4 and Deep line's 16
            float[] got = { s.baseDifficulty, s.Bar.Difficulty, s.Bar.BarHeight, s.Bar.WanderScale, s.preset.Escape };
            Assert.Equal(new[] { 10.2f, 15f, 96f + 65f + 62.4f + 16f, 0.51f, 0.38f }, got.Select(v => (float)Math.Round(v, 3)));
            // landed, its session is over: the own fight's bite starts none and leaves it as it was
            Assert.True(fish.Pickup(m_p));
            Mode("Draravo");
            // In Draravo mode, a new bite starts no Hooked session. The old session object keeps
            // the bar height it had at level 65.
            Hook(Fish(40f));
            Assert.Null(session.GetProperty("Active").GetValue(null));
            Assert.Equal(96f + 65f + 62.4f + 16f, (float)s.Bar.BarHeight, 3);
        }
    }
}
