// Stand-in for the AzuExtendedPlayerInventory mod: only what OblaLin reaches.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace AzuEPI
{
    // Redraws its character preview whenever any humanoid equips or unequips something.
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "2.6.6")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var h = new Harmony("Azumatt.AzuExtendedPlayerInventory");
            var refresh = new HarmonyMethod(typeof(AzuExtendedPlayerInventoryPlugin), nameof(GearChanged));
            h.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem)), postfix: refresh);
            h.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem)), postfix: refresh);
        }

        private static void GearChanged()
        {
            Game.PlayerPreview.PlayerPreviewManager.TryRefresh();
        }
    }
}

namespace AzuEPI.Game.PlayerPreview
{
    public static class PlayerPreviewManager
    {
        public static int s_refreshes;

        public static void TryRefresh()
        {
            s_refreshes++;
        }
    }
}

namespace AzuEPI.Game.Panels.Vanity
{
    public static class CustomSlotVanity
    {
        public static readonly Dictionary<ItemDrop.ItemData.SharedData, object> _byShared = new Dictionary<ItemDrop.ItemData.SharedData, object>();

        public static object ForItem(ItemDrop.ItemData item)
        {
            if (!_byShared.TryGetValue(item.m_shared, out object v))
            {
                _byShared[item.m_shared] = v = new object();
            }
            return v;
        }
    }

    public static class WeaponVanity
    {
        public static readonly Dictionary<ItemDrop.ItemData.SharedData, object> _byShared = new Dictionary<ItemDrop.ItemData.SharedData, object>();

        public static object GetOrAdd(ItemDrop.ItemData.SharedData shared)
        {
            if (!_byShared.TryGetValue(shared, out object v))
            {
                _byShared[shared] = v = new object();
            }
            return v;
        }
    }
}
