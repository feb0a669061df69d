/*
 * Reports which save step took long on the main thread. Six save-related methods each get a
 * priority-801 prefix that stores a Stopwatch timestamp in Harmony's __state, and a finalizer that
 * passes that timestamp and a step label to Done. Done writes a line when the step took 20 ms or
 * more, at Info for the first 30 lines of a session and at Debug after that. Start returns 0 while
 * the probe is off and Done ignores 0, so a step that began with the probe off is never reported.
 * Every finalizer returns the exception it received, so the probe leaves exception flow unchanged.
 */
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Each step of a save writes its line when it took long on the main thread, so a slow save names the step
    // the time went on.
    [HarmonyPatch]
    internal static class SaveStepProbe
    {
        internal static ConfigEntry<bool> On;

        // A step taking this long or more on the main thread prints its line.
        private const double SlowMs = 20.0;

        /// <summary>
        /// Just above Priority.First, so the start stamp is taken before other mods' prefixes and
        /// their time falls inside each measured step.
        /// </summary>
        private const int Outer = 801;

        /// <summary>
        /// Lines printed this session, which picks Info or Debug in Done.
        /// </summary>
        private static int s_said;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Debugging", "Slow Save Step Probe", false,
                "Diagnostic: any step of a world save that takes 20 ms or more on the main thread prints one line "
                + "naming it (disk check, character save, world snapshot, location / event data, save thread start). "
                + "Costs almost nothing.");
        }

        /// <summary>
        /// Example: a step finishing 45 ms after its stamp prints "45 ms" with the current frame
        /// number, while 19.9 ms prints nothing. Done also returns early if the probe was turned
        /// off before the step ended.
        /// </summary>
        private static void Done(string step, long t0)
        {
            if (t0 == 0 || On == null || !On.Value)
                return;
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            if (ms < SlowMs)
                return;
            string s = string.Format("[OblaLin] [SlowSave] {0}: {1:0} ms on the main thread (frame {2})",
                step, ms, Time.frameCount);
            if (s_said++ < 30)
                Plugin.Log.LogInfo(s);
            else
                Plugin.Log.LogDebug(s);
        }

        /// <summary>
        /// 0 marks "not timing", so Done can tell a stamp that was never taken from a real one.
        /// </summary>
        private static long Start()
        {
            if (On == null || !On.Value)
                return 0L;
            return Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(ZNet), "EnoughDiskSpaceAvailable")]
        [HarmonyPrefix, HarmonyPriority(Outer)]
        private static void DiskStart(out long __state) { __state = Start(); }
        /// <summary>
        /// A finalizer is used instead of a postfix, so a step that throws still has its time
        /// reported before the exception passes on.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "EnoughDiskSpaceAvailable")]
        [HarmonyFinalizer]
        private static System.Exception DiskEnd(System.Exception __exception, long __state)
        { Done("disk space check (ZNet.EnoughDiskSpaceAvailable)", __state); return __exception; }

        /// <summary>
        /// Same prefix and finalizer pairing as the disk check, here around the character profile
        /// save.
        /// </summary>
        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        [HarmonyPrefix, HarmonyPriority(Outer)]
        private static void CharStart(out long __state) { __state = Start(); }
        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        [HarmonyFinalizer]
        private static System.Exception CharEnd(System.Exception __exception, long __state)
        { Done("character save (Game.SavePlayerProfile)", __state); return __exception; }

        // This line covers the whole of ZNet.SaveWorld on the main thread, next to the per-step lines.
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        [HarmonyPrefix, HarmonyPriority(Outer)]
        private static void WorldStart(out long __state) { __state = Start(); }
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        [HarmonyFinalizer]
        private static System.Exception WorldEnd(System.Exception __exception, long __state)
        { Done("world save start, all of ZNet.SaveWorld", __state); return __exception; }

        /// <summary>
        /// The world snapshot, location, random-event and persistent-event steps below repeat the
        /// same pairing, and each uses its own label in the log line.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
        [HarmonyPrefix, HarmonyPriority(Outer)]
        private static void ZdoStart(out long __state) { __state = Start(); }
        [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
        [HarmonyFinalizer]
        private static System.Exception ZdoEnd(System.Exception __exception, long __state)
        { Done("world snapshot (ZDOMan.PrepareSave)", __state); return __exception; }

        [HarmonyPatch(typeof(ZoneSystem), "PrepareSave")]
        [HarmonyPrefix, HarmonyPriority(Outer)]
        private static void ZoneStart(out long __state) { __state = Start(); }
        [HarmonyPatch(typeof(ZoneSystem), "PrepareSave")]
        [HarmonyFinalizer]
        private static System.Exception ZoneEnd(System.Exception __exception, long __state)
        { Done("locations and keys (ZoneSystem.PrepareSave)", __state); return __exception; }

        [HarmonyPatch(typeof(RandEventSystem), "PrepareSave")]
        [HarmonyPrefix, HarmonyPriority(Outer)]
        private static void RandStart(out long __state) { __state = Start(); }
        [HarmonyPatch(typeof(RandEventSystem), "PrepareSave")]
        [HarmonyFinalizer]
        private static System.Exception RandEnd(System.Exception __exception, long __state)
        { Done("random events (RandEventSystem.PrepareSave)", __state); return __exception; }

        [HarmonyPatch(typeof(PersistentEventSystem), "PrepareSave")]
        [HarmonyPrefix, HarmonyPriority(Outer)]
        private static void PersStart(out long __state) { __state = Start(); }
        [HarmonyPatch(typeof(PersistentEventSystem), "PrepareSave")]
        [HarmonyFinalizer]
        private static System.Exception PersEnd(System.Exception __exception, long __state)
        { Done("persistent events (PersistentEventSystem.PrepareSave)", __state); return __exception; }
    }
}
