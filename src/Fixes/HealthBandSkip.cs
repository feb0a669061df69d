using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Fixes
{
    // A building piece's damage look is one of three bands (new / worn / broken), and
    // vanilla re-applies it on every visual update. We record the band each time
    // SetHealthVisual applies one and, while the band is unchanged, skip the refresh but
    // still update the snow look. This step writes nothing but looks, so it changes
    // nothing a peer or a save reads.
    [HarmonyPatch]
    internal static class HealthBandSkip
    {
        internal static ConfigEntry<bool> Enabled;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Piece Look Refresh Only On Change", true,
                "Building pieces re-apply their damage look (new / worn / broken) only when it changes, instead of every second; their snow still updates every second. Same look.");
        }

        // The band numbers: 0 new, 1 worn, 2 broken.
        private static byte Band(float health) => health > 0.75f ? (byte)0 : (health > 0.25f ? (byte)1 : (byte)2);

        // True when SetHealthVisual(w, w.GetHealthPercentage()) would change nothing.
        internal static bool LookWouldNotReapply(WearNTear w)
        {
            // Before Bind has run, or with config off, nothing is reported as skippable.
            if (Enabled == null || !Enabled.Value || w == null) return false;
            // A piece with none of the three looks has nothing to re-apply.
            if (w.m_new == null && w.m_worn == null && w.m_broken == null) return true;
            // Compares the band for the current health with the last band SetHealthVisual
            // recorded.
            return WearNTearHub.BandIs(w, Band(w.GetHealthPercentage()));
        }

        // Every path that applies a band goes through SetHealthVisual.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.SetHealthVisual))]
        [HarmonyPostfix]
        private static void Applied(WearNTear __instance, float health) => WearNTearHub.SetBand(__instance, Band(health));

        // Runs vanilla's refresh only when the band differs from the recorded one;
        // otherwise only the snow look is updated.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateVisual))]
        [HarmonyPrefix]
        private static bool OnlySnowWhenUnchanged(WearNTear __instance, bool triggerEffects)
        {
            // Reads Enabled.Value with no null check, so Bind must run first; calls without
            // triggerEffects stay vanilla.
            if (!triggerEffects || !Enabled.Value) return true;
            // A piece without looks runs vanilla's refresh.
            if (__instance.m_new == null && __instance.m_worn == null && __instance.m_broken == null) return true;
            var nview = __instance.m_nview;
            if (nview == null || !nview.IsValid()) return true;
            // A changed band runs the full refresh, and its SetHealthVisual postfix records the
            // new band for the next call.
            if (!WearNTearHub.BandIs(__instance, Band(__instance.GetHealthPercentage()))) { s_full++; return true; }
            // The skip path still updates snow, so only the damage look is held.
            __instance.UpdateSnowVisual();
            s_skipped++;
            // Logged the first time a refresh is skipped, once per session.
            if (!s_said) { s_said = true; Plugin.Log.LogInfo("[OblaLin] piece look refresh only on change: on (snow still every second)"); }
            return false;
        }

        // Per world: what the change saved this session (debug).
        private static long s_skipped;
        private static long s_full;
        private static bool s_said;

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        [HarmonyPostfix]
        private static void Unload()
        {
            // Silent when nothing was counted in this world.
            if (s_skipped + s_full > 0)
                Plugin.Log.LogDebug($"[OblaLin] piece look refresh: {s_skipped} unchanged refresh(es) skipped, {s_full} full this world");
            // Counters restart for each world.
            s_skipped = s_full = 0;
        }
    }
}
