using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // The objects seen from afar in the ring of world sectors around you are created with a
    // per-frame time budget taken from the shared pool (FrameHeadroom "distant"): once the
    // frame's distant creations used it up, the rest of the distant list waits for the next
    // frame. The first distant object of a frame always goes. Near objects are never held.
    // The distant list is the one CreateObjects ends up with after every other prefix
    // (DungeonInteriorHold's filters run first), so their filtering stands.
    [HarmonyPatch]
    internal static class DistantRingBudget
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> BudgetMs;

        private static List<ZDO> s_distant;
        private static bool s_inDistant;
        private static int s_frame = -1;
        private static float s_allowMs;
        private static double s_frameMs;
        private static int s_created, s_held;
        private static float s_nextLog;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Performance", "Spread Distant Object Creation", true,
                "When many far-away objects (those seen from a distance) load at once, create them over a few frames instead of all in one (less hitching when arriving or flying in).");
            BudgetMs = config.Bind("Performance", "Distant Object Budget Ms", 2f,
                new ConfigDescription("With Spread Distant Object Creation on: milliseconds of distant object creation per frame before the rest wait a frame.",
                    new AcceptableValueRange<float>(0.5f, 20f)));
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Begin(List<ZDO> currentDistantObjects)
        {
            s_distant = null;
            if (Enabled == null || !Enabled.Value || Player.m_localPlayer == null) return;
            s_distant = currentDistantObjects;
            int frame = Time.frameCount;
            if (frame == s_frame) return;
            s_frame = frame;
            s_frameMs = 0;
            s_created = s_held = 0;
            s_allowMs = FrameHeadroom.Take("distant", BudgetMs.Value, true);
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))]
        [HarmonyFinalizer]
        private static Exception End(Exception __exception)
        {
            s_distant = null;
            s_inDistant = false;
            if (s_held > 0) BurstLog();
            return __exception;
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
        [HarmonyPrefix]
        private static void SortedBegin(List<ZDO> currentNearObjects)
        {
            // Only the pass over the distant list is budgeted.
            s_inDistant = s_distant != null && currentNearObjects == s_distant;
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
        [HarmonyFinalizer]
        private static Exception SortedEnd(Exception __exception)
        {
            s_inDistant = false;
            return __exception;
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) })]
        [HarmonyPrefix]
        private static bool CreatePrefix(ZDO zdo, ref GameObject __result, out long __state)
        {
            __state = 0;
            if (!s_inDistant || zdo == null || zdo.Created) return true;
            if (s_created > 0 && s_frameMs >= s_allowMs)
            {
                // Left uncreated: the next frame's pass finds it again.
                s_held++;
                __result = null;
                return false;
            }
            __state = Stopwatch.GetTimestamp();
            return true;
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) })]
        [HarmonyPostfix]
        private static void CreatePostfix(long __state)
        {
            if (__state == 0) return;
            long ticks = Stopwatch.GetTimestamp() - __state;
            FrameHeadroom.Used("distant", ticks);
            s_frameMs += ticks * 1000.0 / Stopwatch.Frequency;
            s_created++;
        }

        private static void BurstLog()
        {
            FfMarkers.Ensure();
            using (FfMarkers.CreateDistantLog.Auto())
            {
                float now = Time.unscaledTime;
                if (now < s_nextLog || !FfLog.DebugOn) return;
                s_nextLog = now + 10f;
                Plugin.Log.LogDebug($"[OblaLin] distant objects: burst cut at {s_created} created ({s_frameMs:0.0} ms of {s_allowMs:0.0} ms), {s_held} wait for the next frame (logged at most every 10 s)");
            }
        }
    }
}
