// Stand-in for the game's Windmill (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Windmill : MonoBehaviour
{
    public float GetPowerOutput()
    {
        return 0f;
    }
}
