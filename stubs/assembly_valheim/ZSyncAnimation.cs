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
    public int[] m_boolHashes;
    public bool[] m_boolDefaults;
    public int[] m_floatHashes;
    public float[] m_floatDefaults;
    public int[] m_intHashes;
    public int[] m_intDefaults;

    public static int GetHash(string name)
    {
        return Animator.StringToHash(name);
    }

    public void SetBool(int hash, bool value)
    {
    }

    // SyncedAnimatorCache's transpiler swaps these four Animator writes (SetBool, SetFloat, SetInteger, speed).
    public void SyncParameters()
    {
        m_animator.SetBool(0, false);
        m_animator.SetFloat(0, 0f);
        m_animator.SetInteger(0, 0);
        m_animator.speed = 1f;
    }

    public void OnDisable()
    {
    }
}
