/*
 * Cuts repeated Animator writes in ZSyncAnimation.SyncParameters for instances this peer does not
 * own. The prefix finds or builds a per-instance State, skips caching for owned instances, clears
 * the cache when the controller changes or a sampled parameter no longer reads back as cached, and
 * then publishes the state in s_cur. The transpiler redirects SetBool, SetFloat, SetInteger and
 * the speed setter to Write hooks that consult Skip while s_cur is set. The finalizer clears
 * s_cur, adds the elapsed time and calls Report. Disabling a ZSyncAnimation drops its state.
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
    /// ZSyncAnimation re-writes every synced Animator parameter each step. For
    /// characters another peer owns, this caches the last value written per
    /// parameter and skips writes of an unchanged value. A controller swap or a
    /// read-back that no longer matches clears the cache.
    /// </summary>
    internal static class SyncedAnimatorCache
    {
        /// <summary>
        /// Null until Bind runs; On then reads false and the hooks write straight through.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        internal static void Bind(ConfigFile c) =>
            Enabled = c.Bind("Performance", "Skip Unchanged Synced Animator Values", true,
                "Characters someone else controls (other players, creatures owned by another player) stop re-sending "
                + "every unchanged animation value to Unity 50 times a second. The same animations either way.");

        private static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Every parameter value is stored as a float: bools as 1 or 0, ints converted to float.
        /// </summary>
        private enum PType : byte { Bool, Float, Int }

        /// <summary>
        /// What was last written to an Animator, per parameter name hash.
        /// </summary>
        private sealed class State
        {
            public Animator Animator;
            public RuntimeAnimatorController Controller;
            /// <summary>
            /// Maps a parameter name hash to its slot index in the parallel arrays below.
            /// </summary>
            public readonly Dictionary<int, int> SlotOf = new Dictionary<int, int>();
            public float[] Value, Default;
            public PType[] Type;
            /// <summary>
            /// A false slot means the next write for that parameter always reaches the Animator.
            /// </summary>
            public bool[] Known;
            // The last slot written with a non-default value, read back once per step.
            public int SampleSlot = -1, SampleHash;
            public bool HasSpeed;
            public float Speed;
            /// <summary>
            /// Ownership seen on the previous step, used to clear the cache once when ownership
            /// changes.
            /// </summary>
            public bool WasOwner;

            /// <summary>
            /// Forgets written values and the sample, but keeps the slot layout, defaults and
            /// controller.
            /// </summary>
            public void Clear()
            {
                if (Known != null) Array.Clear(Known, 0, Known.Length);
                SampleSlot = -1;
                HasSpeed = false;
            }
        }

        /// <summary>
        /// Parameters with these names, or names starting with "emote_", get no slot, so Skip never
        /// suppresses their writes.
        /// </summary>
        private static readonly HashSet<string> s_directNames = new HashSet<string>
        {
            "alert", "tilt", "sleeping", "wakeup", "near", "state", "visible",
            "Stand", "dropped", "anglevel",
        };

        private static readonly FieldInfo f_nview = AccessTools.Field(typeof(ZSyncAnimation), "m_nview");
        private static readonly FieldInfo f_animator = AccessTools.Field(typeof(ZSyncAnimation), "m_animator");
        private static readonly FieldInfo f_boolHashes = AccessTools.Field(typeof(ZSyncAnimation), "m_boolHashes");
        private static readonly FieldInfo f_boolDefaults = AccessTools.Field(typeof(ZSyncAnimation), "m_boolDefaults");
        private static readonly FieldInfo f_floatHashes = AccessTools.Field(typeof(ZSyncAnimation), "m_floatHashes");
        private static readonly FieldInfo f_floatDefaults = AccessTools.Field(typeof(ZSyncAnimation), "m_floatDefaults");
        private static readonly FieldInfo f_intHashes = AccessTools.Field(typeof(ZSyncAnimation), "m_intHashes");
        private static readonly FieldInfo f_intDefaults = AccessTools.Field(typeof(ZSyncAnimation), "m_intDefaults");

        /// <summary>
        /// One cache per ZSyncAnimation instance; the prefix empties it entirely once it exceeds
        /// 4096 entries.
        /// </summary>
        private static readonly Dictionary<ZSyncAnimation, State> s_states = new Dictionary<ZSyncAnimation, State>();

        // ------------------------------- stat proof ------------------------------

        private static State s_cur;   // set by SyncStep's prefix, read by the Write hooks
        private static long s_steps, s_done, s_skipped, s_checks, s_resets, s_swaps, s_ticks;
        private static long s_windowStart;
        private static bool s_saidOn;

        /// <summary>
        /// Slots are assigned in order: bools, then floats, then ints. If a hash appears twice, the
        /// later slot wins in SlotOf and the earlier slot goes unused.
        /// </summary>
        private static State Build(ZSyncAnimation z, Animator a)
        {
            var st = new State { Animator = a, Controller = a.runtimeAnimatorController };
            var all = new List<(int hash, PType type, float def)>();
            Add(all, z.m_syncBools, f_boolHashes.GetValue(z) as int[], f_boolDefaults.GetValue(z) as bool[], null, null, PType.Bool);
            Add(all, z.m_syncFloats, f_floatHashes.GetValue(z) as int[], null, f_floatDefaults.GetValue(z) as float[], null, PType.Float);
            Add(all, z.m_syncInts, f_intHashes.GetValue(z) as int[], null, null, f_intDefaults.GetValue(z) as int[], PType.Int);
            int n = all.Count;
            st.Value = new float[n]; st.Default = new float[n];
            st.Type = new PType[n]; st.Known = new bool[n];
            for (int i = 0; i < n; i++)
            {
                st.SlotOf[all[i].hash] = i;
                st.Type[i] = all[i].type;
                st.Default[i] = all[i].def;
            }
            return st;
        }

        private static void Add(List<(int, PType, float)> into, List<string> names, int[] hashes,
            bool[] bdef, float[] fdef, int[] idef, PType type)
        {
            if (names == null || hashes == null) return;
            // Walks names and hashes in step and stops at the shorter of the two lists.
            for (int i = 0; i < names.Count && i < hashes.Length; i++)
            {
                string name = names[i];
                if (name == null || s_directNames.Contains(name) || name.StartsWith("emote_", StringComparison.Ordinal)) continue;
                // Encodes the default as a float. For example, a bool default of true gives 1, and
                // a missing default array gives 0.
                float def = type == PType.Float
                    ? (fdef != null && i < fdef.Length ? fdef[i] : 0)
                    : (type == PType.Bool
                        ? (bdef != null && i < bdef.Length && bdef[i] ? 1 : 0)
                        : (idef != null && i < idef.Length ? idef[i] : 0));
                into.Add((hashes[i], type, def));
            }
        }

        private static float Read(Animator a, int hash, PType t)
        {
            switch (t)
            {
                case PType.Float: return a.GetFloat(hash);
                case PType.Bool: return a.GetBool(hash) ? 1 : 0;
                default: return a.GetInteger(hash);
            }
        }

        /// true = same value already, skip the write; false = write (and remember)
        private static bool Skip(int hash, float v)
        {
            var st = s_cur;
            // With no current state or an unknown hash, the write always goes through.
            if (st == null || !st.SlotOf.TryGetValue(hash, out int i)) return false;
            // Uses exact float equality, so a NaN value never matches and is always written.
            if (st.Known[i] && st.Value[i] == v) { s_skipped++; return true; }
            st.Known[i] = true;
            st.Value[i] = v;
            // Only a non-default value can be sampled, because a parameter reset to its default
            // would read back the same as a cached default.
            if (v != st.Default[i]) { st.SampleSlot = i; st.SampleHash = hash; }
            return false;
        }

        private static void WriteBool(Animator a, int hash, bool value)
        {
            // A skipped write returns before it is counted as done.
            if (Skip(hash, value ? 1 : 0)) return;
            s_done++;
            a.SetBool(hash, value);
        }

        private static void WriteFloat(Animator a, int hash, float value)
        {
            if (Skip(hash, value)) return;
            s_done++;
            a.SetFloat(hash, value);
        }

        private static void WriteInt(Animator a, int hash, int value)
        {
            if (Skip(hash, value)) return;
            s_done++;
            a.SetInteger(hash, value);
        }

        /// speed has no hash parameter; one cached value per state.
        private static void WriteSpeed(Animator a, float speed)
        {
            var st = s_cur;
            // Speed has no slot, so it uses a single cached value per state with the same rule as
            // Skip.
            if (st != null && st.HasSpeed && st.Speed == speed) { s_skipped++; return; }
            if (st != null) { st.HasSpeed = true; st.Speed = speed; }
            s_done++;
            a.speed = speed;
        }

        /// <summary>
        /// One line the first time, then a summary at Debug every 30 s.
        /// </summary>
        private static void Report()
        {
            // The first-use line appears only while the feature is on, although the periodic
            // summary is written either way.
            if (On && !s_saidOn)
            {
                s_saidOn = true;
                Plugin.Log.LogInfo("[OblaLin] Skip Unchanged Synced Animator Values on: unchanged animation values of "
                    + "characters others control are not re-sent; proof at Debug every 30 s");
            }
            long now = Stopwatch.GetTimestamp();
            if (s_windowStart == 0) { s_windowStart = now; return; }
            if (now - s_windowStart < 30L * Stopwatch.Frequency) return;
            // Converts accumulated ticks to microseconds.
            double us = s_ticks * 1_000_000.0 / Stopwatch.Frequency;
            long stepsCount = Math.Max(1L, s_steps);
            if (FfLog.DebugOn)
                Plugin.Log.LogDebug(string.Format("[OblaLin] [AnimSync] last 30 s ({0}): SyncParameters total {1:0.0} ms; non-owner cached steps {2}, ",
                        On ? "ON" : "off", us / 1000.0, s_steps)
                    + string.Format("Animator writes done {0}, skipped {1}, checking calls spent {2} (net native calls saved {3}), ",
                        s_done, s_skipped, s_checks, s_skipped - s_checks)
                    + string.Format("resets caught {0}, controller swaps caught {1}, characters tracked {2}; {3:0.00} us per cached step",
                        s_resets, s_swaps, s_states.Count, us / stepsCount));
            // Counters are zeroed every window, whether or not Debug logging is on.
            s_ticks = s_swaps = s_resets = s_checks = s_skipped = s_done = s_steps = 0;
            s_windowStart = now;
        }

        [HarmonyPatch]
        private static class SyncStep
        {
            /// <summary>
            /// SyncParameters is looked up by name, which lets the patch target it without a
            /// compile-time name reference.
            /// </summary>
            private static MethodBase TargetMethod() => AccessTools.Method(typeof(ZSyncAnimation), "SyncParameters");

            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ZSyncAnimation __instance, out long __state)
            {
                __state = On ? Stopwatch.GetTimestamp() : 0;
                // Cleared first so any early return leaves the Write hooks passing every value
                // through.
                s_cur = null;
                if (!On || __instance == null) return;
                try
                {
                    var nv = f_nview.GetValue(__instance) as ZNetView;
                    var a = f_animator.GetValue(__instance) as Animator;
                    if (nv == null || a == null || !nv.IsValid()) return;
                    // Rebuilds the state when none exists or the Animator reference has changed.
                    if (!s_states.TryGetValue(__instance, out State st) || st.Animator != a)
                    {
                        // Past 4096 tracked instances the whole map is dropped, and each instance
                        // rebuilds its state on its next step.
                        if (s_states.Count > 4096) s_states.Clear();
                        s_states[__instance] = st = Build(__instance, a);
                    }
                    // Owned instances return before s_cur is set, so all their writes reach the
                    // Animator.
                    if (nv.IsOwner())
                    {
                        // Owned instances are written as usual; the cache is cleared once on the edge.
                        if (!st.WasOwner)
                        {
                            st.WasOwner = true;
                            st.Clear();
                        }
                        return;
                    }
                    // On the step ownership is lost, the cache is cleared so every value is
                    // written once afresh.
                    if (st.WasOwner) { st.WasOwner = false; st.Clear(); }
                    var ctrl = a.runtimeAnimatorController;
                    s_checks++;
                    // A different controller reference may not hold the cached values, so the
                    // cache is cleared and the swap counted.
                    if (!ReferenceEquals(ctrl, st.Controller)) { st.Controller = ctrl; st.Clear(); s_swaps++; }
                    else if (st.SampleSlot >= 0 && st.Known[st.SampleSlot])
                    {
                        // Reads back one slot, costing one native call per step, to catch values
                        // changed outside these hooks.
                        float fresh = Read(a, st.SampleHash, st.Type[st.SampleSlot]);
                        s_checks++;
                        // If the cached value is 1 but the Animator now reads 0, every Known flag
                        // is cleared and this step rewrites all values.
                        if (fresh != st.Value[st.SampleSlot]) { st.Clear(); s_resets++; }
                    }
                    s_cur = st;
                    s_steps++;
                }
                catch { s_cur = null; }
            }

            [HarmonyFinalizer]
            [HarmonyPriority(Priority.Last)]
            private static Exception Finalizer(Exception __exception, long __state)
            {
                // Cleared on every exit, including after an exception, so writes outside
                // SyncParameters are never filtered.
                s_cur = null;
                if (__state == 0) return __exception;
                s_ticks += Stopwatch.GetTimestamp() - __state;
                Report();
                return __exception;
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Only the overloads taking an int hash are matched; the string-name overloads are
                // left untouched.
                var setBool = AccessTools.Method(typeof(Animator), nameof(Animator.SetBool), new Type[] { typeof(int), typeof(bool) });
                var setFloat = AccessTools.Method(typeof(Animator), nameof(Animator.SetFloat), new Type[] { typeof(int), typeof(float) });
                var setInt = AccessTools.Method(typeof(Animator), nameof(Animator.SetInteger), new Type[] { typeof(int), typeof(int) });
                var setSpeed = AccessTools.PropertySetter(typeof(Animator), nameof(Animator.speed));
                int swapped = 0;
                foreach (var inst in instructions)
                {
                    MethodInfo replacement = null;
                    if (inst.Calls(setBool)) replacement = AccessTools.Method(typeof(SyncedAnimatorCache), nameof(WriteBool));
                    else if (inst.Calls(setFloat)) replacement = AccessTools.Method(typeof(SyncedAnimatorCache), nameof(WriteFloat));
                    else if (inst.Calls(setInt)) replacement = AccessTools.Method(typeof(SyncedAnimatorCache), nameof(WriteInt));
                    else if (inst.Calls(setSpeed)) replacement = AccessTools.Method(typeof(SyncedAnimatorCache), nameof(WriteSpeed));
                    if (replacement == null) { yield return inst; continue; }
                    swapped++;
                    // Each hook takes (Animator, hash, value), the same stack order as the
                    // instance call, so a plain call can replace it. Labels and blocks are carried
                    // over.
                    yield return new CodeInstruction(OpCodes.Call, replacement) { labels = inst.labels, blocks = inst.blocks };
                }
                // Warns only; the instructions already yielded stay modified, so the writes that
                // were found are still cached.
                if (swapped != 4)
                    Plugin.Log.LogWarning("[OblaLin] Skip Unchanged Synced Animator Values: SyncParameters had " + swapped
                        + " plain Animator write(s), 4 expected (the cache only skips the ones it found)");
            }
        }

        [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.OnDisable))]
        private static class Forget
        {
            /// <summary>
            /// Removing the state here means a re-enabled instance starts again with a freshly
            /// built state.
            /// </summary>
            private static void Postfix(ZSyncAnimation __instance)
            {
                if (__instance != null) s_states.Remove(__instance);
            }
        }

    }
}
