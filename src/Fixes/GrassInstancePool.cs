using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Reuses the 64 KB Matrix4x4 instance arrays of freed grass patches instead of allocating a new one
    /// for every new InstanceRenderer. A freed patch's arrays are queued, and once their renderers are
    /// destroyed they go on a small spare stack, capped by MaxMb and trimmed when unused. Main thread only.
    /// </summary>
    [HarmonyPatch]
    internal static class GrassInstancePool
    {
        /// <summary>
        /// A Matrix4x4 is 16 floats, 64 bytes, so 65536 / 64 = 1024 matrices fill one 64 KB array.
        /// Only arrays of exactly this length are pooled.
        /// </summary>
        internal const int Length = 65536 / 64;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxMb;
        private static int s_mainThread = -1;
        private static readonly Stack<Matrix4x4[]> s_pool = new Stack<Matrix4x4[]>();
        private static readonly List<Dying> s_dying = new List<Dying>();
        private static AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> s_arrayRef;
        private static float s_nextTrim;
        private static int s_windowMin = int.MaxValue;
        private static bool s_ctorPatched;
        internal static int c_fromPool, c_new, c_returned, c_keptAlive, c_trimmed, c_overCap;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Reuse Grass Instance Arrays", false,
                "Grass patches reuse the 64 KB instance lists of grass that timed out instead of making new ones (less garbage while you move). The spare lists trim themselves when unused.");
            MaxMb = c.Bind("Performance", "Grass Instance Array Pool MB", 8,
                new ConfigDescription("Most memory the spare grass instance lists may hold (64 KB each).",
                    new AcceptableValueRange<int>(1, 64)));
        }

        internal static int Held { get { return s_pool.Count; } }
        internal static bool CtorPatched { get { return s_ctorPatched; } }
        private static bool On { get { return PerfAbCommand.On("grasspool", Enabled); } }

        /// <summary>Patch init: records the main thread and the instance array accessor; false when the shared grass accessors are missing.</summary>
        private static bool Prepare()
        {
            // Whatever thread runs Prepare is taken as the main thread. Rent and its counters
            // touch the shared stack only from that thread, and the stack has no locking.
            s_mainThread = Thread.CurrentThread.ManagedThreadId;
            s_arrayRef = AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
            return GrassPatchAccess.Ready("GrassPool");
        }

        /// <summary>
        /// Swaps the constructor's Matrix4x4[] allocation for Rent(). Applied only when there is exactly
        /// one such allocation; otherwise the original code is kept.
        /// </summary>
        [HarmonyPatch(typeof(InstanceRenderer), MethodType.Constructor)]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> CtorTranspiler(IEnumerable<CodeInstruction> code)
        {
            var rent = AccessTools.Method(typeof(GrassInstancePool), "Rent");
            var list = new List<CodeInstruction>(code);
            int hit = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].opcode == OpCodes.Newarr && list[i].operand as Type == typeof(Matrix4x4))
                {
                    // The labels and blocks are copied over so branches and exception blocks that
                    // targeted the newarr still land here. Rent(int) pops the length and pushes an
                    // array, just as newarr does.
                    list[i] = new CodeInstruction(OpCodes.Call, rent) { labels = list[i].labels, blocks = list[i].blocks };
                    hit++;
                }
            }
            // With zero or several matches the original IL is returned, and the other grass-pool
            // hooks stay idle for the session.
            s_ctorPatched = hit == 1;
            if (hit != 1)
            {
                Plugin.Log.LogWarning(string.Format("[OblaLin] [GrassPool] InstanceRenderer's constructor has {0} Matrix4x4 array(s), not 1, on this game version; grass arrays are never pooled", hit));
                return code;
            }
            return list;
        }

        /// <summary>
        /// A spare array if one is waiting and pooling is on, else a new one, as vanilla. Only main-thread
        /// requests of the expected length touch the pool or the counters.
        /// </summary>
        private static Matrix4x4[] Rent(int length)
        {
            if (length == Length && s_pool.Count > 0 && Thread.CurrentThread.ManagedThreadId == s_mainThread && On)
            {
                c_fromPool++;
                var a = s_pool.Pop();
                // This tracks the smallest stack size since the last trim. That many arrays sat
                // unused for the whole window, so the trim may drop part of them.
                if (s_pool.Count < s_windowMin) s_windowMin = s_pool.Count;
                return a;
            }
            if (length == Length && Thread.CurrentThread.ManagedThreadId == s_mainThread) c_new++;
            return new Matrix4x4[length];
        }

        private struct Dying { public InstanceRenderer R; public Matrix4x4[] A; }

        /// <summary>
        /// Before a patch is freed: queues each renderer's instance array together with its renderer.
        /// An error turns pooling off for the session.
        /// </summary>
        [HarmonyPatch(typeof(ClutterSystem), "FreePatch")]
        [HarmonyPrefix]
        private static void FreePatchPrefix(object patch)
        {
            if (!s_ctorPatched || !On || patch == null) return;
            try
            {
                var objs = GrassPatchAccess.GetObjects(patch);
                for (int i = 0; i < objs.Count; i++)
                {
                    var go = objs[i];
                    if (go == null) continue;
                    var r = go.GetComponent<InstanceRenderer>();
                    if (r == null) continue;
                    var arr = s_arrayRef(r);
                    // Arrays of any other length are never queued, so the stack only ever holds
                    // 1024-element arrays.
                    if (arr != null && arr.Length == Length) s_dying.Add(new Dying { R = r, A = arr });
                }
            }
            catch (Exception e)
            {
                // Clearing this also makes every later FreePatchPrefix return at once, so nothing
                // more is queued.
                s_ctorPatched = false;
                Plugin.Log.LogWarning("[OblaLin] [GrassPool] turned off for this session (" + e.GetType().Name + ": " + e.Message + "); vanilla arrays");
            }
        }

        /// <summary>
        /// Queued arrays whose renderer is gone go on the spare stack (up to MaxMb); arrays whose renderer
        /// still lives are left alone. Every 10 seconds half of the smallest stack size seen since the last
        /// check is dropped (at least one if spare arrays sat unused), or all of it when pooling is off.
        /// </summary>
        [HarmonyPatch(typeof(ClutterSystem), "LateUpdate")]
        [HarmonyPrefix]
        private static void LateUpdatePrefix()
        {
            if (s_dying.Count > 0)
            {
                // The cap is counted in arrays, 16 per MB. For example, 8 MB gives 8 * 1024 / 64 =
                // 128 arrays.
                int max = MaxMb.Value * Length / 64;
                bool on = On;
                for (int i = 0; i < s_dying.Count; i++)
                {
                    var d = s_dying[i];
                    // Unity's == reports a destroyed object as null. A renderer that still
                    // compares non-null may still draw from its array, so that array is not
                    // reused.
                    if (d.R != null) c_keptAlive++;
                    else if (!on || s_pool.Count >= max) c_overCap++;
                    else { s_pool.Push(d.A); c_returned++; }
                }
                // Every entry is settled once. Arrays that were not pushed are left to the garbage
                // collector.
                s_dying.Clear();
            }
            float now = Time.realtimeSinceStartup;
            if (now < s_nextTrim) return;
            s_nextTrim = now + 10f;
            // Worked trim: with a window minimum of 6, 3 arrays are dropped. If no Rent happened
            // in the window, half the current stack goes instead.
            int drop = !On ? s_pool.Count
                : ((s_windowMin == int.MaxValue ? s_pool.Count : s_windowMin) / 2);
            // A window minimum of 1 halves to 0, so it is raised to 1 to keep drain going. A
            // minimum of 0 means every spare was used, and nothing is dropped.
            if (s_pool.Count > 0 && drop == 0 && s_windowMin >= 1) drop = 1;
            for (int i = 0; i < drop && s_pool.Count > 0; i++) { s_pool.Pop(); c_trimmed++; }
            // This starts the next 10 s window from the size after trimming.
            s_windowMin = s_pool.Count;
        }
    }
}
