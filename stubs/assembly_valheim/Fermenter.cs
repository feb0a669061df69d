// Stand-in for the game's Fermenter (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    public ZNetView m_nview;
    public Transform m_outputPoint;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool AddItem(Humanoid user)
    {
        return false;
    }

    public void RPC_AddItem(long sender, int nameHash)
    {
    }
}
