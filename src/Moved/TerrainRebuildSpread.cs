using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Moved;

// TerrainRebuildSpread.
//
// Terrain that is already loaded and needs rebuilding is finished over a few frames,
// nearest first, and never inside the area the player is standing in or heading to.
// Optionally, an edited tile that loads away from the player takes its first build
// merged with its edits, once its terrain compiler joins it.
[HarmonyPatch]
internal static class TerrainRebuildSpread
{
    internal static ConfigEntry<bool> ConfigEnabled;
    internal static ConfigEntry<bool> ConfigNoAlloc;
    internal static ConfigEntry<bool> ConfigCallerCensus;
    private static Vector3 s_sortFrom;

    // At most this many rebuilds run per frame; one queued this many frames ago is
    // built past the cap.
    private const int MaxPerFrame = 3;
    const int MaxWaitFrames = 5;

    /// <summary>
    /// Cached once so that sorting through it makes no new delegate.
    /// </summary>
    private static readonly Comparison<Pending> s_nearestFirst = NearestFirst;
    private static readonly List<Pending> s_queue = new List<Pending>();
    /// <summary>
    /// Holds the zones of queued items so ReadyPostfix can check a zone without scanning the queue.
    /// </summary>
    private static readonly HashSet<Vector2s> s_queuedZones = new HashSet<Vector2s>();
    private static readonly AccessTools.FieldRef<Heightmap, Mesh> f_renderMesh = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");
    private sealed class Pending
    {
        internal Heightmap Map;
        internal Vector2s Zone;
        internal int Since;
        internal bool Full;
        internal bool Merge;
    }

    // Let the game's own first build of an edited tile absorb its terrain edits: with the
    // flag on and a compiler waiting for this tile, the first construction goes through,
    // is counted as merged, and its corner depths are refreshed after it.
    internal static ConfigEntry<bool> ConfigMergeFirstBuild;
    private static int s_merged;
    private static int s_mergeJoined;
    private static int s_mergeFallback;
    private static int s_mergeNear;
    private const int BurstCalls = 3;
    private static int s_maxPerFrame;
    private static int s_bursts;
    private static readonly Dictionary<string, int> s_callers = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> s_burstCallers = new Dictionary<string, int>();
    private static readonly List<string> s_frameCallers = new List<string>();
    private static int s_frame = -1;
    private static int s_compilerHash;
    // The one Regenerate whose UpdateCornerDepths should be deferred (merged construction).
    private static Heightmap s_cornersFor;
    private static Action<Heightmap> s_updateCorners;
    private static bool s_mergeBroken;
    // True while EnablePre..EnableFin bracket the game's own Heightmap.OnEnable. Set only by
    // those two patches; ordinary rebuild callers leave it false.
    private static bool s_inEnable;
    private static bool s_draining;
    private static int s_deferred;
    private static int s_forced;
    private static int s_maxQueue;

    // 0.1.146: per-frame cap bypass counters. Logged & cleared every 30 seconds.
    private static int s_forcedHeld;
    private static int s_forcedNear;
    private static long s_worstTileTicks;
    private static Vector2s s_worstTileZone;
    private static bool s_worstTileFull;
    private static bool s_worstTileForced;
    private static bool s_forcingAll;

    // 0.1.146: rebuilds that did NOT go through the queue - diagnostic only, no behaviour change.
    private static int s_nowNew;        // m_heights empty: no data to stream, no neighbour fade to break
    private static int s_nowNear;       // inside the 1-zone box around the player
    private static int s_nowTarget;     // the map overlaps the teleport target's zones
    private static int s_nowForce;      // Heightmap.ForceGenerateAll
    private static int s_nowNoMesh;    // 0.1.174: has data, no render mesh - built at once
    private static int s_meshlessUpgraded;
    private static float s_nextLog;

    internal static void InitConfig(ConfigFile config)
    {
        ConfigEnabled = config.Bind("02 - Client Performance", "Spread Terrain Rebuilds", true,
            Cfg.Adv("When terrain already loaded needs rebuilding away from you, do it over a few frames (nearest first, "
                + "never around you or your teleport target) instead of all in one frame. Less hitching at zone borders.", null));
        ConfigNoAlloc = config.Bind("02 - Client Performance", "Terrain Queues Without Allocation", true,
            Cfg.Adv("The terrain rebuild queue sorts itself without making garbage. Same order.", null));
        ConfigCallerCensus = config.Bind("12 - Advanced", "Terrain Rebuild Caller Census", false,
            Cfg.Adv("Testing aid: names what asks for each terrain rebuild in the log, using a stack walk per rebuild. Leave off in play.", null));

        // 0.1.161: merged first build of edited terrain. Default off.
        ConfigMergeFirstBuild = config.Bind("02 - Client Performance", "Merge Edited Terrain First Build", false,
            Cfg.Adv("When ground that was edited loads away from you, build it once with its edits instead of twice (first plain, then edited). "
                + "Same ground, less hitching. Needs Spread Terrain Rebuilds.", null));
    }

    /// <summary>
    /// False on a dedicated server, so a server never defers rebuilds.
    /// </summary>
    private static bool On => ConfigEnabled != null && ConfigEnabled.Value && !ServerClientUtils.ZNetIsDedicated();
    /// <summary>Harmony: set while the game's own OnEnable is running (brackets EnablePre/EnableFin).</summary>
    [HarmonyPatch(typeof(Heightmap), "OnEnable"), HarmonyPrefix]
    private static void EnablePre() { s_inEnable = true; }
    /// <summary>
    /// A finalizer runs even if OnEnable throws, so s_inEnable cannot stay set.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), "OnEnable"), HarmonyFinalizer]
    private static void EnableFin() { s_inEnable = false; }

    /// <summary>0.1.146: who asks for the rebuilds, by nearest non-patch method. Off by default.</summary>
    private static void Census()
    {
        if (ConfigCallerCensus == null || !ConfigCallerCensus.Value || !LoggerOptions.DebugEnabled || ServerClientUtils.ZNetIsDedicated())
            return;
        int fc = Time.frameCount;
        // The first call in a new frame closes the previous frame's tally.
        if (fc != s_frame)
        {
            CloseFrame();
            s_frame = fc;
        }
        string key = "?";
        // Skipping 2 frames leaves out Census and the prefix that called it.
        var frames = new StackTrace(2, false).GetFrames();
        if (frames != null)
        {
            foreach (var f in frames)
            {
                var m = f.GetMethod();
                if (m == null || m.DeclaringType == null)
                    continue;
                string type = m.DeclaringType.FullName ?? m.DeclaringType.Name;
                // Harmony frames, this class, the TerrainHooks wrapper and any Regenerate frame,
                // including its patched wrapper, are passed over to find the real caller.
                if (type.StartsWith("HarmonyLib") || type.Contains("TerrainRebuildSpread") || type.Contains("TerrainHooks") || m.Name.Contains("Regenerate"))
                    continue;
                // Strips the DMD< > wrapping from the names of patched methods so they tally with
                // their plain names.
                key = m.DeclaringType.Name + "." + m.Name.Replace("DMD<", "").Replace(">", "");
                break;
            }
        }
        s_frameCallers.Add(key);
        s_callers.TryGetValue(key, out int v);
        s_callers[key] = v + 1;
    }

    /// <summary>Counts the closed frame as a burst when it held BurstCalls or more rebuild calls.</summary>
    private static void CloseFrame()
    {
        // A frame with 3 or more rebuild calls counts as a burst.
        if (s_frameCallers.Count >= BurstCalls)
        {
            s_bursts++;
            if (s_frameCallers.Count > s_maxPerFrame)
                s_maxPerFrame = s_frameCallers.Count;
            foreach (string c in s_frameCallers)
            {
                s_burstCallers.TryGetValue(c, out int v);
                s_burstCallers[c] = v + 1;
            }
        }
        s_frameCallers.Clear();
    }

    private static string Top(Dictionary<string, int> d)
    {
        var rows = new List<KeyValuePair<string, int>>(d);
        rows.Sort((a, b) => b.Value.CompareTo(a.Value));
        var parts = new List<string>();
        // Top 4 callers by count; an empty table gives "none".
        for (int i = 0; i < rows.Count && i < 4; i++)
            parts.Add($"{rows[i].Key} x{rows[i].Value}");
        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }

    /// <summary>Prefix on the game's own Heightmap.Regenerate. False to skip it.</summary>
    internal static bool RegeneratePrefix(Heightmap __instance)
    {
        if (__instance != null && !__instance.IsDistantLod)
            Census();
        if (__instance == null)
            return true;
        // This upgrade sits before the drain and On checks, so it also applies to rebuilds run by
        // Drain, by ForceAllPre or with the feature off.
        if (!__instance.IsDistantLod && !HasRenderMesh(__instance) && __instance.m_regenRequest != Heightmap.RegenRequest.Full)
        {
            __instance.m_regenRequest = Heightmap.RegenRequest.Full;
            s_meshlessUpgraded++;
        }
        // Drain and ForceAllPre call Regenerate themselves with this flag set, so those calls
        // reach the game's build instead of being queued again.
        if (s_draining)
            return true;
        // With the feature off, no player or not playing, the game builds at once and any queued
        // copy is dropped so it does not run a second time.
        if (!On || __instance.IsDistantLod || Player.m_localPlayer == null || !Application.isPlaying)
        {
            if (s_queue.Count > 0)
                Unqueue(__instance);
            return true;
        }
        // 0.1.146: inside ForceGenerateAll the zone system asks for a complete build. Those are
        // counted and never deferred.
        if (s_forcingAll)
        {
            s_nowForce++;
            BuildNow(__instance);
            return true;
        }
        // 0.1.174: data but the render mesh is gone - paint-only work would never be drawn.
        // Build it at once, full.
        if (__instance.m_heights.Count > 0 && !HasRenderMesh(__instance))
        {
            __instance.m_regenRequest = Heightmap.RegenRequest.Full;
            s_nowNoMesh++;
            BuildNow(__instance);
            return true;
        }
        if (__instance.m_heights.Count == 0)
        {
            // A never-built tile that a compiler is waiting on can take its first
            // construction merged with its terrain edits, instead of plain now and the
            // edits again later. Default off.
            if (s_inEnable && TryMergeFirstBuild(__instance))
                return true;
            s_nowNew++;
            BuildNow(__instance);
            return true;
        }
        Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
        Player me = Player.m_localPlayer;
        if (IsAround(zone, me.transform.position))
        {
            s_nowNear++;
            // Must run before BuildNow, which removes the queued item and with it the merge flag
            // this checks.
            JoinIfMerge(__instance);
            BuildNow(__instance);
            return true;
        }
        if (me.IsTeleporting() && IsAround(zone, me.m_teleportTargetPos))
        {
            s_nowTarget++;
            JoinIfMerge(__instance);
            BuildNow(__instance);
            return true;
        }
        bool full = __instance.m_regenRequest == Heightmap.RegenRequest.Full;
        // A repeated request for a queued map keeps its place and Since; a full request upgrades
        // it, and a merge item joined this way becomes an ordinary queued rebuild.
        foreach (Pending item in s_queue)
        {
            if (item.Map == __instance)
            {
                item.Full |= full;
                if (item.Merge)
                {
                    item.Merge = false;
                    s_mergeJoined++;
                }
                // False skips the game's Regenerate; the build happens later in Drain.
                return false;
            }
        }
        s_queue.Add(new Pending { Map = __instance, Zone = zone, Since = Time.frameCount, Full = full });
        s_queuedZones.Add(zone);
        s_deferred++;
        if (s_queue.Count > s_maxQueue)
            s_maxQueue = s_queue.Count;
        return false;
    }

    /// <summary>Runs the deferred UpdateCornerDepths for exactly the game's merged tile.</summary>
    internal static void RegeneratePostfix(Heightmap __instance, bool __runOriginal)
    {
        // Only the map marked by TryMergeFirstBuild takes the deferred corner update; the mark is
        // cleared before anything else, so it fires at most once.
        if (s_cornersFor == null || s_cornersFor != __instance)
            return;
        s_cornersFor = null;
        if (!__runOriginal)
            return;
        if (__instance.m_heights.Count == 0) return; // terrain was not physically built; nothing to sample
        s_updateCorners(__instance);
    }

    /// <summary>True when <paramref name="hm" /> has a render mesh with geometry; true as well when the mesh cannot be read.</summary>
    private static bool HasRenderMesh(Heightmap hm)
    {
        // A mesh that cannot be read counts as present, so no Full upgrade follows from it.
        try
        {
            Mesh m = f_renderMesh(hm);
            return m != null && m.vertexCount > 0;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>Zone within one zone, either axis.</summary>
    private static bool IsAround(Vector2s zone, Vector3 position)
    {
        Vector2s p = ZoneSystem.GetZone(position);
        // A 3 x 3 zone box: zone (5,5) is around a position in zone (6,4), but not one in zone
        // (7,5).
        return Mathf.Abs(zone.x - p.x) <= 1 && Mathf.Abs(zone.y - p.y) <= 1;
    }

    /// <summary>The rebuild ran, so anything queued for this map must not run again.</summary>
    private static void BuildNow(Heightmap map)
    {
        if (s_queue.Count > 0)
            Unqueue(map);
    }

    [HarmonyPatch(typeof(Heightmap), "ForceGenerateAll"), HarmonyPrefix]
    private static void ForceAllPre()
    {
        s_forcingAll = true;
        // The flag is set before the early return, so the finalizer always has something to reset.
        if (s_queue.Count == 0)
            return;
        // Everything still queued is built now, before the game's complete build runs.
        s_draining = true;
        // The queue and zone set are cleared in finally, so no item remains after this point, even
        // if a Regenerate throws.
        try
        {
            foreach (Pending p in s_queue)
            {
                // Disabled or destroyed maps are dropped here without a build.
                if (p.Map != null && p.Map.isActiveAndEnabled)
                {
                    if (p.Full || !HasRenderMesh(p.Map))
                        p.Map.m_regenRequest = Heightmap.RegenRequest.Full;
                    p.Map.Regenerate();
                    s_nowForce++;
                }
            }
        }
        finally
        {
            s_draining = false;
            s_queue.Clear();
            s_queuedZones.Clear();
        }
    }

    [HarmonyPatch(typeof(Heightmap), "ForceGenerateAll"), HarmonyFinalizer]
    private static void ForceAllFin()
    {
        s_forcingAll = false;
    }

    private static void Unqueue(Heightmap map)
    {
        for (int i = s_queue.Count - 1; i >= 0; i--)
        {
            if (s_queue[i].Map == map)
            {
                // 0.1.161: If a merge tile is removed without running, request a full
                // rebuild so the tile shows its edits.
                if (s_queue[i].Merge && map != null)
                    map.m_regenRequest = Heightmap.RegenRequest.Full;
                s_queuedZones.Remove(s_queue[i].Zone);
                s_queue.RemoveAt(i);
            }
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "IsZoneReadyForType"), HarmonyPostfix]
    private static void ReadyPostfix(Vector2s zoneID, ZDO.ObjectType objectType, ref bool __result)
    {
        // Any zone with a queued rebuild reports not ready until the queue empties it.
        if (!__result || s_queuedZones.Count == 0 || !s_queuedZones.Contains(zoneID))
            return;
        // A zone with a queued rebuild is not ready yet, except for terrain objects in a zone
        // whose merged first build waits on its compiler.
        if (objectType == ZDO.ObjectType.Terrain && IsMergeZone(zoneID))
            return;
        __result = false;
    }

    private static void SortCapturing(Vector3 me)
    {
        // Same nearest-first order as NearestFirst, but allocates a closure on each call.
        s_queue.Sort((a, b) => (a.Map.transform.position - me).sqrMagnitude.CompareTo((b.Map.transform.position - me).sqrMagnitude));
    }

    private static int NearestFirst(Pending a, Pending b)
    {
        // Reads s_sortFrom rather than capturing the position, so sorting through the cached
        // delegate makes no closure; s_sortFrom must be set just before Sort.
        return (a.Map.transform.position - s_sortFrom).sqrMagnitude
            .CompareTo((b.Map.transform.position - s_sortFrom).sqrMagnitude);
    }

    /// <summary>Up to MaxPerFrame rebuilds, nearest first, sparing the player and teleport target.</summary>
    internal static void Drain()
    {
        if (s_queue.Count == 0)
        {
            Report();
            return;
        }
        Vector3 me = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        // Destroyed maps compare equal to null in Unity and are removed before sorting, because
        // both comparers read each item's transform.
        s_queue.RemoveAll(p => p.Map == null);
        // 0.1.146: sort on the closure-free comparer, same order as the capturing closure.
        if (ConfigNoAlloc != null && ConfigNoAlloc.Value)
        {
            s_sortFrom = me;
            if (s_queue.Count > 1)
                s_queue.Sort(s_nearestFirst);
        }
        else
            SortCapturing(me);

        int built = 0;
        int frame = Time.frameCount;
        int forced = 0;
        float budgetMs = OblaLin.Fixes.FrameHeadroom.Take("terrain", float.MaxValue, true);
        long started = Stopwatch.GetTimestamp();
        s_draining = true;
        try
        {
            // The index advances only when an item is skipped; after RemoveAt the next item has
            // slid into slot i.
            for (int i = 0; i < s_queue.Count; )
            {
                Pending item = s_queue[i];
                // Since is set at the first request and never reset, so a tile first queued at
                // frame 100 counts as waited from frame 105 on.
                bool waited = frame - item.Since >= MaxWaitFrames;
                // A merge tile waits for its compiler unless the player has come near.
                if (item.Merge && !waited)
                {
                    if (Player.m_localPlayer == null || !IsAround(item.Zone, me))
                    {
                        i++;
                        continue;
                    }
                }
                if (item.Merge)
                {
                    if (waited)
                        s_mergeFallback++;
                    else
                        s_mergeNear++;
                }
                // Past the cap either after MaxPerFrame builds or once elapsed time reaches the
                // headroom; built > 0 means the first tile of a frame is never past the cap.
                // Example: with a Frequency of 10,000,000, 25,000 ticks is 2.5 ms.
                bool forceIt = built >= MaxPerFrame
                    || (built > 0 && (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency >= budgetMs);
                // A tile past the cap that has not yet waited MaxWaitFrames stays for a later
                // frame; merge items reaching here are either waited or near the player.
                if (forceIt && !waited && !item.Merge)
                {
                    i++;
                    continue;
                }
                // 0.1.146: only one tile a frame is built past the cap, unless it is around
                // the player; those extra ones are counted.
                bool nearByNow = Player.m_localPlayer != null && IsAround(item.Zone, me);
                // After one forced build, further forced tiles wait unless they are around the
                // player; those near ones are built and counted in s_forcedNear.
                if (forceIt && forced >= 1 && !nearByNow)
                {
                    s_forcedHeld++;
                    i++;
                    continue;
                }
                if (forceIt && nearByNow && forced >= 1)
                    s_forcedNear++;
                if (forceIt)
                    forced++;

                s_queue.RemoveAt(i);
                s_queuedZones.Remove(item.Zone);
                // A map that is disabled by now leaves the queue and zone set without being built.
                if (item.Map != null && item.Map.isActiveAndEnabled)
                {
                    long tile = Stopwatch.GetTimestamp();
                    // A missing render mesh forces a full build, as in the prefix, so the tile
                    // gets drawn.
                    if (item.Full || !HasRenderMesh(item.Map))
                        item.Map.m_regenRequest = Heightmap.RegenRequest.Full;
                    item.Map.Regenerate();
                    built++;
                    if (forceIt)
                        s_forced++;
                    tile = Stopwatch.GetTimestamp() - tile;
                    if (tile > s_worstTileTicks)
                    {
                        s_worstTileTicks = tile;
                        s_worstTileZone = item.Zone;
                        s_worstTileFull = item.Full;
                        s_worstTileForced = forceIt;
                    }
                }
            }
        }
        finally
        {
            s_draining = false;
            OblaLin.Fixes.FrameHeadroom.Used("terrain", Stopwatch.GetTimestamp() - started);
        }
        // 0.1.161: rebuild the zone set from what is left, so a zone whose regens have all
        // run stops blocking its next ready check.
        s_queuedZones.Clear();
        foreach (Pending p in s_queue)
            s_queuedZones.Add(p.Zone);
        Report();
    }

    /// <summary>0.1.146: name any terrain whose 4 stored corner depths still differ from what
    /// the heights now give (within 0.01), for Regenerates that ran without their corners.</summary>
    private static void CheckWaterDepths()
    {
        int seen = 0, wrong = 0;
        string first = null, why = "";
        foreach (WaterVolume w in WaterVolume.Instances)
        {
            if (w == null || w.m_heightmap == null || w.m_heightmap.m_heights.Count == 0)
                continue;
            float[] d = w.m_heightmap.GetOceanDepth();
            seen++;
            for (int c = 0; c < 4; c++)
                if (Mathf.Abs(w.m_normalizedDepth[c] - Mathf.Clamp01(d[c] / 10f)) > 0.01f)
                {
                    wrong++;
                    if (first == null)
                        first = w.transform.position.ToString("F0");
                    if (wrong <= 6)
                        why += $" {w.transform.position.x:F0},{w.transform.position.z:F0} corner {c} "
                             + $"stored {w.m_normalizedDepth[c]:F3} terrain {Mathf.Clamp01(d[c] / 10f):F3} "
                             + $"edited {TerrainComp.FindTerrainCompiler(w.transform.position) != null};";
                    // Only the first differing corner of a tile counts, so wrong counts tiles;
                    // details are kept for the first 6.
                    break;
                }
        }
        if (seen > 0)
            LoggerOptions.LogDebug($"[TerrainSpread] water depth check: {seen} water tile(s), {wrong} differ from their terrain tile"
                + (first == null ? "" : " (first at " + first + "; a terrain edit after load also does this, in vanilla too):" + why));
    }

    /// <summary>0.1.146: occasional summary every 30 s. Also clears the counters.</summary>
    private static void Report()
    {
        float now = Time.unscaledTime;
        // The first call finds s_nextLog at 0, so it logs nothing but clears every counter and
        // schedules the next report 30 s of unscaled time later.
        if (now < s_nextLog)
            return;
        OblaLin.Fixes.FfMarkers.Ensure();
        using (OblaLin.Fixes.FfMarkers.ReportTerrain.Auto())
        {
        if (s_nextLog > 0f && LoggerOptions.DebugEnabled)
            CheckWaterDepths();
        if (s_nextLog > 0f && s_callers.Count > 0 && LoggerOptions.DebugEnabled)
            LoggerOptions.LogDebug($"[TerrainSpread] Regenerate callers (last 30 s): {Top(s_callers)}; "
                + $"in bursts ({s_bursts} frame(s) with {BurstCalls}+ calls, max {s_maxPerFrame}/frame): {Top(s_burstCallers)}");
        s_callers.Clear();
        s_burstCallers.Clear();
        s_bursts = 0;
        s_maxPerFrame = 0;
        if (s_nextLog > 0f && LoggerOptions.DebugEnabled && s_deferred > 0)
            LoggerOptions.LogDebug($"[TerrainSpread] last 30 s: {s_deferred} terrain tile rebuild(s) spread over frames (max {MaxPerFrame}/frame, never around you), "
                + $"{s_forced} built past the budget at the {MaxWaitFrames}-frame cap, longest queue {s_maxQueue}"
                + $"; 0.1.146: {s_forcedHeld} forced tile(s) held to one a frame, {s_forcedNear} extra forced around the player (never held), slowest single tile "
                + (s_worstTileTicks > 0 ? $"{s_worstTileTicks * 1000000.0 / Stopwatch.Frequency:0} us (zone {s_worstTileZone.x},{s_worstTileZone.y}, "
                    + $"{(s_worstTileFull ? "full" : "normal")} rebuild{(s_worstTileForced ? ", past the cap" : "")})"
                    : "none"));
        if (s_nextLog > 0f && LoggerOptions.DebugEnabled && s_deferred == 0 && s_forcedNear > 0)
            LoggerOptions.LogDebug($"[TerrainSpread] last 30 s: {s_forcedNear} extra forced tile(s) around the player (0.1.146 guard)");
        s_forcedHeld = 0; s_forcedNear = 0; s_worstTileTicks = 0;
        if (s_nextLog > 0f && LoggerOptions.DebugEnabled && s_nowNew + s_nowNear + s_nowTarget + s_nowForce + s_nowNoMesh > 0)
            LoggerOptions.LogDebug($"[TerrainSpread] last 30 s, built at once instead of spread: {s_nowNew} never built (water and other readers need real data), "
                + $"{s_nowNear} around the player, {s_nowTarget} around the teleport target, {s_nowForce} for ForceGenerateAll, {s_nowNoMesh} with no render mesh yet (0.1.174: built at once, full); {s_deferred} built tile(s) spread");
        if (s_nextLog > 0f && LoggerOptions.DebugEnabled && s_merged + s_mergeJoined + s_mergeFallback + s_mergeNear > 0)
            LoggerOptions.LogDebug($"[TerrainSpread] last 30 s: {s_merged} edited tile(s) loaded with one build (first build merged into the compiler's), {s_mergeJoined} joined by their compiler, "
                + $"{s_mergeNear} built at once as the player came near, {s_mergeFallback} built at the {MaxWaitFrames}-frame cap with no compiler");
        s_merged = s_mergeJoined = s_mergeFallback = s_mergeNear = 0;
        if (s_nextLog > 0f && s_meshlessUpgraded > 0)
            LoggerOptions.LogInfo($"[TerrainSpread] last 30 s: {s_meshlessUpgraded} terrain tile rebuild(s) asked as paint-only on a tile with NO render mesh were made Full (it would never have been drawn)");
        s_meshlessUpgraded = 0;
        s_nextLog = now + 30f;
        s_maxQueue = 0;
        s_forced = s_deferred = 0;
        s_nowNoMesh = s_nowForce = s_nowTarget = s_nowNear = s_nowNew = 0;
        }
    }

    /// <summary>For logging out and world change: no rebuild waits past here, and the
    /// guards fall away for the exit.</summary>
    internal static void Clear()
    {
        // Counters are left as they are; only the queue, the zone set and the guard flags reset.
        s_queue.Clear();
        s_queuedZones.Clear();
        s_forcingAll = false;
        s_draining = false;
        s_inEnable = false;
    }

    /// <summary>If the map is a queued merge tile, its rebuild now runs full, as the player came near.</summary>
    private static void JoinIfMerge(Heightmap map)
    {
        for (int i = 0; i < s_queue.Count; i++)
        {
            if (s_queue[i].Map == map && s_queue[i].Merge)
            {
                // The queued merge item is dropped by the BuildNow that follows, so the tile is
                // built at once and in full.
                map.m_regenRequest = Heightmap.RegenRequest.Full;
                s_mergeNear++;
                return;
            }
        }
    }

    // True when a merge tile is queued for this zone.
    private static bool IsMergeZone(Vector2s zone)
    {
        for (int i = 0; i < s_queue.Count; i++)
        {
            if (s_queue[i].Merge && s_queue[i].Zone == zone)
                return true;
        }
        return false;
    }

    /// <summary>The merged first build needs the game's Heightmap.UpdateCornerDepths; without it the feature stays off.</summary>
    private static bool MergeReady()
    {
        if (s_mergeBroken || ConfigMergeFirstBuild == null || !ConfigMergeFirstBuild.Value)
            return false;
        if (s_updateCorners != null)
            return true;
        // Looked up once; a failed lookup sets s_mergeBroken so it is never tried again.
        MethodInfo method = AccessTools.Method(typeof(Heightmap), "UpdateCornerDepths", Type.EmptyTypes);
        if (method == null)
        {
            s_mergeBroken = true;
            LoggerOptions.LogInfo("[TerrainSpread] Merge Edited Terrain First Build is off on this game build: Heightmap.UpdateCornerDepths not found.");
            return false;
        }
        // An open-instance delegate: the Heightmap is passed as the call's argument.
        s_updateCorners = AccessTools.MethodDelegate<Action<Heightmap>>(method, null, true);
        LoggerOptions.LogInfo("[TerrainSpread] Merge Edited Terrain First Build is on: an edited tile loading away from you is built once, with its edits.");
        return true;
    }

    private static bool TryMergeFirstBuild(Heightmap hm)
    {
        if (!MergeReady())
            return false;
        Vector2s zone = ZoneSystem.GetZone(hm.transform.position);
        Player me = Player.m_localPlayer;
        if (IsAround(zone, me.transform.position) || (me.IsTeleporting() && IsAround(zone, me.m_teleportTargetPos)))
            return false;
        // On a server, a zone that has not been generated yet has no compiler to join.
        if (ZNet.instance != null && ZNet.instance.IsServer() && !ZoneSystem.instance.IsZoneGenerated(zone))
            return false;
        if (!HasWaitingCompiler(hm, zone))
            return false;
        // The queued item below carries Full = true, so the later build from the queue is always a
        // full one.
        hm.m_regenRequest = default(Heightmap.RegenRequest);
        s_cornersFor = hm;
        s_queue.Add(new Pending { Map = hm, Zone = zone, Since = Time.frameCount, Full = true, Merge = true });
        s_queuedZones.Add(zone);
        s_merged++;
        if (s_queue.Count > s_maxQueue)
            s_maxQueue = s_queue.Count;
        return true;
    }

    /// <summary>True when the zone's sector holds a terrain compiler ZDO that is not yet created.</summary>
    private static bool HasWaitingCompiler(Heightmap hm, Vector2s zone)
    {
        if (hm.m_terrainCompilerPrefab == null || ZDOMan.instance == null)
            return false;
        // 0 means not yet computed; the hash is taken from the first map asked and reused for
        // every later map.
        if (s_compilerHash == 0)
            s_compilerHash = hm.m_terrainCompilerPrefab.name.GetStableHashCode();
        ZoneSystem.SectorIndex sector = ZoneSystem.SectorToIndex(zone);
        // A sector index of 0 is treated as having no bucket.
        if (sector.Sector == 0)
            return false;
        List<ZDO> bucket = ZDOMan.instance.m_objectsBySector[(int)sector.Sector];
        if (bucket == null)
            return false;
        for (int i = 0; i < bucket.Count; i++)
        {
            ZDO zdo = bucket[i];
            // Only a compiler ZDO that has not been created yet can still join the tile.
            if (zdo != null && zdo.GetPrefab() == s_compilerHash && !zdo.Created)
                return true;
        }
        return false;
    }
}
