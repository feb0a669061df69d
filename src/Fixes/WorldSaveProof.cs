using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
// World save tools. (1) A world save (ZNet.SaveWorld) first writes terrain edits that still wait for
// their batched save, so the last moments stay in the file. (2) Test tool: checks during a world save
// that nothing outside the objects listed by PrepareSave is read by the writer. Each save also logs
// its timings.

/// <summary>World save: writes waiting terrain edits first; test tool to check what it reads.</summary>
[HarmonyPatch]
static class WorldSaveProof
{
    // the save's start timestamp
    static long s_t0;
    /// <summary>
    /// Written and read with Interlocked, since SaveLine can run before SaveWorld returns and then
    /// shows the main share as n/a.
    /// </summary>
    static long s_mainTicks;       // the main thread's share of the save (set when SaveWorld returns), -1 until then
    static DateTime s_utc0;        // SaveWorld start, for the file sizes of this save
    static bool s_timing;          // a save's timing line is still owed (SaveCleanup has not come)
    static int s_zdos = -1;        // the last PrepareSave's ZDO total
    static bool s_sync;            // this save ran sync
    static bool s_bkRan;           // this save weighed an automatic backup
    static bool s_bkMade;
    static long s_bkT0;
    static long s_bkT1;

    internal static ConfigEntry<bool> FlushFirst, Prove;

    private static void SaveLine()
    {
        double s = (double)(Stopwatch.GetTimestamp() - s_t0) / Stopwatch.Frequency;
        double hz = Stopwatch.Frequency;
        long main = Interlocked.Read(ref s_mainTicks);
        // With a backup, "save" is the time up to the backup's start. Example: backup at 1.2 s of
        // a 3.0 s total shows save 1.20 s, with the backup as its own span.
        double save = s_bkRan ? (s_bkT0 - s_t0) / hz : s;
        string back = s_bkRan ? $"; auto-backup {(s_bkT1 - s_bkT0) / hz:0.00} s ({(s_bkMade ? "made" : "not due")})" : "";
        string msg = s_sync
            ? "whole save on the main thread (sync)"
            : main < 0 ? "main thread n/a (the write finished before SaveWorld returned)"
                       : $"main thread {main * 1000.0 / hz:0} ms";
        // the save directory's files written since this save started
        long bytes = 0;
        World world = ZNet.m_world;
        // Only local saves are sized; cloud storage is skipped and bytes stays 0.
        if (world != null && FileSourceHelper.IsNotCloud(world.m_fileSource))
        {
            string dir = world.GetSaveDirectory(world.m_fileSource);
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir))
                {
                    FileInfo fi = new FileInfo(f);
                    // Files stamped up to 1 s before the start still count. Any file written since
                    // then adds to the total, whatever wrote it.
                    if (fi.LastWriteTimeUtc >= s_utc0.AddSeconds(-1.0)) bytes += fi.Length;
                }
        }
        Plugin.Log.LogInfo($"[OblaLin] [Save] world save took {s:0.00} s: save {save:0.00} s{back} (zdos {s_zdos}, bytes {bytes}); {msg}");
    }

    internal static void Bind(ConfigFile c)
    {
        FlushFirst = c.Bind("Performance", "Flush Terrain Edits Before Save", true,
            "A world save first writes terrain edits still waiting for their batched save, so the last moment's edit is in the file.");
        Prove = c.Bind("Performance", "Prove Save Copies Only What It Writes", false,
            new ConfigDescription("Test tool: checks during a world save that nothing outside the written chunks is read, and logs the result.",
                null, new ConfigurationManagerAttributes { IsAdvanced = true }));
    }

    // start of a world save: start timing and write waiting terrain edits first
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void BeforeSave(bool sync)
    {
        s_t0 = Stopwatch.GetTimestamp();
        s_utc0 = DateTime.UtcNow;
        s_timing = true;
        s_zdos = -1;
        s_sync = sync;
        s_bkRan = s_bkMade = false;
        // -1 means SaveWorld has not returned yet.
        Interlocked.Exchange(ref s_mainTicks, -1L);
        if (FlushFirst == null || !FlushFirst.Value) return;
        // The count is read before Reset so the log line reports how many edits were waiting.
        int pending = TerrainSaveBatch.PendingCount;
        if (pending == 0) return;
        TerrainSaveBatch.Reset();
        Plugin.Log.LogDebug($"[OblaLin] world save: {pending} terrain area(s) with a waiting edit saved first");
    }

    // the time until SaveWorld returns is the main thread's share of the save
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
    [HarmonyPostfix]
    private static void AfterSaveCall()
    {
        // Only while the timing line is still owed; once Report has logged, the value is not used.
        if (s_timing) Interlocked.Exchange(ref s_mainTicks, Stopwatch.GetTimestamp() - s_t0);
    }

    // the automatic backup of a world save is timed separately and shown in the save line
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ConsiderAutoBackup))]
    [HarmonyPrefix]
    private static void BeforeBackup(SaveDataType dataType)
    {
        // Only the world's backup during a timed save opens a backup span.
        if (s_timing && dataType == SaveDataType.World) { s_bkT0 = Stopwatch.GetTimestamp(); s_bkRan = true; }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ConsiderAutoBackup))]
    [HarmonyPostfix]
    private static void AfterBackup(SaveDataType dataType, bool __result)
    {
        if (!s_timing || dataType != SaveDataType.World) return;
        // The span is closed only if the prefix opened one for this save.
        if (!s_bkRan) return;
        s_bkT1 = Stopwatch.GetTimestamp();
        s_bkMade = __result;
    }

    // the listed objects become a lookup the reads inside the loop are counted against
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
    [HarmonyPostfix]
    private static void AfterPrepare()
    {
        // Cleared first so a set from an earlier save never counts this save's reads, even with
        // Prove off.
        s_listed = null;
        if (s_timing)
        {
            int zdos = 0;
            List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> g = ZDOMan.instance?.m_saveData?.m_objectsByChunk;
            if (g != null) foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> t in g) zdos += t.Item2.Count;
            s_zdos = zdos;
        }
        if (Prove == null || !Prove.Value) return;
        List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> groups = ZDOMan.instance?.m_saveData?.m_objectsByChunk;
        if (groups == null) return;
        var listed = new HashSet<ZDOID>();
        foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> group in groups)
            foreach (ZDO zdo in group.Item2) listed.Add(zdo.m_uid);
        s_asked = 0;
        s_outside = 0;
        s_firstOutside = null;
        // A non-null set is what turns counting on in Asked, so it is assigned only after the
        // counters are zeroed.
        s_listed = listed;
    }

    private static HashSet<ZDOID> s_listed;
    private static int s_asked;
    private static int s_outside;
    private static string s_firstOutside;

    // every extra-data read while a check is running is counted (thread-safe: the writer may run off the main thread)
    [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.GetSaveData))]
    [HarmonyPrefix]
    private static void Asked(ZDOID zid)
    {
        // Local copy, because Report may null the field between the check and the lookup.
        HashSet<ZDOID> listed = s_listed;
        if (listed == null) return;
        Interlocked.Increment(ref s_asked);
        if (listed.Contains(zid)) return;
        // Only the first outside read records its id; later ones only add to the count.
        if (Interlocked.Increment(ref s_outside) == 1) s_firstOutside = zid.ToString();
    }

    // SaveCleanup is the last step of the save, so the timing line and the check's result are logged here
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SaveCleanup))]
    [HarmonyPrefix]
    private static void Report()
    {
        if (s_timing)
        {
            // Cleared first so a later SaveCleanup without a new SaveWorld logs nothing. A failing
            // line is only logged at debug level, so the save goes on.
            s_timing = false;
            try { SaveLine(); }
            catch (Exception ex) { Plugin.Log.LogDebug($"[OblaLin] [Save] line skipped: {ex.Message}"); }
        }
        HashSet<ZDOID> listed = s_listed;
        if (listed == null) return;
        // Cleared before logging so reads after SaveCleanup are no longer counted.
        s_listed = null;
        Plugin.Log.LogInfo($"[OblaLin] save proof: {listed.Count} object(s) listed, {s_asked} read by the writer, {s_outside} read outside the list"
            + (s_firstOutside != null ? $" (first: {s_firstOutside})" : "")
            + (s_outside == 0 ? "; the filter's premise held for this save" : "; the filter would have lost data on this save, keep it OFF"));
    }
}
}
