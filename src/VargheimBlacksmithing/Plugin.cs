/*
 * Adds a blacksmithing profession plugin. Awake binds the perk settings, creates the repair-kit
 * item and its forge recipe, registers the perk ladder and applies the Harmony patches in Patches.
 * The UseItem prefix takes over when the local player uses a kit: it restores every worn, damaged
 * armor piece and uses up one kit only if something was repaired. The OnAddOre postfix rolls a
 * chance, doubled when another player with enough Mining is near, to send one more copy of the
 * same ore to the smelter. Both patches read the static config entries, while the ladder texts and
 * the recipe use values read once in Awake.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace VargheimBlacksmithing
{
    /// <summary>
    /// The dependency attribute makes BepInEx load the professions plugin first and require at
    /// least the given version of it.
    /// </summary>
    [BepInPlugin(Guid, "VargheimBlacksmithing", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when the patches are applied.
        /// </summary>
        public const string Guid = "fentetor.vargheim.blacksmithing";
        public const string Version = "1.1.1";
        private const string Prof = "Blacksmithing";
        /// <summary>
        /// Prefab name of the kit; UseItem recognises a kit by comparing the used item's drop
        /// prefab name with it.
        /// </summary>
        internal const string Kit = "VP_RepairKit";
        internal static ConfigEntry<int> KitLevel;
        internal static ConfigEntry<int> SmeltLevel;
        internal static ConfigEntry<string> KitRecipe;
        /// <summary>
        /// Probability from 0 to 1, compared against Random.value: 0.10 gives a 10% roll, or 20%
        /// with a miner near; any value of 0.5 or more makes the doubled chance certain.
        /// </summary>
        internal static ConfigEntry<float> SmeltChance;
        /// <summary>
        /// Radius in metres passed to Player.GetPlayersInRange around the smelter.
        /// </summary>
        internal static ConfigEntry<float> MinerRange;
        internal static ConfigEntry<int> MinerLevel;

        private void Awake()
        {
            // Config.Bind returns the value already in the config file when one exists; the
            // defaults here apply only when it is absent.
            KitLevel = Config.Bind("Perks", "RepairKitLevel", 40, "Repair kits: level to craft them (anyone can use them).");
            KitRecipe = Config.Bind("Perks", "RepairKitRecipe", "Bronze:1,LeatherScraps:2,Resin:2", "Materials for one repair kit (crafted at the forge).");
            SmeltLevel = Config.Bind("Perks", "EfficientSmeltingLevel", 55, "Efficient smelting level.");
            SmeltChance = Config.Bind("Perks", "EfficientSmeltingChance", 0.10f, "Efficient smelting: chance that ore a smith puts in a smelter or furnace makes an extra bar.");
            MinerLevel = Config.Bind("Perks", "EfficientSmeltingMinerLevel", 25, "Efficient smelting: the chance doubles when a miner of this level is near the smelter.");
            MinerRange = Config.Bind("Perks", "EfficientSmeltingMinerRange", 30f, "How close the miner must be (metres).");

            // The lambda turns the cloned item's shared data into a stackable consumable with no
            // food values and no status effect, so using a kit does what the UseItem prefix does.
            Content.AddItem("BronzeNails", Kit, "Repair Kit",
                "Tools, rivets and leather patches. Use it to fully repair the armor you're wearing, anywhere.",
                s => { s.m_itemType = ItemDrop.ItemData.ItemType.Consumable; s.m_maxStackSize = 10; s.m_weight = 1f; s.m_food = 0f; s.m_foodStamina = 0f; s.m_foodEitr = 0f; s.m_consumeStatusEffect = null; });
            // The kit level and material string are read only at this point, so changing them
            // afterwards doesn't change the registered recipe.
            Content.AddRecipe(Kit, "forge", 1, 1, KitRecipe.Value, Prof, KitLevel.Value);

            // The smelting text rounds the chance to a whole percent, so 0.10 shows as "10%".
            Api.RegisterLadder(Prof, "VargheimBlacksmithing " + Version,
                "Armorsmith. Modded armor (Therzie Armory, Southsil) is crafted and upgraded by blacksmiths by tier. Smoothbrain Blacksmithing gives the station bonuses, inventory repair (70) and an extra upgrade level (80).",
                new Api.Perk(25, "Workbench", "Workbench station bonuses (Smoothbrain Blacksmithing, 25 and 30)."),
                new Api.Perk(35, "Forge", "Forge station bonuses (Smoothbrain Blacksmithing, 35 and 45)."),
                new Api.Perk(KitLevel.Value, "Repair kits", "Craft single-use repair kits at the forge. Anyone can use one to fully repair the armor they're wearing."),
                new Api.Perk(50, "Black forge", "Black forge and galdr table bonuses (Smoothbrain Blacksmithing, 50 and 60)."),
                new Api.Perk(SmeltLevel.Value, "Efficient smelting", Mathf.RoundToInt(SmeltChance.Value * 100f) + "% chance that ore you put in a smelter or furnace makes an extra bar. Doubled with a miner nearby."),
                new Api.Perk(70, "Inventory repair", "Repair from your inventory (Smoothbrain Blacksmithing)."),
                new Api.Perk(80, "Extra upgrade", "One more upgrade level on gear (Smoothbrain Blacksmithing)."));
            // Warnings from SafePatch go to this plugin's log.
            SafePatch.Apply(new Harmony(Guid), typeof(Patches), msg => Logger.LogWarning(msg), null);
            Logger.LogInfo("VargheimBlacksmithing " + Version + " loaded.");
        }

        /// <summary>
        /// Only the five worn armor slots count, so weapons, shields and other gear are never
        /// touched by a kit.
        /// </summary>
        internal static bool IsArmor(ItemDrop.ItemData i)
        {
            var t = i.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs ||
                   t == ItemDrop.ItemData.ItemType.Hands ||
                   t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Helmet;
        }

        [HarmonyPatch]
        internal static class Patches
        {
            // repair kit
            [HarmonyPatch(typeof(Humanoid), "UseItem")]
            [HarmonyPrefix]
            static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Returning true leaves every other item, and any use by a humanoid other than the
                // local player, to the game's own UseItem.
                if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != Kit || __instance != Player.m_localPlayer) return true;
                try
                {
                    // The count decides whether a kit is used up and drives the message text.
                    int repaired = 0;
                    // The whole inventory is scanned, but only equipped armor that has durability
                    // and is below its maximum gets restored.
                    foreach (ItemDrop.ItemData i in __instance.GetInventory().GetAllItems())
                        if (i != null && i.m_equipped && IsArmor(i) && i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability())
                        {
                            i.m_durability = i.GetMaxDurability();
                            repaired++;
                        }
                    // When nothing was repaired, the kit is kept and the game's use is still
                    // skipped.
                    if (repaired == 0) { Api.Message("Your armor doesn't need repairing."); return false; }
                    (inventory ?? __instance.GetInventory()).RemoveItem(item, 1);
                    // Adds a plural "s" unless exactly one piece was repaired.
                    Api.Message("Repaired " + repaired + " piece" + (repaired == 1 ? "" : "s") + " of armor.");
                }
                catch (Exception e) { Debug.LogWarning("VargheimBlacksmithing: " + e.Message); }
                // False is returned even after an exception, so the game's own UseItem never runs
                // for a kit.
                return false;
            }

            // efficient smelting: an extra bar from ore put in a smelter or blast furnace

            private static bool MinerNear(Vector3 pos)
            {
                // GetPlayersInRange fills a fresh list on each call.
                var players = new List<Player>();
                Player.GetPlayersInRange(pos, MinerRange.Value, players);
                foreach (var p in players)
                    if (p != Player.m_localPlayer && Api.PerkLevelOf(p, "Mining") >= MinerLevel.Value) return true;
                return false;
            }

            /// <summary>
            /// As a postfix it receives OnAddOre's result, so a failed add (for example a full
            /// queue) gets no extra ore.
            /// </summary>
            [HarmonyPatch(typeof(Smelter), "OnAddOre")]
            [HarmonyPostfix]
            static void AddOre(Smelter __instance, Humanoid user, ItemDrop.ItemData item, bool __result)
            {
                try
                {
                    // Only ore added by the local player is rolled for, so each client decides for
                    // its own additions.
                    if (!__result || user != Player.m_localPlayer || item == null || item.m_dropPrefab == null) return;
                    if (!Api.HasPerk(Prof, SmeltLevel.Value)) return;
                    // With the 0.10 default, a roll below 0.10 succeeds, or below 0.20 when
                    // MinerNear finds a miner.
                    if (UnityEngine.Random.value >= SmeltChance.Value * (MinerNear(__instance.transform.position) ? 2f : 1f)) return;
                    string kind = Utils.GetPrefabName(__instance.gameObject);
                    // Other prefabs that use the Smelter component are excluded by name.
                    if (kind != "smelter" && kind != "blastfurnace") return;
                    // m_nview is private, so it is read through Traverse; without a valid view no
                    // RPC can be sent.
                    var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                    if (nview == null || !nview.IsValid()) return;
                    int queue = Traverse.Create(__instance).Method("GetQueueSize").GetValue<int>();
                    // A client that doesn't own the smelter may not see the ore it just added in
                    // the queue yet, so one more is counted. Example with max 10: a non-owner with
                    // queue 8 gets 8+1+1 = 10 and goes ahead; with queue 9 it gets 11 and stops.
                    // The owner already sees its ore counted.
                    if (queue + (nview.IsOwner() ? 0 : 1) + 1 > __instance.m_maxOre) return;     // no room for the extra bar
                    // The RPC goes through the network view to the smelter's owner, which queues
                    // one more unit of the same ore and so makes one more bar.
                    nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, false);
                    Api.Note("Efficient smelting: an extra bar's worth goes in.");
                }
                catch (Exception e) { Api.Oops("VargheimBlacksmithing/Blacksmithing.cs", e); }
            }
        }
    }
}
