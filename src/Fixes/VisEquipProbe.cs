/*
 * Times three VisEquipment methods and logs the results in two windows. Each prefix stores a
 * timestamp in Harmony state, or 0 when the probe is off, and the matching postfix adds the
 * elapsed ticks to that method's window totals. Equipment calls are also tallied per instance and
 * checked for a change in VisEquipSkip's hash. The ten-second flush and the sixty-second
 * skip-counter report run only from the equipment postfix, so no lines appear while
 * UpdateEquipmentVisuals is not called. Reset clears the windows and takes new baselines whenever
 * the setting changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Testing probe for the VisEquipment optimisation: logs how long character gear and colour
    /// updates take, on every character VisEquipment, every ten seconds.
    /// </summary>
    [HarmonyPatch]
    internal static class VisEquipProbe
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Cached copy of the setting, refreshed by the SettingChanged handler, so each hooked call
        /// tests a plain field.
        /// </summary>
        static bool s_on;

        /// <summary>
        /// Keyed by Unity instance ID, with one entry per VisEquipment seen in the current window.
        /// </summary>
        static readonly Dictionary<int, Stat> s_stats = new Dictionary<int, Stat>();
        /// <summary>
        /// Reused on every flush for sorting, so the stats are not copied into a new list each
        /// time.
        /// </summary>
        static readonly List<Stat> s_sort = new List<Stat>();
        static readonly StringBuilder s_sb = new StringBuilder(512);

        /// <summary>
        /// Per-instance totals for one window; Seen marks instances that ran at least once and is
        /// how stale ones are found.
        /// </summary>
        sealed class Stat
        {
            public string Name;
            public string Kind;
            public int Calls;
            public long Ticks;
            public bool Seen;
        }

        /// <summary>
        /// Totals for one method over one window; Changed is filled only for the equipment method.
        /// </summary>
        struct Window { public int Calls; public int Changed; public long Ticks; }

        static Window s_equip, s_colours, s_visuals;
        static float s_next10, s_next60;
        /// <summary>
        /// Skip-counter readings at the start of the sixty-second window; the report logs the
        /// difference from these.
        /// </summary>
        static int s_skipCalls0, s_skipped0, s_colCalls0, s_colSkipped0;
        /// <summary>
        /// Hash read in the equipment prefix and compared in the postfix to decide whether the call
        /// changed anything.
        /// </summary>
        static int s_hashBefore;
        static readonly int[] s_hist = new int[5]; // <10us, <100us, <1ms, <10ms, >=10ms

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Performance", "VisEquipment probe", false,
                new ConfigDescription("Logs how long character gear and colour updates take, every 10 seconds (for testing).",
                    null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            s_on = Enabled.Value;
            Reset();
            // Toggling the setting starts fresh windows, so totals from before the change never
            // mix with those after.
            Enabled.SettingChanged += (_, __) => { s_on = Enabled.Value; Reset(); };
            if (s_on)
            {
                Plugin.Log.LogDebug("[OblaLin] VisEquipment probe on (10 s lines)");
            }
        }

        static void Reset()
        {
            s_stats.Clear();
            s_equip = s_colours = s_visuals = default;
            s_next10 = Time.realtimeSinceStartup + 10f;
            s_next60 = Time.realtimeSinceStartup + 60f;
            s_skipCalls0 = VisEquipSkip.Calls;
            s_skipped0 = VisEquipSkip.Skipped;
            s_colCalls0 = VisColourSkip.Calls;
            s_colSkipped0 = VisColourSkip.Skipped;
        }

        /// <summary>
        /// Checks run in order and the first match wins, so a component matching an earlier check
        /// is never given a later label.
        /// </summary>
        static string KindOf(VisEquipment ve)
        {
            if (ve.m_isArmorStand) return "armorstand";
            if (ve.GetComponent<Player>() != null) return "player";
            if (ve.GetComponent<Humanoid>() != null) return "npc";
            if (ve.GetComponent<Character>() != null) return "creature";
            return "other";
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void EquipPrefix(VisEquipment __instance, out long __state)
        {
            // A state of 0 tells the postfix this call was not timed, including when the probe was
            // turned on mid-call.
            __state = 0;
            if (!s_on) return;
            s_hashBefore = VisEquipSkip.CurrentHash(__instance);
            __state = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void EquipPostfix(VisEquipment __instance, long __state)
        {
            if (!s_on || __state == 0) return;
            var dt = Stopwatch.GetTimestamp() - __state;

            s_equip.Calls++;
            s_equip.Ticks += dt;
            if (VisEquipSkip.CurrentHash(__instance) != s_hashBefore) s_equip.Changed++;

            int id = __instance.GetInstanceID();
            if (!s_stats.TryGetValue(id, out var s))
            {
                // The prefab name and kind are looked up once, on the first call from each
                // instance.
                s = new Stat { Name = Utils.GetPrefabName(__instance.gameObject), Kind = KindOf(__instance) };
                s_stats[id] = s;
            }
            s.Calls++;
            s.Ticks += dt;
            s.Seen = true;

            float now = Time.realtimeSinceStartup;
            // Both flushes are checked only here, after an equipment call.
            if (now >= s_next10) Flush10(now);
            if (now >= s_next60) Flush60(now);
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateColors))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void ColoursPrefix(out long __state)
        {
            __state = s_on ? Stopwatch.GetTimestamp() : 0;
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateColors))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void ColoursPostfix(long __state)
        {
            if (!s_on || __state == 0) return;
            s_colours.Calls++;
            s_colours.Ticks += Stopwatch.GetTimestamp() - __state;
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void VisualsPrefix(out long __state)
        {
            __state = s_on ? Stopwatch.GetTimestamp() : 0;
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void VisualsPostfix(long __state)
        {
            if (!s_on || __state == 0) return;
            var dt = Stopwatch.GetTimestamp() - __state;
            s_visuals.Calls++;
            s_visuals.Ticks += dt;
            // Where the time goes at the top end: how many single calls landed in each band.
            double us = dt * 1e6 / Stopwatch.Frequency;
            // The band is chosen by microseconds per call: a 250 µs call is not under 100 but is
            // under 1000, so band 2 (<1ms) is incremented.
            s_hist[us < 10 ? 0 : us < 100 ? 1 : us < 1000 ? 2 : us < 10000 ? 3 : 4]++;
        }

        static void Part(string label, Window w, float secs, bool changed)
        {
            // Gives microseconds per call and milliseconds of work per second. For example, 500
            // calls totalling 25 ms over 10 s log 50.00 µs/call and 2.50 ms/s.
            double us = w.Calls > 0 ? w.Ticks * 1e6 / Stopwatch.Frequency / w.Calls : 0;
            double ms = w.Ticks * 1000.0 / Stopwatch.Frequency / secs;
            s_sb.Append(label).Append(' ').Append(w.Calls).Append(" calls (")
                .Append(us.ToString("F2")).Append(" µs/call, ").Append(ms.ToString("F2")).Append(" ms/s)");
            if (changed) s_sb.Append(", changed ").Append(w.Changed);
        }

        static void Flush10(float now)
        {
            // The window started ten seconds before s_next10, so a flush arriving 0.5 s late
            // divides by 10.5 s.
            float secs = 10f + (now - s_next10);
            s_sb.Length = 0;
            s_sb.Append("[OblaLin] VisEquipment probe 10 s: ").Append(s_stats.Count).Append(" instances; ");
            Part("UpdateEquipmentVisuals", s_equip, secs, true);
            s_sb.Append("; ");
            Part("UpdateColors", s_colours, secs, false);
            s_sb.Append("; ");
            Part("UpdateVisuals", s_visuals, secs, false);
            s_sb.Append(" [histogram <10µs ").Append(s_hist[0]).Append(" | <100µs ").Append(s_hist[1])
                .Append(" | <1ms ").Append(s_hist[2]).Append(" | <10ms ").Append(s_hist[3])
                .Append(" | >=10ms ").Append(s_hist[4]).Append(']');
            // The histogram covers this window only.
            Array.Clear(s_hist, 0, s_hist.Length);

            s_sort.Clear();
            foreach (var kv in s_stats)
            {
                if (kv.Value.Seen) s_sort.Add(kv.Value);
            }
            // Sorted by total time descending; the loop below logs at most the eight costliest
            // instances.
            s_sort.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
            s_sb.Append("; top:");
            for (int i = 0; i < s_sort.Count && i < 8; i++)
            {
                var s = s_sort[i];
                double us = s.Calls > 0 ? s.Ticks * 1e6 / Stopwatch.Frequency / s.Calls : 0;
                s_sb.Append(i == 0 ? " " : "; ").Append(s.Name).Append(" (").Append(s.Kind)
                    .Append(") ").Append(s.Calls).Append(", ").Append(us.ToString("F2")).Append(" µs/call");
            }
            Plugin.Log.LogDebug(s_sb.ToString());

            s_sort.Clear();
            List<int> gone = null;
            // Instances with no calls this window are collected first and removed afterwards,
            // because a dictionary cannot be changed while it is being enumerated.
            foreach (var kv in s_stats)
            {
                if (!kv.Value.Seen) { (gone ?? (gone = new List<int>())).Add(kv.Key); }
            }
            if (gone != null)
            {
                // Instances not seen in this window are dropped.
                foreach (var id in gone) s_stats.Remove(id);
            }
            // The remaining instances keep their names but start the next window at zero.
            foreach (var kv in s_stats)
            {
                kv.Value.Calls = 0;
                kv.Value.Ticks = 0;
                kv.Value.Seen = false;
            }
            s_visuals = s_colours = s_equip = default;
            s_next10 = now + 10f;
        }

        static void Flush60(float now)
        {
            // Differences from the baselines give the calls and skips made during this
            // sixty-second window.
            int calls = VisEquipSkip.Calls - s_skipCalls0;
            int skipped = VisEquipSkip.Skipped - s_skipped0;
            int cCalls = VisColourSkip.Calls - s_colCalls0;
            int cSkipped = VisColourSkip.Skipped - s_colSkipped0;
            Plugin.Log.LogDebug(string.Format(
                "[OblaLin] VisEquipment skip 60 s: equipment skipped {0} of {1} calls ({2}); "
                + "colours skipped {3} of {4} calls ({5})",
                skipped, calls, VisEquipSkip.Enabled != null && VisEquipSkip.Enabled.Value ? "on" : "off",
                cSkipped, cCalls, VisColourSkip.Enabled != null && VisColourSkip.Enabled.Value ? "on" : "off"));
            // The new baselines start the next window at the current counter values.
            s_skipCalls0 = VisEquipSkip.Calls;
            s_skipped0 = VisEquipSkip.Skipped;
            s_colCalls0 = VisColourSkip.Calls;
            s_colSkipped0 = VisColourSkip.Skipped;
            s_next60 = now + 60f;
        }
    }
}
