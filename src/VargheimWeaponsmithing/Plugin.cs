/*
 * A professions plugin adds a weaponsmithing ladder to the shared professions framework. Awake
 * binds the config, builds the Sharpened status effect and the whetstone item and recipe, and
 * registers a tooltip, a field action and the perk ladder. It then applies two Harmony patch
 * classes. Crafting prefix/postfix pairs snapshot state through Harmony's __state and stamp tags
 * into item custom data after a craft or upgrade. Attack, stamina and durability postfixes read
 * those tags back on later calls. All of these share the static config entries and the Sharpened
 * effect.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Api = VargheimProfessions.Api;

namespace VargheimWeaponsmithing
{
    /// <summary>
    /// The dependency attribute requires the professions plugin at version 0.4.0 or newer before
    /// this plugin loads.
    /// </summary>
    [BepInPlugin(Guid, "VargheimWeaponsmithing", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "fentetor.vargheim.weaponsmithing";
        public const string Version = "1.1.2";
        const string Prof = "Weaponsmithing";

        /// <summary>
        /// Prefab name passed to AddItem and AddRecipe, and matched against m_dropPrefab.name in
        /// the UseItem prefix to recognise a whetstone.
        /// </summary>
        internal const string Stone = "VP_Whetstone";
        /// <summary>
        /// Level entries are read once in Awake for the recipe, action and ladder, but the perk
        /// checks in the patches read them again on every call.
        /// </summary>
        internal static ConfigEntry<int> StoneLevel, BalanceLevel, FieldLevel, MasterLevel, QuenchLevel, TemperedLevel;
        /// <summary>
        /// The patches read these on every call, while the tooltip and perk texts built in Awake
        /// keep the values from load time.
        /// </summary>
        internal static ConfigEntry<float> StoneBonus, StoneMinutes, BalanceCut, MasterBonus, QuenchBonus;
        internal static ConfigEntry<string> StoneRecipe;
        /// <summary>
        /// Created once in Awake; UseItem applies it and ModifyAttack detects it by its name hash.
        /// </summary>
        internal static StatusEffect Sharpened;

        void Awake()
        {
            StoneLevel = Config.Bind("Perks", "WhetstonesLevel", 30, "Whetstones: level to craft them (anyone can use them).");
            StoneRecipe = Config.Bind("Perks", "WhetstoneRecipe", "Stone:2,Flint:2", "Materials for two whetstones (crafted at the workbench).");
            StoneBonus = Config.Bind("Perks", "WhetstoneDamageBonus", 0.10f, "Whetstone: extra weapon damage.");
            StoneMinutes = Config.Bind("Perks", "WhetstoneMinutes", 10f, "Whetstone: how long it lasts (real minutes).");
            QuenchLevel = Config.Bind("Perks", "QuenchLevel", 40, "Quench level.");
            QuenchBonus = Config.Bind("Perks", "QuenchDurabilityBonus", 0.25f, "Quench: weapons you craft have this much more durability (0.25 = they wear 20% slower).");
            TemperedLevel = Config.Bind("Perks", "TemperedEdgeLevel", 60, "Tempered edge: upgrading a modded weapon to level 3 or higher returns one of the Miner's flux.");
            BalanceLevel = Config.Bind("Perks", "BalancedMakeLevel", 50, "Balanced make level.");
            BalanceCut = Config.Bind("Perks", "BalancedMakeStaminaReduction", 0.10f, "Balanced make: weapons you craft use this much less stamina per swing.");
            FieldLevel = Config.Bind("Perks", "FieldSharpeningLevel", 70, "Field sharpening: repair the weapons in your inventory anywhere (button in the Professions window).");
            MasterLevel = Config.Bind("Perks", "MasterworkLevel", 90, "Masterwork level.");
            MasterBonus = Config.Bind("Perks", "MasterworkDamageBonus", 0.05f, "Masterwork: extra damage for weapons you craft.");

            // StatusEffect is a ScriptableObject, so it must come from CreateInstance rather than
            // new.
            Sharpened = ScriptableObject.CreateInstance<StatusEffect>();
            Sharpened.name = "VP_Sharpened";
            Sharpened.m_name = "Sharpened";
            Sharpened.m_tooltip = "+" + Mathf.RoundToInt(StoneBonus.Value * 100) + "% weapon damage.";
            // m_ttl is in seconds, so the default 10 minutes gives 600.
            Sharpened.m_ttl = StoneMinutes.Value * 60f;
            VargheimProfessions.Content.AddStatusEffect(Sharpened);

            // Clearing m_consumeStatusEffect leaves the game's consume path with no effect to
            // apply; the UseItem prefix applies Sharpened and removes the stone instead.
            VargheimProfessions.Content.AddItem("Flint", Stone, "Whetstone", "A weaponsmith's sharpening stone. Use it for +" + Mathf.RoundToInt(StoneBonus.Value * 100) + "% weapon damage for " + StoneMinutes.Value + " minutes.",
                s => { s.m_itemType = ItemDrop.ItemData.ItemType.Consumable; s.m_maxStackSize = 20; s.m_weight = 0.5f; s.m_consumeStatusEffect = null;
                    // The status effect borrows the whetstone's first icon, and only when one
                    // exists.
                    if (s.m_icons != null && s.m_icons.Length > 0) Sharpened.m_icon = s.m_icons[0]; });
            VargheimProfessions.Content.AddRecipe(Stone, "piece_workbench", 1, 2, StoneRecipe.Value, Prof, StoneLevel.Value);

            VargheimProfessions.Content.AddTooltip(Tooltip);
            // The button is gated at FieldLevel as read at load; FieldSharpen's returned string is
            // the message for it.
            VargheimProfessions.Content.AddAction(Prof, FieldLevel.Value, "Field sharpening: repair my weapons", FieldSharpen);

            // The Quench text turns a durability bonus into a wear reduction with Q/(1+Q): 0.25
            // gives 0.25/1.25 = 0.2, shown as "20% slower".
            Api.RegisterLadder(Prof, "VargheimWeaponsmithing " + Version, "Crafts and upgrades modded weapons, shields, bows, crossbows and ammo by tier. Gains experience from crafting and upgrading them.",
                new Api.Perk(StoneLevel.Value, "Whetstones", "Craft whetstones: +" + Mathf.RoundToInt(StoneBonus.Value * 100) + "% damage for " + StoneMinutes.Value + " minutes. Anyone can use them."),
                new Api.Perk(QuenchLevel.Value, "Quench", "Weapons you craft wear " + Mathf.RoundToInt(QuenchBonus.Value / (1 + QuenchBonus.Value) * 100) + "% slower."),
                new Api.Perk(BalanceLevel.Value, "Balanced make", "Weapons you craft use " + Mathf.RoundToInt(BalanceCut.Value * 100) + "% less stamina per swing."),
                new Api.Perk(TemperedLevel.Value, "Tempered edge", "Upgrading a modded weapon to level 3 or higher returns one Miner's flux."),
                new Api.Perk(FieldLevel.Value, "Field sharpening", "Repair the weapons in your inventory anywhere (button below)."),
                new Api.Perk(MasterLevel.Value, "Masterwork", "Weapons you craft get +" + Mathf.RoundToInt(MasterBonus.Value * 100) + "% damage and show \"Forged by <name>\"."));

            var harmony = new Harmony(Guid);
            // Each patch class is applied in its own call, and SafePatch reports problems through
            // the logger as warnings.
            VargheimProfessions.SafePatch.Apply(harmony, typeof(Patches), msg => Logger.LogWarning(msg));
            VargheimProfessions.SafePatch.Apply(harmony, typeof(TemperPatches), msg => Logger.LogWarning(msg));
            Logger.LogInfo("VargheimWeaponsmithing " + Version + " loaded.");
        }

        /// <summary>
        /// Shields and tools count as weapons here, while ammo types do not; a null item or null
        /// shared data gives false.
        /// </summary>
        internal static bool IsWeapon(ItemDrop.ItemData i)
        {
            if (i == null || i.m_shared == null) return false;
            switch (i.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the item, its custom data or the key is missing, so callers test
        /// presence against null.
        /// </summary>
        static string Tag(ItemDrop.ItemData i, string key)
        {
            string v;
            return i != null && i.m_customData != null && i.m_customData.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Joins one line per tag with newlines and returns an empty string when the item has none.
        /// For example, QuenchBonus 0.25 shows "+25% durability".
        /// </summary>
        static string Tooltip(ItemDrop.ItemData i)
        {
            string s = "";
            // Masterwork also prints the crafter's name, which CraftPost stored as the tag value.
            if (Tag(i, "vp_quench") != null) s += "<color=#c9a84c>Quenched</color> (+" + Mathf.RoundToInt(QuenchBonus.Value * 100) + "% durability)";
            if (Tag(i, "vp_balanced") != null) s += (s.Length > 0 ? "\n" : "") + "<color=#ffd27a>Balanced</color>: " + Mathf.RoundToInt(BalanceCut.Value * 100) + "% less stamina per swing";
            var by = Tag(i, "vp_masterwork");
            if (by != null) s += (s.Length > 0 ? "\n" : "") + "<color=#ffd27a>Masterwork</color>: +" + Mathf.RoundToInt(MasterBonus.Value * 100) + "% damage. Forged by " + by;
            return s;
        }

        /// <summary>
        /// Returns null with no local player. Only weapons that use durability and sit below their
        /// maximum are counted; 1 gives "weapon" and 3 gives "weapons".
        /// </summary>
        static string FieldSharpen()
        {
            var p = Player.m_localPlayer;
            if (p == null) return null;
            int n = 0;
            foreach (var item in p.GetInventory().GetAllItems())
            {
                if (IsWeapon(item) && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                {
                    // GetMaxDurability passes through the MaxDurability postfix, so quenched items
                    // refill to their raised maximum.
                    item.m_durability = item.GetMaxDurability();
                    n++;
                }
            }
            return n > 0 ? "Sharpened and repaired " + n + " weapon" + (n == 1 ? "" : "s") + "." : "Your weapons are already sharp.";
        }

        /// <summary>
        /// Passed from CraftPre to CraftPost: the crafted item's shared name and the set of items
        /// held before crafting, so new items can be told apart.
        /// </summary>
        internal sealed class Craft
        {
            public string Name;
            public HashSet<ItemDrop.ItemData> Before;
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Returning true runs the game's UseItem; returning false skips it.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "UseItem")]
            [HarmonyPrefix]
            static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                try
                {
                    // Any other item, or a stone used by another humanoid, falls through to the
                    // original.
                    if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != Stone || __instance != Player.m_localPlayer) return true;
                    // When the stone is used outside the inventory screen while something is
                    // hovered, the original use goes ahead.
                    if (!fromInventoryGui && __instance.GetHoverObject() != null) return true;
                    // TTL is set again on each use so it follows the current StoneMinutes value.
                    Sharpened.m_ttl = StoneMinutes.Value * 60f;
                    __instance.GetSEMan().AddStatusEffect(Sharpened, true);
                    (inventory ?? __instance.GetInventory()).RemoveItem(item, 1);
                    Api.Note("Your weapons are sharpened.");
                }
                catch (Exception e) { Debug.LogWarning("VargheimWeaponsmithing: " + e.Message); }
                // Reached after a handled whetstone, and also after a caught exception, so the
                // original is skipped in both cases.
                return false;
            }

            /// <summary>
            /// The bonuses add rather than multiply: a sharpened masterwork hit with 0.10 and 0.05
            /// gets f = 1.15.
            /// </summary>
            [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
            [HarmonyPostfix]
            static void ModifyAttack(SEMan __instance, ref HitData hitData)
            {
                try
                {
                    float f = 1f;
                    if (__instance.HaveStatusEffect(Sharpened.NameHash())) f += StoneBonus.Value;
                    // m_character is read by reflection; a character that is not a Humanoid gives
                    // null, so only the whetstone bonus can apply.
                    var character = Traverse.Create(__instance).Field("m_character").GetValue<Character>() as Humanoid;
                    if (Tag(character != null ? character.GetCurrentWeapon() : null, "vp_masterwork") != null) f += MasterBonus.Value;
                    // Modify is called only when some bonus applied.
                    if (f != 1f) hitData.m_damage.Modify(f);
                }
                catch (Exception e) { Api.Oops("VargheimWeaponsmithing/Weaponsmithing.cs", e); }
            }

            /// <summary>
            /// Balanced weapons scale the stamina result by 1 - BalanceCut: 20 stamina with 0.10
            /// becomes 18.
            /// </summary>
            [HarmonyPatch(typeof(Attack), "GetAttackStamina", new Type[] { })]
            [HarmonyPostfix]
            static void Stamina(Attack __instance, ref float __result)
            {
                try
                {
                    var weapon = Traverse.Create(__instance).Field("m_weapon").GetValue<ItemDrop.ItemData>();
                    if (Tag(weapon, "vp_balanced") != null) __result *= (1f - BalanceCut.Value);
                }
                catch (Exception e) { Api.Oops("VargheimWeaponsmithing/Weaponsmithing.cs", e); }
            }

            /// <summary>
            /// Patches the overload that takes an int quality; quenched items get 1 + QuenchBonus
            /// times the maximum, so 200 becomes 250.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new Type[] { typeof(int) })]
            [HarmonyPostfix]
            static void MaxDurability(ItemDrop.ItemData __instance, ref float __result)
            {
                try { if (Tag(__instance, "vp_quench") != null) __result *= (1f + QuenchBonus.Value); }
                catch (Exception e) { Api.Oops("VargheimWeaponsmithing/Weaponsmithing.cs", e); }
            }

            /// <summary>
            /// Only fresh crafts are tracked: no upgrade item, the local player, a weapon type, and
            /// a stack size of at most one.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyPrefix]
            static void CraftPre(InventoryGui __instance, Player player, out Craft __state)
            {
                __state = null;
                try
                {
                    var recipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                    var up = Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                    if (recipe == null || recipe.m_item == null || up != null || player != Player.m_localPlayer || !IsWeapon(recipe.m_item.m_itemData) || recipe.m_item.m_itemData.m_shared.m_maxStackSize > 1) return;
                    // Snapshot of the items held before the craft; CraftPost tags only items not
                    // in this set.
                    __state = new Craft { Name = recipe.m_item.m_itemData.m_shared.m_name, Before = new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()) };
                }
                catch (Exception e) { Api.Oops("VargheimWeaponsmithing/Weaponsmithing.cs", e); }
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyPostfix]
            static void CraftPost(Player player, Craft __state)
            {
                // A null state means CraftPre did not track this craft or hit an exception.
                if (__state == null || player == null) return;
                try
                {
                    bool balanced = Api.HasPerk(Prof, BalanceLevel.Value), masterwork = Api.HasPerk(Prof, MasterLevel.Value), quench = Api.HasPerk(Prof, QuenchLevel.Value);
                    // Without any of the three perks there is nothing to stamp, so the inventory
                    // is not scanned.
                    if (!balanced && !masterwork && !quench) return;
                    foreach (var item in player.GetInventory().GetAllItems())
                    {
                        // New items are matched by shared name, so a newly added item with the
                        // same name also gets tagged.
                        if (item == null || __state.Before.Contains(item) || item.m_shared.m_name != __state.Name) continue;
                        if (balanced) item.m_customData["vp_balanced"] = "1";
                        // The quench tag is written before GetMaxDurability, so the refill uses
                        // the raised maximum.
                        if (quench) { item.m_customData["vp_quench"] = "1"; item.m_durability = item.GetMaxDurability(); }
                        if (masterwork) item.m_customData["vp_masterwork"] = player.GetPlayerName();
                    }
                }
                catch (Exception e) { Api.Oops("VargheimWeaponsmithing/Weaponsmithing.cs", e); }
            }
        }

        /// <summary>
        /// A second prefix/postfix pair on DoCrafting with its own state type, kept apart from the
        /// craft-tagging pair.
        /// </summary>
        [HarmonyPatch]
        internal static class TemperPatches
        {
            internal sealed class Temper
            {
                /// <summary>
                /// Flux holds the ItemData of the requirement's resource prefab; its drop prefab is
                /// what gets returned.
                /// </summary>
                public ItemDrop.ItemData Item, Flux;
                public int Quality;
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyPrefix]
            static void TemperPre(InventoryGui __instance, Player player, out Temper __state)
            {
                __state = null;
                try
                {
                    var recipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                    var up = Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                    // Upgrades only: the target level is m_quality + 1, so quality 2 going to 3
                    // qualifies and 1 going to 2 does not.
                    if (recipe == null || up == null || player != Player.m_localPlayer || !IsWeapon(up) || up.m_quality + 1 < 3 || !Api.HasPerk(Prof, TemperedLevel.Value)) return;
                    foreach (var req in recipe.m_resources)
                    {
                        // Requirements that cost nothing per level cannot count as a flux that was
                        // spent.
                        if (req == null || req.m_resItem == null || req.m_amountPerLevel <= 0) continue;
                        string n = req.m_resItem.gameObject.name;
                        // The first requirement whose prefab name has this prefix is taken as the
                        // flux to return.
                        if (n.StartsWith("VP_MiningT", StringComparison.Ordinal)) // any tier of miner flux
                        {
                            // The pre-upgrade quality is stored so the postfix can confirm the
                            // upgrade happened.
                            __state = new Temper { Item = up, Flux = req.m_resItem.m_itemData, Quality = up.m_quality };
                            return;
                        }
                    }
                }
                catch { __state = null; }
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            [HarmonyPostfix]
            static void TemperPost(Player player, Temper __state)
            {
                if (__state == null || player == null) return;
                try
                {
                    // A return is made only when the item's quality rose by exactly one from the
                    // stored value.
                    if (__state.Item == null || __state.Item.m_quality != __state.Quality + 1) return;
                    var inv = player.GetInventory();
                    // The note appears only when AddItem reports that the flux was added.
                    if (inv.AddItem(__state.Flux.m_dropPrefab, 1)) Api.Note("Tempered edge: one " + Localization.instance.Localize(__state.Flux.m_shared.m_name) + " returned.");
                }
                catch (Exception e) { Api.Oops("VargheimWeaponsmithing/Weaponsmithing.cs", e); }
            }
        }
    }
}
