// Stand-in for the game's Piece, PieceTable and WearNTear: plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];

    // Called when a player places the piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
    }
}

// A tool's build menu.
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

// A piece's health; the support highlight lasts a moment unless lit again.
public partial class WearNTear : MonoBehaviour, IDestructible
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public bool m_highlighted;              // stand-in: the support colour is showing
    private float m_highlightUntil;

    private void Awake()
    {
        s_allInstances.Add(this);
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    private void Update()
    {
        if (m_highlighted && Time.time > m_highlightUntil) ResetHighlight();
    }

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    public void Highlight()
    {
        m_highlighted = true;
        m_highlightUntil = Time.time + 0.2f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetHighlight()
    {
        m_highlighted = false;
    }

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}
