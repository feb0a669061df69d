// Stand-in for the game's ParticleMist (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    public float m_accumulator;

    // MistChecks: the mister point queries run inside an Update step.
    private void Update()
    {
        Mister.InsideMister(transform.position, 0f);
    }

    public static bool IsInsideOtherDemister(List<Demister> fields, Vector3 p, float radius, Demister ignore)
    {
        return false;
    }
}
