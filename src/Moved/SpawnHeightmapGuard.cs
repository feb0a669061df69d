/*
 * Guards SpawnSystem.UpdateSpawning against a missing heightmap. The prefix runs first and, for an
 * owned spawn system while a local player exists, retries the heightmap lookup; it skips the
 * original only when none is found. The finalizer leaves any exception in place and adds, at most
 * once a minute, a warning with position, zone, field state and the Harmony owners patching the
 * method.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Moved
{
    // Skips SpawnSystem.UpdateSpawning while its zone has no heightmap, and logs (rate-limited) what it throws.
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawning))]
    internal static class SpawnHeightmapGuard
    {
        private const float LogIntervalSeconds = 60f;
        private static float s_nextSkipLog;
        private static float s_nextThrowLog;
        private static int s_skipped;
        /// <summary>
        /// Field refs read and write the instance's private m_heightmap and m_nview directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<SpawnSystem, Heightmap> s_hmap =
            AccessTools.FieldRefAccess<SpawnSystem, Heightmap>("m_heightmap");
        private static readonly AccessTools.FieldRef<SpawnSystem, ZNetView> s_nview =
            AccessTools.FieldRefAccess<SpawnSystem, ZNetView>("m_nview");

        /// <summary>
        /// Harmony calls Prepare once with a null original before patching, so the attach line is
        /// logged once.
        /// </summary>
        private static bool Prepare(MethodBase original)
        {
            if (original == null)
            {
                OblaLin.Moved.LoggerOptions.LogDebug("[Spawn] heightmap guard on SpawnSystem.UpdateSpawning attached (client, host and server)");
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(SpawnSystem __instance)
        {
            // Vanilla runs untouched when there is no local player or the heightmap is already
            // set.
            if (Player.m_localPlayer == null || __instance == null || s_hmap(__instance) != null)
            {
                return true;
            }
            ZNetView nview = s_nview(__instance);
            // Only an owner with a valid view is guarded; other instances fall through to vanilla.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return true;
            }
            // Retry the heightmap lookup at the spawn system's position; if found, vanilla runs with it.
            Heightmap hm = Heightmap.FindHeightmap(__instance.transform.position);
            if (hm != null)
            {
                // Written back, so later ticks take the early return above.
                s_hmap(__instance) = hm;
                return true;
            }
            s_skipped++;
            // s_nextSkipLog starts at 0, so the first skip logs at once; later skips are summed
            // into one line per 60 s of Time.time, and the count resets even with debug logging
            // off.
            if (UnityEngine.Time.time >= s_nextSkipLog)
            {
                s_nextSkipLog = UnityEngine.Time.time + LogIntervalSeconds;
                if (OblaLin.Moved.LoggerOptions.DebugEnabled)
                {
                    OblaLin.Moved.LoggerOptions.LogDebug($"[Spawn] {s_skipped} spawn tick(s) skipped: the zone at {__instance.transform.position:F0} has no vanilla heightmap yet (vanilla would throw)");
                }
                s_skipped = 0;
            }
            // Returning false skips the vanilla body for this tick only.
            return false;
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, SpawnSystem __instance)
        {
            // Returning __exception unchanged lets it propagate as before; the finalizer only adds
            // logging.
            if (__exception == null || UnityEngine.Time.time < s_nextThrowLog)
            {
                return __exception;
            }
            s_nextThrowLog = UnityEngine.Time.time + LogIntervalSeconds;
            try
            {
                // Lists every Harmony owner with patches on UpdateSpawning, so the warning shows
                // which patches sit on the method.
                Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawning)));
                string owners = patches == null ? "none" : string.Join(", ", patches.Owners);
                ZNetView nview = __instance != null ? s_nview(__instance) : null;
                Vector3 at = __instance != null ? __instance.transform.position : Vector3.zero;
                OblaLin.Moved.LoggerOptions.LogWarning($"[Spawn] UpdateSpawning threw {__exception.GetType().Name} at {at:F0} (zone {ZoneSystem.GetZone(at)}); "
                    + $"m_nview valid {nview != null && nview.IsValid()}, m_heightmap {(__instance != null && s_hmap(__instance) != null ? "set" : "NULL")}; "
                    + $"patch owners: {owners}; stack: {__exception.StackTrace}");
            }
            catch
            {
            }
            // A failure while building the warning is dropped, and the original exception is still
            // returned.
            return __exception;
        }
    }
}
