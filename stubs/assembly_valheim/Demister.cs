// Stand-in for the game's Demister (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
}
