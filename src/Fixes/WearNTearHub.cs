/*
 * Keeps per-piece memo state for Valheim's WearNTear building pieces and uses it to skip repeated
 * vanilla work whenever the captured inputs are unchanged. The repeated work covers support
 * re-reads, owner and non-owner wear visits, roof casts, water queries and unchanged snow-level
 * writes. Each piece gets a PieceState slot at its m_myIndex, which Slot claims or resets by owner
 * identity. Harmony prefixes decide whether to skip, and postfixes or finalizers compare verify
 * samples and store fresh memos. Memos are invalidated by a structure epoch, a water version and a
 * ring of recent building event positions. Lifecycle hooks move slots on destroy and wipe them on
 * world unload, and counters feed a 30 s debug report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using OblaLin.Moved;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

namespace OblaLin.Fixes;

// One per-object state slot (m_myIndex in WearNTear.s_allInstances) shared by every WearNTear fix.
// Slots start empty, are bounds-checked and reset when their piece is destroyed.
internal static class WearNTearHub
{
    // Support re-read short-circuit (W8).
    private static int s_epoch = 1; // structure epoch
    /// <summary>
    /// Number of slots whose HasSup is true, kept in step by Reset, the ClearCachedSupport postfix
    /// and the UpdateSupport finalizer; epoch bumps are done only while it is above zero, because
    /// with no stamps there is nothing to invalidate.
    /// </summary>
    private static int s_stamps;   // live stamps
    /// <summary>
    /// Set by the UpdateSupport prefix and restored from SupportCall.Outer in the finalizer, so a
    /// nested UpdateSupport on another piece hands the guard back to the outer call when it ends.
    /// </summary>
    private static WearNTear s_supportCur; // UpdateSupport call in progress (recursion guard)
    /// <summary>
    /// Set by the ClearCachedSupport postfix when it fires for s_supportCur; the finalizer reads it
    /// to refuse a stamp for that call.
    /// </summary>
    private static bool s_supportCleared; // ClearCachedSupport ran at that piece during that call

    /// <summary>
    /// Null until BindW8Diag runs; W8DiagOn tolerates that through its pattern test.
    /// </summary>
    internal static ConfigEntry<bool> W8Diag;
    /// <summary>
    /// Zero at start, so the first W8Why call only opens the 30 s window and prints nothing.
    /// </summary>
    private static float s_w8NextLog;
    /// <summary>
    /// Indexed by the W8Why reason codes: 0 to 3 come from the prefix, 4 and 5 from the finalizer,
    /// 6 to 9 from StampRefusal; the order must stay in step with those codes.
    /// </summary>
    private static readonly string[] s_w8WhyNames =
    {
        "no cached supporters at entry", "no stamp yet", "stamp from an older structure epoch",
        "a supporter's data / owner changed", "after: vanilla had no cache (full re-read)",
        "after: vanilla's cache missed (full re-read)", "after: stamp refused, slots key off",
        "after: stamp refused, 0 or over 31 supporters", "after: stamp refused, supporter lists differ in length",
        "after: stamp refused, a supporter or its view / ZDO is gone",
    };
    /// <summary>
    /// One counter per reason name, cleared at the end of every 30 s window.
    /// </summary>
    private static readonly int[] s_w8Why = new int[10];

    /// <summary>
    /// Snapshot of a piece's supporter set, compared field by field; it is only usable while Epoch
    /// equals s_epoch.
    /// </summary>
    internal struct SupStamp
    {
        public int Epoch;
        public int Count;
        public long Data;
        public long Owner;
        public ulong Flags;
    }
    /// <summary>
    /// Carried from the UpdateSupport prefix to its finalizer as Harmony __state.
    /// </summary>
    internal struct SupportCall
    {
        /// <summary>
        /// The s_supportCur value found on entry, put back by the finalizer.
        /// </summary>
        public WearNTear Outer;
        /// <summary>
        /// True when the stamp check ran and vanilla was allowed to run, so the finalizer must
        /// refresh or drop the stamp.
        /// </summary>
        public bool W8Ran;
        /// <summary>
        /// True when a skip was predicted but the verify key made vanilla run, so the finalizer
        /// compares the outcome.
        /// </summary>
        public bool W8Verifying;
        /// <summary>
        /// Supporter collider count before vanilla ran; zero means vanilla had no cache to reuse.
        /// </summary>
        public int CountBefore;
        public float SupportBefore;
        public uint RevBefore;
        /// <summary>
        /// Set when W8 is on and a slot exists; it enables the structure watch in the finalizer.
        /// </summary>
        public bool Watch;
        public float WatchSupport;
        public uint WatchRev;
        /// <summary>
        /// Nonzero when CollisionLoadHold.Hold produced a value; the finalizer passes it to
        /// CountWould.
        /// </summary>
        public byte HoldVerify;
    }
    // A slot is valid only while its Owner is the exact same instance; index reuse and an empty/foreign
    // slot fail that check and the call runs vanilla.
    private static PieceState[] s_state = new PieceState[4096];
    /// <summary>
    /// All-zero by default, so a fresh or reset slot has every Has flag false and stores nothing
    /// but its Owner.
    /// </summary>
    internal struct PieceState
    {
        /// <summary>
        /// Compared by reference in Slot, BandIs and the hooks; a slot whose Owner differs belongs
        /// to another piece.
        /// </summary>
        public WearNTear Owner;
        // W8 support memo.
        public bool HasSup;
        /// <summary>
        /// Meaningful only while HasSup is true.
        /// </summary>
        public SupStamp Sup;
        // W4 water memo: dry at the exact position, under water version `Version`.
        public bool HasDry;
        /// <summary>
        /// Meaningful only while HasDry is true; positions are compared with exact float equality.
        /// </summary>
        public DryMemo Dry;
        // W9 non-owner visit memo.
        public bool HasVisit;
        /// <summary>
        /// Snapshot taken after a non-owner visit; it is dropped whenever the piece is owned.
        /// </summary>
        public VisitMemo Visit;
        /// <summary>
        /// Once set, the UpdateSnowVisual postfix stops writing the zero snow level for this slot
        /// until the slot is reset.
        /// </summary>
        public bool SnowZeroed; // UpdateSnowVisual forced the pile off
        public bool HasLastSupport; // structure-epoch watch
        public float LastSupport;
        /// <summary>
        /// Data revision at the end of the last UpdateSupport call, used to tell support changes
        /// that came without a data change.
        /// </summary>
        public uint LastSupportRev;
        public bool HasCalm; // F11/F5 calm-visit memo
        public CalmMemo Calm;
        public bool HasNoRoof; // F8 roof result cache
        public RoofMemo Roof;
        public bool HasBand; // band byte valid for UpdateVisualHealthBand skip
        /// <summary>
        /// Read by BandIs and written by SetBand.
        /// </summary>
        public byte Band;
        public bool HasSnowSent; // piece snow level last sent to the materials
        /// <summary>
        /// Last _SnowLevel value written through SnowSetValue or the snow hide postfix.
        /// </summary>
        public float SnowSent;
        /// <summary>
        /// Reset to 0 on every real write.
        /// </summary>
        public byte SnowSkips; // calls skipped since the last send, capped by SnowRefreshEvery
    }
    /// <summary>
    /// Dry result for one exact position under one water version; moving the piece or bumping
    /// s_waterVersion invalidates it.
    /// </summary>
    internal struct DryMemo
    {
        public float X;
        public float Y;
        public float Z;
        public int Version;
    }
    /// <summary>
    /// Revisions and values seen after a non-owner visit; OwnerRevision is kept as ushort, matching
    /// the CalmMemo field.
    /// </summary>
    internal struct VisitMemo
    {
        public uint Data;
        public ushort Owner;
        public float Snow;
        public float Health;
    }

    // W9 verifier capture.
    private static WearNTear s_v9Piece;
    private static float s_v9Snow;
    private static int s_v9Active;

    /// <summary>
    /// s_dediKnown and s_dedi are resolved by the s_dedicated getter once ZNet exists, and cleared
    /// again on world unload.
    /// </summary>
    private static bool s_dediKnown;
    private static bool s_dedi;
    /// <summary>
    /// Starts true so the UpdateWear prefix stays active until the dedicated state is known and
    /// RefreshWearParts can narrow it.
    /// </summary>
    private static bool s_wearPartsOn = true;

    // Calm piece wear schedule (F11 client path, F5 server path): a per-piece memo of the last full
    // UpdateWear visit and the state it left. While every captured input still holds, due visits are skipped;
    // a full visit runs at least every CalmMaxGap s.
    private const byte CalmSkip = 255;
    /// <summary>
    /// CalmRecord and CalmVerifying double as the UpdateWear state codes 3 and 4, which the postfix
    /// tests with &gt;= CalmRecord.
    /// </summary>
    private const byte CalmRecord = 3;
    /// <summary>
    /// CalmRecord and CalmVerifying are also the UpdateWear __state codes, so their values must
    /// stay above the W9 codes 1 and 2.
    /// </summary>
    private const byte CalmVerifying = 4;
    /// <summary>
    /// Kind values stored in CalmMemo: Inside memos need the full dry and weather checks, Outside
    /// memos only need the piece to stay outside the active area.
    /// </summary>
    private const byte KindInside = 1;
    private const byte KindOutside = 2;
    /// <summary>
    /// Wake radii in metres, tested on the XZ plane only by EventNear.
    /// </summary>
    private const float CalmWakeRadius = 16f;
    private const float RoofWakeRadius = 12f;
    /// <summary>
    /// Verify samplers for the three schedules: Sample decides whether a would-be skip runs vanilla
    /// for comparison, and Mismatch logs a disagreement.
    /// </summary>
    private static readonly SelfCheck s_chk11 = new("Calm Piece Wear Schedule", "CalmWear", int.MaxValue, 0, false);
    private static readonly SelfCheck s_chk5 = new("Server Dry Piece Wear Tick", "ServerWearTick", int.MaxValue, 0, false);
    private static readonly SelfCheck s_chkRoof = new("Piece Roof Result Cache", "RoofCache", int.MaxValue, 0, false);
    /// <summary>
    /// Written only by CalmAfter after a full visit that qualified, and read by CalmPart and
    /// CalmStill.
    /// </summary>
    internal struct CalmMemo
    {
        public uint Data;
        public ushort Owner;
        public byte Kind; // KindInside / KindOutside
        public float Snow;
        public float Health;
        /// <summary>
        /// Support is compared with exact equality on the next visit, so any support drift forces a
        /// full visit.
        /// </summary>
        public float Support; // m_support captured at store time
        public float LastFull; // time of the last full visit
        /// <summary>
        /// s_evSeq at store time; EventNear scans only the events recorded after it.
        /// </summary>
        public int Seq;
        /// <summary>
        /// Skips remaining before a full visit is forced. It starts at CalmEvery - 1 clamped to
        /// 0..255, and only real skips decrement it.
        /// </summary>
        public byte SkipLeft;
    }
    /// <summary>
    /// No-roof result for an exact position, time and event sequence; only a missing roof is
    /// memoised.
    /// </summary>
    internal struct RoofMemo
    {
        public float X, Y, Z;
        public float Time;
        public int Seq;
    }
    // F8 roof result cache.
    private const float RoofMaxAge = 30f;
    /// <summary>
    /// Set once by F11Break and never cleared in this class. It turns off the calm schedule, the
    /// server tick, the event ring and the roof cache for the rest of the process.
    /// </summary>
    private static bool s_f11Broken;
    /// <summary>
    /// A memo older than this many seconds always gets a full visit, whatever SkipLeft says.
    /// </summary>
    private const float CalmMaxGap = 60f;
    // The visit running the calm schedule.
    private static WearNTear s_calmVisiting;
    /// <summary>
    /// Set for the length of RPC_HealthChanged, so a calm memo lost inside it is counted as a
    /// health loss rather than a support clear.
    /// </summary>
    private static WearNTear s_healthRpc; // the piece whose RPC_HealthChanged is running
    /// <summary>
    /// Which CalmPart branch decided the visit: index 0 no memo, 1 CalmEvery at most 1, 2 due, 3
    /// memo checked.
    /// </summary>
    private static readonly int[] c11Branch = new int[4]; // nomemo / key1 / due / checked
    /// <summary>
    /// Running statistics of the time since the last full visit, reset with the other counters
    /// every report.
    /// </summary>
    private static double c11GapSum;
    private static int c11GapN;
    private static float c11GapMin = float.MaxValue;
    private static float c11GapMax;
    private static int c11LostSlot, c11LostClear, c11LostHealth;
    // Shared calm-visit verifier input capture.
    private static WearNTear s_cPiece;
    /// <summary>
    /// Inputs captured by CalmPart before a verify visit; CalmAfter compares them with the state
    /// vanilla left.
    /// </summary>
    private static uint s_cData;
    private static float s_cSnow, s_cHealth, s_cSupport;
    private static int s_cActive;
    private static bool s_cWet;

    // F8 roof cache and F11 calm memo wakeups: the last 32 building event positions.
    private const int EventRingSize = 32;
    /// <summary>
    /// Grows by one per event and is never reset. The ring slot is s_evSeq &amp; 31, which only
    /// works while EventRingSize is a power of two.
    /// </summary>
    private static int s_evSeq;
    private static readonly Vector3[] s_evPos = new Vector3[EventRingSize];

    // F4 (Dry Piece Water Cache): version bumps on WaterVolume/LiquidVolume events.
    private static int s_waterVersion = 1;
    /// <summary>
    /// Filled on first use with the WaterVolume layer mask.
    /// </summary>
    private static int s_waterMask;
    /// <summary>
    /// Hit buffer for the zero-radius overlap test; only whether the count is zero matters.
    /// </summary>
    private static readonly Collider[] s_waterHits = new Collider[4];
    // Which water hooks actually fired, reported once per session.
    private static int s_waterHookSaid;
    /// <summary>
    /// A matching value is skipped until the skip counter reaches 16. After a send the next 15
    /// equal calls are skipped and the 16th is written again.
    /// </summary>
    private const byte SnowRefreshEvery = 16;

    /// <summary>
    /// Upper bound on mismatch log lines per check; beyond it only the count grows.
    /// </summary>
    private const int MaxMismatchLines = 10;

    /// <summary>
    /// Per-window counters, zeroed by ReportNow every 30 s whether or not they are printed.
    /// </summary>
    private static int c4Asked, c4Skipped, c4Stored, c4Checks, c4Mism, c4Bumps;
    private static int c8Calls, c8Skipped, c8Stamped, c8Checks, c8Mism, c8Epoch;
    private static int c9Visits, c9Skipped, c9Snow, c9Checks, c9Mism;
    private static int c_snowCalls, c_snowSkipped;
    private static int c11Visits, c11Skipped, c11Stored, c11Woken, c11Snow, c11Checks, c11Mism;
    private static int c5Visits, c5Skipped, c5Stored, c5Woken, c5Checks, c5Mism;
    private static int cRoofAsked, cRoofSkipped, cRoofStored, cRoofChecks, cRoofMism;

    // Shared log lines.
    private static int s_lines4, s_lines8, s_lines9;
    /// <summary>
    /// One-time "is on" notices, printed at most once per process.
    /// </summary>
    private static bool s_said4, s_said8, s_said9, s_saidSnow;
    private static bool s_said11, s_said5, s_saidRoof;
    private static bool s_said8NoSlots;
    /// <summary>
    /// Zero at start, so the first Report call only opens the window.
    /// </summary>
    private static float s_nextLog;

    // --- slot array shared by the fixes ---------------------------------------------------------

    private static int Slot(WearNTear w)
    {
        // Pieces without an index get -1, and every caller then falls back to vanilla. The array
        // grows by at least half its length. For example, index 5000 with length 4096 and list
        // capacity 4096 gives Max(5001, 4096, 6144), which is 6144.
        int i = w.m_myIndex;
        if (i < 0) return -1;
        if (i >= s_state.Length)
            Array.Resize(ref s_state, Math.Max(Math.Max(i + 1, WearNTear.s_allInstances.Capacity), s_state.Length + (s_state.Length >> 1)));
        // An empty slot or one held by another instance is claimed for w. The reset drops all
        // stale memos, so index reuse never leaks state between pieces.
        if (!ReferenceEquals(s_state[i].Owner, w)) Reset(i, w);
        return i;
    }

    private static void Reset(int i, WearNTear owner)
    {
        // Keeps s_stamps equal to the number of HasSup slots before the slot is zeroed.
        ref PieceState ps = ref s_state[i];
        if (ps.HasSup) s_stamps--;
        // Counted only when the slot is claimed for a new piece; clears to null from OnDestroy and
        // unload are not losses.
        if (ps.HasCalm && owner != null) c11LostSlot++; // memo still alive: a reused slot zeroes it
        ps = default;
        ps.Owner = owner;
    }

    /// <summary>
    /// W8 stamps depend on the owner-cache slots key; Stamp refuses while it is off.
    /// </summary>
    private static bool SlotsOn => WearNTearOwnerCache.Slots is { Value: true };

    /// <summary>
    /// Every stored SupStamp has to match s_epoch, so one increment invalidates all of them at
    /// once.
    /// </summary>
    private static void BumpEpoch() { s_epoch++; c8Epoch++; }

    public static bool OwnColliderContains(IEnumerable<Collider> source, Collider value)
    {
        // When the key is on and the source is an array, a plain loop with Unity's == operator
        // replaces the LINQ call; any other source goes through Enumerable.Contains.
        if (WearNTearVanilla0163.SupportContains.Value && source is Collider[] colliders)
        {
            for (int i = 0; i < colliders.Length; i++)
                if (colliders[i] == value) return true;
            return false;
        }
        return source.Contains(value);
    }

    internal static void BindW8Diag(ConfigFile c)
    {
        // Binds the diagnostic key under the Debugging section with a default of false.
        W8Diag = c.Bind("Debugging", "W8 Support Skip Reason Census", false,
            "Diagnostic: counts why the support short-circuit (W8) could not skip a piece's support re-read or record a stamp, one line every 30 s. Never for a performance leg.");
    }

    private static bool W8DiagOn => W8Diag is { Value: true };

    private static void W8Why(int reason)
    {
        // Counts the reason, then at most once per 30 s of unscaled time prints every nonzero
        // count and clears them all. On the very first call the window only opens, and the clear
        // also discards that call's own count.
        s_w8Why[reason]++;
        float now = Time.unscaledTime;
        if (now < s_w8NextLog) return;
        if (s_w8NextLog > 0f)
        {
            var sb = new StringBuilder("[OblaLin] [W8Why] last 30 s:");
            for (int i = 0; i < s_w8Why.Length; i++)
                if (s_w8Why[i] > 0) sb.Append(' ').Append(s_w8WhyNames[i]).Append(' ').Append(s_w8Why[i]).Append(';');
            Plugin.Log.LogInfo(sb.ToString());
        }
        s_w8NextLog = now + 30f;
        Array.Clear(s_w8Why, 0, s_w8Why.Length);
    }

    private static int StampRefusal(WearNTear self, ZDO selfZdo)
    {
        // Rebuilds why Stamp just refused, in the same order of tests. Code 9 is what remains, a
        // null supporter, view or ZDO.
        if (!SlotsOn) return 6;
        int count = self.m_supportWearNTear.Count;
        if (count == 0 || count > 31) return 7;
        if (count != self.m_supportColliders.Count) return 8;
        return 9;
    }

    // Supporter count, summed data / owner revisions and has/own flags of this piece and its supporters.
    private static bool Stamp(WearNTear self, ZDO selfZdo, int slot, out SupStamp s)
    {
        // Refusal leaves s at default, and every caller then treats the piece as having no valid
        // stamp.
        s = default;
        if (!SlotsOn) return false;
        var supporters = self.m_supportWearNTear;
        int count = supporters.Count;
        // The count cap keeps the flags within 64 bits: the piece and up to 31 supporters each
        // take 2 bits, which makes 32 pairs.
        if (count == 0 || count > 31 || count != self.m_supportColliders.Count) return false;
        long data = selfZdo.DataRevision;
        long owner = selfZdo.OwnerRevision;
        // Bit 0 means the ZDO has an owner and bit 1 means this peer owns it. For example, a piece
        // that is owned here gives 3.
        ulong flags = (ulong)((selfZdo.HasOwner() ? 1 : 0) | (selfZdo.IsOwner() ? 2 : 0));
        for (int i = 0; i < count; i++)
        {
            var sup = supporters[i];
            if (sup is null) return false;
            var nview = sup.m_nview;
            if (nview is null) return false;
            var zdo = nview.GetZDO();
            if (zdo is null) return false;
            data += zdo.DataRevision;
            owner += zdo.OwnerRevision;
            // Each supporter shifts the earlier pairs up by 2. For example, starting from 3, a
            // supporter that has an owner but is not owned here gives (3 << 2) | 1, which is 13.
            flags = (flags << 2) | (ulong)((zdo.HasOwner() ? 1 : 0) | (zdo.IsOwner() ? 2 : 0));
        }
        s.Count = count;
        s.Data = data;
        s.Owner = owner;
        s.Flags = flags;
        s.Epoch = s_epoch;
        return true;
    }

    // Bit mask of the active look objects.
    private static int ActiveMask(WearNTear w)
    {
        // One bit per look object that exists and is active: bits 1, 2 and 4 are new, worn and
        // broken, and bits 8, 16 and 32 are the three snow variants. Verify checks compare the
        // mask before and after a vanilla visit.
        int mask = 0;
        if (w.m_new != null && w.m_new.activeSelf) mask |= 1;
        if (w.m_worn != null && w.m_worn.activeSelf) mask |= 2;
        if (w.m_broken != null && w.m_broken.activeSelf) mask |= 4;
        if (w.m_snow != null && w.m_snow.gameObject.activeSelf) mask |= 8;
        if (w.m_snowWorn != null && w.m_snowWorn.gameObject.activeSelf) mask |= 16;
        if (w.m_snowBroken != null && w.m_snowBroken.gameObject.activeSelf) mask |= 32;
        return mask;
    }

    // True until ZNet says otherwise, then whether this process is a dedicated server.
    private static bool s_dedicated
    {
        get
        {
            // Resolved only once per world. The first resolution also re-runs RefreshWearParts,
            // because s_wearPartsOn depends on the dedicated state.
            if (!s_dediKnown && ZNet.instance != null)
            {
                s_dediKnown = true;
                s_dedi = ZNet.instance.IsDedicated();
                RefreshWearParts();
            }
            // Before ZNet exists this reports true, which keeps the client-only W9 path off.
            return !s_dediKnown || s_dedi;
        }
    }

    /// <summary>
    /// CalmKeysOn gates the wear schedule. EventsOn also counts the roof key, because the roof
    /// cache reads the same event ring.
    /// </summary>
    private static bool CalmKeysOn =>
        !s_f11Broken && WearPathTrims.Calm is not null && (WearPathTrims.Calm.Value || WearPathTrims.ServerTick.Value);

    private static bool EventsOn =>
        !s_f11Broken && WearPathTrims.Calm is not null && (WearPathTrims.Calm.Value || WearPathTrims.ServerTick.Value || WearPathTrims.Roof.Value);

    internal static void RefreshWearParts()
    {
        // W9 only applies on clients. While the dedicated state is unknown the wear hook stays
        // active so it can resolve later.
        bool w9 = WearPathTrims.W9 is { Value: true } && (!s_dediKnown || !s_dedi);
        s_wearPartsOn = CalmKeysOn || w9 || !s_dediKnown;
    }

    private static void F11Break(string where, Exception ex)
    {
        // Only the first error is logged; later errors return at once.
        if (s_f11Broken) return;
        s_f11Broken = true;
        RefreshWearParts();
        Plugin.Log.LogError($"[OblaLin] [CalmWear] calm wear schedule / server wear tick / roof cache turned off for this session after an error in {where} (vanilla wear runs; cfg untouched): {ex}");
    }

    private static void NoteEvent(Vector3 p)
    {
        // Overwrites the oldest entry once 32 events have been recorded.
        s_evPos[s_evSeq & (EventRingSize - 1)] = p;
        s_evSeq++;
    }

    // Any event since `since` within `radius` (XZ); true as well when the ring overflowed.
    private static bool EventNear(int since, Vector3 p, float radius)
    {
        // If no event came after since, nothing woke the memo. If the count is negative or more
        // than 32 events passed, the oldest of them are overwritten. For example, since 10 and
        // s_evSeq 45 gives 35, so the method answers true without scanning.
        int n = s_evSeq - since;
        if (n == 0) return false;
        if (n < 0 || n > EventRingSize) return true;
        float r2 = radius * radius;
        // The loop uses != rather than <, so it also ends correctly when s_evSeq wraps past
        // int.MaxValue.
        for (int i = since; i != s_evSeq; i++)
        {
            Vector3 e = s_evPos[i & (EventRingSize - 1)];
            float dx = e.x - p.x;
            float dz = e.z - p.z;
            if (dx * dx + dz * dz < r2) return true;
        }
        return false;
    }

    private static bool CalmSide(out bool server)
    {
        // Reading s_dedicated resolves the dedicated state. Until ZNet exists no calm visit
        // happens. A dedicated server follows ServerTick and a client follows Calm.
        _ = s_dedicated;
        server = s_dediKnown && s_dedi;
        if (!s_dediKnown) return false;
        return server ? WearPathTrims.ServerTick.Value : WearPathTrims.Calm.Value;
    }

    // 0: not a calm visit | CalmRecord: full visit, memo stored after | CalmSkip: skip | CalmVerifying: full visit, compared after.
    private static byte CalmPart(WearNTear w, float time)
    {
        if (!CalmSide(out bool server)) return 0;
        var nview = w.m_nview;
        if (nview is null || !nview.IsValid()) return 0;
        var zdo = nview.GetZDO();
        // Only the owner runs the calm schedule; non-owned pieces continue to the W9 path in the
        // prefix.
        if (!zdo.IsOwner()) return 0;
        int slot = Slot(w);
        if (slot < 0) return 0;
        if (server) c5Visits++; else c11Visits++;
        Report();
        int every = WearPathTrims.CalmEvery.Value;
        ref PieceState ps = ref s_state[slot];
        // The gap is -1 when there is no memo, and then it is left out of the statistics.
        float gap = ps.HasCalm ? time - ps.Calm.LastFull : -1f;
        if (gap >= 0f)
        {
            c11GapSum += gap;
            c11GapN++;
            if (gap < c11GapMin) c11GapMin = gap;
            if (gap > c11GapMax) c11GapMax = gap;
        }
        // With CalmEvery 4 a memo is stored with SkipLeft 3. The next three checked visits skip
        // and count down to 0, and the fourth is due and runs in full, so one visit in four is
        // full.
        if (!ps.HasCalm) { c11Branch[0]++; return CalmRecord; }
        if (every <= 1) { c11Branch[1]++; return CalmRecord; }
        // A memo older than CalmMaxGap always gets a full visit, which caps skipping at 60 s.
        if (ps.Calm.SkipLeft == 0 || gap >= CalmMaxGap) { c11Branch[2]++; return CalmRecord; }
        c11Branch[3]++;
        // Snowy pieces drop the memo and run vanilla, so snow handling is never skipped.
        if (w.m_snowBuildup > 0.25f)
        {
            c11Snow++;
            ps.HasCalm = false;
            return CalmRecord;
        }
        // A failed check drops the memo, so CalmAfter decides afresh after the full visit.
        if (!CalmStill(w, zdo, slot, ref ps))
        {
            ps.HasCalm = false;
            if (server) c5Woken++; else c11Woken++;
            return CalmRecord;
        }
        // When the sampler picks the visit, vanilla runs as CalmVerifying instead of being
        // skipped; otherwise the visit is skipped.
        if (!(server ? s_chk5 : s_chk11).Sample(server ? WearPathTrims.ServerTickVerify.Value : WearPathTrims.CalmVerify.Value))
        {
            if (server)
            {
                c5Skipped++;
                if (!s_said5) { s_said5 = true; Plugin.Log.LogInfo("[OblaLin] Server Dry Piece Wear Tick is on (dedicated server: unchanged visits of intact dry pieces skipped)"); }
            }
            else
            {
                c11Skipped++;
                if (!s_said11) { s_said11 = true; Plugin.Log.LogInfo("[OblaLin] Calm Piece Wear Schedule is on (owned intact dry pieces: unchanged visits skipped)"); }
            }
            // Only real skips count down. A verify visit leaves SkipLeft alone because CalmAfter
            // rebuilds the memo anyway.
            ps.Calm.SkipLeft--;
            return CalmSkip;
        }
        // These inputs are read back only by CalmAfter, and only when the same piece finishes its
        // visit.
        s_cPiece = w;
        s_cData = zdo.DataRevision;
        s_cSnow = w.m_snowBuildup;
        s_cHealth = w.m_healthPercentage;
        s_cSupport = w.m_support;
        s_cActive = ActiveMask(w);
        s_cWet = w.m_rainWet;
        return CalmVerifying;
    }

    // Every input the calm memo captured still holds.
    private static bool CalmStill(WearNTear w, ZDO zdo, int slot, ref PieceState ps)
    {
        // The tests run from cheapest to dearest: revisions, then exact value equality, then
        // nearby events, then the scene.
        if (zdo.DataRevision != ps.Calm.Data || zdo.OwnerRevision != ps.Calm.Owner) return false;
        if (!w.m_snowBuildup.Equals(ps.Calm.Snow) || !w.m_healthPercentage.Equals(ps.Calm.Health) || !w.m_support.Equals(ps.Calm.Support)) return false;
        Vector3 pos = w.transform.position;
        if (EventNear(ps.Calm.Seq, pos, CalmWakeRadius)) return false;
        var scene = ZNetScene.instance;
        if (scene == null) return false;
        bool outside = scene.OutsideActiveArea(pos);
        // An outside memo holds only while the piece is still outside the active area; the
        // weather, water and support tests do not apply to it.
        if (ps.Calm.Kind == KindOutside) return outside;
        // An inside memo needs the piece to stay in the active area, dry weather and a valid W4
        // dry memo at the same position.
        if (outside || EnvMan.IsWet() || !DryNow(w, pos, ref ps)) return false;
        if (w.m_biome == Heightmap.Biome.DeepNorth || !string.IsNullOrEmpty(w.m_requiredPersistentEvent)) return false;
        if (w.m_noSupportWear)
        {
            // Pieces with m_noSupportWear also need a current-epoch stamp that still matches and
            // present support before a skip.
            if (!ps.HasSup || ps.Sup.Epoch != s_epoch || !Stamp(w, zdo, slot, out var s)) return false;
            if (s.Count != ps.Sup.Count || s.Data != ps.Sup.Data || s.Owner != ps.Sup.Owner || s.Flags != ps.Sup.Flags) return false;
            if (!w.HaveSupport()) return false;
        }
        return HealthBandSkip.LookWouldNotReapply(w);
    }

    /// <summary>
    /// Reuses the W4 water memo rather than querying water again, so with W4 off no inside memo
    /// ever holds.
    /// </summary>
    private static bool DryNow(WearNTear w, Vector3 p, ref PieceState ps) =>
        WearPathTrims.W4.Value && ps.HasDry && ps.Dry.Version == s_waterVersion &&
        ps.Dry.X == p.x && ps.Dry.Y == p.y && ps.Dry.Z == p.z && w.m_previousWaterVolume is null;

    // After a full owner visit: compare a verify sample, then store a calm memo when the piece qualifies.
    private static void CalmAfter(WearNTear w, float time, bool verifying)
    {
        // No slot means no memo, and nothing is verified or stored.
        int slot = Slot(w);
        if (slot < 0) return;
        ref PieceState ps = ref s_state[slot];
        var nview = w.m_nview;
        ZDO zdo = nview is null || !nview.IsValid() ? null : nview.GetZDO();
        bool server = s_dediKnown && s_dedi;
        // Compares only when the capture belongs to this piece, then clears it so it is never
        // compared twice.
        if (verifying && ReferenceEquals(s_cPiece, w))
        {
            s_cPiece = null;
            if (server) c5Checks++; else c11Checks++;
            int active = ActiveMask(w);
            uint data = zdo is null ? 0u : zdo.DataRevision;
            var sceneNow = ZNetScene.instance;
            // Pieces inside the active area in DeepNorth, with a required event, or with no
            // support while m_noSupportWear is set are ones CalmStill should never have let skip.
            // Finding one counts as a mismatch.
            if (sceneNow != null && !sceneNow.OutsideActiveArea(w.transform.position) &&
                (w.m_biome == Heightmap.Biome.DeepNorth || !string.IsNullOrEmpty(w.m_requiredPersistentEvent) || (w.m_noSupportWear && !w.HaveSupport())))
            {
                if (server) c5Mism++; else c11Mism++;
                var chk = server ? s_chk5 : s_chk11;
                string msg = $"piece '{w.name}' at {w.transform.position}: skip predicted for an excluded piece (biome {w.m_biome}, event '{w.m_requiredPersistentEvent}', noSupportWear {w.m_noSupportWear})";
                if (chk.Mismatches < MaxMismatchLines) chk.Mismatch(msg); else chk.Mismatches++;
            }
            // Any difference between the captured inputs and the state vanilla left means a skip
            // would have hidden a change.
            if (data != s_cData || !s_cSnow.Equals(w.m_snowBuildup) || !s_cHealth.Equals(w.m_healthPercentage) ||
                !s_cSupport.Equals(w.m_support) || active != s_cActive || s_cWet != w.m_rainWet)
            {
                if (server) c5Mism++; else c11Mism++;
                var chk = server ? s_chk5 : s_chk11;
                string msg = $"piece '{w.name}' at {w.transform.position}: skip predicted, vanilla visit changed data rev {s_cData} -> {data}, snow {s_cSnow} -> {w.m_snowBuildup}, health {s_cHealth} -> {w.m_healthPercentage}, support {s_cSupport} -> {w.m_support}, look objects {s_cActive} -> {active}, rain wet {s_cWet} -> {w.m_rainWet}";
                if (chk.Mismatches < MaxMismatchLines) chk.Mismatch(msg); else chk.Mismatches++;
            }
        }
        // The memo is dropped first, so every early return below leaves the piece with no memo.
        ps.HasCalm = false;
        if (zdo is null || !zdo.IsOwner()) return;
        // Only pieces with little snow, health above 0.75 and more than 30 s since creation
        // qualify. A negative m_createTime also qualifies.
        if (w.m_snowBuildup > 0.25f || w.m_healthPercentage <= 0.75f) return;
        if (!(w.m_createTime < 0f || time - w.m_createTime > 30f)) return;
        var scene = ZNetScene.instance;
        if (scene == null) return;
        Vector3 pos = w.transform.position;
        byte kind;
        if (scene.OutsideActiveArea(pos))
        {
            // Outside the active area, only a piece at full support gets a memo.
            if (!w.m_support.Equals(w.GetMaxSupport())) return;
            kind = KindOutside;
        }
        else
        {
            // Inside the active area, wet pieces, active rain timers, world wetness, unknown,
            // DeepNorth or AshLands biomes, biome or event requirements, a missing dry memo and
            // unsupported m_noSupportWear pieces all refuse a memo.
            if (w.m_rainWet || w.m_rainTimer != 0f || EnvMan.IsWet()) return;
            var biome = w.m_biome;
            if (biome == Heightmap.Biome.None || biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.AshLands) return;
            if (w.m_requiredBiome != Heightmap.Biome.None || !string.IsNullOrEmpty(w.m_requiredPersistentEvent)) return;
            if (!DryNow(w, pos, ref ps)) return;
            if (w.m_noSupportWear && !w.HaveSupport()) return;
            kind = KindInside;
        }
        ps.HasCalm = true;
        // Seq records the event ring position, so only events after this visit can wake the memo.
        // For example, CalmEvery 300 gives SkipLeft 255 after the clamp.
        ps.Calm = new CalmMemo
        {
            Data = zdo.DataRevision, Owner = zdo.OwnerRevision, Kind = kind, Snow = w.m_snowBuildup,
            Health = w.m_healthPercentage, Support = w.m_support, LastFull = time, Seq = s_evSeq,
            SkipLeft = (byte)Mathf.Clamp(WearPathTrims.CalmEvery.Value - 1, 0, 255),
        };
        if (server) c5Stored++; else c11Stored++;
    }

    // --- F8: piece roof result cache ---------------------------------------------------------

    // Replaces UpdateCover's HaveRoof call: a piece with no roof re-casts only after nearby events or RoofMaxAge.
    public static bool HaveRoofCached(WearNTear w)
    {
        // Falls back to the real cast when the feature is off or broken, w is null, or w.m_roof is
        // already set, because only no-roof results are memoised.
        if (s_f11Broken || WearPathTrims.Roof is null || !WearPathTrims.Roof.Value || w is null || w.m_roof != null)
            return w.HaveRoof();
        try
        {
            int slot = Slot(w);
            if (slot < 0) return w.HaveRoof();
            cRoofAsked++;
            ref PieceState ps = ref s_state[slot];
            Vector3 pos = w.transform.position;
            float now = Time.time;
            // The memo holds at the exact same position for under 30 s of game time, with no
            // building event within 12 m since it was stored.
            bool memo = ps.HasNoRoof && ps.Roof.X == pos.x && ps.Roof.Y == pos.y && ps.Roof.Z == pos.z &&
                        now - ps.Roof.Time < RoofMaxAge && !EventNear(ps.Roof.Seq, pos, RoofWakeRadius);
            // A memo hit that is not sampled answers "no roof" with no cast.
            if (memo && !s_chkRoof.Sample(WearPathTrims.RoofVerify.Value))
            {
                cRoofSkipped++;
                if (!s_saidRoof) { s_saidRoof = true; Plugin.Log.LogInfo("[OblaLin] Piece Roof Result Cache is on (a piece with no roof re-casts only after nearby building, moving, or 30 s)"); }
                return false;
            }
            bool roof = w.HaveRoof();
            // For a sampled memo hit, the real cast runs and finding a roof counts as a mismatch.
            if (memo)
            {
                cRoofChecks++;
                if (roof)
                {
                    cRoofMism++;
                    string msg = $"piece '{w.name}' at {pos}: cache said no roof, the cast found {(w.m_roof != null ? w.m_roof.name : "a roof")}";
                    if (s_chkRoof.Mismatches < MaxMismatchLines) s_chkRoof.Mismatch(msg); else s_chkRoof.Mismatches++;
                }
            }
            // Finding a roof drops the memo. No roof stores a fresh memo with the current time and
            // event position.
            if (roof)
            {
                ps.HasNoRoof = false;
            }
            else
            {
                ps.HasNoRoof = true;
                ps.Roof = new RoofMemo { X = pos.x, Y = pos.y, Z = pos.z, Time = now, Seq = s_evSeq };
                cRoofStored++;
            }
            return roof;
        }
        catch (Exception ex)
        {
            // Any error turns off all three event-based schedules for the session, then answers
            // with the real cast.
            F11Break("UpdateCover", ex);
            return w.HaveRoof();
        }
    }

    // --- F4: dry-piece water memo -------------------------------------------------------------

    private static void BumpWater() { s_waterVersion++; c4Bumps++; }

    // Replaces WearNTear.IsUnderWater's Floating.IsUnderWater call.
    public static bool IsUnderWater(Vector3 p, ref WaterVolume previous, WearNTear self)
    {
        // Without W4, without a piece or without a slot, the call is the plain
        // Floating.IsUnderWater query.
        if (!WearPathTrims.W4.Value || self is null) return Floating.IsUnderWater(p, ref previous);
        int slot = Slot(self);
        if (slot < 0) return Floating.IsUnderWater(p, ref previous);
        c4Asked++;
        ref PieceState ps = ref s_state[slot];
        // A hit needs no current water volume, the same water version and the exact same position.
        bool dry = previous is null && ps.HasDry && ps.Dry.Version == s_waterVersion &&
                   ps.Dry.X == p.x && ps.Dry.Y == p.y && ps.Dry.Z == p.z;
        // With the verify key on, every hit is checked against vanilla, not a sample.
        if (dry && !WearPathTrims.W4Verify.Value)
        {
            c4Skipped++;
            if (!s_said4) { s_said4 = true; Plugin.Log.LogInfo("[OblaLin] Dry Piece Water Cache is on (pieces outside all water skip the per-second water query)"); }
            return false;
        }
        bool under = Floating.IsUnderWater(p, ref previous);
        if (dry)
        {
            c4Checks++;
            if (under || previous is not null)
            {
                c4Mism++;
                if (s_lines4++ < MaxMismatchLines)
                    Plugin.Log.LogWarning($"[OblaLin] [WearPath] W4 verify mismatch: piece '{self.name}' at {p}: cache said dry, vanilla said underwater={under}, water volume={(previous != null ? previous.name : "none")}");
            }
            // A verify mismatch drops the memo, so the next query stores afresh.
            if (under || previous is not null) ps.HasDry = false;
            return under;
        }
        // Stores a memo only when vanilla found no water and no volume, and a zero-radius overlap
        // on the WaterVolume layer also finds no collider there.
        if (!under && previous is null)
        {
            if (s_waterMask == 0) s_waterMask = LayerMask.GetMask("WaterVolume");
            if (Physics.OverlapSphereNonAlloc(p, 0f, s_waterHits, s_waterMask) == 0)
            {
                ps.HasDry = true;
                ps.Dry = new DryMemo { X = p.x, Y = p.y, Z = p.z, Version = s_waterVersion };
                c4Stored++;
            }
        }
        else
        {
            // Any water found drops the memo.
            ps.HasDry = false;
        }
        return under;
    }

    private static void BumpWaterFrom(int bit, string hook)
    {
        // Each hook owns one bit of s_waterHookSaid, so the first hit of each hook is logged once
        // per process while every hit bumps the version.
        BumpWater();
        if ((s_waterHookSaid & bit) != 0) return;
        s_waterHookSaid |= bit;
        Plugin.Log.LogInfo("[OblaLin] [WearPath] water hook live: " + hook + " bumped the dry-piece water cache (first hit this session)");
    }

    // --- per-piece snow send cache ------------------------------------------------------------
    // A piece whose snow level equals the last sent value is not re-sent, except every SnowRefreshEvery calls.
    private static readonly int s_snowLevel = Shader.PropertyToID("_SnowLevel");

    public static void SnowSetValue(MaterialMan mm, GameObject go, int nameID, float value, bool updateRenderers, WearNTear self)
    {
        // Only _SnowLevel writes without renderer updates, with a piece and its MaterialMan and
        // object present, take the cache path; everything else is written through unchanged.
        if (WearNTearVanilla0164.SnowSkipSame.Value && !updateRenderers && mm != null && go != null && nameID == s_snowLevel && self is not null)
        {
            c_snowCalls++;
            int slot = Slot(self);
            if (slot >= 0)
            {
                ref PieceState ps = ref s_state[slot];
                // The pre-increment counts this call. The refresh write comes when the counter
                // reaches SnowRefreshEvery.
                if (ps.HasSnowSent && ps.SnowSent == value && ++ps.SnowSkips < SnowRefreshEvery)
                {
                    c_snowSkipped++;
                    if (!s_saidSnow) { s_saidSnow = true; Plugin.Log.LogInfo("[OblaLin] Skip Unchanged Piece Snow Updates is on (a piece's unchanged snow level is not re-sent to its materials)."); }
                    return;
                }
                // A changed value or a due refresh writes through and restarts the counter.
                mm.SetValue(go, nameID, value, updateRenderers);
                ps.HasSnowSent = true;
                ps.SnowSent = value;
                ps.SnowSkips = 0;
                return;
            }
        }
        mm.SetValue(go, nameID, value, updateRenderers);
    }

    internal static bool BandIs(WearNTear w, byte band)
    {
        // A read-only lookup: it neither grows the array nor claims the slot, so a slot owned by
        // another instance answers false.
        int i = w.m_myIndex;
        if (i < 0 || i >= s_state.Length || !ReferenceEquals(s_state[i].Owner, w)) return false;
        return s_state[i].HasBand && s_state[i].Band == band;
    }

    internal static void SetBand(WearNTear w, byte band)
    {
        // Claims the slot first, which resets it if another piece held that index.
        int slot = Slot(w);
        if (slot < 0) return;
        s_state[slot].HasBand = true;
        s_state[slot].Band = band;
    }

    // --- 30 s report ---------------------------------------------------------------------------

    private static void Report()
    {
        // Called from the UpdateSupport finalizer and CalmPart, and returns at once until the 30 s
        // window ends.
        float now = Time.unscaledTime;
        if (now < s_nextLog) return;
        FfMarkers.Ensure();
        using (FfMarkers.ReportWearHub.Auto())
        {
            ReportNow(now);
        }
    }

    private static void ReportNow(float now)
    {
        // The first window only arms the timer. Lines are printed only when debug logging is on,
        // but the counters are reset in either case.
        if (s_nextLog > 0f && FfLog.DebugOn)
        {
            if (c4Asked + c8Calls + c9Visits > 0)
                Plugin.Log.LogDebug(
                    $"[OblaLin] [WearPath] last 30 s: W4 water queries skipped {c4Skipped} / asked {c4Asked} (dry memos stored {c4Stored}, water version bumps {c4Bumps}, verify checks {c4Checks} mismatches {c4Mism}); " +
                    $"W8 support loops skipped {c8Skipped} / {c8Calls} (stamped {c8Stamped}, structure epoch bumps {c8Epoch}, verify checks {c8Checks} mismatches {c8Mism}); " +
                    $"W9 non-owner visits skipped {c9Skipped} / {c9Visits} (kept for snow {c9Snow}, verify checks {c9Checks} mismatches {c9Mism}); {s_stamps} live stamp(s), state array {s_state.Length}");
            if (c_snowCalls > 0)
                Plugin.Log.LogDebug($"[OblaLin] [SnowSkipSame] last 30 s: {c_snowCalls} piece snow update(s), {c_snowSkipped} unchanged and skipped");
            if (c11Visits + c5Visits + cRoofAsked > 0)
            {
                double gapAvg = c11GapN > 0 ? c11GapSum / c11GapN : 0d;
                float gapMin = c11GapN > 0 ? c11GapMin : 0f;
                Plugin.Log.LogDebug(
                    $"[OblaLin] [CalmWear] last 30 s: F11 calm owner visits skipped {c11Skipped} / {c11Visits} (calm memos stored {c11Stored}, woken {c11Woken}, kept for snow {c11Snow}, verify checks {c11Checks} mismatches {c11Mism}; {s_chk11.Census()}); " +
                    $"F5 server dry visits skipped {c5Skipped} / {c5Visits} (stored {c5Stored}, woken {c5Woken}, verify checks {c5Checks} mismatches {c5Mism}; {s_chk5.Census()}); " +
                    $"roof casts skipped {cRoofSkipped} / {cRoofAsked} (no-roof memos stored {cRoofStored}, verify checks {cRoofChecks} mismatches {cRoofMism}; {s_chkRoof.Census()}); nearby building events {s_evSeq}; " +
                    $"schedule (full visit every {WearPathTrims.CalmEvery.Value}, cap {CalmMaxGap:0} s): branch nomemo/key1/due/checked {c11Branch[0]}/{c11Branch[1]}/{c11Branch[2]}/{c11Branch[3]}, " +
                    $"gap since last full visit avg {gapAvg:0.00} s min {gapMin:0.00} max {c11GapMax:0.00} over {c11GapN}; " +
                    $"memos lost between visits: slot reuse {c11LostSlot}, support clear {c11LostClear}, health change {c11LostHealth}");
            }
        }
        c4Asked = c4Skipped = c4Stored = c4Checks = c4Mism = c4Bumps = 0;
        c8Calls = c8Skipped = c8Stamped = c8Checks = c8Mism = c8Epoch = 0;
        c9Visits = c9Skipped = c9Snow = c9Checks = c9Mism = 0;
        c_snowCalls = c_snowSkipped = 0;
        c11Visits = c11Skipped = c11Stored = c11Woken = c11Snow = c11Checks = c11Mism = 0;
        c11Branch[0] = c11Branch[1] = c11Branch[2] = c11Branch[3] = 0;
        c11GapSum = 0d;
        c11GapN = 0;
        c11GapMin = float.MaxValue;
        c11GapMax = 0f;
        c11LostSlot = c11LostClear = c11LostHealth = 0;
        c5Visits = c5Skipped = c5Stored = c5Woken = c5Checks = c5Mism = 0;
        cRoofAsked = cRoofSkipped = cRoofStored = cRoofChecks = cRoofMism = 0;
        // The window is measured in unscaled time, so pausing or a changed time scale does not
        // stretch it.
        s_nextLog = now + 30f;
    }

    // --- lifecycle hooks ------------------------------------------------------------------------

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnDestroy))]
    private static class OnDestroyHook
    {
        [HarmonyPrefix]
        private static void Prefix(WearNTear __instance)
        {
            // runs before vanilla moves the LAST list element into this index
            LooseObjectSupport.Bump(__instance.transform.position);
            // A destroyed piece counts as a building event, so nearby calm and roof memos wake.
            if (EventsOn) { try { NoteEvent(__instance.transform.position); }
                     catch (Exception ex) { F11Break("OnDestroy", ex); } }
            // A destroyed piece may have been a supporter of any stamped piece, so every stamp is
            // invalidated.
            if (s_stamps > 0) BumpEpoch(); // a supporter may have died
            int i = __instance.m_myIndex;
            // The unsigned cast rejects negative indexes as well as indexes past the array.
            if ((uint)i >= (uint)s_state.Length) return;
            if (ReferenceEquals(s_state[i].Owner, __instance)) Reset(i, null);
            // The last instance takes this index: its slot follows it.
            var all = WearNTear.s_allInstances;
            int last = all.Count - 1;
            // The slot moves with the last instance only when it really belongs to it. For
            // example, with 10 instances and index 3 destroyed, slot 9 moves to 3 and slot 9 is
            // zeroed, so the moved piece keeps its memos under its new index.
            if (last >= 0 && last != i && (uint)last < (uint)s_state.Length && ReferenceEquals(all[last], s_state[last].Owner))
            {
                s_state[i] = s_state[last];
                s_state[last] = default;
            }
        }
    }

    // Cache discarded: the support stamp and the calm memo die.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ClearCachedSupport))]
    private static class ClearCachedSupportHook
    {
        [HarmonyPostfix]
        private static void Postfix(WearNTear __instance)
        {
            // Marks the UpdateSupport call in progress as cleared, so its finalizer refuses to
            // stamp.
            if (ReferenceEquals(__instance, s_supportCur)) s_supportCleared = true;
            int i = __instance.m_myIndex;
            // A slot that belongs to another piece is left alone.
            if ((uint)i >= (uint)s_state.Length || !ReferenceEquals(s_state[i].Owner, __instance)) return;
            ref PieceState ps = ref s_state[i];
            // Keeps s_stamps in step with the dropped stamp.
            if (ps.HasSup) { ps.HasSup = false; s_stamps--; }
            // A clear during the piece's own calm visit is not a loss. Inside a health RPC the
            // loss is counted as a health change.
            if (ps.HasCalm && !ReferenceEquals(__instance, s_calmVisiting))
            {
                if (ReferenceEquals(__instance, s_healthRpc)) c11LostHealth++; else c11LostClear++;
            }
            ps.HasCalm = false;
        }
    }

    // Health change: the structure epoch moves and this piece's calm memo dies.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_HealthChanged))]
    private static class HealthChangedHook
    {
        [HarmonyPrefix]
        private static void Prefix(WearNTear __instance) => s_healthRpc = __instance;

        [HarmonyPostfix]
        private static void Postfix(WearNTear __instance)
        {
            s_healthRpc = null;
            // A health change may alter support anywhere in the structure, so every stamp is
            // invalidated.
            if (s_stamps > 0) BumpEpoch();
            int i = __instance.m_myIndex;
            if ((uint)i < (uint)s_state.Length && ReferenceEquals(s_state[i].Owner, __instance))
            {
                if (s_state[i].HasCalm) c11LostHealth++;
                s_state[i].HasCalm = false;
            }
        }
    }

    // A new piece is a nearby building event.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
    private static class AwakeHook
    {
        [HarmonyPostfix]
        private static void Postfix(WearNTear __instance)
        {
            // A new piece is a building event for the calm and roof wakeups.
            if (!EventsOn) return;
            try { NoteEvent(__instance.transform.position); }
            catch (Exception ex) { F11Break("Awake", ex); }
        }
    }

    // World unload: every memo belongs to the old scene - clear them all.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
    private static class UnloadHook
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Resetting every occupied slot also brings s_stamps back to zero through Reset; the
            // explicit zero below guarantees it.
            for (int i = 0; i < s_state.Length; i++)
                if (s_state[i].Owner != null) Reset(i, null);
            s_stamps = 0;
            // Clears all per-call captures and the recursion guard, so nothing from the old world
            // is compared in the new one.
            s_dediKnown = false; // the next world may be dedicated or single-player: decide again
            s_supportCur = null;
            s_supportCleared = false;
            s_v9Piece = null;
            s_cPiece = null;
            CollisionLoadHold.Reset();
            // Bumping both versions makes every earlier Version and Epoch value stale.
            s_waterVersion++;
            s_epoch++;
            WearNTearOwnerCache.Clear("world unloaded");
            LooseObjectSupport.Unload();
        }
    }

    // --- W8: support re-read short-circuit -----------------------------------------------------
    // Skips UpdateSupport while the piece's own and its supporters' revisions and ownership flags,
    // the supporter count and the structure epoch are unchanged since the last stamped walk.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
    private static class UpdateSupportHook
    {
        /// <summary>
        /// With Priority.Last this prefix runs after the other prefixes, so __runOriginal tells
        /// whether one of them already skipped vanilla.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static bool Prefix(WearNTear __instance, bool __runOriginal, out SupportCall __state)
        {
            // Pushes this piece as the current support call; the finalizer pops it even when
            // vanilla throws.
            __state = default;
            __state.Outer = s_supportCur;
            s_supportCur = __instance;
            s_supportCleared = false;
            var selfZdo = __instance.m_nview?.GetZDO();
            bool watchStamp = WearPathTrims.W8.Value && selfZdo is not null;
            // No slot is claimed when neither W8 nor the slots key needs one.
            int slot = (watchStamp || SlotsOn) ? Slot(__instance) : -1;
            if (watchStamp && slot >= 0)
            {
                ref PieceState ps = ref s_state[slot];
                // Support changed since the last call without a data revision change: the structure moved.
                if (s_stamps > 0 && ps.HasLastSupport && !__instance.m_support.Equals(ps.LastSupport) && selfZdo.DataRevision == ps.LastSupportRev)
                    BumpEpoch();
                __state.Watch = true;
                __state.WatchSupport = __instance.m_support;
                __state.WatchRev = selfZdo.DataRevision;
            }
            // If another prefix already skipped vanilla, nothing more is decided, but the guard
            // and the watch still run in the finalizer.
            if (!__runOriginal) return true;
            // The client support skip and the collision load hold are tried before W8, and either
            // can skip vanilla on its own.
            if (WearNTearClientSupportPatches.TrySkip(__instance)) return false;
            if (CollisionLoadHold.Hold(__instance, out __state.HoldVerify)) return false;
            if (watchStamp && slot >= 0)
            {
                c8Calls++;
                int count = __instance.m_supportColliders.Count;
                ref PieceState ps = ref s_state[slot];
                // A skip needs cached supporters, a current-epoch stamp and a fresh stamp that
                // matches it in every field.
                bool skip = count > 0 && ps.HasSup && ps.Sup.Epoch == s_epoch && Stamp(__instance, selfZdo, slot, out var s) &&
                            s.Count == ps.Sup.Count && s.Data == ps.Sup.Data && s.Owner == ps.Sup.Owner && s.Flags == ps.Sup.Flags;
                // Reason codes: 0 no cached supporters, 1 no stamp, 2 old epoch, 3 a stamp field
                // differs.
                if (W8DiagOn && !skip) W8Why(count == 0 ? 0 : !ps.HasSup ? 1 : ps.Sup.Epoch != s_epoch ? 2 : 3);
                // With the verify key on, a predicted skip runs vanilla and is checked in the
                // finalizer.
                if (skip && !WearPathTrims.W8Verify.Value)
                {
                    c8Skipped++;
                    if (!s_said8) { s_said8 = true; Plugin.Log.LogInfo("[OblaLin] Support Short-Circuit By Revision is on (unchanged supporters: the per-second support re-read is skipped)"); }
                    return false;
                }
                if (!s_said8NoSlots && !SlotsOn) { s_said8NoSlots = true; Plugin.Log.LogInfo("[OblaLin] Support Short-Circuit By Revision: Piece Support Owner Slots is off, so nothing is skipped"); }
                // These before-values let the finalizer tell whether vanilla kept its cached
                // supporters and support.
                __state.W8Ran = true;
                __state.W8Verifying = skip;
                __state.CountBefore = count;
                __state.SupportBefore = __instance.m_support;
                __state.RevBefore = selfZdo.DataRevision;
            }
            return true;
        }

        [HarmonyFinalizer]
        private static Exception? Finalizer(Exception? __exception, WearNTear __instance, SupportCall __state)
        {
            // Only a clear at this piece (or a foreign call still current) forbids the stamp.
            bool cleared = s_supportCleared || !ReferenceEquals(s_supportCur, __instance);
            s_supportCur = __state.Outer;
            s_supportCleared = false;
            // The exception is rethrown after the guard is restored, and no memo is touched.
            if (__exception is not null) return __exception;
            if (__state.HoldVerify != 0) CollisionLoadHold.CountWould(__instance, __state.HoldVerify);
            var selfZdo = __instance.m_nview?.GetZDO();
            int slot = (__state.W8Ran || __state.Watch) ? Slot(__instance) : -1;
            if (__state.W8Ran && slot >= 0)
            {
                ref PieceState ps = ref s_state[slot];
                bool supportChanged = !__instance.m_support.Equals(__state.SupportBefore);
                // Vanilla reused its cache only if supporters existed before the call and nothing
                // cleared them during it.
                bool recast = __state.CountBefore > 0 && !cleared;
                if (__state.W8Verifying)
                {
                    c8Checks++;
                    // A verify mismatch means the cache was cleared or support changed, either of
                    // which a skip would have hidden.
                    if (!recast || supportChanged)
                    {
                        c8Mism++;
                        if (s_lines8++ < MaxMismatchLines)
                            Plugin.Log.LogWarning($"[OblaLin] [WearPath] W8 verify mismatch: piece '{__instance.name}' at {__instance.transform.position}: skip predicted, vanilla cached path returned early={recast}, support {__state.SupportBefore} -> {__instance.m_support}, supporters {__state.CountBefore}");
                    }
                }
                // A fresh stamp is stored only after a call that reused the cache; otherwise any
                // old stamp is dropped and s_stamps is reduced.
                if (recast && selfZdo is not null && Stamp(__instance, selfZdo, slot, out var s))
                {
                    if (!ps.HasSup) s_stamps++;
                    ps.HasSup = true;
                    ps.Sup = s;
                    c8Stamped++;
                }
                else
                {
                    if (ps.HasSup) { ps.HasSup = false; s_stamps--; }
                    // Reason 4 means vanilla had no cache and 5 means its cache was cleared;
                    // otherwise StampRefusal names why Stamp refused.
                    if (W8DiagOn) W8Why(!recast ? (__state.CountBefore == 0 ? 4 : 5) : StampRefusal(__instance, selfZdo));
                }
            }
            // Structure watch: record this call's outcome and bump the structure epoch when support
            // changed without a data revision change while stamps are live.
            if (__state.Watch && slot >= 0 && selfZdo is not null)
            {
                ref PieceState ps = ref s_state[slot];
                // The epoch is bumped only while stamps exist, when support changed during this
                // call with no change to the piece's data revision.
                if (!__instance.m_support.Equals(__state.WatchSupport) && selfZdo.DataRevision == __state.WatchRev && s_stamps > 0)
                    BumpEpoch();
                ps.HasLastSupport = true;
                ps.LastSupport = __instance.m_support;
                ps.LastSupportRev = selfZdo.DataRevision;
            }
            Report();
            return null;
        }

        // Routes the owner lookups through the owner cache and the collider Contains through the hub.
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Each generic GetComponentInParent<WearNTear>() call becomes a static Call to
            // OwnerOf, which takes the receiver left on the stack as its argument.
            var owner = AccessTools.Method(typeof(WearNTearOwnerCache), nameof(WearNTearOwnerCache.OwnerOf));
            var contains = AccessTools.Method(typeof(WearNTearHub), nameof(OwnColliderContains));
            int owners = 0, linq = 0;
            foreach (var ci in code)
            {
                if (ci.operand is MethodInfo mi)
                {
                    if (mi.Name == nameof(Component.GetComponentInParent) && mi.IsGenericMethod && mi.GetParameters().Length == 0 &&
                        mi.GetGenericArguments()[0] == typeof(WearNTear) && typeof(Component).IsAssignableFrom(mi.DeclaringType!))
                    { ci.opcode = OpCodes.Call; ci.operand = owner; owners++; }
                    else if (mi.DeclaringType == typeof(System.Linq.Enumerable) && mi.Name == nameof(System.Linq.Enumerable.Contains) &&
                        mi.IsGenericMethod && mi.GetGenericArguments()[0] == typeof(Collider) && mi.GetParameters().Length == 2)
                    { ci.operand = contains; linq++; }
                }
                yield return ci;
            }
            // A missing call site leaves the feature without effect, and the log says so.
            if (owners == 0) Plugin.Log.LogWarning("[OblaLin] WearNTear.UpdateSupport: no GetComponentInParent<WearNTear>() call found; 'Piece Support Owner Cache' is inactive");
            if (linq == 0) Plugin.Log.LogWarning("[OblaLin] WearNTear.UpdateSupport: no Enumerable.Contains<Collider> call found; 'Piece Support Check Without LINQ' is inactive");
            Plugin.Log.LogDebug($"[OblaLin] WearNTear.UpdateSupport: {owners} owner lookup(s), {linq} own-collider test(s) routed through the hub (keys decide at run time)");
        }
    }

    // --- F11 / F5 calm schedule + W9 non-owner visit skip -----------------------------------------

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    private static class UpdateWearHook
    {
        // State codes: 0 vanilla | 1/2 non-owner visit (W9; 2 = verify) | 3 full owner visit that may
        // store a calm memo | 4 the same under a verify sample.

        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static bool Prefix(WearNTear __instance, float time, bool __runOriginal, out byte __state)
        {
            // State 0 makes the postfix return at once.
            __state = 0;
            // With the wear features off, or vanilla already skipped by another prefix, the hook
            // does nothing.
            if (!s_wearPartsOn || !__runOriginal) return true;
            if (CalmKeysOn)
            {
                try
                {
                    byte st = CalmPart(__instance, time);
                    if (st == CalmSkip) return false;
                    // s_calmVisiting marks the piece's own full visit, so a support clear inside
                    // it is not counted as a lost memo.
                    if (st != 0) { __state = st; s_calmVisiting = __instance; return true; }
                }
                catch (Exception ex) { F11Break("UpdateWear", ex); }
            }
            if (!WearPathTrims.W9.Value || s_dedicated) return true; // non-owner visits only exist on clients
            var nview = __instance.m_nview;
            if (nview is null || !nview.IsValid()) return true;
            var zdo = nview.GetZDO();
            // Owned pieces go through the calm schedule, not the W9 visit skip.
            if (zdo.IsOwner()) return true;
            c9Visits++;
            int slot = Slot(__instance);
            if (slot < 0) return true;
            ref PieceState ps = ref s_state[slot];
            // A skip needs unchanged revisions, snow and health since the last visit, and a look
            // that would not be reapplied.
            bool skip = ps.HasVisit && ps.Visit.Data == zdo.DataRevision && ps.Visit.Owner == zdo.OwnerRevision &&
                        ps.Visit.Snow.Equals(__instance.m_snowBuildup) && ps.Visit.Health.Equals(__instance.m_healthPercentage) &&
                        HealthBandSkip.LookWouldNotReapply(__instance);
            // Snowy pieces keep their vanilla visit.
            if (skip && __instance.m_snowBuildup > 0.25f) { c9Snow++; skip = false; }
            if (skip && !WearPathTrims.W9Verify.Value)
            {
                c9Skipped++;
                if (!s_said9) { s_said9 = true; Plugin.Log.LogInfo("[OblaLin] Non-Owner Wear Visit Skip is on (pieces others own: unchanged visits skipped)"); }
                return false;
            }
            // State 1 stores a fresh visit memo after vanilla runs. State 2 also verifies that the
            // skip would have been right.
            __state = (byte)(skip ? 2 : 1);
            if (skip)
            {
                s_v9Piece = __instance; s_v9Snow = __instance.m_snowBuildup; s_v9Active = ActiveMask(__instance);
            }
            return true;
        }

        /// <summary>
        /// Priority.First runs this postfix before other postfixes, so it reads the state vanilla
        /// left.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        private static void Postfix(WearNTear __instance, float time, byte __state)
        {
            // Visits this hook did not take part in leave the memos untouched.
            if (__state == 0) return;
            if (__state >= CalmRecord) // owner visits: set the calm memo / read the calm verifier result
            {
                s_calmVisiting = null;
                // Errors here turn off the calm schedule as in the prefix; the W9 memo path is not
                // reached for owner visits.
                try { CalmAfter(__instance, time, __state == CalmVerifying); }
                catch (Exception ex) { F11Break("UpdateWear after", ex); }
                return;
            }
            // Compares only when the captured piece is this one, then clears the capture.
            if (__state == 2 && ReferenceEquals(s_v9Piece, __instance))
            {
                c9Checks++;
                int active = ActiveMask(__instance);
                if (!s_v9Snow.Equals(__instance.m_snowBuildup) || active != s_v9Active)
                {
                    c9Mism++;
                    if (s_lines9++ < MaxMismatchLines)
                        Plugin.Log.LogWarning($"[OblaLin] [WearPath] W9 verify mismatch: piece '{__instance.name}' at {__instance.transform.position}: skip predicted, vanilla visit changed snow {s_v9Snow} -> {__instance.m_snowBuildup}, look objects {s_v9Active} -> {active}");
                }
                s_v9Piece = null;
            }
            // Snapshot after the visit; owned pieces keep no visit memo.
            int slot = Slot(__instance);
            // Pieces without a slot keep no memo.
            if (slot < 0) return;
            ref PieceState ps = ref s_state[slot];
            var nview = __instance.m_nview;
            var zdo = nview?.GetZDO();
            // Owned or view-less pieces drop the W9 memo.
            if (zdo is null || zdo.IsOwner()) { ps.HasVisit = false; return; }
            ps.HasVisit = true;
            ps.Visit = new VisitMemo { Data = zdo.DataRevision, Owner = zdo.OwnerRevision, Snow = __instance.m_snowBuildup, Health = __instance.m_healthPercentage };
        }
    }

    // --- UpdateSnowVisual: saved snow hide + unchanged snow level skip ---------------------------

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSnowVisual))]
    private static class UpdateSnowVisualHook
    {
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void Prefix(WearNTear __instance, out float __state)
        {
            // A value of -1 tells the postfix that no snow was hidden.
            __state = -1f;
            // Only snowy pieces are hidden, and only while saved snow hiding is active.
            if (__instance.m_snowBuildup <= 0.25f || !SavedSnowHide.Active()) return;
            var biome = __instance.m_biome;
            // A piece with no stored biome takes it from the world generator at its position.
            // DeepNorth and still-unknown biomes keep their snow.
            if (biome == Heightmap.Biome.None && WorldGenerator.instance is { } gen)
                biome = gen.GetBiome(__instance.transform.position);
            if (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.None) return;
            // Vanilla sees no snow during the visual update, and the postfix puts the real value
            // back.
            __state = __instance.m_snowBuildup;
            __instance.m_snowBuildup = 0f;
        }

        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        private static void Postfix(WearNTear __instance, float __state)
        {
            if (__state < 0f) return;
            // The real snow level is restored first, so wear logic keeps seeing it.
            __instance.m_snowBuildup = __state;
            int slot = Slot(__instance);
            // The zero write happens once per slot, or on every call for a piece without a slot.
            bool hold = slot < 0 || !s_state[slot].SnowZeroed;
            if (hold && MaterialMan.instance != null)
            {
                MaterialMan.instance.SetValue(__instance.gameObject, s_snowLevel, 0f, false);
                if (slot >= 0)
                {
                    s_state[slot].SnowZeroed = true;
                    // Recording 0 as the last sent value lets SnowSetValue skip vanilla's later
                    // equal writes.
                    s_state[slot].HasSnowSent = true; s_state[slot].SnowSent = 0f; s_state[slot].SnowSkips = 0;
                }
            }
            // Reports whether this call wrote the zero.
            SavedSnowHide.Count(hold);
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Each float SetValue call becomes a call to SnowSetValue with the piece as an extra
            // last argument.
            var helper = AccessTools.Method(typeof(WearNTearHub), nameof(SnowSetValue));
            int swapped = 0;
            foreach (var ci in code)
            {
                if (ci.operand is MethodInfo mi && mi.DeclaringType == typeof(MaterialMan) && mi.Name == "SetValue" &&
                    mi.IsGenericMethod && mi.GetGenericArguments()[0] == typeof(float) && mi.GetParameters().Length == 4)
                {
                    // (mm, go, nameID, value, updateRenderers) -> + this; the new Ldarg_0 takes the call's labels.
                    var ldarg = new CodeInstruction(OpCodes.Ldarg_0); ldarg.labels.AddRange(ci.labels); ci.labels.Clear();
                    yield return ldarg;
                    // SetValue is an instance method taking four arguments; SnowSetValue is static
                    // and takes the receiver plus five values, so the opcode becomes Call.
                    ci.opcode = OpCodes.Call; ci.operand = helper;
                    swapped++;
                }
                yield return ci;
            }
            if (swapped == 0)
                Plugin.Log.LogWarning("[OblaLin] WearNTear.UpdateSnowVisual: no MaterialMan.SetValue<float> call found; 'Skip Unchanged Piece Snow Updates' is inactive");
            else
                Plugin.Log.LogDebug($"[OblaLin] WearNTear.UpdateSnowVisual: {swapped} snow level write(s) routed through the unchanged-value check (key decides at run time)");
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateCover))]
    private static class UpdateCoverHook
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var target = AccessTools.Method(typeof(WearNTear), nameof(WearNTear.HaveRoof));
            var helper = AccessTools.Method(typeof(WearNTearHub), nameof(HaveRoofCached));
            var list = new List<CodeInstruction>(code);
            int calls = 0;
            // Exactly one HaveRoof call is required; any other count leaves UpdateCover unchanged.
            foreach (var ci in list) if (target != null && ci.Calls(target)) calls++;
            if (calls != 1)
            {
                Plugin.Log.LogWarning($"[OblaLin] WearNTear.UpdateCover: {calls} HaveRoof call(s), 1 expected; 'Piece Roof Result Cache' is inactive (vanilla)");
                foreach (var ci in list) yield return ci;
                yield break;
            }
            foreach (var ci in list)
            {
                // The instance HaveRoof call becomes a static call that takes the same receiver as
                // its only argument.
                if (ci.Calls(target!)) { ci.opcode = OpCodes.Call; ci.operand = helper; }
                yield return ci;
            }
            Plugin.Log.LogDebug("[OblaLin] WearNTear.UpdateCover: roof cast routed through the roof result cache (key decides at run time)");
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.IsUnderWater))]
    private static class IsUnderWaterHook
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // The target and helper are looked up by their exact signatures, including the by-ref
            // WaterVolume parameter.
            var target = AccessTools.Method(typeof(Floating), nameof(Floating.IsUnderWater), new[] { typeof(Vector3), typeof(WaterVolume).MakeByRefType() });
            var helper = AccessTools.Method(typeof(WearNTearHub), nameof(IsUnderWater), new[] { typeof(Vector3), typeof(WaterVolume).MakeByRefType(), typeof(WearNTear) });
            var list = new List<CodeInstruction>(code);
            int calls = 0;
            // Exactly one query call is required; any other count leaves IsUnderWater unchanged.
            foreach (var ci in list) if (target != null && ci.Calls(target)) calls++;
            if (calls != 1)
            {
                Plugin.Log.LogWarning($"[OblaLin] WearNTear.IsUnderWater: {calls} Floating.IsUnderWater call(s), 1 expected; 'Dry Piece Water Cache' is inactive (vanilla)");
                foreach (var ci in list) yield return ci;
                yield break;
            }
            foreach (var ci in list)
            {
                if (ci.Calls(target!))
                {
                    // (p, ref volume) -> + this; the new Ldarg_0 takes the call's labels.
                    var ldarg = new CodeInstruction(OpCodes.Ldarg_0); ldarg.labels.AddRange(ci.labels); ci.labels.Clear();
                    yield return ldarg;
                    ci.opcode = OpCodes.Call; ci.operand = helper;
                }
                yield return ci;
            }
            Plugin.Log.LogDebug("[OblaLin] WearNTear.IsUnderWater: water query routed through the dry-piece cache (key decides at run time)");
        }
    }

    // --- F4 bump hooks ----------------------------------------------------------------------------

    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.Awake))] private static class WaterVolumeAwakeHook
    { [HarmonyPostfix] private static void Postfix() => BumpWaterFrom(1, "WaterVolume.Awake"); }
    /// <summary>
    /// Each of these postfixes bumps the water version, so every dry memo needs a fresh query. The
    /// bits 1 to 32 keep the first-hit log separate for each hook.
    /// </summary>
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.OnEnable))] private static class WaterVolumeEnableHook
    { [HarmonyPostfix] private static void Postfix() => BumpWaterFrom(2, "WaterVolume.OnEnable"); }
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.Start))] private static class WaterVolumeStartHook
    { [HarmonyPostfix] private static void Postfix() => BumpWaterFrom(4, "WaterVolume.Start"); }
    [HarmonyPatch(typeof(LiquidVolume), nameof(LiquidVolume.Awake))] private static class LiquidVolumeAwakeHook
    { [HarmonyPostfix] private static void Postfix() => BumpWaterFrom(8, "LiquidVolume.Awake"); }
    [HarmonyPatch(typeof(LiquidVolume), "PostBuildMesh")] private static class LiquidVolumeMeshHook
    { [HarmonyPostfix] private static void Postfix() => BumpWaterFrom(16, "LiquidVolume.PostBuildMesh"); }
    [HarmonyPatch(typeof(LiquidSurface), nameof(LiquidSurface.Awake))] private static class LiquidSurfaceAwakeHook
    { [HarmonyPostfix] private static void Postfix() => BumpWaterFrom(32, "LiquidSurface.Awake"); }
}
