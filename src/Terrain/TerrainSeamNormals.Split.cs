using System.Diagnostics;
using UnityEngine;

namespace OblaLin.Terrain
{
    internal static partial class TerrainSeamNormals
    {
        /// <summary>
        /// Adds one normals rebuild to the split of where the border-normal time goes: s_calls and
        /// s_ticks hold whole-tile rebuilds at [0] and [0..2], edge-ring rebuilds at [1] and [3..5]
        /// (normals, SetNormals, tangents). Once a minute the split goes to the Debug log and restarts.
        /// </summary>
        private static void Split(bool all, long normalsTicks, long setNormalsTicks, long tangentTicks)
        {
            int k = all ? 0 : 1;
            s_calls[k]++;
            s_ticks[k * 3] += normalsTicks;
            s_ticks[k * 3 + 1] += setNormalsTicks;
            s_ticks[k * 3 + 2] += tangentTicks;
            float now = Time.realtimeSinceStartup;
            // As with the queue report, the first call only arms the timer.
            if (s_nextSplitLog < 0f)
            {
                s_nextSplitLog = now + 60f;
                return;
            }
            if (now < s_nextSplitLog)
            {
                return;
            }
            s_nextSplitLog = now + 60f;
            double ms = 1000.0 / Stopwatch.Frequency;
            LogDebug(string.Format("[OblaLin] terrain crease split, last minute: {0} whole tile(s): normals {1:0.00} ms, SetNormals {2:0.00} ms, tangents {3:0.00} ms; "
                + "{4} edge ring(s): normals {5:0.00} ms, SetNormals {6:0.00} ms, tangents {7:0.00} ms",
                s_calls[0], s_ticks[0] * ms, s_ticks[1] * ms, s_ticks[2] * ms,
                s_calls[1], s_ticks[3] * ms, s_ticks[4] * ms, s_ticks[5] * ms));
            System.Array.Clear(s_ticks, 0, s_ticks.Length);
            System.Array.Clear(s_calls, 0, s_calls.Length);
        }
    }
}
