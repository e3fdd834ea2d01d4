// Stand-in for the game's environment and world map (EnvMan, EnvSetup, EnvEntry, Heightmap, WorldGenerator, ZoneSystem): plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public Color m_ambColorDay = new Color(0.6f, 0.6f, 0.6f);
    public Color m_ambColorNight = new Color(0.1f, 0.1f, 0.15f);
}

public partial class EnvEntry
{
    public EnvSetup m_env;
    public float m_weight = 1f;
}

// Each m_environmentDuration seconds of world time an environment is drawn for the biome,
// seeded by the period; SetEnv then lights the scene from it.
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static bool? s_forceNight;       // stand-in: overrides the day clock for IsNight
    public long m_environmentDuration = 666;
    public long m_dayLengthSec = 1200;
    public float m_windPeriodDuration = 100f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Dictionary<Heightmap.Biome, List<EnvEntry>> m_biomeEnvironments = new Dictionary<Heightmap.Biome, List<EnvEntry>>();
    public EnvSetup m_forceEnv;             // stand-in: used instead of the drawn environment
    public bool m_windFixed;                // stand-in: keep m_windDir / m_windIntensity as set
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
    private EnvSetup m_currentEnv;

    private void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            EnvSetup clear = new EnvSetup { m_name = "Clear" };
            m_environments.Add(clear);
            m_biomeEnvironments[Heightmap.Biome.Meadows] = new List<EnvEntry> { new EnvEntry { m_env = clear } };
        }
        m_currentEnv = m_environments[0];
    }

    private void Update()
    {
        long t = (long)World.Now();
        if (m_environmentDuration <= 0) return;
        Random.State save = Random.state;
        EnvSetup env = m_forceEnv;
        if (env == null)
        {
            List<EnvEntry> entries = GetAvailableEnvironments(GetBiome());
            Random.InitState((int)(t / m_environmentDuration));
            env = entries != null && entries.Count > 0 ? SelectWeightedEnvironment(entries) : m_currentEnv;
        }
        if (!m_windFixed)
        {
            float angle = 0f, intensity = 0.5f;
            foreach (int o in new[] { 1, 2, 4, 8 }) AddWindOctave(t, o, ref angle, ref intensity);
            m_windDir = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            m_windIntensity = Mathf.Clamp01(intensity);
        }
        Random.state = save;
        float day = IsNight() ? 0f : 1f;
        SetEnv(env, day, 1f - day, 0f, 0f, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        // This stub uses only env and dayInt and sets nothing but the ambient light. It ignores
        // nightInt, morningInt, eveningInt and dt, unlike the game's EnvMan, which also blends
        // fog, sun and other scene settings from those weights.
        m_currentEnv = env;
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, dayInt);
    }

    public EnvSetup GetCurrentEnvironment() => m_forceEnv ?? m_currentEnv;

    public Heightmap.Biome GetBiome()
    {
        Player p = Player.m_localPlayer;
        return p != null ? Heightmap.FindBiome(p.transform.position) : Heightmap.Biome.Meadows;
    }

    public List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome)
    {
        return m_biomeEnvironments.TryGetValue(biome, out List<EnvEntry> list) ? list : null;
    }

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry e in environments) total += e.m_weight;
        float r = Random.Range(0f, total);
        foreach (EnvEntry e in environments)
        {
            r -= e.m_weight;
            if (r <= 0f) return e.m_env;
        }
        return environments[environments.Count - 1].m_env;
    }

    // Each octave turns the wind by a seeded amount that changes every period / octave seconds.
    public void AddWindOctave(long timeSec, int octave, ref float angle, ref float intensity)
    {
        Random.InitState((int)(timeSec / (m_windPeriodDuration / octave)) * 31 + octave);
        angle += Random.Range(-Mathf.PI, Mathf.PI) / octave;
        intensity += Random.Range(-0.5f, 0.5f) / octave;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetWindDir() => m_windDir;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindIntensity() => m_windIntensity;

    // The day starts at dawn; its last quarter is night.
    public static bool IsNight()
    {
        if (s_forceNight.HasValue) return s_forceNight.Value;
        if (instance == null) return false;
        double f = World.Now() % instance.m_dayLengthSec / instance.m_dayLengthSec;
        return f >= 0.75;
    }

    public static bool IsWet()
    {
        EnvSetup env = instance != null ? instance.GetCurrentEnvironment() : null;
        return env != null && env.m_isWet;
    }
}

public partial class Heightmap
{
    [System.Flags]
    public enum Biome
    {
        Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, Mistlands = 512
    }

    // stand-in: the world's biomes, the last added region containing a point wins, else s_defaultBiome
    public static Biome s_defaultBiome = Biome.Meadows;
    public static readonly List<(Vector3 centre, float radius, Biome biome)> s_regions = new List<(Vector3, float, Biome)>();

    public static Biome FindBiome(Vector3 point)
    {
        for (int i = s_regions.Count - 1; i >= 0; i--)
            if (Flat(point, s_regions[i].centre) <= s_regions[i].radius) return s_regions[i].biome;
        return s_defaultBiome;
    }

    internal static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

public partial class WorldGenerator
{
    // stand-in: the forests, as circles
    public static readonly List<(Vector3 centre, float radius)> s_forests = new List<(Vector3, float)>();

    public static bool InForest(Vector3 pos)
    {
        foreach (var f in s_forests) if (Heightmap.Flat(pos, f.centre) <= f.radius) return true;
        return false;
    }
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    public partial class ZoneLocation
    {
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    private void Awake()
    {
        instance = this;
    }
}
