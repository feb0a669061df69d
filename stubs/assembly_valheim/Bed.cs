// Stand-in for the game's Bed (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Bed : MonoBehaviour
{
    public bool IsCurrent()
    {
        return false;
    }
}
