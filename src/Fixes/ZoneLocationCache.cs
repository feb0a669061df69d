using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Location.GetZoneLocation(zone) scans every Location in the level to find the one
    // in that zone. This files each location under the zone it is in as it wakes, and a
    // lookup becomes a dictionary read. When nothing is filed for the zone the answer is
    // null, as for a miss.
    //
    // On a location that has been MOVED we check in place and drop back to the vanilla
    // scan, so such a location is never answered from the wrong zone.
    [HarmonyPatch]
    internal static class ZoneLocationCache
    {
        // Zone -> locations filed in it, and location -> the zone it was filed under.
        private static readonly Dictionary<Vector2s, List<Location>> s_byZone = new Dictionary<Vector2s, List<Location>>();
        /// <summary>
        /// Keeps the zone a location was filed under, so OnDestroy can find its list even after the
        /// location has moved.
        /// </summary>
        private static readonly Dictionary<Location, Vector2s> s_zoneOf = new Dictionary<Location, Vector2s>();
        private static bool s_saidMoved;
        private static bool s_checked;
        private static bool s_standDown; // another mod also prefixes the lookup: leave it to them

        [HarmonyPatch(typeof(Location), nameof(Location.Awake))]
        [HarmonyPrefix]
        private static void BeforeAwake(Location __instance)
        {
            // Guards against a repeat Awake, so each location is in its zone list at most once.
            if (s_zoneOf.ContainsKey(__instance)) return; // awoken once already (an odd repeat)
            // The zone is taken at wake time; a later move is caught in Lookup, not here.
            Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
            if (!s_byZone.TryGetValue(zone, out List<Location> list)) s_byZone[zone] = list = new List<Location>(1);
            list.Add(__instance);
            s_zoneOf[__instance] = zone;
        }

        [HarmonyPatch(typeof(Location), nameof(Location.OnDestroy))]
        [HarmonyPrefix]
        private static void BeforeDestroy(Location __instance)
        {
            if (!s_zoneOf.TryGetValue(__instance, out Vector2s zone)) return;
            s_zoneOf.Remove(__instance);
            if (s_byZone.TryGetValue(zone, out List<Location> list))
            {
                list.Remove(__instance);
                // Empty lists are dropped, so a zone whose locations are all gone reads as a plain
                // miss.
                if (list.Count == 0) s_byZone.Remove(zone);
            }
        }

        [HarmonyPatch(typeof(Location), nameof(Location.GetZoneLocation), new[] { typeof(Vector2s) })]
        [HarmonyPrefix]
        private static bool ByZone(Vector2s zone, ref Location __result) => Lookup(zone, ref __result);

        [HarmonyPatch(typeof(Location), nameof(Location.GetZoneLocation), new[] { typeof(Vector3) })]
        [HarmonyPrefix]
        private static bool ByPoint(Vector3 point, ref Location __result)
        {
            SelfCost.NoteCaller("GetZoneLocation(point)", 3);
            return Lookup(ZoneSystem.GetZone(point), ref __result);
        }

        // On the first lookup: if another mod also prefixes GetZoneLocation, stand down.
        private static void CheckOthers()
        {
            // Set before scanning, so the check runs once only; prefixes another mod adds after
            // the first lookup are not seen.
            s_checked = true;
            var owners = new List<string>();
            foreach (System.Reflection.MethodInfo m in new[] {
                AccessTools.Method(typeof(Location), nameof(Location.GetZoneLocation), new[] { typeof(Vector2s) }),
                AccessTools.Method(typeof(Location), nameof(Location.GetZoneLocation), new[] { typeof(Vector3) }) })
            {
                HarmonyLib.Patches info = m != null ? Harmony.GetPatchInfo(m) : null;
                if (info == null) continue;
                foreach (Patch p in info.Prefixes)
                    if (p.owner != Plugin.PluginGuid && !owners.Contains(p.owner)) owners.Add(p.owner);
            }
            s_standDown = owners.Count > 0;
            if (s_standDown)
                Plugin.Log.LogInfo("[OblaLin] location lookup by zone: standing down, " + string.Join(", ", owners) + " already prefixes Location.GetZoneLocation (vanilla path + theirs)");
            else
                Plugin.Log.LogInfo($"[OblaLin] location lookup by zone: on ({s_zoneOf.Count} location(s) filed so far)");
        }

        private static bool Lookup(Vector2s zone, ref Location __result)
        {
            // Config off: vanilla's scan runs.
            if (!VpoPorts0166.ZoneLocations.Value) return true;
            if (!s_checked) CheckOthers();
            if (s_standDown) return true;

            // Null before any return false, so a zone with nothing filed answers null.
            __result = null;
            if (!s_byZone.TryGetValue(zone, out List<Location> list)) return false;
            for (int i = 0; i < list.Count; i++)
            {
                Location l = list[i];
                // A destroyed Location tests false here and is passed over.
                if (!l) continue;
                // Only the first live entry is checked and answered; a second location filed in
                // the same zone is never returned.
                if (ZoneSystem.GetZone(l.transform.position) != zone)
                {
                    // Moved while filed: the book is wrong about it -- vanilla's scan answers.
                    if (!s_saidMoved)
                    {
                        s_saidMoved = true;
                        Plugin.Log.LogDebug($"[OblaLin] location lookup by zone: '{l.name}' moved out of the zone it was filed under; that call used vanilla's full scan");
                    }
                    // True runs vanilla's scan, which sets the result in place of the null above.
                    return true;
                }
                __result = l;
                return false;
            }
            // Every filed entry has been destroyed.
            return false; // all gone (being destroyed): null
        }
    }
}
