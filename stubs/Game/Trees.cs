// Stand-in for the game's TreeBase and TreeLog: plain members for the plug-ins, not the game.
using System.Runtime.CompilerServices;
using UnityEngine;

// A standing tree: chop damage fells it, its log falls along the hit and its drops spawn.
public partial class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public Vector3 m_fallDir;               // stand-in: the direction SpawnLog let the log fall

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_health <= 0f || hit.m_toolTier < m_minToolTier) return;
        m_health -= hit.m_damage.m_chop;
        if (m_health > 0f) return;
        SpawnLog(hit.m_dir);
        DropTable.Drop(m_dropWhenDestroyed.GetDropList(), transform.position);
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLog(Vector3 hitDir)
    {
        m_fallDir = hitDir;
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position + Vector3.up + hitDir * 2f, Quaternion.identity);
    }
}

// A fallen log: chop damage breaks it into its drops.
public partial class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData)
    {
        DropTable.Drop(m_dropWhenDestroyed.GetDropList(), transform.position);
        Object.Destroy(gameObject);
    }
}
