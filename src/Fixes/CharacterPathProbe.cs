/*
 * Measures seven Character methods by pairing a Harmony prefix and postfix on each. The prefix
 * stores a Stopwatch timestamp in Harmony's per-call state. The postfix hands that state and the
 * step index to Post, which adds the elapsed ticks and one call to the owned or not-owned slot for
 * that index. All four arrays are shared, indexed in the order of Steps, and emptied after each
 * report. Reports come from Post for step 0, so the 10 s window only advances while
 * CalculateLiquidDepth is being called.
 */
using HarmonyLib;
using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Timing probe for seven steps of Character.FixedUpdate, split into owned and not owned characters. Only
    // patched when the sampler switch is on. The prefix runs first (priority 800), the postfix last (priority 0),
    // and every 10 s one debug line gives ms per second and call counts for each step.
    [HarmonyPatch]
    internal static class CharacterPathProbe
    {
        /// <summary>
        /// Read on every call, so turning the sampler off after patching makes Pre hand out 0, and
        /// Post then ignores the call.
        /// </summary>
        private static bool On { get { return GroundCheckReuse.Sampler != null && GroundCheckReuse.Sampler.Value; } }

        /// <summary>
        /// Index k here names the step whose P/Q pair passes k to Post; the four arrays below are
        /// sized 7 to match this list.
        /// </summary>
        private static readonly string[] Steps =
        {
            "CalculateLiquidDepth", "UpdateGroundTilt", "UpdateWater",
            "UpdateContinousEffects", "UpdateHeatEffects", "UpdateLookTransition", "SetVisible"
        };
        private static readonly long[] s_notOwned = new long[7];
        private static readonly long[] s_owned = new long[7];
        private static readonly int[] s_callsNot = new int[7];
        private static readonly int[] s_callsOwn = new int[7];
        /// <summary>
        /// Real time of the next report; 0 means no window has started yet.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Harmony calls Prepare before applying this class's patches; when it returns false, none
        /// of the prefixes or postfixes are installed, so the switch must be on at patch time.
        /// </summary>
        private static bool Prepare() { return On; }
        /// <summary>
        /// A state of 0 marks a call that must not be counted.
        /// </summary>
        private static void Pre(out long state) { state = On ? Stopwatch.GetTimestamp() : 0; }
        private static void Post(int i, Character c, long state)
        {
            if (state == 0 || c == null) return;
            // Elapsed Stopwatch ticks, taken before the IsOwner check so that check's own cost
            // stays out of the step.
            long t = Stopwatch.GetTimestamp() - state;
            if (c.IsOwner()) { s_owned[i] += t; s_callsOwn[i]++; }
            else { s_notOwned[i] += t; s_callsNot[i]++; }
            if (i != 0) return; // the report is driven by the first step only

            float now = Time.realtimeSinceStartup;
            // The first counted call only opens the window; its ticks still go into the first
            // report.
            if (s_next == 0f) s_next = now + 10f;
            if (now >= s_next)
            {
                double hz = Stopwatch.Frequency;
                // Real window length in seconds, including any overshoot past the due time: a
                // report due at 100 s that fires at 100.4 s divides by 10.4.
                double span = 10f + (now - s_next);
                var sb = new StringBuilder("[OblaLin] character steps ");
                sb.Append(span.ToString("0")).Append(" s (not owned | owned, ms/s, calls):");
                for (int k = 0; k < Steps.Length; k++)
                {
                    // Ticks become ms per second of window: 2,000,000 ticks at a Frequency of
                    // 10,000,000 over a span of 10 is 200 ms / 10 = 20.00.
                    sb.Append(k == 0 ? " " : "; ")
                      .Append(Steps[k]).Append(' ')
                      .Append((s_notOwned[k] * 1000.0 / hz / span).ToString("0.00")).Append(" | ")
                      .Append((s_owned[k] * 1000.0 / hz / span).ToString("0.00"))
                      .Append(" (").Append(s_callsNot[k]).Append('/').Append(s_callsOwn[k]).Append(')');
                }
                Plugin.Log.LogDebug(sb.ToString());
                // The next window starts from now, not from the old due time, so overshoot is not
                // carried over.
                s_next = now + 10f;
                Array.Clear(s_notOwned, 0, 7);
                Array.Clear(s_owned, 0, 7);
                Array.Clear(s_callsNot, 0, 7);
                Array.Clear(s_callsOwn, 0, 7);
            }
        }

        [HarmonyPatch(typeof(Character), "CalculateLiquidDepth"), HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.First)] private static void P0(out long __state) { Pre(out __state); }
        [HarmonyPatch(typeof(Character), "CalculateLiquidDepth"), HarmonyPostfix, HarmonyPriority(HarmonyLib.Priority.Last)] private static void Q0(Character __instance, long __state) { Post(0, __instance, __state); }
        [HarmonyPatch(typeof(Character), "UpdateGroundTilt"), HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.First)] private static void P1(out long __state) { Pre(out __state); }
        [HarmonyPatch(typeof(Character), "UpdateGroundTilt"), HarmonyPostfix, HarmonyPriority(HarmonyLib.Priority.Last)] private static void Q1(Character __instance, long __state) { Post(1, __instance, __state); }
        [HarmonyPatch(typeof(Character), "UpdateWater"), HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.First)] private static void P2(out long __state) { Pre(out __state); }
        [HarmonyPatch(typeof(Character), "UpdateWater"), HarmonyPostfix, HarmonyPriority(HarmonyLib.Priority.Last)] private static void Q2(Character __instance, long __state) { Post(2, __instance, __state); }
        [HarmonyPatch(typeof(Character), "UpdateContinousEffects"), HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.First)] private static void P3(out long __state) { Pre(out __state); }
        [HarmonyPatch(typeof(Character), "UpdateContinousEffects"), HarmonyPostfix, HarmonyPriority(HarmonyLib.Priority.Last)] private static void Q3(Character __instance, long __state) { Post(3, __instance, __state); }
        [HarmonyPatch(typeof(Character), "UpdateHeatEffects"), HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.First)] private static void P4(out long __state) { Pre(out __state); }
        [HarmonyPatch(typeof(Character), "UpdateHeatEffects"), HarmonyPostfix, HarmonyPriority(HarmonyLib.Priority.Last)] private static void Q4(Character __instance, long __state) { Post(4, __instance, __state); }
        [HarmonyPatch(typeof(Character), "UpdateLookTransition"), HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.First)] private static void P5(out long __state) { Pre(out __state); }
        [HarmonyPatch(typeof(Character), "UpdateLookTransition"), HarmonyPostfix, HarmonyPriority(HarmonyLib.Priority.Last)] private static void Q5(Character __instance, long __state) { Post(5, __instance, __state); }
        [HarmonyPatch(typeof(Character), "SetVisible"), HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.First)] private static void P6(out long __state) { Pre(out __state); }
        [HarmonyPatch(typeof(Character), "SetVisible"), HarmonyPostfix, HarmonyPriority(HarmonyLib.Priority.Last)] private static void Q6(Character __instance, long __state) { Post(6, __instance, __state); }
    }
}
