using HarmonyLib;
using System.Diagnostics;
using UnityEngine;

namespace OblaLin.Fixes
{
    // On a dedicated server the game calls Resources.UnloadUnusedAssets every game hour (Game.CollectResources),
    // and the scan stalls the frame. While players are on, the periodic call is skipped, at most MaxSkips times
    // in a row; an empty server or the last allowed skip lets it run. Single player and clients are unchanged.
    [HarmonyPatch]
    internal static class AssetCleanupDefer
    {
        /// <summary>
        /// Allows three skipped hours in a row; the fourth periodic call always runs, so on a busy
        /// server the cleanup happens at least every fourth game hour.
        /// </summary>
        internal const int MaxSkips = 3;
        private static readonly Stopwatch s_watch = new Stopwatch();
        private static int s_skipped;

        [HarmonyPatch(typeof(Game), "CollectResourcesCheckPeriodic")]
        [HarmonyPrefix]
        private static bool PeriodicPrefix()
        {
            // A session override set with "fires_fix cleanup on|off" wins over the cfg value.
            if (!PerfAbCommand.On("cleanup", Plugin.DeferAssetCleanup)) return true;
            if (ZNet.instance == null || !ZNet.instance.IsDedicated()) return true;
            int players = ZNet.instance.GetPeerConnections();
            // An empty server or a used-up skip budget lets vanilla run, and the consecutive-skip
            // count starts over.
            if (players == 0 || s_skipped >= MaxSkips)
            {
                s_skipped = 0;
                return true;
            }
            s_skipped++;
            Plugin.Log.LogDebug("[OblaLin] hourly cleanup deferred: " + players + " player(s) on (" + s_skipped + "/" + MaxSkips + " skips; it runs at the next empty hour or after " + MaxSkips + " skips)");
            return false;
        }

        [HarmonyPatch(typeof(Game), "CollectResources")]
        [HarmonyPrefix]
        private static void CollectPrefix()
        {
            // Restarted here and stopped in the postfix, so it times only the vanilla call,
            // including one started by "fires_fix cleanup_now".
            s_watch.Restart();
        }

        [HarmonyPatch(typeof(Game), "CollectResources")]
        [HarmonyPostfix]
        private static void CollectPostfix()
        {
            s_watch.Stop();
            // A new call restarts the frame window, even if the previous one has not reported yet.
            FrameWatch.Begin(s_watch.Elapsed.TotalMilliseconds, ZNet.instance != null ? ZNet.instance.GetPeerConnections() : 0);
        }

        // what the call leaves behind for the frames after, to pair the numbers with a stutter
        [HarmonyPatch(typeof(Game), "Update")]
        [HarmonyPostfix]
        private static void GameUpdatePostfix()
        {
            FrameWatch.Tick();
        }

        private static class FrameWatch
        {
            private const int Frames = 5;
            private static readonly Stopwatch s_frame = new Stopwatch();
            private static int s_left;
            private static double s_callMs;
            private static double s_worstMs;
            private static int s_players;

            internal static void Begin(double callMs, int players)
            {
                s_callMs = callMs;
                s_players = players;
                s_worstMs = 0;
                s_left = Frames;
                s_frame.Restart();
            }

            internal static void Tick()
            {
                // Tick measures the gap between consecutive Game.Update postfixes; the first gap
                // runs from Begin to the first update.
                if (s_left <= 0) return;
                double ms = s_frame.Elapsed.TotalMilliseconds;
                if (ms > s_worstMs) s_worstMs = ms;
                s_frame.Restart();
                // Reports once, after the Frames-th frame, then stays idle until the next Begin.
                if (--s_left > 0) return;
                Plugin.Log.LogDebug("[OblaLin] hourly cleanup (UnloadUnusedAssets): the call took " + s_callMs.ToString("0.0") + " ms, the worst of the next " + Frames + " frames " + s_worstMs.ToString("0.0") + " ms, " + s_players + " player(s) on");
            }
        }
    }
}
