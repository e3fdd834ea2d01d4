// Stand-in for the group mod (Groups) that the professions core looks up by reflection; not the
// mod, just a group to form and its members' names to list.
using System;
using System.Collections.Generic;
using BepInEx;

namespace Groups
{
    [BepInPlugin("org.bepinex.plugins.groups", "Groups", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Logger.LogInfo("Groups 1.0.0 loaded.");
        }
    }

    public struct PlayerReference
    {
        public string name;
    }

    public static class API
    {
        private static readonly List<PlayerReference> s_group = new List<PlayerReference>();

        /// <summary>
        /// Forms the local player's group from these names (the local player's own among them),
        /// replacing any group there was.
        /// </summary>
        public static void CreateGroup(params string[] names)
        {
            s_group.Clear();
            foreach (string n in names)
                if (!string.IsNullOrEmpty(n) && !s_group.Exists(r => r.name == n)) s_group.Add(new PlayerReference { name = n });
        }

        public static void LeaveGroup() => s_group.Clear();

        public static List<PlayerReference> GroupPlayers() => new List<PlayerReference>(s_group);
    }
}
