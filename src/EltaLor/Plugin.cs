/*
 * A game plugin that adds an Exploration profession ladder: it binds perk settings, registers the
 * perks and a Pathfinder action, and applies Harmony patches. Update polls three timers. Every 3 s
 * it pins nearby landmarks and adjusts swim speed, every 5 s it predicts storms and wind turns,
 * and every 2 s it shares map reveal with nearby group members. Pathfinder is a client-to-server
 * round trip over routed RPCs: the server lists candidate places, and the client picks the first
 * one it doesn't already know and pins it with a random offset. Reflection handles are cached in
 * static fields on first use.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using VargheimProfessions;

namespace EltaLor
{
    [BepInPlugin(Guid, "EltaLor", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "fentetor.vargheim.exploration";
        public const string Version = "1.1.1";
        /// <summary>
        /// Profession key passed to every Api perk and ladder call and to the Pathfinder action.
        /// </summary>
        private const string Prof = "Exploration";
        // Typed perk thresholds bound in Awake; the perk list and the patches BOTH read .Value so they cannot drift.
        internal static ConfigEntry<int> LandmarkLevel, WeatherLevel, TrailLevel, GroupLevel, PathLevel;
        /// <summary>
        /// Bound once in Awake; the perk text and the runtime checks both read .Value from these
        /// entries.
        /// </summary>
        internal static ConfigEntry<float> LandmarkRange, WeatherWarn, TrailStamina, TrailSwim, GroupRange, PathMinDistance, PathFuzz;
        internal static ConfigEntry<string> PathTargets;
        /// <summary>
        /// Set in Awake; nothing in this class reads it.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Next Time.time at which each periodic check in Update may run again; all start at 0, so
        /// every check runs on the first frame that has a player and a map.
        /// </summary>
        private float _nextLandmark, _nextWeather, _nextGroup;

        // Cached reflection into the game's Minimap and EnvMan.
        private static MethodInfo s_explore, s_similar, s_windOctave, s_selectEnv, s_getBiome;
        private static float? s_baseSwim;              // captured once, restored when the perk is not earned
        /// <summary>
        /// s_envResolved makes the EnvMan lookups run only once, even when they fail; s_envWarned
        /// limits the failure log to one line.
        /// </summary>
        private static bool s_envResolved, s_envWarned;
        private static MethodInfo s_getAvail;
        /// <summary>
        /// Reads the game's static location list, which Landmarks scans; a failed lookup is
        /// reported through the warning callback.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Location>> s_locations = SafePatch.StaticFieldRef<List<Location>>(typeof(Location), "s_allLocations",
            m => UnityEngine.Debug.LogWarning("EltaLor: " + m));

        private const int PathCandidates = 8;          // candidate places sent per request
        /// <summary>
        /// Resolved lazily in AlreadyKnown; stays null if the method can't be found, and then only
        /// the pin check applies.
        /// </summary>
        private static MethodInfo s_isExplored;

        private void Awake()
        {
            Instance = this;
            // Config must be bound before RegisterLadder below, because the perk descriptions read
            // .Value at registration time.
            LandmarkLevel = Config.Bind("Perks", "LandmarkSenseLevel", 25, "Landmark sense level.");
            LandmarkRange = Config.Bind("Perks", "LandmarkSenseRange", 150f, "Landmark sense: dungeons and points of interest within this range are pinned.");
            WeatherLevel = Config.Bind("Perks", "WeatherEyeLevel", 35, "Weather eye level.");
            WeatherWarn = Config.Bind("Perks", "WeatherEyeWarningSeconds", 60f, "Weather eye: how many seconds of warning before a storm or a wind change.");
            TrailLevel = Config.Bind("Perks", "TrailblazerLevel", 60, "Trailblazer level.");
            TrailStamina = Config.Bind("Perks", "TrailblazerStaminaReduction", 0.25f, "Trailblazer: less run stamina drain in forests and swamps.");
            TrailSwim = Config.Bind("Perks", "TrailblazerSwimBonus", 0.2f, "Trailblazer: faster swimming.");
            GroupLevel = Config.Bind("Perks", "GroupCartographerLevel", 75, "Group cartographer level.");
            GroupRange = Config.Bind("Perks", "GroupCartographerRange", 50f, "Group cartographer: group members within this range see what you uncover.");
            PathLevel = Config.Bind("Perks", "PathfinderLevel", 100, "Pathfinder level.");
            PathMinDistance = Config.Bind("Perks", "PathfinderMinDistance", 300f, "Pathfinder ignores places closer than this (they'd be found anyway).");
            PathFuzz = Config.Bind("Perks", "PathfinderAreaSize", 150f, "Pathfinder marks an area this big, not the exact spot.");
            PathTargets = Config.Bind("Perks", "PathfinderTargets", "Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,Mistlands_DvergrBossEntrance,FaderLocation,Crypt,SunkenCrypt,TrollCave,MountainCave,Mistlands_DvergrTownEntrance,CharredFortress,MorgenHole",
                "Location prefab names (or parts of names) Pathfinder points to.");
            Wild.Bind(Config);
            // The Wild harvest rights (25) and Treasure (50) levels are fixed numbers here, not
            // config entries, so changing them means editing this list.
            Api.RegisterLadder(Prof, "EltaLor " + Version,
                "Smoothbrain Exploration: bigger map reveal, faster movement and a bigger wishbone radius with level. "
                    + "Everyone at 20 can read and write the map table.",
                new Api.Perk[]
                {
                    new Api.Perk(LandmarkLevel.Value, "Landmark sense", "Dungeons, camps and boss altars within ~" + LandmarkRange.Value + " m are pinned on your map."),
                    new Api.Perk(WeatherLevel.Value, "Weather eye", "A warning about a minute before a storm starts or the wind turns."),
                    new Api.Perk(25, "Wild harvest rights",
                        "Wild plants and shells from other mods (seaweed, kelp, wild chili and the like) can only be picked by an "
                        + "Explorer at the biome's tier level (25 Meadows / Black Forest ... 75 Ashlands). Everyone can see them."),
                    new Api.Perk(Wild.EyeLevel.Value, "Herbalist's eye", "Modded wild plants within " + Wild.EyeRange.Value + " m are pinned on your map while you carry no weapon."),
                    new Api.Perk(50, "Treasure", "25% chance of double treasure (Smoothbrain Exploration)."),
                    new Api.Perk(TrailLevel.Value, "Trailblazer",
                        Mathf.RoundToInt(TrailStamina.Value * 100f) + "% less stamina running in forests and swamps, " + Mathf.RoundToInt(TrailSwim.Value * 100f) + "% faster swimming."),
                    new Api.Perk(GroupLevel.Value, "Group cartographer", "Group members within " + GroupRange.Value + " m also reveal the map around you."),
                    new Api.Perk(PathLevel.Value, "Pathfinder",
                        "Once per in-game day: points toward an undiscovered boss altar or dungeon in your biome (button below).")
                });
            // Pathfind runs when the action is used; it returns the text shown to the player, or
            // null when it has nothing to say.
            Content.AddAction(Prof, PathLevel.Value, "Pathfinder (once per day)", Pathfind);
            Pins.Bind(Config);
            Harmony h = new Harmony(Guid);
            // Patches are applied after all config is bound, so the patch bodies can read .Value.
            SafePatch.Apply(h, typeof(Patches), m => Logger.LogWarning(m), null);
            SafePatch.Apply(h, typeof(Pins), m => Logger.LogWarning(m), null);
            SafePatch.Apply(h, typeof(Wild.Patches), m => Logger.LogWarning(m), null);
            Logger.LogInfo("EltaLor " + Version + " loaded.");
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // Nothing runs until a local player and the minimap exist, for example in the main
            // menu or while loading.
            if (p == null || Minimap.instance == null) return;
            // Any exception is logged as a warning and swallowed, so one failing check can't stop
            // Update; the timers were already pushed forward, so the failed check retries on its
            // next interval.
            try
            {
                if (Time.time > _nextLandmark)
                {
                    _nextLandmark = Time.time + 3f;
                    if (Api.HasPerk(Prof, LandmarkLevel.Value)) Landmarks(p);
                    // Swim runs whether or not the perk is held, so it can restore the base speed
                    // when the perk isn't earned.
                    Swim(p);
                }
                if (Time.time > _nextWeather)
                {
                    _nextWeather = Time.time + 5f;
                    if (Api.HasPerk(Prof, WeatherLevel.Value)) Weather();
                }
                if (Time.time > _nextGroup)
                {
                    _nextGroup = Time.time + 2f;
                    // Also runs without the perk: it clears this player's shared radius to 0 and
                    // still applies reveals from group members who have it.
                    GroupReveal(p);
                }
            }
            catch (Exception e) { Logger.LogWarning(e.Message); }
        }

        // ---------- landmark sense: dungeons and POIs come to you ----------

        private static string Label(string prefab)
        {
            // Order matters: "sunkencrypt" is tested before "crypt", because the plain "crypt"
            // test would also match sunken crypts. Returns null for anything unrecognised, and
            // callers then fall back to "Dungeon" or skip it.
            string n = prefab.ToLowerInvariant();
            if (n.Contains("eikthyrnir") || n.Contains("gdking") || n.Contains("bonemass") || n.Contains("dragonqueen")
                || n.Contains("goblinking") || n.Contains("bossentrance") || n.Contains("fader")) return "Boss altar";
            if (n.Contains("sunkencrypt")) return "Sunken crypt";
            if (n.Contains("crypt")) return "Burial chambers";
            if (n.Contains("trollcave")) return "Troll cave";
            if (n.Contains("mountaincave")) return "Frost cave";
            if (n.Contains("dvergrtownentrance")) return "Infested mine";
            if (n.Contains("goblincamp")) return "Fuling camp";
            if (n.Contains("woodvillage") || n.Contains("woodfarm")) return "Draugr village";
            if (n.Contains("charredfortress")) return "Fortress";
            if (n.Contains("morgenhole")) return "Morgen hole";
            return null;
        }

        private static string PrefabName(GameObject go)
        {
            string n = go.name;                                   // instance names are "x(Clone)"
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            // For example "TrollCave02(Clone)" becomes "TrollCave02"; names without the suffix are
            // only trimmed.
            return (i >= 0 ? n.Substring(0, i) : n).Trim();
        }

        private static void Landmarks(Player p)
        {
            // Scans every loaded location each call; a null list means the field lookup failed,
            // and the perk then does nothing.
            List<Location> all = s_locations();
            if (all == null) return;
            // Resolved here but never invoked; the duplicate check below walks m_pins directly.
            if (s_similar == null) s_similar = AccessTools.Method(typeof(Minimap), "HaveSimilarPin");
            foreach (Location loc in all)
            {
                if (loc == null || Vector3.Distance(loc.transform.position, p.transform.position) > LandmarkRange.Value) continue;
                string label = Label(PrefabName(loc.gameObject));
                // Locations with no known label still count when they have an interior or a
                // generator, and are pinned as "Dungeon".
                if (label == null && (loc.m_hasInterior || loc.m_generator != null)) label = "Dungeon";
                if (label == null) continue;
                Vector3 where = loc.transform.position;
                // don't pile up pins on a spot that is already marked
                bool near = false;
                // Any existing pin within 25 m blocks a new one, including player pins. The pin
                // added here blocks itself on the next 3-second pass, so the note normally fires
                // once per landmark.
                foreach (Minimap.PinData pin in Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>())
                    if (pin != null && Vector3.Distance(pin.m_pos, where) < 25f) { near = true; break; }
                if (near) continue;
                Minimap.instance.AddPin(where, Minimap.PinType.Icon3, label, true, false);
                Api.Note("Landmark sense: " + label + " marked on your map.");
            }
        }

        // ---------- weather eye: warnings before the bad stuff ----------

        private static string s_warned = "", s_windWarned = "";

        private static void Weather()
        {
            EnvMan em = EnvMan.instance;
            // A zero or negative duration would break the period division below, so the check
            // returns early.
            if (em == null || ZNet.instance == null || em.m_environmentDuration <= 0) return;
            long t = (long)ZNet.instance.GetTimeSeconds();
            // p is the index of the current weather period and left is the seconds until it ends.
            // Example: duration 600 and t = 1250 give p = 2 and left = 3*600 - 1250 = 550; with a
            // 60 s warning the check fires only from t = 1740.
            long p = t / em.m_environmentDuration;
            long left = (p + 1) * em.m_environmentDuration - t;
            EnvSetup cur = em.GetCurrentEnvironment();
            if (left <= WeatherWarn.Value)
            {
                EnvSetup next = PredictEnv(em, p + 1);
                // The key names the next period, so the 5-second polls inside one warning window
                // produce a single message.
                string period = "env" + (p + 1);
                // Warns only on a change into stormy weather from non-stormy weather; a storm that
                // continues into the next period, or any clearing, is silent.
                if (next != null && cur != null && next.m_name != cur.m_name && Stormy(next) && !Stormy(cur) && s_warned != period)
                {
                    s_warned = period;
                    // The shown time is floored at 10 s so the message never says "0 seconds".
                    Api.Message("Weather eye: a storm is coming in about " + Mathf.Max(10, (int)left) + " seconds.");
                }
            }
            // wind: compare the direction now and one warning time ahead
            if (Wind(em, t, out float a0, out float i0) && Wind(em, t + (long)WeatherWarn.Value, out float a1, out float i1))
            {
                // DeltaAngle handles wrap-around: 10° to 80° is a 70° turn and warns, but 350° to
                // 20° is 30° and does not.
                float turn = Mathf.Abs(Mathf.DeltaAngle(a0 * Mathf.Rad2Deg, a1 * Mathf.Rad2Deg));
                // Keys use 120-second buckets of game time. A warning is skipped when the last key
                // is this bucket or starts with the previous bucket's key, which stops
                // back-to-back repeats for one turn.
                string key = "wind" + (t / 120);
                if (turn >= 60f && s_windWarned != key && !s_windWarned.StartsWith("wind" + (t / 120 - 1), StringComparison.Ordinal))
                {
                    s_windWarned = key;
                    // Angle a1 is in radians, with sin on x and cos on z; Compass reads it with
                    // the same convention.
                    Vector3 dir = new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1));
                    Api.Message("Weather eye: the wind will turn soon - it will blow toward the " + Compass(dir) + ".");
                }
            }
        }

        private static bool Stormy(EnvSetup e)
        {
            // "storm" is matched case-insensitively, but "Rain" and "Snow" are matched
            // case-sensitively, so names have to use that casing to count.
            return e.m_name != null && (e.m_name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0
                || e.m_name.IndexOf("Rain", StringComparison.Ordinal) >= 0 || e.m_name.IndexOf("Snow", StringComparison.Ordinal) >= 0);
        }

        // Predicts the environment for a future weather period the way the game does, with a saved/restored
        // Random state so the real weather rolls stay untouched. null when the prediction is impossible.
        private static EnvSetup PredictEnv(EnvMan em, long period)
        {
            if (!s_envResolved)
            {
                s_envResolved = true;
                // The flag is set before the lookups, so a missing member is not searched for
                // again on every 5-second poll.
                s_selectEnv = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
                s_getBiome = AccessTools.Method(typeof(EnvMan), "GetBiome");
                s_getAvail = AccessTools.Method(typeof(EnvMan), "GetAvailableEnvironments");
            }
            if (s_selectEnv == null || s_getBiome == null || s_getAvail == null)
            {
                if (!s_envWarned) { s_envWarned = true; Debug.LogWarning("EltaLor: Weather eye: EnvMan members changed (game update?) - storm prediction is OFF."); }
                return null;
            }
            // The biome value goes straight back into the next call, so its actual type never
            // matters here.
            object biome = s_getBiome.Invoke(em, null);
            // the game draws from List<EnvEntry>; predicting with any other-typed list throws
            List<EnvEntry> entries = s_getAvail.Invoke(em, new object[] { biome }) as List<EnvEntry>;
            if (entries == null || entries.Count == 0) return null;
            UnityEngine.Random.State save = UnityEngine.Random.state;
            try
            {
                // Seeding with the period index makes a given period always give the same pick.
                // The result is only right if the game seeds its own roll from the period index in
                // the same way.
                UnityEngine.Random.InitState((int)period);
                return (EnvSetup)s_selectEnv.Invoke(em, new object[] { entries });
            }
            finally { UnityEngine.Random.state = save; }
        }

        // current and time-ahead wind, predicted over the game's AddWindOctave octaves
        private static bool Wind(EnvMan em, long time, out float angle, out float intensity)
        {
            // These defaults are what callers see when the method can't be found and false is
            // returned.
            angle = 0f; intensity = 0.5f;
            if (s_windOctave == null) s_windOctave = AccessTools.Method(typeof(EnvMan), "AddWindOctave");
            if (s_windOctave == null) return false;
            UnityEngine.Random.State save = UnityEngine.Random.state;
            try
            {
                // One argument array is reused for all four octaves, so the angle and intensity
                // values that each call leaves in slots 2 and 3 carry into the next call; they are
                // read back after the last octave.
                object[] a = { time, 1, angle, intensity };
                foreach (int o in new[] { 1, 2, 4, 8 }) { a[1] = o; s_windOctave.Invoke(em, a); }
                angle = (float)a[2]; intensity = (float)a[3];
                return true;
            }
            finally { UnityEngine.Random.state = save; }
        }

        private static string Compass(Vector3 dir)
        {
            string[] pts = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Atan2(x, z) puts 0° on +z (north) and 90° on +x (east).
            float deg = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (deg < 0f) deg += 360f;
            // Each sector is 45° wide, centred on its point: 45° gives index 1 (north-east), and
            // 350° rounds to 8, which % 8 wraps back to north.
            return pts[Mathf.RoundToInt(deg / 45f) % 8];
        }

        // ---------- trailblazer: swimming ----------

        private static void Swim(Player p)
        {
            // Capture happens on the first call, so it records whatever speed the player has at
            // that moment; a different player object later still uses this first value.
            if (s_baseSwim == null) s_baseSwim = p.m_swimSpeed;   // captured before any swim buff is applied
            // Example: base speed 2 with bonus 0.2 gives 2.4 when earned and 2 otherwise.
            float want = Api.HasPerk(Prof, TrailLevel.Value) ? s_baseSwim.Value * (1f + TrailSwim.Value) : s_baseSwim.Value;
            // Writes only on a real difference, so another change to m_swimSpeed is overwritten
            // within 3 s by either the boosted or the base value.
            if (Math.Abs(p.m_swimSpeed - want) > 0.001f) p.m_swimSpeed = want;
        }

        // ---------- group map sharing: your exploration benefits the trip ----------

        private static void GroupReveal(Player p)
        {
            ZNetView me = p.GetComponent<ZNetView>();
            // Only the owning client writes its own ZDO. The radius is 0 without the perk, and
            // that 0 tells other clients to skip this player.
            if (me != null && me.IsValid() && me.IsOwner())
            {
                float r = Api.HasPerk(Prof, GroupLevel.Value) ? Minimap.instance.m_exploreRadius : 0f;
                // Writes only when the stored radius is more than 0.5 off, so the value isn't set
                // again every 2 seconds.
                if (Math.Abs(me.GetZDO().GetFloat("vp_cart_r", 0f) - r) > 0.5f)
                    me.GetZDO().Set("vp_cart_r", r);
            }
            foreach (Player m in Api.GroupMembersNear(p.transform.position, GroupRange.Value))
            {
                ZNetView mz = m.GetComponent<ZNetView>();
                // Reads each member's published radius; members without a valid network view or
                // without the perk give 0 and are skipped.
                float r = mz != null && mz.IsValid() ? mz.GetZDO().GetFloat("vp_cart_r", 0f) : 0f;
                if (r <= 0f) continue;
                if (s_explore == null) s_explore = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
                // Reveals this client's own map around the member's current position, using the
                // member's radius, not ours.
                s_explore.Invoke(Minimap.instance, new object[] { m.transform.position, r });
            }
        }

        // ---------- Pathfinder: a capped long-range hint ----------

        private static string Pathfind()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZRoutedRpc.instance == null) return null;
            // The daily use is not spent here. Only Client_PathfindResult marks it, so a request
            // that finds nothing can be retried the same day.
            if (Content.UsedToday("pathfinder")) return "Pathfinder can be used again tomorrow.";
            ZNetPeer srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (srv == null) return "Pathfinder only works on a server.";
            // The biome enum goes out as an int, and the server tests it as a bit mask against
            // each location's biome.
            ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, "VP_Pathfind2", p.transform.position, (int)p.GetCurrentBiome());
            return "You study the land...";
        }

        // Up to PathCandidates undiscovered objectives in the biome, nearest first, beyond the minimum range.
        // The client skips the ones it already knows and takes the next-nearest place.
        private static List<KeyValuePair<Vector3, string>> Candidates(Vector3 pos, int biome, int max)
        {
            List<KeyValuePair<float, KeyValuePair<Vector3, string>>> found = new List<KeyValuePair<float, KeyValuePair<Vector3, string>>>();
            string[] targets = PathTargets.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
            {
                // Locations with biome 0 are skipped. A location qualifies when any of its biome
                // bits overlap the requested biome.
                if (loc.m_location == null || (int)loc.m_location.m_biome == 0 || ((int)loc.m_location.m_biome & biome) == 0) continue;
                string name = loc.m_location.m_prefabName ?? "";
                bool want = false;
                foreach (string t in targets)
                    if (name.IndexOf(t.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) { want = true; break; }
                if (!want) continue;
                float d = Vector3.Distance(loc.m_position, pos);
                // Places nearer than the minimum distance (300 m by default) are dropped, not
                // sent.
                if (d < PathMinDistance.Value) continue;
                found.Add(new KeyValuePair<float, KeyValuePair<Vector3, string>>(d, new KeyValuePair<Vector3, string>(loc.m_position, Label(name) ?? "Dungeon")));
            }
            // Sorted nearest first and cut to max, so the client's first unknown candidate is the
            // nearest one it doesn't know.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            List<KeyValuePair<Vector3, string>> list = new List<KeyValuePair<Vector3, string>>();
            for (int i = 0; i < found.Count && i < max; i++) list.Add(found[i].Value);
            return list;
        }

        private static void Server_Pathfind2(long sender, Vector3 pos, int biome)
        {
            // Only the server answers; on a client, or before zones exist, the request is ignored
            // and no reply is sent.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            ZPackage pkg = new ZPackage();
            List<KeyValuePair<Vector3, string>> list = Candidates(pos, biome, PathCandidates);
            // Package layout: a count, then one position and one label per candidate.
            // Client_PathfindResult2 reads them in exactly this order.
            pkg.Write(list.Count);
            foreach (KeyValuePair<Vector3, string> c in list) { pkg.Write(c.Key); pkg.Write(c.Value); }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VP_PathfindResult2", pkg);
        }

        // true when this point is already known: explored, or already pinned
        private static bool AlreadyKnown(Vector3 where)
        {
            Minimap mm = Minimap.instance;
            if (mm == null) return false;
            try
            {
                if (s_isExplored == null) s_isExplored = AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });
                if (s_isExplored != null && (bool)s_isExplored.Invoke(mm, new object[] { where })) return true;
                List<Minimap.PinData> pins = s_pins(mm);
                if (pins != null)
                {
                    // Pathfinder pins sit up to PathFuzz/2 from the real spot, so with the default
                    // 150 one of ours counts within 75 + 10 = 85 m. Any other pin counts within 50
                    // m.
                    float fuzz = PathFuzz.Value * 0.5f + 10f;
                    foreach (Minimap.PinData pin in pins)
                    {
                        if (pin == null) continue;
                        // Distances are measured on the ground plane (x, z) only, so height
                        // differences are ignored.
                        float d = Vector2.Distance(new Vector2(pin.m_pos.x, pin.m_pos.z), new Vector2(where.x, where.z));
                        bool ours = pin.m_name != null && pin.m_name.StartsWith("Pathfinder:", StringComparison.Ordinal);
                        if (d <= 50f || (ours && d <= fuzz)) return true;
                    }
                }
            }
            catch (Exception e) { Api.Oops("EltaLor/Exploration.cs", e); }
            return false;
        }

        private static void Client_PathfindResult2(long sender, ZPackage pkg)
        {
            if (Player.m_localPlayer == null || pkg == null) return;
            try
            {
                // Candidates arrive nearest first; the loop returns after the first unknown one,
                // so at most one place is pinned.
                int n = pkg.ReadInt();
                bool anything = n > 0;
                for (int i = 0; i < n; i++)
                {
                    Vector3 where = pkg.ReadVector3();
                    string what = pkg.ReadString();
                    if (AlreadyKnown(where)) continue;
                    Client_PathfindResult(sender, true, where, what);
                    return;
                }
                // A non-empty list where every place is known gives the "further afield" message;
                // an empty list means the server found no target at all.
                Api.Message(anything
                    ? "Pathfinder: you already know every place nearby. Try again further afield."
                    : "Pathfinder: nothing left to find in this land.");
            }
            catch (Exception e) { Debug.LogWarning("EltaLor: " + e.Message); }
        }

        /// <summary>
        /// Single-answer variant: it keeps only the nearest qualifying place and replies with a
        /// found flag on "VP_PathfindResult", without skipping places the client already knows.
        /// </summary>
        private static void Server_Pathfind(long sender, Vector3 pos, int biome)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            string[] targets = PathTargets.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            float best = float.MaxValue;
            Vector3 bestPos = Vector3.zero;
            string bestLabel = "";
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (loc.m_location == null || (int)loc.m_location.m_biome == 0 || ((int)loc.m_location.m_biome & biome) == 0) continue;
                string name = loc.m_location.m_prefabName ?? "";
                bool want = false;
                foreach (string t in targets)
                    if (name.IndexOf(t.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) { want = true; break; }
                if (!want) continue;
                float d = Vector3.Distance(loc.m_position, pos);
                // The d >= best check keeps the first of equally distant places.
                if (d < PathMinDistance.Value || d >= best) continue;
                best = d; bestPos = loc.m_position; bestLabel = Label(name) ?? "Dungeon";
            }
            // When nothing qualified, best is still MaxValue, so ok is false and the position and
            // label are defaults.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VP_PathfindResult", best < float.MaxValue, bestPos, bestLabel);
        }

        private static void Client_PathfindResult(long sender, bool ok, Vector3 where, string what)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (!ok) { Api.Message("Pathfinder: nothing left to find in this land."); return; }
            // The day is marked only when a place is actually given.
            Content.MarkUsedToday("pathfinder");
            // The pin lands anywhere in a disc of radius PathFuzz/2 (75 m by default) around the
            // real spot, so the player gets an area, not the exact location.
            Vector2 fuzz = UnityEngine.Random.insideUnitCircle * (PathFuzz.Value / 2f);
            Vector3 pin = where + new Vector3(fuzz.x, 0f, fuzz.y);
            // Direction and distance are measured to the real spot, not to the offset pin, with
            // height removed. For example, 1500 m north gives "north, about 1.5 km".
            Vector3 d = where - p.transform.position; d.y = 0f;
            float km = d.magnitude / 1000f;
            if (Minimap.instance != null)
                Minimap.instance.AddPin(pin, Minimap.PinType.Icon3, "Pathfinder: " + what + "?", true, false);
            Api.Message("Pathfinder: a " + what.ToLowerInvariant() + " lies to the " + Compass(d) + ", about " + km.ToString("0.0") + " km. Marked on your map.");
        }

        /// <summary>
        /// Used by AlreadyKnown to read all minimap pins; a failed lookup is reported through the
        /// warning callback.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_pins = SafePatch.FieldRef<Minimap, List<Minimap.PinData>>("m_pins",
            m => UnityEngine.Debug.LogWarning("EltaLor: " + m));

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            private static void ZNetAwake()
            {
                // Both RPC pairs are registered on every peer. The handlers themselves check
                // IsServer, so a client never answers a request.
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<Vector3, int>("VP_Pathfind", Server_Pathfind);
                ZRoutedRpc.instance.Register<bool, Vector3, string>("VP_PathfindResult", Client_PathfindResult);
                ZRoutedRpc.instance.Register<Vector3, int>("VP_Pathfind2", Server_Pathfind2);
                ZRoutedRpc.instance.Register<ZPackage>("VP_PathfindResult2", Client_PathfindResult2);
            }

            [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain"), HarmonyPostfix]
            private static void RunDrain(SEMan __instance, ref float drain)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || Traverse.Create(__instance).Field("m_character").GetValue<Character>() != p
                        || !Api.HasPerk(Prof, Plugin.TrailLevel.Value)) return;
                    // Example: in a swamp or forest with the default 0.25, a drain of 10 becomes
                    // 7.5.
                    if (p.GetCurrentBiome() == Heightmap.Biome.Swamp || WorldGenerator.InForest(p.transform.position))
                        drain *= 1f - Plugin.TrailStamina.Value;
                }
                catch (Exception e) { Api.Oops("EltaLor/Exploration.cs", e); }
            }
        }
    }
}
