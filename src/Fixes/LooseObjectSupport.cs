/*
 * Fall checks are skipped for loose objects whose recorded position and zone change counter still
 * match, and such objects can optionally be taken out of the game's slow-update list. TrySkip
 * decides per call whether to skip, and sets a state byte that After reads: 0 means the feature is
 * off, 1 means a fresh check whose result becomes a mark, and 2 means a verify run of the game's
 * check on an already marked object. Bump, called by the two Harmony hooks, advances zone counters
 * so stale marks stop matching, and wakes parked objects in those zones. ParkOne and WakeOne edit
 * the game's list directly, and the ParkHost component sweeps the parked set on a timer. Bind must
 * run before TrySkip, which reads On.Value without a null check.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Loose Objects Skip Fall Checks While Supported.
    //
    // A loose object (branch, stone) whose fall check ended supported is marked
    // with its position and its zone's change counter. While both hold, its later
    // checks are skipped. A change near it (an object destroyed, a rock area
    // broken) bumps the counters of that zone and its 8 neighbours, so marked
    // objects there check again. A marked object that moves re-checks too, and a
    // check that makes it fall drops the mark. Marks are cleared at world unload.
    //
    // With "Park ..." on, a supported loose object also leaves the game's
    // slow-update list and is put back when its zone changes or it moves. A
    // sweep over the parked set (every 10 s, both keys on) puts back anything
    // that moved, with a Verify-gated share sent through the game's own check.
    // With "Park ..." off the list is never edited.
    internal static class LooseObjectSupport
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<bool> Verify;
        internal static ConfigEntry<bool> Park;

        /// <summary>
        /// The game's static list of every SlowUpdate instance, read once by reflection; parking
        /// edits this list in place.
        /// </summary>
        private static readonly List<SlowUpdate> s_all =
            (List<SlowUpdate>)typeof(SlowUpdate).GetField("m_allInstances",
                BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        /// <summary>
        /// Each instance's slot in s_all; a value of -1 marks an object that is parked, and WakeOne
        /// relies on that.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlowUpdate, int> s_index =
            AccessTools.FieldRefAccess<SlowUpdate, int>("m_myIndex");

        // parked (took themselves out of the slow update while supported), by zone:
        // a bump wakes the 3x3 neighbourhood without touching the rest of the map
        private static readonly Dictionary<long, List<StaticPhysics>> s_parkedByZone =
            new Dictionary<long, List<StaticPhysics>>(64);
        /// <summary>
        /// Every parked object, kept alongside the per-zone lists so that WakeAll and the sweep
        /// need not walk each zone.
        /// </summary>
        private static readonly HashSet<StaticPhysics> s_parked = new HashSet<StaticPhysics>();
        private static ParkHost s_host;
        /// <summary>
        /// Counters for the 30 s debug line; Report resets them.
        /// </summary>
        private static int c_parked, c_woken, c_wokenMoved;
        /// <summary>
        /// Unmoved parked objects picked by the sweep; their next TrySkip call returns state 2
        /// instead of skipping.
        /// </summary>
        private static readonly HashSet<StaticPhysics> s_verifyNext = new HashSet<StaticPhysics>();
        /// <summary>
        /// A snapshot of s_parked that ParkHost works through in chunks; s_sweepAt counts unmoved
        /// objects so that every 100th is picked.
        /// </summary>
        private static readonly List<StaticPhysics> s_sweep = new List<StaticPhysics>(4096);
        private static int s_sweepAt;
        private static bool s_saidPark;
        /// <summary>
        /// Limit on s_marks; when it is reached, Prune drops destroyed keys and then everything if
        /// the map is still full.
        /// </summary>
        private const int Cap = 100000;
        private static int c_checks, c_skipped, c_marked, c_bumps, c_verify, c_mism;
        /// <summary>
        /// Verify mismatch warnings logged this session; it is never reset, so at most 10 are
        /// written.
        /// </summary>
        private static int s_lines;
        /// <summary>
        /// Counts matched calls only while Verify is on, because the || stops before the increment
        /// otherwise.
        /// </summary>
        private static int s_verifyTick;
        private static float s_nextLog;
        private static bool s_said;
        private static int s_hookSaid;

        internal static void Bind(ConfigFile c)
        {
            // Park is bound first, but ParkOn also needs On. The SettingChanged handler reacts
            // only to Park, while ParkHost.Update wakes everything once either key is off.
            Park = c.Bind("Performance", "Loose Objects Leave The Slow Update While Supported",
                false,
                "With 'Loose Objects Skip Fall Checks While Supported': a supported loose " +
                "object is taken out of the game's slow-update list instead of being asked " +
                "and skipped every round, and put back the moment something near it changes " +
                "or it moves. Same falls, no per-object call while nothing changes.");
            Park.SettingChanged += delegate { if (!Park.Value) WakeAll("key turned off"); };
            On = c.Bind("Performance", "Loose Objects Skip Fall Checks While Supported", true,
                "A loose object (branch, stone) that was found supported skips its regular " +
                "fall check until something near it changes: a building piece or object " +
                "destroyed, a rock mined, the ground edited. Then it checks again. Same " +
                "falls, far fewer physics queries.");
            Verify = c.Bind("Debugging", "Verify Loose Object Support", false,
                "Testing aid: lets the game run its own fall check on 1 in 100 loose objects " +
                "marked as supported, and logs any that falls (Warning).");
            // The sweep host is created only once, kept across scene loads and hidden from the
            // hierarchy and from saves.
            if (s_host == null)
            {
                var go = new GameObject("OblaLin_LooseObjectPark");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                s_host = go.AddComponent<ParkHost>();
            }
        }

        private static bool ParkOn
        {
            // Null checks let this be read before Bind has created the entries.
            get { return Park != null && Park.Value && On != null && On.Value; }
        }

        // Swap-remove from the slow-update list: the last entry takes the vacated
        // slot and its per-instance index follows it.
        private static void ParkOne(StaticPhysics sp, long zone)
        {
            // Nothing happens unless sp really sits at its recorded index, which also means an
            // already parked object (index -1) is never removed twice.
            int i = s_index(sp);
            if (i < 0 || i >= s_all.Count || s_all[i] != sp)
                return;
            // Example: with 5 entries and sp at 1, entry 4 moves into slot 1, its index becomes 1,
            // and the count drops to 4. If sp is itself the last entry, it briefly indexes itself,
            // is removed, and then gets -1.
            int last = s_all.Count - 1;
            SlowUpdate moved = s_all[last];
            s_all[i] = moved;
            s_index(moved) = i;
            s_all.RemoveAt(last);
            s_index(sp) = -1;
            List<StaticPhysics> parkedHere;
            if (!s_parkedByZone.TryGetValue(zone, out parkedHere))
                s_parkedByZone[zone] = parkedHere = new List<StaticPhysics>(32);
            parkedHere.Add(sp);
            s_parked.Add(sp);
            c_parked++;
            if (!s_saidPark)
            {
                s_saidPark = true;
                Plugin.Log.LogInfo("[OblaLin] Loose Objects Leave The Slow Update " +
                    "While Supported is on (a supported loose object is out of the " +
                    "slow-update list until something near it changes or it moves)");
            }
        }

        private static void WakeOne(StaticPhysics sp)
        {
            // Only an object marked -1 by ParkOne is added back, so a repeated wake cannot put a
            // duplicate in the list.
            if (sp == null || s_index(sp) != -1)
                return;
            s_all.Add(sp);
            s_index(sp) = s_all.Count - 1;
            c_woken++;
        }

        private static void WakeZone(long key)
        {
            List<StaticPhysics> parked;
            // Waking empties the zone's list and takes each object out of s_parked, so none is
            // left behind in only one of the two.
            if (!s_parkedByZone.TryGetValue(key, out parked) || parked.Count == 0)
                return;
            for (int i = 0; i < parked.Count; i++)
            {
                WakeOne(parked[i]);
                s_parked.Remove(parked[i]);
            }
            parked.Clear();
        }

        internal static void WakeAll(string why)
        {
            // The count is read first because the set is cleared below. s_verifyNext is also
            // cleared, since every queued object is now back in the list anyway.
            int woke = s_parked.Count;
            foreach (StaticPhysics sp in s_parked)
                WakeOne(sp);
            s_parked.Clear();
            s_parkedByZone.Clear();
            s_verifyNext.Clear();
            if (woke > 0)
                Plugin.Log.LogInfo("[OblaLin] [LooseSupport] " + woke +
                    " parked loose object(s) back in the slow update (" + why + ")");
        }

        private static long ZoneKey(Vector3 p)
        {
            Vector2s z = ZoneSystem.GetZone(p);
            // x goes into the high 32 bits and y, as unsigned, into the low 32 bits, so zone
            // (2,-1) becomes 0x2_FFFFFFFF. Bump builds keys with the same expression, and the two
            // must stay identical.
            return ((long)z.x << 32) ^ (uint)z.y;
        }

        private static int EpochOf(long key)
        {
            int e;
            // A zone that has never been bumped has counter 0, which is also what a fresh mark
            // records.
            return s_zoneEpoch.TryGetValue(key, out e) ? e : 0;
        }

        // A world change at p: bumps the change counter of the zone and its 8
        // neighbours - a destroyed object's supports are in or adjacent to its own
        // zone - and wakes whatever is parked in each one touched.
        internal static void Bump(Vector3 p)
        {
            // With no marks there is nothing to invalidate, so the counters are left alone.
            if (s_marks.Count == 0)
                return;
            Vector2s z = ZoneSystem.GetZone(p);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    long key = ((long)(z.x + dx) << 32) ^ (uint)(z.y + dz);
                    s_zoneEpoch[key] = EpochOf(key) + 1;
                    // Waking here puts parked objects back in the list; the changed counter then
                    // makes their next TrySkip return state 1 for a real check.
                    if (s_parked.Count > 0)
                        WakeZone(key);
                }
            }
            c_bumps++;
        }

        private struct Mark
        {
            public Vector3 Pos;
            public int Epoch;
            public long Zone;
        }

        internal static bool TrySkip(StaticPhysics sp, out byte state)
        {
            state = 0;
            if (!On.Value)
                return false;
            c_checks++;
            Vector3 p = sp.transform.position;
            Mark m;
            // Both the exact position and the zone counter must match. Any movement or any bump
            // near the object forces a fresh check.
            if (s_marks.TryGetValue(sp, out m) && m.Pos == p && m.Epoch == EpochOf(m.Zone))
            {
                // A pick queued by the sweep takes priority, so that object is checked on this
                // call rather than skipped.
                if (s_verifyNext.Count > 0 && s_verifyNext.Remove(sp))
                {
                    state = 2;  // the verify picked this call: run the game's check
                    c_verify++;
                    return false;
                }
                if (!Verify.Value || (++s_verifyTick % 100) != 0)
                {
                    c_skipped++;
                    // A skipped object is also parked, so later rounds stop calling it at all
                    // until it is woken.
                    if (ParkOn)
                        ParkOne(sp, m.Zone);
                    if (!s_said)
                    {
                        s_said = true;
                        Plugin.Log.LogInfo("[OblaLin] Loose Objects Skip Fall Checks " +
                            "While Supported is on (a supported loose object skips its fall " +
                            "check until something near it changes)");
                    }
                    Report();
                    return true;
                }
                state = 2;
                c_verify++;
                return false;
            }
            state = 1;  // due for a truly fresh, recorded check
            return false;
        }

        internal static void After(StaticPhysics sp, byte state)
        {
            // State 0 means TrySkip did nothing, so there is nothing to record.
            if (state == 0)
                return;
            // A fall removes the mark, so the next call gets state 1. Under verify, the fall
            // counts as a mismatch.
            if (sp.IsFalling)
            {
                if (state == 2)
                {
                    c_mism++;
                    if (s_lines++ < 10)
                        Plugin.Log.LogWarning("[OblaLin] [LooseSupport] verify mismatch: '" +
                            sp.name + "' at " + sp.transform.position +
                            " was marked supported but the game's check made it fall");
                }
                s_marks.Remove(sp);
                return;
            }
            // A verify run that stays supported keeps its old mark, whose position and counter
            // already matched, and only re-parks.
            if (state == 2)
            {
                Mark stillM;
                if (ParkOn && s_marks.TryGetValue(sp, out stillM))
                    ParkOne(sp, stillM.Zone);
                return;
            }
            if (s_marks.Count >= Cap)
                Prune();
            Vector3 p = sp.transform.position;
            long zone = ZoneKey(p);
            // The mark stores the zone's current counter, so any later Bump of this zone or a
            // neighbour makes it stale.
            s_marks[sp] = new Mark { Pos = p, Epoch = EpochOf(zone), Zone = zone };
            c_marked++;
            if (ParkOn)
                ParkOne(sp, zone);
            Report();
        }

        private static void SayHook(int bit, string hook)
        {
            if ((s_hookSaid & bit) != 0)
                return;
            s_hookSaid |= bit;
            Plugin.Log.LogInfo("[OblaLin] [LooseSupport] support hook live: " + hook +
                " moved a zone's change counter (first hit this session)");
        }

        internal static void Unload()
        {
            WakeAll("world unloaded");
            s_marks.Clear();
            // Counters can restart at 0 safely, because no mark is left that could match an old
            // value.
            s_zoneEpoch.Clear();
        }

        private static readonly Dictionary<StaticPhysics, Mark> s_marks =
            new Dictionary<StaticPhysics, Mark>(4096);
        private static readonly Dictionary<long, int> s_zoneEpoch =
            new Dictionary<long, int>(256);
        private static readonly List<StaticPhysics> s_gone = new List<StaticPhysics>();

        private static void Prune()
        {
            s_gone.Clear();
            // Destroyed Unity objects compare equal to null, so their marks are the ones dropped
            // here.
            foreach (var kv in s_marks)
                if (kv.Key == null)
                    s_gone.Add(kv.Key);
            for (int i = 0; i < s_gone.Count; i++)
                s_marks.Remove(s_gone[i]);
            s_gone.Clear();
            if (s_marks.Count >= Cap)
                s_marks.Clear();
        }

        private static void Report()
        {
            float t = Time.unscaledTime;
            // The first call has s_nextLog at 0 and logs nothing; it only starts the 30 s window
            // and resets the counters.
            if (t < s_nextLog)
                return;
            if (s_nextLog > 0f && c_checks > 0 && FfLog.DebugOn)
                Plugin.Log.LogDebug("[OblaLin] [LooseSupport] last 30 s: " + c_checks +
                    " fall check(s), " + c_skipped + " skipped (marked supported), " +
                    c_marked + " (re)marked, " + c_bumps + " zone change(s); verify " +
                    c_verify + " checked, " + c_mism + " mismatch(es); " + s_marks.Count +
                    " marked; park: " + s_parked.Count + " out of the slow update, " +
                    c_parked + " parked, " + c_woken + " back (" + c_wokenMoved + " moved)");
            s_nextLog = t + 30f;
            c_mism = c_verify = c_bumps = c_marked = c_skipped = c_checks = 0;
            c_wokenMoved = c_woken = c_parked = 0;
            // Every report window also clears marks left by destroyed objects.
            Prune();
        }

        // Survives scene loads; sweeps the parked set and puts back what moved.
        private sealed class ParkHost : MonoBehaviour
        {
            private float _next;
            private int _cursor;
            private const float SweepSeconds = 10f;
            private const int SweepPerFrame = 200;

            private void Update()
            {
                // Idle while nothing is parked and no sweep is still in progress.
                if (s_parked.Count == 0 && _cursor >= s_sweep.Count)
                    return;
                // This also catches On turning off, which has no handler of its own.
                if (!ParkOn)
                {
                    WakeAll("key turned off");
                    s_sweep.Clear();
                    _cursor = 0;
                    return;
                }
                float t = Time.unscaledTime;
                // Each new pass starts only when the last one has ended and 10 s have passed; it
                // drops destroyed entries from the zone lists and then copies the parked set.
                if (_cursor >= s_sweep.Count)
                {
                    if (t < _next)
                        return;
                    _next = t + SweepSeconds;
                    foreach (var kv in s_parkedByZone)
                        kv.Value.RemoveAll(delegate(StaticPhysics sp) { return sp == null; });
                    s_sweep.Clear();
                    s_sweep.AddRange(s_parked);
                    _cursor = 0;
                }
                // At most 200 per frame, so 1000 parked objects take 5 frames.
                int end = Math.Min(s_sweep.Count, _cursor + SweepPerFrame);
                while (_cursor < end)
                {
                    StaticPhysics sp = s_sweep[_cursor];
                    // Objects already woken by a Bump since the snapshot are skipped.
                    if (s_parked.Contains(sp))
                    {
                        // A destroyed object leaves the parked set without going back into the
                        // game's list.
                        if (sp == null)
                        {
                            s_parked.Remove(sp);
                        }
                        else
                        {
                            Mark m;
                            // A parked object with no mark, for example after the marks were
                            // cleared at Cap, is treated as moved.
                            bool moved = !s_marks.TryGetValue(sp, out m) ||
                                         m.Pos != sp.transform.position;
                            // With Verify on, every 100th unmoved object is woken as well and
                            // queued, so its next check really runs.
                            bool boost = !moved && Verify.Value && (++s_sweepAt % 100) == 0;
                            if (moved || boost)
                            {
                                if (moved) c_wokenMoved++; else s_verifyNext.Add(sp);
                                WakeOne(sp);
                                s_parked.Remove(sp);
                                Mark back;
                                List<StaticPhysics> parkedHere;
                                // It is removed from its zone list too, so a later WakeZone will
                                // not touch it again.
                                if (s_marks.TryGetValue(sp, out back) &&
                                    s_parkedByZone.TryGetValue(back.Zone, out parkedHere))
                                    parkedHere.Remove(sp);
                            }
                        }
                    }
                    _cursor++;
                }
            }

            private void OnDestroy()
            {
                // Parked objects go back into the list if the host is destroyed, so none stay out
                // of the game's updates.
                WakeAll("plugin destroyed");
            }
        }

        // Any object removed from the world (ZNetScene.Destroy) bumps the zones
        // around its position.
        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        private static class ObjectGoneHook
        {
            /// <summary>
            /// A prefix, so the object's position is read before it is removed.
            /// </summary>
            private static void Prefix(GameObject go)
            {
                if (s_marks.Count > 0 && go != null)
                {
                    Bump(go.transform.position);
                    SayHook(1, "ZNetScene.Destroy");
                }
            }
        }

        // A minable rock's area health change bumps the zones around the rock.
        [HarmonyPatch(typeof(MineRock5), "RPC_SetAreaHealth")]
        private static class RockAreaBrokenHook
        {
            /// <summary>
            /// Runs after the health change has been applied.
            /// </summary>
            private static void Postfix(MineRock5 __instance)
            {
                if (s_marks.Count > 0 && __instance != null)
                {
                    Bump(__instance.transform.position);
                    SayHook(2, "MineRock5.RPC_SetAreaHealth");
                }
            }
        }
    }
}
