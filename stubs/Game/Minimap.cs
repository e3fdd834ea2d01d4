// Stand-in for the game's Minimap (pins and explored ground): plain members for the plug-ins, not the game.
using System.Collections.Generic;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}

public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon3 = 3 }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    public float m_exploreRadius = 100f;
    private List<PinData> m_pins = new List<PinData>();
    private readonly List<(Vector3 centre, float radius)> m_explored = new List<(Vector3, float)>();

    private void Awake()
    {
        instance = this;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        // This stub ignores save, isChecked, ownerID and author, unlike the game's Minimap, which
        // stores them on the pin.
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    public void Explore(Vector3 p, float radius)
    {
        m_explored.Add((p, radius));
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        foreach (var e in m_explored) if (Heightmap.Flat(worldPoint, e.centre) <= e.radius) return true;
        return false;
    }
}
