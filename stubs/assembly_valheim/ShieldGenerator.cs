// Stand-in for the game's ShieldGenerator (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public ZNetView m_nview;
    public int m_maxFuel = 10;
    public float m_defaultFuel;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool OnAddFuel(Humanoid user)
    {
        return false;
    }

    /// <summary>
    /// An empty body in this stub, whereas the game's handler raises the stored fuel.
    /// </summary>
    public void RPC_AddFuel(long sender)
    {
    }
}
