using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

// Rooms and prefab-owned objects of a dungeon load when you go in and not while you're out:
// the entrance's loading screen already covers that load. Released when you are in an interior,
// another player is inside one nearby, you host with someone connected, or you teleport into an
// interior. Interiors are the objects at y >= 3000.
internal static class DungeonInteriorHold
{
    internal static ConfigEntry<bool> On = null!;
    internal static ConfigEntry<bool> Verify = null!; // 10 s after a release, log a Warning if nothing was placed
    internal static ConfigEntry<bool> Cache = null!; // only re-check the near/distant lists when they change
    internal static ConfigEntry<bool> NoneNearGate = null!; // keep sector-list track of interior objects; skip the walk while none
    private static bool s_gateOn; // start-effective: the gate's hooks were patched
    private const float InteriorY = 3000f;

    internal static void Bind(ConfigFile c)
    {
        On = c.Bind("Performance", "Hold Dungeon Interiors While Outside", true,
            "Dungeon interiors near you are not loaded while you are outside; they load the moment you "
            + "go in (the entrance's loading screen covers it). Less loading work and memory while you "
            + "walk past dungeons.");
        Verify = c.Bind("Debugging", "Verify Dungeon Interior Hold", false,
            "Testing aid: 10 seconds after a held dungeon is released, checks that its rooms were placed and logs a Warning if not.");
        Cache = c.Bind("Performance", "Cache Dungeon Interior Filter", false,
            "With Hold Dungeon Interiors While Outside on: the nearby-object list is only re-checked for dungeon interior objects when something changed "
            + "(you entered another zone, the list grew or shrank, a dungeon was held or released, or an interior object arrived), instead of on "
            + "every object-creation pass (30 a second). Same result, less work while you stand or walk. Applies live.");
        NoneNearGate = c.Bind("Performance", "Skip Dungeon Interior Filter When None Near", false,
            "With Hold Dungeon Interiors While Outside on: keeps track of which dungeon interior objects exist nearby, and skips the object-list check "
            + "entirely while there are none. Same result, no per-pass work away from dungeons. Takes effect at game start.");
        RefreshMemberTrack();
        On.SettingChanged += (_, _) =>
        {
            RefreshMemberTrack();
            // Both caches are invalidated so the next pass walks both lists under the new setting.
            s_nearCache.Count = s_distantCache.Count = -1;
        };
        Cache.SettingChanged += (_, _) =>
        {
            RefreshMemberTrack();
            s_nearCache.Count = s_distantCache.Count = -1;
            Plugin.Log.LogInfo($"[OblaLin] Cache Dungeon Interior Filter now {(Cache.Value ? "ON" : "OFF")}, applied live: both filter caches cleared (next pass walks the lists)");
        };
        NoneNearGate.SettingChanged += (_, _) =>
        {
            s_nearCache.Count = s_distantCache.Count = -1;
            if (!NoneNearGate.Value)
                Plugin.Log.LogInfo("[OblaLin] Skip Dungeon Interior Filter When None Near now OFF, applied live: every pass filters the lists again");
            else if (s_gateOn)
                Plugin.Log.LogInfo("[OblaLin] Skip Dungeon Interior Filter When None Near now ON, applied live: the interior set was kept since load, the skip resumes");
            else
                Plugin.Log.LogInfo("[OblaLin] Skip Dungeon Interior Filter When None Near now ON, applied live: nothing (its hooks were not attached at game start; needs a restart)");
        };
    }

    private static bool GateHooks()
    {
        // Evaluated in each gate Prepare at patch time. s_gateOn records whether the set is being
        // kept, which is why turning NoneNearGate on later needs a restart.
        s_gateOn = On != null && On.Value && NoneNearGate != null && NoneNearGate.Value;
        return s_gateOn;
    }

    // Per-list filter cache: the compare and the hold sweep only change a list when it does.
    private sealed class ListCache
    {
        public Vector2s Zone;
        public int Count = -1;
        public int Interior;
        public int HoldGen = -1;
        public int MemberGen = -1;
        public float NextCheck;
        public string Name = null!;
    }
    private static readonly ListCache s_nearCache = new() { Name = "near" };
    private static readonly ListCache s_distantCache = new() { Name = "distant" };

    private static readonly List<DungeonGenerator> s_held = new();
    private static readonly List<DungeonGenerator> s_checkLater = new();
    /// <summary>
    /// The returned list stays valid only until the next pass overwrites it.
    /// </summary>
    private static readonly List<ZDO> s_near = new(); // filtered copies, reused every pass (valid until next pass)
    private static readonly List<ZDO> s_distant = new();
    private static int s_holdGen;
    private static bool s_interiorArrived;
    private static int c_scans, c_skips, c_trigZone, c_trigCount, c_trigHold, c_trigArrive, c_trigFirst;
    private static int s_nearSize, s_distantSize; // list sizes seen by the last cached pass
    private static long c_scanTicks;
    private static int s_heldNow; // uncreated interior objects held back in this pass

    // Objects at interior height that are in the sector lists, fed by the sector add and remove
    // hooks, position changes, ZDO resets and the sector array reset.
    private static readonly HashSet<ZDO> s_interiorInSectors = new(new ByRef());
    private static int s_memberGen;
    private static bool s_trackMember;
    private static bool s_memberPrepSaid;
    private static int c_setPos, c_cross;

    // The member generation counts sector membership changes while the cache is on.
    private static bool CacheOn => Cache != null && Cache.Value;
    private static bool MemberHooksWouldHaveGated() => CacheOn && On != null && On.Value;

    // Settings changes keep the member-generation count current.
    private static void RefreshMemberTrack() => s_trackMember = MemberHooksWouldHaveGated();

    /// <summary>
    /// Always returns true, so the membership hooks are patched whatever the settings. Turning
    /// Cache or On on later takes effect live through s_trackMember.
    /// </summary>
    private static bool MemberHooksPrepare()
    {
        // Patched always; the first call logs what the start gate would have said.
        if (!s_memberPrepSaid)
        {
            s_memberPrepSaid = true;
            Plugin.Log.LogDebug($"[OblaLin] [DungeonHold] membership hooks patched always (the start gate would have said {MemberHooksWouldHaveGated()})");
        }
        return true;
    }

    // membership count: one more sector add
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddToSector))]
    private static class MemberAdded
    {
        static bool Prepare() => MemberHooksPrepare();
        [HarmonyPostfix]
        static void Postfix()
        {
            // Any membership change while tracking bumps the generation, which forces trigger 5 on
            // the next cached pass.
            if (s_trackMember) s_memberGen++;
        }
    }

    // membership count: one more removal
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RemoveFromSector))]
    private static class MemberRemoved
    {
        static bool Prepare() => MemberHooksPrepare();
        [HarmonyPostfix]
        static void Postfix()
        {
            if (s_trackMember) s_memberGen++;
        }
    }

    // position writes: crossing the interior height counts as a member change
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.InternalSetPosition))]
    private static class InteriorCrossing
    {
        static bool Prepare() => MemberHooksPrepare();
        [HarmonyPrefix]
        static void Prefix(ZDO __instance, out bool __state)
        {
            // The prefix records which side of the interior height the object was on. The postfix
            // counts a change only when the write moves it across.
            __state = s_trackMember && __instance.GetPosition().y >= InteriorY;
        }
        [HarmonyPostfix]
        static void Postfix(ZDO __instance, bool __state)
        {
            if (!s_trackMember) return;
            c_setPos++;
            if ((__instance.GetPosition().y >= InteriorY) != __state)
            {
                s_memberGen++;
                c_cross++;
            }
        }
    }

    // gate: sector adds of objects at interior height
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddToSector))]
    private static class InteriorSectorAdd
    {
        static bool Prepare() => GateHooks();
        [HarmonyPostfix]
        static void Postfix(ZDO zdo)
        {
            if (zdo != null && zdo.GetPosition().y >= InteriorY) s_interiorInSectors.Add(zdo);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.InitialAddToSector))]
    private static class InteriorSectorInitialAdd
    {
        static bool Prepare() => GateHooks();
        [HarmonyPostfix]
        static void Postfix(ZDO zdo)
        {
            if (zdo != null && zdo.GetPosition().y >= InteriorY) s_interiorInSectors.Add(zdo);
        }
    }

    // position writes: a move to interior height adds, a move below it removes
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.InternalSetPosition))]
    private static class InteriorMove
    {
        static bool Prepare() => GateHooks();
        [HarmonyPostfix]
        static void Postfix(ZDO __instance, Vector3 pos)
        {
            // Only emptiness of the set is used, so extra entries only cost a walk, never a
            // wrongly skipped pass.
            if (pos.y >= InteriorY) s_interiorInSectors.Add(__instance);
            else if (s_interiorInSectors.Count > 0) s_interiorInSectors.Remove(__instance);
        }
    }

    // a reset ZDO leaves the set
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Reset))]
    private static class InteriorReset
    {
        static bool Prepare() => GateHooks();
        [HarmonyPrefix]
        static void Prefix(ZDO __instance)
        {
            if (s_interiorInSectors.Count > 0) s_interiorInSectors.Remove(__instance);
        }
    }

    // the sector lists are emptied, and the set with them
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ResetSectorArray))]
    private static class InteriorSectorsReset
    {
        static bool Prepare() => GateHooks();
        [HarmonyPostfix]
        static void Postfix() => s_interiorInSectors.Clear();
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RemoveFromSector))]
    private static class InteriorSectorRemove
    {
        static bool Prepare() => GateHooks();
        [HarmonyPostfix]
        static void Postfix(ZDO? zdo)
        {
            if (s_interiorInSectors.Count > 0 && zdo != null) s_interiorInSectors.Remove(zdo);
        }
    }

    private static bool Outside()
    {
        if (!On.Value) return false;
        var me = Player.m_localPlayer;
        if (me == null || ZNet.instance == null || ZNet.instance.IsDedicated()) return false;
        // A host with peers never holds. The flag makes the next release log name that reason.
        if (ZNet.instance.IsServer() && ZNet.instance.GetPeers().Count > 0)
        {
            if (s_held.Count > 0) s_hostRelease = true; // someone connected: the release names the reason
            return false; // a host with someone connected
        }
        // Standing at interior height ends any pending teleport-in.
        if (me.transform.position.y >= InteriorY)
        {
            s_goingIn = false;
            return false; // inside one
        }
        // another player is already inside a dungeon near us
        if (OtherPlayerInsideNear(me))
        {
            if (s_held.Count > 0) s_hostRelease = true;
            return false;
        }
        // While a teleport into an interior is under way, the player is not outside, so objects
        // are created before arrival.
        if (s_goingIn && !me.IsTeleporting()) s_goingIn = false; // the teleport in has ended
        return !s_goingIn;
    }

    // another known player at interior height within one zone of the local player
    static bool OtherPlayerInsideNear(Player me)
    {
        var players = ZNet.instance.m_players;
        // With fewer than 2 players, the only entry is the local player.
        if (players == null || players.Count < 2 || ZDOMan.instance == null) return false;
        var self = me.GetZDOID();
        var z0 = ZoneSystem.GetZone(me.transform.position);
        for (var i = 0; i < players.Count; i++)
        {
            var id = players[i].m_characterID;
            if (id.IsNone() || id == self) continue;
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) continue;
            var p = zdo.GetPosition();
            if (p.y < InteriorY) continue;
            var z = ZoneSystem.GetZone(p);
            // Within one zone on each axis, that is the 3x3 block of zones around the local
            // player.
            if (Mathf.Abs(z.x - z0.x) <= 1 && Mathf.Abs(z.y - z0.y) <= 1) return true;
        }
        return false;
    }

    private static bool s_goingIn;   // set by a teleport into an interior, cleared once it ends
    private static bool s_hostRelease; // the next release is for a connected or nearby inside player

    private static void ReleaseAll(string why)
    {
        if (s_held.Count == 0) return;
        var n = 0;
        // Entries can be destroyed generators, which Unity reports as null; those are skipped and
        // not counted.
        for (var i = 0; i < s_held.Count; i++)
        {
            var g = s_held[i];
            if (g == null) continue;
            g.LoadRoomPrefabsAsync();
            n++;
            if (Verify.Value) s_checkLater.Add(g);
        }
        s_held.Clear();
        // Bumping the hold generation makes every cached list re-walk (trigger 4).
        s_holdGen++;
        c_released += n;
        // A later release moves the check time, so the whole pending batch is checked 10 s after
        // the latest release.
        if (Verify.Value && n > 0) s_checkAt = Time.unscaledTime + 10f;
        if (n > 0) Plugin.Log.LogDebug($"[OblaLin] [DungeonHold] {n} held dungeon interior(s) released ({why})");
    }

    // Returns the same list when nothing is removed, so the common case allocates nothing;
    // only the passes that actually hold something copy.
    private static List<ZDO> Filter(List<ZDO>? src, List<ZDO> into)
    {
        // A null list passes through as null.
        if (src == null) return src!;
        if (s_items == null) return FilterPerElement(src, into);
        ProbeAndCheck(src);
        return FilterRunsOnly(src, into);
    }

    private static List<ZDO> FilterPerElement(List<ZDO> src, List<ZDO> into)
    {
        if (src == null) return src!;
        var held = 0;
        var copying = false;
        // Copying starts at the first held element. The earlier elements are copied once, and from
        // then on each kept element is appended.
        for (var i = 0; i < src.Count; i++)
        {
            var z = src[i];
            // an uncreated object at interior height is held back
            if (!z.Created && z.GetPosition().y >= InteriorY)
            {
                held++;
                if (!copying)
                {
                    copying = true;
                    into.Clear();
                    for (var k = 0; k < i; k++) into.Add(src[k]);
                }
            }
            else if (copying) into.Add(z);
        }
        s_heldNow += held;
        // The same reference comes back when nothing was held; callers compare by reference to
        // tell the two cases apart.
        return copying ? into : src;
    }

    // the private backing array of List<ZDO>, so kept runs can be copied at once
    private static AccessTools.FieldRef<List<ZDO>, ZDO[]>? TryItems()
    {
        // If the backing field is missing or unreadable, s_items stays null and Filter falls back
        // to the per-element walk.
        try { return AccessTools.Field(typeof(List<ZDO>), "_items") != null ? AccessTools.FieldRefAccess<List<ZDO>, ZDO[]>("_items") : null; }
        catch { return null; }
    }

    // One contiguous run kept as a view: List<T>.AddRange copies it with a single
    // Array.Copy, whatever the run length.
    private sealed class Run : ICollection<ZDO>
    {
        public ZDO[] Src = null!;
        public int From, Len;
        public int Count => Len;
        public bool IsReadOnly => true;
        /// <summary>
        /// List&lt;T&gt;.AddRange on an ICollection&lt;T&gt; reserves Count slots and calls CopyTo.
        /// Only Count and CopyTo need to work; the other members are never reached that way.
        /// </summary>
        public void CopyTo(ZDO[] array, int arrayIndex) => System.Array.Copy(Src, From, array, arrayIndex, Len);
        public IEnumerator<ZDO> GetEnumerator()
        {
            for (var i = 0; i < Len; i++) yield return Src[From + i];
        }
        public void Add(ZDO item) => throw new System.NotSupportedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Clear() => throw new System.NotSupportedException();
        public bool Contains(ZDO item) => throw new System.NotSupportedException();
        public bool Remove(ZDO item) => throw new System.NotSupportedException();
    }

    // reference identity for the interior set
    private sealed class ByRef : IEqualityComparer<ZDO>
    {
        public bool Equals(ZDO a, ZDO b) => ReferenceEquals(a, b);
        public int GetHashCode(ZDO z) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(z);
    }

    private static readonly AccessTools.FieldRef<List<ZDO>, ZDO[]>? s_items = TryItems();
    private static readonly Run s_run = new();

    private static void AppendRun(List<ZDO> src, int from, int to, List<ZDO> into)
    {
        s_run.Src = s_items!(src);
        s_run.From = from;
        s_run.Len = to - from;
        into.AddRange(s_run);
        // The reference to the source array is dropped so the shared view does not keep it alive
        // between passes.
        s_run.Src = null!;
    }

    // Debug only, at most every 30 s on lists of 1000 or more: times two interior counts
    // (cold and warm) and compares the run copy against the per-element filter.
    private static readonly List<ZDO> s_probeA = new(), s_probeB = new();
    private static float s_nextProbe;
    private static long c_probeColdTicks, c_probeWarmTicks;
    private static int c_probeN, c_probeList, c_runChecks, c_runMismatch;
    private static bool s_runWarned;

    private static void ProbeAndCheck(List<ZDO> src)
    {
        // Only with debug logging on, on lists of at least 1000, at most every 30 s.
        if (src.Count < 1000 || Time.unscaledTime < s_nextProbe || !FfLog.DebugOn) return;
        s_nextProbe = Time.unscaledTime + 30f;
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        // The first count reads the objects cold; the second, right after, reads them warm.
        CountInterior(src);
        var t1 = System.Diagnostics.Stopwatch.GetTimestamp();
        CountInterior(src);
        var t2 = System.Diagnostics.Stopwatch.GetTimestamp();
        c_probeColdTicks += t1 - t0;
        c_probeWarmTicks += t2 - t1;
        c_probeN++;
        c_probeList = src.Count;
        var heldBefore = s_heldNow;
        var viaRuns = FilterRunsOnly(src, s_probeA);
        var viaElements = FilterPerElement(src, s_probeB);
        // The probe's filters add to s_heldNow. Restoring it keeps the pass's held count from
        // being doubled.
        s_heldNow = heldBefore; // the probe's counts are not this pass's
        c_runChecks++;
        // The two filters agree when both return src untouched, or when both copied and hold the
        // same members in the same order.
        if (!(viaRuns == src ? viaElements == src : viaElements != src && SameMembers(viaRuns, viaElements)))
        {
            c_runMismatch++;
            var msg = $"[OblaLin] [DungeonHold] run copy differs from the per-element filter (list {src.Count}): "
                + $"run {(viaRuns == src ? "untouched" : viaRuns.Count + " kept")}, per-element {(viaElements == src ? "untouched" : viaElements.Count + " kept")}";
            if (!s_runWarned) { s_runWarned = true; Plugin.Log.LogWarning(msg); }
            else Plugin.Log.LogDebug(msg);
        }
    }

    // Walks src once and appends each run of kept (not uncreated interior) members to a copy made
    // on the first removal; the uncreated count it tallies equals Filter's for the same list.
    private static List<ZDO> FilterRunsOnly(List<ZDO> src, List<ZDO> into)
    {
        var held = 0;
        var copying = false;
        var runFrom = 0;
        var count = src.Count;
        for (var i = 0; i < count; i++)
        {
            var z = src[i];
            if (!z.Created && z.GetPosition().y >= InteriorY)
            {
                held++;
                if (!copying)
                {
                    copying = true;
                    into.Clear();
                    // one exact-size allocation instead of doubling growth
                    if (into.Capacity < count) into.Capacity = count;
                }
                // Each held element closes the run before it. With 5 items and index 2 held, runs
                // [0,2) and then [3,5) are appended.
                if (i > runFrom) AppendRun(src, runFrom, i, into);
                runFrom = i + 1;
            }
        }
        // The run after the last held element is appended here; nothing is appended when nothing
        // was held.
        if (copying && runFrom < count) AppendRun(src, runFrom, count, into);
        s_heldNow += held;
        return copying ? into : src;
    }

    // Same elements in the same order, by reference.
    private static bool SameMembers(List<ZDO> a, List<ZDO> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    // ------ gate: the interior objects the sector hooks recorded ------
    private const float SectorWalkInterval = 30f;            // the census's standing re-check
    private static float s_nextCensus;
    private static bool s_censusWarned;                      // first disagreement-with-real-content only
    private static int c_gateSkips, c_censusWalks, c_censusMismatch;

    private static bool NoInteriorNear(List<ZDO>? near, List<ZDO>? distant)
    {
        // A non-empty set, or the gate being off, means the pass filters normally.
        if (!s_gateOn || !NoneNearGate.Value || s_interiorInSectors.Count > 0) return false;
        var now = Time.unscaledTime;
        // The census runs at most every 30 s and only when a list has entries. `?.Count > 0 ==
        // true` treats null lists as empty.
        if (now >= s_nextCensus && (near?.Count > 0 == true || distant?.Count > 0 == true))
        {
            s_nextCensus = now + SectorWalkInterval;
            c_censusWalks++;
            var truth = CountInterior(near) + CountInterior(distant);
            if (truth > 0)
            {
                c_censusMismatch++;
                var msg = $"[OblaLin] [DungeonHold] interior count disagrees with a real walk: the sector set is empty but the create lists hold {truth} uncreated interior object(s) (y >= {InteriorY}); filtering this pass, the set missed an add path";
                if (!s_censusWarned) { s_censusWarned = true; Plugin.Log.LogWarning(msg); }
                else Plugin.Log.LogDebug(msg);
                // Returning false makes this pass filter, so the missed objects are held back now.
                return false; // this pass's walk takes care of it now
            }
        }
        c_gateSkips++;
        return true;
    }

    // ------ filter cache: the compare and the sweep only change a list when it does ------
    // A pass is re-checked when the zone, the count of a non-empty list, a hold or release, the
    // arrival flag, or the sector member generation differs from what the cached sweep saw.
    // Every 30 s a skipped pass is compared against a real filter and a mismatch is logged.
    private const float RecheckInterval = 30f;
    private static int s_heldLast;        // held interior objects in the last pass
    private static long c_cacheCheckTicks; // the self-check's own filters
    private static int c_cacheChecks, c_cacheMismatch;
    private static bool s_cacheWarned;     // first mismatch warns, the rest are debug
    private static int c_areaReadyFixed;   // area-ready answers that only waited on held interiors
    private static readonly List<ZDO> s_checkList = new(); // the self-check's own filtered copy

    // filters one list, walking it only when a trigger says it may have changed
    private static List<ZDO>? CachedFilter(List<ZDO>? src, List<ZDO> into, ListCache c, Vector2s zone, bool arrived)
    {
        if (src == null || src.Count == 0) return src;
        // Triggers are tested in this order and the first match wins; the number picks the counter
        // below. A count of -1 means this list was never walked or was invalidated, so it always
        // forces a walk.
        var trigger = c.Count < 0 ? 1
            : zone.x != c.Zone.x || zone.y != c.Zone.y ? 2
            : src.Count != c.Count ? 3
            : s_holdGen != c.HoldGen ? 4
            : arrived || s_memberGen != c.MemberGen ? 5
            : 0;
        if (trigger == 0)
        {
            c_skips++;
            // On a skip, `into` still holds the kept copy from this list's last walk, because only
            // this list's walk and the stale-cache repair write to it. If the last walk held 3
            // objects, `into` is that copy; with no hold, the list passes through as is.
            var keep = c.Interior == 0 ? src : into; // keep==src only while nothing was held
            var now = Time.unscaledTime;
            if (now >= c.NextCheck)
            {
                c.NextCheck = now + RecheckInterval;
                var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                var heldBefore = s_heldNow;
                var checkKeep = Filter(src, s_checkList);
                var checkInterior = s_heldNow - heldBefore;
                // Same reason as the probe: the self-check's walk must not count toward this pass.
                s_heldNow = heldBefore; // the self-check's counts are not this pass's
                var sameAsCache = checkKeep == src ? keep == src : keep != src && SameMembers(keep, checkKeep);
                c_cacheChecks++;
                if (!sameAsCache || checkInterior != c.Interior)
                {
                    c_cacheMismatch++;
                    var msg = $"[OblaLin] [DungeonHold] dungeon filter cache was stale ({c.Name} list, zone {zone.x},{zone.y}): cached {c.Interior} held interior object(s) / " +
                        $"{(keep == src ? "list untouched" : keep.Count + " kept")}, real {checkInterior} / {(checkKeep == src ? "list untouched" : checkKeep.Count + " kept")}; " +
                        $"list size {src.Count} (cached {c.Count}), hold generation {s_holdGen} (cached {c.HoldGen}), member generation {s_memberGen} (cached {c.MemberGen}); " +
                        "using the real answer";
                    if (!s_cacheWarned) { s_cacheWarned = true; Plugin.Log.LogWarning(msg); }
                    else if (FfLog.DebugOn) Plugin.Log.LogDebug(msg);
                    // The repaired copy goes into `into` rather than staying in s_checkList,
                    // because later skipped passes return `into`, and the next self-check
                    // overwrites s_checkList.
                    if (checkKeep == src) keep = src;
                    else
                    {
                        into.Clear();
                        into.AddRange(s_checkList);
                        keep = into;
                    }
                    // the cache takes the fresh sweep's answer and stamps
                    c.Interior = checkInterior;
                    c.Count = src.Count;
                    c.Zone = zone;
                    c.HoldGen = s_holdGen;
                    c.MemberGen = s_memberGen;
                }
                c_cacheCheckTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            }
            // A skipped pass still adds the cached held count, so s_heldNow and the report match
            // what a walk would have found.
            s_heldNow += c.Interior;
            return keep;
        }
        switch (trigger)
        {
            case 1: c_trigFirst++; break;
            case 2: c_trigZone++; break;
            case 3: c_trigCount++; break;
            case 4: c_trigHold++; break;
            default: c_trigArrive++; break;
        }
        var t = System.Diagnostics.Stopwatch.GetTimestamp();
        var before = s_heldNow;
        var keepNew = Filter(src, into);
        c.Interior = s_heldNow - before;
        c.Count = src.Count;
        c.Zone = zone;
        c.HoldGen = s_holdGen;
        c.MemberGen = s_memberGen;
        c_scanTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t;
        c_scans++;
        return keepNew;
    }

    // Counts uncreated objects at interior height.
    private static int CountInterior(List<ZDO>? src)
    {
        if (src == null) return 0;
        var n = 0;
        for (var i = 0; i < src.Count; i++)
        {
            var z = src[i];
            if (!z.Created && z.GetPosition().y is >= InteriorY) n++;
        }
        return n;
    }

    // Whether this uncreated interior object is held back right now.
    internal static bool HoldsInteriorObject(ZDO zdo)
    {
        // Any exception while deciding counts as not held.
        if (zdo == null || zdo.Created || zdo.GetPosition().y < InteriorY) return false;
        try { return Outside(); }
        catch { return false; }
    }

    private static float s_checkAt;
    private static int c_verifyBad;

    private static void VerifyLater()
    {
        if (s_checkLater.Count == 0 || Time.unscaledTime < s_checkAt) return;
        for (var i = 0; i < s_checkLater.Count; i++)
        {
            var g = s_checkLater[i];
            // A generator with no child transforms counts as having no rooms placed.
            if (g != null && g.transform.childCount == 0)
            {
                c_verifyBad++;
                Plugin.Log.LogWarning($"[OblaLin] [DungeonHold] verify: '{g.name}' at {g.transform.position} has no rooms 10 s after its release");
            }
        }
        s_checkLater.Clear();
    }

    private static float s_nextLog;
    private static int c_heldGen, c_released;
    private static bool s_said;

    private static void Report()
    {
        var now = Time.unscaledTime;
        if (now < s_nextLog) return;
        // `s_nextLog > 0` skips the first call, which only starts the 30 s timer.
        if (s_nextLog > 0 && c_heldGen + c_released + s_heldLast + c_areaReadyFixed > 0 && FfLog.DebugOn)
            Plugin.Log.LogDebug($"[OblaLin] [DungeonHold] last 30 s: {c_heldGen} dungeon interior(s) held, {c_released} released, " +
                $"{s_heldLast} interior object(s) held right now (uncreated, last frame); " +
                $"{c_areaReadyFixed} area-ready answer(s) that only waited on held interiors; " +
                $"{s_held.Count} dungeon(s) held now" + (Verify.Value ? $", verify failures {c_verifyBad}" : ""));
        if (s_nextLog > 0 && s_held.Count > 0 && FfLog.DebugOn)
        {
            var sb = new StringBuilder("[OblaLin] [DungeonHold] held:");
            var shown = 0;
            for (var i = 0; i < s_held.Count && shown < 3; i++)
            {
                var g = s_held[i];
                if (g == null) continue;
                var p = g.transform.position;
                sb.Append(shown == 0 ? " " : "; ").Append(g.name).Append(" @ ").Append(p.x.ToString("0")).Append(',').Append(p.y.ToString("0")).Append(',').Append(p.z.ToString("0"));
                shown++;
            }
            if (shown > 0) Plugin.Log.LogDebug(sb.Append(" (").Append(s_held.Count).Append(" held)").ToString());
        }
        // walk probe and self-check since the last output
        if (s_nextLog > 0 && c_probeN > 0 && FfLog.DebugOn)
            Plugin.Log.LogDebug($"[OblaLin] [DungeonHold] walk probe last 30 s (0.1.155): list {c_probeList}, " +
                $"cold {c_probeColdTicks * 1e6 / System.Diagnostics.Stopwatch.Frequency / c_probeN:0} us, " +
                $"warm {c_probeWarmTicks * 1e6 / System.Diagnostics.Stopwatch.Frequency / c_probeN:0} us; " +
                $"run copy {(s_items != null ? "on" : "off (no _items)")}, self-check {c_runChecks} check(s), {c_runMismatch} mismatch(es)");
        // The probe counters reset every period, whether or not they were logged.
        c_probeN = 0; c_probeColdTicks = c_probeWarmTicks = 0;
        c_runChecks = c_runMismatch = 0;
        if (s_nextLog > 0 && CacheOn && FfLog.DebugOn)
            Plugin.Log.LogDebug($"[OblaLin] [DungeonHold] cache last 30 s: scans {c_scans}, skipped {c_skips}; scan {(c_scans > 0 ? c_scanTicks * 1e6 / System.Diagnostics.Stopwatch.Frequency / c_scans : 0):0} us avg; " +
                $"triggers first {c_trigFirst}, zone {c_trigZone}, count {c_trigCount}, hold/release {c_trigHold}, interior arrived {c_trigArrive}; list sizes near {s_nearSize}, distant {s_distantSize}; " +
                $"cache self-check {c_cacheChecks} check(s), {c_cacheMismatch} mismatch(es), {(c_cacheChecks > 0 ? c_cacheCheckTicks * 1e6 / System.Diagnostics.Stopwatch.Frequency / c_cacheChecks : 0):0} us avg (0.1.154); "
                + $"InternalSetPosition {c_setPos} call(s), {c_cross} y-3000 crossing(s)");
        if (s_nextLog > 0 && s_gateOn && FfLog.DebugOn)
            Plugin.Log.LogDebug($"[OblaLin] [DungeonHold] interior gate last 30 s: {s_interiorInSectors.Count} interior object(s) in sector lists now; " +
                $"passes skipped (none near) {c_gateSkips}; census walks {c_censusWalks}, disagreements {c_censusMismatch}");
        c_censusMismatch = c_censusWalks = c_gateSkips = 0;
        c_trigArrive = c_trigHold = c_trigCount = c_trigZone = c_trigFirst = c_skips = c_scans = 0; c_scanTicks = 0;
        c_cacheChecks = c_cacheMismatch = 0; c_cacheCheckTicks = 0;
        c_setPos = c_cross = 0;
        s_nextLog = now + 30f;
        c_areaReadyFixed = c_verifyBad = c_released = c_heldGen = 0;
    }

    // A dungeon at interior height that wakes while the player is outside loads its saved
    // rooms but does not place them; it is held until the release.
    [HarmonyPatch(typeof(DungeonGenerator), "Awake")]
    private static class GeneratorAwake
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(DungeonGenerator __instance, bool __runOriginal)
        {
            // `__runOriginal` false means an earlier prefix already skipped Awake. Low priority
            // lets other prefixes decide first.
            if (!__runOriginal || __instance.transform.position.y < InteriorY || !Outside()) return true;
            // Awake is skipped here, so m_nview is set before Load reads the saved state.
            __instance.m_nview = __instance.GetComponent<ZNetView>();
            __instance.Load();
            if (__instance.m_loadedRooms == null || __instance.m_loadedRooms.Length == 0) return false;
            s_held.Add(__instance);
            c_heldGen++;
            // A new hold also invalidates the cached filters.
            s_holdGen++;
            if (!s_said)
            {
                s_said = true;
                Plugin.Log.LogInfo("[OblaLin] Hold Dungeon Interiors While Outside is on (a dungeon's rooms and objects load when you go in)");
            }
            return false;
        }
    }

    // a teleport of the local player into an interior releases everything at once
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    private static class TeleportIn
    {
        [HarmonyPostfix]
        static void Postfix(Player __instance, Vector3 pos, bool __result)
        {
            // Only a successful teleport of the local player to interior height counts.
            if (!__result || __instance != Player.m_localPlayer || pos.y < InteriorY) return;
            s_goingIn = true;
            ReleaseAll("teleport into an interior");
        }
    }

    // Removes uncreated interior objects from the create lists while the player is outside;
    // releases held dungeons as soon as the player is no longer outside.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))]
    private static class CreateObjectsFilter
    {
        [HarmonyPrefix]
        static void Prefix(ref List<ZDO>? currentNearObjects, ref List<ZDO>? currentDistantObjects)
        {
            FfMarkers.Ensure();
            using var prof = FfMarkers.CreateObjectsHold.Auto();
            if (!Outside())
            {
                // The lists pass through unfiltered here, so the kept copies in s_near and
                // s_distant no longer match. Invalidating both caches makes the first pass back
                // outside walk again.
                s_nearCache.Count = s_distantCache.Count = -1;
                s_heldLast = 0;
                if (s_held.Count > 0)
                {
                    ReleaseAll(s_hostRelease ? "another player inside nearby, or a player joined this host" : "player inside or hold off");
                    s_hostRelease = false;
                }
                VerifyLater();
                Report();
                return;
            }
            // The held count is rebuilt each outside pass; the inside path reports 0.
            s_heldNow = 0;
            // With Skip Dungeon Interior Filter When None Near on: when the sector lists hold
            // no interior object at all, skip the filter and drop the caches, so the next pass
            // with an interior present starts clean.
            if (NoInteriorNear(currentNearObjects, currentDistantObjects))
            {
                // Skipping leaves s_near and s_distant as they were. Both caches are invalidated
                // so a later cached pass cannot return those old copies.
                s_nearCache.Count = s_distantCache.Count = -1;
            }
            else if (CacheOn)
            {
                // read before clearing
                var arrived = s_interiorArrived;
                // The arrival flag is consumed only when some list is non-empty: empty lists
                // return from CachedFilter before the trigger check, so clearing it then would
                // lose the arrival.
                if (currentNearObjects != null && currentNearObjects.Count > 0 ||
                    currentDistantObjects != null && currentDistantObjects.Count > 0)
                    s_interiorArrived = false;
                // The cache keys on the player's zone, not on the objects' zones.
                var zone = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
                currentNearObjects = CachedFilter(currentNearObjects, s_near, s_nearCache, zone, arrived);
                currentDistantObjects = CachedFilter(currentDistantObjects, s_distant, s_distantCache, zone, arrived);
                // After any cached pass, each cache's count is the size of the list it last saw.
                s_nearSize = s_nearCache.Count;
                s_distantSize = s_distantCache.Count;
            }
            else
            {
                currentNearObjects = Filter(currentNearObjects, s_near);
                currentDistantObjects = Filter(currentDistantObjects, s_distant);
            }
            s_heldLast = s_heldNow;
            VerifyLater();
            Report();
        }
    }

    // Objects other mods registered a create hold for stay uncreated, each for at most
    // MaxHoldSeconds; after that they are created anyway and the holder is warned about once.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))]
    private static class CreateObjectsRegisteredHolds
    {
        private const float MaxHoldSeconds = 20f;
        private static int s_heldLast;
        private static int c_passes, c_tests, c_capped;
        private static long c_ticks;
        private static float s_nextLine;
        /// <summary>
        /// These are separate buffers because this prefix can receive s_near or s_distant as its
        /// input from the interior filter. Clearing that same list while reading it would lose
        /// entries.
        /// </summary>
        private static readonly List<ZDO> s_near2 = new();
        private static readonly List<ZDO> s_distant2 = new();
        /// <summary>
        /// An entry of -1 marks a capped object, which `since &gt;= 0f` never holds again until the
        /// entry is pruned.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_heldSince = new(); // -1: cap reached, created anyway
        private static readonly HashSet<string> s_warned = new();
        private static readonly List<ZDOID> s_prune = new();

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        static void Prefix(ref List<ZDO>? currentNearObjects, ref List<ZDO>? currentDistantObjects)
        {
            if (OblaLin.Api.FixesApi.CreateHoldCount == 0)
            {
                // With no holds registered, the timers are dropped, so a later hold on the same
                // object starts a fresh 20 s.
                if (s_heldSince.Count > 0) s_heldSince.Clear();
                s_heldLast = 0;
                return;
            }
            var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            var now = Time.unscaledTime;
            var held = 0;
            currentNearObjects = HoldOut(currentNearObjects, s_near2, now, ref held);
            currentDistantObjects = HoldOut(currentDistantObjects, s_distant2, now, ref held);
            s_heldLast = held;
            c_passes++;
            c_ticks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            if (now >= s_nextLine) Line(now);
        }

        private static List<ZDO>? HoldOut(List<ZDO>? src, List<ZDO> into, float now, ref int held)
        {
            if (src == null) return src;
            var copying = false;
            for (var i = 0; i < src.Count; i++)
            {
                var z = src[i];
                var hold = false;
                if (!z.Created)
                {
                    c_tests++;
                    var by = OblaLin.Api.FixesApi.HeldBy(z);
                    if (by != null)
                    {
                        // The first pass that sees an object held starts its timer.
                        if (!s_heldSince.TryGetValue(z.m_uid, out var since))
                            s_heldSince[z.m_uid] = since = now;
                        if (since >= 0f)
                        {
                            if (now - since < MaxHoldSeconds) hold = true;
                            else
                            {
                                c_capped++;
                                s_heldSince[z.m_uid] = -1f;
                                // s_warned is keyed by holder, so each holder is warned at most
                                // once.
                                if (s_warned.Add(by))
                                    Plugin.Log.LogWarning($"[OblaLin] create hold of {by} kept prefab {z.GetPrefab()} (zdo {z.m_uid}) uncreated {MaxHoldSeconds:0} s; created anyway (more of its objects are not warned)");
                            }
                        }
                    }
                }
                if (hold)
                {
                    held++;
                    if (!copying)
                    {
                        copying = true;
                        into.Clear();
                        for (var k = 0; k < i; k++) into.Add(src[k]);
                    }
                }
                else if (copying) into.Add(z);
            }
            return copying ? into : src;
        }

        private static void Line(float now)
        {
            s_nextLine = now + 30f;
            s_prune.Clear();
            var man = ZDOMan.instance;
            foreach (var kv in s_heldSince)
            {
                var zdo = man != null ? man.GetZDO(kv.Key) : null;
                // Entries are pruned once their object is gone, invalid or created. Capped entries
                // stay until then.
                if (zdo == null || !zdo.IsValid() || zdo.Created) s_prune.Add(kv.Key);
            }
            foreach (var id in s_prune) s_heldSince.Remove(id);
            Plugin.Log.LogDebug($"[OblaLin] [CreateHold] {OblaLin.Api.FixesApi.CreateHoldCount} hold(s); last 30 s: {c_passes} pass(es), {c_tests} test(s), "
                + $"{c_ticks * 1000d / System.Diagnostics.Stopwatch.Frequency:0.0} ms, {s_heldLast} held last pass, {c_capped} created after {MaxHoldSeconds:0} s");
            c_capped = c_tests = c_passes = 0;
            c_ticks = 0;
        }
    }

    // An area outside whose only missing instances are held interior objects counts as ready.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
    private static class AreaReady
    {
        private static readonly List<ZDO> s_tmp = new();

        [HarmonyPostfix]
        static void Postfix(ZNetScene __instance, Vector3 point, ref bool __result)
        {
            // Only areas below interior height are considered, and only while the player is
            // outside.
            if (__result || point.y >= InteriorY || !Outside()) return;
            var zone = ZoneSystem.GetZone(point);
            if (!ZoneSystem.instance.IsZoneLoaded(zone)) return;
            s_tmp.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), s_tmp, null);
            var onlyInterior = false;
            for (var i = 0; i < s_tmp.Count; i++)
            {
                var z = s_tmp[i];
                // A missing instance below interior height means the area really is not ready, so
                // the original answer stands.
                if (!__instance.IsPrefabZDOValid(z) || __instance.FindInstance(z)) continue;
                if (z.GetPosition().y >= InteriorY) onlyInterior = true;
                else
                {
                    s_tmp.Clear();
                    return;
                }
            }
            s_tmp.Clear();
            // If nothing was missing at all, the original false answer is kept.
            if (onlyInterior)
            {
                __result = true;
                c_areaReadyFixed++;
            }
        }
    }

    // leaving the world drops every hold
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
    private static class Unload
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            // Held generators and the interior set belong to the unloaded scene and must not carry
            // into the next world.
            s_held.Clear();
            s_checkLater.Clear();
            s_goingIn = false;
            s_interiorInSectors.Clear();
        }
    }
}
