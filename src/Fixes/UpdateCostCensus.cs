/*
 * Times four of the game's per-frame methods, each with its own prefix/postfix pair, and logs what
 * they cost. A Timer adds up stopwatch ticks between Begin and End. Begin stamps a start only
 * while the setting is on, and End records nothing without that stamp. Tick runs from
 * MonoUpdaters.Update's postfix and counts distinct frames. Every 30 s it prints each timer along
 * with the WearUpdaterBudget counters, then clears all of them so the next window starts from
 * zero.
 */
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Diagnostic: what do the game's per-frame object loops cost? A prefix and a
    /// postfix time CreateDestroyObjects, WearNTearUpdater.Update, MonoUpdaters.Update
    /// and LateUpdate, and MonoUpdaters.Update's postfix prints one Debug line
    /// every 30 s. Behind its own setting, off by default: it costs a little each frame.
    /// </summary>
    [HarmonyPatch]
    internal static class UpdateCostCensus
    {
        internal static ConfigEntry<bool> On;
        private static bool s_liveHooked; // hook the toggle once

        private static Timer s_cdo, s_wnt, s_monoU, s_monoL;
        private static int s_lastFrame = -1, s_frames;
        private static float s_next;

        /// <summary>
        /// A struct held in static, non-readonly fields, so calls such as s_cdo.Begin() change the
        /// field itself and the sums build up across frames.
        /// </summary>
        private struct Timer
        {
            public long Start, Sum, Max;
            public int Calls;
            public void Begin() { Start = Stopwatch.GetTimestamp(); }
            public void End()
            {
                // A zero start means no Begin since the last End: either the setting was off when
                // the prefix ran, or End has already closed this call.
                if (Start == 0) return;
                long dt = Stopwatch.GetTimestamp() - Start;
                Start = 0;
                Sum += dt; Calls++;
                if (dt > Max) Max = dt;
            }
            public string Line(string name, int frames)
            {
                // Converts stopwatch ticks to milliseconds. For example, at 10,000,000 ticks per
                // second one tick is 0.0001 ms, so a Sum of 5,000,000 ticks over 1,000 frames
                // gives 0.5 ms/frame.
                double msPerTick = 1000.0 / Stopwatch.Frequency;
                // The first figure is per frame and the second is per call; they differ when a
                // method runs more or less than once a frame.
                return string.Format("{0} {1:0.000} ms/frame (avg {2:0.000}, max {3:0.00} ms, {4} calls)",
                    name, frames > 0 ? Sum * msPerTick / frames : 0, Calls > 0 ? Sum * msPerTick / Calls : 0, Max * msPerTick, Calls);
            }
            public void Clear() { Sum = Max = 0; Calls = 0; }
        }

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Debugging", "Update Cost Census", false,
                "Diagnostic: times the game's per-frame object loops (create/destroy, piece wear, MonoUpdaters) and prints a " +
                "Debug line every 30 s. Costs a little every frame. Takes effect at game start.");
        }

        // Patched whenever the setting exists; the hooks read it live, and a toggle
        // resets the timers and starts a fresh window.
        private static bool Prepare()
        {
            // Prepare can run more than once, so the flag keeps the change handler from being
            // subscribed twice.
            if (On != null && !s_liveHooked)
            {
                s_liveHooked = true;
                On.SettingChanged += delegate
                {
                    s_cdo.Clear(); s_wnt.Clear(); s_monoU.Clear(); s_monoL.Clear();
                    // Setting s_next to zero makes the next Tick print nothing and only open a
                    // fresh window.
                    s_frames = 0; s_next = 0f;
                    Plugin.Log.LogInfo("[OblaLin] Update Cost Census now "
                        + (On.Value ? "ON" : "OFF")
                        + ", applied live: " + (On.Value
                            ? "timers reset, a fresh 30 s window starts"
                            : "timers stop (one compare per hook)"));
                };
            }
            // Patches go in whenever the setting exists, even while it is off, so switching it on
            // later needs no repatching.
            return On != null;
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First + 1)] // outermost of the mods' prefixes (higher priority runs first)
        private static void CdoBegin() { if (On.Value) s_cdo.Begin(); }
        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last - 1)]
        private static void CdoEnd() { s_cdo.End(); }

        [HarmonyPatch(typeof(WearNTearUpdater), "Update")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First + 1)]
        private static void WntBegin() { if (On.Value) s_wnt.Begin(); }
        [HarmonyPatch(typeof(WearNTearUpdater), "Update")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last - 1)]
        private static void WntEnd() { s_wnt.End(); }

        [HarmonyPatch(typeof(MonoUpdaters), "Update")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First + 1)]
        private static void MonoUBegin() { if (On.Value) s_monoU.Begin(); }
        [HarmonyPatch(typeof(MonoUpdaters), "Update")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last - 1)]
        private static void MonoUEnd()
        {
            // End runs before the On check, so a Begin stamped just before a switch-off is still
            // closed and does not linger into a later call.
            s_monoU.End();
            if (!On.Value) return;
            Tick();
        }

        [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First + 1)]
        private static void MonoLBegin() { if (On.Value) s_monoL.Begin(); }
        [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last - 1)]
        private static void MonoLEnd() { s_monoL.End(); }

        private static void Tick()
        {
            int f = Time.frameCount;
            // Counts each frame once even if Update's postfix runs more than once in that frame,
            // so the per-frame average divides by real frames.
            if (f != s_lastFrame) { s_lastFrame = f; s_frames++; }   // frame ticks, not method calls
            float now = Time.realtimeSinceStartup;
            if (now < s_next) return;
            // On the first call, or after a toggle reset, s_next is zero, so nothing is printed
            // and the first 30 s window begins.
            if (s_next > 0f && s_frames > 0)
            {
                // Gives -1 when there is no scene instance.
                int inst = ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : -1;
                int pieces = WearNTear.GetAllInstances().Count;
                if (FfLog.DebugOn)
                Plugin.Log.LogDebug("[OblaLin] [UpdateCensus] 30 s over " + s_frames + " frames: "
                    + s_cdo.Line("CreateDestroyObjects", s_frames) + "; "
                    + s_wnt.Line("WearNTearUpdater.Update", s_frames) + "; "
                    + s_monoU.Line("MonoUpdaters.Update", s_frames) + "; "
                    + s_monoL.Line("MonoUpdaters.LateUpdate", s_frames)
                    + string.Format("; instances {0}, pieces {1}; cover spread {2}, ", inst, pieces,
                        PerfAbCommand.On("wearspread", WearUpdaterBudget.Spread) ? "on" : "off")
                    + string.Format("roof every 4 s {0}: passes {1}, ",
                        PerfAbCommand.On("wearcover", WearUpdaterBudget.RealCoverTime) ? "on" : "off",
                        WearUpdaterBudget.c_passes)
                    + string.Format("frames used {0}, calls {1}, biggest slice {2}, finished late {3}",
                        WearUpdaterBudget.c_framesUsed, WearUpdaterBudget.c_calls,
                        WearUpdaterBudget.c_maxSlice, WearUpdaterBudget.c_finishedLate));
            }
            s_cdo.Clear(); s_wnt.Clear(); s_monoU.Clear(); s_monoL.Clear();
            s_frames = 0;
            // The wear budget counters are cleared here too, so the figures they print cover the
            // same 30 s window as the timers.
            WearUpdaterBudget.c_framesUsed = WearUpdaterBudget.c_calls = WearUpdaterBudget.c_maxSlice = WearUpdaterBudget.c_passes = WearUpdaterBudget.c_finishedLate = 0;
            s_next = now + 30f;
        }
    }
}
