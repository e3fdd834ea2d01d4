// Stand-in for the fishing minigame mod (Hooked) whose session WeldaVex's HookedBridge tunes; not the
// mod, just a session started when a fish is hooked and ended when it is landed or lost, with its
// bobber bar and difficulty preset.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace Hooked
{
    [BepInPlugin("Azumatt.Hooked", "Hooked", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Azumatt.Hooked").PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Hooked 1.0.0 loaded.");
        }
    }

    // A hooked fish starts the minigame on the float that caught it; unhooked (lost), it ends it.
    [HarmonyPatch(typeof(Fish), nameof(Fish.OnHooked))]
    internal static class HookPatch
    {
        private static void Postfix(Fish __instance, FishingFloat ff)
        {
            if (ff != null) Fishing.FishingSession.Start(ff, __instance);
            else Fishing.FishingSession.End(__instance);
        }
    }

    // A landed fish ends its minigame too.
    [HarmonyPatch(typeof(Fish), nameof(Fish.Pickup))]
    internal static class LandPatch
    {
        private static void Postfix(Fish __instance, bool __result)
        {
            if (__result) Fishing.FishingSession.End(__instance);
        }
    }
}

namespace Hooked.Fishing
{
    public class DifficultyTuning
    {
        public float Escape = 1f;
    }

    public class BobberBar
    {
        public static float MinDifficulty = 15f;
        public static float TrackHeight = 400f;
        public float Difficulty;
        public float BarHeight = 96f;
        public float WanderScale = 1f;
    }

    // The running session: its bar grows with the player's Fishing skill, its difficulty with the fish's
    // pull; it runs till its fish is landed or lost.
    public class FishingSession
    {
        public static FishingSession Active { get; private set; }
        public BobberBar Bar;
        public Player player;
        public Fish fish;
        public DifficultyTuning preset;
        public float SkillLevel;
        public float baseDifficulty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Start(FishingFloat ff, Fish fish)
        {
            FishingSession s = new FishingSession { player = Traverse.Create(ff).Method("GetOwner").GetValue<Character>() as Player, fish = fish, preset = new DifficultyTuning() };
            s.SkillLevel = s.player != null ? s.player.GetSkillLevel(Skills.SkillType.Fishing) : 0f;
            s.baseDifficulty = 10f * fish.m_hookForce;
            s.Bar = new BobberBar { Difficulty = s.baseDifficulty, BarHeight = 96f + s.SkillLevel };
            Active = s;
        }

        public static void End(Fish fish)
        {
            if (Active != null && Active.fish == fish) Active = null;
        }
    }
}
