// Stand-in for the jewelcrafting mod (Jewelcrafting) that VargheimMysticCrafting patches by
// reflection; not the mod, just a red gem in three cuts and merged (two perfect ones), the gem
// furnace, sockets kept on items and fusion boxes that fill.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Jewelcrafting
{
    [BepInPlugin("org.bepinex.plugins.jewelcrafting", "Jewelcrafting", "1.5.0")]
    public class Plugin : BaseUnityPlugin
    {
        private static readonly string[] s_items = { "Uncut_Red_Stone", "Simple_Red", "Advanced_Red", "Perfect_Red", "Merged_Red", "JC_Fusion_Box" };
        private static readonly List<GameObject> s_prefabs = new List<GameObject>();
        private static GameObject s_furnace;

        // The prefabs are made now, under an inactive holder so they never run.
        private void Awake()
        {
            GameObject holder = new GameObject("Jewelcrafting_Prefabs");
            holder.SetActive(false);
            DontDestroyOnLoad(holder);
            foreach (string name in s_items)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(holder.transform, false);
                ItemDrop.ItemData d = go.AddComponent<ItemDrop>().m_itemData;
                d.m_dropPrefab = go;
                d.m_shared.m_name = "$jc_" + name.ToLowerInvariant();
                d.m_shared.m_maxStackSize = name == "JC_Fusion_Box" ? 1 : 50;
                s_prefabs.Add(go);
            }
            s_furnace = new GameObject("JC_Gemstone_Furnace");
            s_furnace.transform.SetParent(holder.transform, false);
            s_furnace.AddComponent<ZNetView>();
            s_furnace.AddComponent<Piece>().m_name = "$jc_gemstone_furnace";
            Smelter s = s_furnace.AddComponent<Smelter>();
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(2), m_to = Item(3) });
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(1), m_to = Item(2) });
            var h = new Harmony("org.bepinex.plugins.jewelcrafting");
            foreach (string wake in new[] { "ObjectDB:Awake", "ObjectDB:CopyOtherDB", "ZNetScene:Awake" })
                h.Patch(AccessTools.Method(wake), postfix: new HarmonyMethod(typeof(Plugin), nameof(Register)));
            Logger.LogInfo("Jewelcrafting 1.5.0 loaded.");
        }

        private static ItemDrop Item(int i) => s_prefabs[i].GetComponent<ItemDrop>();

        // When the game's item database and prefab registry are both up (again), the gems, their
        // cutting and merging recipes at the workbench and the furnace go in.
        private static void Register()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene zns = ZNetScene.instance;
            if (db == null || zns == null || db.m_items.Contains(s_prefabs[0])) return;
            db.m_items.AddRange(s_prefabs);
            zns.m_prefabs.AddRange(s_prefabs);
            zns.m_prefabs.Add(s_furnace);
            GameObject bench = zns.GetPrefab("piece_workbench");
            for (int i = 1; i <= 4; i++)
            {
                Recipe r = ScriptableObject.CreateInstance<Recipe>();
                r.name = "Recipe_" + s_prefabs[i].name;
                r.m_item = Item(i);
                r.m_craftingStation = bench != null ? bench.GetComponent<CraftingStation>() : null;
                r.m_resources = new[] { new Piece.Requirement { m_resItem = Item(i - 1), m_amount = i == 1 ? 1 : 2 } };
                db.m_recipes.Add(r);
            }
        }
    }

    // Sockets: the item's custom data holds what sits in each socket, separated by ',' (an empty
    // socket is an empty entry).
    public static class GemStones
    {
        public const string SocketsKey = "org.bepinex.plugins.jewelcrafting#Jewelcrafting.Sockets";
        public static int s_maxSockets = 5;

        public static int Sockets(ItemDrop.ItemData item)
        {
            return item.m_customData.TryGetValue(SocketsKey, out string s) ? s.Split(',').Length : 0;
        }

        // The mod's own answer: gear takes up to s_maxSockets sockets.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanAddMoreSockets(ItemDrop.ItemData item)
        {
            return item != null && item.IsEquipable() && Sockets(item) < s_maxSockets;
        }

        // What the gem table's socket button does: one more empty socket when one may be added.
        public static bool AddSocket(ItemDrop.ItemData item)
        {
            if (!CanAddMoreSockets(item)) return false;
            item.m_customData[SocketsKey] = item.m_customData.TryGetValue(SocketsKey, out string s) ? s + "," : "";
            return true;
        }
    }

    // A fusion box fills as its carrier kills: each step of progress is added, up to 100.
    public static class FusionBoxSetup
    {
        public const string ProgressKey = "org.bepinex.plugins.jewelcrafting#Jewelcrafting.BoxProgress";

        public static float Progress(ItemDrop.ItemData box)
        {
            return box.m_customData.TryGetValue(ProgressKey, out string s) ? float.Parse(s, CultureInfo.InvariantCulture) : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncreaseBoxProgress(ItemDrop.ItemData box, IEnumerable<float> progress)
        {
            float p = Progress(box);
            foreach (float step in progress) p += step;
            box.m_customData[ProgressKey] = Mathf.Min(100f, p).ToString(CultureInfo.InvariantCulture);
        }
    }
}
