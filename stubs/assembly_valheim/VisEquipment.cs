// Stand-in for the game's VisEquipment (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public bool m_isArmorStand;
    public List<Component> m_clothColliders = new List<Component>();

    public void SetupCloth(GameObject item)
    {
    }

    public void UpdateEquipmentVisuals()
    {
    }

    public void UpdateColors()
    {
    }

    public void UpdateVisuals()
    {
    }
}
