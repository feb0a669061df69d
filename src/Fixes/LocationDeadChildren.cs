using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // A spawned location's dead child objects (destroyed, or still switched off once the
    // spawn is done) are left out: removed from the new location instead of being kept in
    // the world with it. Active children are untouched.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
    internal static class LocationDeadChildren
    {
        internal static ConfigEntry<bool> Enabled;
        private static readonly List<GameObject> s_dead = new List<GameObject>();
        private static int s_locations, s_removed;
        private static float s_nextLog;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Leave Out Dead Location Children", true,
                "Parts of a freshly spawned location (village, camp, crypt) that are switched off are left out instead of being kept in the world with it.");
        }

        [HarmonyPostfix]
        private static void Postfix(GameObject __result)
        {
            if (Enabled == null || !Enabled.Value || __result == null) return;
            FfMarkers.Ensure();
            using (FfMarkers.LocationEnqueue.Auto())
            {
                s_dead.Clear();
                Collect(__result.transform);
                // Collected first, so the walk never sees a child it already removed.
                for (int i = 0; i < s_dead.Count; i++)
                    Object.Destroy(s_dead[i]);
                s_locations++;
                s_removed += s_dead.Count;
                s_dead.Clear();
                Report();
            }
        }

        private static void Collect(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                // A destroyed child reads as null and is skipped; a switched-off one is taken
                // whole, with whatever is under it.
                if (c == null) continue;
                if (!c.gameObject.activeSelf) s_dead.Add(c.gameObject);
                else Collect(c);
            }
        }

        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            if (s_nextLog > 0f && FfLog.DebugOn && s_removed > 0)
                Plugin.Log.LogDebug($"[OblaLin] location dead children (last 30 s): {s_removed} switched-off part(s) left out of {s_locations} location(s)");
            s_nextLog = now + 30f;
            s_locations = s_removed = 0;
        }
    }
}
