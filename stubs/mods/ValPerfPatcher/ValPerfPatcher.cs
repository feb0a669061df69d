// Stand-in for the ValPerfPatcher mod: only what OblaLin reaches.
using BepInEx;

namespace ValPerfPatcher
{
    // Its [Fixes] rows are written to valheimmods.ValPerfPatcher.cfg, one switch per fix, on by default.
    [BepInPlugin("valheimmods.ValPerfPatcher", "ValPerfPatcher", "1.0.0")]
    public class ValPerfPatcherPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (string key in new[] { "AzuExtendedPlayerInventory: refresh the character preview only for your own gear",
                         "AzuExtendedPlayerInventory: keep the vanity item lists from growing", "MultiUserChest: forget old inventories when a world starts",
                         "Jotunn: reuse gamepad button names", "Server Devcommands: reuse permission section name" })
                Config.Bind("Fixes", key, true, "");
        }
    }

    public static class MapSaveFix
    {
        // The character save waiting to be replayed off the main thread; null when none is pending.
        public static byte[] _replayBytes;
    }
}
