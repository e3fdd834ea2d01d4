// Stand-in for the game's Attack: plain members for the plug-ins, not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class Attack
{
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackRange = 2f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    // Stand-in: the swing happens at once. Pays the stamina, then hits what is in front.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina)) return false;
        character.UseStamina(stamina);
        DoMeleeAttack();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr() => m_attackEitr;

    // Wears the weapon, then damages every destructible within reach in front of the attacker.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        Transform t = m_character.transform;
        HashSet<IDestructible> done = new HashSet<IDestructible>();
        foreach (Collider c in Physics.OverlapSphere(t.position + t.forward * (m_attackRange / 2f), m_attackRange / 2f))
        {
            IDestructible target = c.GetComponentInParent<IDestructible>();
            if (target == null || ReferenceEquals(target, m_character) || !done.Add(target)) continue;
            HitData hit = new HitData();
            hit.m_damage = m_weapon.m_shared.m_damages;
            hit.m_toolTier = m_weapon.m_shared.m_toolTier;
            hit.m_point = c.bounds.center;
            hit.m_dir = t.forward;
            hit.SetAttacker(m_character);
            m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
            target.Damage(hit);
        }
    }
}
