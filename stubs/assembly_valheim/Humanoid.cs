// Stand-in for the game's Humanoid (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public Inventory m_inventory = new Inventory();

    // CreatureTickHub: Humanoid declares its own tick (fixedDeltaTime) and calls the Character one.
    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        return false;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
    }

    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool InAttack()
    {
        return false;
    }
}
