// VargheimBuilding (issue 5): Builder's eye, Master builder and Fortify, through the loaded plug-in.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Pack")]
    public class BuildingTests : IDisposable
    {
        /// <summary>
        /// The plug-in's GUID, used to find the loaded plug-in and its config.
        /// </summary>
        private const string Guid = "fentetor.vargheim.building";
        private static readonly Vector3 At = new Vector3(5000f, 0f, 0f);
        private readonly Player m_p = Player.m_localPlayer;
        private readonly List<ItemDrop.ItemData> m_had;
        private readonly List<GameObject> m_spawned = new List<GameObject>();

        public BuildingTests()
        {
            // Snapshot of the items held before the test, for Restore; the top-left messages are
            // cleared so the checks below see only this test's notes.
            m_had = new List<ItemDrop.ItemData>(m_p.GetInventory().GetAllItems());
            m_p.transform.position = At;
            MessageHud.instance.m_topLeft.Clear();
        }

        public void Dispose()
        {
            Host.Profession("Building", 0);
            foreach (GameObject go in m_spawned) UnityEngine.Object.Destroy(go);
            // Builder's eye is kept in a static field, so it is switched off by reflection or it
            // would stay on for the next test.
            AccessTools.Field(Host.Plugin(Guid).GetType(), "EyeOn").SetValue(null, false);
            Key().Value = KeyboardShortcut.Empty;
            Chat.instance.m_hasFocus = Console.s_visible = TextInput.s_visible = false;
            UnityEngine.Random.InitState(Environment.TickCount);
            Restore(m_p, m_had);
        }

        // Back to the items held before, nothing in hand, at the origin.
        internal static void Restore(Player p, List<ItemDrop.ItemData> had)
        {
            if (p.GetCurrentWeapon() != null) p.UnequipItem(p.GetCurrentWeapon());
            // Walks a copy of the item list, since items are removed from the inventory while it
            // is walked.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems().ToArray())
                if (!had.Contains(it)) p.GetInventory().RemoveItem(it);
            p.transform.position = Vector3.zero;
        }

        /// <summary>
        /// UseItem with no inventory and false equips the given item; the assert makes a failed
        /// equip stop the test here.
        /// </summary>
        internal static void Wield(Player p, string prefab) => Assert.True(p.UseItem(null, Host.Give(prefab), false));

        private T Spawn<T>(string prefab, Vector3 offset) where T : Component
        {
            GameObject go = World.Spawn(prefab, At + offset);
            m_spawned.Add(go);
            return go.GetComponent<T>();
        }

        /// <summary>
        /// Binding the same section and key again returns the plug-in's existing entry, so setting
        /// Value changes the live shortcut.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> Key() =>
            Host.Plugin(Guid).Config.Bind("Keys", "BuildersEyeToggle", KeyboardShortcut.Empty, "");

        private Piece Place(string prefab)
        {
            // Pieces are placed 3 units in front of At and recorded so Dispose destroys them.
            Piece placed = m_p.PlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), At + Vector3.forward * 3f, Quaternion.identity);
            Assert.NotNull(placed);
            m_spawned.Add(placed.gameObject);
            return placed;
        }

        [Fact]
        public void BuildersEyeFromTheWindowLightsPiecesInRangeWithAHammer()
        {
            Host.Profession("Building", 40);
            Wield(m_p, "Hammer");
            // Builder's eye at level 40 lights the wall 5 away but not the one 20 away, and never
            // the raft even at 6.
            WearNTear near = Spawn<WearNTear>("woodwall", new Vector3(5f, 0f, 0f));
            WearNTear far = Spawn<WearNTear>("woodwall", new Vector3(20f, 0f, 0f));
            WearNTear raft = Spawn<WearNTear>("Raft", new Vector3(0f, 0f, 6f));

            Host.Window("Builder's eye: on / off");
            Assert.Contains("Builder's eye on (shows with a hammer in hand).", MessageHud.instance.m_topLeft);
            Host.Frames(1, 1.1f);
            Host.Frames(20);        // past the game's own reset: KeepLit holds it
            Assert.True(near.m_highlighted);
            Assert.False(far.m_highlighted);
            Assert.False(raft.m_highlighted);

            Host.Window("Builder's eye: on / off");
            Assert.Contains("Builder's eye off.", MessageHud.instance.m_topLeft);
            // Turning it off clears the highlight at once, without waiting for a frame.
            Assert.False(near.m_highlighted);
        }

        [Fact]
        public void BuildersEyeResetsPiecesLeavingRangeAndAllWhenTheHammerIsPutAway()
        {
            Host.Profession("Building", 40);
            Wield(m_p, "Hammer");
            WearNTear a = Spawn<WearNTear>("woodwall", new Vector3(5f, 0f, 0f));
            WearNTear b = Spawn<WearNTear>("woodwall", new Vector3(-5f, 0f, 0f));
            Host.Window("Builder's eye: on / off");
            Host.Frames(1, 1.1f);
            Assert.True(a.m_highlighted && b.m_highlighted);

            // A wall moved out to 30 is unlit while the one still in range stays lit; putting the
            // hammer away unlights the rest.
            a.transform.position = At + new Vector3(30f, 0f, 0f);
            Host.Frames(1, 1.1f);
            Assert.False(a.m_highlighted);
            Assert.True(b.m_highlighted);

            m_p.UnequipItem(m_p.GetCurrentWeapon());
            Host.Frames(1, 1.1f);
            Assert.False(b.m_highlighted);
        }

        [Fact]
        public void BuildersEyeKeyNeedsThePerkAndIsIgnoredWhileTyping()
        {
            Key().Value = new KeyboardShortcut(KeyCode.K);
            Action press = () => { EngineLoop.Press(KeyCode.K); Host.Frames(1); };
            // The first press comes before the perk and must do nothing; then each of chat focus,
            // the console and a text input swallows the key, and the flags are cleared again after
            // each.
            press();        // no perk yet
            Host.Profession("Building", 40);
            foreach (Action typing in new Action[] { () => Chat.instance.m_hasFocus = true, () => Console.s_visible = true, () => TextInput.s_visible = true })
            {
                typing();
                press();
                Chat.instance.m_hasFocus = Console.s_visible = TextInput.s_visible = false;
            }
            // No Builder's eye note was posted by any of those four presses; with nothing in the
            // way, the next two presses turn it on and then off.
            Assert.Empty(MessageHud.instance.m_topLeft.FindAll(m => m.StartsWith("Builder's eye")));

            press();
            Assert.Contains("Builder's eye on (shows with a hammer in hand).", MessageHud.instance.m_topLeft);
            press();
            Assert.Contains("Builder's eye off.", MessageHud.instance.m_topLeft);
        }

        [Fact]
        public void MasterBuilderPlacesAPieceForFreeButACraftStillPays()
        {
            Host.Profession("Building", 100);
            Host.Give("Wood", 10);
            // At level 100 a roll of 0.1 makes the wall free, so all 10 wood stay.
            UnityEngine.Random.value = 0.1f;
            Place("woodwall");
            Assert.Equal(10, m_p.GetInventory().CountItems("$item_wood"));
            Assert.Contains("Master builder: that one was free.", MessageHud.instance.m_topLeft);

            Host.Give("Bronze", 8);
            Recipe sword = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_SwordBronze");
            // With the same 0.1 roll still set, crafting the sword takes all 8 bronze and 2 wood
            // (10 to 8), so the free placement does not carry over to crafting.
            InventoryGui.instance.Craft(m_p, sword);
            Assert.Equal(0, m_p.GetInventory().CountItems("$item_bronze"));
            Assert.Equal(8, m_p.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void FortifiedPieceTakesLessFromWildCreaturesOnly()
        {
            Host.Profession("Building", 75);
            Host.Give("Wood", 2);
            WearNTear wall = Place("woodwall").GetComponent<WearNTear>();
            // At level 75 a placed piece is marked vp_fort in its ZDO; its health is raised to
            // 1000 so no hit below destroys it.
            Assert.True(wall.GetComponent<ZNetView>().GetZDO().GetBool("vp_fort"));
            wall.m_health = 1000f;
            Character boar = Spawn<Character>("Boar", new Vector3(0f, 0f, 10f));
            Func<Character, float> hit = by =>
            {
                float before = wall.m_health;
                HitData h = new HitData();
                h.m_damage.m_blunt = 100f;
                h.SetAttacker(by);
                wall.Damage(h);
                return before - wall.m_health;
            };
            // 100 blunt from a wild boar does 85 (15% less), from the player the full 100, and
            // from the boar once tamed the full 100 again.
            Assert.Equal(85f, hit(boar), 3);
            Assert.Equal(100f, hit(m_p), 3);
            boar.SetTamed(true);
            Assert.Equal(100f, hit(boar), 3);
        }
    }
}
