// Stand-in for the game's Mister (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class Mister : MonoBehaviour
{
    private static readonly List<Mister> s_misters = new List<Mister>();

    public float m_radius = 20f;
    public float m_height = 10f;

    private void OnEnable()
    {
        s_misters.Add(this);
    }

    private void OnDisable()
    {
        s_misters.Remove(this);
    }

    public static List<Mister> GetMisters()
    {
        return s_misters;
    }

    /// <summary>
    /// Always false in this stub, whatever the point and radius; the game tests the point against
    /// the volumes of the active misters.
    /// </summary>
    public static bool InsideMister(Vector3 p, float radius)
    {
        return false;
    }

    public static bool IsInsideOtherMister(Vector3 p, Mister ignore)
    {
        return false;
    }

    public bool IsCompletelyInsideOtherMister(float thickness)
    {
        return false;
    }
}
