using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// The game may report a zone ready for its '_TerrainCompiler' object before the zone's
    /// root is loaded, so the compiler's terrain edits would land on a missing root. Hold the
    /// ready test false for such a zone and say so, throttled, with the simulation distances.
    /// A zone whose root already exists is never delayed.
    /// </summary>
    [HarmonyPatch]
    internal static class TerrainCompilerZoneGate
    {
        // Hash of the terrain-compiler prefab name.
        private static readonly int s_compilerHash = StringExtensionMethods.GetStableHashCode("_TerrainCompiler");
        /// <summary>
        /// ZoneSystem whose m_zones is held in s_zones; re-read when the instance changes.
        /// </summary>
        private static ZoneSystem s_zs;
        private static IDictionary s_zones;
        /// <summary>
        /// Set once, never cleared. From then on RootExists answers true and no zone is held.
        /// </summary>
        private static bool s_broken;
        private static bool s_warned;
        /// <summary>
        /// Held checks since the last report line. Throttled checks keep adding here.
        /// </summary>
        private static int s_held;
        private static float s_nextCensus;
        private static Vector2s s_lastZone;
        private static AccessTools.FieldRef<ZoneSystem, SimulationDistance> s_zsSim;
        private const int CompilersPerCall = 8;

        [HarmonyPostfix, HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.IsZoneReadyForType))]
        private static void AfterReady(ZoneSystem __instance, Vector2s zoneID,
            ZDO.ObjectType objectType, ref bool __result)
        {
            // Only narrows: a true result for Terrain may become false, and false is never turned
            // true.
            if (!__result || objectType != ZDO.ObjectType.Terrain || ZNet.instance == null) return;
            if (RootExists(__instance, zoneID)) return;
            __result = false;
            s_held++;
            s_lastZone = zoneID;
            Report(__instance, zoneID);
        }

        /// <summary>
        /// Runs as a prefix on the sorted creation batch while the active area is still
        /// loading: creates nearby terrain compilers whose zone root and ground already exist,
        /// nearest first, at most CompilersPerCall per call. Gated on
        /// StationsAndArrival0199.TerrainEditsEarly: the game deliberately waits for the active
        /// area to load before creating these, so this stays opt-in.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
        private static void EarlyCompilers(ZNetScene __instance, List<ZDO> currentNearObjects)
        {
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                // Only while the active area is still loading; after that the vanilla order
                // applies.
                if (zs == null || ZNet.instance == null || zs.IsActiveAreaLoaded() || currentNearObjects == null) return;
                if (StationsAndArrival0199.TerrainEditsEarly == null || !StationsAndArrival0199.TerrainEditsEarly.Value) return;
                // Bound on first use. If the method is missing, the exception reaches the catch
                // and this call does nothing.
                if (s_create == null)
                    s_create = AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(
                        AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) }), null, true);
                Vector3 pos = ZNet.instance.GetReferencePosition();
                s_early.Clear();
                foreach (ZDO z in currentNearObjects)
                {
                    if (z == null || z.Created || z.GetPrefab() != s_compilerHash) continue;
                    // Squared distance is enough for ordering: 30 m away gives 900.
                    z.m_tempSortValue = Utils.DistanceSqr(pos, z.GetPosition());
                    s_early.Add(z);
                }
                if (s_early.Count == 0) return;
                s_early.Sort(delegate (ZDO a, ZDO b) { return a.m_tempSortValue.CompareTo(b.m_tempSortValue); });
                int made = 0;
                foreach (ZDO z in s_early)
                {
                    // Only successful creations count toward the cap; skipped compilers do not.
                    if (made >= CompilersPerCall) break;        // per-call budget
                    Vector2s zone = ZoneSystem.GetZone(z.GetPosition());
                    if (!RootExists(zs, zone)) continue;
                    // This call also runs AfterReady. The root was already confirmed above, so it
                    // does not hold here.
                    if (!zs.IsZoneReadyForType(z.GetSector(), z.Type)) continue;
                    if (Heightmap.FindHeightmap(z.GetPosition()) == null) continue;
                    if (s_create(__instance, z) != null) made++;
                }
                // Cleared so the list keeps no ZDO references between calls.
                s_early.Clear();
                s_earlyMade += made;
                if (made > 0 && !s_earlySaid)
                {
                    s_earlySaid = true;
                    Plugin.Log.LogInfo(string.Format(
                        "[OblaLin] [ZoneGate] terrain edits before the area loads: {0} zone compiler(s) created as soon as their ground existed (the game waits for every zone around you first)",
                        made));
                }
                // s_earlyMade restarts every 30 s whether or not the debug line is written.
                if (Time.unscaledTime >= s_earlyNext)
                {
                    s_earlyNext = Time.unscaledTime + 30f;
                    if (s_earlyMade > 0 && FfLog.DebugOn)
                        Plugin.Log.LogDebug(string.Format("[OblaLin] [ZoneGate] last 30 s: {0} terrain compiler(s) created before the area finished loading", s_earlyMade));
                    s_earlyMade = 0;
                }
            }
            catch (Exception e)
            {
                // Cleared on failure too, so the next call starts from an empty list.
                s_early.Clear();
                Plugin.Log.LogDebug("[OblaLin] [ZoneGate] early terrain edits skipped: " + e.Message);
            }
        }

        private static readonly List<ZDO> s_early = new List<ZDO>();
        private static int s_earlyMade;
        private static float s_earlyNext;
        private static bool s_earlySaid;
        // The game's private ZNetScene.CreateObject(ZDO), bound once.
        private static Func<ZNetScene, ZDO, GameObject> s_create;

        private static bool RootExists(ZoneSystem zs, Vector2s zone)
        {
            if (s_broken) return true;          // cannot see: behave exactly as before
            // A new ZoneSystem (a new world) has its own m_zones, so the field is read again.
            if (!ReferenceEquals(zs, s_zs))
            {
                s_zs = zs;
                // null also when the field changed shape on a game update: degrade, do not throw
                s_zones = (AccessTools.Field(typeof(ZoneSystem), "m_zones")?.GetValue(zs) as IDictionary);
                if (s_zones == null)
                {
                    s_broken = true;
                    Plugin.Log.LogWarning("[OblaLin] [ZoneGate] ZoneSystem.m_zones not readable on this game build: terrain compilers are created as vanilla does.");
                    return true;
                }
            }
            // Keys are Vector2s zone coordinates.
            return s_zones.Contains(zone);      // .NET 4.8: IDictionary has no ContainsKey
        }

        private static void Report(ZoneSystem zs, Vector2s zone)
        {
            float now = Time.unscaledTime;
            // The first report always goes out. After that, at most one line per 60 s.
            if (s_warned && now < s_nextCensus) return;
            s_nextCensus = now + 60f;
            Vector2s refZone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            // Ring is the larger axis gap in zones: zone (5,3) against reference (2,1) is ring 3.
            int ring = Mathf.Max(Mathf.Abs(zone.x - refZone.x), Mathf.Abs(zone.y - refZone.y));
            // Distance between zone positions in metres.
            float dist = (ZoneSystem.GetZonePos(zone) - ZoneSystem.GetZonePos(refZone)).magnitude;
            SimulationDistance synced = ZNet.instance.GetSyncedSimulationDistance();
            string simShown = "unreadable";
            // Any reflection failure leaves simShown as "unreadable" rather than throwing from a
            // ready check.
            try
            {
                if (s_zsSim == null) s_zsSim = AccessTools.FieldRefAccess<ZoneSystem, SimulationDistance>("m_simulationDistance");
                SimulationDistance zsSim = s_zsSim(zs);
                simShown = string.Format("near {0}, far {1}, classic {2}", zsSim.NearSimulationDistance,
                    zsSim.FarSimulationDistance, zsSim.IsClassic);
            }
            catch { }
            string msg = string.Format(
                "[OblaLin] [ZoneGate] terrain compiler(s) held for zone(s) with no loaded root: {0} check(s) since the last line, last zone {1},{2} "
                + "(ring {3} from reference zone {4},{5}, {6:0} m); near-list distance (ZNet synced) near {7}, far {8}, classic {9}; "
                + "zone-loading distance (ZoneSystem) " + simShown + ". Created as soon as that zone loads; vanilla would create it now with no ground and its edits would never draw.",
                s_held, zone.x, zone.y, ring, refZone.x, refZone.y, dist,
                synced.NearSimulationDistance, synced.FarSimulationDistance, synced.IsClassic);
            if (!s_warned)
            {
                s_warned = true;
                Plugin.Log.LogInfo(msg);                 // first line of its kind per session: always written
            }
            else if (OblaLin.Moved.LoggerOptions.DebugEnabled) OblaLin.Moved.LoggerOptions.LogDebug(msg);
            // Restarts the count so the next line reports checks since this one.
            s_held = 0;
        }
    }
}
