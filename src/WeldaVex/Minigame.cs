/*
 * Runs an alternative fishing fight for the local player's float, and draws either its panel or a
 * fish finder. A Harmony postfix on FishingFloat.FixedUpdate calls Step each physics tick for the
 * owned float. On a new catch, Step seeds the shared static fight state: kind, difficulty, crack
 * limit, run count and the float's base stamina and reel values. After that it cycles the fish
 * through rest, tense and run phases, cracks the line while the player pulls during a run, and
 * calls Snap at the limit. OnGUI reads the same fields each frame to draw. ConsumePerfect passes
 * the result out and clears the state, and GrantPerfect pays any perfect-catch reward.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace WeldaVex
{
    /// <summary>
    /// The fight, its own way. The fish goes through runs and rests, and you read which from the panel.
    /// Green means rest: reel, as hard as stamina lets you. Red means it is running: you must not be pulling.
    /// Hold Pull through a run and the line cracks; enough cracks and it snaps. Every number is config.
    /// </summary>
    internal static class Minigame
    {
        /// <summary>
        /// Chooses which fight runs; Active and every entry point below read it, and it is null
        /// until Bind runs.
        /// </summary>
        internal static ConfigEntry<Mode> ModeSetting;
        /// <summary>
        /// Each Easy/Hard pair is interpolated by the fish's difficulty s_diff, so a fish at 0 gets
        /// the Easy value and one at 1 the Hard value.
        /// </summary>
        private static ConfigEntry<float> s_restEasy, s_restHard, s_runEasy, s_runHard;
        private static ConfigEntry<float> s_frayEasy, s_frayHard, s_forceForMax;
        private static ConfigEntry<float> s_perfectXp, s_pullStamina, s_holdStamina;
        private static ConfigEntry<int> s_cracksEasy, s_cracksHard;
        private static ConfigEntry<bool> s_showBar, s_loseOnEmpty;
        private static ConfigEntry<float> s_finderRange;
        private static ConfigEntry<int> s_finderLevel;

        /// <summary>
        /// Per-fight state. It is shared by Step, OnGUI, Snap and ConsumePerfect, and cleared
        /// together by Reset.
        /// </summary>
        private static FishingFloat s_float;
        private static Fish s_fish;
        private static Kind s_kind;
        private static Phase s_phase = Phase.Rest;
        /// <summary>
        /// s_basePull and the two speeds below hold -1 until a fight captures the float's own
        /// values; Step only rewrites the float's fields when they are positive.
        /// </summary>
        private static float s_phaseUntil, s_fray, s_startLine, s_diff, s_basePull = -1f;
        private static float s_basePullSpeed = -1f, s_basePullSpeedMax = -1f;
        /// <summary>
        /// s_runDir is -1 or 1 for a sideways run and 0 for a Sinker; s_runsDone counts finished
        /// runs against s_runsTotal.
        /// </summary>
        private static int s_cracks, s_maxCracks, s_runDir;
        private static int s_runsDone, s_runsTotal;
        /// <summary>
        /// s_fakeNext makes the next tense beat fall back into a rest instead of a run. s_perfect
        /// stays true until the player pulls during any run.
        /// </summary>
        private static bool s_reeling, s_exhausted, s_perfect, s_fakeNext;
        private static bool s_lunker, s_tired;
        /// <summary>
        /// s_cleanSince is the last time the player pulled during a run or a crack healed; the heal
        /// timer counts from it.
        /// </summary>
        private static float s_hookedAt, s_cleanSince;
        /// <summary>
        /// Handoff values for the catch code. PerfectPending is recomputed every tick, and the two
        /// Last fields are filled only by ConsumePerfect.
        /// </summary>
        internal static bool PerfectPending;
        internal static int LastCracks;
        internal static bool LastLunker;

        private static ConfigEntry<float> s_lunkerChance, s_freshCatch, s_escapeXp, s_healSeconds, s_scale, s_panelScale, s_panelX, s_panelY;
        /// <summary>
        /// Before Bind this reads 1; otherwise the configured value is clamped to 0..1.
        /// </summary>
        internal static float HoldStaminaFactor => s_holdStamina == null ? 1f : Mathf.Clamp01(s_holdStamina.Value);
        /// <summary>
        /// Raised only inside DriveEscape, so the Escape prefix can tell its own call apart from
        /// any other.
        /// </summary>
        private static bool s_ourEscape;
        /// <summary>
        /// s_fishPos is the icon's sideways offset (-0.8..0.8). s_lineShown is the smoothed reel-in
        /// progress. s_flash runs from 1 down after a crack and from -0.6 up after a heal, decaying
        /// toward 0.
        /// </summary>
        private static float s_fishPos, s_lineShown, s_flash;

        // Sets the fish's escape timer, locally and on its ZDO, while our own escape patch lets it through.
        private static void DriveEscape(Fish fish, float seconds)
        {
            // The flag is raised before the timer is written and cleared in finally, so it never
            // stays raised after an exception.
            try
            {
                if (fish == null) return;
                ZNetView view = Traverse.Create(fish).Field("m_nview").GetValue<ZNetView>();
                if (view == null || !view.IsValid()) return;
                // If this client does not own the view it claims ownership before writing, so the
                // local field and the ZDO value are set from the same client.
                if (!view.IsOwner()) view.ClaimOwnership();
                s_ourEscape = true;
                Traverse.Create(fish).Field("m_escapeTime").SetValue(seconds);
                view.GetZDO().Set(ZDOVars.s_escape, seconds);
            }
            catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
            finally { s_ourEscape = false; }
        }
        internal static bool Active => ModeSetting != null && ModeSetting.Value == Mode.Draravo;

        /// <summary>
        /// Must run before Step or OnGUI, which read most of these entries without null checks.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            ModeSetting = cfg.Bind("Minigame", "Mode", Mode.Hooked, "Hooked: Torsk's bobber-bar minigame (with the Angler tuning). Draravo: this mod's reel-on-green / hold-on-red fight (Hooked's fight is skipped).");
            s_restEasy = cfg.Bind("Minigame", "RestSecondsEasy", 4f, "Draravo mode: how long the easiest fish rests (green) between runs.");
            s_restHard = cfg.Bind("Minigame", "RestSecondsHard", 1.6f, "Draravo mode: how long the hardest fish rests (green) between runs.");
            s_runEasy = cfg.Bind("Minigame", "RunSecondsEasy", 1.2f, "Draravo mode: how long the easiest fish runs (red).");
            s_runHard = cfg.Bind("Minigame", "RunSecondsHard", 3.0f, "Draravo mode: how long the hardest fish runs (red).");
            s_cracksEasy = cfg.Bind("Minigame", "LineCracksEasy", 5, "Draravo mode: mistakes (pulling on red) the line takes from the easiest fish before it snaps.");
            s_cracksHard = cfg.Bind("Minigame", "LineCracksHard", 3, "Draravo mode: mistakes the line takes from the hardest fish before it snaps.");
            s_frayEasy = cfg.Bind("Minigame", "FraySecondsEasy", 1.6f, "Draravo mode: seconds of pulling on red that make one crack, easiest fish.");
            s_frayHard = cfg.Bind("Minigame", "FraySecondsHard", 0.7f, "Draravo mode: seconds of pulling on red that make one crack, hardest fish.");
            s_forceForMax = cfg.Bind("Minigame", "HookForceForHardest", 8f, "Draravo mode: a fish with this hook force (or more) counts as the hardest; fish size adds on top.");
            s_perfectXp = cfg.Bind("Minigame", "PerfectCatchXp", 2f, "Draravo mode: extra Fishing skill experience for a perfect catch (never pulled on red). 0 = off.");

            s_pullStamina = cfg.Bind("Minigame", "PullStaminaFactor", 0.4f, "Draravo mode: pulling costs this fraction of the game's stamina cost on the easiest fish (x0.75) up to 2.5x that on the hardest: big and late-biome fish need real stamina food.");
            s_holdStamina = cfg.Bind("Minigame", "HoldStaminaFactor", 0f, "Draravo mode: holding a hooked fish drains this fraction of the game's stamina cost per second.");
            s_loseOnEmpty = cfg.Bind("Minigame", "LoseFishOnEmptyStamina", false, "Draravo mode: the game's rule that an empty stamina bar loses the fish. Off: you keep the fish and simply cannot pull until stamina returns.");
            s_showBar = cfg.Bind("Minigame", "ShowGauge", true, "Draravo mode: draw the gauge.");
            s_scale = cfg.Bind("Minigame", "GaugeScale", 0.72f, "Unused since 1.4.5 (the panel is compact by design) - use PanelScale.");
            s_panelScale = cfg.Bind("Minigame", "PanelScale", 1.0f, "Draravo mode: size of the fight panel (1 = 340x98 at 1080p; 0.5 - 2).");
            s_panelX = cfg.Bind("Minigame", "PanelX", 0.70f, "Draravo mode: horizontal centre of the fight panel as a fraction of screen width (0.5 = middle; default sits right of the character).");
            s_panelY = cfg.Bind("Minigame", "PanelY", 0.66f, "Draravo mode: vertical centre of the fight panel as a fraction of screen height from the top (default sits below the character's shoulders, above the hotbar).");
            s_lunkerChance = cfg.Bind("Minigame", "BigOneChanceNightRain", 0.25f, "Draravo mode: at night or in rain, chance the fish that bites is one size bigger (\"A big one!\"). 0 = off.");
            s_freshCatch = cfg.Bind("Minigame", "FreshCatchStamina", 0.50f, "Draravo mode: a perfect catch restores this fraction of your stamina (fresh catch). 0 = off.");

            s_escapeXp = cfg.Bind("Minigame", "EscapeXpPerSecond", 0.15f, "Draravo mode: Fishing skill experience per second fought when the fish gets away (so a lost fish is not a wasted fight). 0 = off.");
            s_healSeconds = cfg.Bind("Minigame", "LineHealSeconds", 6f, "Draravo mode: a crack heals after this many seconds without pulling on red (Anglers: half the time). 0 = never.");
            s_finderLevel = cfg.Bind("Minigame", "FishFinderLevel", 10, "Fish finder: from this Angler level, holding a rod with nothing cast lists the fish nearby and the bait each one takes. -1 = off.");
            s_finderRange = cfg.Bind("Minigame", "FishFinderRange", 15f, "Fish finder: range in metres.");
        }

        /// <summary>
        /// Stops any looping creak first. It then zeroes counters and the fray, and marks the next
        /// fight perfect. Base reel values go back to -1, so nothing is scaled until a new fight
        /// captures them.
        /// </summary>
        private static void Reset()
        {
            Sound("stop");
            s_float = null; s_fish = null; s_phase = Phase.Rest; s_phaseUntil = 0f;
            s_fray = 0f; s_cracks = 0; s_runDir = 0; s_runsDone = s_runsTotal = 0;
            s_lunker = s_tired = false; s_hookedAt = s_cleanSince = 0f;
            s_fakeNext = s_exhausted = s_reeling = false; s_perfect = true;
            s_basePullSpeedMax = s_basePullSpeed = s_basePull = -1f;
            s_flash = s_lineShown = s_fishPos = 0f;
        }

        // By prefab name first; hook force is the fallback for anything else.
        private static Kind KindOf(Fish fish)
        {
            // Spawned copies carry the "(Clone)" suffix, so it is stripped before matching; for
            // example "Fish3(Clone)" matches "Fish3". A null fish gives an empty name and falls
            // through to the default branch.
            string name = fish != null ? fish.name.Replace("(Clone)", "").Trim() : "";
            switch (name)
            {
                case "Fish1": return Kind.Calm;
                case "Fish2": return Kind.Darter;
                case "Fish3": return Kind.Long;
                case "Fish4_cave": return Kind.Erratic;
                case "Fish5": return Kind.Erratic;
                case "Fish6": return Kind.Calm;
                case "Fish7": return Kind.Long;
                case "Fish8": return Kind.Sinker;
                case "Fish9": return Kind.Darter;
                case "Fish10": return Kind.Calm;
                case "Fish11": return Kind.Long;
                case "Fish12": return Kind.Sinker;
                default:
                    // Unknown prefabs are bucketed by hook force over HookForceForHardest (floored
                    // at 0.1). With force 3 and the default 8, f = 0.375, which gives Darter; a
                    // null fish uses force 1, so 0.125 gives Calm. Sinker is reachable only by
                    // name.
                    float f = Mathf.Clamp01((fish != null ? fish.m_hookForce : 1f) / Mathf.Max(0.1f, s_forceForMax.Value));
                    if (f < 0.25f) return Kind.Calm;
                    if (f < 0.5f) return Kind.Darter;
                    if (f < 0.75f) return Kind.Erratic;
                    return Kind.Long;
            }
        }

        // The fish's drag, 0..1, measured against the hook force that counts as the hardest.
        internal static float ForceFraction(Fish fish)
        {
            // Unlike the other helpers this works before Bind, falling back to 8. A fish with
            // force 4 gives 0.5, and force 8 or more gives 1.
            return Mathf.Clamp01((fish != null ? fish.m_hookForce : 1f) / Mathf.Max(0.1f, s_forceForMax != null ? s_forceForMax.Value : 8f));
        }

        // 0 easiest .. 1 hardest: hook force is the fish's drag (size and biome proxy), value the quality roll.
        private static float DifficultyOf(Fish fish)
        {
            // Drag supplies up to 0.75 and each quality step above 1 adds 0.12. For example, force
            // 6 of 8 gives drag 0.75, so 0.5625 plus quality 3's 0.24 makes 0.8025; force 8 at
            // quality 5 clamps to 1.
            float drag = Mathf.Clamp01((fish != null ? fish.m_hookForce : 1f) / Mathf.Max(0.1f, s_forceForMax.Value));
            float q = 1f;
            try
            {
                ItemDrop item = Plugin.ItemOf(fish);
                // If the item lookup fails or has no data, q stays 1, so the score rests on drag
                // alone.
                q = item != null && item.m_itemData != null ? Mathf.Clamp(item.m_itemData.m_quality, 1, 5) : 1f;
            }
            catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
            return Mathf.Clamp01(drag * 0.75f + (q - 1f) * 0.12f);
        }

        private static string KindName(Kind k)
        {
            switch (k)
            {
                case Kind.Calm: return "Calm: long rests, short runs";
                case Kind.Darter: return "Darter: quick runs and fake-outs";
                case Kind.Erratic: return "Erratic: runs without much warning";
                case Kind.Long: return "Long runs: hold steady, it will tire";
                default: return "Sinker: dives hard, hold until it stops";
            }
        }
        /// <summary>
        /// Pull is read as the character blocking while stamina remains; Step additionally refuses
        /// it while the bar is held at its floor.
        /// </summary>
        private static bool Reeling(Character owner) { return owner != null && owner.IsBlocking() && owner.HaveStamina(0f); }

        /// <summary>
        /// Sets the phase and its end time, s_phaseUntil, which Step compares against Time.time.
        /// The speed and thrash multipliers come from Plugin curves at level lv and are clamped, so
        /// a stray curve value cannot zero a duration.
        /// </summary>
        private static void StartPhase(Phase p, float lv)
        {
            float spd = Mathf.Clamp(Plugin.Curve(Plugin.SpeedCurve.Value, lv, 1f), 0.1f, 2f);
            float thrash = Mathf.Clamp(Plugin.Curve(Plugin.ThrashCurve.Value, lv, 1f), 0.05f, 2f);
            s_phase = p;
            switch (p)
            {
                case Phase.Rest:
                    // At difficulty 0.5, Lerp(4, 1.6) is 2.8 s; thrash 1 leaves it unchanged, and
                    // a Calm fish gets 3.64 s. Higher thrash shortens rests, and the 0.2 floor
                    // caps the stretch at 5x.
                    float rest = Mathf.Lerp(s_restEasy.Value, s_restHard.Value, s_diff) / Mathf.Max(0.2f, thrash);
                    if (s_kind == Kind.Calm) rest *= 1.3f; // calm fish hold steady for longer
                    if (s_kind == Kind.Erratic) rest *= UnityEngine.Random.Range(0.4f, 1.3f); // when it decides, not on a beat
                    s_phaseUntil = Time.time + rest;
                    // A fake-out is rolled at the start of each rest, at 30%, only for Darters or
                    // fish above 0.6 difficulty.
                    s_fakeNext = (s_kind == Kind.Darter || s_diff > 0.6f) && UnityEngine.Random.value < 0.3f;
                    break;
                case Phase.Tense:
                    // The warning before a run lasts 0.9 s once the player reaches SenseLevel;
                    // below it, Erratic fish give 0.3 s and all others 0.5 s.
                    float lead = lv >= Plugin.SenseLevel.Value ? 0.9f : (s_kind == Kind.Erratic ? 0.3f : 0.5f);
                    s_phaseUntil = Time.time + lead;
                    break;
                default:
                    // At difficulty 0.5, Lerp(1.2, 3.0) is 2.1 s at speed 1; a Long fish stretches
                    // that to 2.73 s and a Darter cuts it to 1.47 s. The 0.3 floor keeps runs from
                    // collapsing at low speed values.
                    float run = Mathf.Lerp(s_runEasy.Value, s_runHard.Value, s_diff) * Mathf.Max(0.3f, spd);
                    if (s_kind == Kind.Long) run *= 1.3f;
                    if (s_kind == Kind.Darter) run *= 0.7f;
                    s_phaseUntil = Time.time + run;
                    s_runDir = s_kind == Kind.Sinker ? 0 : (UnityEngine.Random.value < 0.5f ? -1 : 1);
                    DriveEscape(s_fish, run); // the fish's own escape timer lasts as long as the run
                    break;
            }
        }

        // Called once per FixedUpdate on the owner's float.
        internal static void Step(FishingFloat ff, Character owner, float dt)
        {
            // Does nothing in Hooked mode; the float's own fight is left untouched.
            if (!Active || ff == null) return;
            Fish fish = ff.GetCatch();
            // A float with no catch ends the fight, but only the float that owns the state may
            // clear it.
            if (fish == null) { if (s_float == ff) Reset(); return; }
            float lv = Plugin.Level();
            // Below SteadyLevel, lv is 0 for every curve and check this tick; this also rules out
            // the faster heal, because the heal test compares lv with SteadyLevel.
            if (lv < Plugin.SteadyLevel.Value) lv = 0f; // greenhorns get the raw fight

            // A different float or fish starts a new fight. Reset must come first so no count
            // carries over.
            if (s_float != ff || s_fish != fish)
            {
                Reset();
                s_float = ff; s_fish = fish; s_kind = KindOf(fish);
                s_diff = DifficultyOf(fish);
                // At difficulty 0.5 the line takes Lerp(5, 3) = 4 cracks; a difficulty-1 fish gets
                // 3.
                s_maxCracks = Mathf.RoundToInt(Mathf.Lerp(s_cracksEasy.Value, s_cracksHard.Value, s_diff));
                // Floored at 1 because OnGUI divides the current line length by it.
                s_startLine = Mathf.Max(1f, Traverse.Create(ff).Field("m_lineLength").GetValue<float>());
                // The base values are captured once here. Each tick scales them afresh, so the
                // stamina and speed factors never compound on the float.
                s_basePull = ff.m_pullStaminaUse;
                // Remember the float's own reel speeds so each phase can scale them.
                s_basePullSpeed = ff.m_pullLineSpeed;
                s_basePullSpeedMax = ff.m_pullLineSpeedMaxSkill;
                // Difficulty 0 gives one run and difficulty 1 gives four; at 0.8, 2.4 rounds to 2,
                // so the fish makes 3 runs before it tires.
                s_runsTotal = 1 + Mathf.RoundToInt(s_diff * 3f);
                s_hookedAt = Time.time;
                s_cleanSince = Time.time;
                // If the night or weather query throws, the fish is simply not a big one. In this
                // class the flag only changes the panel and LastLunker.
                try { s_lunker = s_lunkerChance.Value > 0f && (EnvMan.IsNight() || EnvMan.IsWet()) && UnityEngine.Random.value < s_lunkerChance.Value; }
                catch { s_lunker = false; }
                if (s_lunker && owner != null) owner.Message(MessageHud.MessageType.Center, "A big one!");
                StartPhase(Phase.Rest, lv);
                // hooking still announces itself, so hold the first rest a beat longer
                s_phaseUntil += 1f;
                Sound("hook");
            }

            bool dueRun = false;
            // Phases go Rest to Tense to Run and back to Rest. Each branch moves only one step per
            // tick.
            if (Time.time >= s_phaseUntil)
            {
                if (s_phase == Phase.Rest)
                {
                    // A tired fish never starts another tense beat; its rest is pushed out 60 s at
                    // a time for as long as the fight lasts.
                    if (s_tired) s_phaseUntil = Time.time + 60f; // it has run its race; from now it only fights your reel
                    else StartPhase(Phase.Tense, lv);
                }
                else if (s_phase == Phase.Tense)
                {
                    // On a fake-out the rest set by StartPhase is overwritten with a short 0.8 to
                    // 1.6 s pause. A new fake-out can still be rolled inside StartPhase for the
                    // next beat.
                    if (s_fakeNext) { s_fakeNext = false; StartPhase(Phase.Rest, lv); s_phaseUntil = Time.time + UnityEngine.Random.Range(0.8f, 1.6f); }
                    else StartPhase(Phase.Run, lv);
                }
                else if (!dueRun)
                {
                    // Finishing a run counts it; once the count reaches s_runsTotal the fish is
                    // tired, and the rest just started is its last.
                    s_runsDone++;
                    if (s_runsDone >= s_runsTotal) s_tired = true;
                    StartPhase(Phase.Rest, lv);
                }
            }
            // Most logic below keys on this flag: reel speed, fraying, healing and the icon's
            // drift.
            bool fighting = s_phase == Phase.Run || dueRun;
            // A tired fish must not strand on a tense phase with no run to follow.
            if (!fighting && s_phase == Phase.Tense && s_tired) StartPhase(Phase.Rest, lv);

            // Stamina: the pull cost scales with the fish, from x0.75 on the easiest to x2.5 on the hardest.
            // With LoseFishOnEmptyStamina off, the bar is kept just above empty so the fish stays on.
            if (s_basePull > 0f) ff.m_pullStaminaUse = s_basePull * Mathf.Clamp01(s_pullStamina.Value) * Mathf.Lerp(0.75f, 2.5f, s_diff);
            s_exhausted = false;
            if (!s_loseOnEmpty.Value && owner != null)
            {
                float stamina = owner.GetStaminaPercentage() * owner.GetMaxStamina();
                // The bar is topped up to 1.5 stamina, and the exhausted flag both blocks reeling
                // this tick and greys the panel.
                if (stamina < 1.5f) { owner.AddStamina(1.5f - stamina); s_exhausted = true; }
            }
            if (s_basePullSpeed > 0f)
            {
                // During a run the reel works at 5% speed, so pulling barely gains line while it
                // still frays.
                float scale = fighting ? 0.05f : 1f;
                ff.m_pullLineSpeed = s_basePullSpeed * scale;
                ff.m_pullLineSpeedMaxSkill = s_basePullSpeedMax * scale;
            }

            bool reel = Reeling(owner) && !s_exhausted;
            s_reeling = reel;
            // Pulling during a run spoils the perfect catch and restarts the heal timer. Fray
            // needs Lerp(1.6, 0.7, diff) seconds per crack: at difficulty 0.5 that is 1.15 s,
            // about 58 ticks of 0.02 s.
            if (fighting && reel)
            {
                // Pulling through a run frays the line; a full fray is a crack, and enough cracks snap it.
                s_perfect = false;
                s_cleanSince = Time.time;
                float needs = Mathf.Lerp(s_frayEasy.Value, s_frayHard.Value, s_diff);
                s_fray += dt / Mathf.Max(0.2f, needs);
                Sound("creak");
                if (s_fray >= 1f)
                {
                    s_fray = 0f; s_cracks++; s_flash = 1f;
                    Sound("crack");
                    // The return is needed because Snap destroys the float and resets all state,
                    // so nothing below may touch either.
                    if (s_cracks >= s_maxCracks) { Snap(ff, fish, owner); return; }
                }
            }
            else
            {
                // This stops only the looping creak, whenever the player is not pulling on red, so
                // it never plays on into a rest. The "stop" sound leaves one-shots playing.
                Sound("stop");
                // letting go heals a scrape or two while you wait - if you wait
                s_fray = Mathf.Max(0f, s_fray - dt * 0.5f);
                // The default 6 s becomes 3 s at SteadyLevel. A zero setting disables healing, and
                // s_cleanSince is restamped after each heal, so only one crack heals per period.
                float heal = s_healSeconds.Value * (lv >= Plugin.SteadyLevel.Value ? 0.5f : 1f);
                if (s_cracks > 0 && heal > 0f && Time.time - s_cleanSince >= heal)
                { s_cracks--; s_cleanSince = Time.time; s_flash = -0.6f; Sound("heal"); }
            }

            // the fish icon: drifts with the run, holds through the tense beat, settles at rest
            float target = fighting ? (s_runDir == 0 ? 0f : s_runDir * 0.8f)
                          : s_phase == Phase.Tense ? s_fishPos
                          : 0f;
            // In a run the icon moves 1.4 units a second, reaching 0.8 in about 0.57 s; elsewhere
            // it moves at 0.8.
            s_fishPos = Mathf.MoveTowards(s_fishPos, target, (fighting ? 1.4f : 0.8f) * dt);
            // Both flashes fade at 2 per second toward zero: a crack's 1 lasts 0.5 s and a heal's
            // -0.6 lasts 0.3 s.
            s_flash = s_flash > 0f ? Mathf.Max(0f, s_flash - dt * 2f) : Mathf.Min(0f, s_flash + dt * 2f);
            // Recomputed every tick, so it reflects only the current fight and is false while
            // PerfectPending XP is off.
            PerfectPending = s_perfect && s_perfectXp.Value > 0f;
        }


        /// <summary>
        /// Breaks the line on the player's behalf. The player gets the message and any escape XP,
        /// the fish's OnHooked gets null, the float's break effect plays and its net view is
        /// destroyed.
        /// </summary>
        private static void Snap(FishingFloat ff, Fish fish, Character owner)
        {
            try
            {
                if (owner != null)
                {
                    owner.Message(MessageHud.MessageType.Center, "$msg_fishing_linebroke");
                    Player p = owner as Player;
                    float escaped = Time.time - s_hookedAt;
                    // XP scales with fight time capped at 40 s: 25 s at 0.15 gives 3.75, and
                    // anything over 40 s gives 6. Fights of 1 s or less give nothing.
                    if (p != null && s_escapeXp.Value > 0f && escaped > 1f) { p.RaiseSkill(Skills.SkillType.Fishing, s_escapeXp.Value * Mathf.Min(escaped, 40f)); Api.Note("It got away, but you learned from the fight."); }
                }
                fish.OnHooked(null);

                // replicate what the game does when the line breaks
                Traverse t = Traverse.Create(ff);
                EffectList breakEffect = t.Field("m_lineBreakEffect").GetValue<EffectList>();
                if (breakEffect != null) breakEffect.Create(ff.transform.position, ff.transform.rotation, null, 1f);
                ZNetView view = t.Field("m_nview").GetValue<ZNetView>();
                if (view != null && view.IsValid()) view.Destroy();
            }
            catch (Exception e) { Plugin.Warn("minigame snap: " + e.Message); }
            // Runs even if the try block failed, so a snapped fight can never later be paid as
            // perfect and no state survives it.
            PerfectPending = false;
            Reset();
        }

        /// <summary>
        /// Matches by reference, so another fish of the same kind does not count.
        /// </summary>
        internal static bool IsFighting(Fish f) { return Active && f != null && s_fish != null && ReferenceEquals(s_fish, f); }

        /// <summary>
        /// One-shot handoff for the catch code. The crack and big-one values must be copied out
        /// before Reset clears them, and a second call returns false.
        /// </summary>
        internal static bool ConsumePerfect()
        {
            bool p = PerfectPending && Active;
            PerfectPending = false;
            LastCracks = s_cracks;
            LastLunker = s_lunker;
            Reset();
            return p;
        }

        internal static void GrantPerfect(Player p)
        {
            if (p == null) return;
            try
            {
                if (s_perfectXp.Value > 0f) p.RaiseSkill(Skills.SkillType.Fishing, s_perfectXp.Value);
                // The stamina share is clamped to 0..1; at 0.5 with a 100 maximum it adds 50.
                if (s_freshCatch.Value > 0f) p.AddStamina(p.GetMaxStamina() * Mathf.Clamp01(s_freshCatch.Value));
            }
            catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
        }

        // Search loaded clips by substring, in the order given: the first name that matches wins.
        private static AudioClip FindClip(params string[] names)
        {
            try
            {
                AudioClip[] all = Resources.FindObjectsOfTypeAll<AudioClip>();
                foreach (string want in names)
                    foreach (AudioClip c in all)
                        if (c != null && c.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) return c;
            }
            catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
            return null;
        }

        /// <summary>
        /// Plays fight sounds on one shared 2D AudioSource. A creak loops on the source itself,
        /// while crack, hook and heal play as one-shots.
        /// </summary>
        private static void Sound(string what)
        {
            try
            {
                if (!s_clipsLooked)
                {
                    // The flag is set before searching, so a failed lookup is not retried on later
                    // calls; the log line records which clip, if any, was found for each sound.
                    s_clipsLooked = true;
                    s_creak = FindClip("rope_creak", "creak", "wood_creak", "sfx_rope");
                    s_crack = FindClip("wood_break", "crack", "wood_hit", "sfx_build_destroyed_wood");
                    s_hookClip = FindClip("fishing_hook", "fishingfloat_hooked", "sfx_fishing", "splash");
                    s_healClip = FindClip("Pickup_Wood", "pickup_wood", "sfx_pickup", "gui_inventory");
                    Plugin.Log("fight sounds: creak=" + (s_creak ? s_creak.name : "-") + " crack=" + (s_crack ? s_crack.name : "-") + " hook=" + (s_hookClip ? s_hookClip.name : "-") + " heal=" + (s_healClip ? s_healClip.name : "-"));
                }
                if (s_audio == null)
                {
                    GameObject go = new GameObject("WeldaVexAudio");
                    // Created lazily on first use and kept across scene loads, so later calls
                    // reuse it.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    s_audio = go.AddComponent<AudioSource>();
                    s_audio.spatialBlend = 0f; s_audio.volume = 0.6f;
                }
                switch (what)
                {
                    case "creak":
                        // Called every tick while pulling; the isPlaying check stops the loop from
                        // restarting.
                        if (s_creak != null && !s_audio.isPlaying) { s_audio.clip = s_creak; s_audio.loop = true; s_audio.pitch = 0.9f; s_audio.Play(); }
                        break;
                    case "stop":
                        // Stops the source only when its looping clip is set, so one-shots are not
                        // cut off by this case.
                        if (s_audio.isPlaying && s_audio.loop) s_audio.Stop();
                        break;
                    case "crack":
                        // Throttled to one crack sound every 0.3 s.
                        if (s_crack != null && Time.time >= s_nextOneShot) { s_nextOneShot = Time.time + 0.3f; s_audio.PlayOneShot(s_crack, 0.9f); }
                        break;
                    case "hook":
                        if (s_hookClip != null) s_audio.PlayOneShot(s_hookClip, 0.7f);
                        break;
                    case "heal":
                        if (s_healClip != null) s_audio.PlayOneShot(s_healClip, 0.5f);
                        break;
                }
            }
            catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
        }

        // -------- Art --------
        private static Texture2D s_white, s_round, s_roundSmall, s_circle, s_glow;
        private static Font s_font;
        private static bool s_fontLooked;
        private static AudioSource s_audio;
        private static AudioClip s_creak, s_crack, s_hookClip, s_healClip;
        private static bool s_clipsLooked;
        private static float s_nextOneShot;
        private static float s_finderNext;
        private static string s_finderText = string.Empty;

        /// <summary>
        /// Builds a white mask with alpha-rounded corners. cx and cy measure how far a pixel sits
        /// into a corner square. For w = 64 and r = 14, x = 0 and x = 63 both give 14, so the
        /// corner pixel's distance √392 ≈ 19.8 gives alpha 0.
        /// </summary>
        private static Texture2D Rounded(int w, int h, int r)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float a = 1f;
                    int cx = x < r ? r - x : (x >= w - r ? x - (w - r - 1) : 0);
                    int cy = y < r ? r - y : (y >= h - r ? y - (h - r - 1) : 0);
                    // The 0.5 offset gives about one pixel of soft edge; pixels outside all corner
                    // squares stay fully opaque.
                    if (cx > 0 && cy > 0) a = Mathf.Clamp01(r + 0.5f - Mathf.Sqrt(cx * cx + cy * cy));
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply();
            return t;
        }

        private static Texture2D Circle(int s)
        {
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            // Centre is (s-1)/2, 63.5 for 128. Alpha is 1 inside the radius and fades to 0 across
            // one pixel at the rim.
            float c = (s - 1) * 0.5f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(c - d + 0.5f)));
                }
            t.Apply();
            return t;
        }

        private static Texture2D Glow(int s)
        {
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            float c = (s - 1) * 0.5f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Distance is normalised to the radius, so alpha is 1 at the centre, 0 at the
                    // rim, and falls off with power 2.2.
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d), 2.2f)));
                }
            t.Apply();
            return t;
        }

        private static void Art()
        {
            // s_white is built first and used as the marker that every texture here already
            // exists, so the loops run once.
            if (s_white != null) return;
            s_white = new Texture2D(1, 1); s_white.SetPixel(0, 0, Color.white); s_white.Apply();
            s_round = Rounded(64, 64, 14);
            s_roundSmall = Rounded(32, 32, 7);
            s_circle = Circle(128);
            s_glow = Glow(128);
        }

        private static Font GameFont()
        {
            // Searched only once, even if nothing is found. A name holding both substrings wins;
            // otherwise the first name with either of the two family substrings is used, and null
            // keeps the skin's default font.
            if (!s_fontLooked)
            {
                s_fontLooked = true;
                try
                {
                    Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                    foreach (Font f in all)
                        if (f != null && f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0 && f.name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0)
                        { s_font = f; break; }
                    if (s_font == null)
                        foreach (Font f in all)
                            if (f != null && (f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0 || f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0)) { s_font = f; break; }
                }
                catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
            }
            return s_font;
        }

        private static GUIStyle Style(float size, TextAnchor anchor, Color c)
        {
            // Builds a new style from the skin's label on every call.
            GUIStyle st = new GUIStyle(GUI.skin.label) { alignment = anchor, fontSize = Mathf.RoundToInt(size), fontStyle = FontStyle.Bold, richText = false };
            Font f = GameFont();
            if (f != null) st.font = f;
            st.normal.textColor = c;
            return st;
        }

        private static void Bar(Rect r, Color c, float radius)
        {
            GUI.color = c;
            // Tints s_roundSmall with the given colour and corner radius; it also leaves GUI.color
            // set to that colour.
            GUI.DrawTexture(r, s_roundSmall, ScaleMode.StretchToFill, true, 0f, c, 0f, radius);
        }

        // Fish finder: holding a rod with nothing cast, an Angler sees the fish around and what each takes.
        private static void FinderGUI()
        {
            // Shown only with the HUD visible, the finder enabled, the player at or above its
            // level, and a tool whose name contains "rod" in the right hand.
            Player p = Player.m_localPlayer;
            if (p == null || Hud.IsUserHidden() || s_finderLevel.Value < 0 || Plugin.Level() < s_finderLevel.Value) return;
            ItemDrop.ItemData right = Traverse.Create(p).Method("GetRightItem").GetValue<ItemDrop.ItemData>();
            if (right == null || right.m_shared == null || right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool) return;
            if (right.m_shared.m_name.IndexOf("fishingrod", StringComparison.OrdinalIgnoreCase) < 0 && right.m_shared.m_name.IndexOf("rod", StringComparison.OrdinalIgnoreCase) < 0) return;
            try
            {
                // FindFloat is reached by reflection with a Character argument. Any cast float,
                // with or without a nibbler, ends the finder here, so the list appears only when
                // nothing is cast.
                FishingFloat ff = Traverse.Create(typeof(FishingFloat)).Method("FindFloat", new Type[] { typeof(Character) }).GetValue<FishingFloat>(p);
                if (ff != null)
                {
                    Fish nib = Traverse.Create(ff).Field("m_nibbler").GetValue<Fish>();
                    if (nib != null)
                    {
                        string nfish = "A fish"; int nquality = 0;
                        try
                        {
                            ItemDrop ni = Plugin.ItemOf(nib);
                            if (ni != null && ni.m_itemData != null)
                            {
                                nfish = Localization.instance.Localize(ni.m_itemData.m_shared.m_name);
                                // Stars count quality above 1, so quality 3 gives two stars, and
                                // two or more turn the line gold.
                                nquality = Mathf.Max(0, ni.m_itemData.m_quality - 1);
                            }
                        }
                        catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
                        float npix = Screen.height / 1080f;
                        string ntext = nfish + (nquality > 0 ? " " + new string('★', nquality) : "") + " is nibbling...";
                        GUI.Label(new Rect(0f, Screen.height * 0.3f, Screen.width, 40f * npix), ntext, Style(26f * npix, TextAnchor.MiddleCenter, nquality >= 2 ? new Color(1f, 0.85f, 0.35f) : new Color(0.95f, 0.92f, 0.85f)));
                    }
                    return;
                }
            }
            catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
            // The scan is rebuilt at most twice a second and cached in s_finderText; between
            // rebuilds only the drawing repeats.
            if (Time.time >= s_finderNext)
            {
                s_finderNext = Time.time + 0.5f;
                var counts = new Dictionary<string, int>();
                var baits = new Dictionary<string, string>();
                // The range is never below 3 m, whatever the config says.
                float range = Mathf.Max(3f, s_finderRange.Value);
                foreach (IMonoUpdater o in Fish.Instances)
                {
                    Fish fish = o as Fish;
                    if (fish == null || Vector3.Distance(fish.transform.position, p.transform.position) > range) continue;
                    string name = "Fish";
                    try
                    {
                        ItemDrop item = Plugin.ItemOf(fish);
                        // Fish are grouped by display name plus stars, so the same species at two
                        // qualities shows as two entries.
                        if (item != null && item.m_itemData != null) name = Localization.instance.Localize(item.m_itemData.m_shared.m_name) + (item.m_itemData.m_quality > 1 ? " " + new string('★', item.m_itemData.m_quality - 1) : "");
                    }
                    catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
                    int n; counts.TryGetValue(name, out n); counts[name] = n + 1;
                    // Baits are read from the first fish seen under each name; baits with zero
                    // chance are skipped, and names with none show no bait text.
                    if (!baits.ContainsKey(name))
                    {
                        string b = string.Empty;
                        try
                        {
                            if (fish.m_baits != null)
                                foreach (Fish.BaitSetting bs in fish.m_baits)
                                    if (bs != null && bs.m_bait != null && bs.m_bait.m_itemData != null && bs.m_chance > 0f)
                                    { string bn = Localization.instance.Localize(bs.m_bait.m_itemData.m_shared.m_name); b = b.Length == 0 ? bn : b + " / " + bn; }
                        }
                        catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
                        baits[name] = b;
                    }
                }
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, int> kv in counts)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(kv.Key).Append(" ×").Append(kv.Value);
                    string b;
                    if (baits.TryGetValue(kv.Key, out b) && b.Length > 0) sb.Append("  ·  ").Append(b);
                }
                s_finderText = sb.Length == 0 ? "nothing within " + Mathf.RoundToInt(range) + " m" : sb.ToString();
            }
            float px = Screen.height / 1080f;
            int lines = 1;
            foreach (char c in s_finderText) if (c == '\n') lines++;
            // Height grows 18 px per text line, scaled to a 1080-line screen; three lines give 26
            // + 54 = 80 px.
            float w = 380f * px, h = (26f + 18f * lines) * px;
            float x = (Screen.width - w) * 0.5f, y = Screen.height * 0.8f;
            Color prev = GUI.color;
            GUI.color = new Color(0.78f, 0.62f, 0.28f, 0.8f);
            // Two rounded rectangles: a gold one 2 px larger drawn first, then the dark body over
            // it, which leaves a thin rim.
            GUI.DrawTexture(new Rect(x - 2f * px, y - 2f * px, w + 4f * px, h + 4f * px), s_round, ScaleMode.StretchToFill, true, 0f, GUI.color, 0f, 10f);
            GUI.color = new Color(0.08f, 0.06f, 0.05f, 0.8f);
            GUI.DrawTexture(new Rect(x, y, w, h), s_round, ScaleMode.StretchToFill, true, 0f, GUI.color, 0f, 10f);
            GUI.Label(new Rect(x, y + 4f * px, w, 18f * px), "FISH FINDER  " + Mathf.RoundToInt(s_finderRange.Value) + " m", Style(12f * px, TextAnchor.MiddleCenter, new Color(0.85f, 0.80f, 0.68f, 0.9f)));
            GUI.Label(new Rect(x + 10f * px, y + 22f * px, w - 20f * px, 18f * px * lines), s_finderText, Style(13f * px, TextAnchor.UpperCenter, new Color(0.95f, 0.92f, 0.85f)));
            GUI.color = prev;
        }

        internal static void OnGUI()
        {
            // Art must run before both the finder and the panel, since both draw its textures.
            if (!Active) return;
            Art();
            // With no live fight the finder is drawn instead, wrapped so an error there cannot
            // break this call.
            if (s_float == null || s_fish == null || s_float.GetCatch() == null)
            {
                // not fighting: the finder is the only thing worth drawing
                try { FinderGUI(); } catch (Exception e) { Plugin.Warn("finder: " + e.Message); }
                return;
            }
            if (!s_showBar.Value || Hud.IsUserHidden()) return;
            float px = Screen.height / 1080f;
            float dt = Time.deltaTime;
            bool expert = Plugin.Level() >= Plugin.DoubleLevel.Value;
            float blink = 0.5f + 0.5f * Mathf.Sin(Time.time * 7f);

            bool run = s_phase == Phase.Run, tense = !run && s_phase == Phase.Tense;
            float lineLength = Traverse.Create(s_float).Field("m_lineLength").GetValue<float>();
            // With a 30 m start and 12 m left, progress is 0.6; a line longer than at the start
            // clamps to 0.
            float progress = 1f - Mathf.Clamp01(lineLength / s_startLine);
            // Moves 1 - e^(-8·dt) of the gap each frame, about 12.5% at 60 fps, so the bar eases
            // rather than jumps.
            s_lineShown = Mathf.Lerp(s_lineShown, progress, 1f - Mathf.Exp(-8f * dt));

            Player local = Player.m_localPlayer;
            float stamina = local != null ? local.GetStaminaPercentage() * local.GetMaxStamina() : 100f;
            float stamMax = local != null ? Mathf.Max(1f, local.GetMaxStamina()) : 100f;

            Color accent = run ? Color.Lerp(new Color(0.95f, 0.20f, 0.15f), new Color(1f, 0.45f, 0.30f), blink)
                : tense ? Color.Lerp(new Color(1f, 0.70f, 0.20f), new Color(1f, 0.90f, 0.50f), blink)
                : new Color(0.35f, 0.90f, 0.40f);
            if (s_exhausted) accent = new Color(0.60f, 0.60f, 0.65f);
            // The label and hint follow the same priority: exhausted first, then run, tense,
            // tired, and finally plain reeling.
            string label = s_exhausted ? "BREATHE" : run ? "HOLD!" : tense ? "GET READY" : s_tired ? "LAND IT" : "REEL";
            string hint = s_exhausted ? "out of stamina - let go, the fish stays on" : run ? "let go of Pull - the fish is running" : tense ? "it's about to run - be ready to let go of Pull" : s_tired ? "it's spent - reel it all the way in" : s_reeling ? "keep pulling" : "hold Pull (Mouse 2)";

            // Compact fight bar: one panel, fish icon on the left, readouts stacked beside it.
            float k = Mathf.Clamp(s_panelScale != null ? s_panelScale.Value : 1f, 0.5f, 2.0f);
            px *= k;
            float W = 340f * px, H = 98f * px, pad = 10f * px, icon = 56f * px;
            float pcx = Mathf.Clamp01(s_panelX != null ? s_panelX.Value : 0.70f), pcy = Mathf.Clamp01(s_panelY != null ? s_panelY.Value : 0.66f);
            // On 1920x1080 at scale 1 the panel is 340 wide, so x = 1344 - 170 = 1174; clamping
            // keeps at least 4 px between the panel and each edge.
            float x = Mathf.Clamp(Screen.width * pcx - W * 0.5f, 4f, Screen.width - W - 4f);
            float y = Mathf.Clamp(Screen.height * pcy - H * 0.5f, 4f, Screen.height - H - 4f);
            Color oldColor = GUI.color;

            // Hard fish (above 0.55) and big ones get a gold ring round the icon and a gold name.
            bool expertBorder = s_diff > 0.55f || s_lunker;
            Color border = new Color(0.36f, 0.42f, 0.49f, 0.92f), accentBorder = new Color(0.92f, 0.76f, 0.40f);
            Color labelCol = new Color(0.70f, 0.77f, 0.85f, 0.95f), valueCol = new Color(0.90f, 0.92f, 0.95f), dimCol = new Color(0.62f, 0.68f, 0.76f, 0.85f);
            Color fill = new Color(0.027f, 0.035f, 0.047f, 0.8f);
            // A crack tints the fill red and a heal tints it green, in proportion to the fading
            // s_flash.
            if (s_flash > 0f) fill = Color.Lerp(fill, new Color(0.4f, 0.06f, 0.04f, 0.85f), s_flash);
            if (s_flash < 0f) fill = Color.Lerp(fill, new Color(0.06f, 0.30f, 0.12f, 0.85f), -s_flash);

            Rect panel = new Rect(x, y, W, H);
            GUI.color = fill;
            GUI.DrawTexture(panel, s_round, ScaleMode.StretchToFill, true, 0f, fill, 0f, 6f * px);
            // Run and tense borders take the blinking accent colour; at rest the border is gold
            // for hard or big fish, otherwise grey.
            Color borderNow = (run || tense) ? new Color(accent.r, accent.g, accent.b, 0.95f) : (expertBorder ? new Color(0.52f, 0.42f, 0.23f, 0.95f) : border);
            GUI.color = borderNow;
            GUI.DrawTexture(panel, s_round, ScaleMode.StretchToFill, true, 0f, borderNow, Mathf.Max(1f, 1.2f * px), 6f * px);
            Bar(new Rect(x + 3f * px, y + 8f * px, 2f * px, H - 16f * px), new Color(accent.r, accent.g, accent.b, 0.9f), 1f);

            float ix = x + pad + 2f * px, iy = y + 8f * px;
            GUI.color = new Color(accent.r, accent.g, accent.b, 0.35f);
            GUI.DrawTexture(new Rect(ix - icon * 0.2f, iy - icon * 0.2f, icon * 1.4f, icon * 1.4f), s_glow);
            if (expertBorder) { GUI.color = accentBorder; GUI.DrawTexture(new Rect(ix - 3f * px, iy - 3f * px, icon + 6f * px, icon + 6f * px), s_circle); }
            GUI.color = accent;
            GUI.DrawTexture(new Rect(ix, iy, icon, icon), s_circle);
            GUI.color = new Color(0.030f, 0.040f, 0.055f, 0.97f);
            GUI.DrawTexture(new Rect(ix + 3f * px, iy + 3f * px, icon - 6f * px, icon - 6f * px), s_circle);
            Sprite sprite = null;
            try { ItemDrop fi = Plugin.ItemOf(s_fish); sprite = fi != null && fi.m_itemData != null ? fi.m_itemData.GetIcon() : null; }
            catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
            // The icon shakes only in the tense beat, and its sway follows s_fishPos up to 8% of
            // the icon's width.
            float shake = tense ? Mathf.Sin(Time.time * 35f) * 2f * px : 0f;
            float sway = s_fishPos * icon * 0.10f;
            GUI.color = Color.white;
            if (sprite != null && sprite.texture != null)
            {
                Rect r = sprite.textureRect;
                // The sprite may sit inside an atlas, so its pixel rect is converted to 0..1
                // texture coordinates.
                Rect uv = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height, r.width / sprite.texture.width, r.height / sprite.texture.height);
                GUI.DrawTextureWithTexCoords(new Rect(ix + icon * 0.16f + sway, iy + icon * 0.16f + shake, icon * 0.68f, icon * 0.68f), sprite.texture, uv);
            }
            if (run && s_runDir != 0)
                GUI.Label(new Rect(s_runDir > 0 ? ix + icon - 8f * px : ix - 14f * px, iy + icon * 0.5f - 12f * px, 22f * px, 24f * px), s_runDir > 0 ? "▶" : "◀", Style(16f * px, TextAnchor.MiddleCenter, accent));
            string fish = "Fish";
            try { ItemDrop fi = Plugin.ItemOf(s_fish); if (fi != null && fi.m_itemData != null) fish = Localization.instance.Localize(fi.m_itemData.m_shared.m_name) + (fi.m_itemData.m_quality > 1 ? " " + new string('★', fi.m_itemData.m_quality - 1) : ""); }
            catch (Exception e) { Api.Oops("WeldaVex/Minigame.cs", e); }
            GUI.Label(new Rect(ix - 8f * px, iy + icon + 1f * px, icon + 16f * px, 14f * px), fish, Style(10f * px, TextAnchor.MiddleCenter, expertBorder ? accentBorder : valueCol));
            // The kind's description is shown only from DoubleLevel.
            if (expert) GUI.Label(new Rect(ix - 8f * px, iy + icon + 13f * px, icon + 16f * px, 12f * px), KindName(s_kind), Style(9f * px, TextAnchor.MiddleCenter, dimCol));

            // Right column: stacked readouts.
            float rx = ix + icon + 14f * px, rw = x + W - pad - rx;
            GUI.Label(new Rect(rx, y + 4f * px, rw, 28f * px), label, Style(22f * px, TextAnchor.MiddleLeft, accent));
            // During a run the current run is included, so one finished run plus an active one
            // reads "run 2 of 3"; the count is capped at the total.
            string tag = s_tired ? "spent" : "run " + Mathf.Min(s_runsDone + (run ? 1 : 0), s_runsTotal) + " of " + s_runsTotal;
            GUI.Label(new Rect(rx, y + 4f * px, rw, 28f * px), tag + (s_lunker ? "  •  big one" : ""), Style(10f * px, TextAnchor.MiddleRight, s_lunker ? accentBorder : labelCol));
            GUI.Label(new Rect(rx, y + 31f * px, rw, 14f * px), hint, Style(11f * px, TextAnchor.MiddleLeft, valueCol));

            // LINE: cracks as segments in a labelled row.
            float labelW = 58f * px, right = 74f * px, rowY = y + 50f * px;
            GUI.Label(new Rect(rx, rowY - 2f * px, labelW, 12f * px), "LINE", Style(9f * px, TextAnchor.MiddleLeft, labelCol));
            float gap = 3f * px;
            // Segment width splits the row among s_maxCracks segments and their gaps; Max(1, ...)
            // keeps a zero crack limit from dividing by zero.
            float segW = (rw - labelW - right - (s_maxCracks - 1) * gap) / Mathf.Max(1, s_maxCracks);
            for (int i = 0; i < s_maxCracks; i++)
            {
                // Segments below the crack count are used and drawn faint red. The next one fills
                // with the current fray when it is above 0.01.
                bool full = i < s_cracks;
                bool partial = i == s_cracks && s_fray > 0.01f;
                Rect seg = new Rect(rx + labelW + i * (segW + gap), rowY + 1f * px, segW, 6f * px);
                Bar(seg, full ? new Color(1f, 0.25f, 0.20f, 0.22f) : new Color(0.78f, 0.83f, 0.90f, 0.9f), 2f);
                if (partial) Bar(new Rect(seg.x, seg.y, seg.width * s_fray, seg.height), Color.Lerp(new Color(1f, 0.4f, 0.2f), new Color(1f, 0.2f, 0.1f), blink), 2f);
            }
            // With a 4-crack line this turns true at 3 cracks; a perfect fight still shows
            // "perfect", because no crack has happened yet.
            bool imminent = s_cracks >= s_maxCracks - 1;
            string lineText = s_perfect ? "perfect" : (imminent ? "snaps next!" : s_cracks + " of " + s_maxCracks + " cracks");
            GUI.Label(new Rect(rx + rw - right, rowY - 2f * px, right, 12f * px), lineText, Style(9f * px, TextAnchor.MiddleRight, s_perfect ? accentBorder : (imminent ? new Color(1f, 0.5f, 0.4f) : dimCol)));

            // CATCH: how close the fish is.
            float cRowY = rowY + 14f * px;
            GUI.Label(new Rect(rx, cRowY, labelW, 12f * px), "CATCH", Style(9f * px, TextAnchor.MiddleLeft, labelCol));
            Rect catchBar = new Rect(rx + labelW, cRowY, rw - labelW, 12f * px);
            Bar(catchBar, new Color(1f, 1f, 1f, 0.08f), 3f);
            Bar(new Rect(catchBar.x, catchBar.y, catchBar.width * s_lineShown, catchBar.height), run ? new Color(0.40f, 0.52f, 0.68f) : new Color(0.52f, 0.74f, 0.95f), 3f);
            // Once the fill passes 85% of the bar the length text turns dark to stay readable
            // against it.
            GUI.Label(new Rect(catchBar.x, catchBar.y, catchBar.width - 5f * px, catchBar.height), Mathf.RoundToInt(lineLength) + " m", Style(9f * px, TextAnchor.MiddleRight, s_lineShown > 0.85f ? new Color(0f, 0f, 0f, 0.75f) : valueCol));

            // STAMINA, in beside the rest instead of hanging off the panel's edge.
            float sRowY = cRowY + 17f * px;
            float stamPct = Mathf.Clamp01(stamina / stamMax);
            GUI.Label(new Rect(rx, sRowY - 3f * px, labelW, 12f * px), "STAMINA", Style(9f * px, TextAnchor.MiddleLeft, labelCol));
            Rect stamBar = new Rect(rx + labelW, sRowY, rw - labelW, 5f * px);
            Bar(stamBar, new Color(1f, 1f, 1f, 0.08f), 2f);
            // Grey when exhausted, orange below 25% and yellow otherwise.
            Bar(new Rect(stamBar.x, stamBar.y, stamBar.width * stamPct, stamBar.height), s_exhausted ? new Color(0.6f, 0.6f, 0.65f) : stamPct < 0.25f ? new Color(1f, 0.55f, 0.3f) : new Color(0.95f, 0.85f, 0.3f), 2f);

            GUI.color = oldColor;
        }

        /// <summary>
        /// Harmony hooks that connect the fight to the game: one gates the fish's escape, the other
        /// drives Step from the float's physics tick.
        /// </summary>
        [HarmonyPatch]
        internal static class MinigamePatches
        {
            // While our fight runs, a hooked fish escapes only when we drive it.
            [HarmonyPatch(typeof(Fish), "Escape")]
            [HarmonyPrefix]
            private static bool Escape(Fish __instance)
            {
                // Returning false skips the game's Escape. That happens only in Draravo mode, for
                // a hooked fish, outside a DriveEscape call; on any exception the original runs.
                try { return !Active || s_ourEscape || !__instance.IsHooked(); }
                catch { return true; }
            }

            [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
            [HarmonyPostfix]
            private static void FixedUpdate(FishingFloat __instance)
            {
                try
                {
                    // Only the float's network owner, when that owner is the local player, runs
                    // the fight, so each fight is stepped by a single client.
                    if (!Active || __instance == null) return;
                    ZNetView view = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                    if (view == null || !view.IsValid() || !view.IsOwner()) return;
                    Character owner = Traverse.Create(__instance).Method("GetOwner").GetValue<Character>();
                    if (owner == null || owner != Player.m_localPlayer) return;
                    // Step receives the fixed timestep, since it runs once per physics tick rather
                    // than once per frame.
                    Step(__instance, owner, Time.fixedDeltaTime);
                }
                catch (Exception e) { Plugin.Warn("minigame: " + e.Message); }
            }
        }

        /// <summary>
        /// Hooked is the default; Draravo turns on everything in this class.
        /// </summary>
        internal enum Mode { Hooked, Draravo }
        /// <summary>
        /// Step walks these in order Rest, Tense, Run, then back to Rest; a fake-out goes from
        /// Tense straight to Rest.
        /// </summary>
        private enum Phase { Rest, Tense, Run }
        /// <summary>
        /// KindOf assigns Sinker only by prefab name, never by the hook-force fallback.
        /// </summary>
        private enum Kind { Calm, Darter, Erratic, Long, Sinker }
    }
}
