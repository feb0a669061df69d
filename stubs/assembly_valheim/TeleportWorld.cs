// Stand-in for the game's TeleportWorld (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;

    public void UpdatePortal()
    {
    }

    public void Teleport(Player player)
    {
    }
}
