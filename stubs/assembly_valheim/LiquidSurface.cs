// Stand-in for the game's LiquidSurface (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class LiquidSurface : MonoBehaviour
{
    public void Awake()
    {
    }
}
