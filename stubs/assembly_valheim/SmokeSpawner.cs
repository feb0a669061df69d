// Stand-in for the game's SmokeSpawner (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class SmokeSpawner : MonoBehaviour
{
    public bool IsBlocked()
    {
        return false;
    }
}
