// Stand-in for the Roundhouse dock kit (DraravoRoundhouse) whose shipwright bench AltaRio's
// Shipwright looks up in the Hammer; not the mod, just its bench and a dock as Hammer pieces.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Roundhouse
{
    [BepInPlugin("draravo.roundhouse", "DraravoRoundhouse", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // "piece:item:amount"
        private static readonly string[] s_pieces = { "VRH_vd_shipwright_bench:FineWood:10", "VRH_vd_dock:Wood:4" };
        private static readonly List<GameObject> s_prefabs = new List<GameObject>();

        // The pieces are made now, under an inactive holder so they never run.
        private void Awake()
        {
            GameObject holder = new GameObject("Roundhouse_Prefabs");
            holder.SetActive(false);
            DontDestroyOnLoad(holder);
            foreach (string spec in s_pieces)
            {
                GameObject go = new GameObject(spec.Split(':')[0]);
                go.transform.SetParent(holder.transform, false);
                go.AddComponent<ZNetView>();
                go.AddComponent<Piece>().m_name = "$" + go.name.ToLowerInvariant();
                s_prefabs.Add(go);
            }
            var h = new Harmony("draravo.roundhouse");
            foreach (string wake in new[] { "ObjectDB:Awake", "ObjectDB:CopyOtherDB" })
                h.Patch(AccessTools.Method(wake), postfix: new HarmonyMethod(typeof(Plugin), nameof(Register)));
            Logger.LogInfo("DraravoRoundhouse 1.0.0 loaded.");
        }

        // When the item database wakes (again) with a Hammer that lacks the bench, the pieces go
        // into its piece table, their requirements pointing at this database's items.
        private static void Register()
        {
            ObjectDB db = ObjectDB.instance;
            GameObject hammer = db.GetItemPrefab("Hammer");
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table == null || table.m_pieces.Contains(s_prefabs[0])) return;
            for (int i = 0; i < s_pieces.Length; i++)
            {
                string[] p = s_pieces[i].Split(':');
                s_prefabs[i].GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = db.GetItemPrefab(p[1]).GetComponent<ItemDrop>(), m_amount = int.Parse(p[2]) } };
                table.m_pieces.Add(s_prefabs[i]);
            }
        }
    }
}
