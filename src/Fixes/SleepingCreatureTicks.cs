/*
 * Slows the updates of sleeping MonsterAI creatures owned by this peer. Body lets the body step
 * run only every TickEvery-th time, and Ai lets the AI step run only every AiEvery-th time. Each
 * one banks the delta time of skipped steps in its own fields of a per-creature State on the
 * CreatureTickHub slot and adds it to the next step that runs. Every switch between slowed and
 * full speed is logged, and the seen and skipped counts go into GroundCheckReuse counters.
 */
using OblaLin.Api;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    internal static class SleepingCreatureTicks
    {
        /// <summary>
        /// With 4, skip counts 1, 2 and 3 skip their steps and bank dt. The 4th step runs with four
        /// steps' worth of dt.
        /// </summary>
        internal const int TickEvery = 4;
        internal const int AiEvery = 2;

        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;

        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            Enabled = config.Bind("Performance", "Slow Ticks For Sleeping Creatures", true,
                "Sleeping creatures update their body 4 times less often (and their senses half as often) until they wake. " +
                "They wake the same way.");
        }

        /// <summary>
        /// Returns true, meaning the step is left alone, for creatures this peer does not own that
        /// have no state. Non-owned creatures with state fall through, so any banked dt is handed
        /// back.
        /// </summary>
        private static bool NotOwnedNoState(Character c, CreatureTickHub.Slot slot)
        {
            var nv = c != null ? c.m_nview : null;
            if (nv != null && nv.IsValid() && nv.IsOwner()) return false;
            return slot.Sleep == null;
        }

        /// <summary>
        /// Only owned, untamed, non-boss, living non-players with a MonsterAI that reports sleeping
        /// qualify.
        /// </summary>
        private static bool Sleeping(Character c, out MonsterAI ai)
        {
            ai = null;
            if (c == null || c.IsPlayer() || c.IsTamed() || c.IsBoss() || c.IsDead()) return false;
            // A creature registered through FixesApi.RegisterCreatureSkip is never throttled.
            if (OblaLin.Api.FixesApi.SkippedBy(c) != null) return false;
            var nv = c.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            ai = c.GetBaseAI() as MonsterAI;
            return ai != null && ai.IsSleeping();
        }

        private static bool s_anyState;

        private static bool s_heldLogged;
        private static bool Held(bool runOriginal)
        {
            if (runOriginal) return false;
            if (!s_heldLogged)
            {
                s_heldLogged = true;
                Plugin.Log.LogDebug("[OblaLin] sleeping ticks: a step another prefix already skipped: no dt banked for it");
            }
            return true;
        }

        /// <summary>
        /// Example with dt 0.02: steps 1 to 3 return false and Dt grows to 0.06. Step 4 runs with
        /// dt 0.08, and the state resets.
        /// </summary>
        private static bool Decide(Character c, ref float dt, CreatureTickHub.Slot slot)
        {
            if (Enabled == null || !Enabled.Value) return true;
            if (NotOwnedNoState(c, slot)) return true;
            var st = slot.Sleep ?? (slot.Sleep = new State());
            s_anyState = true;

            bool sleeping = Sleeping(c, out _);
            // The log fires on each transition only. On waking, Skipped shows how many steps were
            // banked into the step that is now running.
            if (sleeping != st.Slowed)
            {
                st.Slowed = sleeping;
                Plugin.Log.LogDebug($"[OblaLin] sleeping ticks {c.m_name} " +
                                    (sleeping ? $"slowed (asleep, every {TickEvery}th step)"
                                              : $"full (woke / no longer eligible, {st.Skipped} missed step(s) caught up)"));
            }

            if (sleeping) GroundCheckReuse.SleepingSeen++;
            if (sleeping && ++st.Skipped < TickEvery)
            {
                st.Dt += dt;
                GroundCheckReuse.SleepingSkipped++;
                return false;
            }
            dt += st.Dt;
            st.Dt = 0f;
            st.Skipped = 0;
            return true;
        }

        internal static bool Body(Character c, ref float dt, CreatureTickHub.Slot slot)
        {
            return Decide(c, ref dt, slot);
        }

        /// <summary>
        /// Returns false to skip an AI step, with result set to true. The AI has its own counter
        /// and dt, so the AI cadence and the body cadence do not affect each other. The cheap
        /// IsSleeping test runs first so that awake creatures leave at once.
        /// </summary>
        internal static bool Ai(MonsterAI ai, ref float dt, ref bool result, CreatureTickHub.Slot slot)
        {
            if (Enabled == null || !Enabled.Value || !ai.IsSleeping()) return true;
            var c = ai.m_character;
            if (c == null || !Sleeping(c, out _)) return true;
            var st = slot.Sleep ?? (slot.Sleep = new State());
            // With AiEvery 2, every other AI step is skipped, and the step that runs carries both
            // steps' dt.
            if (++st.AiSkipped < AiEvery)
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

        /// <summary>
        /// The body fields (Skipped, Dt) and AI fields (AiSkipped, AiDt) are separate. Slowed
        /// remembers the last body verdict so that only transitions are logged.
        /// </summary>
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
