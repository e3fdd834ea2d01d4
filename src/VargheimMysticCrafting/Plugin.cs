/*
 * Adds level gates and perks for one profession ladder, covering gem cutting, refining, socketing
 * and magic gear, on top of the game and the optional Jewelcrafting mod. Awake reads the config,
 * builds and registers the ladder, and installs the Harmony patches. GemGate turns a product
 * prefab name into a required level, and both the recipe check and the furnace check rely on it.
 * Each DoCrafting prefix hands a Craft record to its postfix, which uses the earlier inventory
 * snapshot to find the crafted items. Shared static timestamps limit how often the socket and
 * furnace messages appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace VargheimMysticCrafting {
  /// <summary>
  /// The professions plugin is a hard dependency and Jewelcrafting is a soft one, so this plugin
  /// loads without Jewelcrafting; its hooks are looked up by name at runtime.
  /// </summary>
  [BepInPlugin(Guid, "VargheimMysticCrafting", Version)]
  [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
  [BepInDependency("org.bepinex.plugins.jewelcrafting", BepInDependency.DependencyFlags.SoftDependency)]
  public class Plugin : BaseUnityPlugin {
    public const string Guid = "fentetor.vargheim.mysticcrafting";
    public const string Version = "1.1.1";
    /// <summary>
    /// Key for the registered ladder and for every PerkLevel and HasPerk lookup in this class.
    /// </summary>
    const string Prof = "Jewelcrafting";

    internal static ConfigEntry<int> AdvancedLevel, FusionLevel, PerfectLevel, FocusLevel, AppraiserLevel,
        CutterLevel;
    internal static ConfigEntry<string> SocketLevels;
    internal static ConfigEntry<float> FocusCut, AppraiserBoost, CutterChance;
    internal static Plugin Instance;
    /// <summary>
    /// Each holds the Time.time of the last message shown, so the socket message shows at most once
    /// per 3 seconds and the furnace message once per 2.
    /// </summary>
    static float s_lastSocketMsg;
    static float s_lastFurnaceMsg;

    void Awake() {
      Instance = this;
      AdvancedLevel = Config.Bind("Perks", "AdvancedGemsLevel", 35, "Level to cut and upgrade advanced gems.");
      FusionLevel = Config.Bind("Perks", "GemFusionLevel", 50, "Level to craft merged (fused) gems.");
      PerfectLevel = Config.Bind("Perks", "PerfectGemsLevel", 55, "Level to craft perfect gems.");
      // Entries are level:sockets pairs, and the highest cap whose level is reached wins; with
      // this default, level 40 gives 2 sockets.
      SocketLevels = Config.Bind("Perks", "SocketLevels", "0:1,35:2,55:3",
        "Most sockets a player can add to an item, by Alchemist level: 'level:sockets', separated by ','.");
      FocusLevel = Config.Bind("Perks", "AttunedFocusLevel", 60, "Attuned focus level.");
      FocusCut = Config.Bind("Perks", "AttunedFocusEitrReduction", 0.1f,
        "Attuned focus: staffs and magic weapons you craft use this much less eitr.");
      AppraiserLevel = Config.Bind("Perks", "AppraiserLevel", 75, "Appraiser level.");
      AppraiserBoost = Config.Bind("Perks", "AppraiserFusionBoost", 0.25f,
        "Appraiser: fusion boxes you carry fill this much faster.");
      CutterLevel = Config.Bind("Perks", "MasterCutterLevel", 100, "Master cutter level.");
      CutterChance = Config.Bind("Perks", "MasterCutterChance", 0.1f,
        "Master cutter: chance a gem you cut comes out perfect.");
      Alchemy.Bind(Config);
      Content.AddTooltip(Tooltip);
      // Descriptions are built once here, so they show the config values read at startup; a
      // FocusCut of 0.1 shows as 10%.
      var ladder = new List<Api.Perk> {
        new Api.Perk(25, "Mystic gear", "All Wizardry gear by tier (staffs, wands, mage armor, robes); rings and necklaces."),
        new Api.Perk(AdvancedLevel.Value, "Advanced gems", "Cut and upgrade advanced gems; add a second socket."),
        new Api.Perk(35, "Steady hand", "Better socket success with level (Jewelcrafting)."),
        new Api.Perk(45, "Careful salvage", "Failed sockets return materials near where the item was made (Jewelcrafting)."),
        new Api.Perk(FusionLevel.Value, "Gem fusion", "Merge gems into stronger ones."),
        new Api.Perk(PerfectLevel.Value, "Perfect gems", "Craft perfect gems; add a third socket."),
        new Api.Perk(FocusLevel.Value, "Attuned focus",
          "Staffs and magic weapons you craft use " + Mathf.RoundToInt(FocusCut.Value * 100) + "% less eitr."),
        new Api.Perk(AppraiserLevel.Value, "Appraiser", "Fusion boxes you carry fill " +
          Mathf.RoundToInt(AppraiserBoost.Value * 100) + "% faster."),
        new Api.Perk(CutterLevel.Value, "Master cutter",
          Mathf.RoundToInt(CutterChance.Value * 100) + "% chance a gem you cut comes out perfect.")
      };
      ladder.AddRange(Alchemy.Perks());
      // Merges this ladder with the Alchemy perks, then sorts the whole list into ascending level
      // order before registering it.
      ladder.Sort((a, b) => a.Level.CompareTo(b.Level));
      Api.RegisterLadder(Prof, "VargheimMysticCrafting " + Version,
        "The Alchemist: gems and sockets, Wizardry gear, and the Alembic's potions and field kits. " +
        "Everyone can cut and socket simple gems and add the first socket; everyone can use potions and kits. " +
        "Brewing, mage gear, rings and necklaces are the Alchemist's, by tier.",
        ladder.ToArray());
      var harmony = new Harmony(Guid);
      SafePatch.Apply(harmony, typeof(Patches), msg => Logger.LogWarning(msg));
      SafePatch.Apply(harmony, typeof(Alchemy.Patches), msg => Logger.LogWarning(msg));
      // Any exception while hooking Jewelcrafting is only logged, so the rest of the plugin still
      // loads.
      try { PatchJewelcrafting(harmony); }
      catch (Exception e) { Logger.LogWarning("Jewelcrafting hooks skipped: " + e.Message); }
      Logger.LogInfo("VargheimMysticCrafting " + Version + " loaded.");
    }

    // gem refinement, by name (advanced_ merged_ perfect_)
    internal static int GemGate(string prefab) {
      // Order matters: Perfect_ is checked first, then Merged anywhere in the name, then
      // Advanced_, so "Advanced_Merged_X" needs FusionLevel. A result of 0 means no gate.
      if (prefab == null) return 0;
      if (prefab.StartsWith("Perfect_", StringComparison.OrdinalIgnoreCase)) return PerfectLevel.Value;
      if (prefab.IndexOf("Merged", StringComparison.OrdinalIgnoreCase) >= 0) return FusionLevel.Value;
      if (prefab.StartsWith("Advanced_", StringComparison.OrdinalIgnoreCase)) return AdvancedLevel.Value;
      return 0;
    }

    // most sockets the caller can add, by their level (admin bypass: level 100)
    internal static int SocketCap() {
      // When the API is inactive or admin bypass is on, level 100 is used, which with the default
      // table allows 3 sockets.
      int lvl = Api.Active && !Api.AdminBypass() ? Api.PerkLevel(Prof) : 100;
      // Starting at 1 keeps the first socket available even if every entry is malformed and
      // skipped.
      int best = 1;
      foreach (string part in SocketLevels.Value.Split(',')) {
        var kv = part.Split(':');
        if (kv.Length != 2 || !int.TryParse(kv[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int need) ||
            !int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cap)) continue;
        // Entries may come in any order because only the largest reachable cap is kept. At level
        // 40, "35:2" raises best to 2 and "55:3" is not reached.
        if (lvl >= need && cap > best) best = cap;
      }
      return best;
    }

    internal static int SocketCount(ItemDrop.ItemData item) {
      if (item == null || item.m_customData == null) return 0;
      // Uses the first custom-data key ending in Jewelcrafting.Sockets. An empty value counts as
      // one socket; "a,b,c" counts as three.
      foreach (var kv in item.m_customData)
        if (kv.Key.EndsWith("Jewelcrafting.Sockets", StringComparison.OrdinalIgnoreCase))
          return string.IsNullOrEmpty(kv.Value) ? 1 : kv.Value.Split(',').Length;
      return 0;
    }

    static string Tooltip(ItemDrop.ItemData i) {
      // Returns null for items without vp_attuned; otherwise it shows the crafter name that
      // CraftPost stored.
      if (i == null || i.m_customData == null || !i.m_customData.TryGetValue("vp_attuned", out string by))
        return null;
      return "<color=#b9a3ff>Attuned</color>: " + Mathf.RoundToInt(FocusCut.Value * 100) + "% less eitr. Made by " + by;
    }

    // Jewelcrafting is optional: patch only if it is installed
    static void PatchJewelcrafting(Harmony h) {
      // If Jewelcrafting is absent, both lookups give null and nothing is patched. The status line
      // is logged only when GemStones is found.
      var gems = AccessTools.TypeByName("Jewelcrafting.GemStones");
      var box = AccessTools.TypeByName("Jewelcrafting.FusionBoxSetup");
      var can = gems != null ? AccessTools.Method(gems, "CanAddMoreSockets") : null;
      var inc = box != null ? AccessTools.Method(box, "IncreaseBoxProgress") : null;
      if (can != null)
        h.Patch(can, postfix: new HarmonyMethod(typeof(Plugin), nameof(CanAddPostfix)));
      if (inc != null)
        h.Patch(inc, prefix: new HarmonyMethod(typeof(Plugin), nameof(ProgressPrefix)));
      if (gems != null)
        Instance.Logger.LogInfo("Jewelcrafting found: socket limit " + (can != null ? "on" : "missing") +
          ", appraiser " + (inc != null ? "on" : "missing") + ".");
    }

    /// <summary>
    /// Can only turn an allowed result into a refusal, never the reverse.
    /// </summary>
    static void CanAddPostfix(ItemDrop.ItemData item, ref bool __result) {
      try {
        if (!__result) return;
        int cap = SocketCap();
        // With a cap of 2, an item that already has 2 sockets is refused.
        if (SocketCount(item) < cap) return;
        __result = false;
        if (Time.time - s_lastSocketMsg > 3f) {
          s_lastSocketMsg = Time.time;
          Api.Message("You can add " + cap + " socket" + (cap == 1 ? "" : "s") + " at your Alchemist level.");
        }
      } catch (Exception e) { Api.Oops("VargheimMysticCrafting/MysticCrafting.cs", e); }
    }

    /// <summary>
    /// Swaps the sequence for a scaled list when the Appraiser level is reached; 0.4 with a boost
    /// of 0.25 becomes 0.5.
    /// </summary>
    static void ProgressPrefix(ref IEnumerable<float> progress) {
      try {
        if (progress == null || !Api.HasPerk(Prof, AppraiserLevel.Value)) return;
        var bonus = new List<float>();
        foreach (float p in progress) bonus.Add(p * (1f + AppraiserBoost.Value));
        progress = bonus;
      } catch (Exception e) { Api.Oops("VargheimMysticCrafting/MysticCrafting.cs", e); }
    }

    internal const string GemFurnace = "JC_Gemstone_Furnace";

    /// <summary>
    /// Matches the item to a conversion by shared name and gates by the output prefab, so the level
    /// depends on what the gem becomes.
    /// </summary>
    internal static int FurnaceGate(Smelter s, ItemDrop.ItemData item) {
      if (s == null || item == null || s.m_conversion == null) return 0;
      foreach (var c in s.m_conversion)
        if (c != null && c.m_from != null && c.m_to != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name)
          return GemGate(c.m_to.gameObject.name);
      return 0;
    }

    // attuned focus: staffs and magic weapons made in a workbench remember who made them
    internal sealed class Craft {
      public string Item;
      public bool Magic;
      public HashSet<ItemDrop.ItemData> Before;
      public string SimpleName;
      public int SimpleCount;
    }

    [HarmonyPatch]
    internal static class Patches {
      [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
      [HarmonyPostfix]
      static void Have(Player __instance, Recipe recipe, bool discover, ref bool __result) {
        try {
          // Skips discovery checks, other players and bypassed cases, and only ever turns true
          // into false.
          if (!__result || discover || __instance != Player.m_localPlayer || recipe == null || recipe.m_item == null ||
              !Api.Active || Api.AdminBypass()) return;
          int gate = GemGate(recipe.m_item.gameObject.name);
          if (gate > 0 && Api.PerkLevel(Prof) < gate) __result = false;
        } catch (Exception e) { Api.Oops("VargheimMysticCrafting/MysticCrafting.cs", e); }
      }

      // gem refinement: an alembic cannot smelt a gem you have not unlocked
      [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
      [HarmonyPrefix]
      static bool FurnaceAdd(Smelter __instance, Humanoid user, ref ItemDrop.ItemData item, ref bool __result) {
        try {
          // Returning true runs the original method, so only the gem furnace used by the local
          // player is gated.
          if (user != Player.m_localPlayer || user == null || !Api.Active || Api.AdminBypass() ||
              Utils.GetPrefabName(__instance.gameObject) != GemFurnace) return true;
          int lvl = Api.PerkLevel(Prof);
          // no item given: take the first one in the inventory the player may refine
          int best = 0;
          // With no item given, conversions are walked in order. The first held ingredient whose
          // output is allowed is used, and blocked outputs record the highest level they need.
          if (item == null) {
            Inventory inv = user.GetInventory();
            foreach (var conv in __instance.m_conversion) {
              if (conv == null || conv.m_from == null || conv.m_to == null) continue;
              ItemDrop.ItemData ing = inv.GetItem(conv.m_from.m_itemData.m_shared.m_name);
              if (ing == null) continue;
              int need = GemGate(conv.m_to.gameObject.name);
              // At level 40, holding only an ingredient that refines into a Perfect_ gem sets best
              // to PerfectLevel (55 by default), and the message names that level.
              if (need > lvl) { best = Math.Max(best, need); continue; }
              item = ing;
              return true;
            }
            // Nothing refinable is held at all, so the original method is left to handle the case.
            if (best == 0) return true;
          } else {
            best = FurnaceGate(__instance, item);
            if (best <= lvl) return true;
          }
          if (Time.time - s_lastFurnaceMsg > 2f) {
            s_lastFurnaceMsg = Time.time;
            Api.Message("You need Alchemist " + best + " to refine that gem.");
          }
          // Setting the result to false and returning false skips the original method.
          __result = false;
          return false;
        } catch { return true; }
      }

      // attuned focus: staffs and magic weapons cost less eitr
      [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[0])]
      [HarmonyPostfix]
      static void Eitr(Attack __instance, ref float __result) {
        try {
          // m_weapon is read by reflection. An attuned weapon's eitr cost is scaled for whoever
          // wields it: 20 with a cut of 0.1 becomes 18.
          ItemDrop.ItemData w = Traverse.Create(__instance).Field("m_weapon").GetValue<ItemDrop.ItemData>();
          if (w != null && w.m_customData != null && w.m_customData.ContainsKey("vp_attuned"))
            __result = __result * (1f - FocusCut.Value);
        } catch (Exception e) { Api.Oops("VargheimMysticCrafting/MysticCrafting.cs", e); }
      }

      [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
      [HarmonyPrefix]
      static void CraftPre(InventoryGui __instance, Player player, out Craft __state) {
        __state = null;
        try {
          Recipe recipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
          ItemDrop.ItemData upgrade = Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
          // Upgrades, other players and recipes without an item get no state, and CraftPost then
          // does nothing.
          if (recipe == null || recipe.m_item == null || upgrade != null || player != Player.m_localPlayer) return;
          ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
          // Only non-stackable items whose skill is ElementalMagic or BloodMagic count as magic.
          bool magic = (shared.m_skillType == Skills.SkillType.ElementalMagic || shared.m_skillType == Skills.SkillType.BloodMagic)
            && shared.m_maxStackSize == 1;
          bool simple = recipe.m_item.gameObject.name.StartsWith("Simple_", StringComparison.OrdinalIgnoreCase);
          if ((magic && Api.HasPerk(Prof, FocusLevel.Value)) || (simple && Api.HasPerk(Prof, CutterLevel.Value))) {
            __state = new Craft { Item = recipe.m_item.gameObject.name, Magic = magic,
              Before = new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()) };
            // A magic product never gets the simple-gem count, so the cutter roll cannot apply to
            // it.
            if (simple && !magic) {
              __state.SimpleName = shared.m_name;
              __state.SimpleCount = player.GetInventory().CountItems(shared.m_name);
            }
          }
        } catch (Exception e) { Api.Oops("VargheimMysticCrafting/MysticCrafting.cs", e); }
      }

      [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
      [HarmonyPostfix]
      static void CraftPost(Player player, Craft __state) {
        if (__state == null || player == null) return;
        try {
          Inventory inv = player.GetInventory();
          // Every new item, not in Before and with the recipe's drop prefab name, is marked with
          // the player's name. Magic crafts return here without a cutter roll.
          if (__state.Magic) {
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) {
              if (item == null || __state.Before.Contains(item) || item.m_dropPrefab == null ||
                  item.m_dropPrefab.name != __state.Item) continue;
              item.m_customData["vp_attuned"] = player.GetPlayerName();
            }
            return;
          }
          // The roll happens only if the simple gem count went up, meaning the craft produced
          // gems.
          if (__state.SimpleName == null || inv.CountItems(__state.SimpleName) <= __state.SimpleCount) return;
          // Random.value is in [0,1], so a chance of 0.1 succeeds about one craft in ten.
          if (UnityEngine.Random.value >= CutterChance.Value) return;
          // Swaps the prefix, so "Simple_X" becomes "Perfect_X"; if either prefab is missing,
          // nothing changes.
          string perfect = "Perfect_" + __state.Item.Substring("Simple_".Length);
          GameObject perfectPrefab = ObjectDB.instance.GetItemPrefab(perfect);
          GameObject simplePrefab = ObjectDB.instance.GetItemPrefab(__state.Item);
          if (perfectPrefab == null || simplePrefab == null) return;
          string gem = simplePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
          // One simple gem is removed before a perfect one is added, so the total count stays the
          // same; with no room for the perfect gem the simple one goes back.
          if (inv.CountItems(gem) <= 0) return;
          inv.RemoveItem(gem, 1);
          if (!inv.AddItem(perfectPrefab, 1)) { inv.AddItem(simplePrefab, 1); return; }
          Api.Message("Master cutter: a perfect gem!");
        } catch (Exception e) { Api.Oops("VargheimMysticCrafting/MysticCrafting.cs", e); }
      }
    }
  }
}
