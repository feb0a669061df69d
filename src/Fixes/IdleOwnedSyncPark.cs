using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Owned ZSyncTransform objects that stand still (transform unchanged, body asleep) are taken out of the game's
    // sync list, so its per-step sync calls skip them. They go back into the list as soon as they are gone, move,
    // their body wakes, their owner changes or their ZDO data is written.
    [HarmonyPatch]
    internal static class IdleOwnedSyncPark
    {
        internal static ConfigEntry<bool> On, Verify;

        // A small pass each tick: a wake pass over the parked objects, then a scan pass over the game's sync list.
        private const int ScanPerTick = 64;
        /// <summary>
        /// Each tick checks at most 128 parked objects, so with 1000 parked each one is looked at
        /// about every 8 ticks.
        /// </summary>
        private const int WakePerTick = 128;
        private static int s_scanCursor, s_wakeCursor;

        /// <summary>
        /// Snapshot taken at park time; WakeReason compares the live ZDO against these fields.
        /// </summary>
        private sealed class Parked
        {
            public ZSyncTransform Sync; public ZNetView View; public Rigidbody Body; public ZDO Zdo;
            public uint DataRev; public ushort OwnerRev;
            public float At;      // Time.unscaledTime when parked; a wake within a second tags the parking as churn
            public int Prefab;    // ZDO prefab hash, read at park time
        }

        private static readonly AccessTools.FieldRef<ZSyncTransform, ZNetView> f_view =
            AccessTools.FieldRefAccess<ZSyncTransform, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<ZSyncTransform, Rigidbody> f_body =
            AccessTools.FieldRefAccess<ZSyncTransform, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> f_wasOwner =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_wasOwner");
        private static readonly AccessTools.FieldRef<ZSyncTransform, Projectile> f_proj =
            AccessTools.FieldRefAccess<ZSyncTransform, Projectile>("m_projectile");

        /// <summary>
        /// s_parked and s_byKey hold the same entries; every removal goes through RemoveParkedAt or
        /// clears both.
        /// </summary>
        private static readonly List<Parked> s_parked = new List<Parked>(1024);
        private static readonly Dictionary<ZSyncTransform, Parked> s_byKey = new Dictionary<ZSyncTransform, Parked>(1024);

        // Wake reasons, counted for the census (indexed by WakeReason's result)
        private static readonly string[] s_reasonNames = { "gone", "moved (transform.hasChanged)", "body awake", "owner changed", "data written" };
        /// <summary>
        /// One slot per WakeReason result 0..4, in the order of s_reasonNames.
        /// </summary>
        private static readonly int[] c_reason = new int[5];

        // Wakes by prefab (at most 512 prefabs per census window) and the prefabs kept out of parking because an
        // object of theirs woke within one second of being parked. The blacklist is cleared when the scene unloads.
        private static readonly Dictionary<int, int> s_wakesByPrefab = new Dictionary<int, int>();
        private static readonly HashSet<int> s_blacklist = new HashSet<int>();

        private static int c_parked, c_woken, c_verifyBad, c_blacklisted;
        private static float s_nextLog;
        private static bool s_said;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Performance", "Park Idle Owned Sync Objects", false,
                "Objects you own that stand still (built pieces with a sync component, resting items, idle props) skip " +
                "the game's two per-frame sync calls, which do nothing for them, until they move, wake up or change owner; " +
                "then they sync exactly as before. Off until its A/B.");
            Verify = c.Bind("Debugging", "Verify Park Idle Owned Sync Objects", false,
                "Testing aid: each check, every parked object's position must still equal its saved network position; " +
                "mismatches are counted in the Debug census.");
        }

        internal static void Tick()
        {
            if (On == null || !On.Value)
            {
                if (s_parked.Count > 0) WakeAll("key off");
                return;
            }
            if (ZNet.instance == null || ZDOMan.instance == null) return; // only meaningful while connected

            // Wake pass: put back any parked object that is gone, moved, has an awake body, or whose owner or data
            // changed.
            for (int n = Math.Min(WakePerTick, s_parked.Count), i = 0; i < n && s_parked.Count > 0; i++)
            {
                // The list shrinks as objects wake, so the cursor wraps here and n is only an
                // upper bound.
                if (s_wakeCursor >= s_parked.Count) s_wakeCursor = 0;
                Parked p = s_parked[s_wakeCursor];
                int reason = WakeReason(p);
                if (reason >= 0)
                {
                    c_reason[reason]++;
                    // A prefab hash of 0 is left out of the per-prefab counts and the blacklist.
                    if (p.Prefab != 0)
                    {
                        // Once 512 prefabs are counted, only those already present keep counting
                        // until the census resets.
                        if (s_wakesByPrefab.Count < 512 || s_wakesByPrefab.ContainsKey(p.Prefab))
                        {
                            s_wakesByPrefab.TryGetValue(p.Prefab, out int n0);
                            s_wakesByPrefab[p.Prefab] = n0 + 1;
                        }
                        // A wake for "gone" (reason 0) never blacklists. Example: parked at 10.0 s
                        // and moved at 10.6 s keeps that prefab out until the scene unloads.
                        if (Time.unscaledTime - p.At < 1f && reason > 0 && s_blacklist.Add(p.Prefab)) c_blacklisted++;
                    }
                    // Swap-remove, so the cursor is not advanced; the object leaves the registry
                    // before it returns to the game's list.
                    RemoveParkedAt(s_wakeCursor);
                    // Contains keeps the object from being listed twice; an object that is
                    // inactive or destroyed is only dropped.
                    if (p.Sync != null && p.Sync.isActiveAndEnabled && !ZSyncTransform.Instances.Contains(p.Sync))
                    {
                        ZSyncTransform.Instances.Add(p.Sync);                 // back into the game's loop this frame
                        c_woken++;
                    }
                    // the last parked object now sits at this index and is checked next
                }
                else
                {
                    // Unity's Vector3 != treats differences under 1e-5 as equal, so float noise is
                    // not counted.
                    if (Verify.Value && p.Zdo.GetPosition() != (p.Body != null ? p.Body.position : p.Sync.transform.position)) c_verifyBad++;
                    s_wakeCursor++;
                }
            }

            // Scan pass: park still, owned sync objects, removing them from the game's list in place.
            for (int n = Math.Min(ScanPerTick, ZSyncTransform.Instances.Count), i = 0; i < n && ZSyncTransform.Instances.Count > 0; i++)
            {
                if (s_scanCursor >= ZSyncTransform.Instances.Count) s_scanCursor = 0;
                // The pattern rejects a C# null, and Unity's != null also rejects a destroyed
                // component.
                if (ZSyncTransform.Instances[s_scanCursor] is ZSyncTransform sync && sync != null && TryPark(sync))
                {
                    // Swap with the last entry, then remove it: O(1), but the game's list order
                    // changes and the moved-in entry is checked next without advancing.
                    int last = ZSyncTransform.Instances.Count - 1;
                    ZSyncTransform.Instances[s_scanCursor] = ZSyncTransform.Instances[last];
                    ZSyncTransform.Instances.RemoveAt(last);
                    c_parked++;
                }
                else s_scanCursor++;
            }

            float now = Time.unscaledTime;
            if (now >= s_nextLog)
            {
                // s_nextLog is 0 only on the first pass, which just starts the 30 s window.
                if (s_nextLog > 0f && FfLog.DebugOn)
                {
                    var b = new System.Text.StringBuilder();
                    b.Append("[OblaLin] [SyncPark] last 30 s: ").Append(c_parked).Append(" parked, ").Append(c_woken)
                     .Append(" woken (");
                    for (int i = 0; i < c_reason.Length; i++) b.Append(i > 0 ? ", " : "").Append(s_reasonNames[i]).Append(" ").Append(c_reason[i]);
                    b.Append("); ").Append(s_parked.Count).Append(" parked now, ").Append(ZSyncTransform.Instances.Count)
                     .Append(" still in the game's sync list; ").Append(c_blacklisted).Append(" prefab(s) newly kept out (woke within 1 s), ")
                     .Append(s_blacklist.Count).Append(" kept out in all");
                    if (s_wakesByPrefab.Count > 0)
                    {
                        b.Append("; most wakes:");
                        var order = new List<KeyValuePair<int, int>>(s_wakesByPrefab);
                        order.Sort((x, y) => y.Value.CompareTo(x.Value));
                        for (int i = 0; i < order.Count && i < 5; i++)
                        {
                            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(order[i].Key) : null;
                            b.Append(" ").Append(pf != null ? pf.name : order[i].Key.ToString()).Append(" ").Append(order[i].Value)
                             .Append(i < 4 && i < order.Count - 1 ? "," : "");
                        }
                    }
                    if (Verify.Value) b.Append(", verify mismatches ").Append(c_verifyBad);
                    Plugin.Log.LogDebug(b.ToString());
                }
                s_nextLog = now + 30f;
                // Counters reset every 30 s whether or not the line was logged.
                c_woken = c_parked = c_verifyBad = c_blacklisted = 0;
                System.Array.Clear(c_reason, 0, c_reason.Length);
                s_wakesByPrefab.Clear();
            }
        }

        /// <summary>
        /// Cheap opt-outs first; returns true only after the object is in the registry, and the
        /// caller then takes it out of the game's list.
        /// </summary>
        private static bool TryPark(ZSyncTransform sync)
        {
            // per-object opt-outs: projectiles and character-parent syncs stay with the game
            if (sync.m_characterParentSync || f_proj(sync) != null) return false;
            ZNetView view = f_view(sync);
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            // Both the ZDO and the component's own owner flag have to say owner.
            if (zdo == null || !zdo.IsOwner() || !f_wasOwner(sync)) return false;       // only what I own is parked
            Transform t = sync.transform;
            // hasChanged is only read here, never reset, so an object whose flag is still set is
            // not parked.
            if (t.hasChanged || t.position.y < -4000f) return false;
            // a rigidbody has to be asleep
            Rigidbody body = f_body(sync);
            if (body != null && !body.IsSleeping()) return false;
            // prefabs whose objects woke within a second of parking are kept out
            int prefab = zdo.GetPrefab();
            if (s_blacklist.Contains(prefab)) return false;
            var p = new Parked { Sync = sync, View = view, Body = body, Zdo = zdo, DataRev = zdo.DataRevision,
                                 OwnerRev = zdo.OwnerRevision, At = Time.unscaledTime, Prefab = prefab };
            s_parked.Add(p);
            s_byKey[sync] = p;
            // Logged once per session; s_said is never reset.
            if (!s_said) { s_said = true; Plugin.Log.LogInfo("[OblaLin] Park Idle Owned Sync Objects is on: still objects you own skip the game's per-frame sync calls until they move"); }
            return true;
        }

        // Returns the reason for the census, or -1 if the object can stay parked.
        private static int WakeReason(Parked p)
        {
            // Checks run in this order and the first match is the census index; an invalid view
            // counts as gone.
            if (p.Sync == null || p.View == null || !p.View.IsValid()) return 0;
            if (p.Sync.transform.hasChanged) return 1;
            if (p.Body != null && !p.Body.IsSleeping()) return 2;
            ZDO zdo = p.View.GetZDO();
            // A replaced ZDO, lost ownership, or any owner-revision step, even one that ends with
            // this client as owner again, wakes it.
            if (zdo != p.Zdo || !zdo.IsOwner() || zdo.OwnerRevision != p.OwnerRev) return 3;
            if (zdo.DataRevision != p.DataRev) return 4;
            return -1;
        }

        /// <summary>
        /// Swap-remove: s_parked order is not kept and the caller must not advance its cursor.
        /// </summary>
        private static void RemoveParkedAt(int i)
        {
            Parked p = s_parked[i];
            int last = s_parked.Count - 1;
            s_parked[i] = s_parked[last];
            s_parked.RemoveAt(last);
            if (p.Sync != null) s_byKey.Remove(p.Sync);
        }

        /// <summary>
        /// Cursors are left as they are; both passes wrap when past the end.
        /// </summary>
        private static void WakeAll(string why)
        {
            var list = ZSyncTransform.Instances;
            int n = 0;
            for (int i = 0; i < s_parked.Count; i++)
            {
                ZSyncTransform s = s_parked[i].Sync;
                if (s != null && s.isActiveAndEnabled && !list.Contains(s)) { list.Add(s); n++; }
            }
            s_parked.Clear();
            s_byKey.Clear();
            Plugin.Log.LogDebug($"[OblaLin] [SyncPark] {n} parked object(s) returned to the game's sync list ({why})");
        }

        // A parked object that gets disabled is dropped from the registry.
        [HarmonyPatch(typeof(ZSyncTransform), "OnDisable"), HarmonyPostfix]
        private static void Disabled(ZSyncTransform __instance)
        {
            // OnDisable runs for every ZSyncTransform, so the empty-registry check exits early;
            // IndexOf is a linear search.
            if (s_byKey.Count == 0 || !s_byKey.TryGetValue(__instance, out Parked p)) return;
            int i = s_parked.IndexOf(p);
            if (i >= 0) RemoveParkedAt(i);
            else s_byKey.Remove(__instance);
        }

        // The registry, the cursors and the blacklist do not outlive the scene.
        [HarmonyPatch(typeof(ZNetScene), "Shutdown"), HarmonyPostfix]
        private static void Unload()
        {
            s_parked.Clear();
            s_byKey.Clear();
            s_scanCursor = s_wakeCursor = 0;
            s_blacklist.Clear();
            s_wakesByPrefab.Clear();
        }
    }
}
