/*
 * Reduces the main-thread cost of the game's creature pathfinding through Harmony patches on its
 * Pathfinding class. BuildTile is rewritten so its bake call goes through MaybeUpdate, and its new
 * source and markup lists come from reused static lists; its prefix records which tile is being
 * built so MaybeUpdate can look up that tile's last source hash. A global terrain revision, bumped
 * on every collision rebuild, is mixed into each tile hash. GetPath is rewritten so its corner
 * reads go through Corners. Counters gathered along the way are logged at most every 30 s by
 * Census, and tile records and lists are cleared when the scene shuts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace OblaLin.Fixes
{
    // Cuts the cost of creature pathfinding: a path map tile is rebuilt only when something in it
    // changed (or the skip ceiling ran out), path corners are read without garbage, and the build
    // lists are reused. The three toggles are here so `navtiles|pathcorners|navlists` can turn one
    // off at run time.
    internal static class Pathing
    {
        internal static ConfigEntry<bool> TilesOnlyWhenChanged;
        internal static ConfigEntry<bool> CornersNoGarbage;
        internal static ConfigEntry<bool> BuildListsReused;
        /// <summary>
        /// Read on every MaybeUpdate comparison, so a changed value applies to the next build; the
        /// range keeps the forced rebuild interval between 10 and 300 seconds.
        /// </summary>
        internal static ConfigEntry<int> MaxSkipSeconds;
        internal static ConfigEntry<bool> NavmeshCensus;
        internal static ConfigEntry<bool> EdgeLinksMerged;
        internal static ConfigEntry<bool> EdgeLinksPerFloor;
        internal static ConfigEntry<bool> PathProbe;
        internal static ConfigEntry<string> PathProbeCentre;
        internal static ConfigEntry<bool> SkipUnreadable;

        /// <summary>
        /// Binds all the settings. DropUnreadable and Census null-check the entries they read, so
        /// calls made before Bind treat those settings as off.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            TilesOnlyWhenChanged = c.Bind("Performance", "Navmesh Tiles Rebuilt Only When Changed", true,
                "Creature path maps are rebuilt only when something in that 32 m area actually changed (a piece, a tree, a rock, the terrain), instead of every 5 seconds while creatures walk there. Same paths.");
            MaxSkipSeconds = c.Bind("Performance", "Navmesh Tile Max Skip Seconds", 60,
                new ConfigDescription("A path map tile is rebuilt at least this often even when nothing seems to have changed.",
                    new AcceptableValueRange<int>(10, 300)));
            CornersNoGarbage = c.Bind("Performance", "Path Corners Without Garbage", true,
                "Each path request stops allocating four copies of its corner list. Same paths.");
            BuildListsReused = c.Bind("Performance", "Navmesh Build Lists Reused", true,
                "Path map rebuilds reuse their collector lists instead of allocating new ones each time. Same maps.");
            NavmeshCensus = c.Bind("Debugging", "Navmesh Census", false,
                "Every 30 s while creatures path, one Info line: how many creature path-map tiles, built tiles and edge links the game holds (per creature type) against Unity's limit of 65535 links. Read-only, for finding 'Failed to allocate NavMeshLink'.");
            EdgeLinksMerged = c.Bind("Performance", "Navmesh Edge Links Merged", false,
                "Where two creature path-map tiles meet, the game adds one link per metre of edge. Runs of level ground become one wide link instead (only where every metre has exactly one floor and the ground stays within the creature's climb, at most 8 m). Same paths, far fewer links. Stands down if another mod patches the game's link code.");
            EdgeLinksPerFloor = c.Bind("Performance", "Navmesh Edge Links Merged Per Floor", false,
                "Needs 'Navmesh Edge Links Merged'. Where an edge has more than one floor (ground and a roof, a rock top, the water surface), each floor's level run becomes its own wide link instead of one link per metre. Same climb and 8 m limits.");
            PathProbe = c.Bind("Debugging", "Navmesh Path Probe", false,
                "Every 30 s, 8 fixed start/end pairs round the probe centre are pathed for Humanoid, TrollSize and HorseSize; one Info line per creature type with each path's status, corner count, length and a hash of its corners. Keeps the probed tiles alive like a walking creature would. For tests only.");
            PathProbeCentre = c.Bind("Debugging", "Navmesh Path Probe Centre", "",
                "World x,z the probe pairs sit round, e.g. -512,-1792. Empty = the first player position seen.");
            SkipUnreadable = c.Bind("Performance", "Navmesh Skips Unreadable Meshes Quietly", false,
                "Meshes the game cannot read are left out of path map rebuilds before Unity sees them. Unity skips them anyway, but writes a warning with a full stack trace each time (up to half a second in one frame). Same path maps, no warning, no stall.");
        }

        // Unreadable-mesh sources left out so far.
        private static int c_unreadableDropped;

        // Mesh sources Unity cannot read are left out before the build; each such mesh is named
        // once in the log so it can be fixed at the source.
        private static readonly Dictionary<int, bool> s_readable = new Dictionary<int, bool>();
        private static readonly HashSet<int> s_namedOwner = new HashSet<int>();
        /// <summary>
        /// Walks the list backwards so RemoveAt only shifts entries already visited. For example,
        /// with five sources and index 3 unreadable, index 3 is removed and indices 0 to 2 are
        /// still checked at their old positions.
        /// </summary>
        private static void DropUnreadable(List<NavMeshBuildSource> sources)
        {
            if (sources == null || sources.Count == 0 || SkipUnreadable == null || !SkipUnreadable.Value) return;
            for (int i = sources.Count - 1; i >= 0; i--)
            {
                NavMeshBuildSource s = sources[i];
                // Only mesh-shaped sources carry a Mesh as sourceObject; terrain, box and other
                // shapes pass through untouched.
                if (s.shape != NavMeshBuildSourceShape.Mesh) continue;
                Mesh m = s.sourceObject as Mesh;
                if (m == null) continue;
                int id = m.GetInstanceID();
                bool readable;
                // isReadable is looked up once per mesh instance ID and cached; after a cache
                // clear, meshes are simply queried again.
                if (!s_readable.TryGetValue(id, out readable))
                {
                    readable = m.isReadable;
                    // Bounded like s_records.
                    if (s_readable.Count > RecordCap) s_readable.Clear();
                    s_readable[id] = readable;
                }
                if (readable) continue;
                sources.RemoveAt(i);
                c_unreadableDropped++;
                // HashSet.Add returns false for an ID already named, and nothing in this class
                // clears s_namedOwner, so each mesh is logged at most once per process.
                if (s_namedOwner.Add(id))
                {
                    // Sources without a component still get a log line, with placeholder owner and
                    // root names.
                    string owner = s.component != null ? s.component.gameObject.name : "(no component)";
                    string root = s.component != null ? s.component.transform.root.name : "";
                    Plugin.Log.LogInfo("[OblaLin] [Pathing] unreadable navmesh source left out (Unity would skip it with a warning + stack trace): mesh '" + m.name + "' on '" + owner + "' (root '" + root + "'); fix at source: mark the mesh Read/Write or keep it off the nav layers. Logged once per mesh.");
                }
            }
        }

        /// <summary>
        /// These properties are evaluated on every access, so the run-time switch is picked up on
        /// the next build or path read without repatching.
        /// </summary>
        internal static bool TilesOn { get { return PerfAbCommand.On("navtiles", TilesOnlyWhenChanged); } }
        internal static bool CornersOn { get { return PerfAbCommand.On("pathcorners", CornersNoGarbage); } }
        internal static bool ListsOn { get { return PerfAbCommand.On("navlists", BuildListsReused); } }

        // ------------------------------------------------------------------ accounting

        private static int c_getPath, c_havePath, c_cornerReads;
        private static int c_buildsReal, c_buildsSkipped, c_buildsForced, c_buildsFirst;
        private static int c_terrainRevs;
        private static double c_collectMs, c_landMs, c_hashMs;
        private static int c_collectN, c_landN;
        /// <summary>
        /// Starts at zero, so the first Census call passes the time check and sets the next report
        /// 30 s ahead.
        /// </summary>
        private static float s_nextLog;
        /// <summary>
        /// Each feature writes its "on" line once, the first time it actually runs.
        /// </summary>
        private static bool s_saidTiles, s_saidCorners, s_saidLists;

        // Per agent type counts of tiles, built tiles and links.
        private static readonly int[] s_tAll = new int[16];
        private static readonly int[] s_tBuilt = new int[16];
        private static readonly int[] s_tLinks = new int[16];
        private static readonly StringBuilder s_tsb = new StringBuilder(512);

        /// <summary>
        /// Called from the GetPath prefix and from skipped builds, and rate-limited to one report
        /// per 30 s of unscaled time. A window with no path requests and no builds returns before
        /// the reset, so its counters (terrain edits, landing times) carry into the next window.
        /// </summary>
        private static void Census()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            s_nextLog = now + 30f;
            if (c_getPath + c_buildsReal + c_buildsSkipped == 0) return;
            // The saving is estimated as skipped builds times the mean landing cost: for example,
            // 12 skips at 0.8 ms mean is reported as 9.6 ms.
            double landMean = c_landN > 0 ? c_landMs / c_landN : 0;
            if (FfLog.DebugOn)
            {
                Plugin.Log.LogDebug(string.Format(
                    "[OblaLin] [Pathing] last 30 s: path requests {0} ({1} HavePath), corner reads without garbage {2}; tile builds {3} real ({4} first-time, {5} forced by the {6} s ceiling) / {7} skipped as unchanged; terrain edits seen {8}; main-thread ms per build: collect {9:0.00} + landing (links + add) {10:0.00}; hash {11:0.000}; est. ms saved by skips {12:0.0} (landing only; the bake ran off-thread)",
                    c_getPath, c_havePath, c_cornerReads,
                    c_buildsReal, c_buildsFirst, c_buildsForced, MaxSkipSeconds.Value, c_buildsSkipped,
                    c_terrainRevs,
                    c_collectN > 0 ? c_collectMs / c_collectN : 0, landMean,
                    c_collectN > 0 ? c_hashMs / c_collectN : 0,
                    c_buildsSkipped * landMean));
            }
            // Per agent type tile counts against Unity's link ceiling: at Info with the census
            // setting on, otherwise at Debug.
            bool census = NavmeshCensus != null && NavmeshCensus.Value;
            if (census || FfLog.DebugOn) TileCensus(census);
            c_buildsReal = c_buildsSkipped = c_buildsForced = c_buildsFirst = c_terrainRevs = 0;
            c_getPath = c_havePath = c_cornerReads = 0;
            c_collectMs = c_landMs = c_hashMs = 0;
            c_collectN = c_landN = 0;
        }

        /// <summary>
        /// Counts every tile in the game's tile map, adds its two link lists, and treats a valid
        /// m_instance as built. Links queued for removal are added to the live links because both
        /// count against the limit: for example, 3000 live plus 200 queued is reported as 3200 of
        /// 65535.
        /// </summary>
        private static void TileCensus(bool info)
        {
            Pathfinding pf = Pathfinding.instance;
            if (pf == null || pf.m_tiles == null) return;
            Array.Clear(s_tAll, 0, 16);
            Array.Clear(s_tBuilt, 0, 16);
            Array.Clear(s_tLinks, 0, 16);
            int tiles = 0, built = 0, links = 0;
            foreach (KeyValuePair<Vector3Int, Pathfinding.NavMeshTile> kv in pf.m_tiles)
            {
                Pathfinding.NavMeshTile t = kv.Value;
                if (t == null) continue;
                int ai = kv.Key.z;
                // Keys whose z is outside 0 to 15 are counted under slot 0 so the fixed arrays
                // never overflow.
                if (ai < 0 || ai > 15) ai = 0;
                int tl = (t.m_links1 != null ? t.m_links1.Count : 0) + (t.m_links2 != null ? t.m_links2.Count : 0);
                s_tAll[ai]++;
                tiles++;
                s_tLinks[ai] += tl;
                links += tl;
                if (t.m_instance.valid) { s_tBuilt[ai]++; built++; }
            }
            int rmLinks = pf.m_linkRemoveQueue != null ? pf.m_linkRemoveQueue.Count : 0;
            int rmTiles = pf.m_tileRemoveQueue != null ? pf.m_tileRemoveQueue.Count : 0;
            s_tsb.Clear();
            s_tsb.Append("[OblaLin] [Pathing] navmesh now: ").Append(tiles).Append(" tile(s), ")
                .Append(built).Append(" built, ").Append(links).Append(" live link(s) + ").Append(rmLinks)
                .Append(" queued for removal = ").Append(links + rmLinks).Append(" of Unity's 65535; ")
                .Append(rmTiles).Append(" tile(s) queued for removal; per agent type (tiles/built/links):");
            // The slot index is cast back to the agent type enum so each entry prints with its
            // name.
            for (int i = 0; i < 16; i++)
                if (s_tAll[i] > 0) s_tsb.Append(' ').Append((Pathfinding.AgentType)i).Append(' ').Append(s_tAll[i]).Append('/').Append(s_tBuilt[i]).Append('/').Append(s_tLinks[i]);
            // info==true (setting on) reaches the BepInEx console at the default level; the rest
            // stays Debug.
            if (info) Plugin.Log.LogInfo(s_tsb.ToString());
            else Plugin.Log.LogDebug(s_tsb.ToString());
        }

        // ------------------------------------------------------------------ terrain revision

        // Every terrain collision rebuild bumps the revision that is mixed into each tile hash, so
        // a terrain edit counts as a change. __runOriginal leaves out rebuilds a prefix cancelled.
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildCollisionMesh))]
        private static class TerrainRevision
        {
            [HarmonyPostfix]
            private static void Postfix(bool __runOriginal)
            {
                // __runOriginal is false when a prefix cancelled the rebuild, in which case no
                // terrain changed.
                if (!__runOriginal) return;
                // The revision is global, not per tile, so any terrain rebuild changes the hash of
                // every tile, and each tile's next build after it is a real one.
                s_terrainRev++;
                c_terrainRevs++;
            }
        }

        private static int s_terrainRev;

        // ------------------------------------------------------------------ unchanged-tile bake skip

        // The tile BuildTile is building while the UpdateNavMeshDataAsync call is intercepted.
        private static Vector3Int s_buildingTile;
        private static bool s_haveBuildingTile;

        /// <summary>
        /// Hash is the source hash from the last real build, DataId is the NavMeshData it baked
        /// into, and BuiltAt is the unscaled time it started.
        /// </summary>
        private struct TileRecord
        {
            public ulong Hash;
            public int DataId;
            public float BuiltAt;
        }

        /// <summary>
        /// Keyed by the same Vector3Int tile key as the game's tile map, so each agent type's tile
        /// has its own record.
        /// </summary>
        private static readonly Dictionary<Vector3Int, TileRecord> s_records =
            new Dictionary<Vector3Int, TileRecord>(256);
        private static readonly Stopwatch s_watch = new Stopwatch();
        // The bits of a float through an explicit-layout overlay.
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] private float m_f;
            [FieldOffset(0)] private int m_i;
            /// <summary>
            /// m_i is assigned first so the struct is fully assigned before it is read; writing m_f
            /// then overwrites all four bytes. Bits are compared exactly, so 0f and -0f hash
            /// differently.
            /// </summary>
            internal static int Of(float f) { FloatBits fb; fb.m_i = 0; fb.m_f = f; return fb.m_i; }
        }

        /// <summary>
        /// XOR then multiply, as in FNV-1a, followed by an xor-shift that feeds high product bits
        /// back into the low bits.
        /// </summary>
        private static ulong Mix(ulong h, ulong v)
        {
            h ^= v;
            h *= 1099511628211UL; // FNV-1a prime
            h ^= h >> 29;         // finisher so low-bit-biased fields still spread
            return h;
        }

        /// <summary>
        /// Identity enters by instance ID only, together with shape, area, all 16 transform entries
        /// and size. A moved, resized, replaced or re-layered source therefore changes the hash.
        /// </summary>
        private static ulong HashSource(in NavMeshBuildSource s)
        {
            ulong h = 14695981039346656037UL; // FNV offset basis
            // A missing object hashes as ID 0. The cast keeps the ID's 32 bits, which then widen
            // to ulong.
            h = Mix(h, (uint)(s.sourceObject != null ? s.sourceObject.GetInstanceID() : 0));
            h = Mix(h, (uint)(s.component != null ? s.component.GetInstanceID() : 0));
            h = Mix(h, (uint)s.shape);
            h = Mix(h, (uint)s.area);
            Matrix4x4 m = s.transform;
            for (int i = 0; i < 16; i++) h = Mix(h, (uint)FloatBits.Of(m[i]));
            Vector3 size = s.size;
            h = Mix(h, (uint)FloatBits.Of(size.x));
            h = Mix(h, (uint)FloatBits.Of(size.y));
            h = Mix(h, (uint)FloatBits.Of(size.z));
            return h;
        }

        /// <summary>
        /// Reordering the list does not change the result: [A, B] and [B, A] give the same xor and
        /// sum. The sum keeps duplicates visible where xor cancels; for example, two equal sources
        /// xor to 0 but still add twice.
        /// </summary>
        private static ulong HashSources(List<NavMeshBuildSource> sources)
        {
            // XOR and a multiplied sum fold the per-source hashes independent of their order; the
            // count and s_terrainRev are mixed in last.
            ulong xor = 0UL, sum = 0UL;
            for (int i = 0; i < sources.Count; i++)
            {
                NavMeshBuildSource src = sources[i];
                ulong sh = HashSource(in src);
                xor ^= sh;
                sum += sh * 11400714819323198485UL; // 64-bit golden-ratio (Fibonacci) multiplier
            }
            return Mix(Mix(Mix(xor, sum), (uint)sources.Count), (uint)s_terrainRev);
        }

        // Stands in for NavMeshBuilder.UpdateNavMeshDataAsync in BuildTile: returns null without
        // a bake when the tile's sources are unchanged since its last build into the same data and
        // that build is younger than the ceiling.
        public static AsyncOperation MaybeUpdate(NavMeshData data, NavMeshBuildSettings settings,
            List<NavMeshBuildSource> sources, Bounds bounds)
        {
            // Unreadable meshes are removed whether or not the skip is on, so the plain bake below
            // also sees the filtered list.
            DropUnreadable(sources);
            // With the toggle off, no data, or no tile captured, this behaves exactly like the
            // original call.
            if (!TilesOn || data == null || !s_haveBuildingTile)
                return NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, bounds);
            if (!s_saidTiles)
            {
                s_saidTiles = true;
                Plugin.Log.LogInfo("[OblaLin] [Pathing] navmesh tiles rebuilt only when changed: on");
            }
            s_watch.Restart();
            ulong hash = HashSources(sources);
            s_watch.Stop();
            c_hashMs += s_watch.Elapsed.TotalMilliseconds;
            // A tile whose NavMeshData was replaced gets a new instance ID, so its old record no
            // longer matches and the tile bakes.
            int dataId = data.GetInstanceID();
            float now = Time.unscaledTime;
            TileRecord rec;
            if (s_records.TryGetValue(s_buildingTile, out rec))
            {
                // Skip only when the data is the one this tile last built into, the sources hash
                // the same, and that build is fresher than the ceiling.
                if (rec.DataId == dataId && rec.Hash == hash && now - rec.BuiltAt < MaxSkipSeconds.Value)
                {
                    c_buildsSkipped++;
                    Census();
                    // No bake is started, and the caller gets null instead of an AsyncOperation.
                    return null;
                }
                if (rec.DataId == dataId && rec.Hash == hash) c_buildsForced++;
            }
            else c_buildsFirst++;
            // Bounded: clearing costs at most one extra rebuild per tile.
            if (s_records.Count >= RecordCap) s_records.Clear();
            // The record is written before the bake starts, so BuiltAt is the request time.
            s_records[s_buildingTile] = new TileRecord { Hash = hash, DataId = dataId, BuiltAt = now };
            c_buildsReal++;
            return NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, bounds);
        }

        // ------------------------------------------------------------------ per-tile build lists

        // Reused collector lists for BuildTile: three source lists and one markup list.
        private static readonly List<NavMeshBuildSource> s_srcA = new List<NavMeshBuildSource>(256);
        private static readonly List<NavMeshBuildSource> s_srcB = new List<NavMeshBuildSource>(64);
        private static readonly List<NavMeshBuildSource> s_srcC = new List<NavMeshBuildSource>(64);
        private static readonly List<NavMeshBuildMarkup> s_marks = new List<NavMeshBuildMarkup>();
        /// <summary>
        /// Caps both s_records and s_readable; past it the whole map is dropped instead of evicting
        /// single entries.
        /// </summary>
        private const int RecordCap = 4096;

        /// <summary>
        /// Each getter clears and returns the same static list, so its contents are valid only
        /// until the next BuildTile. The transpiler hands out A, B and C in the order the original
        /// constructors appear. With the toggle off, a fresh list is returned, as in the unpatched
        /// method.
        /// </summary>
        public static List<NavMeshBuildSource> SourcesA()
        {
            if (!ListsOn) return new List<NavMeshBuildSource>();
            if (!s_saidLists)
            {
                s_saidLists = true;
                Plugin.Log.LogInfo("[OblaLin] [Pathing] navmesh build lists reused: on");
            }
            s_srcA.Clear();
            return s_srcA;
        }
        public static List<NavMeshBuildSource> SourcesB()
        {
            if (!ListsOn) return new List<NavMeshBuildSource>();
            s_srcB.Clear();
            return s_srcB;
        }
        public static List<NavMeshBuildSource> SourcesC()
        {
            if (!ListsOn) return new List<NavMeshBuildSource>();
            s_srcC.Clear();
            return s_srcC;
        }
        public static List<NavMeshBuildMarkup> Markups()
        {
            if (!ListsOn) return new List<NavMeshBuildMarkup>();
            s_marks.Clear();
            return s_marks;
        }

        // ------------------------------------------------------------------ corners without garbage

        // Stands in for the NavMeshPath.corners getter, which copies into a fresh array on every
        // read: corners are read into a reused buffer through GetCornersNonAlloc.
        private static Vector3[] s_cornerBuf = new Vector3[64];
        /// <summary>
        /// Holds lengths 0 to 64; slot 0 stays unused because zero corners return s_noCorners.
        /// Longer paths allocate a new array each read.
        /// </summary>
        private static readonly Vector3[][] s_cornersByLen = new Vector3[65][];
        private static readonly Vector3[] s_noCorners = new Vector3[0];

        /// <summary>
        /// The returned array is shared by every read of the same length, so its contents change on
        /// the next read of that length.
        /// </summary>
        public static Vector3[] Corners(NavMeshPath path)
        {
            if (!CornersOn) return path.corners;
            if (!s_saidCorners)
            {
                s_saidCorners = true;
                Plugin.Log.LogInfo("[OblaLin] [Pathing] path corners without garbage: on");
            }
            // GetCornersNonAlloc writes at most the buffer length, so a full buffer may mean
            // truncation. The buffer doubles and the read is retried: a 70-corner path reads 64,
            // then grows to 128 and reads 70.
            int n = path.GetCornersNonAlloc(s_cornerBuf);
            while (n >= s_cornerBuf.Length)
            {
                s_cornerBuf = new Vector3[s_cornerBuf.Length * 2];
                n = path.GetCornersNonAlloc(s_cornerBuf);
            }
            c_cornerReads++;
            if (n == 0) return s_noCorners;
            // One cached array per length keeps steady state at zero allocation.
            Vector3[] r = n < s_cornersByLen.Length
                ? (s_cornersByLen[n] ?? (s_cornersByLen[n] = new Vector3[n]))
                : new Vector3[n];
            Array.Copy(s_cornerBuf, r, n);
            return r;
        }

        // ------------------------------------------------------------------ build-landing cost

        // Times UpdateAsyncBuild on the calls where the pending build has finished, i.e. the
        // main-thread cost of landing a build.
        [HarmonyPatch(typeof(Pathfinding), "UpdateAsyncBuild")]
        private static class LandingCost
        {
            /// <summary>
            /// The prefix passes __state to the postfix so only calls that land a finished build
            /// are timed.
            /// </summary>
            private static readonly Stopwatch s_land = new Stopwatch();
            [HarmonyPrefix]
            private static void Prefix(Pathfinding __instance, out bool __state)
            {
                AsyncOperation op = __instance.m_buildOperation;
                // A null or unfinished operation leaves __state false, and the postfix records
                // nothing.
                __state = op != null && op.isDone;
                if (__state) s_land.Restart();
            }
            [HarmonyPostfix]
            private static void Postfix(bool __state)
            {
                if (!__state) return;
                s_land.Stop();
                c_landMs += s_land.Elapsed.TotalMilliseconds;
                c_landN++;
            }
        }

        // Forgets tile records and empties the reused lists when the scene shuts down.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        private static class ClearOnUnload
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // A new world starts with first-time builds. s_readable and s_namedOwner are not
                // cleared here.
                s_records.Clear();
                s_haveBuildingTile = false;
                s_srcA.Clear(); s_srcB.Clear(); s_srcC.Clear(); s_marks.Clear();
            }
        }

        // Transpiler: replace the UpdateNavMeshDataAsync call with MaybeUpdate (same
        // signature), and the new source and markup lists with the reused ones, but only when
        // exactly three source lists and one markup list are created.
        [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
        private static class BuildTilePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Pathfinding.NavMeshTile tile)
            {
                // The tile key read here becomes the s_records key for whichever MaybeUpdate call
                // happens during this build.
                s_buildingTile = tile.m_tile;
                s_haveBuildingTile = true;
                s_watch.Restart();
            }
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Clearing the flag keeps any later UpdateNavMeshDataAsync call outside BuildTile
                // on the plain path.
                s_haveBuildingTile = false;
                c_collectMs += s_watch.Elapsed.TotalMilliseconds;
                c_collectN++;
            }

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo target = AccessTools.Method(typeof(NavMeshBuilder), "UpdateNavMeshDataAsync",
                    new[] { typeof(NavMeshData), typeof(NavMeshBuildSettings), typeof(List<NavMeshBuildSource>), typeof(Bounds) });
                MethodInfo mine = AccessTools.Method(typeof(Pathing), nameof(MaybeUpdate));
                ConstructorInfo srcCtor = typeof(List<NavMeshBuildSource>).GetConstructor(Type.EmptyTypes);
                ConstructorInfo markCtor = typeof(List<NavMeshBuildMarkup>).GetConstructor(Type.EmptyTypes);
                MethodInfo[] srcLists = { AccessTools.Method(typeof(Pathing), nameof(SourcesA)),
                                          AccessTools.Method(typeof(Pathing), nameof(SourcesB)),
                                          AccessTools.Method(typeof(Pathing), nameof(SourcesC)) };
                MethodInfo markList = AccessTools.Method(typeof(Pathing), nameof(Markups));
                // The instructions are buffered so a first pass can count constructors before any
                // are replaced. Instructions are edited in place, so their labels and exception
                // blocks survive.
                var il = new List<CodeInstruction>(code);
                int updates = 0, srcs = 0, marks = 0;
                foreach (var i in il)
                    if (i.opcode == OpCodes.Newobj)
                    {
                        var c = i.operand as ConstructorInfo;
                        if (c != null) { if (c == srcCtor) srcs++; else if (c == markCtor) marks++; }
                    }
                // All or nothing: if the counts differ, every list constructor is kept, so no
                // reused list is ever mixed with a fresh one.
                bool listsOk = (srcs == 3 && marks == 1);
                int srcSeen = 0;
                foreach (var i in il)
                {
                    if (target != null && i.Calls(target))
                    {
                        // The target is a static method with the same parameters and return type,
                        // so the IL stack stays the same.
                        i.opcode = OpCodes.Call; // same arguments and return
                        i.operand = mine;
                        updates++;
                    }
                    else if (listsOk && i.opcode == OpCodes.Newobj)
                    {
                        var c = i.operand as ConstructorInfo;
                        // srcSeen never passes 2, because exactly three source constructors were
                        // counted.
                        if (c == srcCtor) { i.opcode = OpCodes.Call; i.operand = srcLists[srcSeen++]; }
                        else if (c == markCtor) { i.opcode = OpCodes.Call; i.operand = markList; }
                    }
                    yield return i;
                }
                // Reported once, when the patch is applied; a count other than one leaves every
                // bake call unchanged.
                if (updates != 1)
                    Plugin.Log.LogWarning(string.Format("[OblaLin] Pathfinding.BuildTile: expected 1 UpdateNavMeshDataAsync call, found {0}; 'Navmesh Tiles Rebuilt Only When Changed' is inactive", updates));
                else Plugin.Log.LogDebug("[OblaLin] Pathfinding.BuildTile: navmesh bake routed through the unchanged-tile check (key decides at run time)");
                if (!listsOk)
                    Plugin.Log.LogWarning(string.Format("[OblaLin] Pathfinding.BuildTile: expected 3 source lists and 1 markup list, found {0} and {1}; 'Navmesh Build Lists Reused' is inactive", srcs, marks));
                else Plugin.Log.LogDebug("[OblaLin] Pathfinding.BuildTile: collector lists routed through the reusable set (key decides at run time)");
            }
        }

        // ------------------------------------------------------------------ GetPath corner reads

        [HarmonyPatch(typeof(Pathfinding), "GetPath")]
        private static class GetPathPatch
        {
            [HarmonyPrefix]
            private static void Prefix(bool havePath)
            {
                c_getPath++;
                if (havePath) c_havePath++;
                Census();
            }

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo getter = AccessTools.PropertyGetter(typeof(NavMeshPath), "corners");
                MethodInfo mine = AccessTools.Method(typeof(Pathing), nameof(Corners));
                int swapped = 0;
                foreach (CodeInstruction i in code)
                {
                    // Every corners getter call is swapped. The path instance already on the stack
                    // as the getter's receiver becomes Corners' argument.
                    if (i.Calls(getter))
                    {
                        i.opcode = OpCodes.Call;
                        i.operand = mine;
                        swapped++;
                    }
                    yield return i;
                }
                // With no matches, GetPath runs unchanged and only the request counters in the
                // prefix still work.
                if (swapped == 0)
                    Plugin.Log.LogWarning("[OblaLin] Pathfinding.GetPath: no NavMeshPath.corners read found; 'Path Corners Without Garbage' is inactive");
                else Plugin.Log.LogDebug(string.Format("[OblaLin] Pathfinding.GetPath: {0} corner read(s) routed through GetCornersNonAlloc (key decides at run time)", swapped));
            }
        }
    }
}
