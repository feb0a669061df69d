/*
 * Times Unity's frame by its top-level PlayerLoop phases. Apply, called from Bind and on every
 * toggle change, runs Install or Uninstall. Install wraps the children of up to 16 phases in a
 * begin marker that stamps the start and an end marker that calls PhaseEnd, and the last marked
 * phase's end calls FrameEnd. FrameEnd folds each frame into the window totals, hands slow frames
 * to NoteSlow, and every 30 s calls Report, which logs and then clears the window through
 * ResetWindow. Uninstall strips every marker by its type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.LowLevel;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Measurement aid; Debugging. With the option on, a begin and an end marker are put around the systems of every
    /// top-level PlayerLoop phase; each stamps Stopwatch ticks. For each frame: per phase, the span between its two
    /// markers; "other" = frame - sum of phases. Every 30 s a report goes to the Debug log with the average and worst
    /// time per phase, plus a table of the slowest frames (over the slow-frame limit) with their worst phases and the
    /// FF hooks SelfCost recorded in that frame.
    /// </summary>
    internal static partial class PlayerLoopTiming
    {
        /// <summary>
        /// Toggling it calls Apply, which installs or removes the markers live.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read at every frame end, so a changed limit applies from the next frame; allowed range 5
        /// to 1000 ms.
        /// </summary>
        internal static ConfigEntry<float> SlowFrameMs;

        /// <summary>
        /// Phases past the 16th get no markers and their time falls into 'other'.
        /// </summary>
        private const int MaxPhases = 16;
        /// <summary>
        /// Slow is how many slowest frames a window keeps; Top is how many worst phases and hooks
        /// are stored per kept frame.
        /// </summary>
        private const int Slow = 8, Top = 3;
        private const double ReportSeconds = 30;

        /// <summary>
        /// Ticks to milliseconds: with a 10,000,000 Hz Stopwatch one tick is 0.0001 ms, so 330,000
        /// ticks read as 33 ms.
        /// </summary>
        private static readonly double s_toMs = 1000.0 / Stopwatch.Frequency;
        private static readonly string[] s_names = new string[MaxPhases];
        /// <summary>
        /// Per phase: s_begin is the pending start stamp (0 = none), s_frame the ticks of the
        /// current frame, s_sum and s_worst the window total and maximum.
        /// </summary>
        private static readonly long[] s_begin = new long[MaxPhases], s_frame = new long[MaxPhases], s_sum = new long[MaxPhases], s_worst = new long[MaxPhases];
        /// <summary>
        /// Delegates stored by phase index, the same ones placed in the marker systems by Install.
        /// </summary>
        private static readonly PlayerLoopSystem.UpdateFunction[] s_beginFn = new PlayerLoopSystem.UpdateFunction[MaxPhases], s_endFn = new PlayerLoopSystem.UpdateFunction[MaxPhases];
        private static bool s_installed;
        /// <summary>
        /// s_lastPhase is the index whose end marker closes the frame.
        /// </summary>
        private static int s_phases, s_lastPhase;
        /// <summary>
        /// s_lastFrameEnd of 0 means no frame has closed since Install, so the next close only sets
        /// the baseline.
        /// </summary>
        private static long s_lastFrameEnd, s_nextReport;
        private static long s_sumFrame, s_worstFrame, s_sumOther;
        private static int s_frames;

        // the worst-Slow frames of the window (frame number, total ticks, per frame the Top worst phases)
        private static readonly int[] s_slowFrameNo = new int[Slow];
        private static readonly long[] s_slowTotal = new long[Slow], s_slowOther = new long[Slow];
        /// <summary>
        /// Flat Slow-by-Top tables: slot s uses entries s*Top through s*Top+Top-1, and a phase
        /// index of -1 marks an empty entry.
        /// </summary>
        private static readonly int[] s_slowPhase = new int[Slow * Top];
        private static readonly long[] s_slowPhaseTicks = new long[Slow * Top];
        private static readonly string[] s_slowFf = new string[Slow * Top];
        private static readonly long[] s_slowFfTicks = new long[Slow * Top];
        /// <summary>
        /// Scratch buffers that SelfCost.TopInFrame fills before their values are copied into a
        /// slot.
        /// </summary>
        private static readonly string[] s_ffNames = new string[Top];
        private static readonly long[] s_ffTicks = new long[Top];
        /// <summary>
        /// s_slowCount counts every slow frame of the window; s_slowUsed how many slots hold one,
        /// at most Slow.
        /// </summary>
        private static int s_slowCount, s_slowUsed;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Debugging", "Frame Phase Timing", false,
                "Measuring aid (Debug log): times each part of Unity's frame (physics, scripts, rendering...) and lists the slowest frames of every 30 s with what took the time. Also lists, once at start, the other mods that change rendering code. Off = nothing installed, no cost. Leave off in play.");
            SlowFrameMs = c.Bind("Debugging", "Frame Phase Timing Slow Frame Ms", 33f,
                new ConfigDescription("With Frame Phase Timing on: a frame longer than this (milliseconds) goes into the slow-frame table.", new AcceptableValueRange<float>(5f, 1000f)));
            Enabled.SettingChanged += (_, __) => Apply();
            // Applies the saved value at start, so a config saved as on installs the markers at
            // once.
            Apply();
        }

        private static void Apply()
        {
            // s_installed is set only at the end of Install and cleared at the start of Uninstall;
            // an exception is logged as a warning instead of propagating.
            try { if (Enabled.Value) Install(); else Uninstall(); }
            catch (Exception e) { Plugin.Log.LogWarning("[OblaLin] [FramePhases] could not " + (Enabled.Value ? "install" : "remove") + " the phase markers: " + e.GetType().Name + ": " + e.Message); }
        }

        private static void Install()
        {
            // Without this guard a second call would wrap each phase in another pair of markers.
            if (s_installed) return;
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] top = root.subSystemList;
            if (top == null || top.Length == 0) { Plugin.Log.LogWarning("[OblaLin] [FramePhases] the PlayerLoop has no phases; not installed"); return; }
            int n = Math.Min(top.Length, MaxPhases);
            for (int i = 0; i < n; i++)
            {
                // A for-loop variable is one variable shared by all iterations, so lambdas
                // capturing i would all see n; k is new each time.
                int k = i; // closure capture
                s_names[i] = top[i].type != null ? top[i].type.Name : "phase" + i;
                s_beginFn[i] = () => { s_begin[k] = Stopwatch.GetTimestamp(); };
                // closing = END of the phase's own child systems = the span it contributes to the player loop
                s_endFn[i] = () => PhaseEnd(k);
                // A phase without children still gets both markers, so its span is only the
                // markers' own cost.
                PlayerLoopSystem[] subs = top[i].subSystemList ?? new PlayerLoopSystem[0];
                var ns = new PlayerLoopSystem[subs.Length + 2];
                // The marker type lets Uninstall find these systems again without holding
                // references to them.
                ns[0] = new PlayerLoopSystem { type = typeof(FfLoopMarker), updateDelegate = s_beginFn[i] };
                Array.Copy(subs, 0, ns, 1, subs.Length);
                ns[ns.Length - 1] = new PlayerLoopSystem { type = typeof(FfLoopMarker), updateDelegate = s_endFn[i] };
                // PlayerLoopSystem is a struct, so the change is made through the array element,
                // and root must get the array back before SetPlayerLoop.
                top[i].subSystemList = ns;
            }
            root.subSystemList = top;
            PlayerLoop.SetPlayerLoop(root);
            s_phases = n;
            s_lastPhase = n - 1;
            // Both tables are cleared so the first frame starts from zero rather than stamps from
            // an earlier install.
            Array.Clear(s_begin, 0, MaxPhases);
            Array.Clear(s_frame, 0, MaxPhases);
            ResetWindow();
            s_lastFrameEnd = 0;
            // The first report comes a full 30 s after install.
            s_nextReport = Stopwatch.GetTimestamp() + (long)(ReportSeconds * Stopwatch.Frequency);
            s_installed = true;
            var b = new StringBuilder("[OblaLin] [FramePhases] on: markers in ").Append(n).Append(" phase(s): ");
            for (int i = 0; i < n; i++) { if (i > 0) b.Append(", "); b.Append(s_names[i]); }
            b.Append(string.Format("; slow frame = over {0:0.#} ms; report at Debug every {1:0} s", SlowFrameMs.Value, ReportSeconds));
            Plugin.Log.LogInfo(b.ToString());
        }

        private static void Uninstall()
        {
            if (!s_installed) return;
            s_installed = false; // stop counting first; a marker still stamping [i] on the last frame is harmless
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] top = root.subSystemList;
            int removed = 0;
            if (top != null)
                for (int i = 0; i < top.Length; i++)
                {
                    PlayerLoopSystem[] subs = top[i].subSystemList;
                    if (subs == null) continue;
                    var keep = new List<PlayerLoopSystem>(subs.Length);
                    foreach (PlayerLoopSystem s in subs)
                    {
                        // Markers are recognised by type alone, so every FfLoopMarker system in
                        // any top-level phase is removed.
                        if (s.type == typeof(FfLoopMarker)) removed++; else keep.Add(s);
                    }
                    top[i].subSystemList = keep.ToArray();
                }
            root.subSystemList = top;
            PlayerLoop.SetPlayerLoop(root);
            Plugin.Log.LogInfo(string.Format("[OblaLin] [FramePhases] off: {0} marker(s) removed", removed));
        }

        /// <summary>
        /// A zero begin means the begin marker has not run since the last end, and then nothing is
        /// added.
        /// </summary>
        private static void PhaseEnd(int k)
        {
            long now = Stopwatch.GetTimestamp();
            if (s_begin[k] != 0) { s_frame[k] += now - s_begin[k]; s_begin[k] = 0; }
            // Only the last marked phase closes the frame, so the frame total runs from one of its
            // ends to the next.
            if (k == s_lastPhase) FrameEnd(now);
        }

        private static void FrameEnd(long now)
        {
            // After Uninstall a marker call still in flight changes no statistics.
            if (!s_installed) return;
            if (s_lastFrameEnd != 0)
            {
                // total spans two successive ends of the last marked phase; phases sums the marked
                // spans of this frame.
                long total = now - s_lastFrameEnd, phases = 0;
                for (int i = 0; i < s_phases; i++)
                {
                    long v = s_frame[i];
                    phases += v;
                    s_sum[i] += v;
                    if (v > s_worst[i]) s_worst[i] = v;
                }
                // Clamped so a phase sum above the frame span adds nothing negative to 'other'.
                long other = total - phases; if (other < 0) other = 0;
                s_sumFrame += total;
                s_sumOther += other;
                if (total > s_worstFrame) s_worstFrame = total;
                s_frames++;
                // With the default 33 ms and the frequency above, a frame of 330,000 ticks or more
                // is slow.
                if (total * s_toMs >= SlowFrameMs.Value) { s_slowCount++; NoteSlow(total, other); }
            }
            // Phase ticks restart at zero for the next frame; only the first s_phases entries are
            // ever written.
            Array.Clear(s_frame, 0, s_phases);
            s_lastFrameEnd = now;
            // The next report is scheduled from this frame's end, not from the previous deadline.
            if (now >= s_nextReport) { Report(); s_nextReport = now + (long)(ReportSeconds * Stopwatch.Frequency); }
        }

        // keeps the Slow worst frames; per kept frame the Top worst phase ticks (only when it gets in the window)
        private static void NoteSlow(long total, long other)
        {
            int slot;
            // While slots are free they fill in order; after that the slot with the smallest total
            // is replaced, and a frame no slower than it is dropped.
            if (s_slowUsed < Slow) slot = s_slowUsed++;
            else
            {
                slot = 0;
                for (int i = 1; i < Slow; i++) if (s_slowTotal[i] < s_slowTotal[slot]) slot = i;
                if (s_slowTotal[slot] >= total) return;
            }
            s_slowFrameNo[slot] = Time.frameCount;
            s_slowTotal[slot] = total;
            s_slowOther[slot] = other;
            // b is the slot's first entry in the flat tables.
            int b = slot * Top;
            // Cleared first so a reused slot keeps no phases or hooks from the frame it held
            // before.
            for (int j = 0; j < Top; j++) { s_slowPhase[b + j] = -1; s_slowPhaseTicks[b + j] = 0; s_slowFf[b + j] = null; s_slowFfTicks[b + j] = 0; }
            for (int i = 0; i < s_phases; i++)
            {
                long v = s_frame[i];
                // Insertion into a descending list of Top: phase ticks 5, 9, 2, 7 give 5, then 9
                // 5, then 9 5 2, then 7 pushes 5 down to 9 7 5. Zero-tick phases never enter,
                // leaving -1.
                if (v <= s_slowPhaseTicks[b + Top - 1]) continue;
                int j = Top - 1;
                while (j > 0 && s_slowPhaseTicks[b + j - 1] < v) { s_slowPhase[b + j] = s_slowPhase[b + j - 1]; s_slowPhaseTicks[b + j] = s_slowPhaseTicks[b + j - 1]; j--; }
                s_slowPhase[b + j] = i; s_slowPhaseTicks[b + j] = v;
            }
            // the FF hooks SelfCost recorded for this frame (none when nothing was recorded)
            int k = SelfCost.TopInFrame(Time.frameCount, s_ffNames, s_ffTicks);
            // Only as many entries as TopInFrame returns are copied, capped at Top; the rest stay
            // null.
            for (int i = 0; i < k && i < Top; i++) { s_slowFf[b + i] = s_ffNames[i]; s_slowFfTicks[b + i] = s_ffTicks[i]; }
        }

        private static void Report()
        {
            // With no counted frame since the last report nothing is logged, but the window is
            // still reset.
            if (s_frames > 0)
            {
                var b = new StringBuilder(256);
                b.Append(string.Format("[OblaLin] [FramePhases] last {0:0} s, {1} frame(s): frame avg {2:0.00} ms, worst {3:0.0} ms; per phase avg/worst ms: ",
                    ReportSeconds, s_frames, s_sumFrame * s_toMs / s_frames, s_worstFrame * s_toMs));
                for (int i = 0; i < s_phases; i++)
                    b.Append(s_names[i]).Append(' ').Append((s_sum[i] * s_toMs / s_frames).ToString("0.00")).Append('/').Append((s_worst[i] * s_toMs).ToString("0.0")).Append(", ");
                b.Append("other ").Append((s_sumOther * s_toMs / s_frames).ToString("0.00"));
                b.Append(string.Format("; {0} slow frame(s) over {1:0.#} ms", s_slowCount, SlowFrameMs.Value));
                Plugin.Log.LogDebug(b.ToString());
                if (s_slowUsed > 0)
                {
                    int[] order = new int[s_slowUsed];
                    for (int i = 0; i < s_slowUsed; i++) order[i] = i;
                    // Slot indices are sorted by descending total, so the table lists the slowest
                    // frame first.
                    Array.Sort(order, (x, y) => s_slowTotal[y].CompareTo(s_slowTotal[x]));
                    var sb = new StringBuilder(512);
                    sb.Append(string.Format("[OblaLin] [FramePhases] slow-frame table (slowest {0} of {1}):", s_slowUsed, s_slowCount));
                    foreach (int i in order)
                    {
                        int row = i * Top;
                        sb.Append("\n  frame ").Append(s_slowFrameNo[i]).Append(' ').Append((s_slowTotal[i] * s_toMs).ToString("0.0")).Append(" ms: ");
                        for (int j = 0; j < Top; j++)
                        {
                            // A -1 ends the row early when fewer than Top phases had ticks.
                            if (s_slowPhase[row + j] < 0) break;
                            if (j > 0) sb.Append(", ");
                            sb.Append(s_names[s_slowPhase[row + j]]).Append(' ').Append((s_slowPhaseTicks[row + j] * s_toMs).ToString("0.0"));
                        }
                        sb.Append(", other ").Append((s_slowOther[i] * s_toMs).ToString("0.0"));
                        // A null first hook means none were copied for this frame.
                        if (s_slowFf[row] == null) sb.Append(" | FF hooks: none recorded (Self Cost Census off, not started yet, or no FF hook ran)");
                        else
                        {
                            sb.Append(" | FF hooks: ");
                            for (int j = 0; j < Top && s_slowFf[row + j] != null; j++) { if (j > 0) sb.Append(", "); sb.Append(s_slowFf[row + j]).Append(' ').Append((s_slowFfTicks[row + j] * s_toMs).ToString("0.00")); }
                        }
                    }
                    Plugin.Log.LogDebug(sb.ToString());
                }
            }
            // Runs after every report, whether or not anything was logged.
            ResetWindow();
        }

        private static void ResetWindow()
        {
            // The slow-slot tables are left as they are; with s_slowUsed back at 0, NoteSlow
            // overwrites them.
            for (int i = 0; i < MaxPhases; i++) { s_sum[i] = 0; s_worst[i] = 0; }
            s_sumOther = s_worstFrame = s_sumFrame = 0;
            s_frames = s_slowCount = s_slowUsed = 0;
        }
    }
}
