/*
 * Disables the Animator of doors that have finished opening or closing, and re-enables it when the
 * door is used or its state changes. Doors are registered from Door.Awake into a list and a lookup
 * keyed by door. Tick walks 64 entries per call round-robin, settling those that are quiet and
 * match their saved ZDO state, dropping destroyed doors, and, with Verify on, watching settled
 * doors for unseen state changes. Prefixes on SetState and CanInteract wake doors through the
 * lookup. The live count c_settledNow must stay in step with the Settled flags; Wake, RemoveAt,
 * settling and Unload all adjust it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Once a door's animator rests in a state tagged "open" or "closed" whose state parameter matches the saved door
    // state, the animator is disabled (keeping its pose). It is enabled again when the door's state is set to a
    // different value, when the door is interacted with, or when the option is turned off.
    [HarmonyPatch]
    internal static class SettledDoorAnimators
    {
        internal static ConfigEntry<bool> On, Verify;

        /// <summary>
        /// Example: with 256 doors, each door is looked at every 4 ticks.
        /// </summary>
        private const int PerTick = 64;
        private const float QuietSeconds = 2f;     // a door must have been awake this long before it can settle
        private static int s_cursor;
        /// <summary>
        /// c_settledNow is a live count, never reset by the census, that lets the SetState prefix
        /// and the option-off path exit early; the others count one 30 s window.
        /// </summary>
        private static int c_settled, c_woken, c_verifyBad, c_settledNow;
        /// <summary>
        /// Caps verify warnings at 10; nothing here resets it.
        /// </summary>
        private static int s_lines;
        private static float s_nextLog;
        private static bool s_said;

        private sealed class Entry
        {
            public Door Door; public Animator Anim; public ZNetView View;
            public bool Settled;
            public int State;                  // the state the door settled at
            public float WokeAt;
            /// <summary>
            /// -1 means no mismatch is pending.
            /// </summary>
            public float MismatchSince = -1f;  // Verify: when the saved state first differed from State
        }

        private static readonly List<Entry> s_all = new List<Entry>(256);
        private static readonly Dictionary<Door, Entry> s_byDoor = new Dictionary<Door, Entry>(256);
        private static readonly AccessTools.FieldRef<Door, Animator> f_anim =
            AccessTools.FieldRefAccess<Door, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Door, ZNetView> f_view =
            AccessTools.FieldRefAccess<Door, ZNetView>("m_nview");
        private static readonly int s_stateHash = Animator.StringToHash("state");
        /// <summary>
        /// Scratch list, because keys cannot be removed while the dictionary is being enumerated.
        /// </summary>
        private static readonly List<Door> s_gone = new List<Door>();

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Performance", "Settle Idle Door Animators", false,
                "Doors and gates that have finished opening or closing stop running their animation every frame until " +
                "they are used again; they stay exactly where they are and open, close and sound as before. Off until its town gate.");
            Verify = c.Bind("Debugging", "Verify Settle Idle Door Animators", false,
                "Testing aid: counts any settled door whose saved state changed without it waking (must stay 0) and logs each one.");
        }

        [HarmonyPatch(typeof(Door), "Awake"), HarmonyPostfix]
        private static void Registered(Door __instance)
        {
            // Doors seen twice or without an animator are never tracked.
            if (__instance == null || s_byDoor.ContainsKey(__instance)) return;
            Animator anim = f_anim(__instance);
            if (anim == null) return;
            // Registration counts as waking, so a new door waits QuietSeconds before it can
            // settle.
            var e = new Entry { Door = __instance, Anim = anim, View = f_view(__instance), WokeAt = Time.unscaledTime };
            s_all.Add(e);
            s_byDoor[__instance] = e;
        }

        private static void Wake(Entry e)
        {
            // For an unsettled door a wake only restarts the quiet timer, postponing settling.
            if (!e.Settled)
            {
                e.WokeAt = Time.unscaledTime;
                return;
            }
            e.Settled = false;
            e.WokeAt = Time.unscaledTime;
            e.MismatchSince = -1f;
            c_settledNow--;
            if (e.Anim != null) e.Anim.enabled = true;
            c_woken++;
        }

        // Only a change to a different state wakes a settled door.
        [HarmonyPatch(typeof(Door), "SetState"), HarmonyPrefix]
        private static void BeforeSetState(Door __instance, int state)
        {
            // Setting the same state leaves a settled door disabled.
            if (c_settledNow == 0 || !s_byDoor.TryGetValue(__instance, out Entry e) || !e.Settled) return;
            if (state != e.State) Wake(e);
        }

        [HarmonyPatch(typeof(Door), "CanInteract"), HarmonyPrefix]
        private static void BeforeCanInteract(Door __instance)
        {
            // Runs whenever the door is checked for interaction, so a door being looked at keeps
            // restarting its quiet timer.
            if (On == null || !On.Value || !s_byDoor.TryGetValue(__instance, out Entry e)) return;
            Wake(e);
        }

        internal static void Tick()
        {
            if (On == null || !On.Value)
            {
                // Wake lowers c_settledNow to 0, so later ticks with the option off return at
                // once.
                if (c_settledNow > 0) WakeAll();
                return;
            }
            float now = Time.unscaledTime;
            // n is fixed before the loop; a removed entry is replaced by the last one, which is
            // read next without advancing the cursor.
            for (int n = Math.Min(PerTick, s_all.Count), i = 0; i < n && s_all.Count > 0; i++)
            {
                if (s_cursor >= s_all.Count) s_cursor = 0;
                Entry e = s_all[s_cursor];
                // Unity's null check also catches destroyed doors and animators.
                if (e.Door == null || e.Anim == null)
                {
                    RemoveAt(s_cursor);
                    continue;
                }
                s_cursor++;
                ZNetView view = e.View;
                if (view == null || !view.IsValid()) continue;
                int saved = view.GetZDO().GetInt(ZDOVars.s_state, 0);
                if (e.Settled)
                {
                    // Settled doors cost nothing here unless Verify is on.
                    if (!Verify.Value) continue;
                    if (saved != e.State)
                    {
                        // A mismatch counts only after lasting over 0.5 s and is then counted
                        // again every further 0.5 s. Example: first seen at 10.0 s, counted at the
                        // first check after 10.5 s.
                        if (e.MismatchSince < 0f) e.MismatchSince = now;
                        else if (now - e.MismatchSince > 0.5f)
                        {
                            c_verifyBad++;
                            if (s_lines++ < 10)
                                Plugin.Log.LogWarning(string.Format(
                                    "[OblaLin] [DoorSettle] verify: '{0}' at {1:F0} stayed settled at state {2} while its saved state is {3}",
                                    e.Door.name, e.Door.transform.position, e.State, saved));
                            e.MismatchSince = now;
                        }
                    }
                    else e.MismatchSince = -1f;
                }
                else if (e.Anim.enabled && e.Anim.isActiveAndEnabled && now - e.WokeAt >= QuietSeconds && !e.Anim.IsInTransition(0))
                {
                    AnimatorStateInfo info = e.Anim.GetCurrentAnimatorStateInfo(0);
                    if (!info.IsTag("open") && !info.IsTag("closed")) continue;
                    int animState = e.Anim.GetInteger(s_stateHash);
                    if (animState != saved) continue;
                    // Keeps the current pose when the animator is disabled.
                    e.Anim.keepAnimatorStateOnDisable = true;
                    e.Anim.enabled = false;
                    e.Settled = true;
                    // Equal to the saved state here, and used by the SetState prefix to tell a
                    // real change.
                    e.State = animState;
                    e.MismatchSince = -1f;
                    c_settledNow++;
                    c_settled++;
                    if (!s_said)
                    {
                        s_said = true;
                        Plugin.Log.LogInfo("[OblaLin] Settle Idle Door Animators is on: finished doors and gates stop animating until used");
                    }
                }
            }

            // c_settledNow is reported but not reset.
            if (now >= s_nextLog)
            {
                if (s_nextLog > 0f && FfLog.DebugOn)
                {
                    Plugin.Log.LogDebug(string.Format(
                        "[OblaLin] [DoorSettle] last 30 s: {0} settled, {1} woken; {2} settled now of {3} doors{4}",
                        c_settled, c_woken, c_settledNow, s_all.Count,
                        Verify.Value ? string.Format(", verify mismatches {0}", c_verifyBad) : ""));
                }
                s_nextLog = now + 30f;
                c_verifyBad = c_woken = c_settled = 0;
            }
        }

        private static void RemoveAt(int i)
        {
            Entry e = s_all[i];
            int last = s_all.Count - 1;
            if (e.Settled) c_settledNow--;
            s_all[i] = s_all[last];
            s_all.RemoveAt(last);
            // For a destroyed door the key is found by scanning for keys Unity reports as null,
            // which also clears every other destroyed door.
            if (e.Door != null)
            {
                s_byDoor.Remove(e.Door);
                return;
            }
            PruneNullKeys();
        }

        // Drops dictionary entries whose door has been destroyed.
        private static void PruneNullKeys()
        {
            s_gone.Clear();
            foreach (KeyValuePair<Door, Entry> kv in s_byDoor)
                if (kv.Key == null) s_gone.Add(kv.Key);
            for (int i = 0; i < s_gone.Count; i++) s_byDoor.Remove(s_gone[i]);
        }

        private static void WakeAll()
        {
            for (int i = 0; i < s_all.Count; i++)
                if (s_all[i].Settled) Wake(s_all[i]);
        }

        [HarmonyPatch(typeof(ZNetScene), "Shutdown"), HarmonyPostfix]
        private static void Unload()
        {
            // Census counters and the warning cap are left as they are.
            s_all.Clear();
            s_byDoor.Clear();
            s_cursor = 0;
            c_settledNow = 0;
        }
    }
}
