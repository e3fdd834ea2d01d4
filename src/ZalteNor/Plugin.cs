/*
 * Adds cooking perks to a professions framework. Awake binds perk levels and bonuses from config,
 * registers a tooltip and a perk ladder, and applies the Harmony patches. Food gets a custom-data
 * tag "flags|cook" in two ways: when the local player crafts it, a DoCrafting prefix sets a
 * pending tag that the AddItem prefixes apply, and when the player takes a dish off a cooking
 * station, an Interact prefix arms a short window that the next matching add uses. Stacking
 * patches keep differently tagged food apart in inventories and on the ground. Eating and
 * GetTotalFoodValue read the tag back to apply the bonuses, and Feast adds a second copy after a
 * craft or a station take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

// Cooking for fentetor.vargheim.professions: preserved food, camp cook, a signature dish
// and a feast. Food is tagged with the cook at the moment of crafting or taking it off
// a station, so tooltip, eat toast and effects all read the same source.

namespace ZalteNor
{
    [BepInPlugin(Guid, "ZalteNor", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin id and as the Harmony instance id.
        /// </summary>
        public const string Guid = "fentetor.vargheim.cooking";
        public const string Version = "1.2.0";
        /// <summary>
        /// Profession name passed to Api.HasPerk and Api.RegisterLadder, so every perk check here
        /// is against this ladder.
        /// </summary>
        private const string Prof = "Cooking";
        /// <summary>
        /// Custom-data key that holds the tag. Its value is flags (any of P, C, S, always in that
        /// order) and then the cook's name after a '|'.
        /// </summary>
        private const string Key = "vp_cook";

        /// <summary>
        /// Patch bodies read these entries through .Value on each use, so the perk checks and
        /// bonuses follow the current config.
        /// </summary>
        internal static ConfigEntry<int>   PreserveLevel, CampLevel, SignatureLevel, FeastLevel;
        internal static ConfigEntry<float> PreserveBonus, CampRange, CampMinutes, SignatureBonus;

        private void Awake()
        {
            PreserveLevel   = Config.Bind("Perks", "PreservedLevel", 40, "Preserved level.");
            PreserveBonus   = Config.Bind("Perks", "PreservedBonus", 0.2f, "Preserved: food you cook lasts this much longer.");
            CampLevel       = Config.Bind("Perks", "CampCookLevel", 60, "Camp cook level.");
            CampRange       = Config.Bind("Perks", "CampCookRange", 30f, "Camp cook: the eater must be this close to a crafting or cooking station.");
            CampMinutes     = Config.Bind("Perks", "CampCookRestedMinutes", 10f, "Camp cook: extra Rested minutes.");
            SignatureLevel  = Config.Bind("Perks", "SignatureDishLevel", 75, "Signature dish level.");
            FeastLevel      = Config.Bind("Perks", "FeastLevel", 90, "Feast level: every dish you cook (crafted, or taken off a cooking station or fire) comes out doubled.");
            SignatureBonus  = Config.Bind("Perks", "SignatureDishBonus", 0.1f, "Signature dish: extra health, stamina and eitr from food you cook.");
            // The tooltip callback returns null for untagged items, so only tagged food gets an
            // extra line.
            Content.AddTooltip(Tooltip);
            // The ladder text is built once here from the config values at load and is not rebuilt
            // if they change later.
            Api.RegisterLadder(Prof, "ZalteNor " + Version,
                "Modded dishes (CookingAdditions, RtDOcean) are cooked by cooks, by tier. Smoothbrain Cooking: up to x1.3 food stats at 100, extra portions and the happy buff.",
                new Api.Perk(25, "Modded recipes I", "Meadows and Black Forest dishes from the cooking mods."),
                new Api.Perk(30, "Extra portion", "Chance of an extra serving, rising to 25% at level 100 (Smoothbrain Cooking)."),
                new Api.Perk(35, "Modded recipes", "Higher-tier modded dishes unlock with the tier levels."),
                new Api.Perk(PreserveLevel.Value, "Preserved", "Food you cook (any station or fire) lasts " + Mathf.RoundToInt(PreserveBonus.Value * 100f) + "% longer."),
                new Api.Perk(50, "Happy", "Perfectly cooked food can make people happy (Smoothbrain Cooking)."),
                new Api.Perk(CampLevel.Value, "Camp cook", "Group members who eat your food within " + CampRange.Value + " m of a crafting or cooking station get +" + CampMinutes.Value + " minutes of Rested."),
                new Api.Perk(SignatureLevel.Value, "Signature dish", "Your food shows \"Cooked by <name>\" and gives " + Mathf.RoundToInt(SignatureBonus.Value * 100f) + "% more."),
                new Api.Perk(FeastLevel.Value, "Feast", "Every dish you cook comes out doubled, crafted or taken off a fire: one cook feeds the table."));
            // Patches are applied only after every config entry is bound, because the patch bodies
            // read them. Patch warnings go to this plugin's logger.
            SafePatch.Apply(new Harmony(Guid), typeof(Patches), m => Logger.LogWarning(m));
            Logger.LogInfo("ZalteNor " + Version + " loaded.");
        }

        /// <summary>
        /// Reflected access to CraftingStation.m_allStations. NearStation reads it, and a failure
        /// to resolve it is reported through the warning callback.
        /// </summary>
        static readonly AccessTools.FieldRef<List<CraftingStation>> s_stations = SafePatch.StaticFieldRef<List<CraftingStation>>(typeof(CraftingStation), "m_allStations", m => Debug.LogWarning("ZalteNor: " + m));

        /// <summary>
        /// Food means a consumable with at least one positive food stat. A consumable with zero
        /// health, stamina and eitr, such as one that only applies an effect, is not food.
        /// </summary>
        static bool IsFood(ItemDrop.ItemData.SharedData s)
        {
            return s != null && s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);
        }

        /// <summary>
        /// Splits the stored value at the first '|'. For example, "PS|Cook" gives flags "PS" and
        /// cook "Cook", while a value with no '|' is all flags with an empty cook. It returns
        /// false, with both outputs empty, when the item has no tag.
        /// </summary>
        static bool Parse(ItemDrop.ItemData i, out string flags, out string cook)
        {
            flags = cook = "";
            string v;
            if (i == null || i.m_customData == null || !i.m_customData.TryGetValue(Key, out v)) return false;
            int cut = v.IndexOf('|');
            flags = cut >= 0 ? v.Substring(0, cut) : v;
            cook = cut >= 0 ? v.Substring(cut + 1) : "";
            return true;
        }

        /// <summary>
        /// The percentages come from the current config rather than the values at cooking time. For
        /// example, PreserveBonus 0.2 shows "lasts 20% longer". The C flag gets only a label.
        /// </summary>
        static string Tooltip(ItemDrop.ItemData i)
        {
            string flags, cook;
            if (!Parse(i, out flags, out cook)) return null;
            List<string> lines = new List<string>();
            if (flags.Contains("P")) lines.Add("lasts " + Mathf.RoundToInt(PreserveBonus.Value * 100f) + "% longer");
            if (flags.Contains("C")) lines.Add("camp cook");
            if (flags.Contains("S")) lines.Add("signature dish, +" + Mathf.RoundToInt(SignatureBonus.Value * 100f) + "%");
            return "<color=#ffd27a>Cooked by " + cook + "</color>" + (lines.Count > 0 ? ": " + string.Join(", ", lines.ToArray()) : "");
        }

        /// <summary>
        /// Every patch body catches its own exceptions and reports them through Api.Oops, so a
        /// failure here never propagates into the game method.
        /// </summary>
        [HarmonyPatch]
        static class Patches
        {
            // Station dishes: when the local player takes a dish off a cooking station, the foods
            // it can produce are noted with the cook's tag for a short window. The next matching
            // food added to an inventory gets the tag, and with Feast a second one is given.
            const float StationWindow = 5f;
            /// <summary>
            /// Names of the foods the last station can output, or null when no window is armed.
            /// </summary>
            static HashSet<string> s_stationNames;
            /// <summary>
            /// Null when the cook has Feast but no flag perk, so station food is then doubled
            /// without being tagged.
            /// </summary>
            static string s_stationTag;
            static bool s_stationFeast;
            /// <summary>
            /// Time.time at which the armed window expires.
            /// </summary>
            static float s_stationUntil;
            /// <summary>
            /// Prefab waiting to be doubled. StationIncoming sets it and StationAdded consumes it
            /// in the same add.
            /// </summary>
            static GameObject s_feastGive;
            /// <summary>
            /// Inventory count before a craft. A value of -1 means FeastPre did not arm doubling.
            /// </summary>
            static int s_feastCount = -1;
            /// <summary>
            /// True while StationAdded performs its own add, so that nested add cannot trigger
            /// another doubling.
            /// </summary>
            static bool s_givingFeast;

            // Prefix, so the food list is collected before the interaction takes the item off.
            [HarmonyPatch(typeof(CookingStation), "Interact")]
            [HarmonyPrefix]
            static void StationTake(CookingStation __instance, Humanoid user, bool hold)
            {
                try
                {
                    // HaveDoneItem is called through reflection, and only a take of a finished
                    // dish passes that check.
                    Player p = user as Player;
                    // Hold interactions, other players and an interaction with no cooked dish to
                    // take (one that puts raw food on) are ignored, so only the local player's own
                    // single take arms the window.
                    if (hold || p == null || p != Player.m_localPlayer || __instance == null || __instance.m_conversion == null
                        || !Traverse.Create(__instance).Method("HaveDoneItem").GetValue<bool>()) return;
                    // Foods are keyed by their shared m_name, the same key that StationIncoming
                    // compares.
                    HashSet<string> foods = new HashSet<string>(StringComparer.Ordinal);
                    foreach (CookingStation.ItemConversion c in __instance.m_conversion)
                        if (c != null && c.m_to != null && IsFood(c.m_to.m_itemData.m_shared)) foods.Add(c.m_to.m_itemData.m_shared.m_name);
                    // Flags are built in the fixed order P, C, S from the perks the taker has at
                    // this moment.
                    string flags = (Api.HasPerk(Prof, PreserveLevel.Value) ? "P" : "")
                                 + (Api.HasPerk(Prof, CampLevel.Value) ? "C" : "")
                                 + (Api.HasPerk(Prof, SignatureLevel.Value) ? "S" : "");
                    bool feast = Api.HasPerk(Prof, FeastLevel.Value);
                    // Nothing is armed when the station makes no food or when there is neither a
                    // tag to give nor a Feast.
                    if (foods.Count == 0 || (flags.Length == 0 && !feast)) return;
                    s_stationNames = foods;
                    s_stationTag = flags.Length > 0 ? flags + "|" + p.GetPlayerName() : null;
                    s_stationFeast = feast;
                    s_stationUntil = Time.time + StationWindow;
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            // A food item being handed out from the station: taggable only when a Take armed
            // the window, the name is right, and no craft tag is pending and none is set yet.
            static void StationIncoming(ItemDrop.ItemData item)
            {
                // A pending craft tag (s_tag) takes priority, and station tagging stays off while
                // a craft is running.
                if (s_stationNames == null || s_tag != null || item == null || item.m_shared == null || Time.time > s_stationUntil) return;
                // An item that already has a tag keeps it and is not retagged.
                if (!s_stationNames.Contains(item.m_shared.m_name) || !IsFood(item.m_shared) || TagOf(item).Length > 0) return;
                if (s_stationTag != null)
                {
                    // The tag goes into a newly assigned dictionary, and any other custom-data
                    // entries of the item are copied into it.
                    Dictionary<string, string> cd = item.m_customData != null
                        ? new Dictionary<string, string>(item.m_customData)
                        : new Dictionary<string, string>();
                    cd[Key] = s_stationTag;
                    item.m_customData = cd;
                }
                // Feast: remember the dish's prefab; the add's postfix hands out a second one.
                if (s_stationFeast && !s_givingFeast && item.m_dropPrefab != null) s_feastGive = item.m_dropPrefab;
                // The first matching item disarms the window, so one take tags at most one added
                // item.
                if (!s_givingFeast) s_stationNames = null;
            }

            // The post-add of the just-tagged station food. On refusal there is nothing to double.
            static void StationAdded(Inventory inv, bool ok)
            {
                // The pending prefab is taken and cleared before any check, so a refused add never
                // leaves a doubling for a later, unrelated add.
                GameObject give = s_feastGive;
                s_feastGive = null;
                // Doubling happens only into the local player's own inventory and only after a
                // successful add.
                if (!ok || give == null || inv == null || s_givingFeast || Player.m_localPlayer == null || inv != Player.m_localPlayer.GetInventory()) return;
                string tag = s_stationTag;
                // The flag is set before the nested AddItem and reset in finally even on an
                // exception, so the nested AddPost returns early.
                s_givingFeast = true;
                try
                {
                    // The copy is a single item cloned from the prefab's item data, with the
                    // current world level.
                    ItemDrop.ItemData it = give.GetComponent<ItemDrop>().m_itemData.Clone();
                    it.m_stack = 1;
                    it.m_dropPrefab = give;
                    it.m_worldLevel = (byte)Game.m_worldLevel;
                    // The copy gets the same tag as the station dish. With Feast and no flag perk
                    // the tag is null, and the copy stays untagged like the original.
                    if (tag != null) it.m_customData = new Dictionary<string, string>() { { Key, tag } };
                    if (inv.AddItem(it)) Api.Note("Feast: doubled.");
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
                finally { s_givingFeast = false; }
            }

            // Feast: every food dish a player crafts comes out doubled. The prefix counts the
            // dish in the inventory; if the craft added some, the postfix adds the recipe's
            // amount once more.
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyPrefix]
            static void FeastPre(InventoryGui __instance, Player player, out Recipe __state)
            {
                // Resetting first keeps a count left over from an earlier craft from arming this
                // postfix.
                __state = null; s_feastCount = -1;
                try
                {
                    // The recipe and the upgrade item are private fields read through Traverse.
                    // Upgrades are excluded, so only new food is doubled.
                    Recipe r = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                    ItemDrop.ItemData upg = Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                    if (r != null && upg == null && r.m_item != null && player == Player.m_localPlayer && IsFood(r.m_item.m_itemData.m_shared) && Api.HasPerk(Prof, FeastLevel.Value))
                    {
                        __state = r;
                        s_feastCount = player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name, -1, false);
                    }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            /// <summary>
            /// For example, with 3 of the dish before, 4 after and an m_amount of 1, one more is
            /// added, giving 5. If the craft added nothing, the count stays at 3 and nothing is
            /// added.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyPostfix]
            static void FeastPost(Player player, Recipe __state)
            {
                try
                {
                    if (__state == null || player == null || s_feastCount < 0) return;
                    if (player.GetInventory().CountItems(__state.m_item.m_itemData.m_shared.m_name, -1, false) <= s_feastCount) return;
                    // Math.Max keeps a recipe amount of zero from adding nothing.
                    if (player.GetInventory().AddItem(__state.m_item.gameObject, Math.Max(1, __state.m_amount))) Api.Note("Feast: doubled.");
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            // The tag travels with the finished dish: any food of the recipe that the craft
            // puts into the inventory gets the pending tag.
            [ThreadStatic] static string s_tag;
            /// <summary>
            /// Restricts tagging to the recipe's own dish, so other items added during the craft
            /// are left untouched.
            /// </summary>
            [ThreadStatic] static string s_tagItem;

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyPrefix]
            static void CraftPre(InventoryGui __instance, Player player)
            {
                // Cleared before any check, so an early return leaves no pending tag.
                s_tag = null;
                try
                {
                    Recipe r = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                    if (r == null || r.m_item == null || player != Player.m_localPlayer) return;
                    if (!IsFood(r.m_item.m_itemData.m_shared)) return;
                    // Tag from the perks at this moment, with the cooking player's name.
                    string flags = (Api.HasPerk(Prof, PreserveLevel.Value) ? "P" : "")
                                 + (Api.HasPerk(Prof, CampLevel.Value) ? "C" : "")
                                 + (Api.HasPerk(Prof, SignatureLevel.Value) ? "S" : "");
                    // Set only when the crafter has at least one flag perk. With Feast alone the
                    // dish stays untagged.
                    if (flags.Length > 0) { s_tag = flags + "|" + player.GetPlayerName(); s_tagItem = r.m_item.m_itemData.m_shared.m_name; }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            /// <summary>
            /// A finalizer runs even when DoCrafting throws, so a pending tag never carries over to
            /// later adds.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyFinalizer]
            static void CraftPost()
            {
                s_tag = null;
                s_tagItem = null;
            }

            // The add patches below tag an incoming item before it is stacked or placed.
            [ThreadStatic] static ItemDrop.ItemData s_incoming;

            /// <summary>
            /// Saves the previous s_incoming into the caller's state, tags the item, and then
            /// publishes it as s_incoming for FreeStack to read during this add.
            /// </summary>
            static void Incoming(ItemDrop.ItemData item, ref ItemDrop.ItemData state)
            {
                state = s_incoming;
                try
                {
                    // Only an untagged item whose name matches the crafted dish receives the
                    // pending craft tag.
                    if (item != null && s_tag != null && item.m_shared != null && item.m_shared.m_name == s_tagItem && IsFood(item.m_shared) && TagOf(item).Length == 0)
                    {
                        Dictionary<string, string> cd = item.m_customData != null
                            ? new Dictionary<string, string>(item.m_customData)
                            : new Dictionary<string, string>();
                        cd[Key] = s_tag;
                        item.m_customData = cd;
                    }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
                // A separate try means a failure in craft tagging still lets station tagging run.
                try { StationIncoming(item); }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
                // Set after tagging, so FreeStack compares stacks against the item's final tag.
                s_incoming = item;
            }

            // The previous incoming item is kept in __state and restored by the finalizer,
            // so nested adds unwind.
            [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix] static void AddPre(ItemDrop.ItemData item, ref ItemDrop.ItemData __state) { Incoming(item, ref __state); }
            /// <summary>
            /// Restoring the saved item lets an outer add keep its own s_incoming after a nested
            /// add finishes.
            /// </summary>
            [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
            [HarmonyFinalizer] static void AddFin(ItemDrop.ItemData __state) { s_incoming = __state; }
            /// <summary>
            /// Only this overload carries the Feast postfix for station food. The positioned
            /// overload below tags items but never doubles them.
            /// </summary>
            [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
            [HarmonyPostfix]
            static void AddPost(Inventory __instance, bool __result)
            {
                try { StationAdded(__instance, __result); }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            /// <summary>
            /// Adds to a given grid position tag and track the incoming item the same way.
            /// </summary>
            [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
            [HarmonyPrefix] static void AddPosPre(ItemDrop.ItemData item, ref ItemDrop.ItemData __state) { Incoming(item, ref __state); }
            [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
            [HarmonyFinalizer] static void AddPosFin(ItemDrop.ItemData __state) { s_incoming = __state; }

            // Stacks only join items with the same cook tag: a free stack with another tag is
            // swapped for one with the same tag, or for none.
            static bool SameTag(ItemDrop.ItemData a, ItemDrop.ItemData b)
            {
                // Untagged items both yield "", so they count as the same, while "S|Cook" and
                // "PS|Cook" differ.
                return TagOf(a) == TagOf(b);
            }

            /// <summary>
            /// When the stack chosen by the game carries a different tag, it is replaced by a stack
            /// that matches on every checked field and the tag, or by null. For example, an
            /// incoming "S|Cook" dish is not merged into an untagged stack.
            /// </summary>
            [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
            [HarmonyPostfix]
            static void FreeStack(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
            {
                try
                {
                    ItemDrop.ItemData incoming = s_incoming;
                    if (__result == null || incoming == null || SameTag(__result, incoming)) return;
                    ItemDrop.ItemData alternate = null;
                    foreach (ItemDrop.ItemData it in __instance.GetAllItems())
                    {
                        // Skips the incoming item itself and any full stack.
                        if (it != incoming && it.m_shared.m_name == name && it.m_quality == quality
                            && it.m_stack < it.m_shared.m_maxStackSize && it.m_worldLevel == worldLevel
                            && SameTag(it, incoming))
                        { alternate = it; break; }
                    }
                    // A null result means no existing stack is joined.
                    __result = alternate;
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            /// <summary>
            /// This can only turn true into false, so items that differ only in their cook tag are
            /// not treated as the same type.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop.ItemData), "IsSameType")]
            [HarmonyPostfix]
            static void SameType(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
            {
                try
                {
                    if (__result && other != null && !SameTag(__instance, other)) __result = false;
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            // Grounded food lying near a same-name pile with another cook tag skips the vanilla
            // auto-stack, so dishes of different cooks stay apart.
            static readonly AccessTools.FieldRef<ItemDrop, bool> s_stacked = SafePatch.FieldRef<ItemDrop, bool>("m_haveAutoStacked", m => Debug.LogWarning("ZalteNor: " + m));

            /// <summary>
            /// Returning false skips the game's ground auto-stack. Setting m_haveAutoStacked marks
            /// this drop as done, so the search is not repeated for it.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
            [HarmonyPrefix]
            static bool GroundStack(ItemDrop __instance)
            {
                try
                {
                    ItemDrop.ItemData mine = __instance.m_itemData;
                    if (mine == null || s_stacked(__instance) || !IsFood(mine.m_shared)) return true;
                    // Searches a 4 m radius on the "item" layer for other drops.
                    Collider[] hits = Physics.OverlapSphere(__instance.transform.position, 4f, LayerMask.GetMask("item"));
                    foreach (Collider c in hits)
                    {
                        ItemDrop item = c != null && c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<ItemDrop>() : null;
                        // Only a drop of the same name with a different tag blocks stacking.
                        // Otherwise the game's own auto-stack runs.
                        if (item == null || item == __instance || item.m_itemData == null || item.m_itemData.m_shared.m_name != mine.m_shared.m_name || SameTag(item.m_itemData, mine)) continue;
                        s_stacked(__instance) = true; return false;
                    }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
                return true;
            }

            /// <summary>
            /// Runs only after a successful eat by the local player.
            /// </summary>
            [HarmonyPatch(typeof(Player), "EatFood")]
            [HarmonyPostfix]
            static void Eat(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                try
                {
                    string flags, cook;
                    if (!__result || __instance != Player.m_localPlayer || !Parse(item, out flags, out cook)) return;
                    if (flags.Contains("P"))
                    {
                        // The freshly eaten food entry gets a longer burn time.
                        foreach (Player.Food f in __instance.GetFoods())
                            if (f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name && f.m_time <= item.m_shared.m_foodBurnTime + 1f)
                                f.m_time = item.m_shared.m_foodBurnTime * (1f + PreserveBonus.Value);
                    }
                    // The bonus applies when the eater is the cook or the cook's name is among the
                    // group members, and only near a station.
                    if (flags.Contains("C") && (cook == __instance.GetPlayerName() || Api.GroupMemberNames().Contains(cook))
                        && NearStation(__instance.transform.position))
                    {
                        SEMan se = __instance.GetSEMan();
                        StatusEffect rested = se.GetStatusEffect(SEMan.s_statusEffectRested);
                        // A missing Rested effect is added with the camp-cook duration. An
                        // existing one is extended, for example by 600 s for 10 minutes.
                        if (rested == null)
                        {
                            rested = se.AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, 0);
                            if (rested != null) rested.m_ttl = CampMinutes.Value * 60f;
                        }
                        else rested.m_ttl += CampMinutes.Value * 60f;
                        Api.Note("Camp cook: " + cook + "'s food keeps you rested longer.");
                    }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            /// <summary>
            /// Adds a fraction of each signature food's values to the totals. For example, an entry
            /// with 40 health and a bonus of 0.1 adds 4.
            /// </summary>
            [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
            [HarmonyPostfix]
            static void Total(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                try
                {
                    foreach (Player.Food f in __instance.GetFoods())
                    {
                        string flags, cook;
                        if (!Parse(f.m_item, out flags, out cook) || !flags.Contains("S")) continue;
                        hp += f.m_health * SignatureBonus.Value;
                        stamina += f.m_stamina * SignatureBonus.Value;
                        eitr += f.m_eitr * SignatureBonus.Value;
                    }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }
        }

        // The tag is "flags|CookName".
        internal static string TagOf(ItemDrop.ItemData i)
        {
            // Returns "" both when the item is untagged and when the stored value is null, so the
            // string comparisons in SameTag stay valid.
            string v;
            return i == null || i.m_customData == null || !i.m_customData.TryGetValue(Key, out v) ? "" : (v ?? "");
        }

        // Near any crafting station, or any cooking station within range.
        static bool NearStation(Vector3 pos)
        {
            // Crafting stations come from the reflected static list and are checked by distance.
            List<CraftingStation> all = s_stations();
            if (all != null)
                foreach (CraftingStation s in all)
                    if (s != null && Vector3.Distance(s.transform.position, pos) <= CampRange.Value) return true;
            // Cooking stations are found by overlapping colliders within range and then checking
            // each collider's parents.
            foreach (Collider c in Physics.OverlapSphere(pos, CampRange.Value))
                if (c != null && c.GetComponentInParent<CookingStation>() != null) return true;
            return false;
        }
    }
}
