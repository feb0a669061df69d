// Stand-in for the game's LiquidVolume (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class LiquidVolume : MonoBehaviour
{
    public void Awake()
    {
    }

    public void PostBuildMesh()
    {
    }
}
