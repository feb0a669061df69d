using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // One map of Unity instance id -> small state for every creature whose
    // tick is carried here. The slot is built once from the owner and handed
    // to every body replacing the creature's tick; slots whose owner is gone
    // are pruned.
    internal static class CreatureTickHub
    {
        internal sealed class Slot
        {
            public Character Owner;
            public SleepingCreatureTicks.State Sleep;
            public IdleCreatureTicks.State Idle;
            public OblaLin.Moved.FarIdleCreatureTicks.State Far;
        }

        /// <summary>
        /// Keyed by Unity instance id.
        /// </summary>
        private static readonly Dictionary<int, Slot> s_slots = new Dictionary<int, Slot>(1024);
        private static readonly List<int> s_gone = new List<int>();
        private const int Cap = 16384;
        private static float s_nextPrune;

        // Teardown: the whole map is cleared.
        [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        private static class Unload
        {
            private static void Postfix()
            {
                s_slots.Clear();
            }
        }

        // Dead-owner sweep every 30 s, run after MonoUpdaters.FixedUpdate.
        [HarmonyPatch(typeof(MonoUpdaters), "FixedUpdate")]
        private static class PruneTick
        {
            private static void Postfix()
            {
                float now = Time.unscaledTime;
                if (now < s_nextPrune)
                    return;
                FfMarkers.Ensure();
                using (FfMarkers.CreaturePrune.Auto())
                {
                    s_nextPrune = now + 30f;
                    Prune(false);
                }
            }
        }

        private static Slot SlotOf(Character c)
        {
            int id = c.GetInstanceID();
            Slot s;
            // The casts compare references and bypass Unity's ==. A different object under the
            // same id gets a fresh slot instead of the old state.
            if (s_slots.TryGetValue(id, out s) && (object)s.Owner == (object)c)
                return s;
            // At Cap, dead owners are dropped. If the map is still full, every slot is discarded
            // and rebuilt on demand.
            if (s_slots.Count >= Cap)
                Prune(true);
            s = new Slot { Owner = c };
            s_slots[id] = s;
            return s;
        }

        private static void Prune(bool full)
        {
            s_gone.Clear();
            foreach (var kv in s_slots)
                if (kv.Value.Owner == null)
                    s_gone.Add(kv.Key);
            for (int i = 0; i < s_gone.Count; i++)
                s_slots.Remove(s_gone[i]);
            s_gone.Clear();
            // Only the Cap-triggered prune may empty the map. The 30 s sweep removes only dead
            // owners.
            if (full && s_slots.Count >= Cap)
                s_slots.Clear();
        }

        // The bodies share one slot and run in order. Each ABORTS the rest of
        // THIS creature's tick by returning false.
        private static bool BodyStep(Character c, ref float dt)
        {
            // Order is sleep, then idle, then far. A false stops the later bodies and the game's
            // tick.
            Slot s = SlotOf(c);
            if (!SleepingCreatureTicks.Body(c, ref dt, s))
                return false;
            if (!IdleCreatureTicks.Body(c, ref dt, s))
                return false;
            return Moved.FarIdleCreatureTicks.Body(c, ref dt, s);
        }

        [HarmonyPatch(typeof(Humanoid), "CustomFixedUpdate")]
        private static class HumanoidTick
        {
            /// <summary>
            /// Priority.Low is below Harmony's Priority.Normal, so prefixes at default priority run first. That
            /// is why __runOriginal is checked.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(Humanoid __instance, ref float fixedDeltaTime, bool __runOriginal)
            {
                // If an earlier prefix already skipped the original, no body runs either.
                if (!__runOriginal) return false;
                return BodyStep(__instance, ref fixedDeltaTime);
            }
        }

        // Every Character that is not a Humanoid; Humanoids are handled by
        // HumanoidTick above.
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class CharacterTick
        {
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(Character __instance, ref float fixedDeltaTime, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                // A Humanoid returns true here untouched; its bodies run in HumanoidTick, so they
                // never run twice in one tick.
                return (__instance is Humanoid) || BodyStep(__instance, ref fixedDeltaTime);
            }

            /// <summary>
            /// Harmony runs postfixes even when a prefix skipped the original, so this check runs
            /// on every tick.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                UnkillableCreatures.Check(__instance);
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class MonsterAiTick
        {
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(MonsterAI __instance, ref float dt, ref bool __result, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                Character m = __instance.m_character;
                // Without a character the AI update runs unchanged.
                if (m == null) return true;
                Slot s = SlotOf(m);
                // Only the sleep and far AI steps run here. A step that returns false has set
                // __result itself.
                if (!SleepingCreatureTicks.Ai(__instance, ref dt, ref __result, s))
                    return false;
                return Moved.FarIdleCreatureTicks.Ai(__instance, ref dt, ref __result, s);
            }
        }
    }
}
