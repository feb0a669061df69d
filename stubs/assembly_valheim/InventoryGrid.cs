// Stand-in for the game's InventoryGrid (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_tooltipAnchor;

    public void ResetView()
    {
    }

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1), m_tooltipAnchor, default(Vector2));
    }
}
