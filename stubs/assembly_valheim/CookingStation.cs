// Stand-in for the game's CookingStation (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public enum Status
    {
    }

    public ZNetView m_nview;
    public Transform[] m_slots = new Transform[0];
    public int m_maxFuel;
    public ItemDrop m_fuelItem;
    public Transform m_spawnPoint;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool OnAddFuelSwitch(Humanoid user)
    {
        return false;
    }

    public bool CookItem(Humanoid user)
    {
        return false;
    }

    public void RPC_AddFuel(long sender)
    {
    }

    public void RPC_AddItem(long sender, string itemName)
    {
    }

    /// <summary>
    /// Always an empty slot here; the game reads the slot from the station's ZDO.
    /// </summary>
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        itemName = "";
        cookedTime = 0f;
        status = default;
        cheated = false;
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated)
    {
    }
}
