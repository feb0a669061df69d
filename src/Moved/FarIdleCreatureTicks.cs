using BepInEx.Configuration;
using OblaLin.Fixes;
using UnityEngine;

namespace OblaLin.Moved
{
    /// <summary>
    /// Owned wild creatures with nothing to do (no target, not alerted, not asleep) that are far
    /// from every player run their body step every TickEvery-th step and their AI every AiEvery-th.
    /// Skipped dt is banked and added to the next step that runs, so simulated time is kept.
    /// Creatures the sleep or idle step already slows are left to them.
    /// </summary>
    internal static class FarIdleCreatureTicks
    {
        internal const int TickEvery = 4;
        internal const int AiEvery = 2;
        /// <summary>
        /// Compared squared against every player's position.
        /// </summary>
        private const float FarDistance = 64f;

        internal static ConfigEntry<bool> Enabled;

        internal static void InitConfig(ConfigFile config)
        {
            Enabled = config.Bind("02 - Client Performance", "Slow Ticks For Far Idle Creatures", true,
                Cfg.Adv("Wild creatures you control that are more than 64 m from every player and have nothing to do (no target, not alerted) " +
                    "update their body every 4th step and their senses every 2nd. They react as soon as a player comes near or something alerts them."));
        }

        private static bool Far(Character c, CreatureTickHub.Slot slot)
        {
            if (c == null || c.IsPlayer() || c.IsTamed() || c.IsBoss() || c.IsDead()) return false;
            var nv = c.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            // The idle step already slows this one: slowing it again here would stack.
            if (slot.Idle != null && slot.Idle.Slowed) return false;
            BaseAI ai = c.GetBaseAI();
            if (ai == null || ai.IsSleeping() || ai.HaveTarget() || ai.IsAlerted()) return false;
            // A creature registered through FixesApi.RegisterCreatureSkip is never throttled.
            if (OblaLin.Api.FixesApi.SkippedBy(c) != null) return false;
            Vector3 p = c.transform.position;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl != null && (pl.transform.position - p).sqrMagnitude < FarDistance * FarDistance) return false;
            }
            return true;
        }

        internal static bool Body(Character c, ref float dt, CreatureTickHub.Slot slot)
        {
            if (Enabled == null || !Enabled.Value) return true;
            var nv = c != null ? c.m_nview : null;
            // Not owned and no state: passes through without allocating. Once it has a state it
            // still gets its banked dt back, because Far is false for it.
            bool owned = nv != null && nv.IsValid() && nv.IsOwner();
            if (!owned && slot.Far == null) return true;
            var st = slot.Far ?? (slot.Far = new State());

            bool far = Far(c, slot);
            if (far != st.Slowed)
            {
                st.Slowed = far;
                s_slowedNow += far ? 1 : -1;
            }
            if (far) s_seen++;
            Report();
            if (far && ++st.Skipped < TickEvery)
            {
                st.Dt += dt;
                s_skipped++;
                return false;
            }
            dt += st.Dt;
            st.Dt = 0f;
            st.Skipped = 0;
            return true;
        }

        /// <summary>
        /// Banks AI time separately from body time. A skipped AI step sets result to true and skips
        /// the original.
        /// </summary>
        internal static bool Ai(MonsterAI ai, ref float dt, ref bool result, CreatureTickHub.Slot slot)
        {
            if (Enabled == null || !Enabled.Value) return true;
            var c = ai.m_character;
            if (c == null) return true;
            var st = slot.Far;
            // The body step decides and makes the state; without one there is nothing to bank.
            if (st == null) return true;
            if (Far(c, slot) && ++st.AiSkipped < AiEvery)
            {
                st.AiDt += dt;
                result = true;
                return false;
            }
            dt += st.AiDt;
            st.AiDt = 0f;
            st.AiSkipped = 0;
            return true;
        }

        private static int s_seen, s_skipped, s_slowedNow;
        private static float s_nextLog;

        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            // The first call only arms the 30 s window.
            if (s_nextLog > 0f && s_seen > 0 && FfLog.DebugOn)
                Plugin.Log.LogDebug($"[OblaLin] far idle creature ticks (last 30 s): {s_skipped} of {s_seen} far step(s) skipped, " +
                    $"~{System.Math.Max(0, s_slowedNow)} creature(s) far and idle now (body every {TickEvery}th step, AI every {AiEvery}nd)");
            s_nextLog = now + 30f;
            s_seen = s_skipped = 0;
        }

        internal sealed class State
        {
            public int Skipped;
            public int AiSkipped;
            public float Dt;
            public float AiDt;
            public bool Slowed;
        }
    }
}
