// Tests of ZalteNor (issue 14): cooking, through the loaded plug-in and the stand-in game.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Exercises the cooking plug-in through the game's own crafting, cooking-station, eating and
    /// pickup calls, checking the cook tag written into each dish's custom data and what that tag
    /// does when the dish is eaten. Every test runs inside Run, which sets the Cooking level first
    /// and, even on failure, resets level, inventory, foods, Rested, group and position, so tests
    /// sharing the collection start alike. Dish builds tagged dishes directly, so eating tests
    /// don't depend on crafting, while CraftJam and CookMeat go through the real paths that must
    /// write the tag.
    /// </summary>
    [Collection("Pack")]
    public class CookingTests
    {
        /// <summary>
        /// Item name tokens, as GetItem and CountItems match them, for the dishes these tests make.
        /// </summary>
        private const string Jam = "$item_queensjam", Meat = "$item_cookedmeat";
        /// <summary>
        /// 5000 m along x keeps spawned stations, benches and dropped items clear of the origin,
        /// where Run puts the player back.
        /// </summary>
        private static readonly Vector3 Far = new Vector3(5000f, 0f, 0f);
        private static Player P => CoreUse.P;
        private static Inventory Inv => P.GetInventory();

        // Cleans what each test may leave: profession, inventory, foods, Rested, group, notes.
        private static void Run(int level, Action test)
        {
            try
            {
                // Cleared first so the message assertions only see what this test's actions
                // printed.
                MessageHud.instance.m_topLeft.Clear();
                Host.Profession("Cooking", level);
                test();
            }
            finally
            {
                // Level 0 drops the profession again, so the next test's Run sets its own level
                // from nothing.
                Host.Profession("Cooking", 0);
                Host.ClearInventory();
                P.GetFoods().Clear();
                P.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested);
                // With no names, CreateGroup gets an empty array, which resets the group that the
                // camp cook tests form.
                Group();
                P.transform.position = Vector3.zero;
            }
        }

        /// <summary>
        /// The groups API is reached by reflection; wrapping names in a new object array passes the
        /// whole string array as CreateGroup's single argument instead of spreading it as the
        /// parameter list.
        /// </summary>
        private static void Group(params string[] names) =>
            AccessTools.Method(AccessTools.TypeByName("Groups.API"), "CreateGroup").Invoke(null, new object[] { names });

        /// <summary>
        /// Null when the item has no "vp_cook" entry, which is how the tests tell an untagged item
        /// from a tagged one.
        /// </summary>
        private static string Tag(ItemDrop.ItemData i) => i.m_customData.TryGetValue("vp_cook", out string t) ? t : null;

        /// <summary>
        /// The failed-craft test shows the raspberries alone don't make the jam, so both gifts are
        /// needed for one craft.
        /// </summary>
        private static void CraftJam()
        {
            Host.Give("Raspberry", 8);
            Host.Give("Blueberries", 6);
            CoreUse.Craft("QueensJam");
        }

        // A dish as another cook's (or this one's) tag leaves it, in the inventory.
        private static ItemDrop.ItemData Dish(string prefab, string tag)
        {
            // Cloning keeps the test from changing the prefab's own ItemData; the prefab is set as
            // drop prefab so the dish can later be dropped into the world, as the stacking test
            // does.
            ItemDrop.ItemData d = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            if (tag != null) d.m_customData["vp_cook"] = tag;
            // AddItem fails on a full inventory; asserting here stops a test early instead of
            // checking a dish that never arrived.
            Assert.True(Inv.AddItem(d));
            return d;
        }

        /// <summary>
        /// The assertion fails the test if the player refuses the food, so later checks never read
        /// a meal that wasn't eaten.
        /// </summary>
        private static void Eat(ItemDrop.ItemData d) => Assert.True(P.UseItem(null, d, true));

        // Raw meat on the station, cooked, then taken off by the local player.
        private static CookingStation CookMeat()
        {
            // The station is spawned at Far; the first Interact puts the raw meat on, and after
            // world time is moved 11 s on, the second Interact takes the cooked meat off, which is
            // the step that tags it.
            CookingStation st = World.Spawn("piece_cookingstation", Far).GetComponent<CookingStation>();
            Host.Give("RawMeat", 1);
            Assert.True(st.Interact(P, false, false));
            ZNet.instance.SetTime(ZNet.instance.GetTimeSeconds() + 11.0);
            Assert.True(st.Interact(P, false, false));
            return st;
        }

        [Fact]
        public void CraftedDishCarriesTheCooksTagAndTooltip() => Run(75, () =>
        {
            // At level 75 the crafted jam carries all three letters, and the tooltip lists the
            // matching three effects plus the signature bonus.
            CraftJam();
            ItemDrop.ItemData jam = Inv.GetItem(Jam);
            Assert.Equal(1, jam.m_stack);
            Assert.Equal("PCS|Player", Tag(jam));
            Assert.Contains("Cooked by Player</color>: lasts 20% longer, camp cook, signature dish, +10%", ItemDrop.ItemData.GetTooltip(jam, 1, false, 0f));
        });

        [Fact]
        public void NonFoodAndUntaggedItemsGetNoTagAndNoTooltipLine() => Run(75, () =>
        {
            // A sword is not food, so crafting it writes no tag; the Raspberry dish is food but
            // untagged, so neither gets a "Cooked by" line.
            Host.Give("Bronze", 8);
            Host.Give("Wood", 2);
            CoreUse.Craft("SwordBronze");
            ItemDrop.ItemData sword = Inv.GetItem("$item_swordbronze");
            Assert.Null(Tag(sword));
            Assert.DoesNotContain("Cooked by", ItemDrop.ItemData.GetTooltip(sword, 1, false, 0f));
            Assert.DoesNotContain("Cooked by", ItemDrop.ItemData.GetTooltip(Dish("Raspberry", null), 1, false, 0f));
        });

        [Fact]
        public void DishTakenOffACookingStationIsTagged() => Run(60, () =>
        {
            // At level 60 the station dish gets "PC" with no S, where level 75 in the crafting
            // test gives "PCS".
            CookingStation st = CookMeat();
            try
            {
                ItemDrop.ItemData meat = Inv.GetItem(Meat);
                Assert.Equal(1, Inv.CountItems(Meat));
                Assert.Equal("PC|Player", Tag(meat));
            }
            finally { UnityEngine.Object.Destroy(st.gameObject); }
        });

        [Fact]
        public void PreservedFoodBurnsTwentyPercentLonger() => Run(40, () =>
        {
            // 720 is 600 × 1.2, so the test expects a 600 s base burn lengthened by 20% for a dish
            // carrying P.
            Eat(Dish("CookedMeat", "P|Player"));
            Assert.Equal(720f, P.GetFoods().Single().m_time);
        });

        [Fact]
        public void CampCookRestsAGroupMemberNearAStationAndAddsToRested() => Run(60, () =>
        {
            // The bench stands 20 m from the player, near enough to count as a station.
            P.transform.position = Far;
            GameObject bench = World.Spawn("piece_workbench", Far + new Vector3(20f, 0f, 0f));
            try
            {
                Group("Player", "Astrid");
                // A group member's camp-cook dish starts Rested at 600 s and prints the camp cook
                // note.
                Eat(Dish("CookedMeat", "C|Astrid"));
                Assert.Equal(600f, P.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested).m_ttl);
                Assert.Contains("Camp cook: Astrid's food keeps you rested longer.", MessageHud.instance.m_topLeft);
                // A second camp-cook dish, here tagged by the player, adds another 600 s, giving
                // 1200; the player's own tag counts like a member's.
                Eat(Dish("QueensJam", "C|Player"));
                Assert.Equal(1200f, P.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested).m_ttl);
            }
            finally { UnityEngine.Object.Destroy(bench); }
        });

        [Fact]
        public void CampCookGivesNoRestForAnOutsidersFoodOrFarFromStations() => Run(60, () =>
        {
            P.transform.position = Far;
            GameObject bench = World.Spawn("piece_workbench", Far + new Vector3(20f, 0f, 0f));
            try
            {
                Group("Player", "Astrid");
                // The cook of this dish is not in the group, so no Rested starts.
                Eat(Dish("CookedMeat", "C|Bjorn"));
                Assert.Null(P.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested));
                // Now 40 m from the bench, the player gets nothing even from a member's dish.
                P.transform.position = Far - new Vector3(20f, 0f, 0f);
                Eat(Dish("QueensJam", "C|Astrid"));
                Assert.Null(P.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested));
            }
            finally { UnityEngine.Object.Destroy(bench); }
        });

        [Fact]
        public void SignatureDishAddsTenPercentOfItsFoodValues() => Run(75, () =>
        {
            Eat(Dish("CookedMeat", "S|Player"));
            P.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            // Both totals are expected to rise by the same 22 over the base values.
            Assert.Equal(25f + 22f, hp, 3);
            Assert.Equal(50f + 22f, stamina, 3);
            Assert.Equal(0f, eitr);
        });

        [Fact]
        public void FeastDoublesACraftedAndAStationDishWithOneTag() => Run(90, () =>
        {
            // At level 90 one craft yields a single stack of two jams with one tag and a feast
            // message.
            CraftJam();
            ItemDrop.ItemData jam = Inv.GetItem(Jam);
            Assert.Equal(2, Inv.CountItems(Jam));
            Assert.Equal(2, jam.m_stack);
            Assert.Equal("PCS|Player", Tag(jam));
            Assert.Contains("Feast: doubled.", MessageHud.instance.m_topLeft);

            CookingStation st = CookMeat();
            try
            {
                ItemDrop.ItemData meat = Inv.GetItem(Meat);
                // The station dish is doubled as well and keeps the same single tag.
                Assert.Equal(2, meat.m_stack);
                Assert.Equal("PCS|Player", Tag(meat));
            }
            finally { UnityEngine.Object.Destroy(st.gameObject); }
        });

        // Putting raw food on takes no dish off, so food picked up after it is not the cook's.
        [Fact]
        public void RawFoodPutOnAStationTagsAndDoublesNoDishPickedUpAfter() => Run(90, () =>
        {
            // A cooked meat lying on the ground at the station is picked up right after raw meat
            // is put on; since nothing was taken off the station, it must stay untagged and
            // undoubled.
            CookingStation st = World.Spawn("piece_cookingstation", Far).GetComponent<CookingStation>();
            ItemDrop.ItemData other = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData.Clone();
            other.m_dropPrefab = ObjectDB.instance.GetItemPrefab("CookedMeat");
            ItemDrop lying = ItemDrop.DropItem(other, 1, Far, Quaternion.identity);
            try
            {
                Host.Give("RawMeat", 1);
                Assert.True(st.Interact(P, false, false));
                Assert.True(P.Pickup(lying.gameObject));
                Assert.Equal(1, Inv.CountItems(Meat));
                Assert.Null(Tag(Inv.GetItem(Meat)));
            }
            finally
            {
                UnityEngine.Object.Destroy(st.gameObject);
                UnityEngine.Object.Destroy(lying.gameObject);
            }
        });

        [Fact]
        public void FeastGivesNoSecondDishForAFailedCraftOrAFullInventory() => Run(90, () =>
        {
            // Raspberries alone leave the craft short, so nothing is made and no feast copy may
            // appear.
            Host.Give("Raspberry", 8);
            CoreUse.Craft("QueensJam");
            Assert.Equal(0, Inv.CountItems(Jam));

            Host.Give("Blueberries", 6);
            while (Inv.HaveEmptySlot()) Host.Give("Wood", 50);
            CoreUse.Craft("QueensJam");
            Assert.Equal(0, Inv.CountItems(Jam));
            // Neither failure may print a feast message.
            Assert.DoesNotContain(MessageHud.instance.m_topLeft, m => m.StartsWith("Feast"));
        });

        [Fact]
        public void DishesOfDifferentCooksStackApartInTheInventoryAndOnTheGround() => Run(0, () =>
        {
            // Tags are set directly, so level 0 is enough; the two Player dishes merge into one
            // stack while the other cook's stays apart, giving stacks 2 and 1.
            Dish("CookedMeat", "PCS|Player");
            Dish("CookedMeat", "PCS|Astrid");
            Dish("CookedMeat", "PCS|Player");
            Assert.Equal(new[] { 2, 1 }, Inv.GetAllItems().Select(i => i.m_stack));

            ItemDrop.ItemData[] items = Inv.GetAllItems().ToArray();
            // One dish from each stack is dropped 1 m apart.
            ItemDrop a = ItemDrop.DropItem(items[0], 1, Far, Quaternion.identity);
            ItemDrop b = ItemDrop.DropItem(items[1], 1, Far + new Vector3(1f, 0f, 0f), Quaternion.identity);
            try
            {
                // Two frames give ground items a chance to merge; Unity's bool test on a and b
                // fails if either was destroyed by merging.
                Host.Frames(2);
                Assert.True(a && b);
                Assert.Equal(1, a.m_itemData.m_stack);
                Assert.Equal(1, b.m_itemData.m_stack);
            }
            finally
            {
                UnityEngine.Object.Destroy(a.gameObject);
                UnityEngine.Object.Destroy(b.gameObject);
            }
        });
    }
}
