/*
 * Three independent performance pieces. The first is a census that times this mod's own Harmony
 * patch methods and MonoBehaviour update loops by wrapping each one in a prefix and finalizer
 * pair, then logs averages per frame. The second disables a MaterialVariationWorld component after
 * its Update runs, and Ticker.Postfix re-enables it roughly a second later. The third is a
 * transpiler that replaces ZNetScene.InActiveArea calls in two ZDOMan methods with a test that
 * reads simulation settings once per frame. The census installs from a ZNetScene.Awake postfix or
 * from a live config change, and an ArrivalWait object can defer it until the local player stands
 * in a loaded area. Pre passes a start timestamp and an allocation reading to Fin through St, and
 * Fin triggers the 30-second Report on the first timed call of each new frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using OblaLin.Moved;

namespace OblaLin.Fixes
{
    // Measuring aid: how much time and memory this mod's own hooks and Update loops take.
    // Off by default; two ConfigurationManager settings.
    internal static class SelfCost
    {
        /// <summary>
        /// Checked on every timed call. When false, Pre leaves its state zeroed and Fin records
        /// nothing, so switching it off silences the timers without unpatching them.
        /// </summary>
        internal static ConfigEntry<bool> ConfigEnabled;
        /// <summary>
        /// The shortest real-time gap between reports, and also the divisor for KB/s figures: 61440
        /// bytes in a window gives 61440 / 1024 / 30 = 2.0 KB/s.
        /// </summary>
        private const float ReportSeconds = 30f;

        // Timers install and count only once the player has arrived and the area has loaded.
        // Off: they install as soon as the world loads.
        internal static ConfigEntry<bool> ConfigAfterArrival;
        /// <summary>
        /// Set once by StartInstall, so later calls made while it is waiting do not spawn a second
        /// ArrivalWait.
        /// </summary>
        private static ArrivalWait s_wait;
        /// <summary>
        /// Separate Harmony instance, under a derived id, that owns the timing prefix and
        /// finalizer.
        /// </summary>
        private static Harmony s_timer;
        /// <summary>
        /// Set before any patching begins, so an exception later in TryInstall still leaves every
        /// later call returning at its guard.
        /// </summary>
        private static bool s_installed;
        /// <summary>
        /// s_frames counts the distinct frames Fin has seen since the last report; s_lastFrame is
        /// the most recent of them.
        /// </summary>
        private static int s_frames, s_lastFrame;
        /// <summary>
        /// Real time at which the next report is due. It starts at 0, so the first Report call only
        /// sets the schedule.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Running call count that NoteCaller uses to sample one call in 512.
        /// </summary>
        private static int s_noteN;

        /// <summary>
        /// Names the allocation reader BindAlloc chose; it is printed in the allocation report
        /// line.
        /// </summary>
        internal static string AllocCounter = "n/a";

        /// <summary>
        /// Accepts a reader only if a test allocation actually shows up in its reading. The
        /// per-thread counter must grow by at least the full 64 KB probe. Unity's Mono heap size,
        /// tried next, must grow at all. Any exception falls through to the next candidate, and
        /// null means no allocation data.
        /// </summary>
        private static Func<long> BindAlloc()
        {
            try
            {
                // Looked up by reflection because this runtime may not have the method; a null
                // result falls through to the Unity candidate.
                MethodInfo getAlloc = typeof(GC).GetMethod("GetAllocatedBytesForCurrentThread",
                    BindingFlags.Public | BindingFlags.Static);
                if (getAlloc != null)
                {
                    // Bound to a delegate once, so each Pre and Fin call is a plain delegate
                    // invocation rather than a reflective invoke.
                    Func<long> read = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), getAlloc);
                    long b = read();
                    byte[] probe = new byte[1 << 16];   // 64 KB: far above one-call noise
                    long a = read();
                    GC.KeepAlive(probe);
                    if (a - b >= 1 << 16)   // ask for the whole probe
                    {
                        AllocCounter = "GC.GetAllocatedBytesForCurrentThread (self-test passed)";
                        return read;
                    }
                }
            }
            catch { }
            try
            {
                MethodInfo getUsed = typeof(UnityEngine.Profiling.Profiler).GetMethod("GetMonoUsedSizeLong",
                    BindingFlags.Public | BindingFlags.Static);
                if (getUsed != null)
                {
                    Func<long> read = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), getUsed);
                    long b = read();
                    byte[] probe = new byte[1 << 20];   // 1 MB: far above heap-size noise
                    long a = read();
                    // Keeps the probe reachable past the second read; a collection in between
                    // could shrink the heap-size reading.
                    GC.KeepAlive(probe);
                    // The heap size also moves with collections and other threads, so only growth
                    // after a 1 MB allocation is required. The value then covers the whole Mono
                    // heap, not this thread alone.
                    if (a - b > 0)   // any growth passes
                    {
                        AllocCounter = "Profiler.GetMonoUsedSizeLong (per-thread counter unsupported here; self-test passed)";
                        return read;
                    }
                }
            }
            catch { }
            AllocCounter = "n/a (no allocation counter on this runtime passed the self-test)";
            return null;
        }
        /// <summary>
        /// Bound once when the type initializes. When it is null, Pre stores 0 in B and Fin records
        /// no bytes.
        /// </summary>
        private static readonly Func<long> s_alloc = BindAlloc();

        /// <summary>
        /// Per-target accumulator. Ticks, Calls and Bytes cover the current report window and are
        /// zeroed by Report. FrameTicks sums the calls made in frame FrameNo and restarts when Fin
        /// sees a different frame.
        /// </summary>
        private sealed class Row
        {
            public string Name;
            public long Ticks, Calls, Bytes;
            public long FrameTicks;
            /// <summary>
            /// -1 matches no real frame, so TopInFrame ignores a row until its first timed call.
            /// </summary>
            public int FrameNo = -1;
        }
        /// <summary>
        /// Keyed by the method Harmony passes to Fin as __originalMethod, which here is the patch
        /// method or update loop being timed.
        /// </summary>
        private static readonly Dictionary<MethodBase, Row> s_rows = new Dictionary<MethodBase, Row>();
        // Report scratch, reused every 30 s instead of reallocated.
        private static readonly List<Row> s_sort = new List<Row>();
        /// <summary>
        /// Sampled counts from NoteCaller, keyed as "tag &lt;- Type.Method"; it holds at most 64
        /// keys and is cleared by each Report.
        /// </summary>
        private static readonly Dictionary<string, int> s_callers = new Dictionary<string, int>();

        /// <summary>
        /// Harmony __state carried from Pre to Fin: T is the start timestamp and B the allocation
        /// reading. T == 0 marks a call made while the census was off.
        /// </summary>
        internal struct St
        {
            public long T;
            public long B;
        }

        /// <summary>
        /// Registers both settings. The SettingChanged handler applies a change immediately and
        /// logs which of its cases applied.
        /// </summary>
        internal static void InitConfig(ConfigFile config)
        {
            ConfigAfterArrival = config.Bind("Debugging", "Self Cost Census Starts After Arrival", true,
                "With the census on, its timers start once you are in the world and the area has loaded, " +
                "so the report is about play and world loading does not pay for them. Off: they start " +
                "before the world loads.");
            ConfigEnabled = config.Bind("Debugging", "Self Cost Census", false,
                "Measuring aid: times every hook and update loop of this mod and logs the 10 most " +
                "expensive (Debug, every 30 s). Costs a little itself; leave off in play.");
            // Change in Configuration Manager: the timers install (or go quiet) at once.
            ConfigEnabled.SettingChanged += (_, __) =>
            {
                string what;
                if (!ConfigEnabled.Value)
                {
                    // Turning the census off never unpatches; Pre sees the false value and Fin
                    // returns early, so counting stops while the patches stay in place.
                    what = s_installed ? "timers stay patched but stop counting" : "nothing was installed";
                }
                else if (s_installed)
                {
                    what = "timers were installed earlier; counting again";
                }
                else if (ZNetScene.instance == null)
                {
                    // With no world yet, the ZNetScene.Awake postfix further down calls
                    // StartInstall once a world loads.
                    what = "timers install when the world loads";
                }
                else
                {
                    try
                    {
                        // A fresh Harmony object with the plugin id is enough, because TryInstall
                        // finds patches by owner id. If StartInstall defers to ArrivalWait,
                        // s_installed stays false and the message says so.
                        StartInstall(new Harmony(Plugin.PluginGuid));
                        what = s_installed ? "timers installed now" : "timers install once the player has arrived";
                    }
                    catch (Exception e)
                    {
                        what = "install failed: " + e.Message;
                    }
                }
                Plugin.Log.LogInfo("[OblaLin] Self Cost Census now " + (ConfigEnabled.Value ? "ON" : "OFF") + ", applied live: " + what);
            };
        }

        /// <summary>
        /// Collects the targets, then patches each with Pre and Fin. The targets are the prefixes,
        /// postfixes and finalizers owned by mine's id on every method it has patched, plus
        /// parameterless Update, LateUpdate and FixedUpdate methods declared directly on
        /// MonoBehaviour subclasses in this assembly. The HashSet collapses a patch method that
        /// serves several originals into one target.
        /// </summary>
        internal static void TryInstall(Harmony mine)
        {
            if (s_installed || ConfigEnabled == null || !ConfigEnabled.Value || mine == null)
            {
                return;
            }

            s_installed = true;
            // Its own Harmony id, so this mod's real patches are never touched.
            s_timer = new Harmony(mine.Id + ".selfcost");
            HarmonyMethod pre = new HarmonyMethod(AccessTools.Method(typeof(SelfCost), nameof(Pre)));
            HarmonyMethod fin = new HarmonyMethod(AccessTools.Method(typeof(SelfCost), nameof(Fin)));

            HashSet<MethodBase> targets = new HashSet<MethodBase>();
            foreach (MethodBase m in mine.GetPatchedMethods())
            {
                // A method with no patch info is skipped.
                Patches info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                ReadOnlyCollection<Patch>[] all = { info.Prefixes, info.Postfixes, info.Finalizers };
                foreach (ReadOnlyCollection<Patch> group in all)
                    foreach (Patch p in group)
                        if (p.owner == mine.Id && p.PatchMethod != null)
                            targets.Add(p.PatchMethod);
            }

            // Update loops: a MonoBehaviour's own Update/LateUpdate/FixedUpdate, declared on that
            // type and not inherited.
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(SelfCost).Assembly))
            {
                // Because the lookup below uses DeclaredOnly, an update loop inherited from a base
                // class is timed once, under the type that declares it.
                if (t == null || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                foreach (string name in new[] { "Update", "LateUpdate", "FixedUpdate" })
                {
                    // Type.EmptyTypes means only the parameterless overload is matched.
                    MethodInfo mm = t.GetMethod(name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (mm != null) targets.Add(mm);
                }
            }

            int timed = 0, skipped = 0;
            foreach (MethodBase target in targets)
            {
                // Never this file's own wrappers (they would time the timing).
                if (target.DeclaringType == typeof(SelfCost)) continue;
                // ArrivalWait is itself a MonoBehaviour in this assembly, so the scan above finds
                // its Update; it is excluded like the wrappers.
                if (target.DeclaringType == typeof(SelfCost.ArrivalWait)) continue;
                try
                {
                    // The row is created before patching, so Fin finds it on the very first call;
                    // it is removed again if Patch throws.
                    s_rows[target] = new Row { Name = target.DeclaringType.Name + "." + target.Name };
                    // The finalizer runs in its own finally, so the timing survives a throwing method.
                    s_timer.Patch(target, prefix: pre, finalizer: fin);
                    timed++;
                }
                catch { s_rows.Remove(target); skipped++; }
            }

            Plugin.Log.LogInfo(string.Format("[SelfCost] timing {0} hook(s) / update loop(s) of this mod ({1} could not be timed); top 10 at Debug every {2:0} s",
                timed, skipped, ReportSeconds));
        }

        // Timers start once the player has arrived, or at once when the after-arrival switch is
        // off or this is a dedicated process.
        private static void StartInstall(Harmony mine)
        {
            if (s_installed || ConfigEnabled == null || !ConfigEnabled.Value)
            {
                return;
            }
            if (ConfigAfterArrival == null || !ConfigAfterArrival.Value || OblaLin.Moved.ServerClientUtils.IsDedicatedProcess)
            {
                TryInstall(mine);
                return;
            }
            // An ArrivalWait is already polling and will call TryInstall itself.
            if (s_wait != null)
            {
                return;
            }
            // A new GameObject hosts ArrivalWait. Its Update polls until arrival, then destroys
            // the object and installs the timers.
            s_wait = new GameObject("OblaLin SelfCost wait").AddComponent<ArrivalWait>();
            s_wait.Mine = mine;
            Plugin.Log.LogInfo("[SelfCost] timers start once the player has arrived and the area has loaded");
        }

        /// <summary>
        /// Reads the allocation counter before taking the timestamp, so the cost of reading the
        /// counter is not included in the measured time.
        /// </summary>
        private static void Pre(out St __state)
        {
            __state = default(St);
            if (!ConfigEnabled.Value)
            {
                return;
            }
            __state.B = s_alloc != null ? s_alloc() : 0L;
            __state.T = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Runs after the timed method whether or not it threw. Returning __exception unchanged
        /// keeps a thrown exception propagating and leaves a normal return normal.
        /// </summary>
        private static Exception Fin(MethodBase __originalMethod, St __state, Exception __exception)
        {
            // A zero start timestamp means Pre ran while the census was off.
            if (__state.T == 0L)
            {
                return __exception;
            }
            long ticks = Stopwatch.GetTimestamp() - __state.T;
            // A B of 0 counts as no reading, so bytes stay 0. A negative difference, possible with
            // the heap-size reader after a collection, is dropped by the bytes > 0 check.
            long bytes = s_alloc != null && __state.B != 0L ? s_alloc() - __state.B : 0L;
            int frame = Time.frameCount;
            Row row;
            if (__originalMethod != null && s_rows.TryGetValue(__originalMethod, out row))
            {
                row.Ticks += ticks;
                row.Calls++;
                if (bytes > 0L)
                {
                    row.Bytes += bytes;
                }
                // Calls of 2 and 3 ticks in frame 100 leave FrameTicks at 5. The first call in
                // frame 101 resets it, then adds its own ticks.
                if (row.FrameNo != frame)
                {
                    row.FrameNo = frame;
                    row.FrameTicks = 0L;
                }
                row.FrameTicks += ticks;
            }
            // Only frames with at least one timed call are counted, so per-frame averages divide
            // by the frames in which this mod ran something. This is also the one place Report is
            // driven from.
            if (frame != s_lastFrame)
            {
                s_lastFrame = frame;
                s_frames++;
                Report();
            }
            return __exception;
        }

        // Fills names/ticks with this frame's most expensive rows, most expensive first.
        internal static int TopInFrame(int frame, string[] names, long[] ticks)
        {
            if (!s_installed || ConfigEnabled == null || !ConfigEnabled.Value)
            {
                return 0;
            }
            int count = 0;
            int capacity = Math.Min(names.Length, ticks.Length);
            foreach (Row row in s_rows.Values)
            {
                if (row.FrameNo != frame || row.FrameTicks <= 0L)
                {
                    continue;
                }
                int slot;
                if (count < capacity)
                {
                    slot = count++;
                }
                else
                {
                    // When the buffer is full, a row must be strictly more expensive than the last
                    // entry to get in, so ties keep the earlier row.
                    if (capacity == 0 || ticks[capacity - 1] >= row.FrameTicks)
                    {
                        continue;
                    }
                    slot = capacity - 1;
                }
                while (slot > 0 && ticks[slot - 1] < row.FrameTicks)
                {
                    names[slot] = names[slot - 1];
                    ticks[slot] = ticks[slot - 1];
                    slot--;
                }
                names[slot] = row.Name;
                ticks[slot] = row.FrameTicks;
            }
            return count;
        }

        // Samples one call in 512 and records who called it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void NoteCaller(string tag, int depth)
        {
            if (!s_installed || ConfigEnabled == null || !ConfigEnabled.Value)
            {
                return;
            }
            // Passes the 512th, 1024th and every later 512th call; the other 511 return here.
            if ((++s_noteN & 511) != 0)
            {
                return;
            }
            string caller;
            try
            {
                // Depth 0 is NoteCaller itself, so depth 1 names its direct caller; NoInlining
                // keeps that frame in place.
                MethodBase m = new StackFrame(depth, false).GetMethod();
                caller = m != null ? (m.DeclaringType != null ? m.DeclaringType.FullName : "?") + "." + m.Name : "?";
            }
            catch
            {
                caller = "?";
            }
            string key = tag + " <- " + caller;
            int n;
            s_callers.TryGetValue(key, out n);
            // New keys are added only while fewer than 64 exist; keys already present keep
            // counting.
            if (s_callers.Count < 64 || n > 0)
            {
                s_callers[key] = n + 1;
            }
        }

        /// <summary>
        /// Returns early until s_next is reached. The first run only resets and schedules,
        /// discarding whatever was counted before it. When a report is due and debug logging is on,
        /// it writes lines for time, allocations and sampled callers. It then always zeroes the
        /// window counters and schedules the next report 30 s ahead.
        /// </summary>
        private static void Report()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_next)
            {
                return;
            }
            if (s_next > 0f && s_frames > 0 && FfLog.DebugOn)
            {
                s_sort.Clear();
                s_sort.AddRange(s_rows.Values);
                s_sort.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
                // At a Stopwatch.Frequency of 10,000,000 ticks per second, one tick is 0.0001 ms.
                double msPerTick = 1000d / Stopwatch.Frequency;
                long total = 0L;
                foreach (Row row in s_sort)
                {
                    total += row.Ticks;
                }
                StringBuilder sb = new StringBuilder();
                // Example: 3,000,000 ticks is 300 ms, which over 1500 frames is 0.200 ms per
                // frame.
                sb.Append(string.Format("[SelfCost] last {0:0} s: this mod {1:0.000} ms per frame over {2} frame(s); top: ",
                    ReportSeconds, total * msPerTick / s_frames, s_frames));
                for (int i = 0; i < s_sort.Count && i < 10; i++)
                {
                    Row row = s_sort[i];
                    // A row with no calls has zero ticks and sorts to the end, so the first such
                    // row ends the list.
                    if (row.Calls == 0L)
                    {
                        break;
                    }
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }
                    // Each entry shows its time per counted frame and its calls per counted frame;
                    // 3000 calls over 1500 frames prints 2/frame.
                    sb.Append(row.Name).Append(' ').Append((row.Ticks * msPerTick / s_frames).ToString("0.000"))
                      .Append(" ms (").Append(((double)row.Calls / s_frames).ToString("0.#")).Append("/frame)");
                }
                Plugin.Log.LogDebug(sb.ToString());

                if (s_alloc == null)
                {
                    Plugin.Log.LogDebug("[SelfCost] allocations: n/a (this runtime has no per-thread allocation counter)");
                }
                else
                {
                    // Sorted by bytes in a separate list, so the time ranking in s_sort is left as
                    // it is.
                    List<Row> byBytes = new List<Row>(s_rows.Values);
                    byBytes.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
                    long totalBytes = 0L;
                    foreach (Row row in byBytes)
                    {
                        totalBytes += row.Bytes;
                    }
                    StringBuilder ab = new StringBuilder();
                    ab.Append(string.Format("[SelfCost] allocations, last {0:0} s: this mod {1:0.0} KB/s ({2}); top: ",
                        ReportSeconds, totalBytes / 1024d / ReportSeconds, AllocCounter));
                    for (int i = 0; i < byBytes.Count && i < 10; i++)
                    {
                        Row row = byBytes[i];
                        if (row.Bytes <= 0L)
                        {
                            break;
                        }
                        if (i > 0)
                        {
                            ab.Append(", ");
                        }
                        ab.Append(row.Name).Append(' ').Append((row.Bytes / 1024d / ReportSeconds).ToString("0.0"))
                          .Append(" KB/s (").Append(row.Calls > 0L ? (row.Bytes / row.Calls).ToString() : "0").Append(" B/call)");
                    }
                    Plugin.Log.LogDebug(ab.ToString());
                }

                if (s_callers.Count > 0)
                {
                    List<KeyValuePair<string, int>> callers = new List<KeyValuePair<string, int>>(s_callers);
                    callers.Sort((a, b) => b.Value.CompareTo(a.Value));
                    StringBuilder cb = new StringBuilder("[SelfCost] sampled callers (1 in 512): ");
                    // At most 12 caller keys are shown, highest count first.
                    for (int i = 0; i < callers.Count && i < 12; i++)
                    {
                        if (i > 0)
                        {
                            cb.Append("; ");
                        }
                        cb.Append(callers[i].Key).Append(" x").Append(callers[i].Value);
                    }
                    Plugin.Log.LogDebug(cb.ToString());
                    s_callers.Clear();
                }
            }
            // The reset runs whether or not anything was logged. FrameNo and FrameTicks are left
            // alone because TopInFrame reads them frame by frame.
            foreach (Row row in s_rows.Values)
            {
                row.Ticks = 0L;
                row.Calls = 0L;
                row.Bytes = 0L;
            }
            s_callers.Clear();
            s_frames = 0;
            s_next = now + ReportSeconds;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class InstallOnWorldLoad
        {
            /// <summary>
            /// Priority.Last orders this after other postfixes on ZNetScene.Awake. It tries to
            /// install on every world load, and StartInstall returns at once after the first
            /// install or while the setting is off.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                try
                {
                    StartInstall(new Harmony(Plugin.PluginGuid));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("[SelfCost] not installed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Polls each frame until a local player exists, is not teleporting, and the zone system
        /// reports the active area loaded. Destroy only takes effect at the end of the frame, so
        /// TryInstall still runs in this same call.
        /// </summary>
        private sealed class ArrivalWait : MonoBehaviour
        {
            internal Harmony Mine;

            private void Update()
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsTeleporting() || ZNet.instance == null || ZoneSystem.instance == null ||
                    !ZoneSystem.instance.IsActiveAreaLoaded())
                {
                    return;
                }
                Destroy(gameObject);
                try
                {
                    TryInstall(Mine);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("[SelfCost] not installed: " + e.Message);
                }
            }
        }
    }

    // Props that look up their material by location keep asking every frame until the location
    // exists; this parks them and wakes them once a second instead.
    [HarmonyPatch(typeof(MaterialVariationWorld), "Update")]
    internal static class MaterialVariationRetry
    {
        internal static ConfigEntry<bool> Enabled;
        private const float RetrySeconds = 1f;
        /// <summary>
        /// The most components a single Ticker call may re-enable.
        /// </summary>
        private const int MaxWakePerFrame = 64;
        /// <summary>
        /// s_parked, s_woken and s_clockStops are 30-second window counters for the debug log.
        /// </summary>
        private static int s_parked;
        private static int s_woken;
        private static int s_clockStops;
        private static float s_nextLog;
        /// <summary>
        /// The slowest single re-enable in the current log window, with the name of that component.
        /// </summary>
        private static long s_worstWakeTicks;
        private static string s_worstWakeName;

        /// <summary>
        /// Parked components and their wake times, in no order: removal swaps the last entry into
        /// the gap.
        /// </summary>
        private static readonly List<Waiting> s_wait = new List<Waiting>();
        /// <summary>
        /// Instance ids of parked components, added when one is parked and removed when it wakes.
        /// </summary>
        private static readonly HashSet<int> s_ours = new HashSet<int>();

        private struct Waiting
        {
            public MaterialVariationWorld C;
            public float At;
        }

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Retry Material Variation Lookups Once A Second", true,
                "Dungeon and location props that choose their material by location keep asking every frame until " +
                "their location exists; this asks once a second instead. Same materials.");
        }

        /// <summary>
        /// Parks any component still enabled after its Update by disabling it, recording its id and
        /// queuing a wake time. Nothing happens when the setting is off or 50000 entries are
        /// already waiting; such a component keeps updating every frame.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(MaterialVariationWorld __instance)
        {
            if (Enabled == null || !Enabled.Value || __instance == null || !__instance.enabled)
            {
                return;
            }
            int id = __instance.GetInstanceID();
            if (s_wait.Count >= 50000)
            {
                return;
            }
            __instance.enabled = false;
            s_ours.Add(id);
            // Spread the wake times so props parked together do not all wake on one frame.
            s_wait.Add(new Waiting { C = __instance, At = Time.time + RetrySeconds * (0.75f + (id & 255) / 512f) });
            s_parked++;
        }

        internal static class Ticker
        {
            /// <summary>
            /// Round-robin position kept across calls, so each call continues where the last one
            /// stopped.
            /// </summary>
            private static int s_cursor;

            /// <summary>
            /// Examines at most 32 entries starting at the cursor and wrapping to the start.
            /// Destroyed components are dropped, entries not yet due are passed over, and due ones
            /// are removed and re-enabled. It stops early after 64 wakes, or once 0.5 ms have
            /// passed since it began, which is checked after each wake. It then handles the
            /// 30-second debug log.
            /// </summary>
            internal static void Postfix()
            {
                int count = s_wait.Count;
                if (count == 0)
                {
                    return;
                }
                float time = Time.time;
                int woken = 0;
                long start = Stopwatch.GetTimestamp();
                int steps = Mathf.Min(count, 32);
                // Removals shrink the list inside the loop, so its size is checked on every step.
                for (int i = 0; i < steps && s_wait.Count > 0 && woken < MaxWakePerFrame; i++)
                {
                    if (s_cursor >= s_wait.Count)
                    {
                        s_cursor = 0;
                    }
                    Waiting w = s_wait[s_cursor];
                    if (w.C == null)
                    {
                        // Unity reports destroyed components as null. The cursor stays put because
                        // the swap moves another entry into this slot, which the next step
                        // examines.
                        RemoveAt(s_cursor);
                    }
                    else if (time < w.At)
                    {
                        s_cursor++;
                    }
                    else
                    {
                        RemoveAt(s_cursor);
                        s_ours.Remove(w.C.GetInstanceID());
                        // Timing the single enable records the slowest one; in Unity, setting
                        // enabled to true also runs the component's OnEnable.
                        long wake = Stopwatch.GetTimestamp();
                        w.C.enabled = true;
                        wake = Stopwatch.GetTimestamp() - wake;
                        if (wake > s_worstWakeTicks)
                        {
                            s_worstWakeTicks = wake;
                            s_worstWakeName = w.C.name;
                        }
                        woken++;
                        s_woken++;
                        // Elapsed time since the call began, in ms; at 10,000,000 ticks per
                        // second, 5000 ticks reach the 0.5 ms stop.
                        if ((Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency >= 0.5)
                        {
                            s_clockStops++;
                            break;
                        }
                    }
                }

                float now = Time.realtimeSinceStartup;
                if (now >= s_nextLog)
                {
                    FfMarkers.Ensure();
                    using (FfMarkers.ReportMaterial.Auto())
                    {
                        // s_nextLog is 0 only on the first pass, which schedules the log without
                        // writing one.
                        if (s_nextLog > 0f && s_parked + s_woken > 0 && FfLog.DebugOn)
                        {
                            Plugin.Log.LogDebug(string.Format("[OblaLin] [MaterialVariation] last 30 s: {0} prop(s) parked after a miss, {1} woken to retry; {2} waiting",
                                s_parked, s_woken, s_wait.Count));
                        }
                        if (s_nextLog > 0f && s_woken > 0 && FfLog.DebugOn)
                        {
                            Plugin.Log.LogDebug(string.Format("[OblaLin] [MaterialVariation] 0.1.146: {0} frame(s) stopped waking at the 0.5 ms clock; slowest single wake {1:0} us ({2})",
                                s_clockStops, s_worstWakeTicks * 1e6 / Stopwatch.Frequency, s_worstWakeName ?? "none"));
                        }
                        // Starts a fresh 30-second window whether or not anything was logged.
                        s_clockStops = s_woken = s_parked = 0;
                        s_worstWakeTicks = 0L;
                        s_worstWakeName = null;
                        s_nextLog = now + 30f;
                    }
                }
            }

            /// <summary>
            /// Constant-time swap removal: the last entry overwrites slot i and the list shrinks by
            /// one. When i is the last index, it overwrites itself first.
            /// </summary>
            private static void RemoveAt(int i)
            {
                int last = s_wait.Count - 1;
                s_wait[i] = s_wait[last];
                s_wait.RemoveAt(last);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        private static class ClearOnUnload
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Forgets every parked entry when the scene shuts down, so nothing from that scene
                // is woken later.
                s_wait.Clear();
                s_ours.Clear();
            }
        }
    }

    // Replaces the active-area test inside ZDOMan's release and peer-area checks with one that
    // reads the game's settings once a frame instead of once per object.
    [HarmonyPatch]
    internal static class FastActiveArea
    {
        /// <summary>
        /// Checked on every call. When it is off, InZone defers to the game's own test, so the
        /// transpiled methods keep working.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        // Read at most once a frame.
        private static int s_near;
        /// <summary>
        /// s_classic and s_zoneSize are cached together with s_near, once per frame.
        /// </summary>
        private static bool s_classic;
        private static float s_zoneSize;
        /// <summary>
        /// Tests counted since the last 30-second log.
        /// </summary>
        private static long s_calls;
        private static float s_nextLog;
        /// <summary>
        /// Ensures the "on" message is logged once per process.
        /// </summary>
        private static bool s_said;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Fast Active Area Checks", true,
                "The check for which nearby objects are in a player's area (run every 2 s over every " +
                "nearby object) reads the game's settings once a frame instead of once per object. Same answers.");
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS");
            yield return AccessTools.Method(typeof(ZDOMan), "IsInPeerActiveArea");
        }

        /// <summary>
        /// Replaces each call to either static InActiveArea overload with InZone or InPos, which
        /// take the same arguments in the same order, so the evaluation stack is unchanged. Labels
        /// and exception blocks are carried over, so branches that target the call still land on
        /// it.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
        {
            MethodInfo target = AccessTools.Method(typeof(ZNetScene), "InActiveArea",
                new[] { typeof(Vector3), typeof(Vector2s) });
            MethodInfo target2 = AccessTools.Method(typeof(ZNetScene), "InActiveArea",
                new[] { typeof(Vector3), typeof(Vector3) });
            MethodInfo replacement = AccessTools.Method(typeof(FastActiveArea), nameof(InZone));
            MethodInfo replacementV = AccessTools.Method(typeof(FastActiveArea), nameof(InPos));
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            int hits = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Calls(target))
                {
                    list[i] = new CodeInstruction(OpCodes.Call, replacement) { labels = list[i].labels, blocks = list[i].blocks };
                    hits++;
                }
                else if (list[i].Calls(target2))
                {
                    list[i] = new CodeInstruction(OpCodes.Call, replacementV) { labels = list[i].labels, blocks = list[i].blocks };
                    hits++;
                }
            }
            if (hits == 0)
            {
                // Fail safe: without the call the method keeps its original body.
                Plugin.Log.LogWarning("[OblaLin] Fast Active Area Checks: no InActiveArea call in " + (__originalMethod != null ? __originalMethod.Name : null) + "; that method stays vanilla");
            }
            return list;
        }

        /// <summary>
        /// -1 matches no frame, so the first call reads the settings.
        /// </summary>
        private static int s_frame = -1;

        /// <summary>
        /// Converts the centre position to its zone, then runs the zone test.
        /// </summary>
        public static bool InPos(Vector3 point, Vector3 centerPosition)
        {
            return InZone(point, ZoneSystem.GetZone(centerPosition));
        }

        /// <summary>
        /// The largest of the three axis offsets computed below must be within width zone sizes.
        /// The width is 1 when the near simulation distance is 1 and 1.5 otherwise. With near 2 and
        /// not classic, the offset must also lie inside a sphere of radius 1.75 zone sizes. Example
        /// with zone size 64, near 2: the box limit is 96 and r² is 12544. An offset of (90, 0, 60)
        /// passes the box since 90 &lt;= 96, and 8100 + 3600 = 11700 &lt; 12544 passes the sphere.
        /// </summary>
        public static bool InZone(Vector3 point, Vector2s zone)
        {
            // Falls back to the game's own test when the setting is off or the network or zone
            // system is missing.
            if (Enabled == null || !Enabled.Value || ZNet.instance == null || ZoneSystem.instance == null)
            {
                return ZNetScene.InActiveArea(point, zone);
            }
            // Frame-start settings: read once per frame instead of once per object.
            int frame = Time.frameCount;
            if (frame != s_frame)
            {
                s_frame = frame;
                // Later calls in the same frame reuse these values, so a settings change takes
                // effect from the next frame.
                var sim = ZNet.instance.GetSyncedSimulationDistance();
                s_near = sim.NearSimulationDistance;
                s_classic = sim.IsClassic;
                s_zoneSize = ZoneSystem.instance.m_zoneSize;
                if (!s_said)
                {
                    s_said = true;
                    Plugin.Log.LogInfo("[OblaLin] Fast Active Area Checks on (ownership area tests read the settings once a frame)");
                }
            }
            s_calls++;
            Vector3 zonePos = ZoneSystem.GetZonePos(zone);
            float dx = Mathf.Abs(zonePos.x - point.x);
            float dy = Mathf.Abs(zonePos.y);
            float dz = Mathf.Abs(zonePos.z - point.z);
            float maxC = dx > dy ? dx : dy;
            if (dz > maxC) maxC = dz;
            // With zone size 64 and near 1 the limit is 64, so a point 70 units off on x is
            // outside.
            float width = s_near == 1 ? 1f : 1.5f;
            bool inXY = maxC <= (width * s_zoneSize);
            if (s_near == 2 && !s_classic)
            {
                if (!inXY)
                {
                    return false;
                }
                float r = s_zoneSize * 1.75f;
                float ox = zonePos.x - point.x;
                float oy = zonePos.y;
                float oz = zonePos.z - point.z;
                return (ox * ox + oy * oy + oz * oz) < (r * r);
            }
            // The 30-second log is reached only on this path; calls that return through the sphere
            // test still add to s_calls.
            float now = Time.realtimeSinceStartup;
            if (now >= s_nextLog)
            {
                if (s_nextLog > 0f && FfLog.DebugOn)
                {
                    Plugin.Log.LogDebug("[OblaLin] [FastActiveArea] last 30 s: " + s_calls + " ownership area test(s) without a settings read each");
                }
                s_calls = 0;
                s_nextLog = now + 30f;
            }
            return inXY;
        }
    }
}
