// Stand-in for the game engine's Time, Random, Debug, Application and Resources (UnityEngine); not the engine, just enough for the plug-ins to run.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Here time and deltaTime can be set by anyone. In Unity they are read-only and only
        /// fixedDeltaTime is settable.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Random
    {
        // Xorshift128 behind InitState; a value set by a test stays fixed until InitState (state keeps it too).
        public struct State
        {
            internal uint s0, s1, s2, s3;
            internal float? fixedValue;
        }

        static State s_state = Seed(Environment.TickCount);

        static State Seed(int seed)
        {
            State s = new State();
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        static uint Next()
        {
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1;
            s_state.s1 = s_state.s2;
            s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }

        public static void InitState(int seed)
        {
            s_state = Seed(seed);
        }

        public static State state
        {
            get { return s_state; }
            set { s_state = value; }
        }

        public static float value
        {
            get { return s_state.fixedValue ?? (Next() & 0x7FFFFFu) / 8388607f; }
            set { s_state.fixedValue = value; }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return Math.Min(minInclusive + (int)(value * (maxExclusive - minInclusive)), maxExclusive - 1);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * 2f * Mathf.PI, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
    }

    /// <summary>
    /// Only three of the engine's log types. Unity also has Error and Assert, and numbers them
    /// Error 0, Assert 1, Warning 2, Log 3, Exception 4, so an int cast gives different numbers
    /// here.
    /// </summary>
    public enum LogType { Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Log(object message, LogType type, string stack = "")
        {
            logMessageReceived?.Invoke(message == null ? "Null" : message.ToString(), stack, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message, LogType.Log);
        public static void LogWarning(object message) => Application.Log(message, LogType.Warning);
        public static void LogException(Exception exception) => Application.Log(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? "");
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> r = new List<T>();
            foreach (Object o in Object.s_live.ToArray()) if (o is T t) r.Add(t);
            return r.ToArray();
        }
    }
}
