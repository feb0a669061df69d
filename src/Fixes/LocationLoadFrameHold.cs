/*
 * Holds back the spawn of a location for one frame when that location's assets finished loading on
 * the same frame. Postfixes on the load data's prefab and room callbacks record, in s_loadedFrame,
 * the frame on which each load data first reports IsLoaded. A postfix on
 * ZoneSystem.PokeCanSpawnLocation then turns an allowed answer into false while an entry from the
 * current frame has the same prefab asset ID as the asked location. The same postfix drops entries
 * from earlier frames. The two counters feed a debug line written at most every 30 s.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Fixes
{
    // A place whose asset load completes on a frame could also be spawned on that same frame, so one frame does
    // the load AND the build. This remembers the frame each load completed on and holds a spawn of that place
    // back until a later frame.
    [HarmonyPatch]
    internal static class LocationLoadFrameHold
    {
        /// <summary>
        /// Bind must run before a load callback fires, because LoadDone reads Enabled.Value without
        /// checking for null.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Counts for the current 30 s window. Report zeroes them each time a window ends.
        /// </summary>
        private static int c_loads, c_held;
        private static float s_nextLog;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Location Spawn Waits A Frame After Its Asset Loads", true,
                "A place (camp, village, crypt) that finished loading its model this frame is built on the next frame "
                + "instead, so loading and building don't stack into one long stutter.");
        }

        /// <summary>
        /// Limits logging to one line per 30 s of game time. Because s_nextLog starts at 0, the
        /// first call closes a window at once; a call at t = 12.5 then sets the next window to end
        /// at 42.5.
        /// </summary>
        private static void Report()
        {
            float t = UnityEngine.Time.time;
            if (t < s_nextLog)
                return;
            s_nextLog = t + 30f;
            if (c_loads + c_held > 0 && FfLog.DebugOn)
                Plugin.Log.LogDebug("[OblaLin] [LocationLoad] last 30 s: " + c_loads
                    + " location asset load(s) completed, " + c_held
                    + " spawn ask(s) held one frame so load and build land in different frames");
            // The counters reset at the end of every window, even when debug logging is off and
            // nothing was written.
            c_loads = c_held = 0;
        }

        /// <summary>
        /// Maps a load data object to the frame on which it was first seen loaded. HoldOneFrame
        /// compares these frames against Time.frameCount.
        /// </summary>
        private static readonly Dictionary<ZoneSystem.LocationPrefabLoadData, int> s_loadedFrame =
            new Dictionary<ZoneSystem.LocationPrefabLoadData, int>();

        // Entries from earlier frames are swept out so the table cannot grow across a long session.
        private static readonly List<ZoneSystem.LocationPrefabLoadData> s_old =
            new List<ZoneSystem.LocationPrefabLoadData>();

        [HarmonyPatch]
        private static class LoadDone
        {
            /// <summary>
            /// Yields only the callbacks that AccessTools can find, so a missing method name drops
            /// that target instead of passing null.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                var a = AccessTools.Method(typeof(ZoneSystem.LocationPrefabLoadData), "OnPrefabLoaded");
                var b = AccessTools.Method(typeof(ZoneSystem.LocationPrefabLoadData), "OnRoomLoaded");
                if (a != null)
                    yield return a;
                if (b != null)
                    yield return b;
            }

            [HarmonyPostfix]
            private static void Postfix(ZoneSystem.LocationPrefabLoadData __instance)
            {
                // Nothing is recorded while the load is still incomplete after the callback.
                // ContainsKey keeps the earliest frame, so a second completing callback on a later
                // frame cannot push the hold forward.
                if (!Enabled.Value || !__instance.IsLoaded || s_loadedFrame.ContainsKey(__instance))
                    return;
                s_loadedFrame[__instance] = UnityEngine.Time.frameCount;
                c_loads++;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "PokeCanSpawnLocation")]
        private static class HoldOneFrame
        {
            [HarmonyPostfix]
            private static void Postfix(ZoneSystem.ZoneLocation location, ref bool __result)
            {
                // Only an allowed spawn can be held. An empty table means no load finished on this
                // frame, so the loop is skipped.
                if (!__result || s_loadedFrame.Count == 0 || !Enabled.Value || location == null)
                    return;
                int now = UnityEngine.Time.frameCount;
                s_old.Clear();
                // Worked case: a load recorded on frame 500 and a check on frame 500 gives false
                // and increments c_held. On frame 501 the same entry is older than now, so it is
                // moved to s_old and the spawn is allowed.
                foreach (var kv in s_loadedFrame)
                {
                    if (kv.Value < now)
                    {
                        s_old.Add(kv.Key);
                        continue;
                    }
                    // Every current-frame entry that matches adds to c_held, so a single call can
                    // count more than once.
                    if (kv.Key.PrefabAssetID == location.m_prefab.m_assetID)
                    {
                        __result = false;
                        c_held++;
                    }
                }
                // Removal waits until the loop is done, because changing a Dictionary while
                // enumerating it throws.
                for (int i = 0; i < s_old.Count; i++)
                    s_loadedFrame.Remove(s_old[i]);
                s_old.Clear();

                // Report is called only from here, after a spawn check passes the early exit, so
                // windows advance only while such checks happen.
                Report();
            }
        }
    }
}
