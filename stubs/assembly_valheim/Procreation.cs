// Stand-in for the game's Procreation (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public Tameable m_tameable;

    public void Procreate()
    {
    }
}
