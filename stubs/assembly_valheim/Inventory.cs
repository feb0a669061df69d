// Stand-in for the game's Inventory (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }
}
