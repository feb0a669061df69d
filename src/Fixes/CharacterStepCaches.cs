using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using BepInEx.Configuration;

namespace OblaLin.Fixes
{
    /// Creatures and players look up .transform several times in each of their physics steps. The step
    /// methods listed below ask once per character instead; the memo is dropped when the scene shuts down.
    /// Owned creatures also skip animator writes whose value has not changed since the last step.
    internal static class CharacterStepCaches
    {
        internal static ConfigEntry<bool> TransformMemo;
        internal static ConfigEntry<bool> AnimatorMemo;
        /// <summary>
        /// Bumped to void every animator and tilt memo at once. Each entry compares its own Gen on
        /// next use.
        /// </summary>
        static int s_memoGen;

        internal static void Bind(ConfigFile c)
        {
            TransformMemo = c.Bind("Performance", "Character Transform Memo", true,
                "Creatures and players look up their own position object once instead of many times per physics step. Same values. Takes effect at game start.");
            AnimatorMemo = c.Bind("Performance", "Owner Animator Value Memo", true,
                "Creatures you control skip re-checking animation values that have not changed each physics step. Takes effect at game start.");
            // CachedTransform reads the setting on every call, so clearing here applies without
            // repatching.
            TransformMemo.SettingChanged += (_, __) => { s_memoChar = null; s_memoTransform = null;
                Plugin.Log.LogInfo("[OblaLin] Character Transform Memo now " + (TransformMemo.Value ? "ON" : "OFF") + ", applied live: " + (TransformMemo.Value ? "memo cleared, the step methods use it again" : "step methods read transform directly")); };
            AnimatorMemo.SettingChanged += (_, __) => { s_memoGen++; s_curAnim = null; s_cur = null;
                Plugin.Log.LogInfo("[OblaLin] Owner Animator Value Memo now " + (AnimatorMemo.Value ? "ON" : "OFF") + ", applied live: " + (AnimatorMemo.Value ? "every animator memo voided, values re-sent once" : "SetBool / SetFloat called every step as vanilla")); };
        }
        /// <summary>
        /// Single entry: a step's repeated this.transform reads hit it until another character's
        /// step runs.
        /// </summary>
        static Character s_memoChar;
        static Transform s_memoTransform;

        /// The transform of the last character asked for is kept until another character is asked for.
        internal static Transform CachedTransform(Character c)
        {
            if (!TransformMemo.Value) return c.transform;
            // Reference comparison, not Unity's overloaded equality.
            if (ReferenceEquals(c, s_memoChar)) return s_memoTransform;
            Transform t = c.transform;
            s_memoChar = c;
            s_memoTransform = t;
            return t;
        }

        /// The Seasons mod patches the same step methods; the swaps below run after it.
        internal const string SeasonsGuid = "shudnal.Seasons";

        const float TiltEpsilon = 0.0001f;
        static ZSyncAnimation s_curAnim;
        static Values s_cur;

        internal static void WalkBool(ZSyncAnimation z, int hash, bool value)
        {
            if (!AnimatorMemo.Value) { z.SetBool(hash, value); return; }
            // A write of inWater marks the start of a new step for this animator and makes its
            // memo current.
            if (hash == s_first)
            {
                s_cur = s_values.GetOrCreateValue(z);
                s_curAnim = z;
                // a skipped step, a voided memo, or an onGround value changed by someone else starts over
                float now = Time.fixedTime;
                if (s_cur.Gen != s_memoGen) { s_cur.Gen = s_memoGen; s_cur.LastStep = -1f; }
                // A gap of more than 1.5 fixed steps since the last step forgets all known values.
                if (s_cur.LastStep < 0f || now - s_cur.LastStep > Time.fixedDeltaTime * 1.5f) s_cur.Known = 0;
                else if ((s_cur.Known & 2) != 0 && s_animator(z).GetBool(s_check) != ((s_cur.Set & 2) != 0)) s_cur.Known = 0;
                s_cur.LastStep = now;
            }
            // Writes to any other animator pass straight through.
            if (!ReferenceEquals(z, s_curAnim)) { z.SetBool(hash, value); return; }
            int bit = 0;
            // The bit comes from the hash's index in s_hashes, 1 to 64. Untracked hashes pass
            // through.
            for (int i = 0; i < s_hashes.Length; i++) if (s_hashes[i] == hash) { bit = 1 << i; break; }
            if (bit == 0) { z.SetBool(hash, value); return; }
            // Only a known, unchanged value is skipped.
            if ((s_cur.Known & bit) != 0 && ((s_cur.Set & bit) != 0) == value) return;
            s_cur.Known |= bit;
            if (value) s_cur.Set |= bit; else s_cur.Set &= ~bit;
            z.SetBool(hash, value);
        }

        // The ground tilt is written only when it moved by more than TiltEpsilon.
        internal static void WriteTilt(Animator a, int hash, float value)
        {
            if (!AnimatorMemo.Value) { a.SetFloat(hash, value); return; }
            Tilt t = s_tilts.GetOrCreateValue(a);
            if (t.Gen != s_memoGen) { t.Gen = s_memoGen; t.Known = false; }
            // The comparison is against the last written value. Example: 0.30000 then 0.30005 is
            // skipped, and the write comes once drift from 0.3 reaches 0.0001.
            if (t.Known && Mathf.Abs(t.Value - value) < TiltEpsilon) return;
            t.Known = true;
            t.Value = value;
            a.SetFloat(hash, value);
        }

        /// <summary>
        /// inWater must be the first tracked write in a step. The order of s_hashes sets the memo
        /// bits.
        /// </summary>
        static readonly int s_first = ZSyncAnimation.GetHash("inWater");
        static readonly int s_check = ZSyncAnimation.GetHash("onGround");
        static readonly int[] s_hashes = { s_first, s_check, ZSyncAnimation.GetHash("encumbered"), ZSyncAnimation.GetHash("flying"), ZSyncAnimation.GetHash("slipping"), ZSyncAnimation.GetHash("skating"), ZSyncAnimation.GetHash("skategliding") };
        /// <summary>
        /// Weak tables: a memo never keeps an animator alive and goes away with it.
        /// </summary>
        static readonly ConditionalWeakTable<ZSyncAnimation, Values> s_values = new ConditionalWeakTable<ZSyncAnimation, Values>();
        static readonly ConditionalWeakTable<Animator, Tilt> s_tilts = new ConditionalWeakTable<Animator, Tilt>();
        static readonly AccessTools.FieldRef<ZSyncAnimation, Animator> s_animator = AccessTools.FieldRefAccess<ZSyncAnimation, Animator>("m_animator");

        [HarmonyPatch]
        static class TransformSwap
        {
            static readonly string[] Hot = { "UpdateWalking", "UpdateSwimming", "UpdateFlying", "UpdateGroundTilt", "UpdateGroundContact", "UpdateContinousEffects", "UnderWorldCheck", "UpdateLava", "UpdateRotation", "UpdateMotion" };
            /// <summary>
            /// Patches apply only once Bind has created the setting.
            /// </summary>
            static bool Prepare() { return TransformMemo != null; }
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Character)))
                    if (Array.IndexOf(Hot, m.Name) >= 0) yield return m;
            }
            /// <summary>
            /// Runs last and after Seasons, so code that mod inserts is swapped too.
            /// </summary>
            [HarmonyPriority(Priority.Last), HarmonyAfter(SeasonsGuid)]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
            {
                MethodInfo getTransform = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
                MethodInfo cached = AccessTools.Method(typeof(CharacterStepCaches), nameof(CharacterStepCaches.CachedTransform));
                List<CodeInstruction> list = new List<CodeInstruction>(instructions);
                int swapped = 0;
                // Starts at 1 to look at the previous instruction.
                for (int i = 1; i < list.Count; i++)
                {
                    // Only this.transform is swapped. The static CachedTransform(Character) takes
                    // the same stack argument the getter did.
                    if (list[i].Calls(getTransform) && list[i - 1].opcode == OpCodes.Ldarg_0)
                    {
                        list[i].opcode = OpCodes.Call;
                        list[i].operand = cached;
                        swapped++;
                    }
                }
                Plugin.Log.LogDebug($"[OblaLin] Character Transform Memo: {swapped} read(s) in Character.{__originalMethod.Name}");
                return list;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        static class ForgetMemo
        {
            /// <summary>
            /// Drops the reference so a finished scene's character is not held.
            /// </summary>
            static void Postfix() { s_memoChar = null; s_memoTransform = null; }
        }

        sealed class Values { public int Known; public int Set; public int Gen; public float LastStep = -1f; }
        sealed class Tilt { public bool Known; public float Value; public int Gen; }

        [HarmonyPatch]
        static class AnimatorSwap
        {
            static bool Prepare() { return AnimatorMemo != null; }
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(Character), "UpdateWalking");
                yield return AccessTools.DeclaredMethod(typeof(Character), "UpdateGroundTilt");
            }
            [HarmonyPriority(Priority.Last), HarmonyAfter(SeasonsGuid)]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
            {
                MethodInfo setBool = AccessTools.Method(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetBool), new[] { typeof(int), typeof(bool) });
                MethodInfo setFloat = AccessTools.Method(typeof(Animator), nameof(Animator.SetFloat), new[] { typeof(int), typeof(float) });
                MethodInfo walk = AccessTools.Method(typeof(CharacterStepCaches), nameof(CharacterStepCaches.WalkBool));
                MethodInfo tilt = AccessTools.Method(typeof(CharacterStepCaches), nameof(CharacterStepCaches.WriteTilt));
                int swapped = 0;
                foreach (CodeInstruction ins in instructions)
                {
                    // The static replacements take the instance as first argument, so the stack
                    // layout is unchanged. SetFloat is swapped only in UpdateGroundTilt.
                    if (ins.Calls(setBool)) { ins.opcode = OpCodes.Call; ins.operand = walk; swapped++; }
                    else if (ins.Calls(setFloat) && __originalMethod.Name == "UpdateGroundTilt") { ins.opcode = OpCodes.Call; ins.operand = tilt; swapped++; }
                    yield return ins;
                }
                Plugin.Log.LogInfo($"[OblaLin] Owner Animator Value Memo: {swapped} write(s) in Character.{__originalMethod.Name}");
            }
        }
    }
}
