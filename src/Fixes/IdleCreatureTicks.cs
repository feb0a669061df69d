/*
 * Slows the body update of idle wild creatures owned by this peer so it runs only on every
 * TickEvery-th step. The delta time of each skipped step is banked in a per-creature State kept on
 * a CreatureTickHub slot, and that banked time is added to the next step that runs. Body is the
 * entry point. Decide applies the config switch, the ownership test and the idle test, tracks
 * transitions into and out of the slowed state, and feeds the 30-second debug statistics that
 * Report prints.
 */
using OblaLin.Api;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    internal static class IdleCreatureTicks
    {
        /// <summary>
        /// With 2, the skip counter reaches 1 on the first idle step (below 2, so that step is
        /// skipped and banked), then 2 on the next step, which runs carrying both steps' dt.
        /// </summary>
        internal const int TickEvery = 2;
        /// <summary>
        /// This is compared squared against the velocity's sqrMagnitude, so any speed above 0.2
        /// counts as moving.
        /// </summary>
        private const float IdleSpeed = 0.2f;

        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;

        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            Enabled = config.Bind("Performance", "Slow Ticks For Idle Creatures", true,
                "Wild creatures you control that stand around idle (no target, not alerted, not moving) update their " +
                "body every 2nd step instead of every step. They notice and react exactly as before.");
        }

        private static bool IsCompanion(Character c)
        {
            return OblaLin.Api.FixesApi.SkippedBy(c) != null;
        }

        /// <summary>
        /// Returns true, meaning the step runs untouched, when this peer does not own the creature
        /// and no state was ever made for it. A non-owned creature that already has state still
        /// goes through Decide, so its banked dt is released rather than kept.
        /// </summary>
        private static bool NotOwnedNoState(Character c, CreatureTickHub.Slot slot)
        {
            var nv = c != null ? c.m_nview : null;
            if (nv != null && nv.IsValid() && nv.IsOwner()) return false;
            return slot.Idle == null;
        }

        /// <summary>
        /// Every check must pass: any sleep, target, alert, airborne moment, stagger, movement
        /// above IdleSpeed or companion registration makes the creature count as not idle for this
        /// step.
        /// </summary>
        private static bool Idle(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsTamed() || c.IsBoss() || c.IsDead()) return false;
            var nv = c.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            BaseAI ai = c.GetBaseAI();
            if (ai == null || ai.IsSleeping() || ai.HaveTarget() || ai.IsAlerted()) return false;
            if (!c.IsOnGround() || c.GetVelocity().sqrMagnitude > IdleSpeed * IdleSpeed || c.IsStaggering()) return false;
            return !IsCompanion(c);
        }

        private static bool s_anyState;

        private static bool s_heldLogged;
        private static bool Held(bool runOriginal)
        {
            if (runOriginal) return false;
            if (!s_heldLogged)
            {
                s_heldLogged = true;
                Plugin.Log.LogDebug("[OblaLin] idle creature ticks: a step another prefix already skipped: no dt banked for it");
            }
            return true;
        }

        /// <summary>
        /// Returns false to skip this step. Example with dt 0.02: on the first idle step Skipped
        /// becomes 1 and Dt becomes 0.02, and the method returns false. On the second step Skipped
        /// becomes 2, dt becomes 0.04, the state resets and the step runs.
        /// </summary>
        private static bool Decide(Character c, ref float dt, CreatureTickHub.Slot slot)
        {
            if (Enabled == null || !Enabled.Value) return true;
            if (NotOwnedNoState(c, slot)) return true;
            var st = slot.Idle ?? (slot.Idle = new State());
            s_anyState = true;

            bool idle = Idle(c);
            // s_slowedNow changes only on transitions, so it is a running net count of slowed
            // creatures. Creatures that vanish while slowed are never subtracted, which is why the
            // report clamps it at 0.
            if (idle != st.Slowed)
            {
                st.Slowed = idle;
                s_slowedNow += idle ? 1 : -1;
            }

            if (idle) s_seen++;
            Report();
            if (idle && ++st.Skipped < TickEvery)
            {
                st.Dt += dt;
                s_skipped++;
                return false;
            }
            // Reached on every step that runs, idle or not. A creature that just stopped being
            // idle gets all of its banked time in this step, so no time is lost.
            dt += st.Dt;
            st.Dt = 0f;
            st.Skipped = 0;
            return true;
        }

        private static int s_seen, s_skipped, s_slowedNow;
        private static float s_nextLog;

        /// <summary>
        /// Runs at most once per 30 s of unscaled time. The first call only arms the timer, because
        /// s_nextLog starts at 0. s_slowedNow is not reset here, since it is a live count and not a
        /// per-window total.
        /// </summary>
        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            if (s_nextLog > 0f && s_seen > 0 && FfLog.DebugOn)
                Plugin.Log.LogDebug($"[OblaLin] idle creature ticks (last 30 s): {s_skipped} of {s_seen} idle step(s) skipped, " +
                    $"~{System.Math.Max(0, s_slowedNow)} creature(s) idle now (every {TickEvery}nd step; AI untouched)");
            s_nextLog = now + 30f;
            s_seen = s_skipped = 0;
        }

        internal static bool Body(Character c, ref float dt, CreatureTickHub.Slot slot)
        {
            return Decide(c, ref dt, slot);
        }

        /// <summary>
        /// Per-creature throttle state that lives on the hub slot. Skipped counts the skipped steps
        /// in the current cycle, Dt holds their summed delta time, and Slowed is the last idle
        /// verdict.
        /// </summary>
        internal sealed class State
        {
            public int Skipped;
            public float Dt;
            public bool Slowed;
        }
    }
}
