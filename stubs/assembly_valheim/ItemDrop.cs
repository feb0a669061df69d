// Stand-in for the game's ItemDrop (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            // A float field for Player.s_equipmentModifierSourceFields (EquipModifierNoBox).
            public float m_modifier;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public string m_crafterName = "";

        /// <summary>
        /// Always 100 in this stub, whatever the quality; the game derives the maximum from the
        /// shared item data and the item's quality level.
        /// </summary>
        public float GetMaxDurability()
        {
            return 100f;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        }

        /// <summary>
        /// This stub gives only the shared name, ignoring every other argument; the game builds the
        /// full tooltip text from the item's stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
        {
            return item.m_shared.m_name;
        }
    }

    public ItemData m_itemData = new ItemData();

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
    }

    public static void OnCreateNew(GameObject go, bool checkCheats)
    {
    }
}
