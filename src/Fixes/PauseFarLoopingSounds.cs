using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Profiling;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Looping sounds keep playing even when they are out of range. Distant looping sounds now pause where
    // they are and resume from that place when you are near again.
    [HarmonyPatch]
    internal static class PauseFarLoopingSounds
    {
        private static Vector3 s_cam;              // the main camera, sampled once per game frame
        private static int s_camFrame = -1;
        private static bool HaveCamera()
        {
            int frame = Time.frameCount;
            if (frame != s_camFrame)
            {
                s_camFrame = frame;
                Camera cam = Utils.GetMainCamera();
                s_haveCam = cam != null;
                if (s_haveCam) s_cam = cam.transform.position;
            }
            return s_haveCam;
        }
        private static bool s_haveCam;

        private class State { public bool Paused; }

        /// <summary>
        /// The table entry dies with the component, so destroyed sounds leave nothing behind here.
        /// A sound with no entry counts as not paused.
        /// </summary>
        private static readonly ConditionalWeakTable<ZSFX, State> s_state = new ConditionalWeakTable<ZSFX, State>();
        private static readonly List<ZSFX> s_loops = new List<ZSFX>();
        private static readonly List<ZSFX> s_movers = new List<ZSFX>();
        private static readonly HashSet<ZSFX> s_inLoops = new HashSet<ZSFX>();

        // Testing aid: once in a long while, compare the state the list decided with what the full check says
        // now.
        internal static ConfigEntry<bool> VerifyPauses;
        /// <summary>
        /// The far starting point makes the first distance test exceed PassMeters, so the first
        /// pass starts at once.
        /// </summary>
        private static Vector3 s_passCam = new Vector3(float.MaxValue, 0f, 0f);
        internal static void BindVerify(ConfigFile c)
        {
            VerifyPauses = c.Bind("Debugging", "Verify Far Looping Sound Pauses", false,
                "Testing aid: 1 frame in 200, compares every still looping sound's pause state with a full check and logs a difference (Warning).");
        }

        // Looping sounds are kept in two lists: those on a moving body and the still ones.
        private static void Register(ZSFX z)
        {
            if (z == null || z.m_audioSource == null || !z.m_audioSource.loop || !s_inLoops.Add(z)) return;
            bool mover = z.GetComponentInParent<Character>() != null
                      || z.GetComponentInParent<Rigidbody>() != null
                      || z.GetComponentInParent<ZSyncTransform>() != null;
            (mover ? s_movers : s_loops).Add(z);
            // A new still loop ends the current pass, so the next pass starts over and includes it.
            if (!mover) s_passLeft = 0;
        }

        /// <summary>
        /// Walks up to count entries round-robin from cursor, carrying the position over between
        /// ticks. A removed entry still uses up one of the count.
        /// </summary>
        private static void Step(List<ZSFX> list, ref int cursor, int count)
        {
            // Destroyed sounds are swapped out of the list as they are met.
            for (int i = 0; i < count && list.Count > 0; i++)
            {
                // The list may have shrunk since the last tick, so the cursor wraps here rather
                // than only at the end.
                if (cursor >= list.Count) cursor = 0;
                ZSFX z = list[cursor];
                // Swap-remove does not keep order. The cursor is not advanced, so the entry
                // swapped into this slot is checked next.
                if (z == null) { int last = list.Count - 1; s_inLoops.Remove(z); list[cursor] = list[last]; list.RemoveAt(last); continue; }
                cursor++;
                Check(z);
            }
        }

        /// <summary>
        /// Same decision as Check, without side effects. It is used only by the verify aid and must
        /// stay in step with Check, or the aid reports false mismatches.
        /// </summary>
        private static bool WantsPause(ZSFX z, AudioSource src)
        {
            if (z.m_delay >= 0f || z.m_fadeOutTimer >= 0f) return false;   // Update() owns delayed or fading loops
            bool tooFar = false;
            if (src.spatialBlend > 0f && src.maxDistance > 0f && HaveCamera())
            {
                // The 2 m margin keeps sounds near the edge playing. For example, maxDistance 30
                // gives 32, and squared distance is compared with 1024 so no square root is
                // needed.
                float audible = src.maxDistance + 2f;
                tooFar = (z.transform.position - s_cam).sqrMagnitude > audible * audible;
            }
            return tooFar || (z.m_disabledFromConcurrency && z.m_concurrencyVolumeModifier <= 0.001f);
        }

        private static int s_verifyTick, s_verifyLines;
        private static void VerifyStill()
        {
            for (int i = 0; i < s_loops.Count; i++)
            {
                ZSFX z = s_loops[i];
                if (z == null || !z.isActiveAndEnabled) continue;
                AudioSource src = z.m_audioSource;
                if (src == null || !src.loop) continue;
                s_state.TryGetValue(z, out State st);
                bool paused = st != null && st.Paused;
                bool want = WantsPause(z, src);
                // A mismatch is a source that should be paused but is still playing, or one paused
                // that should play. A stopped source that wants a pause is fine.
                if ((want && !paused && src.isPlaying) || (!want && paused))
                {
                    c_verifyMism++;
                    // s_verifyLines is never reset, so at most 10 warning lines are written in
                    // all. Mismatches are still counted after that.
                    if (s_verifyLines++ < 10)
                        Plugin.Log.LogWarning($"[OblaLin] [FarLoops] verify mismatch: '{z.name}' at {z.transform.position} is {(paused ? "paused" : "playing")}, a full check says {(want ? "pause" : "play")} (camera still since the last pass)");
                }
            }
        }

        private static void Check(ZSFX z)
        {
            if (!z.isActiveAndEnabled) return;
            AudioSource src = z.m_audioSource;
            if (src == null || !src.loop) return;
            s_state.TryGetValue(z, out State st);
            bool wasPaused = st != null && st.Paused;
            // Delayed or fading loops are left to ZSFX; one paused earlier is resumed.
            if (z.m_delay >= 0f || z.m_fadeOutTimer >= 0f) { if (wasPaused) Resume(src, st); return; }
            bool tooFar = false;
            if (src.spatialBlend > 0f && src.maxDistance > 0f && HaveCamera())
            {
                float audible = src.maxDistance + 2f;
                tooFar = (z.transform.position - s_cam).sqrMagnitude > audible * audible;
            }
            bool faded = z.m_disabledFromConcurrency && z.m_concurrencyVolumeModifier <= 0.001f;
            if (tooFar || faded)
            {
                // Only a playing source is paused, so Resume never unpauses a source that this
                // code did not pause.
                if (!wasPaused && src.isPlaying)
                {
                    // An entry is made only on the first pause, so loops that are never far away
                    // never get one.
                    if (st == null) st = s_state.GetOrCreateValue(z);
                    src.Pause();
                    st.Paused = true;
                    s_paused++; s_pausedNow++;
                    if (!s_said) { s_said = true; Plugin.Log.LogInfo("[OblaLin] Pause Out-Of-Range Looping Sounds is on (far looping sounds pause and resume where they left off)"); }
                }
            }
            else if (wasPaused) Resume(src, st);
        }

        private static void Resume(AudioSource src, State st)
        {
            st.Paused = false;
            s_resumed++;
            // Forget can also lower this count, so it is clamped at zero and reported as "about".
            if (s_pausedNow > 0) s_pausedNow--;
            if (src != null) src.UnPause();
        }

        // --- logger ---
        private static int s_paused, s_resumed, s_pausedNow, c_passes, c_skipFrames, c_moverChecks, c_verifyMism;
        internal static class LoopTicker
        {
            internal static void Postfix()
            {
                if ((s_loops.Count | s_movers.Count) == 0 || VpoStudy0174.PauseFarLoops == null || !VpoStudy0174.PauseFarLoops.Value) return;
                if (s_movers.Count > 0)
                {
                    // An eighth of the moving sounds each tick
                    int n = (s_movers.Count + 7) / 8;
                    Step(s_movers, ref s_moverCursor, n);
                    c_moverChecks += n;
                }
                if (s_loops.Count > 0)
                {
                    // Start a pass when the camera has moved on or the time is up. The camera is sampled
                    // once for the whole tick
                    if (s_passLeft <= 0 && HaveCamera())
                    {
                        float now = Time.unscaledTime;
                        // The threshold of 4 m is compared squared (16). Time.unscaledTime keeps
                        // the one-second limit running when time scale is zero.
                        if ((s_cam - s_passCam).sqrMagnitude > PassMeters * PassMeters || now >= s_nextPass)
                        {
                            s_passLeft = s_loops.Count; s_passCam = s_cam; s_nextPass = now + PassSeconds; c_passes++;
                        }
                        else
                        {
                            // Testing aid rides the still frames: 1 frame in 200 re-runs the full check on
                            // every still loop and counts what the skip would have got wrong (Warning lines,
                            // capped).
                            c_skipFrames++;
                            if (VerifyPauses != null && VerifyPauses.Value && ++s_verifyTick % 200 == 0) VerifyStill();
                        }
                    }
                    if (s_passLeft > 0)
                    {
                        // Spread the pass over several ticks so no frame gets the whole list
                        int n = System.Math.Min(s_passLeft, (s_loops.Count + 7) / 8);
                        Step(s_loops, ref s_loopCursor, n);
                        s_passLeft -= n;
                    }
                }
                Report();
            }
        }

        /// <summary>
        /// Only our flag is cleared, with no UnPause, because ZSFX now decides the source's state.
        /// </summary>
        private static void Forget(ZSFX z)
        {
            if (z != null && s_state.TryGetValue(z, out State st) && st.Paused)
            {
                // The source was played, stopped or disabled, so the pause is no longer ours
                st.Paused = false;
                if (s_pausedNow > 0) s_pausedNow--;
            }
        }

        [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.Play))]
        [HarmonyPostfix]
        private static void AfterPlay(ZSFX __instance) { Forget(__instance); Register(__instance); }

        [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.Stop))]
        [HarmonyPostfix]
        private static void AfterStop(ZSFX __instance) { Forget(__instance); }

        [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.OnDisable))]
        [HarmonyPostfix]
        private static void AfterDisable(ZSFX __instance)
        {
            Forget(__instance);
            // The still list is tried first and movers only if it was not there. Both are skipped
            // unless the sound was registered.
            if (__instance != null && s_inLoops.Remove(__instance) && !RemoveFrom(s_loops, __instance)) RemoveFrom(s_movers, __instance);
        }

        private static bool RemoveFrom(List<ZSFX> list, ZSFX z)
        {
            int i = list.IndexOf(z);
            if (i < 0) return false;
            int last = list.Count - 1; list[i] = list[last]; list.RemoveAt(last);
            return true;
        }

        // Leaving the world: the lists would otherwise hold a departed world's components.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        private static class ClearLoops
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                AmbientEmitters.Unload();
                // s_passCam goes back to its far sentinel so the first tick in the next world
                // starts a pass at once.
                s_loops.Clear(); s_movers.Clear(); s_inLoops.Clear(); s_passLeft = s_moverCursor = s_loopCursor = 0; s_passCam = new Vector3(float.MaxValue, 0f, 0f);
            }
        }

        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            FfMarkers.Ensure();
            using (FfMarkers.ReportFarLoops.Auto())
            {
                if (s_nextLog > 0f && (s_paused > 0 || s_resumed > 0 || c_passes > 0) && FfLog.DebugOn)
                    Plugin.Log.LogDebug($"[OblaLin] [FarLoops] last 30 s: {s_paused} looping sound(s) paused out of range, {s_resumed} resumed; about {s_pausedNow} paused now; {c_passes} still-source pass(es), {c_skipFrames} frame(s) skipped (camera still), {c_moverChecks} mover check(s) ({s_loops.Count} still, {s_movers.Count} moving){(VerifyPauses != null && VerifyPauses.Value ? $", verify mismatches {c_verifyMism}" : "")}");
                // s_pausedNow is a running total, not a per-window count, so it is not reset here.
                s_paused = s_resumed = c_verifyMism = c_moverChecks = c_passes = c_skipFrames = 0; s_nextLog = now + 30f;
            }
        }
        private static bool s_said;
        // Pass state (resumed from a cursor between ticks)
        private const float PassMeters = 4f, PassSeconds = 1f;
        private static int s_loopCursor, s_moverCursor, s_passLeft;
        private static float s_nextPass;
        private static float s_nextLog;
    }
}
