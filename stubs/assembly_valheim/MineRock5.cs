// Stand-in for the game's MineRock5 (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public void RPC_SetAreaHealth(long sender, int index, float health)
    {
    }
}
