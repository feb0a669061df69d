// Stand-in for the game's SEMan (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short sourceId = -1)
    {
        // The game clones an effect before adding it and restarts an existing one when resetTime
        // is set; this stub adds the passed object itself and ignores resetTime.
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.NameHash() == statusEffect.NameHash()) return se;
        }
        statusEffect.m_character = m_character;
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    // LovePotionSpawns: the by-hash form goes through the StatusEffect form.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short sourceId = -1)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel, sourceId) : null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return m_statusEffects.Exists(se => se.NameHash() == nameHash);
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }
}
