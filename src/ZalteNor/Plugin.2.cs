using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using DraravoProfessions;

namespace ZalteNor
{
    [BepInPlugin(Guid, "ZalteNor", Version)]
    [BepInDependency("fentetor.draravo.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.draravo.cooking";
        public const string Version = "1.1.1";
        private const string Prof = "Cooking";
        internal static ConfigEntry<int> PreserveLevel;
        internal static ConfigEntry<int> CampLevel;
        internal static ConfigEntry<int> SignatureLevel;
        internal static ConfigEntry<int> FeastLevel;
        /// <summary>
        /// Static list of every placed crafting station, read by NearStation.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<CraftingStation>> s_stations =
            SafePatch.StaticFieldRef<List<CraftingStation>>(typeof(CraftingStation), "m_allStations",
                m => UnityEngine.Debug.LogWarning("ZalteNor: " + m));
        internal static ConfigEntry<float> PreserveBonus;
        internal static ConfigEntry<float> CampRange;
        internal static ConfigEntry<float> CampMinutes;
        internal static ConfigEntry<float> SignatureBonus;
        /// <summary>
        /// Key of the custom-data tag. Its value is "flags|cookName", where flags is any of P, C
        /// and S.
        /// </summary>
        private const string Key = "vp_cook";
        /// <summary>
        /// Set for the span of one DoCrafting call so that AddItem can tag the item it creates.
        /// ThreadStatic keeps other threads from seeing it.
        /// </summary>
        [ThreadStatic] private static string s_tag;
        [ThreadStatic] private static string s_tagItem;
        /// <summary>
        /// Item being added right now, saved and restored around each AddItem so nested calls
        /// unwind correctly.
        /// </summary>
        [ThreadStatic] private static ItemDrop.ItemData s_incoming;

        private void Awake()
        {
            PreserveLevel = Config.Bind("Perks", "PreservedLevel", 40, "Preserved level.");
            PreserveBonus = Config.Bind("Perks", "PreservedBonus", 0.2f, "Preserved: food you cook lasts this much longer.");
            CampLevel = Config.Bind("Perks", "CampCookLevel", 60, "Camp cook level.");
            CampRange = Config.Bind("Perks", "CampCookRange", 30f, "Camp cook: the eater must be this close to a crafting or cooking station.");
            CampMinutes = Config.Bind("Perks", "CampCookRestedMinutes", 10f, "Camp cook: extra Rested minutes.");
            SignatureLevel = Config.Bind("Perks", "SignatureDishLevel", 75, "Signature dish level.");
            FeastLevel = Config.Bind("Perks", "FeastLevel", 90, "Feast level: every dish you craft at a station comes out doubled.");
            SignatureBonus = Config.Bind("Perks", "SignatureDishBonus", 0.1f, "Signature dish: extra health, stamina and eitr from food you cook.");
            Content.AddTooltip(Tooltip);
            Api.RegisterLadder(Prof, "ZalteNor " + Version,
                "Modded dishes (CookingAdditions, RtDOcean) are cooked by cooks, by tier. Smoothbrain Cooking: up to x1.3 food stats at 100, extra portions and the happy buff.",
                new Api.Perk(25, "Modded recipes I", "Meadows and Black Forest dishes from the cooking mods."),
                new Api.Perk(30, "Extra portion", "Chance of an extra serving, rising to 25% at level 100 (Smoothbrain Cooking)."),
                new Api.Perk(35, "Modded recipes", "Higher-tier modded dishes unlock with the tier levels."),
                new Api.Perk(PreserveLevel.Value, "Preserved", "Food you cook lasts " + Mathf.RoundToInt(PreserveBonus.Value * 100f) + "% longer."),
                new Api.Perk(50, "Happy", "Perfectly cooked food can make people happy (Smoothbrain Cooking)."),
                new Api.Perk(CampLevel.Value, "Camp cook", "Group members who eat your food within " + CampRange.Value + " m of a crafting or cooking station get +" + CampMinutes.Value + " minutes of Rested."),
                new Api.Perk(SignatureLevel.Value, "Signature dish", "Your food shows \"Cooked by <name>\" and gives " + Mathf.RoundToInt(SignatureBonus.Value * 100f) + "% more."),
                new Api.Perk(FeastLevel.Value, "Feast", "Every dish you craft at a station comes out doubled: one craft feeds the table."));
            SafePatch.Apply(new Harmony(Guid), typeof(Patches), m => Logger.LogWarning(m));
            Logger.LogInfo("ZalteNor " + Version + " loaded.");
        }

        /// <summary>
        /// Food here means a consumable that restores at least one of health, stamina or eitr.
        /// </summary>
        private static bool IsFood(ItemDrop.ItemData.SharedData s)
        {
            return s != null && s.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                   (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);
        }

        /// <summary>
        /// Returns false only when no tag exists. A tag without '|' is read as all flags and no
        /// cook.
        /// </summary>
        private static bool Parse(ItemDrop.ItemData i, out string flags, out string cook)
        {
            flags = cook = "";
            string v;
            if (i == null || i.m_customData == null || !i.m_customData.TryGetValue(Key, out v)) return false;
            int bar = v.IndexOf('|');
            flags = bar >= 0 ? v.Substring(0, bar) : v;
            cook = bar >= 0 ? v.Substring(bar + 1) : "";
            return true;
        }

        private static string Tooltip(ItemDrop.ItemData i)
        {
            string flags, cook;
            if (!Parse(i, out flags, out cook)) return null;
            var parts = new List<string>();
            if (flags.Contains("P")) parts.Add("lasts " + Mathf.RoundToInt(PreserveBonus.Value * 100f) + "% longer");
            if (flags.Contains("C")) parts.Add("camp cook");
            if (flags.Contains("S")) parts.Add("signature dish, +" + Mathf.RoundToInt(SignatureBonus.Value * 100f) + "%");
            return "<color=#ffd27a>Cooked by " + cook + "</color>" + (parts.Count > 0 ? ": " + string.Join(", ", parts.ToArray()) : "");
        }

        /// <summary>
        /// Untagged items give "", so untagged items all count as the same tag as each other.
        /// </summary>
        internal static string TagOf(ItemDrop.ItemData i)
        {
            string v;
            if (i == null || i.m_customData == null || !i.m_customData.TryGetValue(Key, out v)) return "";
            return v ?? "";
        }

        internal static bool SameTag(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return TagOf(a) == TagOf(b);
        }

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPrefix]
            private static void FeastPre(InventoryGui __instance, Player player, out Recipe __state)
            {
                __state = null;
                try
                {
                    var craft = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                    var up = Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                    if (craft != null && up == null && craft.m_item != null && player == Player.m_localPlayer &&
                        Plugin.IsFood(craft.m_item.m_itemData.m_shared) && Api.HasPerk(Prof, FeastLevel.Value))
                        __state = craft;
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPostfix]
            private static void FeastPost(Player player, Recipe __state)
            {
                try
                {
                    if (__state == null || player == null) return;
                    // Adds one more copy of the recipe output on top of the normal craft. A recipe
                    // amount of 0 still counts as 1.
                    bool added = player.GetInventory().AddItem(__state.m_item.gameObject, Math.Max(1, __state.m_amount));
                    if (added) Api.Note("Feast: doubled.");
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPrefix]
            private static void CraftPre(InventoryGui __instance, Player player)
            {
                // Cleared before the try, so a failure cannot leave an old tag to be applied to
                // later items.
                s_tag = null;
                try
                {
                    var recipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                    if (recipe == null || recipe.m_item == null || player != Player.m_localPlayer ||
                        !Plugin.IsFood(recipe.m_item.m_itemData.m_shared)) return;
                    string f = (Api.HasPerk(Prof, PreserveLevel.Value) ? "P" : "") +
                               (Api.HasPerk(Prof, CampLevel.Value) ? "C" : "") +
                               (Api.HasPerk(Prof, SignatureLevel.Value) ? "S" : "");
                    // The item's shared name is stored so that only the crafted dish is tagged,
                    // and not other things added during the same craft.
                    if (f.Length > 0) { s_tag = f + "|" + player.GetPlayerName(); s_tagItem = recipe.m_item.m_itemData.m_shared.m_name; }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            /// <summary>
            /// A finalizer always runs, even if crafting throws, so the tag never leaks out of the
            /// craft.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyFinalizer]
            private static void CraftPost() { s_tag = null; s_tagItem = null; }

            private static void Incoming(ItemDrop.ItemData item, ref ItemDrop.ItemData __state)
            {
                __state = s_incoming;
                try
                {
                    // Items that already carry a tag keep their first cook. An item that would
                    // merge into a stack carries the tag as it arrives.
                    if (item != null && s_tag != null && item.m_shared != null && item.m_shared.m_name == s_tagItem &&
                        Plugin.IsFood(item.m_shared) && Plugin.TagOf(item).Length == 0)
                    {
                        // The dictionary is copied rather than edited in place, since the existing
                        // one may be shared with other items.
                        var d = item.m_customData != null ? new Dictionary<string, string>(item.m_customData) : new Dictionary<string, string>();
                        d[Key] = s_tag; item.m_customData = d;
                    }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
                // Assigned even when tagging fails, because FreeStack needs the incoming item
                // either way.
                s_incoming = item;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) }), HarmonyPrefix]
            private static void AddPre(ItemDrop.ItemData item, ref ItemDrop.ItemData __state) { Incoming(item, ref __state); }
            [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) }), HarmonyFinalizer]
            private static void AddFin(ItemDrop.ItemData __state) { s_incoming = __state; }
            [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }), HarmonyPrefix]
            private static void AddPosPre(ItemDrop.ItemData item, ref ItemDrop.ItemData __state) { Incoming(item, ref __state); }
            [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }), HarmonyFinalizer]
            private static void AddPosFin(ItemDrop.ItemData __state) { s_incoming = __state; }

            [HarmonyPatch(typeof(Inventory), "FindFreeStackItem"), HarmonyPostfix]
            private static void FreeStack(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
            {
                try
                {
                    var inc = s_incoming;
                    // A candidate stack with a different tag is swapped for a same-tag stack with
                    // room. If none exists the result is null, so the item takes a new slot.
                    if (__result == null || inc == null || Plugin.SameTag(__result, inc)) return;
                    ItemDrop.ItemData alt = null;
                    foreach (var it in __instance.GetAllItems())
                        if (it != inc && it.m_shared.m_name == name && it.m_quality == quality && it.m_stack < it.m_shared.m_maxStackSize &&
                            it.m_worldLevel == worldLevel && Plugin.SameTag(it, inc)) { alt = it; break; }
                    __result = alt;
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), "IsSameType"), HarmonyPostfix]
            private static void SameType(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
            {
                // Items whose tags differ stop counting as the same type, which keeps different
                // cooks' food from merging.
                try { if (__result && other != null && !Plugin.SameTag(__instance, other)) __result = false; }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            private static readonly AccessTools.FieldRef<ItemDrop, bool> s_stacked =
                SafePatch.FieldRef<ItemDrop, bool>("m_haveAutoStacked", m => UnityEngine.Debug.LogWarning("ZalteNor: " + m));

            [HarmonyPatch(typeof(ItemDrop), "AutoStackItems"), HarmonyPrefix]
            private static bool GroundStack(ItemDrop __instance)
            {
                try
                {
                    var d = __instance.m_itemData;
                    // Runs once per drop, since the flag set below makes later calls fall through
                    // to the original.
                    if (d == null || s_stacked(__instance) || !Plugin.IsFood(d.m_shared)) return true;
                    foreach (var col in Physics.OverlapSphere(__instance.transform.position, 4f, LayerMask.GetMask("item")))
                    {
                        var it = col != null && col.attachedRigidbody != null ? col.attachedRigidbody.GetComponent<ItemDrop>() : null;
                        if (it == null || it == __instance || it.m_itemData == null) continue;
                        if (it.m_itemData.m_shared.m_name == d.m_shared.m_name && !Plugin.SameTag(it.m_itemData, d))
                        {
                            // Marking the drop as stacked and skipping the original stops a
                            // differently tagged pile within 4 m from absorbing it.
                            s_stacked(__instance) = true;
                            return false;
                        }
                    }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
                return true;
            }

            [HarmonyPatch(typeof(Player), "EatFood"), HarmonyPostfix]
            private static void Eat(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                try
                {
                    string flags, cook;
                    if (!__result || __instance != Player.m_localPlayer || !Plugin.Parse(item, out flags, out cook)) return;
                    if (flags.Contains("P"))
                        foreach (var f in __instance.GetFoods())
                            if (f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name && f.m_time <= item.m_shared.m_foodBurnTime + 1f)
                                f.m_time = item.m_shared.m_foodBurnTime * (1f + PreserveBonus.Value);
                    // The cook must be the eater or in the eater's group, so food from strangers
                    // gives no rest.
                    if (flags.Contains("C") && (cook == __instance.GetPlayerName() || Api.GroupMemberNames().Contains(cook)) && NearStation(__instance.transform.position))
                    {
                        var sem = __instance.GetSEMan();
                        var rested = sem.GetStatusEffect(SEMan.s_statusEffectRested);
                        // A fresh Rested lasts exactly the bonus minutes, while an active one is
                        // extended by them.
                        if (rested == null) { rested = sem.AddStatusEffect(SEMan.s_statusEffectRested, true); if (rested != null) rested.m_ttl = CampMinutes.Value * 60f; }
                        else rested.m_ttl += CampMinutes.Value * 60f;
                        Api.Note("Camp cook: " + cook + "'s food keeps you rested longer.");
                    }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }

            /// <summary>
            /// Each signature dish adds its own fraction on top of the totals, so with a 0.1 bonus
            /// a 50 hp dish adds 5 hp.
            /// </summary>
            [HarmonyPatch(typeof(Player), "GetTotalFoodValue"), HarmonyPostfix]
            private static void Total(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                try
                {
                    foreach (var f in __instance.GetFoods())
                    {
                        string flags, cook;
                        if (Plugin.Parse(f.m_item, out flags, out cook) && flags.Contains("S"))
                        {
                            hp += f.m_health * SignatureBonus.Value;
                            stamina += f.m_stamina * SignatureBonus.Value;
                            eitr += f.m_eitr * SignatureBonus.Value;
                        }
                    }
                }
                catch (Exception e) { Api.Oops("ZalteNor/Cooking.cs", e); }
            }
        }

        // Camp cook only applies while the eater stands near a crafting or cooking
        // station.
        private static bool NearStation(Vector3 pos)
        {
            var all = s_stations();
            if (all != null) foreach (var s in all) if (s != null && Vector3.Distance(s.transform.position, pos) <= CampRange.Value) return true;
            // Cooking stations are not in the crafting-station list, so nearby colliders are
            // searched for them as well.
            foreach (var c in Physics.OverlapSphere(pos, CampRange.Value))
                if (c != null && c.GetComponentInParent<CookingStation>() != null) return true;
            return false;
        }
    }
}
