/*
 * Shortens the pauses of the game's world and character saves by hooking its save entry points
 * through Harmony. A world save request can be turned into a coroutine that plans the chunk files,
 * clones them chunk by chunk under a per-frame budget while sector hooks record objects that cross
 * chunk lines, checks the result and then hands the clones to the game's own save thread. Any
 * failure sends the save back into the game's code through a flagged reflective call. A character
 * save is split into map packing on a worker, package and hash built on the main thread, and a
 * file write on a second worker that every exit path joins. The timed autosave can be held for a
 * bounded time until the local player is idle, and a console command moves marked objects during a
 * spread and counts them in the written chunk files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

// Shorter saves, two independent parts.
//
// 1) WORLD SNAPSHOT SPREAD. Instead of cloning the whole world in one frame,
// the save plans its chunks at once and clones them one at a time under a
// per-frame budget. Every chunk is cloned whole in ONE frame and every object
// is cloned at most once. An object that crosses a sector line during the
// spread makes its chunk join the save; one that arrives in a chunk that was
// already cloned is copied on arrival. Before anything is written the spread
// checks itself:
//
//   RULE A  every crossing's destination chunk file is written this save
//   RULE B  every live persistent object that crossed sits in some written
//           chunk file
//   RULE C  no object is written to two chunk files
//
// A failed check runs the game's own save instead and turns spreads off for
// the rest of the session.
//
// 2) CHARACTER OFF MAIN THREAD. The minimap packing runs on a worker from data
// copied on the main thread; the hash is built on the main thread and the file
// write runs on another worker. Cloud-stored characters keep the game's save.
//
// Both change what reaches disk only in timing. Diagnostics:
//   ff_savespread_test  (THROWAWAY worlds only)
internal static class SavePath
{
    /// <summary>
    /// Set by Bind. The three on/off switches are read through On with a short key, and the numeric
    /// entries are read directly through Value.
    /// </summary>
    internal static ConfigEntry<bool> SpreadSnapshot = null!;
    internal static ConfigEntry<bool> QuietAutosave = null!;
    internal static ConfigEntry<bool> CharacterOffMain = null!;
    internal static ConfigEntry<bool> Verify = null!;
    internal static ConfigEntry<int> SpreadBudgetMs = null!;
    internal static ConfigEntry<int> SpreadMaxFrames = null!;
    internal static ConfigEntry<int> QuietMaxHoldSeconds = null!;

    /// <summary>
    /// Set only by a failed self-check and never cleared here, so spreads stay off until the
    /// process restarts. s_spreadOffSaid keeps the matching warning to a single line per session.
    /// </summary>
    private static bool s_spreadOff;
    private static bool s_spreadOffSaid;
    /// <summary>
    /// True from the start of Spread until Complete, a reset or a ZNet teardown. The sector
    /// postfixes record crossings only while it is set, so crossings outside a spread cost nothing.
    /// </summary>
    private static bool s_spreading;
    /// <summary>
    /// Raised around the reflective call into SaveWorld, so the prefix lets that call reach the
    /// game's code instead of planning another spread and recursing.
    /// </summary>
    private static bool s_runningVanilla;
    /// <summary>
    /// Set when a spread's write thread has started, and consumed by the next PrepareSave prefix.
    /// </summary>
    private static bool s_mergePending;
    /// <summary>
    /// Incremented by each Spread. A coroutine keeps its own copy and stops once the value moves
    /// on, so a stale coroutine left by a reset or an earlier session cannot finish into a newer
    /// spread.
    /// </summary>
    private static int s_generation;
    /// <summary>
    /// The ZDOMan captured when the spread began. A mismatch with the live instance marks a spread
    /// left over from an earlier world session.
    /// </summary>
    private static ZDOMan s_zm;
    /// <summary>
    /// One slot per sector holding the 1-based position of the owning job in s_plan, where 0 means
    /// no planned chunk covers that sector. Reused between spreads and only reallocated when the
    /// grid size changes.
    /// </summary>
    private static int[] s_owner;
    /// <summary>
    /// Value tables copied at the moment each object is cloned. Complete installs these seven
    /// dictionaries as the game's save tables, so the write thread sees each object's values from
    /// the same frame as its clone.
    /// </summary>
    private static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_bytes;
    /// <summary>
    /// Starts as the plan's file count and grows by one for each joined chunk that had no file
    /// before. It is handed to the game as m_numFiles.
    /// </summary>
    private static int s_numFiles;
    private static int s_frames;
    /// <summary>
    /// Counters that exist only for the completion log line: arrivals copied into cut chunks,
    /// chunks joined by a crossing, and jobs created for sectors that no planned chunk owned.
    /// </summary>
    private static int c_moved;
    private static int c_joined;
    private static int c_newChunks;
    private static double s_mainMs;
    private static double s_worstMs;
    private static ZDOMan s_gridZm;
    /// <summary>
    /// Ledger cap. Once it is full, further crossings are not recorded and the pass line reports a
    /// partial check, but the touched chunks still join the save.
    /// </summary>
    private const int MaxCrossings = 50000;
    private static bool s_crossingsCut;
    /// <summary>
    /// Scratch grid for CheckCrossings that marks every sector covered by a written chunk file. It
    /// is kept across checks and cleared in place.
    /// </summary>
    private static bool[] s_written;
    private static int c_checkCrossings;
    private static int c_checkFailed;
    private static double s_checkMs;
    /// <summary>
    /// The sector hooks are attached lazily on the first spread that may run. A failed attach is
    /// remembered so it is not retried during the session.
    /// </summary>
    private static bool s_sectorHooks;
    private static bool s_sectorHooksFailed;
    private static SpreadTest s_test;
    private static bool s_testRegistered;
    /// <summary>
    /// Seconds the current autosave has been held so far, summed from the dt of each frame it was
    /// deferred.
    /// </summary>
    private static float s_held;
    /// <summary>
    /// The character writer thread. JoinCharacterWrite waits for it on shutdown, on Game
    /// destruction and before the next character save.
    /// </summary>
    private static Thread s_charThread;
    /// <summary>
    /// Raised while this class calls the game's character save itself, so the prefix lets that
    /// nested call through to the game's code.
    /// </summary>
    private static bool s_vanillaChar;
    private static CharJob s_charJob;
    /// <summary>
    /// Set when a writer thread starts. It makes sure PlayerProfile.SavingFinished fires exactly
    /// once for that write, whichever watcher sees the end first.
    /// </summary>
    private static bool s_finishPending;
    private const string VppCharSaveKey = "Base game: character save without the map freeze";

    /// <summary>
    /// BepInEx clamps each number to its AcceptableValueRange, so the budget stays within 1 to 50
    /// ms, the frame cap within 10 to 6000 and the hold within 5 to 300 s.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        SpreadSnapshot = c.Bind("Performance", "World Snapshot Spread Across Frames", false,
            "The autosave copies the world one chunk per frame under a time budget instead of "
            + "freezing for the whole copy. Every chunk is still copied whole in one frame. Same "
            + "save files. Every spread checks itself before anything is written (objects that "
            + "crossed a chunk line during it); if a check fails, the game's own save runs "
            + "instead and spreads stay off until you restart. Off until that check has passed "
            + "on the test rig.");
        SpreadBudgetMs = c.Bind("Performance", "World Snapshot Frame Budget Ms", 4,
            new ConfigDescription("Milliseconds of each frame the snapshot may use.", new AcceptableValueRange<int>(1, 50)));
        SpreadMaxFrames = c.Bind("Performance", "World Snapshot Max Frames", 600,
            new ConfigDescription("Ceiling on frames the spread may take; the rest is copied at once when it is reached.", new AcceptableValueRange<int>(10, 6000)));
        QuietAutosave = c.Bind("Performance", "Autosave Waits For A Quiet Moment", true,
            "The 30-minute autosave waits until you are not attacking, staggering, fresh out of "
            + "combat or teleporting. Never skipped: it runs after the hold limit regardless.");
        QuietMaxHoldSeconds = c.Bind("Performance", "Autosave Max Hold Seconds", 60,
            new ConfigDescription("Longest the autosave can be held waiting for a quiet moment.", new AcceptableValueRange<int>(5, 300)));
        CharacterOffMain = c.Bind("Performance", "Character Save Off Main Thread", true,
            "The character file's map packing, hashing and disk write happen on a worker thread. "
            + "Same file bytes.");
        Verify = c.Bind("Debugging", "Verify Save Path", false,
            "Diagnostic: measures the snapshot skew of a spread save and compares the off-thread "
            + "character file with a vanilla-built one. Costs the vanilla time.");
    }

    /// <summary>
    /// Each feature asks PerfAbCommand with its short key and its config entry instead of reading
    /// the entry on its own.
    /// </summary>
    private static bool On(string ab, ConfigEntry<bool> e) => PerfAbCommand.On(ab, e);

    // ---------------- world snapshot spread ----------------

    private static readonly List<ChunkJob> s_plan = new();
    /// <summary>
    /// s_plan holds every chunk known to this spread, both planned and created on the fly, and
    /// s_owner indexes into it. s_jobs is the ordered subset that will be written, and jobs joined
    /// mid-spread are appended to its end.
    /// </summary>
    private static readonly List<ChunkJob> s_jobs = new();
    /// <summary>
    /// Ids cloned in this spread. Its Add is the single gate that gives an object at most one copy,
    /// and Complete compares its count with the total number of clones for rule C.
    /// </summary>
    private static readonly HashSet<ZDOID> s_cloned = new();
    /// <summary>
    /// Bound once to the game's private UpdateSaveState, so both the spread start and the merge
    /// prefix can call it without reflection on each save.
    /// </summary>
    private static readonly Action<ZDOMan> s_updateSaveState = AccessTools.MethodDelegate<Action<ZDOMan>>(
        AccessTools.Method(typeof(ZDOMan), "UpdateSaveState"));
    // -1 not checked yet for this ZDOMan, 1 the sector grid and the save
    // planner are the game's own, 0 they are not and the spread stands down.
    private static int s_gridState = -1;
    /// <summary>
    /// Objects that entered a sector whose chunk was already cut. Touch queues them while the
    /// sector list is being changed, and FlushArrivals clones them later from the main loop.
    /// </summary>
    private static readonly List<KeyValuePair<ZDOID, ZDO>> s_arrivals = new();
    private static readonly List<Crossing> s_crossings = new();
    /// <summary>
    /// Per-check set, so rule B inspects each crossing id once even when the object crossed several
    /// times.
    /// </summary>
    private static readonly HashSet<ZDOID> s_checkedIds = new();
    /// <summary>
    /// Stable hash keys of the test's marker long and touch counter long on test objects.
    /// ReadMarker matches s_markHash when it reads the chunk files.
    /// </summary>
    private static readonly int s_markHash = "ff_sst".GetStableHashCode();
    private static readonly int s_touchHash = "ff_sst_touch".GetStableHashCode();
    /// <summary>
    /// Cached result of CharacterFormatMatches: -1 not run yet, 1 passed, 0 failed for the session.
    /// </summary>
    private static int s_formatOk = -1;

    /// <summary>
    /// One chunk file region. Index names the file, and ZoneX, ZoneY and Span give the square of
    /// zones it covers, from Span 8 on the finest grid up to 64 on the coarsest. InSave means it is
    /// in s_jobs, Cut means it has been cloned, Joined means a crossing added it and NewFile means
    /// the mapping had no file for it.
    /// </summary>
    private sealed class ChunkJob
    {
        public ZoneSystem.ChunkIndex Index;
        public int ZoneX, ZoneY, Span;
        public List<ZDO> Clones;
        public bool Portal;
        public bool Cut, InSave, Joined, NewFile;
    }

    /// <summary>
    /// One recorded crossing, which may be a leave or an enter. The ZDO reference is kept so rule B
    /// can check later whether that same object is still live under its id.
    /// </summary>
    private struct Crossing
    {
        public ZDOID Id;
        public ZDO Zdo;
        public uint Sector;
    }

    // Vanilla's SaveWorld entry: a thread is already saving, a sync save was
    // requested, or the snapshot may not run -> vanilla, exactly as before.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
    private static class SaveWorldPatch
    {
        /// <summary>
        /// The checks run in order: let the game's own call through, clear a stale spread, cut a
        /// running spread short, then start a new spread only if nothing else is saving and the
        /// hooks and planner check both pass.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(ZNet __instance, bool sync)
        {
            if (s_runningVanilla) return true;   // method-level guard inside Prefix
            // A spread still marked as running for a different ZDOMan cannot finish, so it is
            // cleared before the save is decided.
            if (s_spreading && s_zm != ZDOMan.instance) ResetSpread("a spread from an earlier world session was still marked running");
            if (s_spreading)
            {
                // A save requested while a spread is running: the rest of the
                // spread is cut at once (arrivals first), then this save runs.
                Plugin.Log.LogInfo("[OblaLin] [SavePath] save requested during a spread snapshot: finishing the spread at once");
                // Returning true lets the game's own save run once the spread has been completed
                // and its write thread joined.
                FinishNow(__instance);
                return true;
            }
            bool want = On("savespread", SpreadSnapshot);
            if (want && s_spreadOff && !s_spreadOffSaid)
            {
                // Said ONCE per session.
                s_spreadOffSaid = true;
                Plugin.Log.LogWarning("[OblaLin] [SavePath] 'World Snapshot Spread Across Frames' is off for the rest of this session: an earlier spread failed its self-check (see the Error line above). The game's own save runs instead.");
            }
            // && binds tighter than ||, so an armed test forces a spread even when the option is
            // off or an earlier check failed.
            bool go = s_test != null && s_test.Armed || (want && !s_spreadOff);
            // A sync save, an option that is off, or a missing world or object manager always goes
            // to the game's save.
            if (sync || !go || ZDOMan.instance == null || ZNet.m_world == null) return true;
            // A world write still running from an earlier save also goes to the game, which
            // handles that case itself.
            if (__instance.m_saveThread != null && __instance.m_saveThread.IsAlive) return true;
            if (!EnsureSectorHooks()) return true;
            // Only on the game's own sector grid and save planner.
            if (!SectorGridIsVanilla()) return true;
            // Returning false skips the game's SaveWorld. The coroutine does its work over the
            // following frames on this ZNet.
            __instance.StartCoroutine(Spread(__instance));
            return false;
        }
    }

    // A ZNet that goes away mid-spread must not leave the next world session
    // waiting forever.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    private static class ResetOnZNetDestroy
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // Clears the same state as ResetSpread without logging. Leaving s_spreading set would
            // make the next session's first save log a stale reset.
            if (s_spreading || s_mergePending)
            {
                s_spreading = false; s_mergePending = false;
                s_jobs.Clear(); s_plan.Clear(); s_cloned.Clear(); s_arrivals.Clear(); s_crossings.Clear();
                s_crossingsCut = false; s_zm = null;
            }
        }
    }

    // The FIRST save after a spread: UpdateSaveState must run now, so the
    // chunks changed during the spread are merged into this save.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
    private static class MergeBeforeNextSave
    {
        [HarmonyPrefix]
        private static void Prefix(ZDOMan __instance)
        {
            // The flag is consumed before the state check, so the merge is tried for only one save
            // after a spread.
            if (!s_mergePending) return;
            s_mergePending = false;
            // Only when a save end is pending does the game's UpdateSaveState run here. With
            // nothing pending the call is skipped.
            if (!__instance.m_endSave.HasValue) return;
            s_updateSaveState(__instance);
            Plugin.Log.LogInfo("[OblaLin] [SavePath] save started right after a spread snapshot: merged the chunks changed during the spread into this save first");
        }
    }

    private static IEnumerator Spread(ZNet net)
    {
        // The generation is taken first, so any older coroutine still looping sees the change and
        // stops at its next check.
        int gen = ++s_generation;
        s_spreading = true;
        s_zm = ZDOMan.instance;
        // Every spread starts with empty plans, ledgers and value-table copies. Allocating new
        // dictionaries matters because the previous spread's dictionaries were handed to the
        // game's save tables.
        s_jobs.Clear(); s_plan.Clear(); s_cloned.Clear(); s_arrivals.Clear(); s_crossings.Clear();
        s_crossingsCut = false;
        s_frames = 0;
        s_mainMs = 0d;
        s_worstMs = 0d;
        c_newChunks = c_joined = c_moved = 0;
        s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
        s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
        s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
        s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
        s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
        s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
        s_bytes = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // Paired with the pop in Complete's finally block, or with the pop in the catch below
            // when planning fails.
            SystemResourceManager.PushIsInLoadingScreen();
            ZNet.WorldSaveStarted?.Invoke();
            net.m_saveStartTime = Time.realtimeSinceStartup;
            // Brings a pending save state up to date before planning, so the dirty set read by
            // PlanChunks is current.
            if (s_zm.m_endSave.HasValue) s_updateSaveState(s_zm);
            PlanChunks();
            // The state is set after planning, so a throw in PlanChunks leaves it untouched and
            // BackToNotSaving only has to fold the dirty sets.
            s_zm.m_currentSaveState = ZDOMan.SaveState.Saving;
        }
        catch (Exception e)
        {
            // Clears what planning may have filled, releases the loading-screen count and runs the
            // game's save in the same frame.
            Plugin.Log.LogWarning("[OblaLin] [SavePath] spread snapshot could not start, vanilla save instead: " + e.Message);
            BackToNotSaving();
            s_spreading = false;
            s_jobs.Clear();
            s_plan.Clear();
            SystemResourceManager.PopIsInLoadingScreen();
            RunVanilla(net);
            yield break;
        }
        // Planning counts as the first frame in the totals, and chunk cutting starts on the next
        // frame.
        Frame(sw);
        yield return null;

        int next = 0;
        while (next < s_jobs.Count)
        {
            // Stops the coroutine when a newer spread, a reset or FinishNow has taken over.
            // FinishNow clears s_spreading through Complete.
            if (!s_spreading || gen != s_generation) yield break;
            // Arrivals queued by sector changes since the last frame are cloned before more chunks
            // are cut, so an object that moved into a cut chunk is copied at its current position.
            FlushArrivals();
            if (s_test != null)
            {
                s_test.Step();
                FlushArrivals();
            }
            // With no headroom granted the budget is 0 ms and the loop below cuts nothing this
            // frame. Such frames still count toward the frame ceiling, so the rest gets cut at
            // once in the end.
            double budget = FrameHeadroom.MayRun("savespread") ? FrameHeadroom.Take("savespread", SpreadBudgetMs.Value, false) : 0d;
            // An armed test cuts one chunk per frame, so the test step can run while exactly one
            // of its two chunks is cut.
            int perFrame = s_test != null && s_test.Armed ? 1 : int.MaxValue;
            sw.Restart();
            int done = 0;
            // The budget is checked before each chunk, so a chunk is always cut whole and a frame
            // can run over by up to one chunk's cost. For example, with a 4 ms budget and a chunk
            // that takes 3 ms, after 3.5 ms a second chunk still starts and the frame ends near
            // 6.5 ms.
            while (next < s_jobs.Count && done < perFrame && sw.Elapsed.TotalMilliseconds < budget)
            {
                CutChunk(s_jobs[next++]);
                done++;
            }
            FrameHeadroom.Used("savespread", sw.ElapsedTicks);
            Frame(sw);
            // The ceiling counts every frame since planning. When s_frames reaches SpreadMaxFrames
            // with chunks left, arrivals are flushed and every remaining chunk is cut in this
            // frame.
            if (s_frames >= SpreadMaxFrames.Value && next < s_jobs.Count)
            {
                sw.Restart();
                FlushArrivals();
                while (next < s_jobs.Count) CutChunk(s_jobs[next++]);
                Frame(sw);
                Plugin.Log.LogInfo("[OblaLin] [SavePath] spread hit its frame ceiling; remaining chunks cut at once");
                break;
            }
            yield return null;
        }
        // The generation is checked again, so a spread superseded after its last frame does not
        // complete on top of the newer one.
        if (gen != s_generation) yield break;
        sw.Restart();
        Complete(net);
        Frame(sw);
    }

    /// <summary>
    /// Adds one frame's main-thread time to the totals. The caller restarts the stopwatch before
    /// the timed work.
    /// </summary>
    private static void Frame(Stopwatch sw)
    {
        double ms = sw.Elapsed.TotalMilliseconds;
        s_frames++;
        s_mainMs += ms;
        if (ms > s_worstMs) s_worstMs = ms;
    }

    /// <summary>
    /// The flag lets SaveWorldPatch pass this call straight to the game's code. The finally block
    /// clears it even when the game's save throws.
    /// </summary>
    private static void RunVanilla(ZNet net)
    {
        s_runningVanilla = true;
        try { AccessTools.Method(typeof(ZNet), "SaveWorld").Invoke(net, new object[] { false }); }
        finally { s_runningVanilla = false; }
    }

    /// <summary>
    /// Cuts whatever is still uncut, including chunks joined since planning, and completes in this
    /// frame. It then waits for the spread's write thread, so the save that asked for this runs
    /// after that write has ended.
    /// </summary>
    private static void FinishNow(ZNet net)
    {
        Stopwatch sw = Stopwatch.StartNew();
        FlushArrivals();
        for (int i = 0; i < s_jobs.Count; i++)
            if (!s_jobs[i].Cut) CutChunk(s_jobs[i]);
        Complete(net);
        Frame(sw);
        if (net.m_saveThread != null && net.m_saveThread.IsAlive)
        {
            net.m_saveThread.Join();
            net.m_saveThread = null;
        }
    }

    /// <summary>
    /// Drops a spread that can no longer finish, without touching the game's save state.
    /// </summary>
    private static void ResetSpread(string why)
    {
        Plugin.Log.LogWarning("[OblaLin] [SavePath] spread state reset: " + why);
        s_spreading = false;
        s_mergePending = false;
        s_jobs.Clear(); s_plan.Clear(); s_cloned.Clear(); s_arrivals.Clear(); s_crossings.Clear();
        s_crossingsCut = false;
        s_zm = null;
    }

    /// <summary>
    /// Returns the game to NotSaving without losing dirt. Chunks in dirty set 1 are folded into set
    /// 0 and the portal flag is ORed the same way, so those chunks remain candidates for the next
    /// save.
    /// </summary>
    private static void BackToNotSaving()
    {
        ZDOMan zm = s_zm;
        if (zm == null) return;
        zm.m_dirtyChunks[0].UnionWith(zm.m_dirtyChunks[1]);
        zm.m_dirtyChunks[1].Clear();
        zm.m_dirtyPortalObjects[0] |= zm.m_dirtyPortalObjects[1];
        zm.m_dirtyPortalObjects[1] = false;
        zm.m_currentSaveState = ZDOMan.SaveState.NotSaving;
    }

    private static bool SectorGridIsVanilla()
    {
        ZDOMan zm = ZDOMan.instance;
        if (zm == null || zm.m_objectsBySector == null) return false;
        // The result is cached per ZDOMan instance, so each world session checks once and a new
        // world checks again.
        if (s_gridState >= 0 && s_gridZm == zm) return s_gridState == 1;
        s_gridZm = zm;
        string why = null;
        // PlanChunks and CheckCrossings walk a 512 by 512 sector grid, which is 262,144 sectors,
        // so a grid of any other size stands the spread down.
        if (zm.m_objectsBySector.Length != 262144)
        {
            why = string.Format("the sector grid has {0:N0} sectors (vanilla {1:N0})", zm.m_objectsBySector.Length, 262144);
        }
        else
        {
            try
            {
                // The planner reproduces what these game methods compute, so a patch by any other
                // Harmony owner on one of them could make the plan differ from the game's own.
                MethodBase[] planners =
                {
                    AccessTools.Method(typeof(ZDOMan), "GetSaveClonePerChunk"),
                    AccessTools.Method(typeof(ZDOMan), "AddObjectsPerChunk"),
                    AccessTools.Method(typeof(ZDOMan), "DecideChunkSize"),
                    AccessTools.Method(typeof(ZoneSystem), "SectorToIndex", new[] { typeof(int), typeof(int) }),
                    AccessTools.Method(typeof(ZoneSystem), "IndicesToIndex", new[] { typeof(uint), typeof(uint) }),
                };
                foreach (MethodBase method in planners)
                {
                    if (method == null)
                    {
                        why = "a vanilla save-planner method was not found";
                        break;
                    }
                    // GetPatchInfo returns null for an unpatched method. Patches that this
                    // plugin's own GUID owns are allowed.
                    Patches patches = Harmony.GetPatchInfo(method);
                    if (patches != null)
                    {
                        foreach (string owner in patches.Owners)
                        {
                            if (owner != Plugin.PluginGuid)
                            {
                                why = owner + " patches " + method.DeclaringType?.Name + "." + method.Name;
                                break;
                            }
                        }
                        if (why != null) break;
                    }
                }
            }
            catch (Exception e)
            {
                why = "patch check failed: " + e.Message;
            }
        }
        // Any reason, including a missing method or a throw, stands the spread down for this world
        // and logs why.
        s_gridState = why == null ? 1 : 0;
        if (why != null)
            Plugin.Log.LogInfo("[OblaLin] [SavePath] world save spread stands down for this world: " + why + "; the game's own save runs (it may freeze a moment on large worlds).");
        return s_gridState == 1;
    }

    /// <summary>
    /// Rebuilds the game's chunk plan. Objects are counted per 8 by 8 sector block, the game's
    /// DecideChunkSize merges or splits the counts across four grid levels, and every non-empty
    /// entry becomes a chunk. Only dirty chunks and chunks without a file go into s_jobs, while
    /// every chunk takes ownership of its sectors in s_owner.
    /// </summary>
    private static void PlanChunks()
    {
        int sectors = s_zm.m_objectsBySector.Length;
        if (s_owner == null || s_owner.Length != sectors) s_owner = new int[sectors];
        else Array.Clear(s_owner, 0, sectors);

        int[] counts64 = new int[4096];
        int[] counts32 = new int[1024];
        int[] counts16 = new int[256];
        int[] counts8 = new int[64];
        int chunk = 0;
        // Block order is row by row. Block x=16, y=8 in sector units is block column 2 of row 1,
        // so it adds to counts64[1 * 64 + 2] = counts64[66].
        for (uint y = 0u; y < 512u; y += 8u)
        {
            for (uint x = 0u; x < 512u; x += 8u)
            {
                for (uint dy = 0u; dy < 8u; dy++)
                {
                    for (uint dx = 0u; dx < 8u; dx++)
                    {
                        uint sector = ZoneSystem.IndicesToIndex(x + dx, y + dy).Sector;
                        List<ZDO> list = s_zm.m_objectsBySector[sector];
                        if (list != null) counts64[chunk] += list.Count;
                    }
                }
                chunk++;
            }
        }
        // Three passes carry the counts from the 64-wide grid down to the 8-wide grid. The arrays
        // go in by ref, so they are read back after the game's method has filled them.
        s_zm.DecideChunkSize(64u, 1, ref counts64, ref counts32);
        s_zm.DecideChunkSize(32u, 2, ref counts32, ref counts16);
        s_zm.DecideChunkSize(16u, 3, ref counts16, ref counts8);

        // Every non-empty entry at any level counts as one file of the plan, whether or not it is
        // written this time.
        int files = 0;
        foreach (int n in counts64) if (n > 0) files++;
        foreach (int n in counts32) if (n > 0) files++;
        foreach (int n in counts16) if (n > 0) files++;
        foreach (int n in counts8) if (n > 0) files++;

        // The 64-wide grid goes first, so its chunks take the lowest owner numbers, and each level
        // owns only the sectors of its own non-empty entries.
        Plan(64, 0, counts64);
        Plan(32, 1, counts32);
        Plan(16, 2, counts16);
        Plan(8, 3, counts8);

        // The portal chunk is written only when portal objects are dirty, and it counts as a file
        // only if there are portal objects.
        if (s_zm.DirtyPortalObjects)
        {
            s_jobs.Add(new ChunkJob { Index = ZoneSystem.ChunkPortal, Portal = true, InSave = true, Clones = new List<ZDO>() });
            if (s_zm.m_portalObjects.Count > 0) files++;
        }
        s_numFiles = files + 4;
    }

    /// <summary>
    /// Maps each non-empty count entry to a chunk index and zone square. step = 64 / size, so at
    /// size 32, i = 33 gives grid cell x = 33 % 32 * 2 = 2 and y = 33 / 32 * 2 = 2, with Span 16
    /// zones.
    /// </summary>
    private static void Plan(int size, byte chunkSize, int[] counts)
    {
        int step = 64 / size;
        for (int i = 0; i < counts.Length; i++)
        {
            if (counts[i] <= 0) continue;
            ZoneSystem.ChunkIndex index = ZoneSystem.ChunkIndexFromXY((uint)(i % size * step), (uint)(i / size * step), chunkSize);
            (int zoneX, int zoneY) = ZoneSystem.GetZoneFromChunk(index);
            ChunkJob job = new ChunkJob { Index = index, ZoneX = zoneX, ZoneY = zoneY, Span = 8 * step };
            Own(job);
            // A chunk goes into the save if it is dirty in set 0 or has no mapped file. Every
            // other chunk stays only in s_plan, so a crossing can still join it later.
            if (s_zm.m_dirtyChunks[0].Contains(index) || !s_zm.m_chunkSaveMapping.Chunks.ContainsKey(index))
            {
                job.InSave = true;
                job.Clones = new List<ZDO>();
                s_jobs.Add(job);
            }
        }
    }

    /// <summary>
    /// Appends the job to s_plan and stamps its 1-based position on each of its Span by Span
    /// sectors, so a later job overwrites the owner of the sectors it covers.
    /// </summary>
    private static void Own(ChunkJob job)
    {
        s_plan.Add(job);
        // The count is taken after the Add, so the first job is owner 1 and the value 0 stays free
        // to mean unowned.
        int owner = s_plan.Count;
        for (int y = job.ZoneY; y < job.ZoneY + job.Span; y++)
        {
            for (int x = job.ZoneX; x < job.ZoneX + job.Span; x++)
            {
                uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                if (sector < (uint)s_owner.Length) s_owner[sector] = owner;
            }
        }
    }

    /// <summary>
    /// Finds the owning job of a sector. A sector that no planned chunk covers gets a new 8-zone
    /// job of its own, which owns its square from then on, so later lookups return the same object.
    /// </summary>
    private static ChunkJob JobFor(ZoneSystem.SectorIndex s)
    {
        int owner = s.Sector < (uint)s_owner.Length ? s_owner[s.Sector] : 0;
        if (owner > 0) return s_plan[owner - 1];
        ZoneSystem.ChunkIndex index = ZoneSystem.GetZonesChunk(s);
        (int zoneX, int zoneY) = ZoneSystem.GetZoneFromChunk(index);
        ChunkJob job = new ChunkJob
        {
            Index = index, ZoneX = zoneX, ZoneY = zoneY, Span = 8,
            NewFile = !s_zm.m_chunkSaveMapping.Chunks.ContainsKey(index),
        };
        Own(job);
        c_newChunks++;
        return job;
    }

    /// <summary>
    /// Runs after the game has moved an object out of a sector or into one. Both chunks join the
    /// save, so the old file is rewritten without the object and the new file is rewritten with it.
    /// </summary>
    private static void Touch(ZDO zdo, ZoneSystem.SectorIndex s, bool arriving)
    {
        // Non-persistent objects are never written, and portal objects belong to the portal chunk,
        // so neither kind can break a rule.
        if (!zdo.Persistent || Game.instance == null || Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab())) return;
        if (s_crossings.Count < MaxCrossings)
            s_crossings.Add(new Crossing { Id = zdo.m_uid, Zdo = zdo, Sector = s.Sector });
        else
            s_crossingsCut = true;
        // Joining puts the job at the end of s_jobs, so the main loop still reaches it. A joined
        // job is not cut in this call.
        ChunkJob job = JobFor(s);
        if (!job.InSave)
        {
            job.InSave = true;
            job.Joined = true;
            job.Clones = new List<ZDO>();
            s_jobs.Add(job);
            c_joined++;
            if (job.NewFile) s_numFiles++;
        }
        // Only an entry into a chunk that has already been cut is queued, and the id is reserved
        // in s_cloned at once so a second entry before the flush is not queued twice.
        if (arriving && job.Cut && s_cloned.Add(zdo.m_uid))
            s_arrivals.Add(new KeyValuePair<ZDOID, ZDO>(zdo.m_uid, zdo));
    }

    /// <summary>
    /// Runs the three rules over the finished plan. It returns null on success, and otherwise a
    /// text that counts the failures and names the first one.
    /// </summary>
    private static string CheckCrossings()
    {
        long start = Stopwatch.GetTimestamp();
        int sectors = s_zm.m_objectsBySector.Length;
        if (s_written == null || s_written.Length != sectors) s_written = new bool[sectors];
        else Array.Clear(s_written, 0, sectors);

        int copies = 0;
        // Portal jobs add to the copy count but cover no sectors, so a crossing never counts as
        // written through them.
        foreach (ChunkJob job in s_jobs)
        {
            copies += job.Clones != null ? job.Clones.Count : 0;
            if (!job.Portal)
            {
                for (int y = job.ZoneY; y < job.ZoneY + job.Span; y++)
                {
                    for (int x = job.ZoneX; x < job.ZoneX + job.Span; x++)
                    {
                        uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                        if (sector < (uint)sectors) s_written[sector] = true;
                    }
                }
            }
        }

        int unwritten = 0;
        int lost = 0;
        string first = null;
        s_checkedIds.Clear();
        List<int> portals = Game.instance != null ? Game.instance.PortalPrefabHash : null;
        foreach (Crossing crossing in s_crossings)
        {
            // Rule A. A sector outside the grid or not covered by any written job counts as
            // unwritten, once for every recorded crossing.
            if (crossing.Sector >= (uint)sectors || !s_written[crossing.Sector])
            {
                unwritten++;
                if (first == null)
                    first = string.Format("A: object {0} crossed sector {1} (zone {2},{3}) whose chunk was not written",
                        crossing.Id, crossing.Sector, (int)(crossing.Sector % 512u) - 256, (int)(crossing.Sector / 512u) - 256);
            }
            // Rule B. An object is judged once and only if it still holds the same id and is live,
            // persistent and not a portal. Destroyed or replaced objects are not expected in the
            // save.
            if (s_checkedIds.Add(crossing.Id))
            {
                ZDO zdo = crossing.Zdo;
                if (zdo != null && zdo.m_uid == crossing.Id && s_zm.GetZDO(crossing.Id) == zdo && zdo.Persistent
                    && (portals == null || !portals.Contains(zdo.GetPrefab())) && !s_cloned.Contains(crossing.Id))
                {
                    lost++;
                    if (first == null)
                        first = string.Format("B: live object {0} (prefab {1}) crossed a chunk line and is in no chunk of this save", crossing.Id, zdo.GetPrefab());
                }
            }
        }
        // Rule C. Every clone is added only after its id entered s_cloned, and FlushArrivals
        // removes ids it does not clone, so a mismatch between the two counts means some id was
        // cloned twice.
        bool doubled = copies != s_cloned.Count;
        if (doubled && first == null)
            first = string.Format("C: {0} copies written for {1} distinct objects", copies, s_cloned.Count);

        c_checkCrossings = s_crossings.Count;
        s_checkMs = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
        if (unwritten == 0 && lost == 0 && !doubled) return null;
        c_checkFailed++;
        return string.Format("{0} crossing(s) into or out of a chunk not written (rule A), {1} live object(s) written nowhere (rule B), {2}; first: {3}",
            unwritten, lost, doubled ? "duplicate copies within the save (rule C)" : "no duplicate copies", first);
    }

    /// <summary>
    /// Clones queued arrivals once the sector lists are settled. The chunk is looked up again from
    /// the object's current sector, because the object may have moved on since it was queued.
    /// </summary>
    private static void FlushArrivals()
    {
        if (s_arrivals.Count == 0) return;
        foreach (KeyValuePair<ZDOID, ZDO> arrival in s_arrivals)
        {
            ZDO zdo = arrival.Value;
            // An id that now names a different object or no object was destroyed or reused. Its
            // reservation is released and nothing is written for it.
            if (zdo.m_uid != arrival.Key || s_zm.GetZDO(arrival.Key) != zdo)
            {
                s_cloned.Remove(arrival.Key);
                continue;
            }
            // An object outside the zones is filed under SectorZero, matching how JobFor is called
            // for such objects.
            ChunkJob job = JobFor(zdo.OutsideZones ? ZoneSystem.SectorZero : zdo.GetSectorIndex());
            if (!job.InSave)
            {
                job.InSave = true;
                job.Joined = true;
                job.Clones = new List<ZDO>();
                s_jobs.Add(job);
                c_joined++;
                if (job.NewFile) s_numFiles++;
            }
            // If its current chunk has not been cut yet, the reservation is dropped so that
            // chunk's cut clones the object in its normal pass.
            if (!job.Cut)
            {
                s_cloned.Remove(arrival.Key);
            }
            else
            {
                job.Clones.Add(zdo.Clone());
                CopyTables(arrival.Key);
                c_moved++;
            }
        }
        s_arrivals.Clear();
    }

    /// <summary>
    /// The sector postfixes are attached at runtime on the first spread and kept for the session. A
    /// failure disables spreads for the session.
    /// </summary>
    private static bool EnsureSectorHooks()
    {
        if (s_sectorHooks) return true;
        if (s_sectorHooksFailed) return false;
        try
        {
            Harmony harmony = new Harmony(Plugin.PluginGuid);
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "RemoveFromSector"), postfix: new HarmonyMethod(typeof(SavePath), "LeavePostfix"));
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "AddToSector"), postfix: new HarmonyMethod(typeof(SavePath), "EnterPostfix"));
            s_sectorHooks = true;
            Plugin.Log.LogInfo("[OblaLin] [SavePath] spread snapshot: chunk-crossing hooks attached (ZDOMan.RemoveFromSector / AddToSector), first spread this session");
            return true;
        }
        catch (Exception e)
        {
            s_sectorHooksFailed = true;
            Plugin.Log.LogWarning("[OblaLin] [SavePath] spread snapshot stays off this session: the chunk-crossing hooks could not attach: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Both postfixes run on every sector change while the hooks are attached, and they return at
    /// once outside a spread.
    /// </summary>
    private static void LeavePostfix(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        if (s_spreading && zdo != null) Touch(zdo, sectorIndex, false);
    }

    private static void EnterPostfix(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        if (s_spreading && zdo != null) Touch(zdo, sectorIndex, true);
    }

    /// <summary>
    /// Clones one chunk in full within the calling frame. Sector objects and portal objects both go
    /// through s_cloned, so an object already copied elsewhere is skipped.
    /// </summary>
    private static void CutChunk(ChunkJob job)
    {
        job.Cut = true;
        if (job.Clones == null) job.Clones = new List<ZDO>();
        // The portal job copies the game's portal lists, which are kept by sector, regardless of
        // the sectors the job would cover.
        if (job.Portal)
        {
            foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> sector in s_zm.m_portalObjects)
            {
                foreach (ZDO zdo in sector.Value)
                {
                    if (s_cloned.Add(zdo.m_uid))
                    {
                        job.Clones.Add(zdo.Clone());
                        CopyTables(zdo.m_uid);
                    }
                }
            }
            return;
        }
        List<int> portals = Game.instance.PortalPrefabHash;
        for (int y = job.ZoneY; y < job.ZoneY + job.Span; y++)
        {
            for (int x = job.ZoneX; x < job.ZoneX + job.Span; x++)
            {
                uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                List<ZDO> list = s_zm.m_objectsBySector[sector];
                if (list == null) continue;
                foreach (ZDO zdo in list)
                {
                    // Portals found in sector lists are skipped here because the portal job writes
                    // them.
                    if (zdo.Persistent && !portals.Contains(zdo.GetPrefab()) && s_cloned.Add(zdo.m_uid))
                    {
                        job.Clones.Add(zdo.Clone());
                        CopyTables(zdo.m_uid);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies an object's seven value tables at the moment it is cloned, so its clone and its
    /// values come from the same frame.
    /// </summary>
    private static void CopyTables(ZDOID id)
    {
        Copy(ZDOExtraData.s_floats, s_floats, id);
        Copy(ZDOExtraData.s_vec3, s_vec3, id);
        Copy(ZDOExtraData.s_quats, s_quats, id);
        Copy(ZDOExtraData.s_ints, s_ints, id);
        Copy(ZDOExtraData.s_longs, s_longs, id);
        Copy(ZDOExtraData.s_strings, s_strings, id);
        Copy(ZDOExtraData.s_byteArrays, s_bytes, id);
    }

    /// <summary>
    /// An object with no entry in a table gets no entry in the copy either.
    /// </summary>
    private static void Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> from, Dictionary<ZDOID, BinarySearchDictionary<int, T>> to, ZDOID id)
    {
        if (from.TryGetValue(id, out BinarySearchDictionary<int, T> table))
            to[id] = (BinarySearchDictionary<int, T>)table.Clone();
    }

    /// <summary>
    /// Turns the cloned chunks into the game's save data and starts the game's write thread. A
    /// failed self-check or any throw sends the save to the game's code. The finally block releases
    /// the loading-screen count and clears the ledgers on every path.
    /// </summary>
    private static void Complete(ZNet net)
    {
        // Guards against a second completion when FinishNow and the coroutine both reach this
        // point.
        if (!s_spreading) return;
        FlushArrivals();
        // Cleared before the check, so sector changes caused by a fallback save are no longer
        // recorded.
        s_spreading = false;
        try
        {
            // The check runs before any game state is replaced, so a failure can still hand the
            // game an untouched save.
            string failure = CheckCrossings();
            if (failure != null)
            {
                s_spreadOff = true;
                Plugin.Log.LogError("[OblaLin] [SavePath] spread snapshot FAILED its self-check, the game's own save runs instead and spreads stay off this session: " + failure);
                BackToNotSaving();
                RunVanilla(net);
                return;
            }

            // s_jobs order is kept, so joined chunks follow the planned ones in the save data.
            List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> chunks = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>(s_jobs.Count);
            int objects = 0;
            foreach (ChunkJob job in s_jobs)
            {
                chunks.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(job.Index, job.Clones));
                objects += job.Clones.Count;
            }
            s_zm.m_saveData = new ZDOMan.SaveData
            {
                m_objectsByChunk = chunks,
                m_numFiles = s_numFiles,
                m_dirtyFiles = chunks.Count + 4,
            };

            // The connection data is regenerated and then copied only for cloned ids, so the saved
            // connections match the written objects.
            ZDOExtraData.RegenerateConnectionHashData();
            Dictionary<ZDOID, ZDOConnectionHashData> connections = new Dictionary<ZDOID, ZDOConnectionHashData>();
            foreach (ZDOID id in s_cloned)
            {
                if (ZDOExtraData.s_connectionsHashData.TryGetValue(id, out ZDOConnectionHashData data))
                    connections[id] = data;
            }
            // Replaces the game's save-time tables with the copies taken at clone time. New
            // dictionaries are made at the next spread start, so these are not reused afterwards.
            ZDOExtraData.s_saveFloats = s_floats;
            ZDOExtraData.s_saveVec3s = s_vec3;
            ZDOExtraData.s_saveQuats = s_quats;
            ZDOExtraData.s_saveInts = s_ints;
            ZDOExtraData.s_saveLongs = s_longs;
            ZDOExtraData.s_saveStrings = s_strings;
            ZDOExtraData.s_saveByteArrays = s_bytes;
            ZDOExtraData.s_saveConnections = connections;

            // The other systems prepare their data here, in the completion frame, as they would
            // during an instant snapshot.
            ZoneSystem.instance.PrepareSave();
            RandEventSystem.instance.PrepareSave();
            PersistentEventSystem.instance.PrepareSave();
            // The skew is measured here, while the live grid still matches the moment of the
            // handover.
            int skew = Verify.Value ? MeasureSkew() : -1;

            ZNet.m_backupCount = PlatformPrefs.GetInt("AutoBackups", ZNet.m_backupCount);
            net.m_saveThreadStartTime = Time.realtimeSinceStartup;
            // Binds the game's private SaveWorldThread to this ZNet, so the write uses the save
            // data set above.
            net.m_saveThread = new Thread((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), net, AccessTools.Method(typeof(ZNet), "SaveWorldThread")));
            net.m_saveThread.Start();
            // The next PrepareSave merges the chunks dirtied during the spread.
            s_mergePending = true;
            s_test?.SaveStarted(net, net.m_saveThread);

            Plugin.Log.LogInfo(
                string.Format("[OblaLin] [SavePath] world snapshot spread over {0} frames: {1:0} ms main thread in all, worst frame {2:0.0} ms, {3:N0} objects in {4} chunk(s); ",
                    s_frames, s_mainMs, s_worstMs, objects, chunks.Count)
                + string.Format("{0} chunk(s) joined because an object crossed into or out of them ({1} in regions empty at plan time), {2} object(s) copied on arrival in an already-cut chunk",
                    c_joined, c_newChunks, c_moved)
                + (skew >= 0 ? string.Format(", skew {0} id(s) vs an instant snapshot", skew) : "")
                + string.Format("; self-check PASSED: {0} crossing(s) checked{1} in {2:0.00} ms",
                    c_checkCrossings, s_crossingsCut ? string.Format(" (ledger full at {0}: partial)", MaxCrossings) : "", s_checkMs)
                + " (vanilla: the whole copy in one frame, 566 + 7,772 ms on today's rig)");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[OblaLin] [SavePath] spread snapshot failed at completion, vanilla save instead: " + e.Message);
            BackToNotSaving();
            RunVanilla(net);
        }
        finally
        {
            SystemResourceManager.PopIsInLoadingScreen();
            s_jobs.Clear(); s_plan.Clear(); s_cloned.Clear(); s_arrivals.Clear(); s_crossings.Clear();
            s_crossingsCut = false;
            c_newChunks = c_joined = c_moved = 0;
        }
    }

    // Ids an instant snapshot taken now would hold but the spread did not, and
    // the other way round.
    private static int MeasureSkew()
    {
        HashSet<ZDOID> now = new HashSet<ZDOID>();
        List<int> portals = Game.instance.PortalPrefabHash;
        // Collects the ids an instant snapshot would take over the same job regions, then counts
        // the ids in either set but not the other. For example, 3 ids only in the live grid and 2
        // only in s_cloned give a skew of 5.
        foreach (ChunkJob job in s_jobs)
        {
            if (job.Portal)
            {
                foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> sector in s_zm.m_portalObjects)
                    foreach (ZDO zdo in sector.Value) now.Add(zdo.m_uid);
                continue;
            }
            for (int y = job.ZoneY; y < job.ZoneY + job.Span; y++)
            {
                for (int x = job.ZoneX; x < job.ZoneX + job.Span; x++)
                {
                    List<ZDO> list = s_zm.m_objectsBySector[ZoneSystem.SectorToIndex(x, y).Sector];
                    if (list == null) continue;
                    foreach (ZDO zdo in list)
                        if (zdo.Persistent && !portals.Contains(zdo.GetPrefab())) now.Add(zdo.m_uid);
                }
            }
        }
        int skew = 0;
        foreach (ZDOID id in now) if (!s_cloned.Contains(id)) skew++;
        foreach (ZDOID id in s_cloned) if (!now.Contains(id)) skew++;
        return skew;
    }

    // ------------------- spread test -------------------

    private static string ExpectPath => Path.Combine(BepInEx.Paths.ConfigPath, "OblaLin_savespread_test.txt");

    /// <summary>
    /// Test harness state. Groups holds the marked objects by region letter and Expect the allowed
    /// count per marker. Cases holds the log lines of the moves made in this run.
    /// </summary>
    private sealed class SpreadTest
    {
        public bool Armed, Moved;
        public long NextMark = 1;
        public int Prefab;
        public readonly Dictionary<string, List<ZDO>> Groups = new();
        public readonly Dictionary<long, string> Expect = new();
        public readonly List<string> Cases = new();
        private static readonly string[] Names = { "A", "B", "C", "D", "E", "F", "G", "H" };

        /// <summary>
        /// Groups sit 45 degrees apart on an 8000 m ring, snapped to their zone position. For
        /// example, C is index 2, so the angle is pi / 2 and the point is (0, 8000).
        /// </summary>
        public static Vector3 Centre(string g)
        {
            float a = Array.IndexOf(Names, g) * (float)Math.PI * 2f / 8f;
            return ZoneSystem.GetZonePos(ZoneSystem.GetZone(new Vector3(Mathf.Cos(a) * 8000f, 0f, Mathf.Sin(a) * 8000f)));
        }
        /// <summary>
        /// Lays objects out on a grid 8 wide at 5 m spacing from -20 m. Index 10 lands at (-10, 0,
        /// -15) from the centre.
        /// </summary>
        public static Vector3 Pos(string g, int i) => Centre(g) + new Vector3(-20f + (i % 8) * 5f, 0f, -20f + (i / 8) * 5f);
        public static ZoneSystem.SectorIndex Sector(string g) => ZoneSystem.GetSectorIndex(Centre(g));

        // A marked persistent object in the group's region.
        public ZDO Create(string g)
        {
            List<ZDO> l = Groups[g];
            // The marker counter starts at 1, so 0 stays free to mean no marker in ReadMarker and
            // in the world scan.
            ZDO z = ZDOMan.instance.CreateNewZDO(Pos(g, l.Count), Prefab);
            z.SetPrefab(Prefab);
            z.Persistent = true;
            z.Set(s_markHash, NextMark++);
            l.Add(z);
            return z;
        }

        // empty (no planned chunk), clean (not in this save), uncut or cut.
        private static string State(ZoneSystem.SectorIndex s)
        {
            // Reads s_owner directly instead of calling JobFor, so asking about a sector never
            // creates a job.
            int o = s.Sector < (uint)s_owner.Length ? s_owner[s.Sector] : 0;
            if (o == 0) return "empty";
            ChunkJob j = s_plan[o - 1];
            if (!j.Cut) return j.InSave ? "uncut" : "clean";
            return "cut";
        }

        // One move: transfer the newest object of a group; the two chunks are
        // looked up BEFORE the move.
        private void Move(string name, string from, string to, string wantFrom, string wantTo)
        {
            // The object is taken from the end of the list, so the setup objects at index 0,
            // including the touched ones, stay in place.
            List<ZDO> f = Groups[from];
            if (f.Count == 0) { Cases.Add(name + ": NOT exercised (no object left in " + from + ")"); return; }
            ZDO z = f[f.Count - 1]; f.RemoveAt(f.Count - 1);
            // Both states are read before the position change, because moving the object makes its
            // chunks join the save.
            string a = State(Sector(from)), b = State(Sector(to));
            z.SetPosition(Pos(to, 10 + Groups[to].Count));
            Groups[to].Add(z);
            bool hit = a == wantFrom && b == wantTo;
            Cases.Add(name + ": marker " + z.GetLong(s_markHash, 0) + " " + from + "(" + a + ") -> " + to + "(" + b + ")"
                      + (hit ? " exercised" : " NOT the intended pairing (wanted " + wantFrom + " -> " + wantTo + "); still counted"));
        }

        // Runs once, as soon as exactly one of the chunks of A and C is cut
        // (one chunk is cut per frame while the test is armed).
        public void Step()
        {
            if (!Armed || Moved) return;
            // The lookups use JobFor, so a region with no planned chunk gets an owner job. A and C
            // are expected to be planned because run touched one object in each.
            ChunkJob a = JobFor(Sector("A")), c = JobFor(Sector("C"));
            if (a == c) { Moved = true; Cases.Add("A and C share one chunk: moves not exercised (pick a world without objects on the 8 km ring)"); return; }
            // Exactly one of the two chunks must be cut. The cut one becomes the cut group and the
            // other the uncut group for every move below.
            ChunkJob cutChunk = a.Cut && !c.Cut ? a : (c.Cut && !a.Cut ? c : null);
            if (cutChunk == null)
            {
                if (a.Cut && c.Cut) { Moved = true; Cases.Add("A and C were both cut before a step ran: moves not exercised"); }
                return;                              // retry next frame
            }
            Moved = true;
            string cutGroup = ReferenceEquals(cutChunk, a) ? "A" : "C", uncutGroup = ReferenceEquals(cutChunk, a) ? "C" : "A";
            Move("M1 clean->cut (case a)", "B", cutGroup, "clean", "cut");
            Move("M2 uncut->clean (case b)", uncutGroup, "D", "uncut", "clean");
            Move("M3 clean->empty", "F", "E", "clean", "empty");
            Move("M4 uncut->empty", uncutGroup, "G", "uncut", "empty");
            Move("M5 cut->uncut", cutGroup, uncutGroup, "cut", "uncut");
            Move("M6 cut->clean", cutGroup, "H", "cut", "clean");
            // Destroy in an uncut chunk: the marker may be found 0 or 1 times.
            List<ZDO> u = Groups[uncutGroup];
            if (u.Count > 0)
            {
                ZDO z = u[0]; u.RemoveAt(0); Expect[z.GetLong(s_markHash, 0)] = "0-1";
                ZDOMan.instance.DestroyZDO(z);
                Cases.Add("M7 destroy in " + uncutGroup + "(uncut): marker " + z.GetLong(s_markHash, 0) + " may be 0 or 1");
            }
            // Create in the cut chunk: the marker may be found 0 or 1 times.
            ZDO z2 = Create(cutGroup); Expect[z2.GetLong(s_markHash, 0)] = "0-1";
            Cases.Add("M8 create in " + cutGroup + "(cut): marker " + z2.GetLong(s_markHash, 0) + " may be 0 or 1");
        }

        // Logs the cases, writes the expectations and checks the chunk files
        // once the save thread ends.
        public void SaveStarted(ZNet net, Thread thread)
        {
            // Disarms at once, so the report runs once and later spreads cut at full speed.
            if (!Armed) return;
            Armed = false;
            foreach (string c in Cases) Plugin.Log.LogInfo("[OblaLin] [SaveSpreadTest] " + c);
            if (!Moved)
                Plugin.Log.LogWarning("[OblaLin] [SaveSpreadTest] the spread finished before any move ran: nothing was tested");
            try { File.WriteAllLines(ExpectPath, Expect.Select(kv => kv.Key + " " + kv.Value)); }
            catch (Exception e) { Plugin.Log.LogWarning("[OblaLin] [SaveSpreadTest] could not write " + ExpectPath + ": " + e.Message); }
            // Passes a copy of the expectations, so the check after the write does not see later
            // changes to the test.
            net.StartCoroutine(CheckFilesWhenWritten(net, thread, new Dictionary<long, string>(Expect)));
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class SpreadTestCommand
    {
        [HarmonyPostfix] private static void Postfix() => RegisterSpreadTest();
    }

    /// <summary>
    /// InitTerminal can run more than once, and the flag keeps the command from being registered
    /// twice.
    /// </summary>
    private static void RegisterSpreadTest()
    {
        if (s_testRegistered) return;
        s_testRegistered = true;
        new Terminal.ConsoleCommand("ff_savespread_test",
            "[OblaLin] THROWAWAY WORLDS ONLY: setup [prefab] | run | check | clean. Proves the spread world save writes every object into exactly one chunk file while objects cross chunk lines.",
            new Terminal.ConsoleEvent(RunSpreadTestCommand), true);
    }

    private static void RunSpreadTestCommand(Terminal.ConsoleEventArgs args)
    {
        string verb = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        ZNet net = ZNet.instance;
        // The test creates and destroys world objects, so it needs the server side of a loaded
        // world.
        if (net == null || !net.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            args.Context?.AddString("[OblaLin] host or single player, in a world");
            return;
        }
        switch (verb)
        {
            case "setup":
            {
                string prefabName = args.Length > 2 ? args[2] : "wood_pole";
                // The prefab is checked by its stable hash before any object is made.
                int prefab = prefabName.GetStableHashCode();
                if (ZNetScene.instance.GetPrefab(prefab) == null)
                {
                    args.Context?.AddString("[OblaLin] no prefab named " + prefabName);
                    return;
                }
                SpreadTest test = new SpreadTest { Prefab = prefab };
                foreach (string g in new[] { "A", "B", "C", "D", "E", "F", "G", "H" })
                    test.Groups[g] = new List<ZDO>();
                // Four marked objects each in A, B, C, D, F and H give 24 objects that must each
                // be found once. E and G start empty so moves can land in unplanned regions.
                foreach (string g in new[] { "A", "B", "C", "D", "F", "H" })
                    for (int i = 0; i < 4; i++)
                        test.Expect[test.Create(g).GetLong(s_markHash, 0L)] = "1";
                s_test = test;
                // A save right after setup writes the new objects, so at run time only the regions
                // that run changes are dirty.
                net.Save(true, false, false);
                args.Context?.AddString("[OblaLin] 24 marked objects in regions A B C D F H, saved. Wait a few seconds, then: ff_savespread_test run");
                return;
            }
            case "run":
            {
                if (s_test == null)
                {
                    args.Context?.AddString("[OblaLin] run setup first (same session)");
                    return;
                }
                if (s_spreading || (net.m_saveThread != null && net.m_saveThread.IsAlive))
                {
                    args.Context?.AddString("[OblaLin] a save is still running, try again in a moment");
                    return;
                }
                // Changing one value on an object in A and in C is meant to get both chunks into
                // the next save's plan as uncut chunks.
                foreach (string g in new[] { "A", "C" })
                {
                    ZDO zdo = s_test.Groups[g][0];
                    zdo.Set(s_touchHash, zdo.GetLong(s_touchHash, 0L) + 1L);
                }
                // Arming goes right before the save request, so the prefix starts a spread even if
                // the option is off.
                s_test.Armed = true;
                s_test.Moved = false;
                s_test.Cases.Clear();
                net.Save(false, false, false);
                args.Context?.AddString("[OblaLin] spread save started; read the log for [SaveSpreadTest] lines (cases, then PASS or FAIL)");
                return;
            }
            case "check":
            {
                if (!File.Exists(ExpectPath))
                {
                    args.Context?.AddString("[OblaLin] no expectation file; run setup and run first");
                    return;
                }
                // Lines that do not split into a marker and a value are skipped.
                Dictionary<long, string> expect = new Dictionary<long, string>();
                foreach (string line in File.ReadAllLines(ExpectPath))
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length == 2 && long.TryParse(parts[0], out long marker)) expect[marker] = parts[1];
                }
                Dictionary<long, int> counts = new Dictionary<long, int>();
                // Counts markers over every loaded object, so a doubled or lost object after
                // reloading the world shows up the same way as in the files.
                foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
                {
                    long marker = zdo.GetLong(s_markHash, 0L);
                    if (marker != 0L) counts[marker] = counts.TryGetValue(marker, out int n) ? n + 1 : 1;
                }
                Report("loaded world", counts, expect, string.Format("{0:N0} objects in the world", ZDOMan.instance.m_objectsByID.Count));
                args.Context?.AddString("[OblaLin] check written to the log ([SaveSpreadTest])");
                return;
            }
            case "clean":
            {
                int destroyed = 0;
                // Each marked object is made owned by this session before it is destroyed.
                long session = ZDOMan.GetSessionID();
                foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
                {
                    if (zdo.GetLong(s_markHash, 0L) != 0L)
                    {
                        zdo.SetOwner(session);
                        ZDOMan.instance.DestroyZDO(zdo);
                        destroyed++;
                    }
                }
                s_test = null;
                args.Context?.AddString(string.Format("[OblaLin] {0} marked object(s) destroyed; save to make it permanent", destroyed));
                return;
            }
            default:
                args.Context?.AddString("[OblaLin] ff_savespread_test setup [prefab] | run | check | clean");
                return;
        }
    }

    /// <summary>
    /// Polls the write thread once per frame without blocking. The chunk file names are gathered on
    /// the main thread and read on a background thread.
    /// </summary>
    private static IEnumerator CheckFilesWhenWritten(ZNet net, Thread thread, Dictionary<long, string> expect)
    {
        while (thread.IsAlive) yield return null;
        // Cloud worlds are not read back here, so the check is left to the check verb after a
        // reload.
        FileHelpers.FileSource src = ZNet.m_world.m_fileSource;
        if (FileSourceHelper.IsCloud(src))
        {
            Plugin.Log.LogWarning("[OblaLin] [SaveSpreadTest] cloud world: file check skipped, use 'check' after a reload");
            yield break;
        }
        string dir = ZNet.m_world.GetSaveDirectory(src);
        ChunkSaveMapping mapping = ZDOMan.instance.m_chunkSaveMapping;
        List<string> files = new List<string>();
        // Takes every mapped chunk, including chunks not written this save, so an object left
        // behind in an old file still counts as a duplicate.
        foreach (ZoneSystem.ChunkIndex chunk in mapping.Chunks.Keys)
        {
            string name = mapping.GetChunkFilename(chunk);
            if (!string.IsNullOrEmpty(name)) files.Add(dir + name);
        }
        new Thread(() =>
        {
            Dictionary<long, int> counts = new Dictionary<long, int>();
            int read = 0;
            int unreadable = 0;
            foreach (string file in files)
            {
                try
                {
                    using (SaveFileHelper.SaveReader reader = SaveFileHelper.CreateZPackageForReading(file, src))
                    {
                        ZPackage pkg = reader.Pkg;
                        // Each file starts with a version short and an object count. The count
                        // bounds the ReadMarker loop, and any read error marks the whole file
                        // unreadable.
                        Version.World version = (Version.World)pkg.ReadShort();
                        int count = pkg.ReadInt();
                        for (int i = 0; i < count; i++)
                        {
                            long marker = ReadMarker(pkg, version);
                            read++;
                            if (marker != 0L) counts[marker] = counts.TryGetValue(marker, out int n) ? n + 1 : 1;
                        }
                    }
                }
                catch (Exception e)
                {
                    unreadable++;
                    Plugin.Log.LogWarning("[OblaLin] [SaveSpreadTest] could not read " + Path.GetFileName(file) + ": " + e.Message);
                }
            }
            Report("chunk files of the spread save", counts, expect, string.Format("{0} files, {1:N0} objects read, {2} unreadable", files.Count, read, unreadable));
        }) { IsBackground = true, Name = "OblaLin save spread test" }.Start();
    }

    // Reads one saved object and returns its test marker (0 if none).
    private static long ReadMarker(ZPackage pkg, Version.World ver)
    {
        // Reads fields in exactly the order they are stored in a chunk file and discards all
        // except the long under s_markHash. One field read wrong shifts every later object in that
        // file. Version 40 selects the older or newer form of some fields.
        bool current = (int)ver >= 40;
        ushort flags = pkg.ReadUShort();
        if (!current) pkg.ReadVector2s();
        if ((flags & 8192) != 0) pkg.ReadVector2s();
        else pkg.ReadVector3();
        pkg.ReadInt();
        if ((flags & 4096) != 0)
        {
            if (current) pkg.ReadSmallRotation();
            else pkg.ReadVector3();
        }
        long marker = 0L;
        // An object whose flags have no bit among the low eight has no value tables, so no marker
        // can follow.
        if ((flags & 255) == 0) return 0L;
        if ((flags & 1) != 0)
        {
            pkg.ReadByte();
            pkg.ReadInt();
        }
        if ((flags & 2) != 0)
            for (int n = ZDO.ReadNumItems(pkg, ver); n > 0; n--) { pkg.ReadInt(); pkg.ReadSingle(); }
        if ((flags & 4) != 0)
            for (int n = ZDO.ReadNumItems(pkg, ver); n > 0; n--) { pkg.ReadInt(); pkg.ReadVector3(); }
        if ((flags & 8) != 0)
            for (int n = ZDO.ReadNumItems(pkg, ver); n > 0; n--) { pkg.ReadInt(); pkg.ReadQuaternion(); }
        if ((flags & 16) != 0)
            for (int n = ZDO.ReadNumItems(pkg, ver); n > 0; n--) { pkg.ReadInt(); pkg.ReadInt(); }
        if ((flags & 32) != 0)
        {
            for (int n = ZDO.ReadNumItems(pkg, ver); n > 0; n--)
            {
                int key = pkg.ReadInt();
                long value = pkg.ReadLong();
                if (key == s_markHash) marker = value;
            }
        }
        if ((flags & 64) != 0)
            for (int n = ZDO.ReadNumItems(pkg, ver); n > 0; n--) { pkg.ReadInt(); pkg.ReadString(); }
        if ((flags & 128) != 0)
            for (int n = ZDO.ReadNumItems(pkg, ver); n > 0; n--) { pkg.ReadInt(); pkg.ReadByteArray(); }
        return marker;
    }

    /// <summary>
    /// An expectation of 1 needs exactly one copy and 0-1 allows zero or one. Any marker found that
    /// the test never made is also a failure, so leftovers from an earlier run fail the check.
    /// </summary>
    private static void Report(string what, Dictionary<long, int> counts, Dictionary<long, string> expect, string extra)
    {
        int wrong = 0;
        foreach (KeyValuePair<long, string> entry in expect)
        {
            counts.TryGetValue(entry.Key, out int found);
            // A failed 0-1 expectation can only mean two or more copies. A failed 1 can mean
            // either, and the log suffix tells which.
            bool ok = entry.Value == "1" ? found == 1 : found <= 1;
            if (!ok)
            {
                wrong++;
                Plugin.Log.LogError(string.Format("[OblaLin] [SaveSpreadTest] FAIL marker {0}: found {1} time(s) in the {2}, expected {3}", entry.Key, found, what, entry.Value)
                    + (found >= 2 ? " (DOUBLED)" : " (LOST)"));
            }
        }
        foreach (KeyValuePair<long, int> entry in counts)
        {
            if (!expect.ContainsKey(entry.Key))
            {
                wrong++;
                Plugin.Log.LogError(string.Format("[OblaLin] [SaveSpreadTest] FAIL marker {0}: found {1} time(s) but this test never made it", entry.Key, entry.Value));
            }
        }
        if (wrong == 0)
        {
            Plugin.Log.LogInfo(string.Format("[OblaLin] [SaveSpreadTest] PASS: all {0} markers found the expected number of times in the {1} ({2})", expect.Count, what, extra));
            return;
        }
        Plugin.Log.LogError(string.Format("[OblaLin] [SaveSpreadTest] FAIL: {0} of {1} markers wrong in the {2} ({3})", wrong, expect.Count, what, extra));
    }

    // The timed autosave may wait for a quiet moment; the hold is bounded, so
    // the save still happens.
    [HarmonyPatch(typeof(Game), nameof(Game.UpdateSaving))]
    private static class QuietAutosavePatch
    {
        /// <summary>
        /// Holds the autosave by pinning the timer at the interval, so the save fires on the first
        /// quiet frame instead of waiting another full interval. With a 60 s hold at about 60 fps,
        /// the hold ends after roughly 3,600 deferred frames at most.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Game __instance, float dt)
        {
            // Reset when off, so toggling never keeps a stale hold.
            if (!On("quietsave", QuietAutosave)) { s_held = 0f; return true; }
            // Only the frame on which the timer would cross the interval is judged, and every
            // earlier frame runs the game's code unchanged.
            if (__instance.m_saveTimer + dt <= Game.m_saveInterval) return true;
            if (s_held >= QuietMaxHoldSeconds.Value || IsQuiet())
            {
                if (s_held > 0f)
                    Plugin.Log.LogInfo($"[OblaLin] [SavePath] autosave held {s_held:0.0} s for a quiet moment{(s_held >= QuietMaxHoldSeconds.Value ? " (hold limit reached, saving anyway)" : "")}");
                s_held = 0f;
                return true;
            }
            // The frame skips the game's update, including its timer increase, and the held time
            // grows by this frame's dt.
            __instance.m_saveTimer = Game.m_saveInterval;
            s_held += dt;
            return false;
        }
        /// <summary>
        /// Without a local player the save is never held. CanSwitchPVP stands in for the
        /// combat-cooldown condition in the config text.
        /// </summary>
        private static bool IsQuiet()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return true;
            if (p.InAttack() || p.IsStaggering() || p.IsTeleporting() || !p.CanSwitchPVP()) return false;
            return true;
        }
    }

    // ------------------- off-main-thread character save -------------------

    // Only one character job exists at a time; the owning Game's coroutine is
    // the watcher.

    private sealed class CharJob
    {
        public Game Game;
        public PlayerProfile Prof;
        public Thread Pack;
        public byte[] MapData;
        public Exception Err;
        public long PackTicks;
        public double MainMs;
        public System.Diagnostics.Stopwatch Sw;
    }

    // Every game exit path joins the character write, so a change saved just
    // before quitting is in the file the session closes on. The OnDestroy hook
    // covers a Game that dies without Shutdown.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class JoinOnShutdown
    {
        [HarmonyPrefix] private static void Prefix() => JoinCharacterWrite("shutdown");
    }

    [HarmonyPatch(typeof(Game), nameof(Game.OnDestroy))]
    private static class JoinOnDestroy
    {
        [HarmonyPrefix] private static void Prefix() => JoinCharacterWrite("Game destroyed");
    }

    [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
    private static class SavePlayerProfilePatch
    {
        /// <summary>
        /// Checks run from cheapest to most specific, and each one either passes the save to the
        /// game's code or, through Gate, does so with a one-time log line. Only when all pass does
        /// the save split across threads.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Game __instance, bool setLogoutPoint, bool isFromRpc, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, this one skips as well.
            if (!__runOriginal) return false;
            if (s_vanillaChar || !On("charsave", CharacterOffMain)) return true;
            if (VppReplaying()) return true;
            PlayerProfile prof = __instance.m_playerProfile;
            if (prof == null) return Gate("no profile");
            // A profile without a file name goes to the game's code without a log line.
            if (prof.m_filename == null) return true;
            if (FileSourceHelper.IsCloud(prof.m_fileSource)) return Gate("the character is stored in the cloud");
            if (FileHelpers.CloudStorageSupported)
                return Gate("the platform has a cloud save provider (FileHelpers.CloudStorageSupported; vanilla mounts it before every character save)");
            if (Minimap.instance == null) return Gate("no minimap");
            // Returns true so the game's own code sees the blocked-save flag and handles it.
            if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.CharacterSaveBlocked)) return true;
            if (prof.m_createBackupBeforeSaving)
                return Gate("the first save after loading makes vanilla's backup (PreSaveCloudChecksAndOperations)");
            if (!CharacterFormatMatches()) return true;
            // Rejects an RPC save during a hard save block, and returns false before the
            // loading-screen count is pushed.
            if (isFromRpc && ZNet.instance.HardSaveBlock()) return false;

            // Any earlier character save is finished first, so only one job and one writer exist
            // at a time.
            JoinCharacterWrite("previous character save still finished first");
            CharJob job = new CharJob { Game = __instance, Prof = prof, Sw = Stopwatch.StartNew() };
            // The timer is reset before the work starts, so the timed save does not trigger again
            // while this one is in progress.
            __instance.m_saveTimer = 0f;
            // Released in FinishCharacter's finally block, or in the catch below if the setup
            // throws.
            SystemResourceManager.PushIsInLoadingScreen();
            try
            {
                if (Player.m_localPlayer != null)
                {
                    prof.SavePlayerData(Player.m_localPlayer);
                    if (setLogoutPoint) prof.SaveLogoutPoint();
                    // Player data and the logout point are stored into the profile on the main
                    // thread before the map copy is taken.
                    job.Pack = StartMapPack(Minimap.instance, job);
                }
                s_charJob = job;
                // While shutting down there is no next frame to wait on, so the pack is joined and
                // the write is started at once.
                if (__instance.m_shuttingDown) FinishCharacter(job, "shutdown save");
                else __instance.StartCoroutine(WaitForPack(job));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[OblaLin] [SavePath] off-thread character save failed, vanilla save instead: " + e.Message);
                s_charJob = null;
                SystemResourceManager.PopIsInLoadingScreen();
                s_vanillaChar = true;
                // The flag lets this nested call pass the prefix and run the game's full save.
                try { __instance.SavePlayerProfile(setLogoutPoint, isFromRpc); }
                finally { s_vanillaChar = false; }
                return false;
            }
            return false;
        }
    }

    /// <summary>
    /// Completes a pending job, waits up to 15 s for the writer, then fires SavingFinished if a
    /// write had started. All three exit hooks and the next save go through here.
    /// </summary>
    private static void JoinCharacterWrite(string why)
    {
        if (s_charJob != null) FinishCharacter(s_charJob, why);
        Thread t = s_charThread;
        if (t != null && t.IsAlive)
        {
            var sw = Stopwatch.StartNew();
            t.Join(15000);
            Plugin.Log.LogDebug($"[OblaLin] [SavePath] waited {sw.ElapsedMilliseconds} ms for the character write ({why})");
        }
        s_charThread = null;
        RaiseSavingFinished();
    }

    /// <summary>
    /// The flag is cleared before invoking, so a listener that triggers another join does not fire
    /// the event twice.
    /// </summary>
    private static void RaiseSavingFinished()
    {
        if (!s_finishPending) return;
        s_finishPending = false;
        try { PlayerProfile.SavingFinished?.Invoke(); }
        catch (Exception e) { Plugin.Log.LogWarning("[OblaLin] [SavePath] a SavingFinished listener threw: " + e.Message); }
    }

    /// <summary>
    /// Started on the Game so SavingFinished fires when the writer ends even if nothing joins it.
    /// </summary>
    private static IEnumerator WaitForWrite()
    {
        while (s_charThread != null && s_charThread.IsAlive) yield return null;
        RaiseSavingFinished();
    }

    // The worker thread writes a package built on the main thread in the
    // vanilla layout, so the only thing a layout change could corrupt is the
    // file: this check runs once, before the first off-thread save. On
    // anything unfamiliar, the option stands down for the session and the
    // vanilla code runs.
    private static bool CharacterFormatMatches()
    {
        // The result is cached, so the instruction scan runs once per session.
        if (s_formatOk >= 0) return s_formatOk == 1;
        bool ok = false;
        try
        {
            // The constants any edit of the format has to change: format
            // version 47, 205 PlayerStatType values and the 53-key global
            // key loop bound.
            var orig = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(PlayerProfile), "SavePlayerToDisk"));
            var ints = new HashSet<int>();
            // Collects every 32-bit constant loaded by the game's SavePlayerToDisk.
            // BuildCharacterPackage writes the same three constants, so a game build that changes
            // them stands the option down.
            foreach (CodeInstruction il in orig) if (il.opcode == OpCodes.Ldc_I4 || il.opcode == OpCodes.Ldc_I4_S) ints.Add(Convert.ToInt32(il.operand));
            ok = ints.Contains(47) && ints.Contains(205) && ints.Contains(53);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("[OblaLin] [SavePath] character format check threw: " + e.Message);
        }
        s_formatOk = ok ? 1 : 0;
        if (!ok) Plugin.Log.LogWarning("[OblaLin] [SavePath] 'Character Save Off Main Thread' stays off: this game build's character file layout is not the one it was written for (version 47 / 205 stats / 53 keys). The vanilla save runs.");
        else Plugin.Log.LogDebug("[OblaLin] [SavePath] character format check passed (version 47, 205 stats, 53 global keys in SavePlayerToDisk)");
        return ok;
    }

    // ValPerfPatcher's own off-thread character save: while its replay is
    // pending, or when it owns the fix but cannot be inspected, the game's
    // save runs.
    private static FieldInfo s_vppReplay;
    /// <summary>
    /// -1 not looked up yet, 0 the other plugin's fix is off, 1 its replay field was found, 2 its
    /// fix is on but the field could not be read.
    /// </summary>
    private static int s_vppReplayState = -1;
    private static readonly HashSet<string> s_gatesSaid = new();

    /// <summary>
    /// In state 1 this save goes to the game's code only while the other plugin's replay field
    /// holds data. State 2 always sends saves to the game, and a failed read counts as replaying.
    /// </summary>
    private static bool VppReplaying()
    {
        if (s_vppReplayState < 0)
        {
            s_vppReplayState = 0;
            if (ValPerfPatcher.FixOn(VppCharSaveKey))
            {
                try
                {
                    if (Chainloader.PluginInfos.TryGetValue("valheimmods.ValPerfPatcher", out BepInEx.PluginInfo info) && info.Instance != null)
                    {
                        Type type = info.Instance.GetType().Assembly.GetType("ValPerfPatcher.MapSaveFix", false);
                        FieldInfo field = type == null ? null : AccessTools.DeclaredField(type, "_replayBytes");
                        if (field != null && field.IsStatic && field.FieldType == typeof(byte[])) s_vppReplay = field;
                    }
                }
                catch (Exception)
                {
                    s_vppReplay = null;
                }
                s_vppReplayState = s_vppReplay != null ? 1 : 2;
                if (s_vppReplayState == 1)
                    Plugin.Log.LogInfo("[OblaLin] [VPP compat] Character Save Off Main Thread: ValPerfPatcher's \"Base game: character save without the map freeze\" takes the timed and server saves; ours keeps the logout, sleep and save-command saves (never both on one save).");
                else
                    ValPerfPatcher.StandDown("Character Save Off Main Thread", VppCharSaveKey);
            }
        }
        if (s_vppReplayState == 2) return true;
        if (s_vppReplayState != 1) return false;
        try { return s_vppReplay.GetValue(null) != null; }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// HashSet.Add returns false for a reason already logged, so each reason is logged once per
    /// session.
    /// </summary>
    private static bool Gate(string why)
    {
        // Once per reason per session.
        if (s_gatesSaid.Add(why)) Plugin.Log.LogInfo("[OblaLin] [SavePath] 'Character Save Off Main Thread': this save runs the game's own way because " + why);
        return true;                       // true: let vanilla do THIS save
    }

    /// <summary>
    /// Stops waiting once another path has taken this job, so a job finished by a join is not
    /// finished a second time.
    /// </summary>
    private static IEnumerator WaitForPack(CharJob job)
    {
        while (s_charJob == job && job.Pack != null && job.Pack.IsAlive) yield return null;
        if (s_charJob == job) FinishCharacter(job, "pack done");
    }

    /// <summary>
    /// Joins the pack, stores the map, builds the package and hash on the main thread, and starts
    /// the writer. The s_charJob check makes sure only the first caller does this work.
    /// </summary>
    private static void FinishCharacter(CharJob job, string why)
    {
        if (s_charJob != job) return;
        s_charJob = null;
        PlayerProfile prof = job.Prof;
        try
        {
            // The main-thread stopwatch resumes here, so mainMs sums the time in the save frame
            // and in this frame.
            job.Sw.Start();
            if (job.Pack != null)
            {
                job.Pack.Join();
                // A packing error is rethrown into the catch below, which writes the file the
                // game's way.
                if (job.Err != null) throw job.Err;
                prof.SetMapData(job.MapData);
            }
            // SavingStarted fires before the body is built, and the matching SavingFinished fires
            // once the writer has ended.
            PlayerProfile.SavingStarted?.Invoke();
            byte[] body = BuildCharacterPackage(prof, out byte[] hash, Verify.Value);
            string folder = SaveSystem.GetCharacterFolderPath(prof.m_fileSource);
            string file = folder + prof.m_filename + ".fch";
            string oldFile = file + ".old";
            string newFile = file + ".new";
            FileHelpers.FileSource src = prof.m_fileSource;
            string name = prof.m_filename;
            DateTime now = DateTime.Now;
            double mainMs = job.Sw.Elapsed.TotalMilliseconds;
            double packMs = job.PackTicks * 1000d / Stopwatch.Frequency;
            // Everything the writer uses was captured above, so the thread does not read the
            // profile. It is a foreground thread, so the process does not exit before the write is
            // done.
            s_charThread = new Thread(() =>
            {
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                    // The file is written to a .new path first and replaces the old file only
                    // after a successful close, keeping the previous copy at .old.
                    FileWriter writer = new FileWriter(newFile, Splatform.CloudStorageFileGrouping.Character, FileHelpers.FileHelperType.Binary, src);
                    writer.m_binary.Write(body.Length);
                    writer.m_binary.Write(body);
                    writer.m_binary.Write(hash.Length);
                    writer.m_binary.Write(hash);
                    writer.Finish();
                    SaveSystem.InvalidateCache(SaveDataType.Character);
                    if (writer.Status == FileWriter.WriterStatus.CloseSucceeded)
                    {
                        FileHelpers.ReplaceOldFile(file, newFile, oldFile, Splatform.CloudStorageFileGrouping.Character, src);
                        SaveSystem.InvalidateCache(SaveDataType.Character);
                        ZNet.ConsiderAutoBackup(name, SaveDataType.Character, now);
                    }
                    else
                    {
                        Plugin.Log.LogError("[OblaLin] [SavePath] character write failed: " + writer.Status);
                    }
                    Plugin.Log.LogInfo(string.Format("[OblaLin] [SavePath] character saved ({0}): {1:0.0} ms main thread over two frames, {2:0} ms map packing + {3} ms hash/write on workers, {4:N0} bytes",
                        why, mainMs, packMs, sw.ElapsedMilliseconds, body.Length));
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[OblaLin] [SavePath] character write threw: " + ex);
                }
            }) { IsBackground = false, Name = "OblaLin character save" };
            s_charThread.Start();
            // Set after Start, so a join from this point on fires SavingFinished once the write
            // has ended.
            s_finishPending = true;
            // During shutdown no coroutine is started, and the shutdown join fires SavingFinished
            // instead.
            if (!job.Game.m_shuttingDown) job.Game.StartCoroutine(WaitForWrite());
        }
        catch (Exception e)
        {
            // A failure before the writer starts falls back to the profile's own Save with the
            // flag raised.
            Plugin.Log.LogWarning("[OblaLin] [SavePath] off-thread character save failed at the write step, vanilla file write instead: " + e.Message);
            s_vanillaChar = true;
            try { prof.Save(); }
            finally { s_vanillaChar = false; }
        }
        finally
        {
            // Releases the count pushed in the save prefix, whether the write started or fell
            // back.
            SystemResourceManager.PopIsInLoadingScreen();
        }
    }

    // Copies the map state on the main thread, packs it on a worker.
    private static Thread StartMapPack(Minimap map, CharJob job)
    {
        // The explored bits, the size, the public-position flag and the saved pins are copied
        // here, so the worker never reads the live minimap while the game changes it.
        BitArray explored = new BitArray(map.m_explored);
        BitArray others = new BitArray(map.m_exploredOthers);
        int size = map.m_textureSize;
        bool refPublic = ZNet.instance.IsReferencePositionPublic();
        List<(string, Vector3, int, bool, long, string)> pins = new List<(string, Vector3, int, bool, long, string)>();
        foreach (Minimap.PinData pin in map.m_pins)
        {
            if (pin.m_save)
                pins.Add((pin.m_name, pin.m_pos, (int)pin.m_type, pin.m_checked, pin.m_ownerID, pin.m_author.ToString()));
        }
        Thread thread = new Thread(() =>
        {
            long start = Stopwatch.GetTimestamp();
            try
            {
                ZPackage outer = new ZPackage();
                // The outer package takes the 8 first and then the compressed inner package, and
                // that byte array becomes the profile's map data.
                outer.Write(8);
                ZPackage inner = new ZPackage();
                inner.Write(size);
                // Writes one bool per explored bit, then one per bit explored by others, and pins
                // follow in the order they were copied.
                for (int i = 0; i < explored.Length; i++) inner.Write(explored[i]);
                for (int i = 0; i < others.Length; i++) inner.Write(others[i]);
                inner.Write(pins.Count);
                foreach ((string, Vector3, int, bool, long, string) pin in pins)
                {
                    inner.Write(pin.Item1);
                    inner.Write(pin.Item2);
                    inner.Write(pin.Item3);
                    inner.Write(pin.Item4);
                    inner.Write(pin.Item5);
                    inner.Write(pin.Item6);
                }
                inner.Write(refPublic);
                outer.WriteCompressed(inner);
                job.MapData = outer.GetArray();
            }
            catch (Exception e)
            {
                job.Err = e;
            }
            // Set on both success and failure, and read only after FinishCharacter has joined this
            // thread.
            job.PackTicks = Stopwatch.GetTimestamp() - start;
        }) { IsBackground = true, Name = "OblaLin map pack" };
        thread.Start();
        // Stops the main-thread clock once the worker is running. It resumes in FinishCharacter,
        // so the wait between frames is not counted.
        job.Sw.Stop();
        return thread;
    }

    /// <summary>
    /// Writes the character body field by field in the game's layout using the three constants
    /// CharacterFormatMatches checked, then hashes it with SHA-512. It also updates the
    /// played-seconds statistics and resets m_lastSaveLoad as a side effect.
    /// </summary>
    private static byte[] BuildCharacterPackage(PlayerProfile prof, out byte[] hash, bool verify)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(47);
        pkg.Write(205);
        pkg.Write(10);
        // Ten stat sets are written in index order. The difficulty index used below picks one of
        // these sets.
        for (int i = 0; i < 10; i++)
        {
            PlayerProfile.PlayerStats stats = prof.m_playerStats[i];
            for (int s = 0; s < 205; s++) pkg.Write(stats.m_stats[(PlayerStatType)s]);
            WriteDict(pkg, stats.m_knownWorlds);
            WriteDict(pkg, stats.m_knownWorldKeys);
            WriteDict(pkg, stats.m_knownCommands);
            pkg.Write(5);
            for (int e = 0; e < 5; e++) WriteDict(pkg, stats.m_enemyStats[e]);
            WriteDict(pkg, stats.m_itemPickupStats);
            WriteDict(pkg, stats.m_itemCraftStats);
            WriteDict(pkg, stats.m_pickableStats);
            WriteDict(pkg, stats.m_foodEatenStats);
            WriteDict(pkg, stats.m_piecesPlacedStats);
        }
        pkg.Write(prof.m_firstSpawn);
        pkg.Write(prof.m_worldData.Count);
        foreach (KeyValuePair<long, PlayerProfile.WorldPlayerData> entry in prof.m_worldData)
        {
            PlayerProfile.WorldPlayerData data = entry.Value;
            pkg.Write(entry.Key);
            pkg.Write(data.m_haveCustomSpawnPoint);
            pkg.Write(data.m_spawnPoint);
            pkg.Write(data.m_haveLogoutPoint);
            pkg.Write(data.m_logoutPoint);
            pkg.Write(data.m_haveDeathPoint);
            pkg.Write(data.m_deathPoint);
            pkg.Write(data.m_homePoint);
            pkg.Write(data.m_mapData != null);
            if (data.m_mapData != null) pkg.Write(data.m_mapData);
        }
        pkg.Write(prof.m_playerName);
        pkg.Write(prof.m_playerID);
        pkg.Write(prof.m_startSeed);
        // The seconds since the last save or load are taken before the clock is reset. For
        // example, a save 90.7 s after loading adds 90 s to the world and key entries.
        int seconds = (int)(DateTime.Now - prof.m_lastSaveLoad).TotalSeconds;
        prof.m_lastSaveLoad = DateTime.Now;
        pkg.Write(prof.m_usedCheats);
        pkg.Write(new DateTimeOffset(prof.m_dateCreated).ToUnixTimeSeconds());
        // Statistics are updated only in a world. Each known world and each global key entry is
        // credited both to set 0 and to the current difficulty set.
        if (ZNet.instance != null && ZoneSystem.instance != null && ZNet.World != null)
        {
            int difficulty = Achievements.GetCurrentAchievementDifficultyIndex();
            string world = ZNet.instance.GetWorldName();
            Utils.IncrementOrSet(prof.m_playerStats[0].m_knownWorlds, world, seconds);
            Utils.IncrementOrSet(prof.m_playerStats[difficulty].m_knownWorlds, world, seconds);
            for (int k = 0; k < 53; k++)
            {
                GlobalKeys key = (GlobalKeys)k;
                string entry = ZoneSystem.instance.GetGlobalKey(key, out string value)
                    ? key.ToString().ToLower() + " " + value
                    : key.ToString().ToLower() + " default";
                Utils.IncrementOrSet(prof.m_playerStats[0].m_knownWorldKeys, entry, seconds);
                Utils.IncrementOrSet(prof.m_playerStats[difficulty].m_knownWorldKeys, entry, seconds);
            }
        }
        if (prof.m_playerData != null)
        {
            pkg.Write(true);
            pkg.Write(prof.m_playerData);
        }
        else
        {
            pkg.Write(false);
        }
        byte[] body = pkg.GetArray();
        // The hash covers only the body. The writer stores it after the body, each with its length
        // first.
        hash = SHA512.Create().ComputeHash(body);
        if (verify) VerifyCharacterBytes(prof, body);
        return body;
    }

    /// <summary>
    /// Writes the count, then key and value pairs in the dictionary's enumeration order.
    /// </summary>
    private static void WriteDict(ZPackage pkg, Dictionary<string, float> d)
    {
        pkg.Write(d.Count);
        foreach (KeyValuePair<string, float> entry in d)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
    }

    // Runs the vanilla write and compares its body with ours.
    private static void VerifyCharacterBytes(PlayerProfile prof, byte[] ours)
    {
        // Runs the game's SavePlayerToDisk, which writes the file on the main thread, then reads
        // back the length-prefixed body and finds the first byte that differs. If one body is a
        // prefix of the other, for example 100 against 101 identical bytes, the difference is
        // reported at byte 100.
        try
        {
            string file = SaveSystem.GetCharacterFolderPath(prof.m_fileSource) + prof.m_filename + ".fch";
            s_vanillaChar = true;
            try { AccessTools.Method(typeof(PlayerProfile), "SavePlayerToDisk").Invoke(prof, null); }
            finally { s_vanillaChar = false; }
            using (BinaryReader reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(file))))
            {
                int length = reader.ReadInt32();
                byte[] vanilla = reader.ReadBytes(length);
                int diff = -1;
                int common = Math.Min(vanilla.Length, ours.Length);
                for (int i = 0; i < common; i++)
                {
                    if (vanilla[i] != ours[i]) { diff = i; break; }
                }
                if (diff < 0 && vanilla.Length != ours.Length) diff = common;
                Plugin.Log.LogInfo(diff < 0
                    ? string.Format("[OblaLin] [SavePath] character verify: {0:N0} bytes identical to the vanilla-built file", ours.Length)
                    : string.Format("[OblaLin] [SavePath] character verify: differs from the vanilla-built file at byte {0:N0} (ours {1:N0}, vanilla {2:N0}; the played-seconds stats may legitimately differ by one second)", diff, ours.Length, vanilla.Length));
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[OblaLin] [SavePath] character verify failed: " + e.Message);
        }
    }
}
