/*
 * Runs two terrain repro tests through static calls and keeps their targets between calls. One
 * picks a pair of bordering heightmaps, then rebuilds and measures the crease between them. The
 * other picks a paint site, paints it, and counts mismatches. The matching Begin must succeed
 * first; until then the other calls do nothing or return -1 or null. CreaseRestore rebuilds the
 * pair from the plugin's own setting and forgets it.
 */
using UnityEngine;
using OblaLin.Terrain;

namespace OblaLin.Testing
{
    public static class Probe
    {
        /// <summary>
        /// Holds the border pair from the last CreaseBegin; both are null before one is found and
        /// after CreaseRestore.
        /// </summary>
        static Heightmap s_a, s_b;

        public static bool CreaseBegin(Vector3 near, float range, out string why)
        {
            return TerrainSeamRepro.FindBorder(near, range, out s_a, out s_b, out why);
        }
        public static void CreaseRebuild(bool fixOn)
        {
            if (s_a != null && s_b != null) TerrainSeamRepro.Rebuild(s_a, s_b, fixOn);
        }
        public static float CreaseMeasure(out string line)
        {
            // A return of -1 means no border has been picked.
            if (s_a == null || s_b == null) { line = "no border picked"; return -1f; }
            TerrainSeamRepro.Result r = TerrainSeamRepro.Measure(s_a, s_b);
            line = r.Line;
            return r.MaxDeg;
        }
        public static string CreaseShotPose()
        {
            return s_a != null && s_b != null ? TerrainSeamRepro.ShotPose(s_a, s_b) : null;
        }

        /// <summary>
        /// s_paint is only used while s_paintOk is true; a failed PaintBegin clears the flag but
        /// leaves whatever Begin wrote.
        /// </summary>
        static TerrainPaintRepro.Site s_paint;
        static bool s_paintOk;

        public static bool PaintBegin(Vector3 near, float range, out string why)
        {
            s_paintOk = TerrainPaintRepro.Begin(near, range, out s_paint, out why);
            return s_paintOk;
        }

        public static void PaintApply()
        {
            if (s_paintOk) TerrainPaintRepro.Paint(s_paint);
        }

        public static Vector3 PaintNeighbourCentre()
        {
            // Returns Vector3.zero when no site was set up.
            return s_paintOk ? TerrainPaintRepro.NeighbourCentre(s_paint) : Vector3.zero;
        }

        public static bool PaintNeighbourLoaded()
        {
            return s_paintOk && TerrainPaintRepro.NeighbourLoaded(s_paint);
        }

        public static int PaintMeasure(out string line)
        {
            // A return of -1 means no site, as opposed to a real count.
            if (!s_paintOk) { line = "no site"; return -1; }
            TerrainPaintRepro.Result r = TerrainPaintRepro.Measure(s_paint);
            line = r.Line;
            return r.Mismatched;
        }

        public static string PaintShotPose()
        {
            return s_paintOk ? TerrainPaintRepro.ShotPose(s_paint) : null;
        }

        public static void CreaseRestore()
        {
            // Rebuilds from whatever the feature's own switch says.
            if (s_a != null && s_b != null)
                TerrainSeamRepro.Rebuild(s_a, s_b, Plugin.TerrainCrease != null && Plugin.TerrainCrease.Value);
            // The pair is cleared after the rebuild, so a later measure reports no border until
            // CreaseBegin runs again.
            s_a = s_b = null;
        }
    }
}
