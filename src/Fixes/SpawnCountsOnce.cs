/*
 * Cuts creature spawning work in two ways: one object scan is shared per spawn system, sector and
 * frame, and creatures are counted per prefab in one pass per spawn list. The UpdateSpawnList
 * patch opens a window for one list. Within it, the first matching FindSectorObjects call is
 * served from a cache when an earlier scan matches; otherwise the real scan runs and refills the
 * cache. That list's reference then lets GetNrOfZDOInstances answer from count tables built on the
 * first count of each kind. A spawn drops the cache, and verify mode compares samples with the
 * game's own results.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OblaLin.Fixes
{
    [FeatureGroup("Spawn Counts From One Scan")]
    internal static class SpawnCountsOnce
    {
        internal static ConfigEntry<bool> On;     // "Performance" / "Spawn Counts From One Scan"
        internal static ConfigEntry<bool> Verify; // testing aid

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Performance", "Spawn Counts From One Scan", true,
                "Creature spawning: each zone looks up the objects around it once per spawn tick instead of once per spawn list, " +
                "and counts each creature type in one pass instead of once per spawner. Same spawns.");
            Verify = c.Bind("Performance", "Verify Spawn Counts", false,
                "Testing aid: compares the first 200 counts and lists with the game's own and turns Spawn Counts off for the session on the first difference (Warning).");
            // Resets the self-check, lifting any earlier switch-off, and drops the cached scan.
            On.SettingChanged += (s, e) => { s_check.Reset(); s_cacheOwner = null; };
        }

        private static bool s_disabled { get { return s_check.Off; } }

        /// <summary>
        /// When this runs, s_awaitScan is already false, so ScanPatch passes the call to the game
        /// untouched and records nothing.
        /// </summary>
        private static void FindSectorObjectsVanilla(this ZDOMan man, Vector2s sector, SimulationDistance simulationDistance, List<ZDO> into)
        {
            man.FindSectorObjects(sector, simulationDistance, into, null);
        }

        private static bool CheckThis()
        {
            return s_check.Sample(Verify.Value);
        }

        private static void Mismatch(string what)
        {
            s_check.Mismatch(what);
            // Dropping the cache owner stops any later list from reusing a scan that may have
            // differed.
            s_cacheOwner = null;
        }

        private static void Report()
        {
            float now = Time.unscaledTime;
            // The first call only schedules the next report, because s_nextLog starts at 0.
            if (now < s_nextLog) return;
            if (s_nextLog > 0f && c_lists > 0 && FfLog.DebugOn)
                Plugin.Log.LogDebug($"[OblaLin] [SpawnCounts] last 30 s: {c_lists} spawn list(s), object scans {c_scans} done / {c_scansSaved} saved, " +
                    $"count passes {c_countWalks} done / {c_countsSaved} spawner walk(s) saved, {c_spawnDrops} cache drop(s) after a spawn, {(c_lists > 0 ? c_ms / c_lists : 0):0.000} ms per list{(s_disabled ? ", OFF after a verify mismatch" : "")}");
            s_nextLog = now + 30f;
            c_lists = c_scansSaved = c_scans = c_countsSaved = c_countWalks = c_spawnDrops = 0;
            c_ms = 0;
        }

        // ---------- counters ----------
        private static int c_lists;
        private static int c_scansSaved;
        private static int c_scans;
        private static int c_countsSaved;
        private static int c_countWalks;
        private static int c_spawnDrops;
        private static double c_ms;
        private static float s_nextLog;
        private static bool s_said;

        // ---------- state ----------
        private static SpawnSystem s_in;
        /// <summary>
        /// True from the start of a list until its first matching scan, so only one scan per list
        /// is taken over.
        /// </summary>
        private static bool s_awaitScan;
        /// <summary>
        /// The list filled by this spawn list's scan; CountPatch handles only calls made with this
        /// exact list.
        /// </summary>
        private static List<ZDO> s_listRef;
        private static bool s_allBuilt;
        private static bool s_eventBuilt;
        /// <summary>
        /// The cache is reused only when the owner, s_cacheZone and s_cacheFrame all match the
        /// current spawn system, sector and frame.
        /// </summary>
        private static SpawnSystem s_cacheOwner;
        private static Vector2s s_cacheZone;
        private static readonly SelfCheck s_check = new SelfCheck("Spawn Counts", "SpawnCounts", 200, 0, true);
        /// <summary>
        /// Prefab hash to object count, over all objects; s_event counts only event creatures.
        /// </summary>
        private static readonly Dictionary<int, int> s_all = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_event = new Dictionary<int, int>();
        private static int s_cacheFrame = -1;
        private static readonly List<ZDO> s_cache = new List<ZDO>();
        private static readonly Stopwatch s_sw = new Stopwatch();

        // ---------- UpdateSpawnList: frame + time ----------
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
        private static class ListPatch
        {
            [HarmonyPrefix]
            private static void Prefix(SpawnSystem __instance)
            {
                // When off or switched off, s_in stays null, so the other patches let the game
                // run.
                if (!On.Value || s_disabled) return;
                s_in = __instance;
                s_awaitScan = true;
                s_listRef = null;
                // The count tables are rebuilt for every list, even when its scan came from the
                // cache.
                s_allBuilt = s_eventBuilt = false;
                c_lists++;

                s_sw.Restart();
            }
            [HarmonyFinalizer]
            private static void Finalizer()
            {
                if (s_in == null) return;
                s_sw.Stop();
                c_ms += s_sw.Elapsed.TotalMilliseconds;
                s_in = null;
                // Closing the window stops scans made after this list from being taken over.
                s_awaitScan = false;
                s_listRef = null;

                Report();
            }
        }

        // ---------- FindSectorObjects: the object scan ----------
        [HarmonyPatch(typeof(ZDOMan), "FindSectorObjects")]
        private static class ScanPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects, out bool __state)
            {
                __state = false;
                // Only a scan made while waiting is taken over, and only if it uses the original
                // simulation distance, has no distant list and has a list to fill; any other call
                // goes to the game unchanged.
                if (!s_awaitScan || s_in == null || distantSectorObjects != null || !simulationDistance.Equals(SimulationDistance.OriginalDistance) || sectorObjects == null)
                    return true;						// not the spawn list call
                // Cleared before anything else, so any second scan in the same list, including the
                // verify scan, goes to the game.
                s_awaitScan = false;
                s_listRef = sectorObjects;

                // Example: two spawn lists of one spawn system in the same frame and sector. The
                // first scans and fills the cache; the second copies it.
                if (ReferenceEquals(s_cacheOwner, s_in) && s_cacheFrame == Time.frameCount && s_cacheZone.Equals(sector))
                {
                    sectorObjects.AddRange(s_cache);
                    c_scansSaved++;
                    if (CheckThis())
                    {
                        var check = new List<ZDO>();
                        FindSectorObjectsVanilla(ZDOMan.instance, sector, simulationDistance, check);   // keep it out of own counters
                        // Only the list sizes are compared. On a difference, the game's list
                        // replaces the copied one.
                        if (check.Count != s_cache.Count) { Mismatch($"list size {s_cache.Count} vs vanilla {check.Count}"); sectorObjects.Clear(); sectorObjects.AddRange(check); }
                    }
                    return false;
                }

                // Tells the postfix that this call ran the real scan and that its result should be
                // cached.
                __state = true;
                c_scans++;
                return true;
            }
            [HarmonyPostfix]
            private static void Postfix(Vector2s sector, List<ZDO> sectorObjects, bool __state)
            {
                if (!__state || s_in == null) return;
                s_cache.Clear();
                s_cache.AddRange(sectorObjects);
                s_cacheOwner = s_in; s_cacheFrame = Time.frameCount; s_cacheZone = sector;
                if (!s_said) { s_said = true; Plugin.Log.LogInfo("[OblaLin] Spawn Counts From One Scan is on (one object scan per spawn tick, one count pass per list)"); }
            }
        }

        // ---------- GetNrOfZDOInstances: one counting pass per list ----------
        [HarmonyPatch(typeof(SpawnSystem), "GetNrOfZDOInstances")]
        private static class CountPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(GameObject prefab, List<ZDO> ZDOs, bool eventCreaturesOnly, ref int __result)
            {
                // Calls with any other list, or with a null prefab, go to the game.
                if (s_in == null || prefab == null || !ReferenceEquals(ZDOs, s_listRef))
                    return true;                        // some other list
                // Compared with each object's GetPrefab value, as the verify count below also
                // does.
                int hash = prefab.name.GetStableHashCode();
                var table = eventCreaturesOnly ? s_event : s_all;
                bool built = eventCreaturesOnly ? s_eventBuilt : s_allBuilt;
                if (!built)
                {
                    // One pass counts every prefab at once; the event table skips objects not
                    // flagged as event creatures. Example: asking for wolves, then boars, then
                    // wolves again walks the list once and saves two walks.
                    table.Clear();
                    c_countWalks++;
                    int eventHash = ZDOVars.s_eventCreature;
                    foreach (var z in ZDOs)
                    {
                        if (eventCreaturesOnly && !z.GetBool(eventHash)) continue;
                        int p = z.GetPrefab();
                        table.TryGetValue(p, out int c);
                        table[p] = c + 1;
                    }
                    if (eventCreaturesOnly) s_eventBuilt = true; else s_allBuilt = true;
                }
                else c_countsSaved++;
                // A prefab absent from the list has no entry, so the result is 0.
                table.TryGetValue(hash, out __result);

                if (CheckThis())
                {
                    int slow = 0, eventHash = ZDOVars.s_eventCreature;
                    foreach (var z in ZDOs)
                        if (z.GetPrefab() == hash && (!eventCreaturesOnly || z.GetBool(eventHash))) slow++;
                    if (slow != __result) { Mismatch($"count of {prefab.name} {__result} vs vanilla {slow}"); __result = slow; }
                }
                return false;
            }
        }

        // ---------- a spawn makes the cached list stale ----------
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static class SpawnPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // the cached list and the counts are from before this spawn
                if (s_cacheOwner != null) { s_cacheOwner = null; c_spawnDrops++; }
            }
        }
    }
}
