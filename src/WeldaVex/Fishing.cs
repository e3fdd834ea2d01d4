using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace WeldaVex
{
    [BepInPlugin(Guid, "WeldaVex", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.6.0")]
    [BepInDependency("Azumatt.Hooked", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.vargheim.fishing";
        public const string Version = "1.4.1";
        private const string Prof = "Fishing";

        internal static ConfigEntry<int> SteadyLevel, DoubleLevel, LineLevel, BigLevel, SenseLevel, BoatLevel, MasterLevel, DeepLevel, RoeLevel;
        internal static ConfigEntry<float> DeepBar, DeepSense, RoeChance,
            DoubleChance, LineSaving, BigChance, SenseRange, BoatBonus, MasterDoubleChance, CatchXp, CatchXpHardest, CatchXpPerStar;
        internal static ConfigEntry<string> SpeedCurve, BarCurve, ThrashCurve;
        internal static Plugin Instance;
        internal static void Log(string m) { Instance.Logger.LogInfo(m); }
        internal static void Warn(string m) { Instance.Logger.LogWarning(m); }

        static readonly System.Reflection.FieldInfo s_fishItem = AccessTools.Field(typeof(Fish), "m_itemDrop");
        internal static ItemDrop ItemOf(Fish f)
        {
            if (f == null) return null;
            ItemDrop d = s_fishItem != null ? s_fishItem.GetValue(f) as ItemDrop : null;
            // Uses the reflected m_itemDrop field first and falls back to the ItemDrop component
            // on the fish when the field is missing or null.
            return (object)d != null ? d : f.GetComponent<ItemDrop>();
        }

        private void Awake()
        {
            Instance = this;
        SteadyLevel = Config.Bind("Perks", "SteadyHandsLevel", 10, "Steady hands: from this level the Hooked fish moves slower and the catch bar grows with your level (see the curves).");
            SpeedCurve = Config.Bind("Perks", "FishSpeedByLevel", "0:1.0, 10:0.9, 30:0.75, 50:0.6, 75:0.45, 100:0.4",
                "Hooked fish speed multiplier by Angler level (level:multiplier, straight lines between). Everyone else uses the level-0 value.");
            ThrashCurve = Config.Bind("Perks", "ThrashByLevel", "0:1.0, 30:0.7, 50:0.5, 75:0.3, 100:0.2",
                "Hooked escape/thrash difficulty multiplier by Angler level.");
            BarCurve = Config.Bind("Perks", "BarBonusByLevel", "0:0, 10:8, 30:24, 50:48, 75:72, 100:96",
                "Extra catch-bar height (pixels) by Angler level, on top of Hooked's own skill bonus.");
        DoubleLevel = Config.Bind("Perks", "DoubleCatchLevel", 30, "Double catch level.");
        DoubleChance = Config.Bind("Perks", "DoubleCatchChance", 0.25f, "Double catch: chance a landed fish comes with a second one.");
        LineLevel = Config.Bind("Perks", "StrongLineLevel", 35, "Strong line level.");
        LineSaving = Config.Bind("Perks", "StrongLineStaminaSaving", 0.30f, "Strong line: reeling and holding a hooked fish cost this much less stamina.");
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
        Minigame.Bind(Config);
            DeepLevel = Config.Bind("Perks", "DeepLineLevel", 65, "Deep line level.");
            DeepBar = Config.Bind("Perks", "DeepLineBarBonus", 16f, "Deep line: extra catch-bar height (pixels).");
            DeepSense = Config.Bind("Perks", "DeepLineSenseMultiplier", 2f, "Deep line: 'Read the water' range multiplier.");
            RoeLevel = Config.Bind("Perks", "RoeKeeperLevel", 75, "Roe keeper level.");
            RoeChance = Config.Bind("Perks", "RoeKeeperChance", 0.25f, "Roe keeper: chance a Fishing tier-material craft yields one extra.");

            Content.AddAction(Prof, SenseLevel.Value, "Read the water", FishSense);
        Content.AddAction(Prof, 0, "Fish log", FishLog.Show);
        Api.RegisterLadder(Prof, "WeldaVex " + Version,
            "The game's Fishing skill. Simple Bait is open to everyone; Forest Bait and every bait above it, lures and modded rods are yours to make, by tier. Your tier materials (fish oil, glue, salt...) go into fish dishes, capes and magic gear.",
            new[]
            {
                new Api.Perk(SteadyLevel.Value, "Steady hands", "Fish finder: hold a rod with nothing cast to see what swims within 15 m and the bait each takes. The fish fights less as you level: longer rests and shorter runs in the Vargheim fight (Hooked: slower fish, bigger bar)."),
                new Api.Perk(DoubleLevel.Value, "Double catch", Mathf.RoundToInt(DoubleChance.Value * 100f) + "% chance a landed fish comes with a second one."),
                new Api.Perk(LineLevel.Value, "Strong line", "Reeling and holding a hooked fish cost " + Mathf.RoundToInt(LineSaving.Value * 100f) + "% less stamina."),
                new Api.Perk(BigLevel.Value, "Big catch", Mathf.RoundToInt(BigChance.Value * 100f) + "% chance a landed fish is one size bigger."),
                new Api.Perk(SenseLevel.Value, "Fish sense", "'Read the water' in this window marks every fish within " + Mathf.RoundToInt(SenseRange.Value) + " m on the map for a minute."),
                new Api.Perk(BoatLevel.Value, "Boat angler", "Your line reaches " + Mathf.RoundToInt(BoatBonus.Value * 100f) + "% further and breaks that much later: fish from a moving ship."),
                new Api.Perk(DeepLevel.Value, "Deep line", "A steadier catch bar (+" + Mathf.RoundToInt(DeepBar.Value) + " px) and 'Read the water' reaches " + DeepSense.Value + "x as far."),
                new Api.Perk(RoeLevel.Value, "Roe keeper", Mathf.RoundToInt(RoeChance.Value * 100f) + "% chance a Fishing tier material (Fish Oil, Pike Glue...) craft yields one extra."),
                new Api.Perk(MasterLevel.Value, "Master angler", "Double catch " + Mathf.RoundToInt(MasterDoubleChance.Value * 100f) + "%, and the fish barely fights (speed x0.4)."),
            });
            var h = new Harmony(Guid);
            SafePatch.Apply(h, typeof(Patches), msg => Logger.LogWarning(msg));
            SafePatch.Apply(h, typeof(Minigame.MinigamePatches), msg => Logger.LogWarning(msg));
            HookedBridge.Patch(h);
            Logger.LogInfo("WeldaVex " + Version + " loaded.");
        }

        internal static int Level() { return Api.PerkLevel(Prof); }

        /// <summary>
        /// Reads a "level:value, level:value" piecewise-linear curve from a config string.
        /// </summary>
        internal static float Curve(string text, float level, float fallback)
        {
            var pts = new List<KeyValuePair<float, float>>();
            foreach (string part in (text ?? string.Empty).Split(','))
            {
                int c = part.IndexOf(':');
                float x, y;
                // Entries without a colon, or with an unparsable number, are skipped, and numbers
                // always parse with the invariant culture. A text that yields no points at all
                // returns the fallback.
                if (c > 0 && float.TryParse(part.Substring(0, c).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                    float.TryParse(part.Substring(c + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    pts.Add(new KeyValuePair<float, float>(x, y));
            }
            if (pts.Count == 0) return fallback;
            // Points may be written in any order, since they are sorted by level before lookup.
            pts.Sort((a, b) => a.Key.CompareTo(b.Key));
            // A level at or below the lowest point takes the first value, and a level past the
            // last point takes the last value, so the curve is flat outside its range.
            if (level <= pts[0].Key) return pts[0].Value;
            for (int i = 1; i < pts.Count; i++)
                if (level <= pts[i].Key)
                    return Mathf.Lerp(pts[i - 1].Value, pts[i].Value, (level - pts[i - 1].Key) / Mathf.Max(0.01f, pts[i].Key - pts[i - 1].Key));
            return pts[pts.Count - 1].Value;
        }

        // --- Read the water ---
        static readonly List<Minimap.PinData> s_sensePins = new List<Minimap.PinData>();
        static float s_senseUntil;
        static string FishSense()
        {
            Player p = Player.m_localPlayer;
            if (p == null || Minimap.instance == null) return "Not in game.";
            // Pins from an earlier use are removed first, so repeated use never stacks duplicate
            // markers on the map.
            ClearSense();
            int n = 0;
            foreach (IMonoUpdater u in Fish.Instances)
            {
                Fish f = (Fish)u;
                // The search radius is multiplied by the Deep line factor once that perk is owned.
                if (f == null || Vector3.Distance(f.transform.position, p.transform.position) > SenseRange.Value * (Api.HasPerk(Prof, DeepLevel.Value) ? DeepSense.Value : 1f)) continue;
                string name = ItemOf(f) != null && ItemOf(f).m_itemData != null ? Localization.instance.Localize(ItemOf(f).m_itemData.m_shared.m_name) : "Fish";
                Minimap.PinData pin = Minimap.instance.AddPin(f.transform.position, Minimap.PinType.Icon3, name, false, false, 0L, default(Splatform.PlatformUserID));
                if (pin == null) continue;
                s_sensePins.Add(pin);
                n++;
            }
            // Each use restarts the one-minute timer; Update clears all pins once it has passed.
            s_senseUntil = Time.time + 60f;
            // The empty-result message shows the base range, even when Deep line has enlarged the
            // searched radius.
            return n > 0 ? (n + " fish marked on the map for a minute.") : ("No fish within " + Mathf.RoundToInt(SenseRange.Value) + " m.");
        }
        static void ClearSense()
        {
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in s_sensePins)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            s_sensePins.Clear();
        }
        void Update() { if (s_sensePins.Count > 0 && Time.time > s_senseUntil) ClearSense(); }
        void OnGUI() { Minigame.OnGUI(); }

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPrefix]
            static void RoePre(InventoryGui __instance, Player player, out string __state)
            {
                // The recipe's item name is captured before crafting, because the postfix needs to
                // know what was crafted. A null state means no roll takes place.
                __state = null;
                try
                {
                    Recipe r = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                    // Only the local player's crafts of items whose names start with the Fishing
                    // tier prefix qualify, and only once the Roe keeper perk is owned.
                    if (r != null && r.m_item != null && player == Player.m_localPlayer && r.m_item.gameObject.name.StartsWith("VP_FishingT", StringComparison.Ordinal) && Api.HasPerk(Prof, RoeLevel.Value))
                        __state = r.m_item.gameObject.name;
                }
                catch (Exception e) { Api.Oops("WeldaVex/Fishing.cs", e); }
            }
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPostfix]
            static void RoePost(Player player, string __state)
            {
                try
                {
                    // A single roll against RoeChance decides the extra item; a chance of 0 or
                    // less never grants it.
                    if (__state == null || player == null || UnityEngine.Random.value >= RoeChance.Value) return;
                    GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(__state) : null;
                    if (go == null || go.GetComponent<ItemDrop>() == null) return;
                    if (player.GetInventory().AddItem(go, 1)) VargheimProfessions.Api.Note("Roe keeper: one extra.");
                }
                catch (Exception e) { Api.Oops("WeldaVex/Fishing.cs", e); }
            }

            [HarmonyPatch(typeof(FishingFloat), "Setup"), HarmonyPostfix]
            static void Setup(FishingFloat __instance, Character owner)
            {
                try
                {
                    if (owner == null || owner != Player.m_localPlayer) return;
                    // The minigame's hold-stamina factor is applied before the Strong line saving,
                    // so the two multiply together.
                    if (Minigame.Active)
                    {
                        __instance.m_hookedStaminaPerSec *= Minigame.HoldStaminaFactor;
                        __instance.m_hookedStaminaPerSecMaxSkill *= Minigame.HoldStaminaFactor;
                    }
                    if (!Api.Active) return;
                    int lv = Plugin.Level();
                    if (lv >= LineLevel.Value)
                    {
                        // Clamping keeps the factor between 0 and 1. For example, a saving of 0.3
                        // gives 0.7, and a saving above 1 gives 0, which makes holding free rather
                        // than negative.
                        float f = 1f - Mathf.Clamp01(LineSaving.Value);
                        __instance.m_pullStaminaUse *= f;
                        __instance.m_hookedStaminaPerSec *= f;
                        __instance.m_hookedStaminaPerSecMaxSkill *= f;
                    }
                    if (lv >= BoatLevel.Value)
                    {
                        // A negative bonus is treated as 0, so the line never gets shorter. A
                        // bonus of 0.5 gives 1.5 times the distance, break distance and range.
                        float b = 1f + Mathf.Max(0f, BoatBonus.Value);
                        __instance.m_maxDistance *= b;
                        __instance.m_breakDistance *= b;
                        __instance.m_range *= b;
                    }
                }
                catch (Exception e) { Instance.Logger.LogWarning("float setup: " + e.Message); }
            }

            [HarmonyPatch(typeof(Fish), "Pickup"), HarmonyPrefix]
            static void Pickup_Pre(Fish __instance, Humanoid character, ref bool __state)
            {
                // The state stays false unless the perk path below completes, which gates Double
                // catch in the postfix.
                __state = false;
                try
                {
                    if (character == null || character != Player.m_localPlayer || ItemOf(__instance) == null) return;
                    if (Minigame.Active)
                    {
                        // The perfect flag is consumed on pickup, so it counts for only one fish.
                        bool perfect = Minigame.ConsumePerfect(character as Player);
                        ItemDrop.ItemData iid = ItemOf(__instance).m_itemData;
                        string pn = iid != null && iid.m_shared != null ? Localization.instance.Localize(iid.m_shared.m_name) : "fish";
                        if (iid != null && iid.m_shared != null)
                        {
                            // The lunker and perfect bonuses each raise quality by one star, never
                            // above the item's maximum quality.
                            if (Minigame.LastLunker && iid.m_quality < iid.m_shared.m_maxQuality) iid.m_quality++;
                            if (perfect)
                            {
                                if (iid.m_quality < iid.m_shared.m_maxQuality) iid.m_quality++;
                                Api.Note("Perfect catch! The " + pn + " is a size bigger.");
                            }
                            else if (Minigame.LastCracks >= 2)
                            {
                                // A sloppy catch never drops a fish below one star.
                                if (iid.m_quality > 1)
                                {
                                    iid.m_quality--;
                                    Api.Note("Sloppy catch - you pulled on red " + Minigame.LastCracks + " times. The " + pn + " lost a star.");
                                }
                                else Api.Note("Sloppy catch - you pulled on red " + Minigame.LastCracks + " times. Hold on red next time.");
                            }
                            else if (Minigame.LastCracks == 1)
                                Api.Note("Clean catch - one slip, the " + pn + " keeps its size.");
                            FishLog.Record(character as Player, pn, iid.m_quality, perfect);
                            Player ply = character as Player;
                            if (ply != null)
                            {
                                // Experience is interpolated by hook force from the easiest to the
                                // hardest fish, then multiplied per star above one. For example,
                                // with the defaults a 3-star fish at the hardest force pays 12 × 2
                                // = 24.
                                float xp = Mathf.Lerp(CatchXp.Value, CatchXpHardest.Value, Minigame.ForceFraction(__instance));
                                xp *= 1f + Mathf.Max(0, iid.m_quality - 1) * CatchXpPerStar.Value;
                                ply.RaiseSkill(Skills.SkillType.Fishing, xp);
                            }
                        }
                    }
                    if (!Api.Active) return;
                    int lv = Plugin.Level();
                    ItemDrop.ItemData it = ItemOf(__instance).m_itemData;
                    // Big catch rolls after the minigame quality changes and stops at the maximum
                    // quality too.
                    if (lv >= BigLevel.Value && it != null && it.m_shared != null && it.m_quality < it.m_shared.m_maxQuality && UnityEngine.Random.value < BigChance.Value)
                    {
                        it.m_quality++;
                        Api.Note("Big catch!");
                    }
                    __state = true;
                }
                catch (Exception e) { Api.Oops("WeldaVex/Fishing.cs", e); }
            }

            [HarmonyPatch(typeof(Fish), "Pickup"), HarmonyPostfix]
            static void Pickup_Post(Fish __instance, Humanoid character, bool __result, bool __state)
            {
                try
                {
                    if (!__result || !__state || ItemOf(__instance) == null || ItemOf(__instance).m_itemData == null) return;
                    int lv = Plugin.Level();
                    // From the Master level its chance replaces the Double catch chance instead of
                    // adding to it.
                    float chance = lv >= MasterLevel.Value ? MasterDoubleChance.Value : (lv >= DoubleLevel.Value ? DoubleChance.Value : 0f);
                    if (chance <= 0f || UnityEngine.Random.value >= chance) return;
                    // The second fish is a clone of the landed one, so it keeps any quality gained
                    // in the prefix; its stack is forced to 1.
                    ItemDrop.ItemData extra = ItemOf(__instance).m_itemData.Clone();
                    extra.m_stack = 1;
                    if (character.GetInventory().AddItem(extra))
                        Api.Note("Double catch: a second " + Localization.instance.Localize(extra.m_shared.m_name) + ".");
                }
                catch (Exception e) { Instance.Logger.LogWarning("double catch: " + e.Message); }
            }
        }
    }

    // --- Hooked bridge: soft dependency, reflection only ---
    internal static class HookedBridge
    {
        internal static bool Found;
        static Type s_session, s_bar;
        static PropertyInfo s_active;
        static FieldInfo s_sessBar, s_sessPlayer, s_sessPreset, s_sessSkill, s_sessBase, s_barDifficulty, s_barHeight, s_barMin, s_barTrack, s_barWander, s_presetEscape;

        internal static void Patch(Harmony h)
        {
            try
            {
                Assembly a = null;
                // Hooked is looked up by assembly name at runtime, so this plugin loads and runs
                // without it; only the minigame tuning is lost.
                foreach (Assembly x in AppDomain.CurrentDomain.GetAssemblies())
                    if (string.Equals(x.GetName().Name, "Hooked", StringComparison.OrdinalIgnoreCase)) { a = x; break; }
                if (a == null) { Plugin.Log("Hooked not loaded: minigame perks off."); return; }
                s_session = a.GetType("Hooked.Fishing.FishingSession");
                s_bar = a.GetType("Hooked.Fishing.BobberBar");
                Type tuning = a.GetType("Hooked.Fishing.DifficultyTuning");
                if (s_session == null || s_bar == null || tuning == null)
                { Plugin.Warn("Hooked: FishingSession/BobberBar not found (different version?): minigame perks off."); return; }
                const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                s_active = s_session.GetProperty("Active", any);
                s_sessBar = s_session.GetField("Bar", any);
                s_sessPlayer = s_session.GetField("player", any);
                s_sessPreset = s_session.GetField("preset", any);
                s_sessSkill = s_session.GetField("SkillLevel", any);
                s_sessBase = s_session.GetField("baseDifficulty", any);
                s_barDifficulty = s_bar.GetField("Difficulty", any);
                s_barHeight = s_bar.GetField("BarHeight", any);
                s_barMin = s_bar.GetField("MinDifficulty", any);
                s_barTrack = s_bar.GetField("TrackHeight", any);
                s_barWander = s_bar.GetField("WanderScale", any);
                s_presetEscape = tuning.GetField("Escape", any);
                MethodInfo start = s_session.GetMethod("Start", any, null, new[] { typeof(FishingFloat), typeof(Fish) }, null);
                // Start, Bar, Difficulty and BarHeight are required; every other member is
                // optional and checked for null before use in AfterStart.
                if (start == null || s_sessBar == null || s_barDifficulty == null || s_barHeight == null)
                { Plugin.Warn("Hooked: session members not found: minigame perks off."); return; }
                h.Patch(start, new HarmonyMethod(typeof(HookedBridge), "BeforeStart"),
                        new HarmonyMethod(typeof(HookedBridge), "AfterStart"));
                Found = true;
                Plugin.Log("Hooked minigame perks on.");
            }
            catch (Exception e) { Plugin.Warn("Hooked bridge: " + e.Message); }
        }

        // Our own fight is running: stay out of Hooked's way.
        static bool BeforeStart() { return !Minigame.Active; }

        static void AfterStart()
        {
            try
            {
                if (!Api.Active) return;
                // The running session is taken from the static Active property; without it, or
                // with no current session, nothing is tuned.
                object sess = s_active != null ? s_active.GetValue(null, null) : null;
                if (sess == null) return;
                Player p = s_sessPlayer != null ? s_sessPlayer.GetValue(sess) as Player : Player.m_localPlayer;
                // A session owned by another player is left untouched. When the player field is
                // not found, the session is treated as the local player's.
                if (p != null && p != Player.m_localPlayer) return;
                object bar = s_sessBar.GetValue(sess);
                if (bar == null) return;
                float lv = Plugin.Level();
                // Below the Steady hands level every curve is read at level 0, so untrained
                // anglers get the level-0 values and the perk switches on as a step rather than
                // ramping in early.
                if (lv < Plugin.SteadyLevel.Value) lv = 0f;
                float speed = Mathf.Clamp(Plugin.Curve(Plugin.SpeedCurve.Value, lv, 1f), 0.1f, 2f);
                float thrash = Mathf.Clamp(Plugin.Curve(Plugin.ThrashCurve.Value, lv, 1f), 0f, 2f);
                float barBonus = Mathf.Max(0f, Plugin.Curve(Plugin.BarCurve.Value, lv, 0f)) + (Plugin.DeepLevel != null && lv >= Plugin.DeepLevel.Value ? Plugin.DeepBar.Value : 0f);
                // The session base difficulty is scaled by the same speed factor as the bar, so
                // the fish stays slower for the whole fight and not only at its start.
                if (s_sessBase != null) s_sessBase.SetValue(sess, (float)s_sessBase.GetValue(sess) * speed);
                float diff = (float)s_barDifficulty.GetValue(bar);
                float dmin = s_barMin != null ? (float)s_barMin.GetValue(null) : 0f;
                // The scaled difficulty is never allowed below the bar's own minimum, which is
                // read as a static field and falls back to 0 when it is not found.
                s_barDifficulty.SetValue(bar, Mathf.Max(dmin, diff * speed));
                float height = (float)s_barHeight.GetValue(bar);
                float track = s_barTrack != null ? (float)s_barTrack.GetValue(null) : 0f;
                float newH = height + barBonus;
                // The grown bar is capped at 90% of the track height whenever the track height is
                // known and positive, so the bar can never fill the whole track. For example,
                // track 400 with height 96 plus bonus 400 gives 360.
                if (track > 0f) newH = Mathf.Min(newH, track * 0.9f);
                s_barHeight.SetValue(bar, newH);
                if (s_barWander != null) s_barWander.SetValue(bar, (float)s_barWander.GetValue(bar) * speed);
                if (s_sessPreset != null && s_presetEscape != null)
                {
                    object prs = s_sessPreset.GetValue(sess);
                    float et = (float)s_presetEscape.GetValue(prs);
                    s_presetEscape.SetValue(prs, et * thrash);
                    // The preset is read as a boxed object, edited and written back, so a
                    // struct-typed preset keeps the new escape value; setting the field on the box
                    // alone would leave the session's copy unchanged.
                    s_sessPreset.SetValue(sess, prs);
                }
                if (lv > 0f)
                    Plugin.Log("angler " + Mathf.FloorToInt(lv) + ": fish speed x" + speed.ToString("0.00") + ", thrash x" + thrash.ToString("0.00") + ", bar " + height.ToString("0") + " -> " + newH.ToString("0"));
            }
            catch (Exception e) { Plugin.Warn("Hooked angler tuning: " + e.Message); }
        }
    }
}
