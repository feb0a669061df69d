using System;
using System.Diagnostics;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Spreads the once-a-second roof and ash check of every building piece over the frames of that
    /// second, within a per-frame budget. Optionally each check is given the real time since the last
    /// pass, so roofs are re-checked every 4 seconds as vanilla meant. One pass runs at a time.
    /// </summary>
    [HarmonyPatch]
    internal static class WearUpdaterBudget
    {
        internal static ConfigEntry<bool> Spread;
        internal static ConfigEntry<float> BudgetMs;
        internal static ConfigEntry<float> CatchUpMs;
        internal static ConfigEntry<bool> RealCoverTime;
        internal static ConfigEntry<float> HardCapMs;

        private static AccessTools.FieldRef<WearNTearUpdater, float> s_sleepUntil;
        private static AccessTools.FieldRef<WearNTearUpdater, float> s_sleepUntilNext;
        private static bool s_ready, s_broken;
        private static bool s_active;
        private static int s_cursor, s_passCount;
        /// <summary>
        /// -1 means no pass has started yet, so the first pass uses this frame's delta even with
        /// the 4 s fix on.
        /// </summary>
        private static float s_passDt, s_passEnd, s_lastPassStart = -1f;
        internal static int c_passes, c_framesUsed, c_calls, c_finishedLate, c_maxSlice;
        private static bool s_late;
        private static int s_lateTotal, s_minOnly;
        internal static int c_hardCapped;
        private static int s_hardCappedTotal;
        private static bool s_hardCapSaid;
        private static long s_coverTicks, s_ashTicks;
        private static double s_maxSliceMs;
        /// <summary>
        /// The property id is looked up once, so each pass can set the ash texture without a string
        /// lookup.
        /// </summary>
        private static readonly int s_ashTex = Shader.PropertyToID("_AshlandsWearTexture");
        private static readonly Stopwatch s_watch = new Stopwatch();

        internal static void Bind(ConfigFile c)
        {
            Spread = c.Bind("Performance", "Spread Piece Cover Checks", true,
                "The once-a-second roof and ash check of every building piece is spread over that second instead of one frame. Same checks, no 1 second hitch in big bases.");
            BudgetMs = c.Bind("Performance", "Piece Cover Check Budget Ms", 0.5f,
                new ConfigDescription("Extra milliseconds a frame the spread roof check may use beyond its even share (it always finishes within its second).",
                    new AcceptableValueRange<float>(0f, 4f)));
            CatchUpMs = c.Bind("Performance", "Piece Cover Catch-Up Ms", 2f,
                new ConfigDescription("When the spread roof check falls behind (a busy town), the most milliseconds a frame may spend catching up beyond its even share. It catches up over a few frames instead of in one long frame.",
                    new AcceptableValueRange<float>(0.5f, 16f)));
            HardCapMs = c.Bind("Performance", "Piece Cover Check Hard Cap Ms", 0f,
                new ConfigDescription("The most milliseconds one frame may spend on the spread roof and ash check, including its minimum share. What is left carries on next frame (every piece still gets its check). 0 = no cap on the minimum share (as before).",
                    new AcceptableValueRange<float>(0f, 50f)));
            RealCoverTime = c.Bind("Performance", "Piece Roof Check Every 4 Seconds", false,
                "Fix: vanilla meant to re-check each piece roof every 4 seconds but counts frame time once a second, so it re-checks every few minutes. On = every 4 seconds (roofs built in the rain protect sooner), but more roof checks while it rains.");
        }

        /// <summary>
        /// Patch init: accessors for the updater's two sleep timers. If they are missing, Prepare answers
        /// false and the patches are not applied (vanilla checks).
        /// </summary>
        private static bool Prepare()
        {
            try
            {
                s_sleepUntil = AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntil");
                s_sleepUntilNext = AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntilNext");
                s_ready = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[OblaLin] [WearSpread] WearNTearUpdater members changed on this game version (" + e.GetType().Name + "); vanilla piece checks unchanged");
                s_ready = false;
            }
            return s_ready;
        }

        /// <summary>Either the spread or the 4 s cover fix takes over the pass.</summary>
        private static bool Owns
        {
            get { return !s_broken && (PerfAbCommand.On("wearspread", Spread) || PerfAbCommand.On("wearcover", RealCoverTime)); }
        }

        /// <summary>
        /// Takes over the updater's pass when it is due. A pass still running at the next second is carried
        /// on when spreading; otherwise it is finished at once before the new pass starts.
        /// </summary>
        [HarmonyPatch(typeof(WearNTearUpdater), "UpdateWearNTear")]
        [HarmonyPrefix]
        private static bool UpdateWearNTearPrefix(WearNTearUpdater __instance, float deltaTime, float time)
        {
            if (!Owns) { s_active = false; return true; }
            FfMarkers.Ensure();
            using (FfMarkers.WearPass.Auto())
            {
                ref float next = ref s_sleepUntilNext(__instance);
                // The prefix acts only when the two sleep timers hold the same value. Otherwise it
                // returns true and the vanilla method runs this frame.
                if (!next.Equals(s_sleepUntil(__instance))) return true;
                try
                {
                    if (s_active && PerfAbCommand.On("wearspread", Spread))
                    {
                        // Still running last second's pass (a big town): no new pass; give this frame a slice.
                        next = time + 1f;
                        s_passEnd = next;
                        c_finishedLate++;
                        s_lateTotal++;
                        if (!s_late)
                        {
                            s_late = true;
                            Plugin.Log.LogInfo(string.Format("[OblaLin] [WearSpread] cover pass running late: {0} of {1} pieces left at the next second; carried over, never finished in one frame (late seconds so far {2}, c_finishedLate {3}, largest slice {4}, min-slice frames {5}; {6})", s_passCount - s_cursor, s_passCount, s_lateTotal, c_finishedLate, c_maxSlice, s_minOnly, SplitText()));
                        }
                        Slice(time, deltaTime);
                        return false;
                    }
                    // With spreading now off, a leftover pass is finished in full before the
                    // cursor is reset. It counts as a late finish.
                    if (s_active) { RunSlice(int.MaxValue, time); c_finishedLate++; }
                    if (s_late)
                    {
                        s_late = false;
                        Plugin.Log.LogInfo(string.Format("[OblaLin] [WearSpread] cover passes back on time (late seconds so far {0}, largest slice {1}, min-slice frames {2}; {3})", s_lateTotal, c_maxSlice, s_minOnly, SplitText()));
                    }
                    next = time + 1f;
                    Shader.SetGlobalTexture(s_ashTex, __instance.m_ashlandsWearTexture);
                    var all = WearNTear.GetAllInstances();
                    // With the 4 s fix each check gets the real time since the last pass start (at most
                    // 5 s) instead of this frame's delta.
                    s_passDt = PerfAbCommand.On("wearcover", RealCoverTime) && s_lastPassStart >= 0f ? Mathf.Clamp(time - s_lastPassStart, 0f, 5f) : deltaTime;
                    s_lastPassStart = time;
                    s_passEnd = next;
                    s_cursor = 0;
                    s_passCount = all.Count;
                    s_active = true;
                    c_passes++;
                    // Without spreading the whole pass runs in this frame, as vanilla does, but
                    // with s_passDt.
                    if (!PerfAbCommand.On("wearspread", Spread)) RunSlice(int.MaxValue, time);
                    else Slice(time, deltaTime);
                    return false;
                }
                catch (Exception e)
                {
                    Break(e);
                    // After Break, returning true lets the vanilla method run this same frame.
                    return true;
                }
            }
        }

        /// <summary>The per-frame continuation (Unity still calls Update every frame while a pass runs).</summary>
        [HarmonyPatch(typeof(WearNTearUpdater), "Update")]
        [HarmonyPrefix]
        private static void UpdatePrefix()
        {
            if (!s_active) return;
            // If both options are switched off mid-pass, the rest of the pass is dropped and
            // vanilla takes over.
            if (!Owns) { s_active = false; return; }
            FfMarkers.Ensure();
            using (FfMarkers.WearSlice.Auto())
            {
                try
                {
                    // When headroom refuses, only the minimum share runs, with no extra budget.
                    Slice(Time.time, Time.deltaTime, FrameHeadroom.MayRun("cover"));
                }
                catch (Exception e)
                {
                    Break(e);
                }
            }
        }

        /// <summary>
        /// One frame's worth: an even share of what is left over the rest of the second (never more than a
        /// frame's share of the whole pass), stopped early at the hard cap if one is set, then more pieces
        /// within the frame's extra budget when allowed.
        /// </summary>
        private static void Slice(float time, float dt, bool extra = true)
        {
            int remaining = s_passCount - s_cursor;
            if (remaining <= 0) { s_active = false; return; }
            float left = s_passEnd - time;
            // The pass is catching up when the second's end falls within this frame.
            bool catching = left <= dt;
            // This is a frame's share of the whole pass. For example, 3000 pieces at dt 0.02 gives
            // 60. dt is floored at 1 ms, so a zero delta still moves at least 3 pieces in that
            // example.
            int target = Math.Max(1, Mathf.CeilToInt(s_passCount * Mathf.Max(dt, 0.001f)));
            // Catching up: a frame's share of the whole pass; otherwise an even share of what is left.
            int baseN = catching ? Mathf.Min(remaining, target) : Mathf.Min(Mathf.Max(1, Mathf.CeilToInt(remaining * (dt / left))), target);
            c_framesUsed++;
            s_watch.Reset();
            s_watch.Start();          // slice time = this same stopwatch's delta
            int n = 0;
            float cap = HardCapMs != null ? HardCapMs.Value : 0f;
            if (cap <= 0f)
            {
                // No cap: the minimum share always runs.
                n = RunSlice(baseN, time);
            }
            else
            {
                // The pieces run in batches of 32, so the cap is checked between batches and one
                // batch may run past it.
                while (s_active && n < baseN && s_watch.Elapsed.TotalMilliseconds < cap)
                {
                    n += RunSlice(Math.Min(32, baseN - n), time);
                }
                // A frame is counted as hard-capped only if pieces of its minimum share were left
                // for a later frame.
                if (s_active && n < baseN) { c_hardCapped++; s_hardCappedTotal++; }
            }
            if (extra)
            {
                // The stopwatch has run since the slice began, so the minimum share already counts
                // against the returned budget.
                double budget = FrameHeadroom.Take("cover", catching ? CatchUpMs.Value : BudgetMs.Value, false);
                while (s_active && budget > 0 && s_watch.Elapsed.TotalMilliseconds < budget)
                {
                    n += RunSlice(32, time);
                }
            }
            else s_minOnly++;      // headroom allowed the minimum share only
            s_watch.Stop();
            // FrameHeadroom is told the whole slice's ticks, minimum share included.
            FrameHeadroom.Used("cover", s_watch.ElapsedTicks);
            if (n > c_maxSlice) c_maxSlice = n;
            if (s_hardCappedTotal > 0 && !s_hardCapSaid)
            {
                s_hardCapSaid = true;
                Plugin.Log.LogInfo(string.Format("[OblaLin] [WearSpread] hard cap (0.1.181): a frame's cover share stopped at {0:0.#} ms with pieces left; carried to the next frame (worst frame slice so far {1:0.0} ms; {2})", HardCapMs.Value, s_maxSliceMs, SplitText()));
            }
            double ms = s_watch.Elapsed.TotalMilliseconds;
            if (ms > s_maxSliceMs) s_maxSliceMs = ms;
        }

        /// <summary>Where the pass spends its time.</summary>
        private static string SplitText()
        {
            double per = 1000.0 / Stopwatch.Frequency;
            return string.Format("time so far: UpdateCover {0:0} ms, UpdateAshlandsMaterialValues {1:0} ms; worst frame slice {2:0.0} ms", s_coverTicks * per, s_ashTicks * per, s_maxSliceMs);
        }

        /// <summary>Runs the checks of up to n more pieces of the pass, read from the live piece list.</summary>
        private static int RunSlice(int n, float time)
        {
            var all = WearNTear.GetAllInstances();
            int start = s_cursor;
            // The range is bounded by the pass size taken at start and by the live list, which may
            // have shrunk since.
            int stop = Math.Min(Math.Min(start + n, s_passCount), all.Count);
            // If the live list now ends at or before the cursor, the pass is over.
            if (stop <= start) { s_cursor = s_passCount; s_active = false; return 0; }
            long ta = Stopwatch.GetTimestamp();
            for (int i = start; i < stop; i++)
            {
                var piece = all[i];
                // Cover is checked only for enabled pieces, while the ash update below runs for
                // every non-null piece.
                if (piece != null && piece.enabled) piece.UpdateCover(s_passDt);
            }
            long tb = Stopwatch.GetTimestamp();
            // The ash updates run as a second loop over the same range, so the two costs are timed
            // separately.
            for (int i = start; i < stop; i++)
            {
                var piece = all[i];
                if (piece != null) piece.UpdateAshlandsMaterialValues(time);
            }
            long tc = Stopwatch.GetTimestamp();
            s_coverTicks += tb - ta;
            s_ashTicks += tc - tb;
            int actual = stop - start;
            // When the live list runs out before s_passCount, the cursor jumps to the end so the
            // pass finishes.
            s_cursor = stop >= all.Count ? s_passCount : stop;
            c_calls += actual;
            if (s_cursor >= s_passCount) s_active = false;
            return actual;
        }

        private static void Break(Exception ex)
        {
            // s_broken makes Owns false for the rest of the session, so vanilla runs from here on.
            s_broken = true;
            s_active = false;
            Plugin.Log.LogError("[OblaLin] [WearSpread] turned off for this session after an error (vanilla piece checks run; cfg untouched): " + ex);
        }
    }
}
