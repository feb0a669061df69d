// Stand-in for the game's ZSyncAnimation (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public ZNetView m_nview;
    public Animator m_animator;
    public List<string> m_syncBools = new List<string>();
    public List<string> m_syncFloats = new List<string>();
    public List<string> m_syncInts = new List<string>();
    public int[] m_boolHashes = new int[0];
    public bool[] m_boolDefaults = new bool[0];
    public int[] m_floatHashes = new int[0];
    public float[] m_floatDefaults = new float[0];
    public int[] m_intHashes = new int[0];
    public int[] m_intDefaults = new int[0];
    private static readonly int s_animSpeed = "anim_speed".GetStableHashCode();

    public static int GetHash(string name)
    {
        return Animator.StringToHash(name);
    }

    public void SetBool(int hash, bool value)
    {
    }

    // What the ZDO holds under each synced hash (its default when unset), and the speed, written to the Animator;
    // SyncedAnimatorCache's transpiler swaps these four Animator writes (SetBool, SetFloat, SetInteger, speed).
    public void SyncParameters()
    {
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_boolHashes.Length; i++)
        {
            m_animator.SetBool(m_boolHashes[i], zdo.GetBool(m_boolHashes[i], m_boolDefaults[i]));
        }
        for (int i = 0; i < m_floatHashes.Length; i++)
        {
            m_animator.SetFloat(m_floatHashes[i], zdo.GetFloat(m_floatHashes[i], m_floatDefaults[i]));
        }
        for (int i = 0; i < m_intHashes.Length; i++)
        {
            m_animator.SetInteger(m_intHashes[i], zdo.GetInt(m_intHashes[i], m_intDefaults[i]));
        }
        m_animator.speed = zdo.GetFloat(s_animSpeed, 1f);
    }

    public void OnDisable()
    {
    }
}
