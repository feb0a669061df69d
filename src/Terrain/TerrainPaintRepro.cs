/*
 * Runs in a fixed order: Begin picks a site, Paint drops a paint-only TerrainOp on it,
 * NeighbourLoaded is polled until the east tile appears, then Measure compares the two border
 * columns and ShotPose gives a camera pose for a screenshot. Site is a struct carrying the tile
 * reference, so every later call reads the tile chosen by Begin. The op is built by hand and then
 * activated, so it wakes through TerrainOp.Awake like any other op, which is where
 * TerrainPaintSeams notes ops that reach unloaded zones.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Terrain
{
    // Paints near a tile's east border while its east neighbour is not loaded, then compares the paint mask on both sides of the shared border once the neighbour has loaded.
    internal static class TerrainPaintRepro
    {
        /// <summary>
        /// Paint radius in metres; it also sets how many border rows Measure checks.
        /// </summary>
        private const float PaintRadius = 4f;

        /// <summary>
        /// Returns false with a reason in why when no tile qualifies; site is then left empty.
        /// </summary>
        internal static bool Begin(Vector3 near, float range, out Site site, out string why)
        {
            site = new Site();
            why = null;
            // The nearest drawn tile within range whose east neighbour is not loaded.
            Heightmap tile = null;
            float best = float.MaxValue;
            foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
            {
                if (hm == null || hm.IsDistantLod)
                {
                    continue;
                }
                MeshRenderer r = hm.GetComponent<MeshRenderer>();
                if (r == null || !r.enabled)
                {
                    continue;
                }
                // Tile width in metres; the east neighbour is looked for one full span east of
                // this tile's position.
                float span = hm.m_width * hm.m_scale;
                // Tiles that already have a loaded east neighbour cannot show the seam, so they
                // are skipped.
                if (Heightmap.FindHeightmap(hm.transform.position + Vector3.right * span) != null)
                {
                    continue;
                }
                float d = (hm.transform.position - near).magnitude;
                if (d < best && d <= range)
                {
                    best = d;
                    tile = hm;
                }
            }
            if (tile == null)
            {
                why = $"no drawn vanilla tile within {range:0} m with an unloaded east neighbour (FAT voxel terrain here, or the whole area is loaded)";
                return false;
            }
            float s = tile.m_width * tile.m_scale;
            // The point sits 1.5 m inside the east border, so a 4 m paint radius spills about 2.5
            // m into the unloaded neighbour.
            Vector3 p = tile.transform.position + new Vector3(s * 0.5f - 1.5f, 0f, 0f);
            float h;
            // Snaps the point onto the ground so the op lands on the surface.
            tile.GetWorldHeight(p, out h);
            p.y = h;
            // Prefab is only a label printed by Measure.
            site = new Site { Tile = tile, Point = p, Prefab = "runtime TerrainOp (paint Dirt only)", Radius = PaintRadius };
            return true;
        }

        internal static void Paint(Site site)
        {
            GameObject carrier = new GameObject("fires_paint_repro_op");
            // The carrier stays inactive while the op is configured, so Awake does not run until
            // the settings are complete.
            carrier.SetActive(false);
            carrier.transform.position = site.Point;
            TerrainOp op = carrier.AddComponent<TerrainOp>();
            // Level, raise and smooth are turned off so the op only paints.
            op.m_settings.m_level = op.m_settings.m_raise = op.m_settings.m_smooth = false;
            op.m_settings.m_paintCleared = true;
            op.m_settings.m_paintType = TerrainModifier.PaintType.Dirt;
            op.m_settings.m_paintRadius = site.Radius;
            // Active, so TerrainOp.Awake fires here.
            carrier.SetActive(true);
        }

        internal static Vector3 NeighbourCentre(Site site)
        {
            return site.Tile.transform.position + Vector3.right * (site.Tile.m_width * site.Tile.m_scale);
        }

        internal static bool NeighbourLoaded(Site site)
        {
            return Neighbour(site) != null;
        }

        // Compares the paint mask along the shared border column around the painted point; the difference per texel is the largest of r, g and b.
        internal static Result Measure(Site site)
        {
            Result r = new Result();
            Heightmap west = site.Tile;
            Heightmap east = Neighbour(site);
            if (west == null || east == null)
            {
                r.Line = "the neighbour tile isn't loaded";
                return r;
            }
            // Column n is the west tile's east edge and column 0 is the east tile's west edge, so
            // the loop compares matching vertices on the border.
            int n = west.m_width;
            int cx, cy;
            west.WorldToVertex(site.Point, out cx, out cy);
            // With radius 4 and scale 1 this gives ceil(4)+1 = 5, so rows cy-5 to cy+5 are checked
            // (11 texels), clamped to 0..n.
            int span = Mathf.CeilToInt(site.Radius / west.m_scale) + 1;
            for (int y = Mathf.Max(0, cy - span); y <= Mathf.Min(n, cy + span); y++)
            {
                Color a = west.GetPaintMask(n, y);
                Color b = east.GetPaintMask(0, y);
                float d = Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Max(Mathf.Abs(a.g - b.g), Mathf.Abs(a.b - b.b)));
                r.Shared++;
                // A difference above 0.1 counts as a mismatch, while Worst also records smaller
                // differences.
                if (d > 0.1f)
                {
                    r.Mismatched++;
                }
                if (d > r.Worst)
                {
                    r.Worst = d;
                }
            }
            r.Line = string.Format(CultureInfo.InvariantCulture, "paint op '{0}' r={1:0.0} at ({2:0},{3:0}) on tile ({4:0},{5:0}); east neighbour ({6:0},{7:0}) loaded after: {8}/{9} shared border texels differ (worst {10:0.00})",
                site.Prefab, site.Radius, site.Point.x, site.Point.z,
                west.transform.position.x, west.transform.position.z,
                east.transform.position.x, east.transform.position.z,
                r.Mismatched, r.Shared, r.Worst);
            return r;
        }

        // A camera pose looking at the border next to the painted point from the south-west and above.
        internal static string ShotPose(Site site)
        {
            // Moves 1.5 m east from the paint point onto the tile border.
            Vector3 p = site.Point + new Vector3(1.5f, 0f, 0f);
            Vector3 camera = new Vector3(p.x - 6f, p.y + 7f, p.z - 6f);
            Vector3 d = p - camera;
            // Yaw is measured from +z toward +x. With the offsets below, d = (6,-7,6), so yaw is
            // 45° and pitch is atan2(7, 8.49), about 39.5°, looking down.
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(-d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            return string.Format(CultureInfo.InvariantCulture, "pose {0:0.00},{1:0.00},{2:0.00},{3:0.0},{4:0.0}", camera.x, camera.y, camera.z, yaw, pitch);
        }

        /// <summary>
        /// Accepts only a non-LOD tile other than the site's own tile whose position lies within 1
        /// m of the expected centre. Returns null while the neighbour is unloaded.
        /// </summary>
        private static Heightmap Neighbour(Site site)
        {
            List<Heightmap> found = new List<Heightmap>();
            Vector3 centre = NeighbourCentre(site);
            Heightmap.FindHeightmap(centre, 0f, found);
            foreach (Heightmap hm in found)
            {
                if (hm != null && hm != site.Tile && !hm.IsDistantLod && (hm.transform.position - centre).sqrMagnitude < 1f) return hm;
            }
            return null;
        }

        /// <summary>
        /// Shared counts checked rows, Mismatched those over the threshold, Worst the largest
        /// difference, and Line the printable summary.
        /// </summary>
        internal struct Result
        {
            internal int Shared;
            internal int Mismatched;
            internal float Worst;
            internal string Line;
        }

        internal struct Site
        {
            internal Heightmap Tile;
            internal Vector3 Point;
            internal string Prefab;
            internal float Radius;
        }
    }
}
