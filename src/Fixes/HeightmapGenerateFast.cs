/*
 * Speeds up terrain tile building by patching three Heightmap methods, each of which falls back to
 * vanilla behaviour when the feature is off or a lookup fails. The Initialize prefix raises
 * m_heights' capacity to the full vertex count. The Generate transpiler starts the height-copy
 * loop's counter at the value returned by CopyAll, which copies base heights straight between the
 * two lists' backing arrays through a field reference to List<float>._items. The ApplyModifiers
 * transpiler routes four ToArray calls to Copy, which hands out pooled arrays while the outermost
 * ApplyModifiers call runs. Generate's prefix and finalizer time each call and its thread
 * allocation, and Report logs and resets the shared static counters every 30 s.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Terrain tiles copy their height list in one bulk copy, reuse two pooled
    /// scratch arrays in ApplyModifiers, and size a new tile's height list once.
    /// Every failure degrades to the vanilla code.
    /// </summary>
    internal static class HeightmapGenerateFast
    {
        /// <summary>
        /// Stays null until Bind runs, so On reads false and every patch takes its vanilla path
        /// until then.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Must run before the patches can have any effect; the entry defaults to true.
        /// </summary>
        internal static void Bind(ConfigFile c) =>
            Enabled = c.Bind("Performance", "Faster Heightmap Generate", true,
                "Terrain tiles build their height list with one bulk copy and reuse their scratch arrays instead of allocating "
                + "two new ones per tile, and a new tile's height list is sized once instead of growing. Same heights, same paint; "
                + "fewer allocations while you travel and while terrain is edited.");

        private static bool On => Enabled != null && Enabled.Value;

        // List<float> backing array.
        private static readonly AccessTools.FieldRef<List<float>, float[]> s_items = TryItems();

        /// <summary>
        /// Returns null instead of throwing when List&lt;float&gt; has no _items field; CopyAll and
        /// Copy both check for null and fall back.
        /// </summary>
        private static AccessTools.FieldRef<List<float>, float[]> TryItems()
        {
            try { return AccessTools.FieldRefAccess<List<float>, float[]>("_items"); }
            catch { return null; }
        }

        /// <summary>
        /// Resolved once from the Heightmap type; the Initialize prefix and CopyAll read the height
        /// list through it.
        /// </summary>
        private static readonly FieldInfo f_heights = AccessTools.Field(typeof(Heightmap), "m_heights");
        // Field of the build data's runtime type, resolved from the live instance.
        private static FieldInfo f_baseHeights;
        /// <summary>
        /// The build data's declared type is not used here; only the m_baseHeights field found on
        /// its runtime instance matters.
        /// </summary>
        private static readonly FieldInfo f_buildData = AccessTools.Field(typeof(Heightmap), "m_buildData");
        /// <summary>
        /// Read as a boxed int; PresizeHeights skips the tile when the value is not an int.
        /// </summary>
        private static readonly FieldInfo f_width = AccessTools.Field(typeof(Heightmap), "m_width");
        /// <summary>
        /// Counts of bulk copies, pooled arrays and presized lists; Report logs them and zeroes
        /// them each window.
        /// </summary>
        private static int s_bulk, s_pooled, s_presized;

        // ---------------- generate timing and allocation proof ------------------

        /// <summary>
        /// GC.GetAllocatedBytesForCurrentThread, read before and after Generate,
        /// so a summary can say in kilobytes what one generate call allocates.
        /// </summary>
        private static readonly System.Func<long> s_allocated = BindAllocated();

        /// <summary>
        /// Per-window Generate statistics, filled by the finalizer and zeroed by Report.
        /// </summary>
        private static int s_calls;
        private static double s_ms, s_worstMs;
        private static long s_allocBytes;
        private static long s_windowStart;
        private static bool s_saidOn;
        /// <summary>
        /// Set by the Generate prefix and read by the finalizer; one shared slot, not one per call.
        /// </summary>
        private static long s_allocAtStart;

        /// <summary>
        /// Looks the method up by reflection, so a runtime without it yields null and allocation is
        /// reported as not measurable.
        /// </summary>
        private static System.Func<long> BindAllocated()
        {
            try
            {
                MethodInfo m = typeof(GC).GetMethod("GetAllocatedBytesForCurrentThread", BindingFlags.Static | BindingFlags.Public);
                return m != null ? (System.Func<long>)Delegate.CreateDelegate(typeof(System.Func<long>), m) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns 0 when the counter is missing or throws; the finalizer treats 0 as "no reading"
        /// and adds nothing.
        /// </summary>
        private static long AllocatedNow()
        {
            try { return s_allocated != null ? s_allocated() : 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// One line the first time, then a summary at Debug every 30 s.
        /// </summary>
        private static void Report()
        {
            if (!s_saidOn)
            {
                s_saidOn = true;
                Plugin.Log.LogInfo("[OblaLin] Faster Heightmap Generate on: bulk height copy " +
                    (s_items != null ? "ready" : "OFF (list storage not reachable)") +
                    ", pooled scratch arrays, pre-sized height lists; proof at Debug every 30 s");
            }
            long now = Stopwatch.GetTimestamp();
            // The first call only opens the window, and the counts gathered up to then carry into
            // the first summary.
            if (s_windowStart == 0) { s_windowStart = now; return; }
            // Stopwatch.Frequency is ticks per second, so this waits for 30 seconds' worth of
            // ticks.
            if (now - s_windowStart < 30L * Stopwatch.Frequency) return;
            if (FfLog.DebugOn)
            {
                // Math.Max keeps an empty window from dividing by zero; for example, 61440 bytes
                // over 20 calls gives 3.0 KB per call.
                string alloc = s_allocated != null
                    ? string.Format("{0:0.0} KB allocated per call", s_allocBytes / 1024.0 / Math.Max(1, s_calls))
                    : "allocation not measurable on this runtime";
                Plugin.Log.LogDebug(string.Format("[OblaLin] [HeightmapGenerate] last 30 s: {0} Generate call(s), avg {1:0.000} ms, worst {2:0.00} ms, {3}; " +
                    "bulk copies {4}, pooled scratch arrays {5}, height lists pre-sized {6}",
                    s_calls, s_ms / Math.Max(1, s_calls), s_worstMs, alloc, s_bulk, s_pooled, s_presized));
            }
            // Reset even when Debug logging is off, so each summary covers exactly one window.
            s_calls = s_bulk = s_pooled = s_presized = 0;
            s_ms = s_worstMs = 0;
            s_allocBytes = 0;
            s_windowStart = now;
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Initialize))]
        private static class PresizeHeights
        {
            /// <summary>
            /// Runs before Initialize fills the list, so the list grows to its final size at most
            /// once.
            /// </summary>
            private static void Prefix(Heightmap __instance)
            {
                if (!On || __instance == null) return;
                try
                {
                    var list = f_heights?.GetValue(__instance) as List<float>;
                    if (list == null || !(f_width?.GetValue(__instance) is int width)) return;
                    // A tile of width w has (w+1) vertices per side; width 64 gives 65 × 65 = 4225
                    // heights.
                    int need = (width + 1) * (width + 1);
                    // Skips the list when it already holds the full count or has enough room, so
                    // Capacity is only ever raised and never set below Count.
                    if (list.Count == need || list.Capacity >= need) return;
                    list.Capacity = need;
                    s_presized++;
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Generate))]
        private static class BulkCopy
        {
            /// <summary>
            /// The indexer setter identifies the vanilla copy loop, which writes each height with
            /// list[i] = value.
            /// </summary>
            private static readonly MethodInfo s_setItem = AccessTools.PropertySetter(typeof(List<float>), "Item");

            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(out long __state)
            {
                // A state of 0 means the feature was off at entry, and the finalizer then records
                // nothing.
                __state = On ? Stopwatch.GetTimestamp() : 0;
                if (__state != 0) s_allocAtStart = AllocatedNow();
            }

            [HarmonyFinalizer]
            [HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, long __state)
            {
                if (__state != 0)
                {
                    // Converts elapsed Stopwatch ticks to milliseconds.
                    double ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
                    s_calls++;
                    s_ms += ms;
                    if (ms > s_worstMs) s_worstMs = ms;
                    long now = AllocatedNow();
                    // Only count what was really allocated here.
                    if (now > 0 && s_allocAtStart > 0 && now >= s_allocAtStart)
                        s_allocBytes += now - s_allocAtStart;
                    Report();
                }
                // Returning the incoming exception keeps Harmony's behaviour unchanged: the
                // original error is rethrown, or null means no error.
                return __exception;
            }

            /// <summary>
            /// Replaces the loop counter's initial 0 with the number of values
            /// CopyAll already copied, so the vanilla loop only runs when the bulk
            /// copy did not happen.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Works on a copy so the instructions can be searched more than once and edited by
                // index.
                var list = new List<CodeInstruction>(instructions);
                int set = -1, sets = 0;
                // Exactly one set_Item call is required; with none or several, the loop cannot be
                // identified reliably.
                for (int i = 0; i < list.Count; i++)
                    if (list[i].Calls(s_setItem)) { set = i; sets++; }
                int start = -1;
                // Walks back from the set call to the nearest "ldc.i4.0; stloc" pair and takes it
                // as the loop counter's initialisation.
                if (sets == 1)
                    for (int i = set - 1; i > 0; i--)
                        if (list[i - 1].opcode == OpCodes.Ldc_I4_0 && list[i].IsStloc())
                        { start = i - 1; break; }
                // The unmodified instructions are returned, so Generate runs as vanilla.
                if (start < 0)
                {
                    Plugin.Log.LogWarning("[OblaLin] Faster Heightmap Generate: the height copy loop was not where expected (" +
                        sets + " List<float> set call(s)); that part stays vanilla");
                    return list;
                }
                // Swaps ldc.i4.0 for ldarg.0 (the Heightmap) followed by a call to CopyAll, so the
                // counter is stored from CopyAll's return value. The labels and exception blocks
                // move with it, so jumps that targeted the old instruction still land on the
                // initialisation.
                var publish = new CodeInstruction(OpCodes.Ldarg_0);
                publish.labels.AddRange(list[start].labels);
                publish.blocks.AddRange(list[start].blocks);
                list[start] = publish;
                list.Insert(start + 1,
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BulkCopy), nameof(CopyAll))));
                return list;
            }

            /// <summary>
            /// Bulk version of the copy loop: Heightmap.m_heights gets all
            /// m_buildData.m_baseHeights values, in the same index order. Returns how
            /// many values were copied (0 when the vanilla loop should run instead).
            /// </summary>
            private static int CopyAll(Heightmap hm)
            {
                // Returning 0 leaves the counter at its vanilla start, so the loop copies every
                // value itself.
                if (!On || s_items == null) return 0;
                try
                {
                    var list = f_heights.GetValue(hm) as List<float>;
                    object bd = f_buildData.GetValue(hm);
                    if (list == null || bd == null) return 0;
                    // Resolved from the first build data seen and cached for all later calls.
                    if (f_baseHeights == null) f_baseHeights = AccessTools.Field(bd.GetType(), "m_baseHeights");
                    var bases = f_baseHeights?.GetValue(bd) as List<float>;
                    if (bases == null) return 0;
                    int n = list.Count;
                    // Counts must match and be non-zero. On success the counter starts at n, so
                    // the loop's index range has already been covered.
                    if (bases.Count != n || n == 0) return 0;
                    // Copies between backing arrays without going through the indexer, so Count
                    // and each list's own bookkeeping are left untouched. For example, 4225 floats
                    // move in one call.
                    Array.Copy(s_items(bases), s_items(list), n);
                    s_bulk++;
                    return n;
                }
                catch { return 0; }
            }
        }

        [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
        private static class PooledScratch
        {
            /// <summary>
            /// Nesting depth of ApplyModifiers. Copy pools arrays only at depth 1, so an inner call
            /// cannot overwrite arrays the outer call is still using.
            /// </summary>
            private static int s_depth;

            /// <summary>
            /// The static Copy takes the list as its only argument, so replacing the instance
            /// ToArray call with it leaves the stack layout unchanged.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var list = new List<CodeInstruction>(instructions);
                int n = 0;
                for (int i = 0; i < list.Count; i++)
                    if (list[i].Calls(s_toArray))
                    {
                        list[i] = new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(PooledScratch), nameof(Copy))) { labels = list[i].labels, blocks = list[i].blocks };
                        n++;
                    }
                // Exactly four replacements are required; any other count returns the original
                // instructions and leaves ApplyModifiers vanilla.
                if (n != 4)
                {
                    Plugin.Log.LogWarning("[OblaLin] Faster Heightmap Generate: ApplyModifiers has " + n + " height ToArray call(s), 4 expected; that part stays vanilla");
                    return instructions;
                }
                return list;
            }

            [HarmonyPrefix]
            private static void Enter() => s_depth++;

            [HarmonyFinalizer]
            private static Exception Leave(Exception __exception)
            {
                // The guard keeps the depth from going negative if Leave ever runs without a
                // matching Enter.
                if (s_depth > 0) s_depth--;
                return __exception;
            }

            /// <summary>
            /// Keyed by list count, so each pooled array's length equals the count exactly.
            /// </summary>
            private static readonly Dictionary<int, Pair> s_pool = new Dictionary<int, Pair>(2);
            private static readonly MethodInfo s_toArray = AccessTools.Method(typeof(List<float>), "ToArray");
            // Two arrays per size, handed out alternately.
            private sealed class Pair { public float[] A, B; public bool NextB; }

            private static float[] Copy(List<float> list)
            {
                // Any disabled, unavailable or nested case falls back to a real ToArray, and a
                // null list gives null.
                if (!On || s_items == null || list == null || s_depth != 1) return list?.ToArray();
                int n = list.Count;
                Pair p;
                if (!s_pool.TryGetValue(n, out p))
                {
                    // At most four distinct sizes are pooled; a fifth size always gets a fresh
                    // array.
                    if (s_pool.Count >= 4) return list.ToArray();
                    p = new Pair { A = new float[n], B = new float[n] };
                    s_pool[n] = p;
                }
                // Alternates between A and B, so two consecutive calls of the same size get
                // different arrays. For size 4225, calls one, two and three return A, B, then A
                // again, overwriting the first.
                float[] r = p.NextB ? p.B : p.A;
                p.NextB = !p.NextB;
                // The copy is exactly n floats, which is the full length of the pooled array.
                Array.Copy(s_items(list), r, n);
                s_pooled++;
                return r;
            }
        }
    }
}
