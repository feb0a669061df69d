using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace OblaLin.Fixes
{
    // Three small allocations on the fight path, done one way instead of per occurrence:
    //   floating damage numbers reuse their text objects instead of building and destroying one per hit;
    //   the lists behind hit, block, death and other effects are not created and thrown away on every use;
    //   the physics queries that arrows, projectiles and area hits run per step, and the one creatures
    //   make for food, hand back their hits in one reused buffer instead of a new array each time.
    // Each has its own setting (all on by default) and run-time key: `dmgtextpool`, `fxlist`,
    // `fightcasts`. Counts are written to the log under debug logging.
    internal static class FightFrame
    {
        /// <summary>
        /// The three switches are never read directly; each is passed to PerfAbCommand.On with its
        /// key, so the transpiled code stays in place and the choice is made on every call.
        /// </summary>
        internal static ConfigEntry<bool> DamageTextPool;
        internal static ConfigEntry<bool> EffectListNoGarbage;
        internal static ConfigEntry<bool> FightCastsNoGarbage;

        /// <summary>
        /// Registers the three switches under "Performance", each defaulting to true.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            DamageTextPool = c.Bind("Performance", "Pooled Damage Text", true,
                "The floating damage numbers reuse their text objects instead of creating and destroying one per hit. Same numbers, same look.");
            EffectListNoGarbage = c.Bind("Performance", "Effect Lists Without Garbage", true,
                "Hit, block, death and other effect lists stop creating throw-away lists on every use. Same effects.");
            FightCastsNoGarbage = c.Bind("Performance", "Fight Physics Queries Without Garbage", true,
                "Arrows and other projectiles, area hits and creatures looking for food stop allocating a fresh hit array on every physics step. Same hits.");
        }

        // ---------------- the pool ----------------------------------------------------------------
        private const int TextPoolCap = 96;
        // How many inactive text objects are held back for the next floating number instead of being
        // destroyed. Bounded, so there is a ceiling on what the pool holds.
        private static readonly Stack<GameObject> s_textPool = new Stack<GameObject>(64);
        /// <summary>
        /// Checked on every rent and every return, so switching it off mid-game sends later returns
        /// to Destroy. Objects already parked stay on the stack until world shutdown clears it.
        /// </summary>
        internal static bool PoolOn => PerfAbCommand.On("dmgtextpool", DamageTextPool);

        // ---------------- effect lists ------------------------------------------------------------
        // EffectList.Create and ZNetView.Instantiate(effectPrefab) are nested: an Instantiate can run a
        // prefab's Awake, which can itself create an effect list. Hence the depth counter; the returned
        // list is the shared working one only at depth 0.
        private static readonly List<GameObject> s_fxList = new List<GameObject>(8);
        /// <summary>
        /// Handed to every caller whose effect list came out empty. Sharing it works because a
        /// zero-length array has no slots to write into.
        /// </summary>
        private static readonly GameObject[] s_fxEmpty = new GameObject[0];
        /// <summary>
        /// FxList raises this count and FxArray lowers it, so it counts the EffectList.Create calls
        /// now in progress. Only at 0 does a call get the shared list. It is reset to 0 at world
        /// shutdown.
        /// </summary>
        private static int s_fxDepth;
        internal static bool FxOn => PerfAbCommand.On("fxlist", EffectListNoGarbage);

        // ---------------- the physics queries -----------------------------------------------------
        private const int Buf = 128;
        // A query that fills the whole buffer may have been cut short, so it goes to vanilla's call.
        private static readonly RaycastHit[] s_hitBuf = new RaycastHit[Buf];
        private static readonly Collider[] s_colBuf = new Collider[Buf];
        /// <summary>
        /// Slot n holds an array of exactly length n, built the first time a query returns n hits
        /// and reused after that. The array a caller gets for a given count is therefore the same
        /// object every time, and the next query with that many hits overwrites it.
        /// </summary>
        private static readonly RaycastHit[][] s_hitByLen = new RaycastHit[Buf][];
        private static readonly Collider[][] s_colByLen = new Collider[Buf][];
        /// <summary>
        /// Returned for zero hits in place of a fresh empty array.
        /// </summary>
        private static readonly RaycastHit[] s_noHits = new RaycastHit[0];
        private static readonly Collider[] s_noCols = new Collider[0];
        internal static bool CastsOn => PerfAbCommand.On("fightcasts", FightCastsNoGarbage);

        // ---------------- count gauges (under debug logging, every 30 s) -------------------------
        private static float s_nextLog;
        /// <summary>
        /// Counts since the last 30 s check. Census resets them.
        /// </summary>
        private static int c_textRented, c_textCreated, c_textReturned;
        private static int c_fxEmpty, c_fxFilled, c_fxNested;
        private static int c_castServed, c_castFallback;
        /// <summary>
        /// Each feature writes one info line the first time it actually does its work, not merely
        /// when its patch is applied.
        /// </summary>
        private static bool s_saidPool, s_saidFx, s_saidCasts;

        private static void Census()
        {
            // Unscaled time, so pausing or slowing game time does not stretch the interval.
            float now = Time.unscaledTime;
            if (now < s_nextLog)
                return;
            s_nextLog = now + 30f;
            // A window in which nothing was rented, built or queried writes no line and resets
            // nothing.
            if (c_textRented + c_fxEmpty + c_fxFilled + c_castServed + c_castFallback == 0)
                return;
            if (FfLog.DebugOn)
                Plugin.Log.LogDebug(
                    "[OblaLin] [FightFrame] last 30 s: damage texts rented " + c_textRented
                    + " (new objects " + c_textCreated + ", returned " + c_textReturned
                    + ", pool " + s_textPool.Count + "); effect lists " + c_fxEmpty + " empty / "
                    + c_fxFilled + " filled (shared empty array, exact-size arrays), nested " + c_fxNested
                    + "; physics queries served without garbage " + c_castServed
                    + ", fell back to vanilla's allocating call " + c_castFallback);
            // The counters reset after every check, even when debug logging is off, so each
            // printed line covers only the last window.
            c_textRented = c_textCreated = c_textReturned = 0;
            c_fxEmpty = c_fxFilled = c_fxNested = 0;
            c_castServed = c_castFallback = 0;
        }

        // ---------------- the pooled text ---------------------------------------------------------
        public static GameObject RentText(GameObject prefab, Transform parent)
        {
            // Takes the place of Object.Instantiate(prefab, parent) in DamageText, with the same
            // arguments and result. With the pool off, or with a null prefab, it is exactly that
            // call.
            if (!PoolOn || prefab == null)
                return UnityEngine.Object.Instantiate(prefab, parent);
            if (!s_saidPool)
            {
                s_saidPool = true;
                Plugin.Log.LogInfo("[OblaLin] [FightFrame] pooled damage text: on");
            }
            c_textRented++;
            // Pops until it finds a live object. Entries whose Unity object is already gone
            // compare equal to null and are dropped. For example, a stack with a dead object on
            // top and a live one below hands out the live one after one discard.
            while (s_textPool.Count > 0)
            {
                GameObject g = s_textPool.Pop();
                if (g == null)
                    continue;      // destroyed together with its parent
                // Reparents only when the parent differs. Passing false keeps the object's local
                // position, rotation and scale instead of preserving its world placement.
                if (g.transform.parent != parent)
                    g.transform.SetParent(parent, false);
                // ReturnText deactivated it while it was parked, so it is switched back on here.
                g.SetActive(true);
                Census();
                return g;
            }
            // The pool was empty, or held only dead entries, so a fresh object is built exactly as
            // vanilla would build it.
            c_textCreated++;
            Census();
            return UnityEngine.Object.Instantiate(prefab, parent);
        }

        /// <summary>
        /// Takes the place of the single-argument Object.Destroy in DamageText.UpdateWorldTexts. It
        /// receives whatever that call would have destroyed.
        /// </summary>
        public static void ReturnText(UnityEngine.Object obj)
        {
            GameObject g = obj as GameObject;
            // Destroys instead of pooling when the pool is off, when the object is not a
            // GameObject, or when 96 objects are already held. At 96 the next return is destroyed.
            if (!PoolOn || g == null || s_textPool.Count >= TextPoolCap)
            {
                UnityEngine.Object.Destroy(obj);
                return;
            }
            // Deactivated so the parked object stops rendering and updating until it is rented
            // again.
            g.SetActive(false);
            s_textPool.Push(g);
            c_textReturned++;
        }

        // ---------------- the shared, exact-size effect lists -------------------------------------
        public static List<GameObject> FxList()
        {
            // Takes the place of `new List<GameObject>()` in EffectList.Create. With the switch
            // off, it returns just that.
            if (!FxOn)
                return new List<GameObject>();
            if (!s_saidFx)
            {
                s_saidFx = true;
                Plugin.Log.LogInfo("[OblaLin] [FightFrame] effect lists without garbage: on");
            }
            // The depth is read before it is raised. An outer call sees 0 and gets the shared
            // list, leaving depth at 1. A Create started from a prefab's Awake during the outer
            // one sees 1, gets its own list, and leaves depth at 2.
            if (s_fxDepth++ > 0)
            {
                c_fxNested++;
                return new List<GameObject>();      // vanilla's exact shape, for the nested work
            }
            // Cleared so that entries left by a call that never reached FxArray cannot show up in
            // this result.
            s_fxList.Clear();
            return s_fxList;
        }

        /// <summary>
        /// Takes the place of list.ToArray() in EffectList.Create; the list that was the call's
        /// receiver arrives as the argument. In the nested trace, the inner FxArray gets a private
        /// list and lowers depth from 2 to 1. The outer one gets the shared list and lowers depth
        /// to 0, never below.
        /// </summary>
        public static GameObject[] FxArray(List<GameObject> list)
        {
            if (!FxOn)
                return list.ToArray();
            bool shared = ReferenceEquals(list, s_fxList);
            if (shared)
                s_fxDepth = Math.Max(0, s_fxDepth - 1);
            else if (s_fxDepth > 0)
                s_fxDepth--;
            GameObject[] a;
            // Every empty result shares one array, instead of a new zero-length array each time.
            if (list.Count == 0)
            {
                c_fxEmpty++;
                a = s_fxEmpty;
            }
            else
            {
                c_fxFilled++;
                // A filled result has to be the caller's own exact-size array, because the shared
                // list is cleared and reused right afterwards.
                a = new GameObject[list.Count];
                list.CopyTo(a);
            }
            // Emptying the shared list keeps it from holding references to the created effect
            // objects until its next use.
            if (shared)
                s_fxList.Clear();
            Census();
            return a;
        }

        // ---------------- the reused hit buffers --------------------------------------------------
        private static void SaidCasts()
        {
            if (!s_saidCasts)
            {
                s_saidCasts = true;
                Plugin.Log.LogInfo("[OblaLin] [FightFrame] fight physics queries without garbage: on");
            }
        }

        /// <summary>
        /// Copies the first n hits out of the shared buffer into the cached array of length n. For
        /// example, 3 hits fill s_hitByLen[3], which is created on first use. Here n is always
        /// below Buf, because callers send n &gt;= Buf to the fallback.
        /// </summary>
        private static RaycastHit[] HitsOf(int n)
        {
            if (n == 0)
                return s_noHits;
            var a = s_hitByLen[n] ?? (s_hitByLen[n] = new RaycastHit[n]);
            Array.Copy(s_hitBuf, a, n);
            return a;
        }

        /// <summary>
        /// The Collider version of HitsOf, filling the cached arrays from s_colBuf.
        /// </summary>
        private static Collider[] ColsOf(int n)
        {
            if (n == 0)
                return s_noCols;
            var a = s_colByLen[n] ?? (s_colByLen[n] = new Collider[n]);
            Array.Copy(s_colBuf, a, n);
            return a;
        }

        /// <summary>
        /// Same parameters and result as Physics.SphereCastAll, so the transpiler can swap the call
        /// in place. It runs the NonAlloc form into the shared 128-slot buffer.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            if (!CastsOn)
                return Physics.SphereCastAll(origin, radius, direction, maxDistance, layerMask);
            SaidCasts();
            int n = Physics.SphereCastNonAlloc(origin, radius, direction, s_hitBuf, maxDistance, layerMask);
            // A full buffer may mean hits were dropped, so the query runs again with the
            // allocating call. 127 hits are served from the buffer; 128 fall back.
            if (n >= Buf)
            {
                c_castFallback++;
                Census();
                return Physics.SphereCastAll(origin, radius, direction, maxDistance, layerMask);
            }
            c_castServed++;
            Census();
            return HitsOf(n);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            if (!CastsOn)
                return Physics.RaycastAll(origin, direction, maxDistance, layerMask);
            SaidCasts();
            int n = Physics.RaycastNonAlloc(origin, direction, s_hitBuf, maxDistance, layerMask);
            if (n >= Buf)
            {
                c_castFallback++;
                Census();
                return Physics.RaycastAll(origin, direction, maxDistance, layerMask);
            }
            c_castServed++;
            Census();
            return HitsOf(n);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            if (!CastsOn)
                return Physics.OverlapSphere(position, radius, layerMask, q);
            SaidCasts();
            int n = Physics.OverlapSphereNonAlloc(position, radius, s_colBuf, layerMask, q);
            if (n >= Buf)
            {
                c_castFallback++;
                Census();
                return Physics.OverlapSphere(position, radius, layerMask, q);
            }
            c_castServed++;
            Census();
            return ColsOf(n);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            if (!CastsOn)
                return Physics.OverlapSphere(position, radius, layerMask);
            SaidCasts();
            int n = Physics.OverlapSphereNonAlloc(position, radius, s_colBuf, layerMask);
            if (n >= Buf)
            {
                c_castFallback++;
                Census();
                return Physics.OverlapSphere(position, radius, layerMask);
            }
            c_castServed++;
            Census();
            return ColsOf(n);
        }

        // ---------------- patches -----------------------------------------------------------------
        [HarmonyPatch]
        private static class DamageTextPoolPatch
        {
            /// <summary>
            /// AddInworldText holds the Instantiate that builds a number's text object, and
            /// UpdateWorldTexts holds the Destroy that removes an expired one.
            /// </summary>
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(DamageText), "AddInworldText");
                yield return AccessTools.Method(typeof(DamageText), "UpdateWorldTexts");
            }

            static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
                System.Collections.Generic.IEnumerable<CodeInstruction> code, System.Reflection.MethodBase original)
            {
                var rent = AccessTools.Method(typeof(FightFrame), "RentText");
                var ret = AccessTools.Method(typeof(FightFrame), "ReturnText");
                int swapped = 0;
                foreach (var instruction in code)
                {
                    // Only methods declared on UnityEngine.Object are considered for replacement.
                    if (instruction.operand is System.Reflection.MethodInfo m && m.DeclaringType == typeof(UnityEngine.Object))
                    {
                        var ps = m.GetParameters();
                        // Only the generic Instantiate<GameObject>(GameObject, Transform) matches.
                        // That form takes and returns exactly what RentText takes and returns, so
                        // the evaluation stack is unchanged.
                        if (m.Name == "Instantiate" && m.IsGenericMethod && m.GetGenericArguments()[0] == typeof(GameObject)
                            && ps.Length == 2 && ps[1].ParameterType == typeof(Transform))
                        {
                            // The opcode is set to Call because both replacements are static
                            // methods.
                            instruction.opcode = OpCodes.Call;
                            instruction.operand = rent;
                            swapped++;
                        }
                        else if (m.Name == "Destroy" && ps.Length == 1 && original.Name == "UpdateWorldTexts")
                        {
                            // Destroy is swapped only in UpdateWorldTexts, and only in its
                            // single-argument form, which matches ReturnText(Object).
                            instruction.opcode = OpCodes.Call;
                            instruction.operand = ret;
                            swapped++;
                        }
                    }
                    yield return instruction;
                }
                // Each target method is expected to yield exactly one swap; any other count is
                // reported as a warning.
                if (swapped != 1)
                    Plugin.Log.LogWarning("[OblaLin] DamageText." + original.Name + ": expected 1 call to swap, found " + swapped
                        + "; 'Pooled Damage Text' is inactive there");
                else
                    Plugin.Log.LogDebug("[OblaLin] DamageText." + original.Name
                        + ": text object call routed through the pool (key decides at run time)");
            }
        }

        [HarmonyPatch]
        private static class EffectListPatch
        {
            /// <summary>
            /// EffectList.Create is the single target of this patch.
            /// </summary>
            static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(EffectList), "Create");

            static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
                System.Collections.Generic.IEnumerable<CodeInstruction> code)
            {
                var listCtor = typeof(List<GameObject>).GetConstructor(Type.EmptyTypes);
                var toArray = AccessTools.Method(typeof(List<GameObject>), "ToArray");
                var fxList = AccessTools.Method(typeof(FightFrame), "FxList");
                var fxArray = AccessTools.Method(typeof(FightFrame), "FxArray");
                int ctors = 0, arrays = 0;
                foreach (var instruction in code)
                {
                    // Only the parameterless List<GameObject> constructor is replaced. FxList
                    // takes nothing and returns the list, just as that constructor did.
                    if (instruction.opcode == OpCodes.Newobj && instruction.operand is System.Reflection.ConstructorInfo c && c == listCtor)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = fxList;
                        ctors++;
                    }
                    else if (instruction.Calls(toArray))
                    {
                        // The instance ToArray becomes the static FxArray, whose single parameter
                        // takes the list the call was made on.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = fxArray;
                        arrays++;
                    }
                    yield return instruction;
                }
                // Anything other than exactly one constructor and one ToArray is reported. FxList
                // and FxArray come as a pair in each call, which keeps the depth count balanced.
                if (ctors != 1 || arrays != 1)
                    Plugin.Log.LogWarning("[OblaLin] EffectList.Create: expected 1 list constructor and 1 ToArray, found " + ctors + " and " + arrays
                        + "; 'Effect Lists Without Garbage' is inactive");
                else
                    Plugin.Log.LogDebug("[OblaLin] EffectList.Create: result list and array routed through the reusable path (key decides at run time)");
            }
        }

        [HarmonyPatch]
        private static class FightCastsPatch
        {
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                // FixedUpdate and DoAOE cover projectiles in flight and their area hits;
                // FindClosestConsumableItem is the creatures' search for food.
                yield return AccessTools.Method(typeof(Projectile), "FixedUpdate");
                yield return AccessTools.Method(typeof(Projectile), "DoAOE");
                yield return AccessTools.Method(typeof(MonsterAI), "FindClosestConsumableItem");
            }

            // Match by parameter types, not just by name: an overload we know nothing about
            // must be left alone, not swapped on a guess.
            static bool SameSignature(System.Reflection.MethodInfo vanilla, System.Reflection.MethodInfo ours)
            {
                // Compares the parameter count, then every parameter type in order.
                var a = vanilla.GetParameters();
                var b = ours.GetParameters();
                if (a.Length != b.Length)
                    return false;
                for (int i = 0; i < a.Length; i++)
                    if (a[i].ParameterType != b[i].ParameterType)
                        return false;
                return true;
            }

            static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
                System.Collections.Generic.IEnumerable<CodeInstruction> code, System.Reflection.MethodBase original)
            {
                // The lookups by parameter types tell the two OverlapSphere overloads apart. A
                // lookup that finds nothing gives null, which the o != null test then skips.
                var ours = new System.Reflection.MethodInfo[]
                {
                    AccessTools.Method(typeof(FightFrame), "SphereCastAll"),
                    AccessTools.Method(typeof(FightFrame), "RaycastAll"),
                    AccessTools.Method(typeof(FightFrame), "OverlapSphere", new[] { typeof(Vector3), typeof(float), typeof(int), typeof(QueryTriggerInteraction) }),
                    AccessTools.Method(typeof(FightFrame), "OverlapSphere", new[] { typeof(Vector3), typeof(float), typeof(int) }),
                };
                int swapped = 0;
                foreach (var instruction in code)
                {
                    // Only allocating Physics queries under one of the three handled names are
                    // candidates.
                    if (instruction.operand is System.Reflection.MethodInfo m && m.DeclaringType == typeof(UnityEngine.Physics)
                        && (m.Name == "SphereCastAll" || m.Name == "RaycastAll" || m.Name == "OverlapSphere"))
                    {
                        foreach (var o in ours)
                        {
                            if (o != null && o.Name == m.Name && SameSignature(m, o))
                            {
                                instruction.opcode = OpCodes.Call;
                                instruction.operand = o;
                                swapped++;
                                break;
                            }
                        }
                    }
                    yield return instruction;
                }
                // A target method may get several swaps. It warns only when none was made.
                if (swapped == 0)
                    Plugin.Log.LogWarning("[OblaLin] " + original.DeclaringType?.Name + "." + original.Name
                        + ": no allocating Physics query with a known signature found; 'Fight Physics Queries Without Garbage' is inactive there");
                else
                    Plugin.Log.LogDebug("[OblaLin] " + original.DeclaringType?.Name + "." + original.Name
                        + ": " + swapped + " physics quer" + (swapped == 1 ? "y" : "ies") + " routed through the NonAlloc path (key decides at run time)");
            }
        }

        // Drop the pooled references when a world ends, so nothing held there outlives its scene.
        [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        private static class ClearOnUnload
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                // Releases the parked text objects and the shared list's contents, and resets the
                // depth to 0 so the next world starts with a clean pool and list.
                s_textPool.Clear();
                s_fxList.Clear();
                s_fxDepth = 0;
            }
        }
    }
}
