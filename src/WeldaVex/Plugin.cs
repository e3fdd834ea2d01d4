/*
 * Registers a Fishing profession ladder whose perk levels, chances and curves come from config,
 * adds two profession-window actions, and applies Harmony patches that change the fishing float,
 * crafting results and caught fish. 'Read the water' places map pins that Update removes after a
 * minute. Catch handling takes two steps: the prefix on Fish.Pickup grades the fish once, changes
 * its quality and stages a Pending entry. The postfix on Humanoid.Pickup commits that entry (log,
 * XP, perfect reward, double catch) only when a pickup actually succeeds. Roe keeper wraps
 * DoCrafting with a prefix and postfix that compare inventory counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace WeldaVex;

// Profession-driven fishing.
// Perks (in the Fishing ladder):
//   Steady hands / Angler      - the fish fights less, by level
//   Double catch / Master      - chance to land a second fish
//   Perfect/Lunker catches     - a landed fish gains a star
//   Big catch                  - chance a landed fish is one size bigger
//   Strong line                - reeling and holding cost less stamina
//   Fish sense                 - button: marks fish within range on the map
//   Roe keeper                 - chance a fishing craft yields an extra of its output
//   Boat angler                - the line reaches further and breaks later (fishing from a moving ship)
//   Deep line                  - a steadier bar, and fish sense reaches further
[BepInPlugin(Plugin.Guid, "WeldaVex", Plugin.Version)]
[BepInDependency("fentetor.vargheim.professions", "0.6.0")]
[BepInDependency("Azumatt.Hooked", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the plugin id and as the Harmony instance id in Awake.
    /// </summary>
    public const string Guid = "fentetor.vargheim.fishing";
    public const string Version = "1.4.5";
    /// <summary>
    /// Profession name passed to every Api and Content call, so it has to match the ladder
    /// registered in Awake.
    /// </summary>
    private const string Prof = "Fishing";

    // Levels and chances - all configurable
    internal static ConfigEntry<int> SteadyLevel, DoubleLevel, LineLevel, BigLevel, SenseLevel, BoatLevel, MasterLevel, DeepLevel, RoeLevel;
    /// <summary>
    /// Chances are fractions from 0 to 1 compared against Random.value, DeepBar is in pixels and
    /// DeepSense is a range multiplier.
    /// </summary>
    internal static ConfigEntry<float> DeepBar, DeepSense, RoeChance, DoubleChance, LineSaving, BigChance, SenseRange, BoatBonus, MasterDoubleChance;
    /// <summary>
    /// Read only in Pickup_Pre, where the XP for a fish is interpolated between CatchXp and
    /// CatchXpHardest and then scaled per star.
    /// </summary>
    internal static ConfigEntry<float> CatchXp, CatchXpHardest, CatchXpPerStar;
    /// <summary>
    /// Strings in "level:value, level:value" form, meant for Curve.
    /// </summary>
    internal static ConfigEntry<string> SpeedCurve, BarCurve, ThrashCurve;

    /// <summary>
    /// Set first thing in Awake; Log, Warn and several catch blocks dereference it, so they cannot
    /// run before Awake.
    /// </summary>
    internal static Plugin Instance;

    /// <summary>
    /// Reflection handle to Fish's private item field; it is null if the field is not found, and
    /// ItemOf then falls back to GetComponent.
    /// </summary>
    private static readonly FieldInfo s_fishItem = AccessTools.Field(typeof(Fish), "m_itemDrop");

    internal static void Log(string m) => Instance.Logger.LogInfo(m);
    internal static void Warn(string m) => Instance.Logger.LogWarning(m);

    // ---- shared small helpers ------------------------------------------------------------------

    internal static ItemDrop ItemOf(Fish f)
    {
        if (f == null) return null;
        ItemDrop i = s_fishItem != null ? s_fishItem.GetValue(f) as ItemDrop : null;
        // The object cast makes this a plain reference check that skips Unity's overloaded null
        // test, so a field value that is not a null reference is returned even if Unity reports it
        // destroyed.
        return (object)i != null ? i : f.GetComponent<ItemDrop>();
    }

    private void Awake()
    {
        Instance = this;
        // Every perk description below is built from .Value once at startup, so the texts keep the
        // values read at load.
        SteadyLevel = Config.Bind("Perks", "SteadyHandsLevel", 10, "Steady hands: from this level the Hooked fish moves slower and the catch bar grows with your level (see the curves).");
        SpeedCurve = Config.Bind("Perks", "FishSpeedByLevel", "0:1.0, 10:0.9, 30:0.75, 50:0.6, 75:0.45, 100:0.4", "Hooked fish speed multiplier by Angler level (level:multiplier, straight lines between). Everyone else uses the level-0 value.");
        ThrashCurve = Config.Bind("Perks", "ThrashByLevel", "0:1.0, 30:0.7, 50:0.5, 75:0.3, 100:0.2", "Hooked escape/thrash difficulty multiplier by Angler level.");
        BarCurve = Config.Bind("Perks", "BarBonusByLevel", "0:0, 10:8, 30:24, 50:48, 75:72, 100:96", "Extra catch-bar height (pixels) by Angler level, on top of Hooked's own skill bonus.");
        DoubleLevel = Config.Bind("Perks", "DoubleCatchLevel", 30, "Double catch level.");
        DoubleChance = Config.Bind("Perks", "DoubleCatchChance", 0.25f, "Double catch: chance a landed fish comes with a second one.");
        LineLevel = Config.Bind("Perks", "StrongLineLevel", 35, "Strong line level.");
        LineSaving = Config.Bind("Perks", "StrongLineStaminaSaving", 0.3f, "Strong line: reeling and holding a hooked fish cost this much less stamina.");
        BigLevel = Config.Bind("Perks", "BigCatchLevel", 45, "Big catch level.");
        BigChance = Config.Bind("Perks", "BigCatchChance", 0.25f, "Big catch: chance a landed fish is one size bigger.");
        CatchXp = Config.Bind("Perks", "CatchXp", 1f, "Fishing experience for landing the easiest fish (perch).");
        CatchXpHardest = Config.Bind("Perks", "CatchXpHardest", 12f, "Fishing experience for landing the hardest fish (hook force at or above the minigame's HookForceForHardest); fish in between scale linearly.");
        CatchXpPerStar = Config.Bind("Perks", "CatchXpPerStar", 0.5f, "Extra experience multiplier per star above one (a 3-star fish pays 1 + 2 x this).");
        SenseLevel = Config.Bind("Perks", "FishSenseLevel", 50, "Fish sense level (button in the Professions window).");
        SenseRange = Config.Bind("Perks", "FishSenseRange", 80f, "Fish sense: fish within this range are marked on the map for a minute.");
        BoatLevel = Config.Bind("Perks", "BoatAnglerLevel", 55, "Boat angler level.");
        BoatBonus = Config.Bind("Perks", "BoatAnglerLineBonus", 0.5f, "Boat angler: the line reaches this much further and breaks this much later (fishing from a moving ship).");
        MasterLevel = Config.Bind("Perks", "MasterAnglerLevel", 100, "Master angler level.");
        MasterDoubleChance = Config.Bind("Perks", "MasterAnglerDoubleChance", 0.5f, "Master angler: Double catch chance becomes this.");
        // The minigame binds its own settings into the same config file here.
        WeldaVex.Minigame.Bind(Config);
        DeepLevel = Config.Bind("Perks", "DeepLineLevel", 65, "Deep line level.");
        DeepBar = Config.Bind("Perks", "DeepLineBarBonus", 16f, "Deep line: extra catch-bar height (pixels).");
        DeepSense = Config.Bind("Perks", "DeepLineSenseMultiplier", 2f, "Deep line: 'Read the water' range multiplier.");
        RoeLevel = Config.Bind("Perks", "RoeKeeperLevel", 75, "Roe keeper level.");
        RoeChance = Config.Bind("Perks", "RoeKeeperChance", 0.25f, "Roe keeper: chance a Fishing tier-material craft yields one extra.");

        // 'Read the water' is offered from SenseLevel, and the fish log from level 0, to everyone
        // with the profession.
        Content.AddAction(Prof, SenseLevel.Value, "Read the water", FishSense);
        Content.AddAction(Prof, 0, "Fish log", FishLog.Show);
        Api.RegisterLadder(Prof, "WeldaVex " + Version,
            "The game's Fishing skill. Simple Bait is open to everyone; Forest Bait and every bait above it, lures and modded rods are yours to make, by tier. " +
            "Your tier materials (fish oil, glue, salt...) go into fish dishes, capes and magic gear.",
            new Api.Perk(SteadyLevel.Value, "Steady hands", "Fish finder: hold a rod with nothing cast to see what swims within 15 m and the bait each takes. The fish fights less as you level: longer rests and shorter runs in the Vargheim fight (Hooked: slower fish, bigger bar)."),
            new Api.Perk(DoubleLevel.Value, "Double catch", Mathf.RoundToInt(DoubleChance.Value * 100) + "% chance a landed fish comes with a second one."),
            new Api.Perk(LineLevel.Value, "Strong line", "Reeling and holding a hooked fish cost " + Mathf.RoundToInt(LineSaving.Value * 100) + "% less stamina."),
            new Api.Perk(BigLevel.Value, "Big catch", Mathf.RoundToInt(BigChance.Value * 100) + "% chance a landed fish is one size bigger."),
            new Api.Perk(SenseLevel.Value, "Fish sense", "'Read the water' in this window marks every fish within " + Mathf.RoundToInt(SenseRange.Value) + " m on the map for a minute."),
            new Api.Perk(BoatLevel.Value, "Boat angler", "Your line reaches " + Mathf.RoundToInt(BoatBonus.Value * 100) + "% further and breaks that much later: fish from a moving ship."),
            new Api.Perk(DeepLevel.Value, "Deep line", "A steadier catch bar (+" + Mathf.RoundToInt(DeepBar.Value) + " px) and 'Read the water' reaches " + DeepSense.Value + "x as far."),
            new Api.Perk(RoeLevel.Value, "Roe keeper", Mathf.RoundToInt(RoeChance.Value * 100) + "% chance a Fishing tier material (Fish Oil, Pike Glue...) craft yields one extra."),
            new Api.Perk(MasterLevel.Value, "Master angler", "Double catch " + Mathf.RoundToInt(MasterDoubleChance.Value * 100) + "%, and the fish barely fights (speed x0.4)."));
        // One Harmony instance serves every patch set. Each SafePatch.Apply call gets a callback
        // that writes warnings to this plugin's logger.
        var h = new Harmony(Guid);
        SafePatch.Apply(h, typeof(Patches), m => Logger.LogWarning(m));
        SafePatch.Apply(h, typeof(Minigame.MinigamePatches), m => Logger.LogWarning(m));
        // The bridge to the soft dependency receives the same Harmony instance.
        HookedBridge.Patch(h);
        Log("WeldaVex " + Version + " loaded.");
    }

    /// <summary>
    /// The player's level in this profession as reported by Api.PerkLevel; the level checks in
    /// Patches compare against it.
    /// </summary>
    internal static int Level() => Api.PerkLevel(Prof);

    // "0:1.0, 10:0.9, 30:0.75": linear interpolation between the points, clamped at the ends
    internal static float Curve(string text, float level, float fallback)
    {
        // Each comma-separated "level:value" entry becomes a point. An entry with no colon, a
        // colon in first position, or an unparsable number is skipped, and if nothing parses, the
        // fallback is returned.
        List<KeyValuePair<float, float>> points = new List<KeyValuePair<float, float>>();
        foreach (string part in (text ?? "").Split(','))
        {
            int colon = part.IndexOf(':');
            float pointLevel, value;
            // Invariant culture makes "0.9" parse with a decimal point on any system locale.
            if (colon > 0 && float.TryParse(part.Substring(0, colon).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pointLevel) && float.TryParse(part.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                points.Add(new KeyValuePair<float, float>(pointLevel, value));
            }
        }
        if (points.Count == 0) return fallback;
        // Points may be written in any order; sorting by level makes the scan below find the
        // bracketing pair.
        points.Sort((x, y) => x.Key.CompareTo(y.Key));
        if (level <= points[0].Key) return points[0].Value;
        for (int i = 1; i < points.Count; i++)
        {
            // Example with "0:1.0, 10:0.9, 30:0.75" at level 20: 20 is above 10, so i reaches 2; t
            // = (20-10)/(30-10) = 0.5 and the result is Lerp(0.9, 0.75, 0.5) = 0.825.
            if (level <= points[i].Key)
            {
                // Mathf.Max keeps the divisor positive.
                float t = (level - points[i - 1].Key) / Mathf.Max(0.01f, points[i].Key - points[i - 1].Key);
                return Mathf.Lerp(points[i - 1].Value, points[i].Value, t);
            }
        }
        // Levels above the last point keep the last value, so the curve is flat past both ends.
        return points[points.Count - 1].Value;
    }

    // ---- Fish sense ----------------------------------------------------------------------------

    private static readonly List<Minimap.PinData> s_sensePins = new List<Minimap.PinData>();
    /// <summary>
    /// Time.time after which Update removes the pins in s_sensePins.
    /// </summary>
    private static float s_senseUntil;

    /// <summary>
    /// Returns the message the profession window shows. The pins from any earlier press are cleared
    /// first, so pressing repeatedly replaces the markers instead of stacking them.
    /// </summary>
    private static string FishSense()
    {
        Player p = Player.m_localPlayer;
        if (p == null || Minimap.instance == null) return "Not in game.";
        ClearSense();
        int found = 0;
        // With Deep line the range is multiplied, so with the defaults it goes from 80 m to 80 x 2
        // = 160 m.
        float range = SenseRange.Value * (Api.HasPerk(Prof, DeepLevel.Value) ? DeepSense.Value : 1f);
        // Every registered fish instance is checked. The distance is full 3D, so depth counts
        // toward the range.
        foreach (IMonoUpdater u in Fish.Instances)
        {
            Fish fish = (Fish)u;
            if (fish == null) continue;
            if (Vector3.Distance(fish.transform.position, p.transform.position) > range) continue;
            // The pin label is the localized item name when the fish has item data, otherwise
            // "Fish".
            string name = ItemOf(fish) != null && ItemOf(fish).m_itemData != null ? Localization.instance.Localize(ItemOf(fish).m_itemData.m_shared.m_name) : "Fish";
            Minimap.PinData pin = Minimap.instance.AddPin(fish.transform.position, Minimap.PinType.Icon3, name, false, false);
            if (pin != null) { s_sensePins.Add(pin); found++; }
        }
        // The one-minute timer is set even when nothing was found. Update only acts while pins
        // exist, so an empty result costs nothing.
        s_senseUntil = Time.time + 60f;
        return found > 0 ? found + " fish marked on the map for a minute." : ("No fish within " + Mathf.RoundToInt(range) + " m.");
    }

    private static void ClearSense()
    {
        // Pins are removed only while a minimap exists, but the list is cleared either way, so
        // stale pins are not retried later.
        if (Minimap.instance != null) foreach (Minimap.PinData pin in s_sensePins) if (pin != null) Minimap.instance.RemovePin(pin);
        s_sensePins.Clear();
    }

    private void Update()
    {
        // Polled every frame; the list is cleared the first frame after the minute passes.
        if (s_sensePins.Count > 0 && Time.time > s_senseUntil) ClearSense();
    }

    private void OnGUI()
    {
        // The minigame's drawing runs inside this plugin's GUI pass.
        Minigame.OnGUI();
    }

    // ---- the fight and the catch ---------------------------------------------------------------
    [HarmonyPatch]
    internal static class Patches
    {
        // A catch is graded when the fish is picked up and committed once the pickup actually lands it.
        // Entries are keyed by the caught object and dropped by age and count.
        private sealed class Pending
        {
            /// <summary>
            /// Dictionary key from KeyOf; it stays fixed while GoId follows the object.
            /// </summary>
            public string Key;
            /// <summary>
            /// Unity instance id that Pickup_Commit matches against; Pickup_Pre refreshes it on
            /// every retry.
            /// </summary>
            public int GoId;
            public ItemDrop.ItemData Item;
            public string Name;
            public float Xp;
            public bool Perfect;
            public bool Fight;
            public bool SizeApplied;
            /// <summary>
            /// Staging time that Prune uses for both the age limit and the count limit; retries do
            /// not reset it.
            /// </summary>
            public float StagedAt;
            public float LastTry;
        }
        /// <summary>
        /// Entries older than ten minutes are dropped, and at most 64 are kept, so pickups that
        /// never land cannot grow the table without limit.
        /// </summary>
        private const float PendingKeepSeconds = 600f;
        private const int PendingMax = 64;
        private static readonly Dictionary<string, Pending> s_pending = new Dictionary<string, Pending>();
        // Roe keeper: inventory count of the crafted item before DoCrafting
        private static int s_roeCount = -1;

        // ---- Roe keeper ------------------------------------------------------------------------

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        private static void RoePre(InventoryGui __instance, Player player, out string __state)
        {
            // Both values are reset at the start of every craft, so a result from an earlier craft
            // cannot leak into this one.
            __state = null;
            s_roeCount = -1;
            try
            {
                Recipe r = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                // Applies only to the local player crafting an item whose prefab name starts with
                // "VP_FishingT", and only with the Roe keeper perk.
                if (r != null && r.m_item != null && player == Player.m_localPlayer && r.m_item.gameObject.name.StartsWith("VP_FishingT", StringComparison.Ordinal) && Api.HasPerk(Prof, RoeLevel.Value))
                {
                    // The prefab name passes to the postfix through Harmony's __state, and the
                    // postfix looks the prefab up again by this name.
                    __state = r.m_item.gameObject.name;
                    // Counting by the shared item name includes every stack of that item already
                    // in the inventory.
                    s_roeCount = player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name);
                }
            }
            catch (Exception ex) { Api.Oops("WeldaVex/Fishing.cs", ex); }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPostfix]
        private static void RoePost(Player player, string __state)
        {
            try
            {
                // A null state means the prefix did not arm this craft, either because the item
                // did not qualify or because the prefix failed.
                if (__state == null || player == null || s_roeCount < 0) return;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(__state) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) return;
                // The count must rise above the pre-craft count, so a craft that produced nothing
                // gets no bonus.
                if (player.GetInventory().CountItems(drop.m_itemData.m_shared.m_name) <= s_roeCount) return; // nothing was yielded
                // With a chance of 0.25, a roll below 0.25 gives the extra; a chance of 0 never
                // does.
                if (UnityEngine.Random.value >= RoeChance.Value) return;
                // One more unit of the crafted prefab; the note shows only if the inventory
                // accepted it.
                if (player.GetInventory().AddItem(prefab, 1)) Api.Note("Roe keeper: one extra.");
            }
            catch (Exception ex) { Api.Oops("WeldaVex/Fishing.cs", ex); }
        }

        // ---- lines (boat angler) and stamina (strong line) - postfix on the float's setup --------------

        [HarmonyPatch(typeof(FishingFloat), "Setup")]
        [HarmonyPostfix]
        private static void Setup(FishingFloat __instance, Character owner)
        {
            try
            {
                // Only the local player's float is changed; floats cast by others keep the game's
                // values.
                if (owner == null || owner != Player.m_localPlayer) return;
                // The minigame's deliberate pulls cost a fraction of what the game charges per second
                if (Minigame.Active)
                {
                    // Applies whether or not the profession is active. When Strong line also
                    // applies, the two factors multiply.
                    __instance.m_hookedStaminaPerSec *= Minigame.HoldStaminaFactor;
                    __instance.m_hookedStaminaPerSecMaxSkill *= Minigame.HoldStaminaFactor;
                }
                if (!Api.Active) return; // off: only the minigame's stamina relief applies
                int level = Level();
                if (level >= LineLevel.Value)
                {
                    // With a saving of 0.3, keep is 0.7. Clamp01 keeps keep between 0 and 1, so a
                    // saving of 1 or more makes reeling free and a negative saving changes
                    // nothing.
                    float keep = 1f - Mathf.Clamp01(LineSaving.Value);
                    __instance.m_pullStaminaUse *= keep;
                    __instance.m_hookedStaminaPerSec *= keep;
                    __instance.m_hookedStaminaPerSecMaxSkill *= keep;
                }
                if (level >= BoatLevel.Value)
                {
                    // With a bonus of 0.5 the stretch is 1.5, so reach, break distance and range
                    // all grow by half; a negative bonus gives 1 and leaves them unchanged.
                    float stretch = 1f + Mathf.Max(0f, BoatBonus.Value);
                    __instance.m_maxDistance *= stretch;
                    __instance.m_breakDistance *= stretch;
                    __instance.m_range *= stretch;
                }
            }
            catch (Exception ex) { Instance.Logger.LogWarning("float setup: " + ex.Message); }
        }

        // ---- catch grading: perfect, sloppy, lunker and big catch are applied to the caught item
        // here and parked in s_pending; the log, XP, perfect reward and double catch are committed
        // by the postfix on Humanoid.Pickup once the item has actually landed.
        [HarmonyPatch(typeof(Fish), "Pickup")]
        [HarmonyPrefix]
        private static void Pickup_Pre(Fish __instance, Humanoid character)
        {
            try
            {
                ItemDrop drop = Plugin.ItemOf(__instance);
                if (character == null || character != Player.m_localPlayer || drop == null || drop.m_itemData == null) return;
                float now = Time.time;
                // Expired entries are dropped before the lookup, so an old entry is not mistaken
                // for an earlier grading of this fish.
                Prune(now);
                GameObject itemGo = drop.gameObject;
                string key = KeyOf(itemGo);
                Pending p;
                // A retried pickup of a fish that is already staged only refreshes the object id,
                // item reference and time. Quality changes and the XP figure are never applied
                // twice.
                if (s_pending.TryGetValue(key, out p))
                {
                    // Already graded: only follow the object, the grading happens once
                    p.GoId = itemGo.GetInstanceID();
                    p.LastTry = now;
                    p.Item = drop.m_itemData;
                    return;
                }
                // First pickup: stage, or don't
                ItemDrop.ItemData item = drop.m_itemData;
                Player player = character as Player;
                // If the inventory cannot take the fish, nothing is graded or staged, and a later
                // attempt grades it fresh.
                if (player == null || !player.GetInventory().CanAddItem(item)) return;
                string fishName = item.m_shared != null ? Localization.instance.Localize(item.m_shared.m_name) : "fish";
                bool perfect = false, fight = false;
                float xp = 0f;
                // Fight grading only applies when the minigame was fighting this fish.
                if (Minigame.IsFighting(__instance) && item.m_shared != null)
                {
                    fight = true;
                    float fraction = Minigame.ForceFraction(__instance);
                    perfect = Minigame.ConsumePerfect();
                    // Lunker: one star more, up to the item's max quality
                    if (Minigame.LastLunker && item.m_quality < item.m_shared.m_maxQuality) item.m_quality++;
                    if (perfect)
                    {
                        if (item.m_quality < item.m_shared.m_maxQuality) item.m_quality++;
                        Api.Note("Perfect catch! The " + fishName + " is a size bigger.");
                    }
                    else if (Minigame.LastCracks >= 2)
                    {
                        // A fish already at quality 1 keeps its quality and the player only gets
                        // the warning.
                        if (item.m_quality > 1)
                        {
                            item.m_quality--;
                            Api.Note("Sloppy catch - you pulled on red " + Minigame.LastCracks + " times. The " + fishName + " lost a star.");
                        }
                        else
                        {
                            Api.Note("Sloppy catch - you pulled on red " + Minigame.LastCracks + " times. Hold on red next time.");
                        }
                    }
                    else if (Minigame.LastCracks == 1)
                    {
                        Api.Note("Clean catch - one slip, the " + fishName + " keeps its size.");
                    }
                    // Fishing XP: the perch pays a little, the hardest fish of the full hook force pays the
                    // top end, the rest scales between by force; then an extra for each star above one.
                    xp = Mathf.Lerp(CatchXp.Value, CatchXpHardest.Value, fraction);
                    xp *= 1f + Mathf.Max(0, item.m_quality - 1) * CatchXpPerStar.Value;
                }
                // Big catch: one size up, up to the item's max quality
                if (Api.Active && Level() >= BigLevel.Value && item.m_shared != null && item.m_quality < item.m_shared.m_maxQuality && UnityEngine.Random.value < BigChance.Value)
                {
                    item.m_quality++;
                    Api.Note("Big catch!");
                }
                // Nothing to commit without a fight or the profession
                if (!fight && !Api.Active) return;
                Pending e = new Pending();
                e.Key = key; e.GoId = itemGo.GetInstanceID(); e.Item = item; e.Name = fishName;
                e.Xp = xp; e.Perfect = perfect; e.Fight = fight; e.SizeApplied = true;
                e.StagedAt = now; e.LastTry = now;
                // The indexer overwrites any entry under the same key.
                s_pending[key] = e;
                // Pruning again enforces PendingMax now that the new entry is counted.
                Prune(now);
            }
            catch (Exception ex) { Api.Oops("WeldaVex/Fishing.cs", ex); }
        }

        /// <summary>
        /// Only the three-argument Pickup overload is patched, and __result says whether the pickup
        /// succeeded.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "Pickup", new Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        [HarmonyPostfix]
        private static void Pickup_Commit(Humanoid __instance, GameObject go, bool __result)
        {
            try
            {
                // Skips the lookup for ordinary pickups while nothing is staged.
                if (s_pending.Count == 0 || go == null) return;
                Prune(Time.time);
                // Matched by the current instance id, which Pickup_Pre keeps up to date, not by
                // the key.
                Pending e = FindByGo(go);
                if (e == null) return;
                // A refused pickup keeps the entry for a later one
                if (!__result) return;
                // The entry is removed before the player check, so a successful pickup by anyone
                // other than the local player also discards it.
                s_pending.Remove(e.Key);
                Player player = __instance as Player;
                ItemDrop.ItemData item = e.Item;
                if (player == null || player != Player.m_localPlayer || item == null) return;
                // Log, XP and the perfect reward only for what actually landed
                if (e.Fight)
                {
                    // The quality recorded is the final one, after lunker, perfect, sloppy and Big
                    // catch adjustments.
                    FishLog.Record(player, e.Name, item.m_quality, e.Perfect);
                    if (e.Xp > 0f) player.RaiseSkill(Skills.SkillType.Fishing, e.Xp);
                    if (e.Perfect) Minigame.GrantPerfect(player); // once, on the pickup that landed
                }
                if (!Api.Active) return;
                int level = Level();
                // Double catch / Master angler: a second fish of the same kind and size
                float chance = level >= MasterLevel.Value ? MasterDoubleChance.Value : (level >= DoubleLevel.Value ? DoubleChance.Value : 0f);
                if (chance <= 0f || UnityEngine.Random.value >= chance) return;
                // The clone keeps the landed fish's quality, and its stack is forced to one. If
                // the inventory is full, AddItem fails and no note appears.
                ItemDrop.ItemData extra = item.Clone();
                extra.m_stack = 1;
                if (player.GetInventory().AddItem(extra)) Api.Note("Double catch: a second " + Localization.instance.Localize(extra.m_shared.m_name) + ".");
            }
            catch (Exception ex) { Instance.Logger.LogWarning("catch commit: " + ex.Message); }
        }

        // Key for a caught object: the ZDO uid where there is one, an instance-id fallback otherwise
        private static string KeyOf(GameObject go)
        {
            // A null object gets a null key.
            if (go == null) return null;
            try
            {
                ZNetView v = go.GetComponent<ZNetView>();
                ZDO zdo = v != null ? v.GetZDO() : null;
                // With a networked view that has a ZDO, the key is the ZDO uid as a string.
                if (zdo != null) return zdo.m_uid.ToString();
            }
            catch { }
            // Without a ZDO, or if reading it throws, the key falls back to the instance id with a
            // "go:" prefix.
            return "go:" + go.GetInstanceID();
        }

        /// <summary>
        /// Read-only count of the entries currently staged.
        /// </summary>
        internal static int PendingCount { get { return s_pending.Count; } }

        // Drop entries older than PendingKeepSeconds, then the oldest until at most PendingMax remain
        private static void Prune(float now)
        {
            if (s_pending.Count == 0) return;
            List<string> dead = null;
            foreach (KeyValuePair<string, Pending> kv in s_pending)
                if (now - kv.Value.StagedAt > PendingKeepSeconds)
                    (dead ?? (dead = new List<string>())).Add(kv.Key);
            if (dead != null) foreach (string k in dead) s_pending.Remove(k);
            // Example: with 70 fresh entries, each pass scans all of them and removes the one with
            // the smallest StagedAt, so the 6 oldest go.
            while (s_pending.Count > PendingMax)
            {
                string oldest = null;
                float t = float.MaxValue;
                foreach (KeyValuePair<string, Pending> kv in s_pending)
                    if (kv.Value.StagedAt < t) { t = kv.Value.StagedAt; oldest = kv.Key; }
                // Guards against an endless loop if no entry has a time below float.MaxValue.
                if (oldest == null) break;
                s_pending.Remove(oldest);
            }
        }

        private static Pending FindByGo(GameObject go)
        {
            if (go == null) return null;
            int id = go.GetInstanceID();
            foreach (KeyValuePair<string, Pending> kv in s_pending)
                if (kv.Value.GoId == id) return kv.Value;
            return null;
        }
    }
}
