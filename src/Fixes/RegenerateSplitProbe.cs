/*
 * Splits the time of a slow Heightmap.Regenerate call into parts. Regenerate gets a priority-801
 * prefix that resets state and stamps the start, a priority -1 prefix and a priority-801 postfix
 * that bracket its own body, and a finalizer that reports. Prefix and finalizer pairs on
 * RequestTerrainSync, RebuildCollisionMesh, RebuildRenderMesh, ApplyModifiers and Initialize add
 * their elapsed ticks to static accumulators, but only while s_depth > 0. s_depth lets only the
 * outermost Regenerate reset and report, so calls made inside a nested Regenerate add to the outer
 * totals. All hooks share the same static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Fixes
{
    /// <summary>
    ///  Measurement only: splits one slow terrain tile Regenerate into where its time went: waiting for the
    ///  terrain builder (with the builder's queue at that moment), collision, render, terrain edits
    ///  (ApplyModifiers), first setup (Initialize), other mods' prefixes and postfixes, and the rest.
    ///  The first slow line also lists every hook on Heightmap.Regenerate.
    /// </summary>
    [HarmonyPatch]
    internal static class RegenerateSplitProbe
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> ThresholdMs;
        internal static ConfigEntry<int> LoudLines;

        // Just above Priority.First (800), so these prefixes run before other mods' first prefixes.
        private const int FirstPriority = 801;
        // Just below Priority.Last (0), so this prefix runs after every other prefix.
        private const int LastPriority = -1;

        /// <summary>
        /// Nesting count of Regenerate calls. It changes only while the probe is active.
        /// </summary>
        private static int s_depth;
        private static long s_start;
        /// <summary>
        /// Accumulated ticks for each part, plus start stamps. A start stamp of 0 means no
        /// measurement is open, and each finalizer clears its stamp after adding.
        /// </summary>
        private static long s_sync, s_coll, s_render, s_t0Sync, s_t0Coll, s_t0Render;
        private static long s_mods, s_init, s_t0Mods, s_t0Init;
        /// <summary>
        /// Text form of the tile's regen request, shown at the end of the line, or "?" when it
        /// could not be read.
        /// </summary>
        private static string s_req;
        // Where Regenerate's own body starts and ends, so time spent in other mods' prefixes and postfixes is
        // reported apart from the body.
        private static long s_bodyStart, s_bodyEnd;
        private static bool s_ran;

        // Why the build took so long: how many sync requests were made, what the builder had queued at the first
        // one and where the request was among it, how many of the jobs before it are distant-LOD ones, and
        // whether the result was already built.
        private static int s_queueLen, s_queueAt, s_distantAhead, s_syncCalls;
        /// <summary>
        /// Set when the asked-for result was already among the builder's finished jobs at the first
        /// sync request.
        /// </summary>
        private static bool s_wasReady;
        /// <summary>
        /// s_said counts lines printed this session, which decides Warning or Debug. s_ownersSaid
        /// makes the hook list print only once.
        /// </summary>
        private static int s_said;
        private static bool s_ownersSaid;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Debugging", "Slow Terrain Rebuild Probe", false,
                "Diagnostic: a terrain tile rebuild that takes 100 ms or more in one frame prints one line splitting "
                + "where the time went (waiting for the terrain builder, collision, render, the rest). Costs almost "
                + "nothing otherwise.");
            ThresholdMs = c.Bind("Debugging", "Slow Terrain Rebuild Probe Threshold Ms", 100f,
                new ConfigDescription("Diagnostic: with the probe on, a terrain tile rebuild taking at least "
                    + "this many ms prints its line.", new AcceptableValueRange<float>(5f, 1000f)));
            LoudLines = c.Bind("Debugging", "Slow Terrain Rebuild Probe Warning Lines", 20,
                new ConfigDescription("Diagnostic: how many probe lines a session prints at Warning (so a quiet "
                    + "log level keeps them); later ones print at Debug.", new AcceptableValueRange<int>(0, 100000)));
        }

        /// <summary>
        /// Active decides everything. SlowMs and LoudMax fall back to 100 ms and 20 lines when
        /// their settings were never bound.
        /// </summary>
        private static bool Active => On != null && On.Value;
        private static double SlowMs => ThresholdMs == null ? 100.0 : ThresholdMs.Value;
        private static int LoudMax => LoudLines == null ? 20 : LoudLines.Value;

        // Only the outermost Regenerate call is measured; a nested call only counts the depth.
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
        [HarmonyPrefix, HarmonyPriority(FirstPriority)]
        private static void RegenStart(Heightmap __instance)
        {
            if (!Active)
                return;
            // Post-increment: the outermost call sees 0 and continues with depth now 1. A nested
            // call sees 1 or more, raises the depth and returns.
            if (s_depth++ > 0)
                return;
            s_init = s_mods = s_render = s_coll = s_sync = 0;
            s_req = null;
            s_syncCalls = s_distantAhead = s_queueAt = s_queueLen = 0;
            s_wasReady = false;
            s_bodyStart = s_bodyEnd = 0;
            s_ran = false;
            // Reading the request is wrapped so that a failing ToString only leaves s_req null and
            // cannot break Regenerate.
            try
            {
                if (__instance != null)
                    s_req = __instance.m_regenRequest.ToString();
            }
            catch
            {
            }

            // The start stamp is taken after the resets, so resetting is not counted in the total.
            s_start = Stopwatch.GetTimestamp();
        }

        // Runs after every other prefix, so the gap since RegenStart is the other prefixes' time.
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
        [HarmonyPrefix, HarmonyPriority(LastPriority)]
        private static void BodyStart(bool __runOriginal)
        {
            // Only the outermost call (depth 1) stamps, so a nested Regenerate does not move the
            // body bounds.
            if (Active && s_depth == 1)
                s_bodyStart = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
        [HarmonyPostfix, HarmonyPriority(FirstPriority)]
        private static void BodyEnd(bool __runOriginal)
        {
            if (Active && s_depth == 1)
            {
                s_bodyEnd = Stopwatch.GetTimestamp();
                // __runOriginal is false when some prefix skipped the body. The line then reports
                // that the vanilla body was skipped.
                s_ran = __runOriginal;
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
        [HarmonyFinalizer]
        private static Exception RegenEnd(Heightmap __instance, Exception __exception)
        {
            // A depth of 0 here means the probe was turned on while a call was already running.
            // The guard keeps the count from going negative.
            if (!Active || s_depth == 0)
                return __exception;
            if (--s_depth > 0)
                return __exception;
            // The finalizer runs after every postfix, so total covers the whole call, including
            // other mods' prefixes and postfixes.
            var end = Stopwatch.GetTimestamp();
            double total = Ms(end - s_start);
            if (total < SlowMs)
                return __exception;
            try
            {
                double sync = Ms(s_sync), coll = Ms(s_coll), render = Ms(s_render);
                // A stamp of 0 means that bracket never ran, so its share is reported as 0 instead
                // of a span measured from tick 0.
                double preBody = s_bodyStart != 0 ? Ms(s_bodyStart - s_start) : 0.0;
                double postBody = s_bodyEnd != 0 ? Ms(end - s_bodyEnd) : 0.0;
                var pos = __instance != null ? __instance.transform.position : UnityEngine.Vector3.zero;
                // Example: total 150, sync 80, collision 20, render 10, edits 5, setup 0, prefixes
                // 2 and postfixes 3 leaves a rest of 30 ms. Math.Max keeps the rest from printing
                // below 0 when parts overlap.
                string s = string.Format("[OblaLin] [SlowRegen] {0:0} ms tile at ({1:0}, {2:0}){3}: ",
                        total, pos.x, pos.z, __instance != null && __instance.IsDistantLod ? " distant LOD" : "")
                    + string.Format("waiting for the terrain builder {0:0} ms ({1} sync request(s); queue {2} job(s), "
                            + "this tile #{3}{4}, {5} distant-LOD job(s) ahead), ",
                        sync, s_syncCalls, s_queueLen, s_queueAt, s_wasReady ? ", already built" : "", s_distantAhead)
                    + string.Format("collision {0:0} ms, render {1:0} ms, terrain edits (ApplyModifiers) {2:0} ms, "
                            + "first setup (Initialize) {3:0} ms, ",
                        coll, render, Ms(s_mods), Ms(s_init))
                    + string.Format("other mods' Regenerate prefixes {0:0.0} ms, postfixes {1:0.0} ms{2}, ", preBody,
                        postBody, s_bodyEnd != 0 && !s_ran ? " (vanilla body skipped by a prefix)" : "")
                    + string.Format("rest {0:0} ms (regen {1}; rest = vanilla's own height copy and the support-cache "
                            + "clear of the tile's pieces)", Math.Max(0.0, total - sync - coll - render - Ms(s_mods)
                            - Ms(s_init) - preBody - postBody), s_req ?? "?");
                if (s_said++ < LoudMax)
                    Plugin.Log.LogWarning(s);
                else
                    Plugin.Log.LogDebug(s);
                if (!s_ownersSaid)
                {
                    s_ownersSaid = true;
                    Plugin.Log.LogWarning("[OblaLin] [SlowRegen] hooks on Heightmap.Regenerate: "
                        + Owners());
                }
            }
            catch
            {
            }

            // Every path returns the incoming exception unchanged. The catch above only stops a
            // formatting or logging failure from escaping the finalizer.
            return __exception;
        }

        private static string Owners()
        {
            // Lists the owner and priority of each prefix, postfix and finalizer currently on
            // Regenerate, or "none" when Harmony has no patch info for it.
            var pi = Harmony.GetPatchInfo(AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Regenerate)));
            if (pi == null)
                return "none";
            return "prefixes " + Names(pi.Prefixes) + "; postfixes " + Names(pi.Postfixes)
                + "; finalizers " + Names(pi.Finalizers);
        }

        private static string Names(IEnumerable<Patch> patches)
        {
            var names = new List<string>();
            foreach (var p in patches)
                names.Add(p.owner + " (" + p.priority + ")");
            return names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
        }

        [HarmonyPatch(typeof(HeightmapBuilder), nameof(HeightmapBuilder.RequestTerrainSync))]
        [HarmonyPrefix, HarmonyPriority(FirstPriority)]
        private static void SyncStart(HeightmapBuilder __instance, UnityEngine.Vector3 center, int width,
            float scale, bool distantLod, WorldGenerator worldGen)
        {
            // Sync requests are counted only inside a measured Regenerate.
            if (!Active || s_depth == 0)
                return;
            s_syncCalls++;
            // The queue snapshot is taken only at the first request of each Regenerate. Later
            // requests only add to the count and the wait.
            if (s_syncCalls == 1 && __instance != null)
            {
                // Where this tile sits in the builder's queue, how many distant-LOD jobs are ahead of it, and
                // whether its result is already among the finished ones.
                lock (__instance.m_lock)
                {
                    // The scan runs under the builder's own m_lock, so m_toBuild and m_ready
                    // cannot change while they are read.
                    var todo = __instance.m_toBuild;
                    s_queueLen = todo.Count;
                    s_queueAt = -1;
                    s_distantAhead = 0;
                    // Example: a queue of [distant, near, distant, this tile] gives s_queueAt 3
                    // and s_distantAhead 2.
                    for (int i = 0; i < todo.Count; i++)
                    {
                        if (todo[i].IsEqual(center, width, scale, distantLod, worldGen))
                        {
                            s_queueAt = i;
                            break;
                        }
                        if (todo[i].m_distantLod)
                            s_distantAhead++;
                    }
                    // When the tile is not queued, its position is reported as the queue length,
                    // and s_distantAhead then counts every distant-LOD job in the queue.
                    if (s_queueAt < 0)
                        s_queueAt = todo.Count;
                    var ready = __instance.m_ready;
                    for (int i = 0; i < ready.Count; i++)
                        if (ready[i].IsEqual(center, width, scale, distantLod, worldGen))
                        {
                            s_wasReady = true;
                            break;
                        }
                }
            }

            // The wait is stamped after the scan, so the queue inspection is not counted as
            // builder wait.
            s_t0Sync = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Finalizers are used so that the elapsed time is still added when the method throws.
        /// Several requests in one Regenerate add up in s_sync.
        /// </summary>
        [HarmonyPatch(typeof(HeightmapBuilder), nameof(HeightmapBuilder.RequestTerrainSync))]
        [HarmonyFinalizer]
        private static Exception SyncEnd(Exception __exception)
        {
            // Because of the zero-stamp check, a call whose prefix did not stamp adds nothing, and
            // a finished span is never added twice.
            if (Active && s_depth > 0 && s_t0Sync != 0)
            {
                s_sync += Stopwatch.GetTimestamp() - s_t0Sync;
                s_t0Sync = 0;
            }

            return __exception;
        }

        /// <summary>
        /// Collision, render, terrain edits and setup use the same pairing as the sync wait: an
        /// early prefix stamps, a finalizer adds the ticks and clears the stamp, and nothing
        /// happens outside a measured Regenerate.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh")]
        [HarmonyPrefix, HarmonyPriority(FirstPriority)]
        private static void CollStart()
        {
            if (Active && s_depth > 0)
                s_t0Coll = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh")]
        [HarmonyFinalizer]
        private static Exception CollEnd(Exception __exception)
        {
            if (Active && s_depth > 0 && s_t0Coll != 0)
            {
                s_coll += Stopwatch.GetTimestamp() - s_t0Coll;
                s_t0Coll = 0;
            }

            return __exception;
        }

        [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
        [HarmonyPrefix, HarmonyPriority(FirstPriority)]
        private static void RenderStart()
        {
            if (Active && s_depth > 0)
                s_t0Render = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
        [HarmonyFinalizer]
        private static Exception RenderEnd(Exception __exception)
        {
            if (Active && s_depth > 0 && s_t0Render != 0)
            {
                s_render += Stopwatch.GetTimestamp() - s_t0Render;
                s_t0Render = 0;
            }

            return __exception;
        }

        [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
        [HarmonyPrefix, HarmonyPriority(FirstPriority)]
        private static void ModsStart()
        {
            if (Active && s_depth > 0)
                s_t0Mods = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
        [HarmonyFinalizer]
        private static Exception ModsEnd(Exception __exception)
        {
            if (Active && s_depth > 0 && s_t0Mods != 0)
            {
                s_mods += Stopwatch.GetTimestamp() - s_t0Mods;
                s_t0Mods = 0;
            }

            return __exception;
        }

        [HarmonyPatch(typeof(Heightmap), "Initialize")]
        [HarmonyPrefix, HarmonyPriority(FirstPriority)]
        private static void InitStart()
        {
            if (Active && s_depth > 0)
                s_t0Init = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(Heightmap), "Initialize")]
        [HarmonyFinalizer]
        private static Exception InitEnd(Exception __exception)
        {
            if (Active && s_depth > 0 && s_t0Init != 0)
            {
                s_init += Stopwatch.GetTimestamp() - s_t0Init;
                s_t0Init = 0;
            }

            return __exception;
        }

        private static double Ms(long ticks)
        {
            // Example: 2,500,000 ticks at a frequency of 10,000,000 is 250 ms.
            return ((double)ticks * 1000.0) / Stopwatch.Frequency;
        }
    }
}
