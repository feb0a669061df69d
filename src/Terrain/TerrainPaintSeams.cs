using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Terrain
{
    // A terrain op reaches its compilers only in the zones that are loaded when it wakes, so paint or an edit that spills into an unloaded neighbour stops at the tile border. Ops that reach a zone with no loaded heightmap are remembered and replayed through that zone's compiler once its heightmap builds its mesh.
    internal static class TerrainPaintSeams
    {
        // Cap on remembered ops; the oldest zones are dropped first.
        private const int MaxPendingOps = 4096;
        // Zone size in metres.
        private const float ZoneSize = 64f;
        /// <summary>
        /// Zones are keyed to their ops. s_order keeps zones in the order they were first
        /// remembered so that eviction drops the oldest. It can still hold zones that have already
        /// been replayed.
        /// </summary>
        private static readonly Dictionary<Vector2s, List<PendingOp>> s_pending = new Dictionary<Vector2s, List<PendingOp>>();
        private static readonly Queue<Vector2s> s_order = new Queue<Vector2s>();
        /// <summary>
        /// Always equals the total number of ops across every list in s_pending. Both the eviction
        /// loop and the rebuild postfix depend on that.
        /// </summary>
        private static int s_pendingCount;
        /// <summary>
        /// True only while Apply runs. Both patches then ignore calls the replay itself causes, so
        /// replayed ops are not remembered again and a rebuild during a replay does not start a
        /// nested one.
        /// </summary>
        private static bool s_applying;
        private static float s_nextWaitLog;
        /// <summary>
        /// These are scratch lists shared across calls, so LoadedTile and CompilerOnTheWay must not
        /// run inside each other.
        /// </summary>
        private static readonly List<Heightmap> s_found = new List<Heightmap>();
        private static readonly List<ZDO> s_scan = new List<ZDO>();

        internal static Func<bool> Enabled = () => true;
        internal static Action<string> LogDebug = _ => { };

        private sealed class PendingOp
        {
            internal Vector3 Position;
            internal TerrainOp.Settings Settings;
            internal string Prefab;
        }

        internal static void Reset()
        {
            s_pending.Clear();
            s_order.Clear();
            s_pendingCount = 0;
        }

        // Whether another mod's compatibility check refuses this op.
        private static bool RefusedElsewhere(TerrainOp op)
        {
            // A null hook means no other mod refuses anything.
            Func<TerrainOp, bool> fat = Fixes.FatCompat.TerrainOpRefused;
            return fat != null && fat(op);
        }

        // Keeps the op for every zone it reaches that has no loaded heightmap now.
        private static void Remember(TerrainOp op)
        {
            Vector3 pos = op.transform.position;
            float radius = op.GetRadius();
            // An op with no radius cannot reach a neighbouring zone, so nothing is kept.
            if (radius <= 0f)
            {
                return;
            }
            // The circle's bounding square gives a block of candidate zones. Overlaps then removes
            // the corner zones the circle itself misses.
            Vector2s lo = ZoneSystem.GetZone(pos - new Vector3(radius, 0f, radius));
            Vector2s hi = ZoneSystem.GetZone(pos + new Vector3(radius, 0f, radius));
            for (int z = lo.y; z <= hi.y; z++)
            {
                for (int x = lo.x; x <= hi.x; x++)
                {
                    Vector2s zone = new Vector2s(x, z);
                    // A zone with a loaded tile already received this op through its own compiler.
                    if (!Overlaps(zone, pos, radius) || LoadedTile(zone) != null)
                    {
                        continue;
                    }
                    if (!s_pending.TryGetValue(zone, out List<PendingOp> ops))
                    {
                        s_pending[zone] = ops = new List<PendingOp>();
                        s_order.Enqueue(zone);
                    }
                    // Only the position, the settings and the prefab name are kept, not the op
                    // object.
                    ops.Add(new PendingOp { Position = pos, Settings = op.m_settings, Prefab = Utils.GetPrefabName(op.gameObject.name) });
                    // An op that reaches two unloaded zones is stored and counted once in each.
                    s_pendingCount++;
                }
            }
            // Whole zones are dropped at once, so the count can fall well below the cap. For
            // example, 4096 pending ops plus one op that reaches two zones makes 4098, and the
            // oldest zone goes with all of its ops.
            while (s_pendingCount > MaxPendingOps && s_order.Count > 0)
            {
                Vector2s oldest = s_order.Dequeue();
                // A zone that was replayed is missing from s_pending but still queued here, so it
                // is skipped.
                if (s_pending.TryGetValue(oldest, out List<PendingOp> dropped))
                {
                    s_pendingCount -= dropped.Count;
                    s_pending.Remove(oldest);
                }
            }
        }

        // Whether a circle of the given radius around the point reaches the zone's square.
        private static bool Overlaps(Vector2s zone, Vector3 at, float radius)
        {
            Vector3 origin = ZoneSystem.GetZonePos(zone);
            float half = ZoneSize / 2f;
            // This is the distance from the point to the zone square along each axis, and 0
            // inside. For example, with a centre at x=0 and a half size of 32, a point at x=35
            // gives dx=3, which a radius of 4 reaches.
            float dx = Mathf.Max(0f, Mathf.Abs(at.x - origin.x) - half);
            float dz = Mathf.Max(0f, Mathf.Abs(at.z - origin.z) - half);
            return dx * dx + dz * dz <= radius * radius;
        }

        // The loaded, non-LOD heightmap centred on the zone, if any.
        private static Heightmap LoadedTile(Vector2s zone)
        {
            Vector3 origin = ZoneSystem.GetZonePos(zone);
            s_found.Clear();
            Heightmap.FindHeightmap(origin, 0f, s_found);
            foreach (Heightmap hm in s_found)
            {
                // The search returns nearby tiles and LOD tiles as well. Only a detail tile within
                // 1 m of the zone centre counts.
                if (hm != null && !hm.IsDistantLod && (hm.transform.position - origin).sqrMagnitude < 1f)
                {
                    return hm;
                }
            }
            return null;
        }

        // True when the zone already has a terrain compiler ZDO but no compiler instance yet; the replay then waits, since that compiler will bring the ops itself and a replay would apply them twice.
        private static bool CompilerOnTheWay(Heightmap tile, Vector2s zone)
        {
            if (tile.m_terrainCompilerPrefab == null || ZDOMan.instance == null)
            {
                return false;
            }
            // Once a compiler instance exists, nothing more is coming, so the replay proceeds.
            if (TerrainComp.FindTerrainCompiler(tile.transform.position) != null)
            {
                return false;
            }
            int hash = tile.m_terrainCompilerPrefab.name.GetStableHashCode();
            s_scan.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), s_scan, null);
            bool onTheWay = false;
            foreach (ZDO z in s_scan)
            {
                if (z.GetPrefab() == hash)
                {
                    onTheWay = true;
                    break;
                }
            }
            s_scan.Clear();
            // The log is throttled to once per 10 s of real time. The ops stay pending and are
            // checked again on the next rebuild.
            if (onTheWay && Time.realtimeSinceStartup >= s_nextWaitLog)
            {
                s_nextWaitLog = Time.realtimeSinceStartup + 10f;
                LogDebug($"[TerrainPaintSeams] zone {zone.x},{zone.y}: replay waits, its terrain compiler exists but has no instance yet (no duplicate made)");
            }
            return onTheWay;
        }

        // Replays the ops through the tile's compiler on an inactive carrier object, so no TerrainOp.Awake runs for them.
        private static void Apply(Heightmap tile, Vector2s zone, List<PendingOp> ops)
        {
            TerrainComp compiler = tile.GetAndCreateTerrainCompiler();
            // The ops were already removed from s_pending, so a missing compiler loses them.
            if (compiler == null)
            {
                return;
            }
            GameObject carrier = new GameObject("OblaLin_TerrainPaintSeams_op");
            // The carrier is inactive before AddComponent, so Unity does not run TerrainOp.Awake
            // on it.
            carrier.SetActive(false);
            s_applying = true;
            try
            {
                // One TerrainOp is reused for every pending op. Only its name, position and
                // settings change between applies.
                TerrainOp op = carrier.AddComponent<TerrainOp>();
                int applied = 0;
                int skipped = 0;
                foreach (PendingOp p in ops)
                {
                    // An op whose prefab is not a registered terrain op cannot be replayed, so it is skipped.
                    if (string.IsNullOrEmpty(p.Prefab) || ObjectDB.instance == null
                        || !ObjectDB.instance.TryGetTerrainOp(p.Prefab.GetStableHashCode(), out _))
                    {
                        skipped++;
                        continue;
                    }
                    // The carrier takes the prefab name that was just checked, for this op only.
                    carrier.name = p.Prefab;
                    carrier.transform.position = p.Position;
                    op.m_settings = p.Settings;
                    compiler.ApplyOperation(op);
                    applied++;
                }
                if (skipped > 0)
                {
                    LogDebug($"[TerrainPaintSeams] zone {zone.x},{zone.y}: {skipped} op(s) skipped (their prefab is not a terrain op vanilla can send)");
                }
            }
            finally
            {
                s_applying = false;
                // Resetting the flag in finally keeps a throwing op from leaving both patches
                // switched off.
                UnityEngine.Object.Destroy(carrier);
            }
            LogDebug($"[TerrainPaintSeams] zone {zone.x},{zone.y}: {ops.Count} terrain op(s) made while it was not loaded applied now (no seam at its border).");
        }

        // Notes each terrain op as it wakes, unless the fix is off, HaloSoft is active or another mod refuses the op.
        [HarmonyPatch(typeof(TerrainOp), "Awake")]
        private static class TerrainOp_Awake
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(TerrainOp __instance)
            {
                if (s_applying || TerrainOp.m_forceDisableTerrainOps || __instance == null
                    || !Enabled() || Fixes.HaloSoft.Active || RefusedElsewhere(__instance))
                {
                    return;
                }
                try
                {
                    Remember(__instance);
                }
                catch (Exception e)
                {
                    LogDebug("[TerrainPaintSeams] could not note an op: " + e.Message);
                }
            }
        }

        // After a drawn heightmap rebuilds its render mesh, applies the ops remembered for its zone.
        internal static class Heightmap_RebuildRenderMesh
        {
            internal static void Postfix(Heightmap __instance)
            {
                if (s_pendingCount == 0 || s_applying || __instance == null || __instance.IsDistantLod
                    || !Enabled() || Fixes.HaloSoft.Active)
                {
                    return;
                }
                MeshRenderer renderer = __instance.GetComponent<MeshRenderer>();
                // Only drawn tiles receive a replay.
                if (renderer == null || !renderer.enabled)
                {
                    return;
                }
                Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
                if (!s_pending.TryGetValue(zone, out List<PendingOp> ops))
                {
                    return;
                }
                // This check comes before the removal, so a waiting zone keeps its ops.
                if (CompilerOnTheWay(__instance, zone))
                {
                    return;
                }
                // The ops are removed before Apply. An op that throws is then logged once and
                // dropped, not retried on every rebuild.
                s_pending.Remove(zone);
                s_pendingCount -= ops.Count;
                try
                {
                    Apply(__instance, zone, ops);
                }
                catch (Exception e)
                {
                    LogDebug($"[TerrainPaintSeams] zone {zone.x},{zone.y}: could not apply {ops.Count} op(s): {e.Message}");
                }
            }
        }
    }
}
