/*
 * Lightweight sampling probes that work only while GroundCheckReuse.SamplerOn is true. They time
 * Character.CustomFixedUpdate, split by whether this peer owns the character, and count
 * Humanoid.SetupVisEquipment calls while sampling which code called them. They also log any
 * ImpactEffect collision that takes at least SlowImpactMs, separating out the time spent in routed
 * RPCs handled inside it. Prefixes run first and finalizers run last, so each measurement wraps
 * any other patches, and depth counters make nested calls count once. Totals build up until
 * TakeTickSplit, which also calls TakeVisRate, formats them against a caller-given window length
 * and clears them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;

namespace OblaLin.Fixes
{
    [HarmonyPatch]
    internal static class PerfProbes
    {
        /// <summary>
        /// These are raw Stopwatch ticks and call counts for the current window, cleared by
        /// TakeTickSplit.
        /// </summary>
        internal static long OwnedTicks, ProxyTicks;
        internal static int OwnedCalls, ProxyCalls;
        /// <summary>
        /// Thread-static, so a call on another thread cannot overwrite this thread's start time or
        /// depth.
        /// </summary>
        [System.ThreadStatic] private static long s_start;
        [System.ThreadStatic] private static int s_depth;

        internal static bool On => GroundCheckReuse.SamplerOn;
        /// <summary>
        /// Harmony calls Prepare when it patches this class; if it returns false, none of these
        /// patches are applied.
        /// </summary>
        private static bool Prepare() { return On; }

        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void TickPre()
        {
            if (!On) return;
            // Only the outermost call records a start time. Reentrant calls just deepen the count.
            if (s_depth++ == 0) s_start = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static void TickPost(Character __instance)
        {
            // A finalizer runs even when the original throws, so the depth stays balanced. The
            // depth-0 guard covers a finalizer whose prefix returned early because the sampler was
            // off at that moment. Ownership is read at the end of the call.
            if (!On || s_depth == 0 || --s_depth != 0) return;
            long dt = Stopwatch.GetTimestamp() - s_start;
            var view = __instance != null ? __instance.m_nview : null;
            if (view != null && view.IsValid() && view.IsOwner()) { OwnedTicks += dt; OwnedCalls++; }
            else { ProxyTicks += dt; ProxyCalls++; }
        }

        /// <summary>
        /// seconds is the window length, and scale turns ticks into milliseconds. Example: with
        /// Frequency 10,000,000, OwnedTicks 5,000,000 and a window of 2 s, the owned share is 500
        /// ms / 2 = 250 ms/s. Over 1,000 calls that is 500 ms × 1000 / 1000 = 500 us per call.
        /// </summary>
        internal static string TakeTickSplit(float seconds)
        {
            double scale = 1000.0 / Stopwatch.Frequency;
            string s = "character ticks: owned " + (OwnedTicks * scale / seconds).ToString("0.0") + " ms/s over "
                     + OwnedCalls + " calls (" + (OwnedCalls > 0 ? OwnedTicks * scale * 1000.0 / OwnedCalls : 0).ToString("0.0") + " us), "
                     + "not owned " + (ProxyTicks * scale / seconds).ToString("0.0") + " ms/s over "
                     + ProxyCalls + " calls (" + (ProxyCalls > 0 ? ProxyTicks * scale * 1000.0 / ProxyCalls : 0).ToString("0.0") + " us); "
                     + TopPrefabs() + "; " + TakeVisRate(seconds);
            OwnedTicks = ProxyTicks = 0;
            OwnedCalls = ProxyCalls = 0;
            return s;
        }

        /// <summary>
        /// Counts the characters alive right now, not those over the window. Players are left out,
        /// the rest are grouped by prefab and ownership, and the five most common prefabs of each
        /// group are listed.
        /// </summary>
        private static string TopPrefabs()
        {
            var owned = new Dictionary<string, int>();
            var proxy = new Dictionary<string, int>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer()) continue;
                string name = Utils.GetPrefabName(c.gameObject);
                var h = c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner() ? owned : proxy;
                h.TryGetValue(name, out int n);
                h[name] = n + 1;
            }
            string Top(Dictionary<string, int> h)
            {
                if (h.Count == 0) return "none";
                return string.Join(", ", System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(h, kv => kv.Value), 5)
                    .Select(kv => kv.Key + " x" + kv.Value));
            }
            return "top owned: " + Top(owned) + "; top not owned: " + Top(proxy);
        }

        internal static int VisOwned, VisProxy, VisSamples;
        private static readonly Dictionary<string, int> s_visCallers = new Dictionary<string, int>();

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void VisPre(Humanoid __instance)
        {
            if (!On || __instance == null) return;
            if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner()) VisOwned++;
            else VisProxy++;

            // The stack is walked only on calls 1, 11, 21 and so on of the window, because
            // capturing a stack trace on every call is costly. VisSamples counts how many walks
            // were made.
            if ((VisOwned + VisProxy) % 10 != 1) return;
            var frames = new System.Diagnostics.StackTrace(1, false).GetFrames();
            string who = "?";
            if (frames != null)
                foreach (var f in frames)
                {
                    var m = f.GetMethod();
                    if (m == null || m.DeclaringType == null) continue;
                    string t = m.DeclaringType.FullName ?? m.DeclaringType.Name;
                    if (t.StartsWith("HarmonyLib") || m.Name.Contains("SetupVisEquipment") || t.Contains("PerfProbes")) continue;
                    who = t + "." + m.Name;
                    break;
                }
            s_visCallers.TryGetValue(who, out int n);
            s_visCallers[who] = n + 1;
            VisSamples++;
        }

        /// <summary>
        /// Reports the call rate over the window, the owned and not-owned split, and the three
        /// most-sampled callers, then clears everything for the next window.
        /// </summary>
        internal static string TakeVisRate(float seconds)
        {
            string top = string.Join(", ", System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(s_visCallers, kv => kv.Value), 3)
                .Select(kv => kv.Key + " x" + kv.Value));
            string s = "SetupVisEquipment " + ((VisOwned + VisProxy) / seconds).ToString("0.0") + "/s (owned " + VisOwned + ", not owned " + VisProxy
                     + "; callers sampled " + VisSamples + ": " + (top.Length > 0 ? top : "none") + ")";
            VisOwned = VisProxy = VisSamples = 0;
            s_visCallers.Clear();
            return s;
        }

        private const float SlowImpactMs = 20f;
        private static long s_impactStart, s_rpcStart, s_rpcTicks;
        private static int s_impactDepth, s_rpcDepth, s_rpcCount;

        [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ImpactPre()
        {
            // The RPC accumulators reset at the start of each outermost impact, so the network
            // time reported belongs to that impact alone.
            if (!On || s_impactDepth++ != 0) return;
            s_impactStart = Stopwatch.GetTimestamp();
            s_rpcTicks = 0;
            s_rpcCount = 0;
        }

        [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static void ImpactPost(ImpactEffect __instance, UnityEngine.Collision info)
        {
            if (!On || s_impactDepth == 0 || --s_impactDepth != 0) return;
            // The log line fires only at or above the threshold. The remainder, ms minus netMs, is
            // the time spent outside routed RPCs.
            double ms = (Stopwatch.GetTimestamp() - s_impactStart) * 1000.0 / Stopwatch.Frequency;
            if (ms < SlowImpactMs) return;
            string who = __instance != null ? Utils.GetPrefabName(__instance.gameObject) : "?";
            string hit = info?.collider != null ? (info.collider.attachedRigidbody != null ? info.collider.attachedRigidbody.name : info.collider.transform.root.name) : "?";
            double netMs = s_rpcTicks * 1000.0 / Stopwatch.Frequency;
            Plugin.Log.LogDebug($"[OblaLin] slow impact {ms:0.0} ms: {who} hit {hit} at {info?.relativeVelocity.magnitude ?? 0:0.0} m/s; "
                              + $"routed RPCs handled inside it {s_rpcCount} taking {netMs:0.0} ms, the rest {ms - netMs:0.0} ms (vanilla damage / effects / spawns)");
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void RpcPre()
        {
            // RPCs are timed only while an impact is in progress. s_impactDepth rises only when On
            // is true, so this needs no separate check.
            if (s_impactDepth > 0 && s_rpcDepth++ == 0) s_rpcStart = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static void RpcPost()
        {
            // The depth guard ignores a finalizer whose prefix did not count, and only the
            // outermost RPC adds to the total.
            if (s_rpcDepth > 0 && --s_rpcDepth == 0)
            {
                s_rpcTicks += Stopwatch.GetTimestamp() - s_rpcStart;
                s_rpcCount++;
            }
        }
    }
}
