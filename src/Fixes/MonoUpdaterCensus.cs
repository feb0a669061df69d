/*
 * Times the four MonoUpdatersExtra step loops (UpdateAI, CustomFixedUpdate, CustomUpdate,
 * CustomLateUpdate) separately for each profileScope string they receive. Each loop gets a
 * priority-801 prefix, which stores a Stopwatch timestamp in Harmony's __state, and a priority -1
 * postfix, which hands the elapsed ticks to End. End adds them to a Slot keyed by the scope name
 * and then calls Flush. Flush counts distinct frames and, after 30 s of real time, writes one
 * debug line sorted by total cost and zeroes every slot. Prepare subscribes once to the setting's
 * change event so that toggling it live restarts the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    ///  Measurement only: times each MonoUpdaters step list call under its profile scope name, so the cost
    ///  of creature AI, characters, animation, sounds, smoke, lights and the rest is readable as its own line.
    ///
    ///  Each line covers a 30 s window: for each scope, ms per rendered frame, calls per second, instances
    ///  per call, and the worst call. Off by default; with it off each hook costs one compare.
    /// </summary>
    [HarmonyPatch]
    internal static class MonoUpdaterCensus
    {
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Harmony skips patching the class when Prepare returns false, so Bind must run before
        /// patching or no hook is installed. Prepare can be called more than once, and s_liveHooked
        /// stops the handler from being added twice.
        /// </summary>
        private static bool Prepare()
        {
            if (Enabled != null && !s_liveHooked)
            {
                s_liveHooked = true;
                // Setting s_next back to 0 makes the next Flush start a fresh window without
                // writing a line, because Flush only prints when s_next > 0.
                Enabled.SettingChanged += delegate
                {
                    foreach (var s in s_slots.Values)
                    {
                        s.Sum = s.Max = s.Instances = 0;
                        s.Calls = 0;
                    }

                    s_frames = 0;
                    s_next = 0f;
                    Plugin.Log.LogInfo("[OblaLin] MonoUpdater Census now " + (Enabled.Value ? "ON" : "OFF")
                        + ", applied live: " + (Enabled.Value
                            ? "slots reset, a fresh 30 s window starts"
                            : "timing stops (one compare per hook)"));
                };
            }

            return Enabled != null;
        }

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Debugging", "MonoUpdater Census", false,
                "Measurement only: every 30 s writes one Debug log line with the cost of each MonoUpdaters list "
                + "(creature AI, characters, animations, sounds, smoke, lights and so on): ms per frame, calls "
                + "per second, instances per call. Slight overhead while on. Changes nothing in the game.");
        }

        private static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>
        /// A state of 0 means "not timing", and End returns at once when it sees it. A call that
        /// began while the setting was off is therefore never counted, even if the setting is
        /// turned on before the call ends.
        /// </summary>
        private static void Begin(out long state)
        {
            state = On ? Stopwatch.GetTimestamp() : 0;
        }

        /// <summary>
        /// Adds one call's elapsed ticks, its instance count and a possible new maximum to the slot
        /// for its scope. Only the first 64 distinct scope names get slots; calls under any later
        /// name are dropped without running Flush.
        /// </summary>
        private static void End(long state, string scope, int count)
        {
            if (state == 0 || scope == null)
                return;
            long d = Stopwatch.GetTimestamp() - state;
            Slot s;
            if (!s_slots.TryGetValue(scope, out s))
            {
                if (s_slots.Count >= 64)
                    return;
                s_slots[scope] = s = new Slot();
            }

            // Sum and Max are kept in Stopwatch ticks. Flush converts them to milliseconds only
            // when it writes the line.
            s.Sum += d;
            s.Calls++;
            s.Instances += count;
            if (d > s.Max)
                s.Max = d;

            // Flush is called only after a counted call, so frames and windows advance only while
            // at least one scope is being timed.
            Flush();
        }

        // Each step loop passes its list and the profile scope name it runs under; a call without a scope
        // is not counted.

        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.UpdateAI))]
        [HarmonyPrefix, HarmonyPriority(801)]
        private static void AiBegin(out long __state)
        {
            // Priority 801 puts this prefix ahead of Priority.First prefixes, and the -1 postfix
            // runs after Priority.Last ones. Other mods' hooks on these loops are therefore inside
            // the measured time.
            Begin(out __state);
        }

        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.UpdateAI))]
        [HarmonyPostfix, HarmonyPriority(-1)]
        private static void AiEnd(long __state, List<IUpdateAI> source, string profileScope)
        {
            // A null list counts as zero instances, so the call is still timed.
            End(__state, profileScope, source?.Count ?? 0);
        }

        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.CustomFixedUpdate))]
        [HarmonyPrefix, HarmonyPriority(801)]
        private static void FixedBegin(out long __state)
        {
            Begin(out __state);
        }

        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.CustomFixedUpdate))]
        [HarmonyPostfix, HarmonyPriority(-1)]
        private static void FixedEnd(long __state, List<IMonoUpdater> source, string profileScope)
        {
            End(__state, profileScope, source?.Count ?? 0);
        }

        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.CustomUpdate))]
        [HarmonyPrefix, HarmonyPriority(801)]
        private static void UpdBegin(out long __state)
        {
            Begin(out __state);
        }

        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.CustomUpdate))]
        [HarmonyPostfix, HarmonyPriority(-1)]
        private static void UpdEnd(long __state, List<IMonoUpdater> source, string profileScope)
        {
            End(__state, profileScope, source?.Count ?? 0);
        }

        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.CustomLateUpdate))]
        [HarmonyPrefix, HarmonyPriority(801)]
        private static void LateBegin(out long __state)
        {
            Begin(out __state);
        }

        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.CustomLateUpdate))]
        [HarmonyPostfix, HarmonyPriority(-1)]
        private static void LateEnd(long __state, List<IMonoUpdater> source, string profileScope)
        {
            End(__state, profileScope, source?.Count ?? 0);
        }

        /// <summary>
        /// Counts each frame once, however many scopes report during it. s_lastFrame starts at -1,
        /// so frame 0 is counted too.
        /// </summary>
        private static void Flush()
        {
            int f = Time.frameCount;
            if (f != s_lastFrame)
            {
                s_lastFrame = f;
                s_frames++;
            }

            float now = Time.realtimeSinceStartup;
            if (now < s_next)
                return;

            // The first Flush after startup, or after a toggle, only opens a window because s_next
            // is still 0. The first line therefore appears about 30 s later.
            if (s_next > 0f && s_frames > 0 && s_slots.Count > 0 && FfLog.DebugOn)
            {
                // Converts ticks to milliseconds. At a Stopwatch frequency of 10,000,000 one tick
                // is 0.0001 ms.
                double msPerTick = 1000.0 / Stopwatch.Frequency;
                // The 0.001 s floor keeps the per-second rate finite if the window is near zero
                // length.
                double seconds = Mathf.Max(0.001f, now - s_windowStart);
                var list = new List<KeyValuePair<string, Slot>>(s_slots);
                list.Sort(delegate (KeyValuePair<string, Slot> a, KeyValuePair<string, Slot> b)
                {
                    // Compares b to a, so the list is sorted by descending total cost and the
                    // heaviest scope is printed first.
                    return b.Value.Sum.CompareTo(a.Value.Sum);
                });
                long sum = 0;
                foreach (var kv in list)
                    sum += kv.Value.Sum;
                var sb = new System.Text.StringBuilder(1024);
                // Example: a combined sum of 3,000,000 ticks at 10 MHz is 300 ms. Over 1,800
                // frames that prints 0.167 ms/frame.
                sb.Append(string.Format("[OblaLin] [MonoCensus] {0:0} s, {1} frames, all lists {2:0.000} ms/frame:",
                    seconds, s_frames, sum * msPerTick / s_frames));
                foreach (var kv in list)
                {
                    var s = kv.Value;
                    if (s.Calls == 0)
                        continue;
                    // Removes a leading "MonoUpdaters." from the scope name so that each entry is
                    // shorter.
                    string nm = kv.Key.StartsWith("MonoUpdaters.") ? kv.Key.Substring("MonoUpdaters.".Length)
                        : kv.Key;
                    // ms/f divides by frames that had counted calls, not by every rendered frame.
                    // Calls/s divides by window seconds. Instances is the average list length per
                    // call, and max is the worst single call in ms.
                    sb.Append(string.Format(" | {0} {1:0.000} ms/f, {2:0}/s, {3:0.#} inst, max {4:0.00}",
                        nm, s.Sum * msPerTick / s_frames, s.Calls / seconds, (double)s.Instances / s.Calls,
                        s.Max * msPerTick));
                }

                Plugin.Log.LogDebug(sb.ToString());
            }

            // Slots are zeroed even when nothing was logged (for example, debug output off), so
            // each window starts clean. Slots themselves are never removed.
            foreach (var s in s_slots.Values)
            {
                s.Sum = s.Max = s.Instances = 0;
                s.Calls = 0;
            }

            s_frames = 0;
            s_windowStart = now;
            s_next = now + 30f;
        }

        /// <summary>
        /// Per-scope totals for one window: summed and worst ticks, summed list lengths, and the
        /// number of calls.
        /// </summary>
        private sealed class Slot
        {
            public long Sum;
            public long Max;
            public long Instances;
            public int Calls;
        }

        private static readonly Dictionary<string, Slot> s_slots = new Dictionary<string, Slot>(32);
        private static bool s_liveHooked;
        private static int s_lastFrame = -1, s_frames;
        private static float s_next;
        private static float s_windowStart;
    }
}
