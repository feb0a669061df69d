// Stand-in for the game's HitData (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class HitData
{
    /// <summary>
    /// Only chop and pickaxe here, while the game's DamageTypes also holds blunt, slash, pierce and
    /// elemental damage.
    /// </summary>
    public struct DamageTypes
    {
        public float m_chop;
        public float m_pickaxe;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;

    public float GetTotalDamage()
    {
        return m_damage.m_chop + m_damage.m_pickaxe;
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.m_chop *= multiplier;
        m_damage.m_pickaxe *= multiplier;
    }
}
