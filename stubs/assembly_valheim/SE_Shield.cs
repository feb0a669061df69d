// Stand-in for the game's SE_Shield (assembly_valheim): only what OblaLin uses.
public class SE_Shield : StatusEffect
{
    public Skills.SkillType m_levelUpSkillOnBreak;
    public float m_levelUpSkillFactor = 1f;
    public float m_damage;
    public float m_totalAbsorbDamage;
    public EffectList m_breakEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();

    public override bool IsDone()
    {
        return m_damage > m_totalAbsorbDamage || base.IsDone();
    }

    // GameplayFixes0101: the shield takes the whole hit and the hit carries nothing on.
    public void OnDamaged(HitData hit, Character attacker)
    {
        m_damage += hit.GetTotalDamage();
        hit.ApplyModifier(0f);
    }
}
