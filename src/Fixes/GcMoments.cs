/*
 * Keeps Unity's garbage collector from pausing the game at moments the player would notice, by
 * switching its mode and choosing when collections run. Static methods run a world-load hold: the
 * collector is set to Manual from LoadHoldBegin until the spawn prefix or a memory or time cap
 * ends it. One hidden GcMomentsHost component does the per-frame work. It classifies the local
 * player's situation four times a second and holds collections while that situation is critical. A
 * hold is released with one full collection when a screen hides the world, and otherwise in small
 * incremental steps. The host also runs a single collection behind a black loading screen after a
 * teleport or before a spawn. The end of a hold, an error path, a world unload or the host's
 * destruction can hand the mode back to Enabled. Bind must run first, since it creates the config
 * entries and the host that everything else reads.
 */
using System;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Keeps Unity garbage collections out of the moments where a freeze hurts: fights,
    /// teleport arrivals, zone edges and the world load. A held collection runs at the next
    /// quiet moment (a menu, the loading screen, or calm play), or once a time or memory cap
    /// is reached. Behind hidden screens the collector can take extra small steps, and one
    /// full collection can run while a loading screen is black.
    /// </summary>
    internal static class GcMoments
    {
        /// <summary>
        /// Assigned only in Bind; any code that reads their Value before Bind has run would
        /// dereference null.
        /// </summary>
        internal static ConfigEntry<bool> HoldCritical;
        internal static ConfigEntry<bool> QuietSteps, ScreenCollect;
        internal static ConfigEntry<int> MaxHoldSeconds, MaxHoldMb, QuietSliceMs;
        internal static ConfigEntry<bool> LoadHold;
        internal static ConfigEntry<int> LoadHoldHeadroomMb, LoadHoldMaxSeconds;

        /// <summary>
        /// Seconds of unscaled time after a teleport ends during which Classify still reports
        /// Arrival.
        /// </summary>
        private const float ArrivalSeconds = 3f;
        /// <summary>
        /// Classify reports Combat while the player's m_lastCombatTimer is below this value.
        /// </summary>
        private const float CombatWindow = 10f;
        /// <summary>
        /// Compared squared in HostileNear, so 40 m becomes a limit of 1600 on sqrMagnitude.
        /// </summary>
        private const float HostileRange = 40f;

        /// <summary>
        /// The one host made by EnsureHost; both Harmony patches do nothing while it is null.
        /// </summary>
        private static GcMomentsHost s_host;

        /// <summary>
        /// Every entry lives under the "Performance" section, and the ranged ones carry an
        /// AcceptableValueRange, so a hold cap, for example, stays within 64 to 1024 MB.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            HoldCritical = c.Bind("Performance", "Hold Forced GC In Critical Moments", false,
                "Fights, teleport arrivals and zone edges never pay a garbage collection: it waits for the next quiet moment (a menu, the loading screen, or calm play) and runs there. Memory can rise by at most 'Max Hold MB' for at most 'Max Hold Seconds'. Same game, no visible change.");
            MaxHoldSeconds = c.Bind("Performance", "Max Hold Seconds", 20,
                new ConfigDescription("Longest a collection is held back during a critical moment before it runs anyway.",
                    new AcceptableValueRange<int>(5, 60)));
            MaxHoldMb = c.Bind("Performance", "Max Hold MB", 256, new ConfigDescription(
                "Most extra managed memory a hold may build up before the collection runs anyway.",
                new AcceptableValueRange<int>(64, 1024)));
            QuietSteps = c.Bind("Performance", "GC Quiet Moment Steps", false,
                "Behind menus, the inventory, the loading screen, pause and sleep the garbage collector takes extra small steps, so less of its work is left for play. Never on ordinary frames. Same game, no visible change.");
            QuietSliceMs = c.Bind("Performance", "GC Quiet Step Ms", 4,
                new ConfigDescription("Time budget of one extra collector step behind a menu or loading screen.",
                    new AcceptableValueRange<int>(1, 16)));
            ScreenCollect = c.Bind("Performance", "Collect Behind Loading Screen", false,
                "One full garbage collection while the teleport, world-load or respawn screen is black: after a teleport it waits until the area you left is unloaded, so the memory it used is freed behind the screen instead of in play. Same game, no visible change.");
            LoadHold = c.Bind("Performance", "Hold GC During World Load", false,
                "While the world loads (from reading the save until you spawn, behind the loading screen) the garbage collector does not run on its own; one collection runs just before you spawn instead of the 80-100 that run today. Memory can rise by at most 'World Load GC Headroom MB' meanwhile. Same world, no visible change.");
            LoadHoldHeadroomMb = c.Bind("Performance", "World Load GC Headroom MB", 2048,
                new ConfigDescription("Most extra managed memory the world-load hold may build up before collections run again (the out-of-memory guard).",
                    new AcceptableValueRange<int>(256, 8192)));
            LoadHoldMaxSeconds = c.Bind("Performance", "World Load GC Max Seconds", 180,
                new ConfigDescription("Longest the world-load hold lasts before collections run again.",
                    new AcceptableValueRange<int>(30, 600)));
            // Runs after all entries are bound, because the host reads them from its first Update;
            // a second Bind call does not create a second host.
            EnsureHost();
        }

        /// <summary>
        /// World-load hold: the collector stays manual from reading the save until the
        /// player spawns, bounded by a memory and a time cap.
        /// </summary>
        internal static bool LoadHoldOn { get { return PerfAbCommand.On("gcload", LoadHold); } }
        /// <summary>
        /// True from a successful LoadHoldBegin until LoadHoldEnd or LoadHoldBreak clears it.
        /// </summary>
        internal static bool LoadHolding { get { return s_loadHolding; } }

        /// <summary>
        /// Starts the world-load hold. It does nothing if a hold is already running, if an earlier
        /// error broke it this session, if the switch is off, if there is no ZNet, or on a
        /// dedicated server.
        /// </summary>
        internal static void LoadHoldBegin()
        {
            if (s_loadHolding || s_loadBroken || !LoadHoldOn) return;
            var z = ZNet.instance;
            if (z == null || z.IsDedicated()) return;
            try
            {
                // Takes over only from Enabled. LoadHoldEnd restores only from Manual, so a mode
                // some other owner set is never overwritten here or later.
                if (GarbageCollector.GCMode != GarbageCollector.Mode.Enabled)
                {
                    Plugin.Log.LogDebug("[OblaLin] [GcLoadHold] not started: the collector mode is " +
                        GarbageCollector.GCMode + " (another owner), left alone");
                    return;
                }
                s_loadHeapStart = GC.GetTotalMemory(false);
                // The cap is an absolute heap size, not a delta. With a heap of 900 MB at the
                // start and 2048 MB of headroom, the hold ends once the heap passes 2948 MB.
                s_loadCapBytes = s_loadHeapStart + LoadHoldHeadroomMb.Value * 1024L * 1024L;
                // Gen-0 count at the start, so the end can log how many collections slipped
                // through. Manual mode stops automatic ones, but explicit GC.Collect calls still
                // count.
                s_loadGcStart = GC.CollectionCount(0);
                // -1 marks that the end of chunk loading has not been reached yet; LoadHoldEnd
                // then leaves the split out of its log.
                s_loadGcAtChunksEnd = -1;
                // The mode changes before the flag is set. A throw from the mode setter therefore
                // leaves s_loadHolding false and goes to LoadHoldBreak.
                GarbageCollector.GCMode = GarbageCollector.Mode.Manual;
                s_loadHolding = true;
                s_loadClock.Restart();
                Plugin.Log.LogDebug("[OblaLin] [GcLoadHold] off at LoadChunks start: heap " +
                    (s_loadHeapStart >> 20) + " MB, collections so far " + s_loadGcStart +
                    ", cap +" + LoadHoldHeadroomMb.Value + " MB, max " + LoadHoldMaxSeconds.Value + " s");
            }
            catch (Exception e) { LoadHoldBreak(e); }
        }

        /// <summary>Checks the caps once every 65,536 calls.</summary>
        internal static void LoadHoldZdoTick()
        {
            if (!s_loadHolding) return;
            // The counter is pre-incremented and masked with its low 16 bits, so the cap check
            // runs on the 65,536th call and every 65,536 after. This keeps GetTotalMemory off the
            // per-call path.
            if ((++s_loadTick & 0xffff) == 0) LoadHoldCheck("while reading the save");
        }

        internal static void LoadHoldChunksEnd()
        {
            if (!s_loadHolding) return;
            // Counts collections up to the end of save reading, so the final log can split them
            // into the save-reading part and the gap before the spawn.
            s_loadGcAtChunksEnd = GC.CollectionCount(0);
            Plugin.Log.LogDebug("[OblaLin] [GcLoadHold] LoadChunks done after " +
                s_loadClock.Elapsed.TotalSeconds.ToString("0.0") + " s: heap " +
                (GC.GetTotalMemory(false) >> 20) + " MB, collections during it +" +
                (s_loadGcAtChunksEnd - s_loadGcStart) + " (expect 0)");
            // One extra cap check at this boundary, since the ZDO ticks stop here and the
            // per-frame check in Update takes over.
            LoadHoldCheck("at the end of reading the save");
        }

        /// <summary>
        /// The memory cap is tested before the timeout, and both end the hold with a collection.
        /// With the max set to 180 and 181 s elapsed under the cap, the reason logged is "timeout
        /// (180 s)".
        /// </summary>
        private static void LoadHoldCheck(string where)
        {
            if (!s_loadHolding) return;
            try
            {
                if (GC.GetTotalMemory(false) > s_loadCapBytes)
                    LoadHoldEnd("cap (+" + LoadHoldHeadroomMb.Value + " MB) " + where, true);
                else if (s_loadClock.Elapsed.TotalSeconds >= LoadHoldMaxSeconds.Value)
                    LoadHoldEnd("timeout (" + LoadHoldMaxSeconds.Value + " s) " + where, true);
            }
            catch (Exception e) { LoadHoldBreak(e); }
        }

        /// <summary>Mode back to automatic and, if asked, one collection. True only when that collection ran.</summary>
        internal static bool LoadHoldEnd(string reason, bool collect)
        {
            if (!s_loadHolding) return false;
            // Cleared before anything that can throw, so no later failure can leave the hold
            // marked as running.
            s_loadHolding = false;
            try
            {
                long heap = GC.GetTotalMemory(false);
                int during = GC.CollectionCount(0) - s_loadGcStart;
                string split = s_loadGcAtChunksEnd >= 0
                    ? " (+" + (s_loadGcAtChunksEnd - s_loadGcStart) + " while reading the save, +" +
                      (GC.CollectionCount(0) - s_loadGcAtChunksEnd) + " between)" : "";
                // Gives back only a Manual mode. If another owner changed the mode during the
                // hold, their choice stays.
                if (GarbageCollector.GCMode == GarbageCollector.Mode.Manual)
                    GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
                Plugin.Log.LogDebug("[OblaLin] [GcLoadHold] on (" + reason + ") after " +
                    s_loadClock.Elapsed.TotalSeconds.ToString("0.0") + " s: heap " +
                    (s_loadHeapStart >> 20) + " -> " + (heap >> 20) + " MB, collections during the hold +" +
                    during + split + " (expect 0; another mod's GC.Collect still counts)");
                // Without a collection the method returns false, so SpawnCollect falls through to
                // its own screen-collection path.
                if (!collect) return false;
                var w = Stopwatch.StartNew();
                // The single full collection that replaces the ones skipped during the load;
                // returning true tells SpawnCollect that the spawn collection is done.
                GC.Collect();
                w.Stop();
                Plugin.Log.LogDebug("[OblaLin] [GcPause] collect after the world-load hold: " +
                    w.Elapsed.TotalMilliseconds.ToString("0.0") + " ms, heap " + (heap >> 20) + " -> " +
                    (GC.GetTotalMemory(false) >> 20) + " MB");
                return true;
            }
            catch (Exception e) { LoadHoldBreak(e); return false; }
        }

        /// <summary>
        /// s_loadBroken makes every later LoadHoldBegin return at once for the rest of the session.
        /// Any non-Enabled mode is forced back, and an error from that setter is swallowed so the
        /// warning still gets logged.
        /// </summary>
        private static void LoadHoldBreak(Exception e)
        {
            s_loadHolding = false;
            s_loadBroken = true;
            try { if (GarbageCollector.GCMode != GarbageCollector.Mode.Enabled) GarbageCollector.GCMode = GarbageCollector.Mode.Enabled; } catch { }
            Plugin.Log.LogWarning("[OblaLin] [GcLoadHold] turned off for this session after an error (collector back to automatic, cfg untouched): " +
                e.GetType().Name + ": " + e.Message);
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the host alive across scene loads, and HideAndDontSave keeps it
        /// out of the hierarchy and out of saved scenes.
        /// </summary>
        private static void EnsureHost()
        {
            if (s_host != null) return;
            var go = new GameObject("OblaLin_GcMoments");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            s_host = go.AddComponent<GcMomentsHost>();
        }

        internal static bool HoldOn { get { return PerfAbCommand.On("gchold", HoldCritical); } }
        internal static bool QuietOn { get { return PerfAbCommand.On("gcquiet", QuietSteps); } }
        internal static bool ScreenOn { get { return PerfAbCommand.On("gcscreen", ScreenCollect); } }

        /// <summary>
        /// The first matching check wins, so the order is the priority. Teleport state comes first
        /// because it also records when a teleport ends. If a teleport ends at unscaled time 100.0,
        /// a call at 101.5 returns Arrival and one at 103.0 no longer does, since 3.0 is not below
        /// 3. The host calls this only every 0.25 s, so the recorded end time can be up to that
        /// late.
        /// </summary>
        internal static Critical Classify(Player me)
        {
            if (me == null) return Critical.None;
            if (me.IsTeleporting())
            {
                s_wasTeleporting = true;
                return Critical.Teleport;
            }
            if (s_wasTeleporting)
            {
                s_wasTeleporting = false;
                s_teleportEndedAt = Time.unscaledTime;
            }
            if (Time.unscaledTime - s_teleportEndedAt < ArrivalSeconds) return Critical.Arrival;

            var zs = ZoneSystem.instance;
            // Reported while the active area around the player is not yet fully loaded.
            if (zs != null && !zs.IsActiveAreaLoaded()) return Critical.ZoneEdge;

            if (me.InAttack()) return Critical.Attack;
            if (me.IsStaggering()) return Critical.Stagger;
            if (me.m_lastCombatTimer < CombatWindow) return Critical.Combat;
            if (HostileNear(me)) return Critical.Hostile;
            return Critical.None;
        }

        // An alerted creature with a target within range.
        private static bool HostileNear(Player me)
        {
            // Returns at the first match. Null entries, the player itself and all other players
            // are skipped, so only creatures with an alerted AI that has a target count.
            Vector3 at = me.transform.position;
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == me || c.IsPlayer()) continue;
                if ((c.transform.position - at).sqrMagnitude > HostileRange * HostileRange) continue;
                BaseAI ai = c.GetBaseAI();
                if (ai != null && ai.IsAlerted() && ai.HaveTarget()) return true;
            }
            return false;
        }

        // The world is frozen or behind a screen: a collection here pauses nothing anyone sees.
        internal static bool HiddenMoment(Player me)
        {
            if (Game.IsPaused()) return true;
            if (Menu.IsVisible() || InventoryGui.IsVisible()) return true;
            if (me != null)
            {
                if (me.IsTeleporting() || me.IsSleeping()) return true;
            }
            var hud = Hud.instance;
            if (hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeSelf) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // World-load hold and teleport state.
        // ------------------------------------------------------------------
        private static bool s_loadHolding;
        /// <summary>
        /// Set only by LoadHoldBreak and never cleared, so one error ends the world-load hold for
        /// the rest of the session.
        /// </summary>
        private static bool s_loadBroken;
        private static int s_loadGcAtChunksEnd = -1;
        private static long s_loadHeapStart, s_loadCapBytes;
        /// <summary>
        /// s_loadTick only drives the 65,536-call cadence in LoadHoldZdoTick.
        /// </summary>
        private static int s_loadGcStart, s_loadTick;
        private static readonly Stopwatch s_loadClock = new Stopwatch();
        /// <summary>
        /// Reads the player's m_teleportTargetPos field; ScreenTick uses it to tell when the player
        /// has arrived at the teleport target.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Vector3> s_tpTarget =
            AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        private static bool s_wasTeleporting;
        /// <summary>
        /// Starts far in the past, so Classify reports no Arrival before the first teleport.
        /// </summary>
        private static float s_teleportEndedAt = -999f;

        /// <summary>
        /// Per-frame driver for the critical-moment hold, the step-wise pay-back, quiet steps and
        /// screen collection, plus the restore paths the Harmony patches call.
        /// </summary>
        internal sealed class GcMomentsHost : MonoBehaviour
        {
            /// <summary>
            /// A release by calm needs this many seconds of unbroken non-critical classification.
            /// </summary>
            private const float CalmSeconds = 2f;   // 2 s without a critical moment
            /// <summary>
            /// Limits Classify, including its scan over all characters, to four runs a second;
            /// frames in between reuse _lastCritical.
            /// </summary>
            private const float ClassifyEvery = 0.25f;

            private bool _holding, _broken, _saidHold, _saidQuiet;
            /// <summary>
            /// A value of -1 means the last classification was critical. Otherwise it holds the
            /// unscaled time at which calm began.
            /// </summary>
            private float _calmSince = -1f, _nextClassify;   // -1 = something is happening
            private Critical _holdReason, _lastCritical;
            private float _holdStart, _nextQuietLog;
            private long _heapAtHold;
            private int _collectionsAtHold;
            /// <summary>
            /// Set by a non-hidden Release. While it is set, no new hold starts and quiet steps
            /// stay off.
            /// </summary>
            private bool _paying;            // finishing a sliced collection with no frame left to hide it in
            private int _paySlices;
            private double _payMs;
            private long _payHeapBefore;
            private int _quietSlices;
            private double _quietMs;
            private long _quietHeapBefore;
            /// <summary>
            /// Counters that Summary logs and then resets, one per release kind plus totals.
            /// </summary>
            private int _holds, _holdsCapTime, _holdsCapMem, _holdsHidden, _holdsSliced;
            private double _holdSeconds, _releaseMs;
            private readonly Stopwatch _watch = new Stopwatch();
            // Screen collection.
            private bool _tpSeen, _tpCollected, _spawnedThisWorld;
            private float _tpStart;
            private Vector2s _tpFromZone;

            private void Update()
            {
                // Placed before the _broken check, so the world-load caps are still enforced after
                // the host itself has broken.
                if (s_loadHolding) LoadHoldCheck("on a frame after the load");
                if (_broken) return;
                if (ScreenOn)
                {
                    try { ScreenTick(Player.m_localPlayer); }
                    catch (Exception e) { Break(e); return; }
                }
                else _tpSeen = false;
                // Off: no per-frame cost at all (never restore here — that would
                // stomp another owner's mode while the switches are untouched).
                if (!HoldOn && !QuietOn && !_holding && !_paying)
                {
                    // A pending quiet summary is flushed before idling.
                    if (_quietSlices > 0) QuietReport(Time.unscaledTime, true);
                    return;
                }
                Player me = Player.m_localPlayer;
                ZNet z = ZNet.instance;
                if (me == null || z == null || z.IsDedicated())
                {
                    // Without a local player the hold is released without a collection and paid
                    // back in steps.
                    if (_holding) Release("no local player", false);
                    return;
                }
                float now = Time.unscaledTime;
                if (now >= _nextClassify)
                {
                    _lastCritical = Classify(me);
                    _nextClassify = now + ClassifyEvery;
                }
                bool critical = _lastCritical != Critical.None;
                // Example: calm first seen at 50.0 s; HoldTick can release by calm from 52.0 s on,
                // unless a critical classification resets this to -1 first.
                if (critical) _calmSince = -1f;
                else if (_calmSince < 0f) _calmSince = now;
                try
                {
                    if (HoldOn) HoldTick(me, now, critical);
                    else if (_holding) Release("key turned off", false);
                    // Runs even when HoldOn is off, so a pay-back that has started always
                    // finishes.
                    if (_paying) PayTick();
                    if (QuietOn) QuietTick(me, now);
                    else if (_quietSlices > 0) QuietReport(now, true);
                }
                catch (Exception e) { Break(e); }
            }

            // ---- critical-moment hold ------------------------------------

            private void HoldTick(Player me, float now, bool critical)
            {
                if (!_holding)
                {
                    // No new hold starts while a previous one is still being paid back.
                    if (!critical || _paying) return;
                    // Only while the game itself is collecting: a mode set by another
                    // owner is left alone.
                    if (GarbageCollector.GCMode != GarbageCollector.Mode.Enabled) return;
                    GarbageCollector.GCMode = GarbageCollector.Mode.Manual;
                    _holding = true;
                    _holdReason = _lastCritical;
                    _holdStart = now;
                    _heapAtHold = GC.GetTotalMemory(false);
                    _collectionsAtHold = GC.CollectionCount(0);
                    if (!_saidHold)
                    {
                        _saidHold = true;
                        Plugin.Log.LogInfo("[OblaLin] [GcHold] on: garbage collections wait out fights, teleports and zone edges, and run at the next quiet moment");
                    }
                    return;
                }
                // Checks in priority order: time cap, memory cap, still critical, hidden screen,
                // calm. A cap release collects fully only if the world is hidden at that moment;
                // otherwise it pays back in steps. With the default 256 MB, the memory cap fires
                // at 268,435,456 bytes of growth.
                float held = now - _holdStart;
                long grew = GC.GetTotalMemory(false) - _heapAtHold;
                if (held >= MaxHoldSeconds.Value)
                {
                    _holdsCapTime++;
                    Release("time cap " + MaxHoldSeconds.Value + " s", HiddenMoment(me));
                }
                else if (grew >= MaxHoldMb.Value * 1024L * 1024L)
                {
                    _holdsCapMem++;
                    Release("memory cap +" + MaxHoldMb.Value + " MB", HiddenMoment(me));
                }
                else if (critical)
                {
                    // still in the fight/teleport/edge: keep holding
                }
                else if (HiddenMoment(me))
                {
                    _holdsHidden++;
                    Release("hidden screen", true);
                }
                else if (_calmSince >= 0f && now - _calmSince >= CalmSeconds)
                {
                    _holdsSliced++;
                    Release("calm for " + CalmSeconds + " s", false);
                }
            }

            // Gives the collector back. A hidden release pays the pause behind the screen;
            // otherwise the memory is paid back in small steps, one per frame.
            private void Release(string how, bool hidden)
            {
                if (!_holding) return;
                // Cleared first, so the early return on repeat calls holds even if the mode setter
                // below throws.
                _holding = false;
                float held = Time.unscaledTime - _holdStart;
                long heap = GC.GetTotalMemory(false);
                long grew = (heap - _heapAtHold) >> 20;
                _holds++;
                _holdSeconds += held;
                // The mode goes back to Enabled before any collection. If that fails, Break takes
                // over and nothing is collected.
                try { GarbageCollector.GCMode = GarbageCollector.Mode.Enabled; }
                catch (Exception e) { Break(e); return; }
                if (hidden)
                {
                    _watch.Restart();
                    GC.Collect();
                    _watch.Stop();
                    _releaseMs += _watch.Elapsed.TotalMilliseconds;
                    long after = GC.GetTotalMemory(false);
                    Plugin.Log.LogDebug("[OblaLin] [GcHold] held " + held.ToString("0.0") + " s (" + _holdReason +
                        "), heap +" + grew + " MB, released: " + how + "; one collection " +
                        _watch.Elapsed.TotalMilliseconds.ToString("0.0") + " ms moved out of the window, heap " +
                        (heap >> 20) + " -> " + (after >> 20) + " MB; automatic collections during the hold: " +
                        (GC.CollectionCount(0) - _collectionsAtHold));
                }
                else
                {
                    // Starts the pay-back that PayTick advances one step per frame.
                    _paying = true;
                    _paySlices = 0;
                    _payMs = 0.0;
                    _payHeapBefore = heap;
                    Plugin.Log.LogDebug("[OblaLin] [GcHold] held " + held.ToString("0.0") + " s (" + _holdReason +
                        "), heap +" + grew + " MB, released: " + how + "; paying in " + QuietSliceMs.Value + " ms steps");
                }
            }

            private void PayTick()
            {
                // A step runs only when FrameHeadroom.MayRun allows it. Its budget in milliseconds
                // comes from FrameHeadroom.Take and is never below 1.
                if (!FrameHeadroom.MayRun("gcstep")) return;
                int budget = Math.Max(1, (int)FrameHeadroom.Take("gcstep", QuietSliceMs.Value, false));
                _watch.Restart();
                // Unity takes the budget in nanoseconds, so 4 ms becomes 4,000,000. The result is
                // true while incremental work remains.
                bool more = GarbageCollector.CollectIncremental((ulong)budget * 1000000UL);
                _watch.Stop();
                FrameHeadroom.Used("gcstep", _watch.ElapsedTicks);
                _paySlices++;
                _payMs += _watch.Elapsed.TotalMilliseconds;
                // Stops after 600 steps even if work remains, which is about 10 s at 60 frames a
                // second; the collector's own incremental work then finishes the rest.
                if (more && _paySlices < 600) return;   // at most 600 steps
                _paying = false;
                _releaseMs += _payMs;
                long after = GC.GetTotalMemory(false);
                Plugin.Log.LogDebug("[OblaLin] [GcHold] paid in " + _paySlices + " step(s), " +
                    _payMs.ToString("0.0") + " ms in all (worst case one frame would have taken most of it), heap " +
                    (_payHeapBefore >> 20) + " -> " + (after >> 20) + " MB" + (more ? "; the collector finishes the rest itself" : ""));
            }


            // ------ screen collection, behind a black loading screen ------
            internal void ResetSpawn() { _spawnedThisWorld = false; _tpSeen = false; }

            // Called just before Game.SpawnPlayer.
            internal void SpawnCollect()
            {
                // If the world-load hold ended with its own collection, the spawn is marked and no
                // second collection runs. When the screen is not black the hold ends without
                // collecting, and the screen path below checks the screen again and skips too.
                bool ended = false;
                if (s_loadHolding)
                    try { ended = LoadHoldEnd("spawn", ScreenBlack()); }
                    catch (Exception e) { LoadHoldBreak(e); }
                if (ended)
                {
                    _spawnedThisWorld = true;
                    return;
                }
                if (_broken || !ScreenOn) return;
                ZNet z = ZNet.instance;
                if (z == null || z.IsDedicated()) return;
                // The first spawn after ResetSpawn is logged as a world load, and every later one
                // as a respawn.
                string why = _spawnedThisWorld ? "respawn" : "world load";
                _spawnedThisWorld = true;
                try
                {
                    if (ScreenBlack()) ScreenCollectNow(why + ", before the player spawns");
                    else
                        Plugin.Log.LogDebug("[OblaLin] [GcScreen] " + why +
                            ": the screen was not black before the spawn, no collection");
                }
                catch (Exception e) { Break(e); }
            }

            /// <summary>
            /// Black means the loading screen object is active and its alpha is at least 0.99.
            /// </summary>
            private static bool ScreenBlack()
            {
                var hud = Hud.instance;
                return hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeSelf &&
                       hud.m_loadingScreen.alpha >= 0.99f;
            }

            // Teleport: one collection once the area it left is gone again and the
            // screen is black, so the memory of the old area is freed behind the
            // screen instead of in play. Give-up moment is the screen clearing.
            private void ScreenTick(Player me)
            {
                ZNet z = ZNet.instance;
                if (z == null || z.IsDedicated()) return;
                if (me == null) { _tpSeen = false; return; }
                float now = Time.unscaledTime;
                // Returns every teleporting frame; the code after this block runs once, on the
                // first frame after the teleport ends.
                if (me.IsTeleporting())
                {
                    // The first teleporting frame records the start time and the zone the player
                    // is leaving.
                    if (!_tpSeen)
                    {
                        _tpSeen = true;
                        _tpCollected = false;
                        _tpStart = now;
                        _tpFromZone = ZoneSystem.GetZone(me.transform.position);
                    }
                    if (!_tpCollected && ScreenBlack())
                    {
                        // Collect only after arrival: the player stands on the target in
                        // another zone and the area it left is unloaded.
                        Vector3 off = me.transform.position - s_tpTarget(me);
                        // Horizontal distance to the target only, compared squared; more than 1 m
                        // away counts as not yet arrived.
                        if (off.x * off.x + off.z * off.z > 1f) return;
                        Vector2s here = ZoneSystem.GetZone(me.transform.position);
                        // A teleport within the same zone frees no old area, so it waits for the
                        // end-of-teleport check.
                        if (here.x == _tpFromZone.x && here.y == _tpFromZone.y) return;
                        if (OldZonesLoaded(here) == 0)
                        {
                            _tpCollected = true;   // only once the area it left is really gone
                            ScreenCollectNow("teleport, left area unloaded after " +
                                (now - _tpStart).ToString("0.0") + " s");
                        }
                    }
                    return;
                }
                // After the teleport ends, one last attempt runs if no collection ran and the
                // screen is still black.
                if (!_tpSeen) return;
                _tpSeen = false;
                if (_tpCollected) return;
                // Teleport over without a collection: one more try if the screen is still black.
                int stillOld = OldZonesLoaded(ZoneSystem.GetZone(me.transform.position));
                if (ScreenBlack())
                    ScreenCollectNow("teleport screen end after " + (now - _tpStart).ToString("0.0") +
                        " s, " + stillOld + " zone(s) of the left area still loaded");
                else
                    Plugin.Log.LogDebug("[OblaLin] [GcScreen] teleport ended with the screen not black: no collection (" +
                        stillOld + " zone(s) of the left area still loaded)");
            }

            // Zones around where you teleported from that are NOT near the current
            // zone and still loaded: 0 means the old area is really gone.
            private int OldZonesLoaded(Vector2s currentZone)
            {
                ZoneSystem zs = ZoneSystem.instance;
                // With no ZoneSystem or ZNet this reports 0, which ScreenTick treats as the old
                // area being gone.
                if (zs == null || ZNet.instance == null) return 0;
                // Scans a square of (2·range+1)² zones around the source zone and skips those
                // within near of the current zone. If TotalSimulationDistance were 2, that is 7×7
                // = 49 zones.
                int range = ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance + 1;
                int near = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance + 1;
                int left = 0;
                for (int y = _tpFromZone.y - range; y <= _tpFromZone.y + range; y++)
                for (int x = _tpFromZone.x - range; x <= _tpFromZone.x + range; x++)
                {
                    if (Math.Abs(x - currentZone.x) <= near && Math.Abs(y - currentZone.y) <= near) continue;
                    if (zs.IsZoneLoaded(new Vector2s(x, y))) left++;
                }
                return left;
            }

            private void ScreenCollectNow(string why)
            {
                // A collector switched off by someone else stays off: never collect from here.
                if (GarbageCollector.GCMode == GarbageCollector.Mode.Disabled)
                {
                    Plugin.Log.LogDebug("[OblaLin] [GcScreen] " + why + ": collector disabled by another mod, no collection");
                    return;
                }
                // A running hold is released hidden instead, so its full collection doubles as
                // this one rather than running twice.
                if (_holding)   // the rest of the critical window is covered too
                {
                    Release("loading screen (" + why + ")", true);
                    return;
                }
                long before = GC.GetTotalMemory(false);
                _watch.Restart();
                GC.Collect();
                _watch.Stop();
                long after = GC.GetTotalMemory(false);
                Plugin.Log.LogDebug("[OblaLin] [GcScreen] " + why + ": one collection " +
                    _watch.Elapsed.TotalMilliseconds.ToString("0.0") + " ms behind the black screen, heap " +
                    (before >> 20) + " -> " + (after >> 20) + " MB");
            }

            // ---- GC quiet moments ----------------------------------------

            // Extra small steps while the player cannot see or feel it. Never on an
            // ordinary frame.
            private void QuietTick(Player me, float now)
            {
                // No steps while a hold or pay-back owns the collector, or while the world is
                // visible; a due summary is still written.
                if (_holding || _paying || !HiddenMoment(me))
                {
                    QuietReport(now, false);
                    return;
                }
                if (!FrameHeadroom.MayRun("gcstep")) return;
                int budget = Math.Max(1, (int)FrameHeadroom.Take("gcstep", QuietSliceMs.Value, false));
                // The heap baseline is taken at the first step of each 30 s reporting window.
                if (_quietSlices == 0) _quietHeapBefore = GC.GetTotalMemory(false);
                _watch.Restart();
                // The return value is ignored here; each hidden frame simply takes one step.
                GarbageCollector.CollectIncremental((ulong)budget * 1000000UL);
                _watch.Stop();
                FrameHeadroom.Used("gcstep", _watch.ElapsedTicks);
                _quietSlices++;
                _quietMs += _watch.Elapsed.TotalMilliseconds;
                if (!_saidQuiet)
                {
                    _saidQuiet = true;
                    Plugin.Log.LogInfo("[OblaLin] [GcQuiet] on: the garbage collector takes extra steps behind menus, the loading screen, pause and sleep");
                }
                QuietReport(now, false);
            }

            private void QuietReport(float now, bool force)
            {
                if (_quietSlices == 0) return;
                // At most one summary every 30 s unless forced. The counters reset whether or not
                // debug logging is on.
                if (!force && now < _nextQuietLog) return;
                _nextQuietLog = now + 30f;
                long heap = GC.GetTotalMemory(false);
                if (FfLog.DebugOn)   // summary only, the rest is per-slice noise
                Plugin.Log.LogDebug("[OblaLin] [GcQuiet] last 30 s: " + _quietSlices + " step(s), " +
                    _quietMs.ToString("0.0") + " ms behind hidden screens, heap " +
                    (_quietHeapBefore >> 20) + " -> " + (heap >> 20) + " MB");
                _quietSlices = 0;
                _quietMs = 0.0;
            }

            // ---- yielding the collector ----------------------------------

            private void Break(Exception e)
            {
                // Ends the world-load hold without a collection. _broken then makes every later
                // Update return right after the load-cap check.
                if (s_loadHolding) LoadHoldEnd("GcMoments host error", false);   // the collector belongs back to the player now
                _broken = true;
                _holding = false;
                _paying = false;
                // Forced back to Enabled whatever the current mode; a failure here is swallowed so
                // the warning still logs.
                try { GarbageCollector.GCMode = GarbageCollector.Mode.Enabled; } catch { }
                Plugin.Log.LogWarning("[OblaLin] [GcHold] turned off for this session after an error (collector back to automatic, cfg untouched): " +
                    e.GetType().Name + ": " + e.Message);
            }

            internal void Summary(string why)
            {
                if (_holds > 0)
                    Plugin.Log.LogDebug("[OblaLin] [GcHold] " + why + ": " + _holds + " hold(s), " +
                        _holdSeconds.ToString("0.0") + " s held in all, released hidden " + _holdsHidden +
                        " / in steps " + _holdsSliced + " / time cap " + _holdsCapTime + " / memory cap " +
                        _holdsCapMem + "; " + _releaseMs.ToString("0.0") + " ms of collection moved out of critical windows");
                // Reset after logging, so each summary covers only the time since the previous
                // Restore.
                _holds = _holdsHidden = _holdsSliced = _holdsCapTime = _holdsCapMem = 0;
                _holdSeconds = _releaseMs = 0.0;
            }

            // Every way the mode is given back: leaving a world, or the plugin going away.
            // Any mode other than automatic is set back to automatic.
            internal void Restore(string why)
            {
                // Ends both holds without a collection. Release(false) sets _paying, which is
                // cancelled right after, so nothing keeps stepping after a world unload.
                if (s_loadHolding) LoadHoldEnd(why, false);
                if (_holding) Release(why, false);
                _paying = false;
                try
                {
                    // Sets any non-Enabled mode back to Enabled, including one set by another
                    // owner.
                    if (GarbageCollector.GCMode != GarbageCollector.Mode.Enabled)
                        GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
                }
                catch { }
                Summary(why);
            }

            /// <summary>
            /// Covers the plugin being torn down while a hold is active.
            /// </summary>
            private void OnDestroy() { Restore("plugin destroyed"); }
        }

        // Spawn-time collect, before the player is spawned.
        [HarmonyPatch(typeof(Game), "SpawnPlayer")]
        private static class CollectBeforeSpawn
        {
            /// <summary>
            /// Runs before Game.SpawnPlayer, while the loading screen may still cover the world.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix()
            {
                if (s_host != null) s_host.SpawnCollect();
            }
        }

        // A world leaving ends any hold and gives the mode back.
        [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        private static class RestoreOnUnload
        {
            /// <summary>
            /// Runs after ZNetScene.Shutdown: Restore gives the mode back, then ResetSpawn makes
            /// the next spawn count as a world load.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (s_host != null)
                {
                    s_host.Restore("world unloaded");
                    s_host.ResetSpawn();
                }
            }
        }

        /// <summary>
        /// Result of Classify. None means calm, and any other value keeps a hold running; the
        /// priority comes from Classify's check order, not from the order declared here.
        /// </summary>
        internal enum Critical
        {
            None,
            Teleport,
            Arrival,
            Combat,
            Attack,
            Stagger,
            Hostile,
            ZoneEdge
        }
    }
}
