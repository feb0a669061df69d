/*
 * Begin and End bracket each UpdateGrass call through one shared stopwatch, so the pair only
 * measures correctly when calls do not overlap. Begin decides whether the centre moved and starts
 * timing. End adds the elapsed time to the still or moving totals. Once the 30-second deadline is
 * reached, End logs the window, then clears its own totals and GrassInstancePool's counters.
 */
using System;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Diagnostic, not a fix: times each ClutterSystem.UpdateGrass call, split into standing still and
    /// moving, and every 30 s writes the averages and maxima to the debug log together with the grass
    /// switches, the instance array pool counters and the gen-0 garbage collections.
    /// </summary>
    [HarmonyPatch]
    internal static class GrassCensus
    {
        private static readonly Stopwatch s_watch = new Stopwatch();
        private static Vector3 s_last;
        private static bool s_moving;
        private static double s_stillMs, s_moveMs, s_stillMax, s_moveMax;
        private static int s_stillN, s_moveN, s_gc0;
        private static float s_next;

        /// <summary>Runs before the other prefixes, so the timing covers them.</summary>
        [HarmonyPatch(typeof(ClutterSystem), "UpdateGrass")]
        [HarmonyPrefix]
        [HarmonyPriority(801)]
        private static void Begin(Vector3 center)
        {
            // Compares squared distance, so the threshold 0.0025 means the centre moved more than
            // 0.05 units since the previous call.
            s_moving = (center - s_last).sqrMagnitude > 0.0025f;
            s_last = center;
            // Reset before Start, so the elapsed time covers only this call and not earlier ones.
            s_watch.Reset();
            s_watch.Start();
        }

        /// <summary>Runs after the other postfixes, so the whole call is counted.</summary>
        [HarmonyPatch(typeof(ClutterSystem), "UpdateGrass")]
        [HarmonyPostfix]
        [HarmonyPriority(-1)]
        private static void End(ClutterSystem __instance)
        {
            s_watch.Stop();
            double ms = s_watch.Elapsed.TotalMilliseconds;
            if (s_moving) { s_moveMs += ms; s_moveN++; if (ms > s_moveMax) s_moveMax = ms; }
            else { s_stillMs += ms; s_stillN++; if (ms > s_stillMax) s_stillMax = ms; }
            float now = Time.realtimeSinceStartup;
            // Until the deadline, only the accumulation above runs; the counters keep growing.
            if (now < s_next) return;
            int gc = GC.CollectionCount(0);
            // s_next starts at 0, so the first End after startup logs nothing and only sets the
            // baseline and first deadline.
            if (s_next > 0f && s_stillN + s_moveN > 0)
            {
                // Reports -1 when the patch-count accessor could not be set up.
                int pg = GrassPatchAccess.CountPatches != null ? GrassPatchAccess.CountPatches(__instance) : -1;
                // Held counts 64 KB arrays, so for example 128 held arrays gives 128 * 65536 /
                // 1048576 = 8.0 MB.
                if (FfLog.DebugOn) Plugin.Log.LogDebug("[OblaLin] [GrassCensus] 30 s: UpdateGrass standing "
                    + string.Format("{0:0.000} ms avg / {1:0.00} max over {2} frames, ",
                        s_stillN > 0 ? s_stillMs / s_stillN : 0.0, s_stillMax, s_stillN)
                    + string.Format("moving {0:0.000} ms avg / {1:0.00} max over {2} frames; patches {3}; ",
                        s_moveN > 0 ? s_moveMs / s_moveN : 0.0, s_moveMax, s_moveN, pg)
                    + "keys edge " + OnOff(PerfAbCommand.On("grassedge", GrassEdgeUpdate.Enabled)) + ", spread "
                    + OnOff(PerfAbCommand.On("grass", Plugin.GrassRebuildSpread))
                    + " " + string.Format("budget {0} ({1:0.##} ms), ", OnOff(PerfAbCommand.On("grassbudget", GrassRebuildSpread.BudgetOn)), GrassRebuildSpread.BudgetMs.Value)
                    + "pool " + OnOff(PerfAbCommand.On("grasspool", GrassInstancePool.Enabled))
                    + (GrassInstancePool.CtorPatched ? "" : " (not patched)") + "; "
                    + string.Format("pool: from pool {0}, new {1}, returned {2}, still alive {3}, ",
                        GrassInstancePool.c_fromPool, GrassInstancePool.c_new, GrassInstancePool.c_returned, GrassInstancePool.c_keptAlive)
                    + string.Format("over cap {0}, trimmed {1}, held {2} ({3:0.0} MB); ",
                        GrassInstancePool.c_overCap, GrassInstancePool.c_trimmed, GrassInstancePool.Held,
                        GrassInstancePool.Held * 65536 / 1048576.0)
                    + "GC gen0 collections " + (gc - s_gc0));
            }
            // These counters belong to GrassInstancePool but are cleared here, so each report
            // shows only its own 30-second window.
            GrassInstancePool.c_fromPool = GrassInstancePool.c_new = GrassInstancePool.c_returned = GrassInstancePool.c_keptAlive = GrassInstancePool.c_overCap = GrassInstancePool.c_trimmed = 0;
            s_stillMs = s_moveMs = s_stillMax = s_moveMax = 0;
            s_stillN = s_moveN = 0;
            // Baseline for the next window's gen-0 collection count difference.
            s_gc0 = gc;
            s_next = now + 30f;
        }

        private static string OnOff(bool b) { return b ? "on" : "off"; }
    }
}
