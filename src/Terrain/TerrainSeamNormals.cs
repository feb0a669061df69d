/*
 * Recomputes terrain tile vertex normals with central differences that read heights from the
 * neighbouring tiles past each border, so both sides of a seam get the same slope. The nested
 * Postfix either applies a tile at once or adds it to a queue that a DontDestroyOnLoad driver
 * drains in LateUpdate, nearest tile first, within a per-frame time budget. Each applied tile also
 * rebuilds the edge ring of its four neighbours, and once the budget is spent those go to a second
 * queue that waits at most a few frames. Tiles marked through MarkInteriorDone get only their edge
 * ring rebuilt. Static counters feed a once-a-minute log and a report after each zone crossing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
namespace OblaLin.Terrain
{
    // Recomputes terrain tile normals along the tile borders from the neighbouring tiles'
    // heights, so two adjacent tiles shade the same across their seam. Rebuilt tiles are
    // queued and drained in LateUpdate within a per-frame time budget.
    internal static partial class TerrainSeamNormals
    {
        /// <summary>
        /// Set after the first tile that completes in ApplyNow, so the "read across zone borders"
        /// line is logged once.
        /// </summary>
        private static bool s_logged;

        /// <summary>
        /// When true, Postfix calls ApplyNow synchronously; s_inDriver is then false, so neighbour
        /// edges are always rebuilt inline rather than deferred.
        /// </summary>
        internal static bool Immediate;

        /// <summary>
        /// Converted to Stopwatch ticks each frame; e.g. with a 10 MHz Stopwatch.Frequency, 1 ms is
        /// 10,000 ticks.
        /// </summary>
        internal const float FrameBudgetMs = 1f;

        /// <summary>
        /// Created lazily by the first Enqueue and then reused for the rest of the session.
        /// </summary>
        private static Driver s_driver;
        /// <summary>
        /// Per-minute counters, zeroed after the minute log is written.
        /// </summary>
        private static int s_doneTiles;
        private static int s_framesUsed;
        private static float s_maxFrameMs;

        /// <summary>
        /// The comparer cannot take extra arguments, so LateUpdateBody stores the reference
        /// position here just before sorting.
        /// </summary>
        private static Vector3 s_sortFrom;

        private static long s_searchesSaved;

        /// <summary>
        /// Tiles beyond the first drained in one frame, counted since the last zone crossing and
        /// shown in the crossing report.
        /// </summary>
        private static int s_crossSaved;

        /// <summary>
        /// Largest queue length seen at the start of a drain since the last crossing.
        /// </summary>
        private static int s_crossMaxQueue;

        // A neighbour edge deferred past the budget is built anyway once it has waited this many frames.
        private const int MaxEdgeAgeFrames = 3;
        /// <summary>
        /// Set only while LateUpdate runs the drain, so ApplyNow knows whether the frame budget
        /// applies when it reaches the neighbour edges.
        /// </summary>
        private static bool s_inDriver;
        private static long s_driverT0;
        private static long s_driverBudget;
        /// <summary>
        /// Edge-queue statistics for the minute log; all four are zeroed after it is written.
        /// </summary>
        private static int s_edgeDeferred;
        private static int s_edgeDone;
        private static int s_edgeForced;
        private static int s_edgeMaxAge;

        // Slowest single tile rebuild in the reporting window, split into normals, SetNormals and tangents.
        private static long s_worstRebuildTicks;
        private static long s_worstNormalsTicks, s_worstSetNormalsTicks, s_worstTangentsTicks;
        private static bool s_worstRebuildAll;
        private static Vector3 s_worstRebuildAt;

        private const float CrossingWindowSeconds = 2f;

        /// <summary>
        /// Last zone the local player stood in; s_haveZone is cleared while there is no player, so
        /// the first zone seen afterwards does not count as a crossing.
        /// </summary>
        private static Vector2s s_zone;
        private static bool s_haveZone;
        private static float s_crossWorstFrameMs;

        /// <summary>
        /// Snapshot taken at a crossing: worst crease-work frame, queue length and done total at
        /// the crossing, and the zone entered.
        /// </summary>
        private static float s_crossFixMs;
        private static int s_crossQueuedAtStart;
        private static long s_crossDoneAtStart;
        private static long s_totalDone;
        private static Vector2s s_crossZone;

        /// <summary>
        /// Tiles whose interior rebuild was skipped; ApplyNow also uses it as the sampling counter
        /// for interior checks.
        /// </summary>
        private static int s_interiorUsed;
        private static int s_interiorChecks;
        /// <summary>
        /// Never reset, unlike s_interiorChecks, so only the first three checks in a session run
        /// unconditionally.
        /// </summary>
        private static int s_interiorChecksTotal;
        private static int s_interiorDiffer;
        private static float s_interiorWorstDeg;
        private static string s_interiorFirst;

        /// <summary>
        /// Read both in Postfix and again when each queued tile is drained, so turning it off stops
        /// rebuilds while the queues still empty.
        /// </summary>
        internal static Func<bool> Enabled = () => true;

        internal static Action<string> LogDebug = _ => { };

        /// <summary>
        /// Reads the Heightmap's private m_meshFilter field; Drawable uses it to reach the tile's
        /// mesh.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Heightmap, MeshFilter> MeshFilterRef =
            HarmonyLib.AccessTools.FieldRefAccess<Heightmap, MeshFilter>("m_meshFilter");

        /// <summary>
        /// Shared scratch buffers, reused on every call to avoid allocation, so calls into this
        /// class must not overlap.
        /// </summary>
        private static readonly List<Heightmap> s_near = new List<Heightmap>();
        private static readonly List<Vector3> s_normals = new List<Vector3>();
        /// <summary>
        /// Indices 0 to 3 hold the -x, +x, -z and +z neighbours; Height picks from them by that
        /// fixed order.
        /// </summary>
        private static readonly Heightmap[] s_side = new Heightmap[4];
        private static readonly Vector3[] s_sides = new Vector3[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };

        /// <summary>
        /// The list keeps the order used for sorting and popping, and the set rejects duplicates;
        /// every add and remove touches both.
        /// </summary>
        private static readonly List<Heightmap> s_queue = new List<Heightmap>();
        private static readonly HashSet<Heightmap> s_queued = new HashSet<Heightmap>();
        /// <summary>
        /// Negative means the minute timer is not yet armed; the first drain arms it 60 seconds
        /// ahead.
        /// </summary>
        private static float s_nextQueueLog = -1f;

        /// <summary>
        /// Cached so RemoveAll does not allocate a delegate each frame; Unity's overloaded == also
        /// treats destroyed tiles as null.
        /// </summary>
        private static readonly Predicate<Heightmap> s_isNull = h => h == null;

        // Sorts the farthest tile to the front; the drain takes from the back, so the nearest tile goes first.
        private static readonly Comparison<Heightmap> s_farthestFirst = (first, second) =>
        {
            // Example: first at 10 units and second at 30 gives 900.CompareTo(100) > 0, so first
            // sorts after second and the far tile ends up in front.
            float secondDist = (second.transform.position - s_sortFrom).sqrMagnitude;
            return secondDist.CompareTo((first.transform.position - s_sortFrom).sqrMagnitude);
        };

        /// <summary>
        /// FIFO of neighbour edge rings deferred past the budget; entries are appended in frame
        /// order, so the front is always the oldest.
        /// </summary>
        private static readonly List<EdgeJob> s_edgeQueue = new List<EdgeJob>();
        private static readonly HashSet<Heightmap> s_edgeQueued = new HashSet<Heightmap>();

        /// <summary>
        /// Negative means no crossing window is open.
        /// </summary>
        private static float s_crossAt = -1f;

        /// <summary>
        /// Tiles whose interior normals were already written elsewhere; ApplyNow removes the mark
        /// when it uses it, so a mark covers one rebuild.
        /// </summary>
        private static readonly HashSet<Heightmap> s_interiorDone = new HashSet<Heightmap>();

        internal static Func<bool> VerifyInterior = () => false;

        internal static Func<bool> FastEdgeTangents = () => false;

        private static readonly List<Vector4> s_tangents = new List<Vector4>();

        private static readonly long[] s_ticks = new long[6];
        private static readonly int[] s_calls = new int[2];
        private static float s_nextSplitLog = -1f;

        /// <summary>
        /// Example: with Frequency 10,000,000 each tick is 0.1 us, so 25,000 worst ticks print as
        /// 2500 us.
        /// </summary>
        private static string WorstRebuildText()
        {
            if (s_worstRebuildTicks <= 0L)
            {
                return "none";
            }
            double usPerTick = 1e+06 / Stopwatch.Frequency;
            return string.Format("{0:0} us ({1} at {2:0},{3:0}: normals {4:0}, SetNormals {5:0}, tangents {6:0} us)",
                s_worstRebuildTicks * usPerTick,
                s_worstRebuildAll ? "whole tile" : "edge ring",
                s_worstRebuildAt.x,
                s_worstRebuildAt.z,
                s_worstNormalsTicks * usPerTick,
                s_worstSetNormalsTicks * usPerTick,
                s_worstTangentsTicks * usPerTick);
        }

        /// <summary>
        /// A neighbour that is already waiting keeps its original Since, so its age keeps growing
        /// toward the cap; only new entries count as deferred.
        /// </summary>
        private static void EnqueueEdge(Heightmap hm)
        {
            if (!s_edgeQueued.Add(hm))
            {
                return;
            }
            s_edgeQueue.Add(new EdgeJob { Hm = hm, Since = Time.frameCount });
            s_edgeDeferred++;
        }

        /// <summary>
        /// Walks the queue from the oldest job. Over budget, it stops at the first job younger than
        /// MaxEdgeAgeFrames; older jobs are built anyway and counted as forced. Example: budget
        /// spent at frame 103, a job from frame 100 (age 3) is built and a job from frame 102 (age
        /// 1) stops the walk. Since ages only fall toward the back, nothing later could qualify.
        /// Each job increments done, which counts toward the main loop's at-least-one-tile rule.
        /// </summary>
        private static void DrainEdges(ref int done)
        {
            int frame = Time.frameCount;
            int index = 0;
            for (; index < s_edgeQueue.Count; index++)
            {
                EdgeJob job = s_edgeQueue[index];
                int age = frame - job.Since;
                bool overBudget = Stopwatch.GetTimestamp() - s_driverT0 >= s_driverBudget;
                if (overBudget && age < MaxEdgeAgeFrames)
                {
                    break;
                }
                if (overBudget)
                {
                    s_edgeForced++;
                }
                if (age > s_edgeMaxAge)
                {
                    s_edgeMaxAge = age;
                }
                s_edgeQueued.Remove(job.Hm);
                // The tile may have been destroyed while waiting; such jobs, and jobs found while
                // disabled, are dropped without a rebuild.
                if (job.Hm != null && Enabled() && !OblaLin.Fixes.HaloSoft.Active)
                {
                    try
                    {
                        // False rebuilds only the border ring, because only its samples read the
                        // tile that changed.
                        Rebuild(job.Hm, false);
                    }
                    catch (Exception ex)
                    {
                        LogDebug("[OblaLin] terrain crease edge skipped: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
                s_edgeDone++;
                done++;
            }
            if (index > 0)
            {
                // The processed prefix is removed in one call after the loop, not item by item.
                s_edgeQueue.RemoveRange(0, index);
            }
        }

        /// <summary>
        /// Ignores null tiles and tiles already waiting, then creates on first use a driver object
        /// that survives scene loads.
        /// </summary>
        private static void Enqueue(Heightmap hm)
        {
            if (hm == null || !s_queued.Add(hm))
            {
                return;
            }
            s_queue.Add(hm);
            if (s_driver == null)
            {
                GameObject go = new GameObject("OblaLin_TerrainCreaseQueue");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_driver = go.AddComponent<Driver>();
            }
        }

        /// <summary>
        /// Runs every LateUpdate, even with empty queues. A zone change opens a window; each frame
        /// in it records the worst unscaled frame time, and after CrossingWindowSeconds the report
        /// is logged and the window closes. The window check comes before the zone check, so the
        /// crossing frame itself is not measured, and a new crossing inside an open window restarts
        /// the snapshot.
        /// </summary>
        private static void TrackCrossing()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                s_haveZone = false;
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (s_crossAt >= 0f)
            {
                s_crossWorstFrameMs = Mathf.Max(s_crossWorstFrameMs, Time.unscaledDeltaTime * 1000f);
                if (now - s_crossAt >= CrossingWindowSeconds)
                {
                    LogDebug(string.Format("[OblaLin] border crossing into zone {0},{1}: worst frame (all causes) {2:0.0} ms over {3:0} s; ",
                                 s_crossZone.x, s_crossZone.y, s_crossWorstFrameMs, CrossingWindowSeconds)
                             + string.Format("crease tiles {0} queued at the crossing, {1} fixed since, {2} waiting; OblaLin' own crease work worst {3:0.00} ms a frame (budget {4:0.0}); tiles {5} (largest queue), searches saved {6} (one sort a frame, 0.1.143)",
                                 s_crossQueuedAtStart, s_totalDone - s_crossDoneAtStart, s_queue.Count, s_crossFixMs, FrameBudgetMs, s_crossMaxQueue, s_crossSaved));
                    s_crossAt = -1f;
                }
            }
            Vector2s zone = ZoneSystem.GetZone(player.transform.position);
            if (s_haveZone && zone != s_zone)
            {
                s_crossAt = now;
                s_crossZone = zone;
                s_crossWorstFrameMs = 0f;
                s_crossFixMs = 0f;
                s_crossQueuedAtStart = s_queue.Count;
                s_crossDoneAtStart = s_totalDone;
                s_crossSaved = 0;
                s_crossMaxQueue = s_queue.Count;
            }
            s_zone = zone;
            s_haveZone = true;
        }

        /// <summary>
        /// Removing the mark makes the next ApplyNow rebuild the whole tile; the Count check skips
        /// hashing while the set is empty.
        /// </summary>
        internal static void ClearInterior(Heightmap hm)
        {
            if (hm != null && s_interiorDone.Count > 0)
            {
                s_interiorDone.Remove(hm);
            }
        }

        /// <summary>
        /// Past 4096 entries, destroyed tiles are pruned first, which bounds growth from tiles that
        /// are marked but never applied.
        /// </summary>
        internal static void MarkInteriorDone(Heightmap hm)
        {
            if (hm == null)
            {
                return;
            }
            if (s_interiorDone.Count > 4096)
            {
                s_interiorDone.RemoveWhere(h => h == null);
            }
            s_interiorDone.Add(hm);
        }

        /// <summary>
        /// Central difference of height over two grid steps. Example: hl = 2, hr = 0, s = 1 gives
        /// (1, 1, 0), normalised to about (0.707, 0.707, 0): the surface falls toward +x, so the
        /// normal leans that way. Rebuild uses the same formula with span 2s where both samples
        /// exist.
        /// </summary>
        internal static Vector3 InteriorNormal(float hl, float hr, float hd, float hu, float s)
        {
            return new Vector3((hl - hr) / (2f * s), 1f, (hd - hu) / (2f * s)).normalized;
        }

        /// <summary>
        /// Checks interior vertices only (1 to width-1 on each axis) against InteriorNormal, using
        /// Unity's approximate Vector3 equality. A tile with any difference counts once, and the
        /// first such tile's text is kept until the minute reset.
        /// </summary>
        private static void CheckInterior(Heightmap hm)
        {
            Mesh mesh;
            if (!Drawable(hm, out mesh))
            {
                return;
            }
            int width = hm.m_width;
            int side = width + 1;
            float scale = hm.m_scale;
            s_normals.Clear();
            mesh.GetNormals(s_normals);
            if (s_normals.Count != side * side)
            {
                return;
            }
            s_interiorChecks++;
            s_interiorChecksTotal++;
            int differing = 0;
            float worstDeg = 0f;
            for (int y = 1; y < width; y++)
            {
                for (int x = 1; x < width; x++)
                {
                    Vector3 expected = InteriorNormal(hm.GetHeight(x - 1, y), hm.GetHeight(x + 1, y), hm.GetHeight(x, y - 1), hm.GetHeight(x, y + 1), scale);
                    // The vertex grid is row-major with side = width + 1 per row; e.g. width 64
                    // gives 65 per row and 4225 vertices.
                    Vector3 actual = s_normals[y * side + x];
                    if (actual != expected)
                    {
                        differing++;
                        worstDeg = Mathf.Max(worstDeg, Vector3.Angle(actual, expected));
                    }
                }
            }
            if (differing > 0)
            {
                s_interiorDiffer++;
                s_interiorWorstDeg = Mathf.Max(s_interiorWorstDeg, worstDeg);
                if (s_interiorFirst == null)
                {
                    Vector3 pos = hm.transform.position;
                    s_interiorFirst = string.Format("tile at ({0:0}, {1:0}): {2} vertex normal(s), worst {3:0.0000} deg", pos.x, pos.z, differing, worstDeg);
                }
            }
        }

        /// <summary>
        /// Consumes the tile's interior mark, then rebuilds the whole tile or only its ring. The
        /// four neighbours' rings follow, since their border samples read this tile's heights.
        /// Inside the driver, once the budget is spent, they go to the edge queue; otherwise they
        /// are rebuilt inline. Exceptions are caught per tile so one failing tile does not stop the
        /// drain.
        /// </summary>
        private static void ApplyNow(Heightmap hm)
        {
            if (hm == null)
            {
                return;
            }
            try
            {
                bool interiorDone = s_interiorDone.Count > 0 && s_interiorDone.Remove(hm);
                if (interiorDone && VerifyInterior())
                {
                    // Runs for the first three checks in a session, then when the counter sits at
                    // a multiple of 50, read before the increment below.
                    if (s_interiorChecksTotal < 3 || s_interiorUsed % 50 == 0)
                    {
                        CheckInterior(hm);
                    }
                }
                if (interiorDone)
                {
                    s_interiorUsed++;
                }
                // If the tile cannot be rebuilt, its neighbours are left untouched.
                if (!Rebuild(hm, !interiorDone))
                {
                    return;
                }
                // Tile span in world units; e.g. width 64 and scale 1 place neighbour centres 64
                // units away on each axis.
                float size = hm.m_width * hm.m_scale;
                Vector3 pos = hm.transform.position;
                foreach (Vector3 dir in s_sides)
                {
                    Heightmap neighbour = Neighbour(hm, pos + dir * size);
                    if (neighbour == null)
                    {
                        continue;
                    }
                    if (s_inDriver && Stopwatch.GetTimestamp() - s_driverT0 >= s_driverBudget)
                    {
                        EnqueueEdge(neighbour);
                    }
                    else
                    {
                        Rebuild(neighbour, false);
                    }
                }
                if (!s_logged)
                {
                    s_logged = true;
                    LogDebug(string.Format("[OblaLin] terrain crease: tile normals now read across zone borders (first tile at {0:0},{1:0})", pos.x, pos.z));
                }
            }
            catch (Exception ex)
            {
                LogDebug("[OblaLin] terrain crease skipped on a tile: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// With all false, only vertices on the ring where x or y is 0 or width are recomputed;
        /// interior normals read from the mesh are written back unchanged. Neighbour heights come
        /// back relative to this tile's base height, so they compare directly with GetHeight.
        /// Returns false, changing nothing, when the tile is not drawable or its normal count does
        /// not match the grid.
        /// </summary>
        private static bool Rebuild(Heightmap hm, bool all)
        {
            Mesh mesh;
            if (!Drawable(hm, out mesh))
            {
                return false;
            }
            long start = Stopwatch.GetTimestamp();
            int width = hm.m_width;
            int side = width + 1;
            float scale = hm.m_scale;
            s_normals.Clear();
            mesh.GetNormals(s_normals);
            if (s_normals.Count != side * side)
            {
                return false;
            }
            // Corner of the grid with the tile centred on its transform: vertex (x, y) sits at
            // origin + (x*s, 0, y*s); e.g. width 64 and scale 1 put the origin at position - (32,
            // 0, 32).
            Vector3 origin = hm.transform.position + new Vector3(-width * scale * 0.5f, 0f, -width * scale * 0.5f);
            float baseY = hm.transform.position.y;
            float size = width * scale;
            Vector3 centre = hm.transform.position;
            // Filled before the loop because Height reads these slots for every off-grid sample.
            s_side[0] = Neighbour(hm, centre + Vector3.left * size);
            s_side[1] = Neighbour(hm, centre + Vector3.right * size);
            s_side[2] = Neighbour(hm, centre + Vector3.back * size);
            s_side[3] = Neighbour(hm, centre + Vector3.forward * size);
            for (int y = 0; y < side; y++)
            {
                for (int x = 0; x < side; x++)
                {
                    bool border = x == 0 || y == 0 || x == width || y == width;
                    if (!all && !border)
                    {
                        continue;
                    }
                    float hLeft = Height(hm, x - 1, y, origin, baseY, width, scale);
                    float hRight = Height(hm, x + 1, y, origin, baseY, width, scale);
                    float hDown = Height(hm, x, y - 1, origin, baseY, width, scale);
                    float hUp = Height(hm, x, y + 1, origin, baseY, width, scale);
                    float height = hm.GetHeight(x, y);
                    float spanX = 2f * scale;
                    float spanZ = 2f * scale;
                    // A missing sample falls back to a one-sided difference over one step.
                    // Example: at x = 0 with no left tile, hLeft becomes h(0) and spanX becomes s,
                    // giving (h(0) - h(1)) / s.
                    if (float.IsNaN(hLeft))
                    {
                        hLeft = height;
                        spanX = scale;
                    }
                    if (float.IsNaN(hRight))
                    {
                        hRight = height;
                        spanX = scale;
                    }
                    if (float.IsNaN(hDown))
                    {
                        hDown = height;
                        spanZ = scale;
                    }
                    if (float.IsNaN(hUp))
                    {
                        hUp = height;
                        spanZ = scale;
                    }
                    s_normals[y * side + x] = new Vector3((hLeft - hRight) / spanX, 1f, (hDown - hUp) / spanZ).normalized;
                }
            }
            long afterNormals = Stopwatch.GetTimestamp();
            mesh.SetNormals(s_normals);
            long afterSet = Stopwatch.GetTimestamp();
            // The faster path is taken only for ring rebuilds with the hook on; whole-tile
            // rebuilds always recalculate tangents.
            if (!all && FastEdgeTangents())
            {
                EdgeTangents(mesh, width, side);
            }
            else
            {
                mesh.RecalculateTangents();
            }
            long end = Stopwatch.GetTimestamp();
            Split(all, afterNormals - start, afterSet - afterNormals, end - afterSet);
            // Keeps the slowest rebuild and its split for the minute log; zeroing
            // s_worstRebuildTicks after the log starts a new window.
            if (end - start > s_worstRebuildTicks)
            {
                s_worstRebuildTicks = end - start;
                s_worstRebuildAll = all;
                s_worstRebuildAt = centre;
                s_worstNormalsTicks = afterNormals - start;
                s_worstSetNormalsTicks = afterSet - afterNormals;
                s_worstTangentsTicks = end - afterSet;
            }
            return true;
        }

        // Re-orthogonalises the stored tangents of the border vertices against their new normals.
        private static void EdgeTangents(Mesh mesh, int w, int n)
        {
            s_tangents.Clear();
            mesh.GetTangents(s_tangents);
            if (s_tangents.Count != n * n)
            {
                mesh.RecalculateTangents();
                return;
            }
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    if (x != 0 && y != 0 && x != w && y != w)
                    {
                        continue;
                    }
                    int index = y * n + x;
                    Vector3 normal = s_normals[index];
                    Vector4 tangent = s_tangents[index];
                    Vector3 dir = new Vector3(tangent.x, tangent.y, tangent.z);
                    dir = (dir - normal * Vector3.Dot(normal, dir)).normalized;
                    if (!(dir.sqrMagnitude < 0.5f))
                    {
                        s_tangents[index] = new Vector4(dir.x, dir.y, dir.z, tangent.w);
                    }
                }
            }
            mesh.SetTangents(s_tangents);
        }

        /// <summary>
        /// In-grid indices read this tile. One step off the grid, the neighbour is chosen by the
        /// axis that overflows; Rebuild never steps off both axes at once, so corners do not arise.
        /// NaN marks a missing neighbour or a failed lookup.
        /// </summary>
        private static float Height(Heightmap hm, int x, int y, Vector3 origin, float baseY, int w, float s)
        {
            if (x >= 0 && y >= 0 && x <= w && y <= w)
            {
                return hm.GetHeight(x, y);
            }
            Vector3 point = new Vector3(origin.x + x * s, 0f, origin.z + y * s);
            Heightmap neighbour = x < 0 ? s_side[0] : x > w ? s_side[1] : y < 0 ? s_side[2] : s_side[3];
            float worldHeight;
            if (neighbour == null || !neighbour.GetWorldHeight(point, out worldHeight))
            {
                return float.NaN;
            }
            return worldHeight - baseY;
        }

        /// <summary>
        /// Returns the first candidate near the point that is another tile with the same
        /// distant-LOD flag and scale and is itself drawable, so normals never mix tiles of
        /// different resolution.
        /// </summary>
        private static Heightmap Neighbour(Heightmap hm, Vector3 point)
        {
            s_near.Clear();
            Heightmap.FindHeightmap(point, 0f, s_near);
            foreach (Heightmap other in s_near)
            {
                Mesh mesh;
                if (other != null && other != hm && other.IsDistantLod == hm.IsDistantLod
                    && Mathf.Approximately(other.m_scale, hm.m_scale) && Drawable(other, out mesh))
                {
                    return other;
                }
            }
            return null;
        }

        /// <summary>
        /// A tile counts only when its renderer is enabled and its mesh has exactly (width+1)²
        /// vertices; otherwise it is neither rebuilt nor used as a neighbour.
        /// </summary>
        private static bool Drawable(Heightmap hm, out Mesh mesh)
        {
            mesh = null;
            MeshFilter filter = MeshFilterRef(hm);
            MeshRenderer renderer = hm.GetComponent<MeshRenderer>();
            if (filter == null || renderer == null || !renderer.enabled)
            {
                return false;
            }
            mesh = filter.sharedMesh;
            int side = hm.m_width + 1;
            return mesh != null && mesh.vertexCount == side * side;
        }

        internal static class Heightmap_RebuildRenderMesh
        {
            /// <summary>
            /// Does nothing in batch mode, when disabled, or while HaloSoft.Active is set; by
            /// default the tile is queued rather than applied at once.
            /// </summary>
            internal static void Postfix(Heightmap __instance)
            {
                if (Application.isBatchMode || !Enabled())
                {
                    return;
                }
                if (OblaLin.Fixes.HaloSoft.Active)
                {
                    return;
                }
                if (!Immediate)
                {
                    Enqueue(__instance);
                    return;
                }
                ApplyNow(__instance);
            }
        }

        private sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Sorts by the local player's position, falling back to the main camera and then the
            /// world origin. The finally block clears s_inDriver so an exception cannot leave
            /// ApplyNow deferring edges outside the driver.
            /// </summary>
            private void LateUpdate()
            {
                TrackCrossing();
                if (s_queue.Count == 0 && s_edgeQueue.Count == 0)
                {
                    return;
                }
                long t0 = Stopwatch.GetTimestamp();
                long budget = (long)(FrameBudgetMs * Stopwatch.Frequency / 1000d);
                Vector3 me = Player.m_localPlayer != null
                    ? Player.m_localPlayer.transform.position
                    : Camera.main != null ? Camera.main.transform.position : Vector3.zero;
                int done = 0;
                s_driverT0 = t0;
                s_driverBudget = budget;
                s_inDriver = true;
                try
                {
                    LateUpdateBody(t0, budget, me, ref done);
                }
                finally
                {
                    s_inDriver = false;
                }
            }

            /// <summary>
            /// Deferred edges go first and share the same budget. Destroyed tiles are removed
            /// before sorting because the comparer reads their transforms. The loop pops from the
            /// back of the sorted list, so the nearest tile goes first, and it always takes at
            /// least one tile unless edge work already counted. Counters keep accumulating between
            /// minute logs; the first drain only arms the timer.
            /// </summary>
            private void LateUpdateBody(long t0, long budget, Vector3 me, ref int done)
            {
                if (s_edgeQueue.Count > 0)
                {
                    DrainEdges(ref done);
                }
                int dropped = s_queue.RemoveAll(s_isNull);
                if (dropped > 0)
                {
                    LogDebug(string.Format("[OblaLin] terrain crease queue: {0} destroyed tile(s) dropped before the nearest-tile sort", dropped));
                }
                if (s_queue.Count > 1)
                {
                    s_sortFrom = me;
                    s_queue.Sort(s_farthestFirst);
                }
                int queuedAtStart = s_queue.Count;
                while (s_queue.Count > 0 && (done == 0 || Stopwatch.GetTimestamp() - t0 < budget))
                {
                    int last = s_queue.Count - 1;
                    Heightmap hm = s_queue[last];
                    s_queue.RemoveAt(last);
                    // Removing the tile from the set lets a later rebuild of it queue it again.
                    s_queued.Remove(hm);
                    if (hm == null)
                    {
                        continue;
                    }
                    if (Enabled() && !OblaLin.Fixes.HaloSoft.Active)
                    {
                        ApplyNow(hm);
                    }
                    done++;
                }
                if (done > 1)
                {
                    s_searchesSaved += done - 1;
                    s_crossSaved += done - 1;
                }
                if (queuedAtStart > s_crossMaxQueue)
                {
                    s_crossMaxQueue = queuedAtStart;
                }
                // Keeps the set from holding destroyed tiles that have already left the list.
                s_queued.RemoveWhere(h => h == null);
                float frameMs = (float)((Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency);
                s_doneTiles += done;
                s_totalDone += done;
                s_framesUsed++;
                s_maxFrameMs = Mathf.Max(s_maxFrameMs, frameMs);
                if (s_crossAt >= 0f)
                {
                    s_crossFixMs = Mathf.Max(s_crossFixMs, frameMs);
                }
                float now = Time.realtimeSinceStartup;
                if (s_nextQueueLog < 0f)
                {
                    s_nextQueueLog = now + 60f;
                    return;
                }
                if (now < s_nextQueueLog)
                {
                    return;
                }
                s_nextQueueLog = now + 60f;
                LogDebug(string.Format("[OblaLin] terrain crease queue, last minute: {0} tile(s) over {1} frame(s), worst frame {2:0.00} ms (budget {3:0.0} ms), {4} waiting; ",
                             s_doneTiles, s_framesUsed, s_maxFrameMs, FrameBudgetMs, s_queue.Count)
                         + string.Format("{0} tile(s) with worker-built interior normals, edge ring only here (0.1.110)", s_interiorUsed)
                         + (s_interiorChecks > 0
                             ? string.Format("; interior verify: {0} tile(s) compared, {1} differed{2}", s_interiorChecks, s_interiorDiffer,
                                 s_interiorFirst != null ? " (first: " + s_interiorFirst + ")" : "")
                             : ""));
                LogDebug(string.Format("[OblaLin] terrain crease queue, last minute (0.1.146): {0} neighbour edge(s) deferred past the budget, {1} built from that queue ({2} past the budget at the {3}-frame age cap), oldest wait {4} frame(s), {5} waiting; slowest single rebuild {6}",
                    s_edgeDeferred, s_edgeDone, s_edgeForced, MaxEdgeAgeFrames, s_edgeMaxAge, s_edgeQueue.Count, WorstRebuildText()));
                // s_totalDone and s_interiorChecksTotal are not reset here, because crossing
                // reports and check sampling depend on their running totals.
                s_edgeMaxAge = 0;
                s_edgeForced = 0;
                s_edgeDone = 0;
                s_edgeDeferred = 0;
                s_worstRebuildTicks = 0L;
                s_doneTiles = 0;
                s_framesUsed = 0;
                s_maxFrameMs = 0f;
                s_interiorUsed = 0;
                s_interiorChecks = 0;
                s_interiorDiffer = 0;
                s_interiorWorstDeg = 0f;
                s_interiorFirst = null;
            }
        }

        /// <summary>
        /// Since holds Time.frameCount at enqueue; DrainEdges measures a job's age as the current
        /// frame minus Since.
        /// </summary>
        private struct EdgeJob
        {
            internal Heightmap Hm;
            internal int Since;
        }
    }
}
