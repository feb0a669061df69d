// Stand-in for the game's BaseAI (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class BaseAI : MonoBehaviour, IUpdateAI
{
    public ZNetView m_nview;
    public Character m_character;
    public bool m_sleeping;
    public bool m_alerted;
    public Character m_targetCreature;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    protected virtual void OnEnable()
    {
        MonoUpdaters.s_updateAI.Add(this);
    }

    protected virtual void OnDisable()
    {
        MonoUpdaters.s_updateAI.Remove(this);
    }

    /// <summary>
    /// Does no AI work here, unlike the game's UpdateAI, which drives the creature's behaviour.
    /// </summary>
    public virtual bool UpdateAI(float dt)
    {
        return true;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public bool HaveTarget()
    {
        return m_targetCreature != null;
    }
}
