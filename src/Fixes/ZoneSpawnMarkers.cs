/*
 * Wraps a set of ZoneSystem, Heightmap and HeightmapBuilder methods in profiler markers, and
 * counts how often the zone spawning and unloading paths run. Each wrap is a prefix that opens a
 * marker's AutoScope and hands it through Harmony's __state to a finalizer that disposes it, so
 * the sample ends even when the method throws. The finalizers return the exception they receive,
 * so they do not swallow it. SpawnZone, SpawnLocation, SpawnProxyLocation, PokeCanSpawnLocation
 * and UpdateTTL also feed static counters. The CreateLocalZones finalizer calls Report, which logs
 * and clears those counters at most once per 30 s of unscaled time.
 */
using System;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Profiler markers on the stack under ZoneSystem.Update, plus the rate counts that say how often
    /// the heavy calls run (spawn loop: zone creations per 30 s with the vanilla async terrain
    /// hold and location-poke refusal counts; TTL loop: zones destroyed).
    /// </summary>
    internal static class ZoneSpawnMarkers
    {
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone))]
        private static class SpawnZoneMark
        {
            /// <summary>
            /// Priority.First on the prefix and Priority.Last on the finalizer make the marker
            /// enclose every other patch on the method, not only the vanilla body.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(ZoneSystem.SpawnMode mode, out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                s_inSpawnZone = true;
                // Ghost and Full each get their own marker. Any other mode falls back to the
                // generic SpawnZone marker.
                __state = (mode == ZoneSystem.SpawnMode.Ghost ? FfMarkers.SpawnZoneGhost
                    : mode == ZoneSystem.SpawnMode.Full ? FfMarkers.SpawnZoneFull
                    : FfMarkers.SpawnZone).Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, bool __result, ProfilerMarker.AutoScope __state)
            {
                // Disposing the AutoScope ends the sample begun in the prefix.
                __state.Dispose();
                s_inSpawnZone = false;
                // Every call counts as a try, and only a call that returned true without an
                // exception counts as spawned. For example, 10 tries with 4 true results leave 6
                // failures for the report to split.
                c_zonesTried++;
                if (__exception == null && __result) c_zonesSpawned++;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateLocalZones))]
        private static class CreateLocalZonesMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.CreateLocalZones.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                // Report is driven from here, once per CreateLocalZones call, and returns at once
                // unless the 30 s window has ended.
                Report();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
        private static class SpawnLocationMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.SpawnLocation.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                // Counted after every call, including calls that threw.
                c_locations++;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "SpawnProxyLocation")]
        private static class SpawnProxyLocationMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.SpawnProxyLocation.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                // Counted the same way as locations, but for proxy locations.
                c_proxies++;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
        private static class PlaceVegetationMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.PlaceVegetation.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
        private static class PlaceLocationsMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.PlaceLocations.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "PlaceZoneCtrl")]
        private static class PlaceZoneCtrlMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.PlaceZoneCtrl.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        /// <summary>
        /// The Heightmap and HeightmapBuilder wraps below only time their methods and touch no
        /// counters.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Generate))]
        private static class HeightmapGenerateMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.HeightmapGenerate.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Initialize))]
        private static class HeightmapInitializeMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.HeightmapInitialize.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(HeightmapBuilder), nameof(HeightmapBuilder.RequestTerrainSync))]
        private static class HeightmapBuildDataMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.HeightmapBuildData.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ApplyModifiers))]
        private static class HeightmapModifiersMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.HeightmapModifiers.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildCollisionMesh))]
        private static class HeightmapCollisionMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.HeightmapCollision.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(HeightmapBuilder), nameof(HeightmapBuilder.IsTerrainReady))]
        private static class IsTerrainReadyMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.IsTerrainReady.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PokeCanSpawnLocation))]
        private static class PokeCanSpawnLocationMark
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(out ProfilerMarker.AutoScope __state)
            {
                FfMarkers.Ensure();
                __state = FfMarkers.PokeCanSpawnLocation.Auto();
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ProfilerMarker.AutoScope __state)
            {
                __state.Dispose();
                return __exception;
            }
        }

        /// <summary>
        /// A second patch class on the same method, kept apart from the marker wrap. As a postfix
        /// at Priority.Last, it sees the final __result after other postfixes.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PokeCanSpawnLocation))]
        private static class LocationRefusalCount
        {
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(bool __result)
            {
                // Counts only refusals that happen inside SpawnZone, so the report can set them
                // against SpawnZone failures. Calls from elsewhere are ignored.
                if (s_inSpawnZone && !__result) c_locRefused++;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "UpdateTTL")]
        private static class ZoneTtlCount
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(ZoneSystem __instance, out int __state)
            {
                // Records the loaded zone count before UpdateTTL runs, so the finalizer can tell
                // how many zones were removed.
                __state = __instance.m_zones.Count;
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, ZoneSystem __instance, int __state)
            {
                int now = __instance.m_zones.Count;
                // Only a drop is counted. For example, 120 zones before and 117 after add 3, while
                // growth or no change adds nothing.
                if (now < __state) c_zonesDestroyed += __state - now;
                return __exception;
            }
        }

        /// <summary>
        /// Counters for the current 30 s window, cleared together by Report.
        /// </summary>
        private static int c_locRefused;
        private static int c_zonesSpawned;
        private static int c_zonesTried;
        private static int c_zonesDestroyed;
        private static int c_locations;
        private static int c_proxies;
        /// <summary>
        /// Stays 0 until the first Report, which then only primes the window.
        /// </summary>
        private static float s_nextLog;

        private static void Report()
        {
            float now = Time.unscaledTime;
            // Called on every CreateLocalZones, so this early return keeps the cost to a time test
            // until the window ends.
            if (now < s_nextLog) return;
            // The first pass, with s_nextLog still 0, discards the counts since start. DebugOn is
            // read only when a report is due.
            if (s_nextLog > 0f && FfLog.DebugOn)
            {
                // Terrain-not-ready is derived, not counted: tries minus spawned minus location
                // refusals. For example, 10 tries, 4 spawned and 3 refused give 3. The loaded-zone
                // figure is read live and shows 0 when there is no ZoneSystem instance.
                Plugin.Log.LogDebug(string.Format(
                    "[OblaLin] [ZoneSpawn] last 30 s: zones spawned {0} (of {1} tries; refused: terrain not ready yet {2} = vanilla async heightmap request, location not ready {3} = PokeCanSpawnLocation said no), zones destroyed {4}, locations spawned {5}, proxy locations spawned {6}; zones loaded now {7}",
                    c_zonesSpawned, c_zonesTried, c_zonesTried - c_zonesSpawned - c_locRefused, c_locRefused,
                    c_zonesDestroyed, c_locations, c_proxies,
                    ZoneSystem.instance != null ? ZoneSystem.instance.m_zones.Count : 0));
            }
            // All six counters clear together, so every figure in the next line covers the same
            // window.
            c_zonesTried = c_zonesSpawned = c_locRefused = c_zonesDestroyed = c_locations = c_proxies = 0;
            s_nextLog = now + 30f;
        }

        /// <summary>
        /// True only between a SpawnZone prefix and its finalizer.
        /// </summary>
        private static bool s_inSpawnZone;
    }
}
