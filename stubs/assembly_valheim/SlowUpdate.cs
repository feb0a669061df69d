// Stand-in for the game's SlowUpdate (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class SlowUpdate : MonoBehaviour
{
    private static List<SlowUpdate> m_allInstances = new List<SlowUpdate>();

    public int m_myIndex = -1;

    public virtual void OnEnable()
    {
        m_myIndex = m_allInstances.Count;
        m_allInstances.Add(this);
    }

    public virtual void OnDisable()
    {
        if (m_myIndex < 0 || m_myIndex >= m_allInstances.Count || m_allInstances[m_myIndex] != this)
        {
            return;
        }
        SlowUpdate last = m_allInstances[m_allInstances.Count - 1];
        m_allInstances[m_myIndex] = last;
        last.m_myIndex = m_myIndex;
        m_allInstances.RemoveAt(m_allInstances.Count - 1);
        m_myIndex = -1;
    }
}
