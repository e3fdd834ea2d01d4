// Stand-in for the game's Location: plain members for the plug-ins, not the game.
using System.Collections.Generic;
using UnityEngine;

// A placed location (a landmark, a dungeon entrance) in the world.
public partial class Location : MonoBehaviour
{
    private static List<Location> s_allLocations = new List<Location>();
    public bool m_hasInterior;
    public MonoBehaviour m_generator;       // the dungeon generator of a location with one

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }
}
