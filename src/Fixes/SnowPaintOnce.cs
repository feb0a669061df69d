using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Deep North snow is painted with ADD/REMOVE. Where a paint operation runs over a zone corner,
    /// every terrain tile sharing that corner vertex adds or removes the op's amount, so the corner
    /// (and on a boundary edge the whole edge) takes the op twice: Deep North shows a snow ridge or
    /// trench at the new exit. An op is now kept to the first tile it reaches; a border vertex a
    /// later tile tries to move is put back to the value that tile already had. Non-border vertices
    /// are untouched, so ordinary painting is identical. Off by default until the look check passes.
    /// </summary>
    [HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
    internal static class SnowPaintOnce
    {
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> s_mask =
            AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");

        /// <summary>
        /// Per world vertex, the mask value the first tile produced during the current op.
        /// </summary>
        private static readonly Dictionary<long, Color> s_first = new Dictionary<long, Color>();
        /// <summary>
        /// Tiles already painted by the current op.
        /// </summary>
        private static readonly List<TerrainComp> s_tiles = new List<TerrainComp>();
        private static Color[] s_pre = new Color[260];
        private static int s_frame = -1;
        private static Vector3 s_pos;
        private static TerrainOp.Settings s_settings;

        internal static ConfigEntry<bool> Enabled;

        private static int s_ops;
        private static int s_restored;
        private static bool s_saidOn;
        private static float s_nextLog;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind(
                "Terrain",
                "Snow Paint Once Across Zone Lines",
                false,
                "Piling or clearing Deep North snow on a zone line counts once, so it leaves no ridge or trench there. Off until the look check.");
        }

        private static void Prefix(TerrainComp __instance, Vector3 worldPos, TerrainOp.Settings settings, out bool __state)
        {
            __state = false;
            if (Enabled == null || !Enabled.Value || __instance == null || settings == null)
            {
                return;
            }
            Vector3 paintPos = worldPos;
            // The half-unit shift applies only to the Deep North and reach tests. Op identity
            // (s_pos) uses the unshifted worldPos.
            if (settings.m_halfOffset)
            {
                paintPos.x -= 0.5f;
                paintPos.z -= 0.5f;
            }
            // Only Cultivate paint inside Deep North is handled. Everything else runs untouched.
            if (settings.m_paintType != TerrainModifier.PaintType.Cultivate || !WorldGenerator.IsDeepnorth(paintPos.x, paintPos.z))
            {
                return;
            }
            Heightmap hm = __instance.m_hmap;
            Color[] mask = s_mask(__instance);
            if (hm == null || mask == null)
            {
                return;
            }
            // The op reaches a border vertex only when its footprint can touch an edge; clear of
            // every edge it changes only non-border vertices, so it is left alone.
            Vector3 c = hm.transform.position;
            float halfWorld = hm.m_width * hm.m_scale * 0.5f;
            // Two vertex spacings beyond the radius. With m_width 64 and m_scale 1, halfWorld is
            // 32. Radius 3 gives reach 5, so a paint 26 from centre (31 < 32) on both axes is
            // skipped, while one at 28 is handled.
            float reach = settings.m_paintRadius + hm.m_scale * 2f;
            if (Mathf.Abs(paintPos.x - c.x) + reach < halfWorld && Mathf.Abs(paintPos.z - c.z) + reach < halfWorld)
            {
                return;
            }
            // A new op starts on a new frame, position or settings object (compared by reference),
            // or when this tile was already painted, meaning the same op is running again.
            if (s_frame != Time.frameCount || s_pos != worldPos || !ReferenceEquals(s_settings, settings) || s_tiles.Contains(__instance))
            {
                s_first.Clear();
                s_tiles.Clear();
                s_frame = Time.frameCount;
                s_pos = worldPos;
                s_settings = settings;
                s_ops++;
            }
            // Remember the border masks before the op, so an edit owned by an earlier tile can be spotted afterwards.
            int ring = hm.m_width + 1;
            // Grows only; it is never shrunk.
            if (s_pre.Length < ring * 4)
            {
                s_pre = new Color[ring * 4];
            }
            // Corners come up twice, for example (0,0) at k = 0 and k = 2 × ring. Both read the
            // same cell, which does no harm.
            for (int k = 0; k < ring * 4; k++)
            {
                Ring(k, ring, out int x, out int y);
                // The mask is row-major with pitch m_width + 1.
                s_pre[k] = mask[y * ring + x];
            }
            __state = true;
        }

        private static void Postfix(TerrainComp __instance, bool __state)
        {
            if (!__state)
            {
                return;
            }
            Heightmap hm = __instance.m_hmap;
            Color[] mask = s_mask(__instance);
            int ring = hm.m_width + 1;
            for (int k = 0; k < ring * 4; k++)
            {
                Ring(k, ring, out int x, out int y);
                int i = y * ring + x;
                long key = Key(hm, x, y);
                // Vertices this tile left unchanged are not recorded, so a later tile that does
                // change one becomes its owner.
                if (s_first.TryGetValue(key, out Color first))
                {
                    if (!Same(mask[i], first))
                    {
                        mask[i] = first;
                        s_restored++;
                    }
                }
                else if (!Same(mask[i], s_pre[k]))
                {
                    // The first tile to change a border vertex owns its new value for the rest of
                    // the op.
                    s_first[key] = mask[i];
                }
            }
            // Re-apply the keepers to tiles this op touched earlier after it, so the outcome does not
            // depend on which tile happens to be painted first.
            foreach (TerrainComp t in s_tiles)
            {
                if (t == null || t.m_hmap == null)
                {
                    continue;
                }
                Color[] tm = s_mask(t);
                int tring = t.m_hmap.m_width + 1;
                for (int k = 0; k < tring * 4; k++)
                {
                    Ring(k, tring, out int x, out int y);
                    if (s_first.TryGetValue(Key(t.m_hmap, x, y), out Color first) && !Same(tm[y * tring + x], first))
                    {
                        tm[y * tring + x] = first;
                    }
                }
            }
            // Added after the re-apply loop, so a tile is never re-applied onto itself.
            s_tiles.Add(__instance);

            if (s_restored > 0 && !s_saidOn)
            {
                s_saidOn = true;
                Plugin.Log.LogInfo("[OblaLin] snow paint once: a snow edit on a zone line counted once instead of twice.");
            }
            float now = Time.unscaledTime;
            if (now < s_nextLog)
            {
                return;
            }
            s_nextLog = now + 30f;
            if (s_restored > 0 && FfLog.DebugOn)
            {
                Plugin.Log.LogDebug("[OblaLin] snow paint once (last 30 s): " + s_ops + " edit(s) reaching a tile border, " + s_restored + " border point(s) kept from counting twice");
            }
            s_ops = s_restored = 0;
        }

        /// <summary>Border vertex at ring position k is (x,0), (x, right), (0,y) or (right,y); k = side*pitch + j.</summary>
        private static void Ring(int k, int pitch, out int x, out int y)
        {
            // With pitch 65, k = 70 gives side 1, j = 5, which is vertex (5, 64).
            int j = k % pitch;
            int o = pitch - 1;
            switch (k / pitch)
            {
                case 0: x = j; y = 0; break;
                case 1: x = j; y = o; break;
                case 2: x = 0; y = j; break;
                default: x = o; y = j; break;
            }
        }

        /// <summary>Snow coordinate of a vertex; the tiles of a zone line look the same at one of these, whatever their centre fields say.</summary>
        private static long Key(Heightmap hm, int x, int y)
        {
            Vector3 c = hm.transform.position;
            int half = hm.m_width / 2;
            // With centre x 64, scale 1 and width 64, gx = 32 + x. A neighbour centred at 128
            // gives 96 + x, so x = 64 on the first tile and x = 0 on the second share key 96.
            int gx = Mathf.RoundToInt(c.x / hm.m_scale) - half + x;
            int gy = Mathf.RoundToInt(c.z / hm.m_scale) - half + y;
            // gy is cast to uint so a negative gy does not sign-extend into gx's high 32 bits.
            return ((long)gx << 32) ^ (uint)gy;
        }

        private static bool Same(Color a, Color b)
        {
            // Exact per channel, unlike Color's == operator, which tolerates tiny differences. Any
            // change, however small, counts.
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }
    }
}
