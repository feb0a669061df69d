using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using BepInEx.Configuration;
using Unity.Profiling;

namespace OblaLin.Fixes
{
    /// Single player: the game's every-2-seconds pass over every nearby object (who owns it) runs its
    /// whole walk in one frame. Here the gather stays the game's own, and the release and claim for each
    /// object are spread over the following frames, sized to end the pass within 1.8 seconds. Same release
    /// and claim rules, in the same order, just not in the same frame. Off as soon as anyone else joins.

    [HarmonyPatch]
    internal static class SpreadOwnershipPass
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> LessOften;

        /// <summary>
        /// Gathered objects in vanilla order, walked from s_cursor by the slices. s_ids holds each
        /// object's id at gather time, at the same index.
        /// </summary>
        static readonly List<ZDO> s_list = new List<ZDO>(8192);
        static readonly List<ZDOID> s_ids = new List<ZDOID>(8192);
        static int s_cursor;
        static Vector2s s_zone;
        static long s_uid;
        static bool s_active;
        static readonly Stopwatch s_sw = new Stopwatch();

        /// <summary>
        /// Slice length taken from the frame headroom while the pass keeps pace with its deadline.
        /// </summary>
        const double BudgetMs = 0.25;

        // the longest slice taken when the pass is behind its deadline
        const double CapMs = 2.0;

        static double s_lastRunMs;
        static double c_overCapWorst;
        static int c_capped, c_overCap;
        static long c_worstZdoTicks;
        static int c_worstZdoPrefab;
        static byte c_worstZdoAct;
        static bool c_worstZdoGc;
        // measured microseconds a ZDO costs, smoothed over the slices
        static double s_usPerZdo;
        // with Less Often on, the pass runs on every fourth call while the zone stays the same
        const int RunEveryTick = 4;
        // deadline stamped at the gather below, and how late the pass finished
        static float s_deadline;
        static long c_finishLeft;
        static float c_lateWorst;

        static Vector2s s_lastZone;
        static int s_ticksHeld;
        static int c_held;
        static int c_passes;
        static int c_frames;
        static int c_finishedEarly;
        static long c_ticks;
        static float s_nextLog;
        static bool s_said;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Spread Ownership Pass", true,
                "Single player: the game's every-2-seconds pass over every nearby object (who owns it) is spread over those 2 seconds instead of one frame. Same result, no 2-second hitch in big bases. Off as soon as anyone else joins.");
            LessOften = c.Bind("Performance", "Ownership Pass Less Often In One Zone", true,
                "Single player: while you stay in one zone the ownership pass runs every 8 seconds instead of every 2. Crossing a zone runs it at once. An object wandering in from outside your area can wait up to 8 seconds to be picked up. Off as soon as anyone else joins.");
        }

        /// <summary>
        /// True only for a non-dedicated host with no peers, asking for its own session id. Any
        /// peer makes every call fall back to vanilla.
        /// </summary>
        static bool Mine(ZDOMan man, long uid)
        {
            return Enabled != null && Enabled.Value && ZNet.instance != null && !ZNet.instance.IsDedicated()
                && uid == ZDOMan.GetSessionID() && man.m_peers.Count == 0;
        }

        // The gather itself is the game's own method, so the set of objects and their order are vanilla's.
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
        [HarmonyPrefix, HarmonyPriority(Priority.Low)]
        static bool Prefix(ZDOMan __instance, Vector3 refPosition, long uid, bool __runOriginal)
        {
            // Another prefix has already skipped the original, so this one does nothing either.
            if (!__runOriginal) return false;
            // Not ours: vanilla runs, a spread pass in flight stops at its next slice, and the
            // held count starts over.
            if (!Mine(__instance, uid)) { s_active = false; s_ticksHeld = 0; return true; }
            Vector2s zone = ZoneSystem.GetZone(refPosition);
            // Held calls return before the gather. The game calls every 2 s, so three calls are
            // held and the fourth runs, 8 s apart. A new zone runs at once.
            if (LessOften.Value && zone == s_lastZone && ++s_ticksHeld < RunEveryTick)
            {
                c_held++;
                return false;
            }
            s_ticksHeld = 0;
            s_lastZone = zone;

            // A gather arriving while the previous pass is still walking is dropped. The
            // impossible zone makes the next call run instead of being held.
            if (s_active) { c_finishedEarly++; c_finishLeft += s_list.Count - s_cursor; s_lastZone = new Vector2s(short.MinValue, short.MinValue); return false; }
            s_zone = ZoneSystem.GetZone(refPosition);
            s_uid = uid;
            SimulationDistance d = ZNet.instance.GetSyncedSimulationDistance();
            s_list.Clear();
            // The gather uses the near simulation distance and 0 for the other distance.
            __instance.FindSectorObjects(s_zone, new SimulationDistance(d.NearSimulationDistance, 0, d.IsClassic), s_list, null);
            s_ids.Clear();
            // Id snapshot: an entry whose ZDO now carries another id is skipped in Run.
            for (int i = 0; i < s_list.Count; i++) s_ids.Add(s_list[i] != null ? s_list[i].m_uid : ZDOID.None);
            s_cursor = 0;
            s_active = true;
            c_passes++;
            // The deadline falls 1.8 s after the gather, ahead of the next 2 s call.
            s_deadline = Time.unscaledTime + 1.8f;
            if (!s_said)
            {
                s_said = true;
                Plugin.Log.LogInfo("[OblaLin] Spread Ownership Pass is on (single player: the 2 s ownership pass runs over its 2 s, not one frame)");
                if (LessOften.Value)
                    Plugin.Log.LogInfo("[OblaLin] Ownership Pass Less Often In One Zone is on: while you stay in one zone the pass runs every 8 s, so an object arriving from outside your area can wait up to 8 s to be claimed; crossing a zone runs it at once");
            }
            return false;
        }

        // The measured cost still unwalked, divided over the frames left until the deadline.
        static double NeededMs()
        {
            int n = s_list.Count - s_cursor;
            // Until a rate is measured this returns 0, so the first slices run on headroom alone.
            if (n <= 0 || s_usPerZdo <= 0) return 0;
            // Frame time is floored at 4 ms and frames left at 1, so past the deadline the whole
            // remainder is asked for at once. Example: 3000 ZDOs at 2 us with 0.5 s left at 20 ms
            // frames is 25 frames, 0.24 ms a frame.
            float dt = Mathf.Max(0.004f, Time.unscaledDeltaTime);
            float passLeft = Mathf.Max(1f, (s_deadline - Time.unscaledTime) / dt);
            return n * s_usPerZdo / 1000.0 / passLeft;
        }

        /// Spread Ownership Pass slice: walks the next part of the gathered list once per frame,
        /// either inside the frame headroom or, when behind its deadline, up to the cap.
        internal static class Slice
        {
            internal static void Postfix()
            {
                if (!s_active) return;
                ZDOMan man = ZDOMan.instance;
                if (man == null || !Mine(man, s_uid)) { s_active = false; return; }
                double needed = NeededMs();
                // Within budget the slice waits for headroom. When behind, it runs this frame
                // regardless.
                if (needed <= BudgetMs && !FrameHeadroom.MayRun("ownership")) return;
                if (needed > CapMs) c_capped++;
                double left = needed <= BudgetMs ? FrameHeadroom.Take("ownership", (float)BudgetMs, false) : Math.Min(needed, CapMs);
                // The count limit is unbounded here, so only the time budget ends the slice.
                Run(man, int.MaxValue, left);
                // The budget is checked after each ZDO, so one slow ZDO can carry a slice past the
                // cap. Half a millisecond of slack is allowed before it counts.
                if (s_lastRunMs > CapMs + 0.5) { c_overCap++; if (s_lastRunMs > c_overCapWorst) c_overCapWorst = s_lastRunMs; }
                c_frames++;
                Report();
            }
        }

        // One slice: release what left the zone, claim what is in it and unowned or outside its owner's area.
        static void Run(ZDOMan man, int max, double budgetMs)
        {
            s_sw.Reset(); s_sw.Start();
            int n = 0;
            while (s_cursor < s_list.Count && n < max)
            {
                int i = s_cursor++;
                ZDO z = s_list[i];
                n++;
                // Skipped entries still advance the cursor and count toward n.
                if (z == null || z.m_uid != s_ids[i] || z.m_uid.IsNone() || !z.Persistent) continue;

                long t0 = s_sw.ElapsedTicks;
                int gen0 = GC.CollectionCount(0);
                byte act = 0;
                Vector3 pos = z.GetPosition();
                // Owned here and outside the zone: release. Unowned, or outside its owner's area:
                // claim if it is in the zone.
                if (z.GetOwner() == s_uid)
                {
                    if (!FastActiveArea.InZone(pos, s_zone))
                    {
                        z.SetOwner(0);
                        act = 1;
                    }
                }
                else if (!z.HasOwner() || !InPeerArea(pos, z.GetOwner()))
                {
                    if (FastActiveArea.InZone(pos, s_zone)) { z.SetOwner(s_uid); act = 2; }
                }

                long dt = s_sw.ElapsedTicks - t0;
                if (dt > c_worstZdoTicks)
                {
                    c_worstZdoTicks = dt;
                    c_worstZdoPrefab = z.GetPrefab();
                    c_worstZdoAct = act;
                    c_worstZdoGc = GC.CollectionCount(0) != gen0;
                }
                // Checked after the ZDO, so every slice walks at least one.
                if (s_sw.Elapsed.TotalMilliseconds >= budgetMs) break;
            }
            s_sw.Stop();
            c_ticks += s_sw.ElapsedTicks;
            s_lastRunMs = s_sw.Elapsed.TotalMilliseconds;
            // The rate is updated only from slices of 64 or more, smoothed 80/20. Example: 2.0 us,
            // then a 3.0 us slice, gives 2.2 us.
            if (n >= 64)
            {
                double u = s_sw.Elapsed.TotalMilliseconds * 1000.0 / n;
                s_usPerZdo = s_usPerZdo <= 0 ? u : s_usPerZdo * 0.8 + u * 0.2;
            }
            // counted into the shared frame headroom
            FrameHeadroom.Used("ownership", s_sw.ElapsedTicks);
            if (s_cursor >= s_list.Count)
            {
                // This is negative when the pass ends early. The report floors it at 0.
                float lateSec = Time.unscaledTime - s_deadline;
                if (lateSec > c_lateWorst) c_lateWorst = lateSec;
                s_active = false;
                s_list.Clear();
                s_ids.Clear();
            }
        }

        // Whether a point lies in the active area of the given owner.
        static bool InPeerArea(Vector3 point, long owner)
        {
            if (owner != ZDOMan.GetSessionID())
            {
                // An unknown peer counts as out of area, so its objects can be claimed.
                ZNetPeer peer = ZNet.instance.GetPeer(owner);
                return peer != null && ZNetScene.InActiveArea(point, peer.GetRefPos());
            }
            // For the own session id, the area is the player's current reference zone, not the
            // gather zone.
            return FastActiveArea.InZone(point, ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()));
        }

        static void Report()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextLog) return;
            FfMarkers.Ensure();
            using (FfMarkers.ReportOwnership.Auto())
            {
            // The first call only starts the 30 s clock. Counters reset every 30 s whether or not
            // debug logging is on.
            if (s_nextLog > 0 && c_passes > 0 && FfLog.DebugOn)
            {
                string zdo = "none";
                if (c_worstZdoTicks > 0)
                {
                    GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(c_worstZdoPrefab) : null;
                    zdo = (c_worstZdoTicks * 1000000.0 / Stopwatch.Frequency).ToString("0") + " us, prefab "
                        + (p != null ? p.name : c_worstZdoPrefab.ToString()) + ", "
                        + (c_worstZdoAct == 1 ? "released" : c_worstZdoAct == 2 ? "taken" : "no change")
                        + ", gen-0 GC during it " + (c_worstZdoGc ? "yes" : "no");
                }
                Plugin.Log.LogDebug($"[OblaLin] [OwnershipSpread] last 30 s: {c_passes} pass(es) over {c_frames} frame(s), {c_ticks * 1000.0 / Stopwatch.Frequency / Math.Max(1, c_frames):0.000} ms a frame, {c_finishedEarly} gather(s) waited for a running pass ({c_finishLeft} ZDO(s) still queued; pass ran late by up to {Mathf.Max(0, c_lateWorst):0.0} s), {c_held} tick(s) held in one zone, {s_usPerZdo:0.0} us a ZDO (0.1.144 slice sized to end the pass by its deadline), {c_capped} frame(s) wanted more than the {CapMs:0} ms cap, {c_overCap} slice(s) ran over it (worst {c_overCapWorst:0.00} ms); slowest single ZDO: {zdo} (0.1.206)");
            }
            c_capped = c_overCap = 0; c_overCapWorst = 0;
            c_worstZdoTicks = 0; c_worstZdoPrefab = 0; c_worstZdoAct = 0; c_worstZdoGc = false;
            c_held = c_finishedEarly = c_frames = c_passes = 0; c_ticks = 0; c_finishLeft = 0; c_lateWorst = 0;
            s_nextLog = now + 30f;
            }
        }
    }
}
