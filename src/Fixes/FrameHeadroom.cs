using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Shared per-frame time budget for OblaLin, EBM and FGN (each ships its
    // own copy: the three mods do not depend on one another). Three parts:
    //
    //   1. The pool. Each worker keeps its configured key amount, but every
    //      worker that runs in a frame draws from one per-frame pool sized from
    //      the measured headroom (0.9 of it, divided by the number of these mods
    //      loaded, capped at half the target), so the mods' work no longer
    //      stacks into one frame. A worker that uses less leaves the rest in the
    //      pool for the others.
    //   2. The slot rule. On a tight frame the deferrable work runs only on the
    //      frame where Time.frameCount % 3 is the mod's slot (0 for EBM, 1 for
    //      OblaLin, 2 for FGN), so each mod spreads over different frames
    //      instead of stacking into one.
    //   3. The floor. The pool never drops below the mod's configured floor, so
    //      a worker never starves on an over-target frame.
    //
    // The headroom is the target frame time minus the frame's other work: the
    // previous frame's measured time minus this mod's own reported spans. The
    // frame time is the unscaled delta time, or, with the BusyWindow measure on,
    // the main-thread span from a host sorted before every FixedUpdate and
    // Update of a frame to the end of that frame (the last LateUpdate on a
    // dedicated server), so a vsync or frame-cap wait is not counted as work.
    // Where the previous frame did not report its end, the delta time stands.
    internal static class FrameHeadroom
    {
        // API version: bump when the contract (Take, Target, Tight, ...) changes,
        // so a newer consumer can detect an older bundled copy by sibling reflection.
        public const int Version = 2;

        private const float SpikeMinMs = 8f;
        private const float ShareTotal = 0.9f;
        private const float CapShare = 0.5f;
        private const float ServerTickMs = 20f;
        private const float ReportSeconds = 30f;
        private const float DeferrableShare = 0.5f;
        private const int BackoffFrames = 3;
        private const int Slots = 3;

        // Guids of the mods that may ship a copy of this class. Counted at the
        // first measured frame, once every mod has loaded: the pool is shared
        // among the number loaded.
        private static readonly string[] Guids =
        {
            "com.Fire.FiresEasyBakeMeshes",
            "com.Fire.OblaLin",
            "com.Fire.FiresGhettoNetworkMod",
        };

        /// <summary>
        /// These defaults let the class run unconfigured: pool, parity and BusyWindow are off, and
        /// logs are dropped.
        /// </summary>
        private static string s_mod = "?";
        private static float s_floorMs = 0.5f;
        private static Func<bool> s_poolOn = () => false;
        private static Func<bool> s_parityOn = () => false;
        private static Func<bool> s_busyOn = () => false;
        private static Action<string> s_debug = _ => { };
        private static Action<string> s_info = _ => { };

        /// <summary>Hook the mod's bound config entries into the bundled copy (call from Awake; every mod binds "Budget Pool", "Budget Parity" and "Budget Busy Window Measure" under Performance):
        /// mod is the log prefix, slot the rolled parity slot (EBM 0, OblaLin 1, FGN 2), floorMs the pool's floor, poolOn the "Budget Pool" bool, parityOn the "Budget Parity" bool,
        /// busyOn the "Budget Busy Window Measure" bool, debug the debug log sink, info the info log sink.</summary>
        public static void Configure(string mod, int slot, float floorMs, Func<bool> poolOn, Func<bool> parityOn, Func<bool> busyOn, Action<string> debug, Action<string> info)
        {
            s_mod = mod;
            // Clamped to 0..2 to match the Time.frameCount % 3 test in MayRun.
            s_slot = Mathf.Clamp(slot, 0, Slots - 1);
            // The floor is at least 0.1 ms, so a configured 0 or a negative value still leaves
            // every worker a share.
            s_floorMs = Mathf.Max(0.1f, floorMs);
            // A null argument keeps the callback already set.
            s_poolOn = poolOn ?? s_poolOn;
            s_parityOn = parityOn ?? s_parityOn;
            s_busyOn = busyOn ?? s_busyOn;
            s_debug = debug ?? s_debug;
            s_info = info ?? s_info;
        }

        private static int s_slot;
        /// <summary>
        /// -1 means no frame has rolled yet, so the first Roll has nothing to close.
        /// </summary>
        private static int s_frame = -1;
        private static float s_target = 16.7f;
        private static int s_siblings;
        private static float s_otherAvg = -1f;
        private static float s_frameAvg = -1f;
        private static int s_backoff;
        private static float s_headroom;
        /// <summary>
        /// Before the first roll the pool is unlimited.
        /// </summary>
        private static float s_pool = float.MaxValue;
        private static float s_poolLeft = float.MaxValue;
        private static long s_ownTicks;
        private static bool s_tight;
        private static bool s_server;
        private static long s_busyStart;
        private static long s_busyEnd;
        private static long s_busySpan;
        private static int s_busyFrame = -1;
        private static int s_busyDoneFrame = -1;
        private static BusyHost s_host;
        private static bool s_saidBusy;
        private static bool s_saidTight;
        // Report window (30 s): frame counts, headroom/other averages, spikes,
        // parity skips, and per-worker totals.
        private static int r_frames;
        private static double r_other;
        private static double r_headroom;
        private static double r_headroomMin = double.MaxValue;
        private static double r_pool;
        private static int r_tight;
        private static int r_skipped;
        private static int r_spikes;
        private static double r_used;
        private static double r_worstMs;
        private static int r_worstFrame;
        private static string r_worstSplit = "";
        // Per-worker time, with this frame's share for the worst-frame split.
        private static readonly Dictionary<string, Stat> s_stats = new Dictionary<string, Stat>();
        private sealed class Stat
        {
            public long Ticks;       // window total
            public long FrameTicks;  // this frame, reset per frame
            public double WorstMs;
            public int Cuts;         // takes that came back short
            public int Skipped;      // parity skips
        }
        private static float r_next;

        /// <summary>The frame's target in milliseconds: the server tick on a dedicated server, else the vsync interval,
        /// else the target frame rate, else the display refresh (at most 30 Hz's frame time).</summary>
        public static float TargetMs()
        {
            if (s_server) return ServerTickMs;
            if (QualitySettings.vSyncCount > 0)
            {
                int r = Screen.currentResolution.refreshRate;
                // Example: vSyncCount 2 on a 60 Hz display gives 33.3 ms. A refresh rate of 0
                // falls through to the next rule.
                if (r > 0) return 1000f * QualitySettings.vSyncCount / r;
            }
            int t = Application.targetFrameRate;
            // The default targetFrameRate of -1 means no cap and falls through.
            if (t > 0) return 1000f / t;
            int hz = Screen.currentResolution.refreshRate;
            if (hz <= 0) return 16.7f;
            // Refresh is floored at 30 Hz, so the target is at most 33.3 ms. A 144 Hz display
            // gives 6.9 ms.
            return 1000f / Mathf.Max(30, hz);
        }

        /// <summary>True on a frame whose headroom is short: the deferrable workers then run on their parity slot only.</summary>
        public static bool Tight
        {
            // Every public member calls Roll, so the first call in a frame rolls it. No per-frame
            // hook of its own is needed.
            get { Roll(); return s_tight; }
        }

        /// <summary>The current frame's headroom in milliseconds (0 on an over-target or spiked frame).</summary>
        public static float HeadroomMs
        {
            get { Roll(); return s_headroom; }
        }

        /// <summary>The current frame's remaining pool in milliseconds (unlimited while the Budget Pool setting is off).</summary>
        public static float PoolLeftMs
        {
            // Clamped at 0 because Used can drive s_poolLeft negative when a worker overruns its
            // take.
            get { Roll(); return s_poolOn() ? Mathf.Max(0f, s_poolLeft) : float.MaxValue; }
        }

        /// <summary>The pool's share for one pass: the worker's configured amount <paramref name="keyMs"/>, capped by what the
        /// frame still has left. Deferrable workers pass essential: false and may take only half of what is left.</summary>
        public static float Take(string worker, float keyMs, bool essential = true)
        {
            Roll();
            if (!s_poolOn()) return keyMs;
            float left = Mathf.Max(0f, s_poolLeft);
            // Example: 3 ms left and a 2 ms key gives 2 ms to an essential worker but 1.5 ms to a
            // deferrable one.
            if (!essential) left *= DeferrableShare;
            float take = Mathf.Min(keyMs, left);
            // Counted as a cut even when the take comes back as 0.
            if (take < keyMs) StatOf(worker).Cuts++;
            return take;
        }

        /// <summary>A worker reports how long its main-thread part ran: the pool is decremented by what the workers
        /// actually used, and the time is left out of the frame's other work.</summary>
        public static void Used(string worker, long ticks)
        {
            Roll();
            if (ticks <= 0) return;
            // Summed for the frame. The next Roll subtracts it from the measured frame time, so
            // the mod's own work is not counted as other work.
            s_ownTicks += ticks;
            float ms = (float)(ticks * 1000.0 / Stopwatch.Frequency);
            s_poolLeft -= ms;
            Stat st = StatOf(worker);
            st.Ticks += ticks;
            st.FrameTicks += ticks;
            if (ms > st.WorstMs) st.WorstMs = ms;
        }

        /// <summary>Parity, independent of the pool: on a tight frame only the parity-slot worker may run its
        /// deferrable work, the others skip it this frame on purpose (counted in the report).</summary>
        public static bool MayRun(string worker)
        {
            Roll();
            // With slot 1, deferrable work on a tight frame runs on frames 1, 4, 7 and so on. With
            // parity off or a loose frame it always runs.
            if (!s_parityOn() || !s_tight || (Time.frameCount % Slots) == s_slot)
                return true;
            StatOf(worker).Skipped++;
            r_skipped++;
            return false;
        }

        private static Stat StatOf(string worker)
        {
            Stat st;
            if (!s_stats.TryGetValue(worker, out st))
                s_stats[worker] = st = new Stat();
            return st;
        }

        private static void Roll()
        {
            int frame = Time.frameCount;
            if (frame == s_frame) return;
            // Must run before s_ownTicks is reset below, because CloseFrame reads the closing
            // frame's own time from it.
            if (s_frame >= 0) CloseFrame();
            s_frame = frame;

            // Counted only on the first roll. A count of 0 becomes 1 so the pool division below
            // stays finite. s_server is decided here once, and must be set before the hosts are
            // created.
            if (s_siblings == 0)
            {
                foreach (string g in Guids)
                    if (Chainloader.PluginInfos.ContainsKey(g)) s_siblings++;
                if (s_siblings == 0) s_siblings = 1;
                s_server = ZNet.instance != null && ZNet.instance.IsDedicated();
            }

            s_target = TargetMs();
            float dtMs = Time.unscaledDeltaTime * 1000f;
            float ownMs = (float)(s_ownTicks * 1000.0 / Stopwatch.Frequency);
            s_ownTicks = 0;

            // The BusyWindow measure: stamp frames with main-thread executions,
            // and time from the frame's early stamp to its end-of-frame stamp.
            // A vsync wait (and an fps cap) sits after the stamps of a frame, so
            // the busy span is the main thread's actual work; where a frame did
            // not report (s_busyDoneFrame stale), the hard measure stands.
            if (s_busyOn())
            {
                if (s_host == null)
                {
                    GameObject go = new GameObject("FrameHeadroom_" + s_mod) { hideFlags = HideFlags.HideAndDontSave };
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    // AddComponent calls OnEnable at once, and OnEnable reads s_server, so
                    // s_server has to be set first.
                    s_host = go.AddComponent<BusyHost>();
                    // On a dedicated server the end of the frame is marked by a
                    // second host sorted after every other LateUpdate.
                    if (s_server)
                        go.AddComponent<BusyEndHost>();
                }
                // The busy span is used only when the previous frame's end stamp arrived and
                // follows its start. Otherwise the delta time stands.
                if (s_busyDoneFrame == frame - 1 && s_busySpan > 0)
                {
                    dtMs = (float)(s_busySpan * 1000.0 / Stopwatch.Frequency);
                    if (!s_saidBusy)
                    {
                        s_saidBusy = true;
                        string onDed = s_server ? ", server: ends at the last LateUpdate" : "";
                        s_info($"[Budget] {s_mod}: frame measure = BusyWindow (main-thread span; vsync / frame-cap wait excluded" + onDed + $"); target {s_target:0.0} ms");
                    }
                }
            }

            float other = Mathf.Max(0f, dtMs - ownMs);
            // A spike is a frame over 8 ms and more than twice the average, e.g. 25 ms against a
            // 10 ms average. The backoff decrement just below leaves headroom at 0 on this roll
            // and the next.
            if (s_frameAvg > 0f && dtMs > SpikeMinMs && dtMs > 2f * s_frameAvg) { r_spikes++; s_backoff = BackoffFrames; }
            // Exponential average with a weight of 0.2. The first frame seeds it.
            if (s_otherAvg < 0f) s_otherAvg = other; else s_otherAvg += 0.2f * (other - s_otherAvg);
            // Input is capped at 4× the average, so one long hitch moves it only so far: 10 ms
            // average and a 100 ms frame give 13 ms.
            if (s_frameAvg < 0f) s_frameAvg = dtMs; else s_frameAvg += 0.1f * (Mathf.Min(dtMs, 4 * s_frameAvg) - s_frameAvg);
            if (s_backoff > 0) s_backoff--;

            s_headroom = s_backoff > 0 ? 0f : Mathf.Max(0f, s_target - s_otherAvg);
            // Tight below max(2, a quarter of the target): 4.2 ms at 16.7 ms, 2 ms at 6.9 ms.
            s_tight = s_headroom < Mathf.Max(2f, 0.25f * s_target);
            // Example: 16.7 ms target and 10 ms other work give 6.7 ms headroom. Times 0.9 over 3
            // mods that is about 2.0 ms, kept between the floor and 8.35 ms.
            s_pool = s_poolOn() ? Mathf.Clamp(s_headroom * ShareTotal / s_siblings, s_floorMs, CapShare * s_target) : float.MaxValue;
            s_poolLeft = s_pool;
            if (s_tight && !s_saidTight)
            {
                s_saidTight = true;
                s_info($"[Budget] {s_mod}: first tight frame (headroom {s_headroom:0.0} ms under target {s_target:0.0} ms; other work {s_otherAvg:0.0} ms); parity slot {s_slot} {(s_parityOn() ? "on" : "off")}, pool {(s_poolOn() ? s_pool.ToString("0.0") + " ms" : "off")}");
            }

            r_frames++;
            r_other += s_otherAvg;
            r_headroom += s_headroom;
            if (s_headroom < r_headroomMin) r_headroomMin = s_headroom;
            if (s_poolOn()) r_pool += s_pool;
            if (s_tight) r_tight++;
            float now = Time.realtimeSinceStartup;
            // The first roll only arms the report timer.
            if (r_next == 0f) { r_next = now + ReportSeconds; return; }
            if (now >= r_next) Report(now);
        }

        private static void CloseFrame()
        {
            double ms = s_ownTicks * 1000.0 / Stopwatch.Frequency;
            r_used += ms;
            if (ms > r_worstMs)
            {
                r_worstMs = ms;
                r_worstFrame = s_frame;
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, Stat> kv in s_stats)
                    if (kv.Value.FrameTicks > 0)
                        sb.Append(sb.Length > 0 ? ", " : "").Append(kv.Key).Append(' ')
                          .Append((kv.Value.FrameTicks * 1000.0 / Stopwatch.Frequency).ToString("0.00"));
                r_worstSplit = sb.ToString();
            }
            // Cleared after the worst-frame split is built, ready for the next frame.
            foreach (KeyValuePair<string, Stat> kv in s_stats)
                kv.Value.FrameTicks = 0;
        }

        private static void Report(float now)
        {
            // Rearmed even when there is nothing to report.
            r_next = now + ReportSeconds;
            if (r_frames == 0) return;
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, Stat> kv in s_stats)
            {
                // Idle workers are left out of the line but stay in s_stats.
                if (kv.Value.Ticks <= 0 && kv.Value.Cuts == 0 && kv.Value.Skipped == 0) continue;
                sb.Append(sb.Length > 0 ? ", " : "").Append(kv.Key).Append(' ')
                  .Append((kv.Value.Ticks * 1000.0 / Stopwatch.Frequency / r_frames).ToString("0.00"))
                  .Append(" avg / ").Append(kv.Value.WorstMs.ToString("0.0")).Append(" worst");
                if (kv.Value.Cuts > 0) sb.Append($" ({kv.Value.Cuts} cut)");
                if (kv.Value.Skipped > 0) sb.Append($" ({kv.Value.Skipped} parity-skipped)");
            }
            s_debug($"[Budget] {s_mod} last {ReportSeconds:0} s: frames {r_frames}, target {s_target:0.0} ms, other avg {r_other / r_frames:0.0} ms, headroom avg {r_headroom / r_frames:0.0} ms (min {r_headroomMin:0.0}), "
                + $"pool {(s_poolOn() ? (r_pool / r_frames).ToString("0.0") + " ms avg" : "off")}, used avg {r_used / r_frames:0.00} ms / worst {r_worstMs:0.0} ms at frame {r_worstFrame} ({r_worstSplit}); "
                + $"tight frames {r_tight} (parity skipped {r_skipped}), spikes {r_spikes}, measure {(s_busyOn() ? "BusyWindow" : "DeltaTime")}, share 1/{s_siblings}, slot {s_slot}; workers: {sb}");
            // The window totals reset. Worker entries are kept and zeroed.
            r_frames = r_spikes = r_tight = r_skipped = 0;
            r_worstMs = r_used = r_pool = r_headroom = r_other = 0;
            r_headroomMin = double.MaxValue;
            r_worstSplit = "";
            foreach (KeyValuePair<string, Stat> kv in s_stats)
            {
                kv.Value.Ticks = 0;
                kv.Value.WorstMs = 0;
                kv.Value.Cuts = kv.Value.Skipped = 0;
            }
        }

        // Runs first on the frame (DefaultExecutionOrder int.MinValue): its
        // first FixedUpdate or Update of a frame starts the busy span.
        [DefaultExecutionOrder(int.MinValue)]
        private sealed class BusyHost : MonoBehaviour
        {
            private void OnEnable()
            {
                // Clients mark the frame's end with WaitForEndOfFrame. On a server, BusyEndHost
                // marks it instead.
                if (!s_server) StartCoroutine(EndOfFrame());
            }
            private void FixedUpdate() { Stamp(); }
            private void Update() { Stamp(); }
            private void Stamp()
            {
                int f = Time.frameCount;
                // FixedUpdate can run zero or several times in a frame. Only the first stamp of a
                // frame counts.
                if (f != s_busyFrame) { s_busyFrame = f; s_busyStart = Stopwatch.GetTimestamp(); }
            }
            private System.Collections.IEnumerator EndOfFrame()
            {
                var w = new WaitForEndOfFrame();
                while (true)
                {
                    yield return w;
                    s_busyEnd = Stopwatch.GetTimestamp();
                    s_busySpan = s_busyFrame == Time.frameCount ? s_busyEnd - s_busyStart : 0;
                    // The next frame's Roll accepts this only when it equals its own frame minus
                    // 1.
                    s_busyDoneFrame = Time.frameCount;
                }
            }
        }
        /// <summary>
        /// Order 32000 puts this LateUpdate after scripts with a lower execution order.
        /// </summary>
        [DefaultExecutionOrder(32000)]
        private sealed class BusyEndHost : MonoBehaviour
        {
            private void LateUpdate()
            {
                s_busyEnd = Stopwatch.GetTimestamp();
                s_busySpan = s_busyFrame == Time.frameCount ? s_busyEnd - s_busyStart : 0;
                s_busyDoneFrame = Time.frameCount;
            }
        }
    }
}
