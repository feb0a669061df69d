// Stand-in for the game's StatusEffect (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class StatusEffect : Object
{
    public string m_name = "";
    public float m_ttl;
    public Character m_character;
    public Character m_attacker;
    public Sprite m_icon;
    public bool m_hidden;
    public bool m_flashIcon;
    public bool m_cooldownIcon;
    public bool m_isNew = true;

    public int NameHash()
    {
        return (name ?? "").GetStableHashCode();
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    public string GetIconText()
    {
        return "";
    }

    public virtual bool IsDone()
    {
        // Always false here; the game's effect ends once a positive m_ttl elapses.
        return false;
    }
}
