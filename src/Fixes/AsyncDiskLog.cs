using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace OblaLin.Fixes;

/// <summary>
/// Keeps writing LogOutput.log off the game's main thread. BepInEx's own
/// DiskLogListener is replaced by a listener that hands each line to a
/// queue, which one background thread empties into the same writer, in the
/// same order, with the same levels. Warnings and errors are flushed at
/// once, the rest every 2 s. Unity's log copy (Player.log) is queued too and
/// written on the main thread within a small budget per frame.
/// Off by default; a change of the setting is applied live.
/// </summary>
internal static class AsyncDiskLog
{
    /// <summary>
    /// Read by Install and ApplyLive; null until Bind has run, and Install then does nothing.
    /// </summary>
    internal static ConfigEntry<bool> On;

    // The thread the setting was bound on: a change made there is applied at
    // once, a change from any other thread is left to LivePump.
    private static int s_bindThreadId;

    // A change that has not been applied yet (made on another thread, or the
    // writer thread did not stop in time). LivePump applies it.
    private static volatile bool s_livePending;

    // The quit/unload hooks go on once.
    private static bool s_eventsHooked;

    // BepInEx's own disk listener, whose writer every line goes through.
    private static DiskLogListener s_disk;

    // Takes BepInEx's place in Logger.Listeners and queues the lines.
    private static Listener s_ours;

    // The background writer.
    private static Thread s_thread;
    /// <summary>
    /// Only changed through Interlocked, because lines arrive from several threads. A slot is
    /// reserved before the line is enqueued, so for a moment it can be one ahead of the queue.
    /// </summary>
    private static int s_queued;     // lines handed to us and not yet written
    private static volatile bool s_urgent;  // a warning/error is waiting
    private static volatile bool s_stop;    // stopping: drain, exit
    private static volatile bool s_failed;  // gave up; BepInEx's writer is back

    // Past this many waiting lines, further lines are dropped and counted;
    // the writer notes how many in the file.
    private const int MaxQueued = 200_000;
    /// <summary>
    /// The writer swaps this to zero on each pass, so each note in the file covers only the lines
    /// dropped since the previous pass.
    /// </summary>
    private static int s_dropped;    // lines dropped after MaxQueued

    // Flushes BepInEx's writer every 2 s once it is back (its own flush
    // timer was disposed at install).
    private static Timer s_fallbackTimer;

    // Set by the writer thread when it fails; the next main-thread line
    // hands the log back to BepInEx.
    private static volatile bool s_needFallback;
    private static string s_whyFailed;

    // The thread Install ran on (the game's main thread).
    private static int s_mainThreadId;

    private static readonly ConcurrentQueue<string> s_queue = new ConcurrentQueue<string>();
    /// <summary>
    /// Taken only by Drain and Fallback around their own dequeue loops. The writer thread does not
    /// take it.
    /// </summary>
    private static readonly object s_lock = new object();

    /// <summary>
    /// Auto-reset: several Sets made while the writer is busy wake it only once. Lines queued
    /// without a Set are picked up by Run's 250 ms timeout.
    /// </summary>
    private static readonly AutoResetEvent s_wake =
        new AutoResetEvent(false);

    /// <summary>
    /// Attaches the setting and the pump that applies a change of it while
    /// the game is running.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        On = c.Bind("Performance", "Write The Log File On Its Own Thread",
            false,
            "BepInEx writes LogOutput.log on the thread that logs (the game's " +
            "main thread for most lines), and a line can wait for the disk " +
            "while the log is being flushed. On: the same lines, same file, " +
            "same levels are handed to one background writer instead; " +
            "Warnings and errors are flushed at once, the rest every 2 " +
            "seconds. Takes effect at game start. Off: BepInEx's own writer " +
            "(unchanged).");
        s_bindThreadId = Thread.CurrentThread.ManagedThreadId;
        // On the binding thread the change is applied at once; from any
        // other thread LivePump applies it at the next LateUpdate.
        On.SettingChanged += (_, _) =>
        {
            // Set before ApplyLive, which clears it and sets it again on any path that cannot
            // finish.
            s_livePending = true;
            if (Thread.CurrentThread.ManagedThreadId == s_bindThreadId)
                ApplyLive();
        };
        try
        {
            GameObject p = new GameObject("OblaLin_AsyncDiskLogLive");
            UnityEngine.Object.DontDestroyOnLoad(p);
            // With DontDestroyOnLoad this keeps the pump alive across scene loads and out of the
            // hierarchy.
            p.hideFlags = HideFlags.HideAndDontSave;
            p.AddComponent<LivePump>();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[OblaLin] [AsyncDiskLog] live toggle pump " +
                "not created (" + e.GetType().Name + "); the key then applies " +
                "on the next main-thread change only");
        }
    }

    // Applies the setting while the game is running. Turning it off stops
    // and joins the writer thread, hands its queue to BepInEx's writer and
    // puts BepInEx's listeners back. If the thread does not stop within two
    // seconds, the change stays pending and is tried again.
    private static void ApplyLive()
    {
        s_livePending = false;
        bool want = On.Value;
        // A writer that failed or asked for a fallback counts as not installed, so turning the
        // setting on again reinstalls it.
        bool installed = s_ours != null && !s_failed && !s_needFallback;
        if (!want)
        {
            if (s_thread != null && s_thread.IsAlive)
            {
                s_stop = true;
                s_wake.Set();
                // Blocks the calling thread for up to 2 s while the writer empties its queue.
                try { s_thread.Join(2000); } catch { }
                if (s_thread.IsAlive)
                {
                    // Still writing: never a second writer on one stream.
                    s_livePending = true;
                    return;
                }
            }
            // Skipped when Fallback already ran. The live form writes the rest of the queue and
            // puts DiskLogListener back without a warning line.
            if (s_ours != null && !s_failed) Fallback("turned off live", true);
            // Returns at once when the Player.log copy was never handed over.
            UnityLogQueue.Restore("turned off live", true);
            Plugin.Log.LogInfo("[OblaLin] Write The Log File On Its Own " +
                "Thread now OFF, applied live: " + (installed
                    ? "writer thread stopped after draining its queue, " +
                      "BepInEx's DiskLogListener and UnityLogListener are back"
                    : "nothing was installed, BepInEx's own writers stay"));
            return;
        }
        if (installed)
        {
            Plugin.Log.LogInfo("[OblaLin] Write The Log File On Its Own " +
                "Thread now ON, applied live: already installed, nothing to do");
            return;
        }
        // On, and not installed. A previous writer thread may still be
        // running: wait for it, never two writers on one stream.
        if (s_thread != null && s_thread.IsAlive)
        {
            s_stop = true;
            s_wake.Set();
            try { s_thread.Join(2000); } catch { }
            if (s_thread.IsAlive)
            {
                s_livePending = true;
                return;
            }
        }
        // The old fallback flush timer would otherwise keep flushing the writer that the new
        // background thread is about to own.
        try { s_fallbackTimer?.Dispose(); } catch { }
        s_fallbackTimer = null;
        // Put BepInEx's writer back, then take it over again from scratch.
        if (s_disk != null && !Logger.Listeners.Contains(s_disk))
            Logger.Listeners.Add(s_disk);
        // s_disk is cleared, so Install looks the DiskLogListener up again in Logger.Listeners;
        // that is why it was put back first.
        if (s_ours != null) Logger.Listeners.Remove(s_ours);
        s_ours = null;
        s_disk = null;
        s_thread = null;
        // Cleared only now that the old thread is known to have ended. Clearing s_stop earlier
        // would let the old loop keep running.
        s_failed = false;
        s_stop = false;
        s_needFallback = false;
        s_urgent = false;
        s_whyFailed = null;
        // Puts back a Player.log listener left by an earlier hand-over before Install calls
        // UnityLogQueue.Install.
        UnityLogQueue.ResetForReinstall();
        Install();
        Plugin.Log.LogInfo("[OblaLin] Write The Log File On Its Own " +
            "Thread now ON, applied live: " + (s_ours != null && !s_failed
                ? "BepInEx's disk listener replaced by the background writer " +
                  "again"
                : "install did not take (see the line above); BepInEx's own " +
                  "writer stays"));
    }

    /// <summary>
    /// Hands the log over to the background writer when the setting is on.
    /// Lines keep going through BepInEx's own writer, so the file stays the
    /// same.
    /// </summary>
    internal static void Install()
    {
        if (On == null || !On.Value) return;
        try
        {
            foreach (var l in Logger.Listeners)
                if (l is DiskLogListener d) { s_disk = d; break; }
            // Without a LogWriter, Run would throw on its first pass, so nothing is taken over.
            if (s_disk == null || s_disk.LogWriter == null)
            {
                Plugin.Log.LogWarning("[OblaLin] [AsyncDiskLog] no BepInEx " +
                    "disk log to take over; BepInEx's own writer stays");
                s_disk = null;
                return;
            }
            // Install runs on the main thread; this id decides where Fallback may run and where
            // urgent Player.log lines are written at once.
            s_mainThreadId = Thread.CurrentThread.ManagedThreadId;
            // Copies DiskLogListener's level filter and its Unity-lines flag, so exactly the same
            // lines pass.
            s_ours = new Listener(s_disk.DisplayedLogLevel,
                s_disk.WriteFromUnityLog);
            s_thread = new Thread(Run) { IsBackground = true,
                Name = "OblaLin log writer",
                Priority = System.Threading.ThreadPriority.Normal };
            // Started before our listener is added. It waits with a 250 ms timeout, so lines
            // queued before its first wake are still written.
            s_thread.Start();
            // Ours goes in before BepInEx's comes out, so no line is missed.
            Logger.Listeners.Add(s_ours);
            Logger.Listeners.Remove(s_disk);
            // From here the background thread is the only one that flushes the writer while our
            // listener is in place.
            s_disk.FlushTimer?.Dispose();
            // Once per process, so a live reinstall does not hang a second set of Drain handlers.
            if (!s_eventsHooked)
            {
                s_eventsHooked = true;
                Application.quitting += Drain;
                // A drain that runs twice is harmless (an empty queue).
                AppDomain.CurrentDomain.DomainUnload += (_, _) => Drain();
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Drain();
            }
            Plugin.Log.LogInfo("[OblaLin] [AsyncDiskLog] on: LogOutput.log " +
                "is written by a background thread (same lines, same levels; " +
                "Warnings/errors flushed at once)");
            // Reached only after the disk log was taken over; when Install returns early,
            // Player.log stays with BepInEx.
            UnityLogQueue.Install();
            var names = new List<string>();
            foreach (var l in Logger.Listeners) names.Add(l.GetType().FullName);
            Plugin.Log.LogInfo("[OblaLin] [AsyncDiskLog] log listeners now: " +
                string.Join(", ", names.ToArray()));
        }
        catch (Exception e)
        {
            // Puts BepInEx's listener back only if it was already found; the non-live form logs a
            // warning.
            Fallback("install failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    // The whole writer: wait for lines (or a wake from a warning), empty the
    // queue into BepInEx's own TextWriter on THIS thread, flush when a warning
    // asked for it or when 2 s have passed, exit after a final flush once
    // stopping has been signalled.
    private static void Run()
    {
        // The first timed flush comes 2 s after the thread starts.
        DateTime nextFlush = DateTime.UtcNow.AddSeconds(2);
        try
        {
            TextWriter w;
            do
            {
                // Info lines do not wake the thread, so they are written within about 250 ms and
                // flushed within about 2.25 s.
                s_wake.WaitOne(250);
                // Read and cleared before the queue is emptied. A warning queued during this pass
                // sets it again and gets its own flush on the next pass.
                bool urgent = s_urgent;
                s_urgent = false;
                // Taken before the queue is emptied, so the note follows the lines that were
                // already waiting, not the point where lines were dropped.
                int dropped = Interlocked.Exchange(ref s_dropped, 0);
                // Read on every pass rather than kept.
                w = s_disk.LogWriter;
                string line;
                while (s_queue.TryPeek(out line))
                {
                    // The line leaves the queue only once it has been written.
                    w.WriteLine(line);
                    // Peek, write, then dequeue: if WriteLine throws, the line is still queued for
                    // Fallback to write through BepInEx.
                    s_queue.TryDequeue(out _);
                    Interlocked.Decrement(ref s_queued);
                }
                if (dropped > 0)
                    w.WriteLine("[Warning:OblaLin] [AsyncDiskLog] " +
                        dropped + " log line(s) dropped: more than " +
                        MaxQueued + " were waiting for the disk");
                if (urgent || DateTime.UtcNow >= nextFlush)
                {
                    w.Flush();
                    nextFlush = DateTime.UtcNow.AddSeconds(2);
                }
            } while (!s_stop);
            w.Flush();
        }
        catch (ThreadAbortException) { }
        catch (Exception e)
        {
            // Hands logging back to BepInEx at the next main-thread line.
            s_whyFailed = "writer thread failed: " + e.GetType().Name + ": " + e.Message;
            // The reason is written before the volatile flag, so a thread that sees the flag also
            // sees the reason.
            s_needFallback = true;
        }
    }

    // Stops the background thread, then empties what is left in the queue
    // into the file and flushes.
    private static void Drain()
    {
        // Nothing was taken over, or ApplyLive reset the state.
        if (s_disk == null) return;
        s_stop = true;
        s_wake.Set();
        try { s_thread?.Join(2000); } catch { }
        if (s_thread != null && s_thread.IsAlive)
            return;   // still writing: its own loop flushes before it exits
        try
        {
            lock (s_lock)
            {
                // Unlike Run, dequeues before writing: a line whose write throws is lost, and the
                // loop ends at the catch.
                while (s_queue.TryDequeue(out string line))
                {
                    Interlocked.Decrement(ref s_queued);
                    s_disk.LogWriter?.WriteLine(line);
                }
            }
            s_disk.LogWriter?.Flush();
        }
        catch { /* a file that cannot be written to changes nothing else */ }
    }

    // Writes what is still queued through BepInEx's writer and puts its
    // listener back in place of ours.
    private static void Fallback(string why)
    {
        Fallback(why, false);
    }

    private static void Fallback(string why, bool live)
    {
        // Runs once per install; only ApplyLive clears s_failed before a reinstall.
        if (s_failed) return;
        s_failed = true;
        try
        {
            if (s_disk != null)
            {
                // Queued lines are written before the listener goes back, so they come ahead of
                // lines it then writes directly.
                lock (s_lock)
                {
                    while (s_queue.TryDequeue(out string line))
                    {
                        Interlocked.Decrement(ref s_queued);
                        s_disk.LogWriter?.WriteLine(line);
                    }
                }
                // ApplyLive may already have added it, so it is never listed twice.
                if (!Logger.Listeners.Contains(s_disk))
                    Logger.Listeners.Add(s_disk);
                if (s_ours != null) Logger.Listeners.Remove(s_ours);
                s_disk.LogWriter?.Flush();
                // BepInEx's own 2 s flush timer was disposed at install.
                s_fallbackTimer = new Timer(_ =>
                {
                    try { s_disk?.LogWriter?.Flush(); } catch { }
                }, null, 2000, 2000);
            }
        }
        catch { }
        // The live form is silent because ApplyLive logs its own line.
        if (!live) Plugin.Log.LogWarning("[OblaLin] [AsyncDiskLog] " +
            why + "; BepInEx's own log writer is back (lines are " +
            "flushed by it from now on)");
    }

    // Applies a pending change of the setting on the main thread.
    private sealed class LivePump : MonoBehaviour
    {
        void LateUpdate()
        {
            // Runs on the main thread every frame, so a change made on another thread is applied
            // within a frame.
            if (s_livePending) ApplyLive();
        }
    }

    // Queues the lines BepInEx's DiskLogListener would have written.
    private sealed class Listener : ILogListener
    {
        private readonly LogLevel _levels;
        private readonly bool _unity;

        internal Listener(LogLevel levels, bool unity)
        {
            _levels = levels;
            _unity = unity;
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            // DiskLogListener's own filter: Unity's lines only when it takes
            // them, and only the levels it shows.
            if (!_unity && e.Source is UnityLogSource || (e.Level & _levels)
                    == LogLevel.None)
                return;
            string line = e.ToString();
            bool urgent = (e.Level & (LogLevel.Warning | LogLevel.Error |
                LogLevel.Fatal)) != 0;
            // Only on the main thread, because Fallback changes Logger.Listeners; other threads
            // write directly below until then.
            if (s_needFallback && !s_failed
                && Thread.CurrentThread.ManagedThreadId == s_mainThreadId)
                Fallback(s_whyFailed);
            if (s_failed || s_stop || s_needFallback)
            {
                // Straight to BepInEx's writer, on the thread that logged.
                try
                {
                    s_disk?.LogWriter?.WriteLine(line);
                    // While stopping, every line is flushed at once, so lines after the final
                    // drain still reach the file.
                    if (s_stop) s_disk?.LogWriter?.Flush();
                }
                catch { }
                return;
            }
            // Interlocked because plugin code logs from its own threads.
            if (Interlocked.Increment(ref s_queued) > MaxQueued)
            {
                Interlocked.Decrement(ref s_queued);
                Interlocked.Increment(ref s_dropped);
                return;
            }
            s_queue.Enqueue(line);
            if (urgent)
            {
                // Set before the wake, so the woken writer sees it and flushes.
                s_urgent = true;
                s_wake.Set();
            }
        }

        // Disposed with the loggers: what is queued still gets written.
        public void Dispose()
        {
            Drain();
        }
    }

    /// <summary>
    /// Replaces BepInEx's UnityLogListener (the Player.log copy). On the main
    /// thread a warning, error or fatal line is written at once through
    /// BepInEx's own WriteStringToUnityLog; every other line is queued and
    /// written by a pump on the main thread, up to 0.5 ms a frame (at least
    /// one line a frame). BepInEx's listener is put back when a write fails
    /// or the setting is turned off.
    /// </summary>
    internal static class UnityLogQueue
    {
        // BepInEx's UnityLogListener.WriteStringToUnityLog.
        private static Action<string> s_write;
        // The listener hung on BepInEx in place of its own.
        private static ULListener s_mine;
        /// <summary>
        /// Created once and kept across reinstalls.
        /// </summary>
        private static GameObject s_pumpGo;
        private static bool s_quitHooked;
        // Past a write failure, quitting, or turned off: every line goes to
        // the base writer directly, on whichever thread logged it.
        private static volatile bool s_off;

        // The per-frame slice the pump may spend writing queued lines.
        private const double FrameBudgetMs = 0.5;

        // Counters for the debug report every 30 s.
        private static readonly List<ILogListener> s_replaced = new List<ILogListener>();
        private static int c_frames; private static int c_lines;
        private static int c_carried; private static int c_urgent;
        private static double c_worstMs;
        /// <summary>
        /// Zero at start, so the first Report only sets the 30 s mark and writes no line.
        /// </summary>
        private static float s_nextLog;
        // The slowest single line and its head.
        private static long c_worstLineTicks; private static string c_worstLineHead;

        private static readonly ConcurrentQueue<string> s_q =
            new ConcurrentQueue<string>();

        // Hooks BepInEx's Player.log copy.
        internal static void Install()
        {
            try
            {
                // Looked up by name; when it is absent, the Player.log copy stays as it is.
                var f = typeof(UnityLogListener).GetField(
                    "WriteStringToUnityLog", System.Reflection.BindingFlags
                        .Static | System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                s_write = f?.GetValue(null) as Action<string>;
                if (s_write == null)
                {
                    Plugin.Log.LogInfo("[OblaLin] [AsyncDiskLog] " +
                        "Player.log copy: BepInEx has no Unity log writer " +
                        "here; left as is");
                    return;
                }
                // Taken from the first UnityLogListener. When it is missing, ULListener drops
                // every Console line.
                ConfigEntry<bool> consoleToUnity = null;
                foreach (var l in Logger.Listeners)
                {
                    if (l is UnityLogListener u)
                    {
                        s_replaced.Add(u);
                        if (consoleToUnity == null)
                            consoleToUnity = typeof(UnityLogListener).GetField(
                                "LogConsoleToUnity",
                                System.Reflection.BindingFlags.Instance |
                                System.Reflection.BindingFlags.Public |
                                System.Reflection.BindingFlags.NonPublic)
                                ?.GetValue(u) as ConfigEntry<bool>;
                    }
                }
                if (s_replaced.Count == 0)
                {
                    Plugin.Log.LogInfo("[OblaLin] [AsyncDiskLog] " +
                        "Player.log copy: no UnityLogListener (headless or " +
                        "replaced); left as is");
                    return;
                }
                if (s_pumpGo == null)
                {
                    s_pumpGo = new GameObject("OblaLin_PlayerLogQueue");
                    UnityEngine.Object.DontDestroyOnLoad(s_pumpGo);
                    s_pumpGo.hideFlags = HideFlags.HideAndDontSave;
                    s_pumpGo.AddComponent<Pump>();
                }
                s_mine = new ULListener(consoleToUnity);
                // Ours goes in before BepInEx's come out, so no line is missed.
                Logger.Listeners.Add(s_mine);
                foreach (var l in s_replaced)
                    Logger.Listeners.Remove(l);
                if (!s_quitHooked)
                {
                    s_quitHooked = true;
                    Application.quitting += DrainAll;
                }
                Plugin.Log.LogInfo("[OblaLin] [AsyncDiskLog] Player.log " +
                    "copy: " + s_replaced.Count + " UnityLogListener(s) " +
                    "replaced; lines go to Unity's log on the main thread, " +
                    "up to " + FrameBudgetMs + " ms a frame " +
                    "(Warnings/errors at once)");
            }
            catch (Exception e)
            {
                Restore("Player.log copy install failed: " + e.GetType().Name +
                    ": " + e.Message);
            }
        }

        // Every 30 s, from the pump: a debug line on how the queue behaved,
        // then the counters start over.
        private static void Report()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextLog) return;
            // Skips the first call and 30 s windows with no pumped lines; the counters are reset
            // either way.
            if (s_nextLog > 0f && c_lines > 0 && FfLog.DebugOn)
            {
                Plugin.Log.LogDebug("[OblaLin] [AsyncDiskLog] " +
                    "Player.log last 30 s: " + c_lines + " line(s) over " +
                    c_frames + " frame(s), worst frame " +
                    c_worstMs.ToString("0.00") +
                    " ms (cap " + FrameBudgetMs + " ms, at least " +
                    "one line), " + c_carried + " frame(s) carried lines " +
                    "to the next, " + c_urgent + " warning/error line(s) " +
                    "written at once; slowest single line " +
                    (c_worstLineTicks * 1000.0 / Stopwatch.Frequency)
                        .ToString("0.00") + " ms (" +
                    (c_worstLineHead ?? "none") + ")");
            }
            c_urgent = c_carried = c_lines = c_frames = 0;
            c_worstMs = 0; c_worstLineTicks = 0; c_worstLineHead = null;
            s_nextLog = now + 30f;
        }

        // On quit: what is queued is written, and later lines go straight
        // to the base writer.
        private static void DrainAll()
        {
            // Set first, so a line logged during the drain goes straight to the writer instead of
            // into the queue.
            s_off = true;
            try
            {
                while (s_q.TryDequeue(out string line)) s_write(line);
            }
            catch { }
        }

        // Puts BepInEx's copy back in the listener list after writing the
        // queued lines through it, in order.
        private static void Restore(string why)
        {
            Restore(why, false);
        }

        internal static void Restore(string why, bool live)
        {
            if (s_off && s_mine == null) return; // already handed back
            if (live && s_mine == null) return;  // never handed over
            // From here ULListener stops queueing, so the loop below only has to empty what was
            // queued before.
            s_off = true;
            try
            {
                while (s_q.TryDequeue(out string line))
                {
                    // The first failed write stops the loop; later lines stay in the queue.
                    try { s_write(line); } catch { break; }
                }
                foreach (var l in s_replaced)
                    if (!Logger.Listeners.Contains(l)) Logger.Listeners.Add(l);
                if (s_mine != null) Logger.Listeners.Remove(s_mine);
                s_mine = null;
            }
            catch { }
            if (!live) Plugin.Log.LogWarning("[OblaLin] [AsyncDiskLog] " +
                why + "; BepInEx's own Player.log writer is back");
        }

        // Called before a re-install: whatever an earlier hand-over left
        // behind is put back first.
        internal static void ResetForReinstall()
        {
            // Install fills s_replaced again from the current listener list.
            if (s_mine != null) Restore("reinstall", true);
            s_replaced.Clear();
            s_off = false;
        }

        private sealed class ULListener : ILogListener
        {
            private readonly ConfigEntry<bool> _toUnity;
            internal ULListener(ConfigEntry<bool> toUnity) { _toUnity = toUnity; }
            public void LogEvent(object sender, LogEventArgs e)
            {
                if (e.Source is UnityLogSource)
                    return; // Unity's own lines are already in its log
                if ((_toUnity == null || !_toUnity.Value) &&
                        e.Source.SourceName == "Console")
                    return; // UnityLogListener's own filter
                string line = e.ToStringLine();
                if (s_off)
                {
                    // BepInEx's own handling, on the thread that logged.
                    try { s_write(line); } catch { }
                    return;
                }
                // On the main thread a warning, error or fatal line is
                // written now, after any lines already queued, so the order
                // is kept; every other line waits for the pump.
                bool urgent = (e.Level & (LogLevel.Warning | LogLevel.Error |
                    LogLevel.Fatal)) != 0;
                // Only the main thread writes here: the pump also runs there, so the two never
                // interleave.
                if (urgent && Thread.CurrentThread.ManagedThreadId ==
                        AsyncDiskLog.s_mainThreadId)
                {
                    c_urgent++;
                    // The queue is emptied first so this line is not written ahead of older ones.
                    try
                    {
                        while (s_q.TryDequeue(out string q)) s_write(q);
                        s_write(line);
                    }
                    catch (Exception ex)
                    {
                        Restore("Player.log write failed: " +
                            ex.GetType().Name);
                    }
                    return;
                }
                s_q.Enqueue(line);
            }
            // Nothing to close.
            public void Dispose() { }
        }

        // Writes queued lines on the main thread within the frame budget,
        // at least one line a frame, and keeps the report's counters.
        private sealed class Pump : MonoBehaviour
        {
            void LateUpdate()
            {
                // Report runs on idle frames too, so the 30 s window moves on. c_frames counts
                // only frames that had lines.
                if (s_off || s_q.IsEmpty)
                {
                    Report();
                    return;
                }
                long start = Stopwatch.GetTimestamp();
                // Example: with a Frequency of 10,000,000 ticks a second, 0.5 ms is 5,000 ticks.
                long budget = (long)(FrameBudgetMs * Stopwatch.Frequency / 1000.0);
                int written = 0;
                try
                {
                    string line;
                    // written == 0 lets one line through even when the budget is already gone. The
                    // check comes before each line, so the last line can run past the budget.
                    while ((written == 0 ||
                            Stopwatch.GetTimestamp() - start < budget)
                        && s_q.TryDequeue(out line))
                    {
                        long t = Stopwatch.GetTimestamp();
                        s_write(line);
                        written++;
                        t = Stopwatch.GetTimestamp() - t;
                        if (t > c_worstLineTicks)
                        {
                            c_worstLineTicks = t;
                            // Only lines longer than 48 characters are cut; shorter lines lose
                            // their trailing whitespace.
                            c_worstLineHead = line.Length > 48
                                ? line.Substring(0, 48) : line.TrimEnd();
                        }
                    }
                }
                catch (Exception e)
                {
                    Restore("Player.log write failed: " + e.GetType().Name +
                        ": " + e.Message);
                    return;
                }
                double ms = (Stopwatch.GetTimestamp() - start) * 1000.0
                    / Stopwatch.Frequency;
                c_frames++;
                c_lines += written;
                // Counts frames that ended with lines still waiting for the next frame.
                if (!s_q.IsEmpty) c_carried++;
                if (ms > c_worstMs) c_worstMs = ms;
                Report();
            }
        }
    }
}
