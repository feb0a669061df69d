/*
 * Tests three Pathing fixes by running the game's Pathfinding methods while Harmony prefixes stand
 * in for Unity's bake, path, raycast and link calls, recording what they receive. Each test
 * installs its prefixes through Patch, flips a Pathing flag, and checks the recorded state and the
 * log lines in GameFixture.Lines. In finally it resets the flag and removes every prefix under the
 * shared id. The static fields are state shared between the prefixes and the test bodies, and the
 * "game" collection runs these tests one at a time, so they don't overwrite each other's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using OblaLin.Fixes;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace OblaLin.Tests
{
    [Collection("game")]
    public class NavmeshTests
    {
        /// <summary>
        /// Both fake corner readers return these three corners, and J164 compares the built path
        /// against them.
        /// </summary>
        private static readonly Vector3[] s_corners = { new Vector3(1f, 0f, 1f), new Vector3(5f, 0f, 2f), new Vector3(9f, 0f, 9f) };
        /// <summary>
        /// Count which corner getter GetPath used; Bytes zeroes them just before the measured call.
        /// </summary>
        private static int s_copyReads, s_nonAllocReads;
        /// <summary>
        /// Widths of every link handed to AddLink, in call order.
        /// </summary>
        private static readonly List<float> s_widths = new List<float>();
        /// <summary>
        /// sourceObject of each source in the last bake; Build nulls it, so a bake that never
        /// happens fails at the Count check.
        /// </summary>
        private static List<UnityEngine.Object> s_baked;

        private static int Count(string text)
        {
            // Holds the list's lock while counting, so the count sees a consistent list.
            lock (GameFixture.Lines) return GameFixture.Lines.Count(l => l.Contains(text));
        }

        /// <summary>
        /// A void prefix cannot skip the original, so Unity's bake still runs after the sources are
        /// recorded.
        /// </summary>
        private static void Baked(List<NavMeshBuildSource> sources) => s_baked = sources.Select(src => src.sourceObject).ToList();
        /// <summary>
        /// Returning false skips Unity's CalculatePath; the path is simply marked complete.
        /// </summary>
        internal static bool PathFound(NavMeshPath path, ref bool __result) { path.status = NavMeshPathStatus.PathComplete; __result = true; return false; }
        internal static bool Snapped(ref bool __result) { __result = true; return false; }
        /// <summary>
        /// Cloning makes each read allocate a new array, which is what gives Bytes(false) its
        /// nonzero result.
        /// </summary>
        internal static bool CornersCopy(ref Vector3[] __result) { s_copyReads++; __result = (Vector3[])s_corners.Clone(); return false; }
        private static bool CornersNonAlloc(Vector3[] results, ref int __result)
        {
            s_nonAllocReads++;
            // Copies no more than the buffer holds: a 2-slot buffer gets 2 corners, an 8-slot
            // buffer gets 3.
            __result = Math.Min(results.Length, s_corners.Length);
            Array.Copy(s_corners, results, __result);
            return false;
        }
        private static bool FlatGround(Vector3 origin, RaycastHit[] results, ref int __result)
        {
            // A single hit at y = 0 directly under the origin, so every probe finds flat ground.
            results[0] = new RaycastHit { point = new Vector3(origin.x, 0f, origin.z) };
            __result = 1;
            return false;
        }
        private static bool LinkAdded(NavMeshLinkData link, ref NavMeshLinkInstance __result)
        {
            s_widths.Add(link.width);
            // A valid instance, so the caller treats the link as added.
            __result = new NavMeshLinkInstance { valid = true };
            return false;
        }

        internal static Harmony Patch(params (System.Reflection.MethodBase target, string prefix)[] patches)
        {
            // Every patch shares the id "test.rc", so a single UnpatchAll in finally removes them
            // all.
            var h = new Harmony("test.rc");
            foreach (var p in patches) h.Patch(p.target, new HarmonyMethod(typeof(NavmeshTests), p.prefix));
            return h;
        }

        // J163: an unreadable mesh in a tile is left out before the bake and named once at Info; off, Unity gets it.
        [Fact]
        public void J163_UnreadableMeshesSkippedQuietly()
        {
            Harmony h = Patch((AccessTools.Method(typeof(NavMeshBuilder), nameof(NavMeshBuilder.UpdateNavMeshDataAsync)), nameof(Baked)));
            Pathfinding pf = Pathfinding.instance;
            var at = new Vector3(-6400f, 0f, 6400f);
            var bad = new Mesh { name = "t_rc_unreadable", isReadable = false };
            var good = new Mesh { name = "t_rc_readable" };
            MeshFilter Rock(string name, Mesh mesh)
            {
                var filter = new GameObject(name).AddComponent<MeshFilter>();
                filter.transform.position = at;
                filter.sharedMesh = mesh;
                return filter;
            }
            MeshFilter[] rocks = { Rock("t_rc_rock", bad), Rock("t_rc_stone", good) };
            void Build()
            {
                s_baked = null;
                // Both rocks sit at this tile's centre.
                pf.BuildTile(new Pathfinding.NavMeshTile { m_tile = new Vector3Int(-100, 100, 1), m_center = at });
            }
            try
            {
                Build();
                // With the flag off, both meshes reach the bake, including the unreadable one.
                Assert.Equal(2, s_baked.Count);
                Assert.Contains(bad, s_baked);
                Pathing.SkipUnreadable.Value = true;
                // Two builds show that the Info line below is written once, not once per bake.
                for (int i = 0; i < 2; i++)
                {
                    Build();
                    Assert.Same(good, Assert.Single(s_baked));
                }
                Assert.Equal(1, Count("unreadable navmesh source left out (Unity would skip it with a warning + stack trace): mesh 't_rc_unreadable' on 't_rc_rock'"));
            }
            finally
            {
                Pathing.SkipUnreadable.Value = false;
                h.UnpatchAll("test.rc");
                foreach (MeshFilter r in rocks) UnityEngine.Object.DestroyImmediate(r.gameObject);
            }
        }

        // J164: GetPath reads the same corners through GetCornersNonAlloc, without garbage; off, through the copying getter.
        [Fact]
        public void J164_PathCornersWithoutGarbage()
        {
            Harmony h = Patch((AccessTools.Method(typeof(NavMesh), nameof(NavMesh.CalculatePath)), nameof(PathFound)),
                (AccessTools.PropertyGetter(typeof(NavMeshPath), "corners"), nameof(CornersCopy)),
                (AccessTools.Method(typeof(NavMeshPath), nameof(NavMeshPath.GetCornersNonAlloc)), nameof(CornersNonAlloc)));
            Pathfinding pf = Pathfinding.instance;
            var path = new List<Vector3>();
            long Bytes(bool on)
            {
                Pathing.CornersNoGarbage.Value = on;
                pf.GetPath(Vector3.zero, Vector3.one, path, Pathfinding.AgentType.Humanoid, false);
                // The first call warms up; only the second call's allocations and getter reads are
                // measured.
                s_copyReads = s_nonAllocReads = 0;
                long before = GC.GetAllocatedBytesForCurrentThread();
                pf.GetPath(Vector3.zero, Vector3.one, path, Pathfinding.AgentType.Humanoid, false);
                return GC.GetAllocatedBytesForCurrentThread() - before;
            }
            try
            {
                // Off: the copying getter is read once and allocates; on: GetCornersNonAlloc is
                // read once and nothing is allocated, and both give the same corners.
                Assert.True(Bytes(false) > 0);
                Assert.Equal(s_corners, path);
                Assert.Equal((1, 0), (s_copyReads, s_nonAllocReads));
                Assert.Equal(0, Bytes(true));
                Assert.Equal(s_corners, path);
                Assert.Equal((0, 1), (s_copyReads, s_nonAllocReads));
            }
            finally
            {
                // Leaves the fix on after the test, not off.
                Pathing.CornersNoGarbage.Value = true;
                h.UnpatchAll("test.rc");
            }
        }

        // J165: four level metres of edge become one 8 m link, an unchanged edge is skipped untouched, and the 30 s Info line counts both; off, one link per point.
        [Fact]
        public void J165_NavmeshEdgeLinksMerged()
        {
            Harmony h = Patch((AccessTools.Method(typeof(Physics), nameof(Physics.RaycastNonAlloc)), nameof(FlatGround)),
                (AccessTools.Method(typeof(NavMesh), nameof(NavMesh.AddLink)), nameof(LinkAdded)));
            Pathfinding pf = Pathfinding.instance;
            Pathfinding.AgentSettings settings = pf.GetSettings(Pathfinding.AgentType.Humanoid);
            settings.m_build = new NavMeshBuildSettings { agentClimb = 1f };
            var off = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
            var on = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
            var field = AccessTools.Field(typeof(NavmeshEdgeLinksMerged), "s_nextLog");
            try
            {
                // An 8 m edge sampled every 2 m gives 4 ground points; with the fix off, each
                // point becomes its own link.
                pf.ConnectAlongEdge(off, Vector3.zero, new Vector3(8f, 0f, 0f), 2f, settings);
                Assert.Equal(4, off.Count);
                Pathing.EdgeLinksMerged.Value = true;
                // A log time far in the future keeps the first merged run from writing its summary
                // yet.
                field.SetValue(null, 1e9f);
                s_widths.Clear();
                pf.ConnectAlongEdge(on, Vector3.zero, new Vector3(8f, 0f, 0f), 2f, settings);
                Assert.Single(on);
                // The four points merge into one link 8 m wide.
                Assert.Equal(new[] { 8f }, s_widths);
                // The same edge again is unchanged: no link is added or queued for removal, and
                // the now-due summary counts both runs.
                field.SetValue(null, 0.001f);
                pf.ConnectAlongEdge(on, Vector3.zero, new Vector3(8f, 0f, 0f), 2f, settings);
                Assert.Single(on);
                Assert.Single(s_widths);
                Assert.Empty(pf.m_linkRemoveQueue);
                Assert.Equal(1, Count("1 edge(s) rebuilt, 4 ground point(s) -> 1 link(s)"));
                Assert.Equal(1, Count("1 unchanged edge(s) skipped (4 point(s), no links touched)"));
            }
            finally
            {
                // Turns the fix off again, so later tests see it off.
                Pathing.EdgeLinksMerged.Value = false;
                h.UnpatchAll("test.rc");
            }
        }
    }
}
