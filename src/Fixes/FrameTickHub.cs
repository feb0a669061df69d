/*
 * Runs the FF per-frame work from two Harmony postfixes, one on ZNetScene.Update and one on
 * ZoneSystem.Update, calling each piece in a fixed order inside its own profiler marker. Stopwatch
 * timestamps taken between the calls give each piece's duration in ticks, which Part and ZPart add
 * into per-slot sums and maxima. When unscaled time reaches the next report time, Report or
 * ZReport logs those totals at Debug level if FfLog says a listener keeps them. They then clear
 * the slots and schedule the next report 30 s later. The scene and zone sides keep separate arrays
 * and timers, and share only the marker set and the Debug guard.
 */
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// One postfix on ZNetScene.Update and one on ZoneSystem.Update run the FF parts
    /// installed there in a fixed order. Each part is timed and sits under its own profiler marker. Every 30 s
    /// the per-second average and the worst time of each part are logged.
    /// </summary>
    internal static class FrameTickHub
    {
        /// <summary>
        /// Counts scene ticks in the window. It gates the scene log but is not used in the figures.
        /// </summary>
        private static int s_frames;
        /// <summary>
        /// Stays 0 until the first Report, which primes the window without logging.
        /// </summary>
        private static float s_nextReport;
        private static readonly string[] s_names =
        {
            "ownership slice", "material retry", "far looping sounds", "ambient emitters", "regen census", "sync park", "door settle",
        };

        /// <summary>
        /// Stopwatch ticks per part, indexed as in s_names. The size 7 and the loop bounds of 7
        /// below must match the name list.
        /// </summary>
        private static readonly long[] s_sum = new long[7];
        private static readonly long[] s_max = new long[7];

        /// <summary>
        /// Adds one frame's duration to the sum and keeps the largest single-frame value, so the
        /// worst figure is one frame, not a total.
        /// </summary>
        private static void Part(int i, long t)
        {
            s_sum[i] += t;
            if (t > s_max[i]) s_max[i] = t;
        }

        private static void Report()
        {
            float now = Time.unscaledTime;

            // On the first call s_nextReport is still 0, so the partial window since start is
            // discarded and only the reset below runs. DebugOn is tested last, so the probe runs
            // only once a real report is due.
            if (s_nextReport > 0f && s_frames > 0 && FfLog.DebugOn)
            {
                // ms per Stopwatch tick; per-second average over the 30 s window.
                double msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                // Divides by a fixed 30 s. For example, a part totalling 150 ms over the window
                // prints 5.00.
                double sec = 30.0;
                StringBuilder sb = new StringBuilder("[OblaLin] [FrameTick] last 30 s, ZNetScene.Update parts (ms/s, worst ms):");
                for (int i = 0; i < 7; i++)
                {
                    // Each entry reads "name avg / worst;", with the semicolon left off the last
                    // of the seven.
                    sb.Append(' ').Append(s_names[i]).Append(' ')
                        .Append((s_sum[i] * msPerTick / sec).ToString("0.00")).Append(" / ")
                        .Append((s_max[i] * msPerTick).ToString("0.00"))
                        .Append(i < 6 ? ";" : "");
                }
                Plugin.Log.LogDebug(sb.ToString());
            }

            // The reset runs whether or not anything was logged, so the sums never span more than
            // one window.
            for (int i = 0; i < 7; i++) { s_sum[i] = 0; s_max[i] = 0; }
            s_frames = 0;
            // Uses unscaled time, so the game's time scale does not stretch the window.
            s_nextReport = now + 30f;
        }

        /// <summary>
        /// Seven slots. Slot 0 is the time from this hub's prefix to the start of its postfix,
        /// covering the vanilla method and every patch that runs in between. Slots 1 to 6 are the
        /// FF calls in order.
        /// </summary>
        private static readonly string[] z_names =
        {
            "vanilla + earlier patches", "terrain rebuild drain", "collider bake drain", "zone budget", "dungeon report", "portal arrival", "light flicker owner",
        };

        private static readonly long[] z_sum = new long[7];
        private static readonly long[] z_max = new long[7];
        /// <summary>
        /// Set by the prefix each frame. It is 0 before the first prefix, which the postfix checks
        /// before using it.
        /// </summary>
        private static long z_start;
        private static float z_nextReport;

        private static void ZPart(int i, long t)
        {
            z_sum[i] += t;
            if (t > z_max[i]) z_max[i] = t;
        }

        private static void ZReport()
        {
            float now = Time.unscaledTime;

            // There is no frame-count gate here, unlike the scene side. The first call still only
            // primes the window.
            if (z_nextReport > 0f && FfLog.DebugOn)
            {
                double msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                double sec = 30.0;
                StringBuilder sb = new StringBuilder("[OblaLin] [FrameTick] last 30 s, ZoneSystem.Update parts (ms/s, worst ms):");
                for (int i = 0; i < 7; i++)
                {
                    sb.Append(' ').Append(z_names[i]).Append(' ')
                        .Append((z_sum[i] * msPerTick / sec).ToString("0.00")).Append(" / ")
                        .Append((z_max[i] * msPerTick).ToString("0.00"))
                        .Append(i < 6 ? ";" : "");
                }
                Plugin.Log.LogDebug(sb.ToString());
            }

            for (int i = 0; i < 7; i++) { z_sum[i] = 0; z_max[i] = 0; }
            z_nextReport = now + 30f;
        }

        /// <summary>The same instrumentation for ZoneSystem.Update: its 6 FF parts in a fixed order.</summary>
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
        private static class ZoneTick
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix()
            {
                // Priority.First puts this timestamp before other prefixes, so slot 0 includes
                // them as well as the vanilla body and any postfixes that run earlier.
                z_start = Stopwatch.GetTimestamp();
            }

            [HarmonyPostfix]
            private static void Postfix(ZoneSystem __instance)
            {
                // Markers must exist before Auto() is called. Ensure does nothing after its first
                // call.
                FfMarkers.Ensure();
                using (FfMarkers.ZoneTick.Auto())
                {
                    // Timestamps t0 to t6 bracket the six calls. Each difference goes into the
                    // slot one above the call's ZoneParts index.
                    long t0 = Stopwatch.GetTimestamp();
                    using (FfMarkers.ZoneParts[0].Auto())
                    {
                        OblaLin.Moved.TerrainRebuildSpread.Drain();
                    }

                    long t1 = Stopwatch.GetTimestamp();
                    using (FfMarkers.ZoneParts[1].Auto())
                    {
                        TerrainColliderBake.Drain();
                    }

                    long t2 = Stopwatch.GetTimestamp();
                    using (FfMarkers.ZoneParts[2].Auto())
                    {
                        StationsAndArrival0199.ZoneBudgetPatch.Postfix(__instance);
                    }

                    long t3 = Stopwatch.GetTimestamp();
                    using (FfMarkers.ZoneParts[3].Auto())
                    {
                        OblaLin.Moved.DungeonSpawnSpread.Report();
                    }

                    long t4 = Stopwatch.GetTimestamp();
                    using (FfMarkers.ZoneParts[4].Auto())
                    {
                        PortalArrival.AfterFadeTick();
                    }

                    long t5 = Stopwatch.GetTimestamp();
                    using (FfMarkers.ZoneParts[5].Auto())
                    {
                        LightFlickerOwner.Tick();
                    }

                    long t6 = Stopwatch.GetTimestamp();
                    // Skips slot 0 if no prefix timestamp has been taken yet.
                    if (z_start > 0)
                    {
                        ZPart(0, t0 - z_start);
                    }

                    ZPart(1, t1 - t0);
                    ZPart(2, t2 - t1);
                    ZPart(3, t3 - t2);
                    ZPart(4, t4 - t3);
                    ZPart(5, t5 - t4);
                    ZPart(6, t6 - t5);
                    // On the first frame z_nextReport is 0, so ZReport runs at once and only
                    // starts the first 30 s window.
                    if (Time.unscaledTime >= z_nextReport)
                    {
                        ZReport();
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Update))]
        private static class SceneTick
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                FfMarkers.Ensure();
                using (FfMarkers.SceneTick.Auto())
                {
                    // Timestamps t0 to t7 bracket the seven calls, so part i is t(i+1) minus t(i),
                    // matching SceneParts[i] and s_names[i].
                    long t0 = Stopwatch.GetTimestamp();
                    using (FfMarkers.SceneParts[0].Auto())
                    {
                        SpreadOwnershipPass.Slice.Postfix();
                    }

                    long t1 = Stopwatch.GetTimestamp();
                    using (FfMarkers.SceneParts[1].Auto())
                    {
                        MaterialVariationRetry.Ticker.Postfix();
                    }

                    long t2 = Stopwatch.GetTimestamp();
                    using (FfMarkers.SceneParts[2].Auto())
                    {
                        PauseFarLoopingSounds.LoopTicker.Postfix();
                    }

                    long t3 = Stopwatch.GetTimestamp();
                    using (FfMarkers.SceneParts[3].Auto())
                    {
                        AmbientEmitters.Tick();
                    }

                    long t4 = Stopwatch.GetTimestamp();
                    using (FfMarkers.SceneParts[4].Auto())
                    {
                        OblaLin.Moved.RegenerateCensus.Tick();
                    }

                    long t5 = Stopwatch.GetTimestamp();
                    using (FfMarkers.SceneParts[5].Auto())
                    {
                        IdleOwnedSyncPark.Tick();
                    }

                    long t6 = Stopwatch.GetTimestamp();
                    using (FfMarkers.SceneParts[6].Auto())
                    {
                        SettledDoorAnimators.Tick();
                    }

                    long t7 = Stopwatch.GetTimestamp();

                    // Counted on each postfix run. Report needs at least one frame in the window
                    // before it logs.
                    s_frames++;
                    Part(0, t1 - t0);
                    Part(1, t2 - t1);
                    Part(2, t3 - t2);
                    Part(3, t4 - t3);
                    Part(4, t5 - t4);
                    Part(5, t6 - t5);
                    Part(6, t7 - t6);
                    if (Time.unscaledTime >= s_nextReport) Report();
                }
            }
        }
    }
}
