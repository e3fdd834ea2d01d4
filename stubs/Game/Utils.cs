// Stand-in for the game's small helpers (Utils, Game, Vector2i, the string hash): plain members for the plug-ins, not the game.
using UnityEngine;

public static partial class Utils
{
    // "Name(Clone) (1)" -> "Name"
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
}

public partial class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public static partial class StringExtensionMethods
{
    // A deterministic 32-bit hash (FNV-1a), the same in every run.
    public static int GetStableHashCode(this string str)
    {
        uint h = 2166136261;
        foreach (char c in str) h = (h ^ c) * 16777619;
        return (int)h;
    }
}
