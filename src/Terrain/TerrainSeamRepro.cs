/*
 * Finds a pair of adjacent drawn tiles and measures the crease in their normals where they meet.
 * The steps run in order: FindBorder picks the pair, Rebuild remeshes both tiles with the seam fix
 * forced on or off, and Measure reads the normals of the resulting meshes. ShotPose frames the
 * border for a screenshot. Rebuild swaps TerrainSeamNormals.Enabled and Immediate only for the
 * duration of the rebuild and restores them afterwards. The private mesh filter and rebuild method
 * are reached through Harmony's AccessTools.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Terrain
{
    // Finds two side-by-side drawn vanilla tiles and measures how the normals along their shared border differ, with the seam fix forced on or off.
    internal static class TerrainSeamRepro
    {
        /// <summary>
        /// The largest height difference in metres allowed between matching border vertices before
        /// a pair counts as stepped.
        /// </summary>
        private const float MaxSharedGap = 0.02f;

        // Picks the side-by-side pair with the steepest border among those whose border heights match; pairs with a height step at the border are only counted.
        internal static bool FindBorder(Vector3 near, float range, out Heightmap vanilla, out Heightmap neighbour, out string why)
        {
            vanilla = null;
            neighbour = null;
            // Starts below zero so that even a perfectly flat pair can be picked.
            float worst = -1f;
            int tiles = 0;
            int stepped = 0;
            float stepMax = 0f;
            foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
            {
                if (hm == null || hm.IsDistantLod || !Drawable(hm) || (hm.transform.position - near).magnitude > range)
                {
                    continue;
                }
                tiles++;
                float span = hm.m_width * hm.m_scale;
                // TileAt also requires the same scale and a fully built mesh.
                Heightmap other = TileAt(hm.transform.position + Vector3.right * span, hm);
                if (other == null)
                {
                    continue;
                }
                // A height step at the shared border is a geometric seam, not the lighting crease measured here.
                float gap = SharedHeightGap(hm, other);
                if (gap > MaxSharedGap)
                {
                    stepped++;
                    stepMax = Mathf.Max(stepMax, gap);
                    continue;
                }
                float slope = BorderSlope(hm);
                if (slope > worst)
                {
                    worst = slope;
                    vanilla = hm;
                    neighbour = other;
                }
            }
            // A found pair takes precedence. Otherwise the message reports no tiles in range, then
            // pairs that were all stepped, and then tiles that had no side-by-side neighbour.
            why = vanilla != null ? null :
                tiles == 0 ? $"no drawn vanilla terrain tile within {range:0} m (FAT voxel terrain here: its zones mesh their own borders)" :
                stepped > 0 ? string.Format(CultureInfo.InvariantCulture, "{0} side-by-side vanilla pair(s) within {1:0} m, all with a HEIGHT step at the shared border (worst {2:0.00} m): a geometric seam (FAT-touched or edited ground), not the lighting crease - use a vanilla-terrain world", stepped, range, stepMax) :
                $"{tiles} drawn vanilla tile(s) within {range:0} m but no two side by side";
            return vanilla != null;
        }

        /// <summary>
        /// Returns the largest world-height difference between a's east column and b's west column,
        /// adding each tile's own y so that tiles at different heights compare correctly.
        /// </summary>
        private static float SharedHeightGap(Heightmap a, Heightmap b)
        {
            int n = a.m_width;
            float gap = 0f;
            for (int i = 0; i <= n; i++)
            {
                float ha = a.transform.position.y + a.GetHeight(n, i);
                float hb = b.transform.position.y + b.GetHeight(0, i);
                gap = Mathf.Max(gap, Mathf.Abs(ha - hb));
            }
            return gap;
        }

        // Rebuilds both tiles' render meshes with TerrainSeamNormals forced on or off.
        internal static void Rebuild(Heightmap a, Heightmap b, bool fixOn)
        {
            // The previous gate is kept and restored in finally, so the forced value does not
            // outlive the call even if a rebuild throws.
            Func<bool> gate = TerrainSeamNormals.Enabled;
            TerrainSeamNormals.Enabled = () => fixOn;
            // Immediate is held true only while these rebuilds run.
            TerrainSeamNormals.Immediate = true;
            try
            {
                RebuildRenderMesh.Invoke(a, null);
                RebuildRenderMesh.Invoke(b, null);
                if (!fixOn)
                {
                    // The gate being off must be a real revert, not a leftover fixed mesh.
                    RebuildRenderMesh.Invoke(a, null);
                }
            }
            finally
            {
                TerrainSeamNormals.Enabled = gate;
                TerrainSeamNormals.Immediate = false;
            }
        }

        internal struct Result
        {
            internal float MaxDeg;
            internal float MeanDeg;
            internal int Vertices;
            internal string Line;
        }

        // Angle between the normal of each vertex on the east column of one tile and the matching vertex on the west column of the other.
        internal static Result Measure(Heightmap a, Heightmap b)
        {
            Result r = new Result();
            List<Vector3> an = new List<Vector3>();
            List<Vector3> bn = new List<Vector3>();
            Mesh ma = MeshFilterRef(a)?.sharedMesh;
            Mesh mb = MeshFilterRef(b)?.sharedMesh;
            if (ma == null || mb == null)
            {
                r.Line = "no mesh";
                return r;
            }
            ma.GetNormals(an);
            mb.GetNormals(bn);
            int n = a.m_width;
            // Normals are read row by row with w vertices per row, so index i*w+n is row i's east
            // vertex on a, and i*w is row i's west vertex on b. For example, with n=64, row 2 uses
            // indices 194 and 130.
            int w = n + 1;
            double sum = 0;
            for (int i = 0; i < w; i++)
            {
                float deg = Vector3.Angle(an[i * w + n], bn[i * w]);
                sum += deg;
                if (deg > r.MaxDeg)
                {
                    r.MaxDeg = deg;
                }
                r.Vertices++;
            }
            // Math.Max guards the mean against division by zero.
            r.MeanDeg = (float)(sum / Math.Max(1, r.Vertices));
            Vector3 mid = BorderMid(a);
            // Format item {10}, the height gap, is placed inside the text out of argument order.
            r.Line = string.Format(CultureInfo.InvariantCulture, "border at x={0:0} z={1:0} (tiles {2:0},{3:0} | {4:0},{5:0}), slope {6:0.00}, height gap {10:0.000} m: {7} shared vertices, normal mismatch max {8:0.00} deg, mean {9:0.00} deg",
                mid.x, mid.z, a.transform.position.x, a.transform.position.z, b.transform.position.x, b.transform.position.z,
                BorderSlope(a), r.Vertices, r.MaxDeg, r.MeanDeg, SharedHeightGap(a, b));
            return r;
        }

        // A camera pose looking at the border's midpoint from the south-west and above.
        internal static string ShotPose(Heightmap a, Heightmap b)
        {
            Vector3 mid = BorderMid(a);
            // The camera sits 4 m west, 12 m south and 6 m up from the midpoint, giving a yaw of
            // atan2(4,12), about 18.4°, and a pitch of atan2(6, 12.65), about 25.4°.
            Vector3 camera = new Vector3(mid.x - 4f, mid.y + 6f, mid.z - 12f);
            Vector3 d = mid - camera;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(-d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            return string.Format(CultureInfo.InvariantCulture, "pose {0:0.00},{1:0.00},{2:0.00},{3:0.0},{4:0.0}", camera.x, camera.y, camera.z, yaw, pitch);
        }

        private static Vector3 BorderMid(Heightmap a)
        {
            float span = a.m_width * a.m_scale;
            // Half a span east of the tile position gives the middle of its east border, and its
            // height is then taken from the ground.
            Vector3 m = a.transform.position + new Vector3(span * 0.5f, 0f, 0f);
            float h;
            a.GetWorldHeight(m, out h);
            m.y = h;
            return m;
        }

        // Mean absolute height change between the last two vertex columns, per metre.
        private static float BorderSlope(Heightmap a)
        {
            int n = a.m_width;
            float sum = 0f;
            for (int i = 0; i <= n; i++)
            {
                sum += Mathf.Abs(a.GetHeight(n, i) - a.GetHeight(n - 1, i));
            }
            // Divides by the n+1 rows and then by the metres per vertex, so the result is a height
            // change per metre.
            return sum / (n + 1) / a.m_scale;
        }

        private static Heightmap TileAt(Vector3 centre, Heightmap not)
        {
            List<Heightmap> found = new List<Heightmap>();
            Heightmap.FindHeightmap(centre, 0f, found);
            foreach (Heightmap hm in found)
            {
                // Accepts a tile only if it is within 1 m of the expected centre, has the same
                // scale, is not the reference tile and is drawable.
                if (hm != null && hm != not && !hm.IsDistantLod && Mathf.Approximately(hm.m_scale, not.m_scale) && Drawable(hm) && (hm.transform.position - centre).sqrMagnitude < 1f) return hm;
            }
            return null;
        }

        private static bool Drawable(Heightmap hm)
        {
            MeshFilter mf = MeshFilterRef(hm);
            MeshRenderer mr = hm.GetComponent<MeshRenderer>();
            int w = hm.m_width + 1;
            // A vertex count of (m_width+1) squared, for example 65×65 = 4225 for width 64, is
            // what lets Measure index the normals as a full grid.
            return mf != null && mr != null && mr.enabled && mf.sharedMesh != null && mf.sharedMesh.vertexCount == w * w;
        }

        /// <summary>
        /// Both handles are resolved once, when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, MeshFilter> MeshFilterRef = AccessTools.FieldRefAccess<Heightmap, MeshFilter>("m_meshFilter");
        private static readonly MethodInfo RebuildRenderMesh = AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh");
    }
}
