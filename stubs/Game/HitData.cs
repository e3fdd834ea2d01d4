// Stand-in for the game's HitData: plain members for the plug-ins, not the game.
using UnityEngine;

public partial class HitData
{
    public enum HitType { Undefined, Drowning }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        // What hurts a creature; chop and pickaxe only work on trees and rocks.
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_toolTier;
    public HitType m_hitType;
    private Character m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() => m_attacker;
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

// Anything a hit can damage: characters, and the world's trees, rocks and pieces.
public interface IDestructible
{
    void Damage(HitData hit);
}
