// Stand-in for the game's Fireplace (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_enabledObject;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A clone keeps the prefab's reference (the engine stand-in does not remap it): take its own child.
        if (m_enabledObject != null && !m_enabledObject.transform.IsChildOf(transform))
            m_enabledObject = transform.Find(m_enabledObject.name)?.gameObject;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void RPC_AddFuel(long sender)
    {
    }
}
