// Stand-in for the MultiUserChest mod: only what OblaLin reaches.
using System.Collections.Generic;
using BepInEx;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "MultiUserChest", "0.6.2")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
    }

    // Its record of the slots blocked in each inventory it has touched.
    public class InventoryBlock
    {
        public static readonly Dictionary<Inventory, InventoryBlock> Inventories = new Dictionary<Inventory, InventoryBlock>();

        public int m_blockedSlots;

        public static InventoryBlock Get(Inventory inventory)
        {
            if (!Inventories.TryGetValue(inventory, out InventoryBlock block))
            {
                Inventories[inventory] = block = new InventoryBlock();
            }
            return block;
        }

        public bool IsAnySlotBlocked()
        {
            return m_blockedSlots > 0;
        }
    }
}
