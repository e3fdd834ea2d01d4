// Stand-in for the game engine's Input and KeyCode (UnityEngine); not the engine: keys are driven by EngineLoop.Press.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        K = 107,
        F8 = 289,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }
}
