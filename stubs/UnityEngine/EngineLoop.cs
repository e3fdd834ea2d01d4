// Stand-in only (no engine counterpart): drives frames, keys and IMGUI clicks for the start program and the tests.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        internal static readonly List<string> s_clicks = new List<string>();

        // Every text drawn (labels, buttons, boxes) during the last frame's OnGUI calls.
        public static readonly List<string> Drawn = new List<string>();

        // The key is down for the next frame only (GetKeyDown true, GetKey true).
        public static void Press(KeyCode key)
        {
            s_pressed.Add(key);
        }

        // The next GUILayout.Button drawn with exactly this text returns true once.
        public static void Click(string text)
        {
            s_clicks.Add(text);
        }

        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Input.s_down.Clear();
            Input.s_down.UnionWith(s_pressed);
            s_pressed.Clear();
            Object.DestroyDoomed();
            List<MonoBehaviour> all = new List<MonoBehaviour>(Object.FindObjectsOfType<MonoBehaviour>());
            foreach (MonoBehaviour b in all)
            {
                if (Live(b) && b.m_awoken && !b.m_started)
                {
                    b.m_started = true;
                    Object.SendMessage(b, "Start");
                }
            }
            Run(all, "Update");
            Run(all, "FixedUpdate");
            Run(all, "LateUpdate");
            Object.DestroyDoomed();
            Drawn.Clear();
            Run(all, "OnGUI");
            Input.s_down.Clear();
        }

        static bool Live(MonoBehaviour b)
        {
            return b && b.m_gameObject.activeInHierarchy;
        }

        static void Run(List<MonoBehaviour> all, string message)
        {
            foreach (MonoBehaviour b in all)
            {
                if (Live(b) && b.m_started) Object.SendMessage(b, message);
            }
        }
    }
}
