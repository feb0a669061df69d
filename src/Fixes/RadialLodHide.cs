using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // One far-terrain radius cannot honestly fit both the squircle and the round view distance.
    // Retired in 0.1.164: the game's own far terrain hide distance applies.
    [HarmonyPatch]
    internal static class RadialLodHide
    {
        internal static ConfigEntry<bool> Enabled;
        static bool s_said;

        internal static void Bind(ConfigFile c)
        {
            // The default is false, so the notice only appears for a true left in an existing
            // config file.
            Enabled = c.Bind("Terrain", "Far Terrain Fits Round View Distance", false,
                "RETIRED: does nothing; the game's own far terrain distance always applies. A single far-terrain radius could " +
                "not avoid both holes and buried builds; the fix belongs to the terrain mod's far terrain (edit-aware far ground).");
            // Switching it on in a running game gives the same notice; s_said keeps it to one per
            // session.
            Enabled.SettingChanged += (_, __) => SayRetired();
        }

        // One retire note, once the zone system starts, when a stale true lingers in an old config file.
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        [HarmonyPostfix]
        static void AfterZoneSystemStart() { SayRetired(); }

        static void SayRetired()
        {
            // Enabled is null before Bind, and a false value never logs.
            if (s_said || Enabled == null || !Enabled.Value) return;
            s_said = true;
            Plugin.Log.LogInfo("[OblaLin] Far Terrain Fits Round View Distance is retired (0.1.164) and does nothing: vanilla far terrain hide distance applies.");
        }
    }
}
