using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Terrain colliders off the main thread.
    // Heightmap.RebuildCollisionMesh assigns the collider mesh on the main thread, where the
    // physics cook runs. Here tiles away from the player are copied and cooked on one
    // background thread (Physics.BakeMesh) and assigned once the cook is done. The player's
    // own and the 8 neighbouring zones always build at once; an unbaked tile that a ground
    // query or a creature reaches builds at once too, and a zone whose tiles have no collider
    // yet reports not ready until they are in. A cook not done in 10 s or a failed cook
    // falls back to vanilla. Stands down whole (vanilla path) if anything looks off.
    [HarmonyPatch]
    internal static class TerrainColliderBake
    {
        internal static ConfigEntry<bool> Enabled;
        private const float FallbackSeconds = 10f;
        private const float CharacterCheckSeconds = 0.5f; // the creature scan is a full character list walk, not a per-frame thing
        private const int PoolMax = 32;

        private static readonly AccessTools.FieldRef<Heightmap, Mesh> CollisionMesh = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh");
        private static readonly AccessTools.FieldRef<Heightmap, MeshCollider> ColliderOf = AccessTools.FieldRefAccess<Heightmap, MeshCollider>("m_collider");

        private static readonly Dictionary<Heightmap, Tile> s_tiles = new Dictionary<Heightmap, Tile>();
        // Zones with tiles that have no collider mesh yet, and how many: their readiness
        // holds until those tiles are in.
        private static readonly Dictionary<Vector2s, int> s_unreadyZones = new Dictionary<Vector2s, int>();
        /// <summary>
        /// Jobs whose mesh will never be assigned. Each stays here until the worker marks it Done,
        /// so its mesh isn't cleared or reused while a cook may still read it.
        /// </summary>
        private static readonly List<Job> s_orphans = new List<Job>();
        /// <summary>
        /// Spare copy meshes, at most PoolMax; Recycle destroys any beyond that.
        /// </summary>
        private static readonly Stack<Mesh> s_pool = new Stack<Mesh>();

        private static readonly Queue<Job> s_work = new Queue<Job>();
        private static readonly AutoResetEvent s_signal = new AutoResetEvent(false);
        private static readonly List<Tile> s_scan = new List<Tile>();
        private static Thread s_thread;
        private static bool s_standDown, s_fallbackLogged;
        private static bool s_saidOn; // one line when the transpile succeeds

        private static int s_baked, s_nearNow, s_forced, s_dropped, s_fallbacks, s_failed;
        private static float s_nextLog;
        private static float s_nextCharacterCheck;

        /// <summary>
        /// Reused buffers for the copy, touched only on the main thread.
        /// </summary>
        private static readonly List<Vector3> s_verts = new List<Vector3>();
        private static readonly List<int> s_indices = new List<int>();
        /// <summary>
        /// When false, Drain skips the tile walk because nothing has been queued since the last
        /// empty scan.
        /// </summary>
        private static bool s_anyQueued;

        private sealed class Job
        {
            internal Mesh Mesh;
            internal int MeshId;
            internal MeshColliderCookingOptions Options;
            /// <summary>
            /// The tile's Version at queue time. A different tile Version when the job finishes
            /// makes the result stale.
            /// </summary>
            internal int Version;
            internal float QueuedAt;
            /// <summary>
            /// Written by the worker and read by Drain on the main thread.
            /// </summary>
            internal volatile bool Done, Failed;
        }

        private sealed class Tile
        {
            internal Heightmap Map;
            internal Vector2s Zone;
            /// <summary>
            /// Bumped on every rebuild and every Clear, which makes any cook queued before it
            /// stale.
            /// </summary>
            internal int Version;
            internal Job InFlight;
            /// <summary>
            /// The cooked copy now on the collider. It belongs to this class and goes back to the
            /// pool when replaced; the game's own mesh is never pooled.
            /// </summary>
            internal Mesh Front;
            /// <summary>
            /// A tile counts in s_unreadyZones only while this is false.
            /// </summary>
            internal bool EverAssigned;
        }

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Performance",
                "Bake Far Terrain Colliders Off The Main Thread", true,
                "Terrain tiles away from you build their collision on another thread (less hitching at zone borders). Restart to change.");
        }

        private static bool Prepare() => Enabled != null && Enabled.Value;

        // ---- the transpiled swap ------------------------------------------------

        // Reroutes the one collider sharedMesh assign in Heightmap.RebuildCollisionMesh
        // through Assign below, with the Heightmap as an extra argument.
        [HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh"), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> code)
        {
            var assign = AccessTools.PropertySetter(typeof(MeshCollider), "sharedMesh");
            var target = AccessTools.Method(typeof(TerrainColliderBake), nameof(Assign));
            var list = new List<CodeInstruction>(code);
            int n = 0;
            // Exactly one assign is rewritten. With none or several, the method is left as it is
            // and every Assign call also goes vanilla.
            foreach (var ins in list) if (ins.Calls(assign)) n++;
            if (n != 1)
            {
                s_standDown = true;
                Plugin.Log.LogWarning("[TerrainColliderBake] expected one collider assign in RebuildCollisionMesh, found " + n + ": game update? The fix stands down; vanilla builds every collider.");
                return list;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (!list[i].Calls(assign)) continue;
                // Before the call the stack holds the collider and the mesh. Pushing the Heightmap
                // gives the three arguments of the static Assign. Labels and blocks move to this
                // first instruction so jumps to the old call land on it.
                var arg = new CodeInstruction(OpCodes.Ldarg_0); // this: the Heightmap
                arg.labels.AddRange(list[i].labels);
                arg.blocks.AddRange(list[i].blocks);
                list[i] = new CodeInstruction(OpCodes.Call, target);
                list.Insert(i, arg);
                break;
            }
            if (!s_saidOn)
            {
                s_saidOn = true;
                Plugin.Log.LogInfo("[TerrainColliderBake] on: far terrain colliders cook on a worker (D0-D7), the player's area is built at once");
            }
            return list;
        }

        // ---- the swap body ------------------------------------------------------

        // Runs on the main thread instead of the assign: builds the tile at once, or
        // backgrounds the cook. Any doubt: vanilla.
        private static void Assign(MeshCollider collider, Mesh mesh, Heightmap map)
        {
            Tile tile = null;
            try
            {
                var player = Player.m_localPlayer;
                // Without a player there is no near or far, and distant LOD tiles are always built
                // the game's way.
                if (s_standDown || mesh == null || player == null || map.IsDistantLod)
                {
                    Vanilla(map, collider, mesh);
                    return;
                }
                tile = GetTile(map);
                tile.Version++; // an older cook still queued is dropped when it finishes
                // IsNear covers the player's zone and the 8 around it.
                if (IsNear(tile.Zone, ZoneSystem.GetZone(player.transform.position)))
                {
                    BuildNow(tile);
                    s_nearNow++;
                    return;
                }
                // Copy on the main thread: the worker cooks the copy.
                var copy = s_pool.Count > 0 ? s_pool.Pop() : new Mesh { name = "___OblaLin collider bake" };
                mesh.GetVertices(s_verts);
                mesh.GetIndices(s_indices, 0);
                copy.Clear();
                copy.SetVertices(s_verts);
                copy.SetIndices(s_indices, MeshTopology.Triangles, 0, calculateBounds: true, baseVertex: 0);
                s_verts.Clear();
                s_indices.Clear();
                if (tile.InFlight != null) // a rebuild before the last cook finished
                {
                    // The replaced job waits in s_orphans until the worker finishes it; then its
                    // mesh is recycled.
                    s_orphans.Add(tile.InFlight);
                    s_dropped++;
                }
                var job = new Job { Mesh = copy, MeshId = copy.GetInstanceID(), Options = collider.cookingOptions, Version = tile.Version, QueuedAt = Time.realtimeSinceStartup };
                tile.InFlight = job;
                s_anyQueued = true;
                // The worker is started before the enqueue. It checks the queue before each wait,
                // so a signal sent while it is busy is not lost.
                StartWorker();
                lock (s_work) s_work.Enqueue(job);
                s_signal.Set();
            }
            catch (Exception ex)
            {
                // tile is null if the error came before GetTile; Fallback then logs without a
                // zone.
                Fallback(tile, "exception: " + ex.Message);
                Vanilla(map, collider, mesh);
            }
        }

        private static void Vanilla(Heightmap map, MeshCollider collider, Mesh mesh)
        {
            collider.sharedMesh = mesh;
            // The game's mesh is on the collider now, so any cooked copy the tile held can go to
            // the pool.
            if (map != null && s_tiles.TryGetValue(map, out var tile))
            {
                ReleaseFront(tile);
                MarkAssigned(tile);
            }
        }

        // Assigns the game's own collision mesh at once; a cooked mesh in use goes back
        // to the pool and a cook in flight is left to finish and be recycled.
        private static void BuildNow(Tile tile)
        {
            var collider = ColliderOf(tile.Map);
            var mesh = CollisionMesh(tile.Map);
            if (tile.InFlight != null)
            {
                s_orphans.Add(tile.InFlight); // finishes, is collected and recycled later
                tile.InFlight = null;
            }
            // A tile without a collider still counts as assigned, so its zone doesn't stay
            // unready.
            if (collider != null) collider.sharedMesh = mesh;
            ReleaseFront(tile);
            MarkAssigned(tile);
        }

        private static Tile GetTile(Heightmap map)
        {
            if (s_tiles.TryGetValue(map, out var tile)) return tile;
            var collider = ColliderOf(map);
            // A tile first seen with a mesh already on its collider never holds its zone back.
            tile = new Tile { Map = map, Zone = ZoneSystem.GetZone(map.transform.position), EverAssigned = collider != null && collider.sharedMesh != null };
            s_tiles[map] = tile;
            if (!tile.EverAssigned) // no collider mesh yet: the zone is not ready until there is one
            {
                s_unreadyZones.TryGetValue(tile.Zone, out int n);
                s_unreadyZones[tile.Zone] = n + 1;
            }
            return tile;
        }

        private static void MarkAssigned(Tile t)
        {
            // Each tile lowers its zone's count at most once.
            if (t.EverAssigned) return;
            t.EverAssigned = true;
            if (s_unreadyZones.TryGetValue(t.Zone, out int n))
            {
                if (n <= 1) s_unreadyZones.Remove(t.Zone); else s_unreadyZones[t.Zone] = n - 1;
            }
        }

        private static void ReleaseFront(Tile t)
        {
            if (t.Front == null) return;
            Recycle(t.Front);
            t.Front = null;
        }

        private static void Recycle(Mesh m)
        {
            if (m == null) return;
            // Only main-thread code calls this, as Mesh.Clear and Object.Destroy require.
            if (s_pool.Count < PoolMax) { m.Clear(); s_pool.Push(m); }
            else UnityEngine.Object.Destroy(m);
        }

        private static void Fallback(Tile tile, string why)
        {
            s_fallbacks++;
            if (!s_fallbackLogged)
            {
                s_fallbackLogged = true;
                Plugin.Log.LogInfo("[TerrainColliderBake] a tile" + (tile != null ? " at zone " + tile.Zone.x + "," + tile.Zone.y : "") + " fell back to vanilla: " + why + " (logged once; counts in the 30 s Debug line)");
            }
        }

        // ---- tile lifetime ------------------------------------------------------

        // Runs before the game's OnDestroy body: the running cook finishes, is collected
        // and recycled on a later pass.
        [HarmonyPatch(typeof(Heightmap), "OnDestroy"), HarmonyPrefix]
        private static void BeforeDestroy(Heightmap __instance)
        {
            if (!s_tiles.TryGetValue(__instance, out var t)) return;
            if (t.InFlight != null) s_orphans.Add(t.InFlight);
            t.InFlight = null;
            // The collider is emptied before the copy goes back to the pool, so no collider keeps
            // a mesh that will be cleared.
            if (t.Front != null) { var c = ColliderOf(__instance); if (c != null) c.sharedMesh = null; ReleaseFront(t); }
            // Only a tile never assigned is still counted; MarkAssigned already took off the
            // others.
            if (!t.EverAssigned && s_unreadyZones.TryGetValue(t.Zone, out int n))
            {
                if (n <= 1) s_unreadyZones.Remove(t.Zone); else s_unreadyZones[t.Zone] = n - 1;
            }
            s_tiles.Remove(__instance);
        }

        // Drop the cook, release the mesh.
        [HarmonyPatch(typeof(Heightmap), "Clear"), HarmonyPrefix]
        private static void BeforeClear(Heightmap __instance)
        {
            if (!s_tiles.TryGetValue(__instance, out var t)) return;
            // A result already queued now comes back stale and is dropped.
            t.Version++;
            if (t.InFlight != null) { s_orphans.Add(t.InFlight); t.InFlight = null; }
            ReleaseFront(t);
        }

        // ---- the building-behind rule ---------------------------------------------

        // A ground query at p with a tile unbaked there builds that tile at once.
        private static void BuildAt(Vector3 p)
        {
            if (s_tiles.Count == 0) return;
            var map = Heightmap.FindHeightmap(p);
            // Only a tile waiting on a cook is built; one already cooked or built keeps its mesh.
            if (map != null && s_tiles.TryGetValue(map, out var tile) && tile.InFlight != null)
            {
                BuildNow(tile);
                s_forced++;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "GetGroundData"), HarmonyPrefix]
        private static void BeforeGroundData(ref Vector3 p) => BuildAt(p);

        // Every overload of these three taking a Vector3 position first: the query surface.
        [HarmonyPatch]
        private static class GroundQueries
        {
            private static bool Prepare() => TerrainColliderBake.Enabled != null && TerrainColliderBake.Enabled.Value;

            static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var m in typeof(ZoneSystem).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != nameof(ZoneSystem.GetGroundHeight) && m.Name != nameof(ZoneSystem.GetSolidHeight) && m.Name != nameof(ZoneSystem.FindFloor)) continue;
                    var ps = m.GetParameters();
                    // Harmony binds the prefix argument by name, so each target's Vector3
                    // parameter has to be called p.
                    if (ps.Length > 0 && ps[0].ParameterType == typeof(Vector3)) yield return m;
                }
            }

            private static void Prefix(Vector3 p) => BuildAt(p);
        }

        // A zone with a tile that has no collider yet is not ready.
        [HarmonyPatch(typeof(ZoneSystem), "IsZoneReadyForType"), HarmonyPostfix]
        private static void ReadyPostfix(Vector2s zoneID, ref bool __result)
        {
            // This only ever turns a ready answer into not ready.
            if (__result && s_unreadyZones.Count > 0 && s_unreadyZones.ContainsKey(zoneID)) __result = false;
        }

        // ---- the worker ---------------------------------------------------------

        private static void StartWorker()
        {
            if (s_thread != null) return;
            // One worker serves all tiles. It is a background thread, so it doesn't hold the
            // process open at exit.
            s_thread = new Thread(Work) { IsBackground = true, Name = "OblaLin terrain collider bake" };
            s_thread.Start();
        }

        private static void Work()
        {
            while (true)
            {
                Job job = null;
                lock (s_work) { if (s_work.Count > 0) job = s_work.Dequeue(); }
                if (job == null) { s_signal.WaitOne(); continue; }
                // Cooks by instance id with the collider's own cooking options, so the later
                // sharedMesh assign can reuse the cooked data. An exception marks the job failed
                // and the loop goes on.
                try { Physics.BakeMesh(job.MeshId, false, job.Options); }
                catch (Exception) { job.Failed = true; }
                job.Done = true; // last: a poller that sees Done sees the mesh too
            }
        }

        // ---- main-thread activity beside the frames ----

        internal static void Drain()
        {
            if (!s_anyQueued && s_orphans.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            try
            {
            // Walks backwards so RemoveAt doesn't skip an entry.
            for (int i = s_orphans.Count - 1; i >= 0; i--)
            {
                if (!s_orphans[i].Done) continue;
                Recycle(s_orphans[i].Mesh);
                s_orphans.RemoveAt(i);
            }
            if (s_tiles.Count > 0)
            {
                Player me = Player.m_localPlayer;
                // The default zone is never used, because IsNear below only runs when there is a
                // player.
                var pz = me != null ? ZoneSystem.GetZone(me.transform.position) : new Vector2s();
                // The character scan runs at most every 0.5 s, covering every tile of that pass.
                bool charScan = now >= s_nextCharacterCheck;
                if (charScan) s_nextCharacterCheck = now + CharacterCheckSeconds;
                s_scan.Clear();
                foreach (var t in s_tiles.Values) if (t.InFlight != null) s_scan.Add(t); // collect first, build after
                // Cleared only when no tile has a cook; Assign sets it again. Orphans keep Drain
                // running on their own.
                if (s_scan.Count == 0) s_anyQueued = false;
                foreach (var tile in s_scan)
                {
                    // A destroyed Heightmap compares equal to null here.
                    if (tile.Map == null) continue;
                    var job = tile.InFlight;
                    if (me != null && IsNear(tile.Zone, pz)) { BuildNow(tile); s_nearNow++; continue; } // player moved onto it
                    // Only a tile that never had a collider mesh is forced for a creature. One
                    // with an older mesh keeps it until the cook lands.
                    if (!tile.EverAssigned && charScan && CharacterIn(tile)) { BuildNow(tile); s_forced++; continue; } // a creature stands in the zone
                    if (!job.Done)
                    {
                        // After 10 s the game's mesh goes on, and the late cook is orphaned and
                        // recycled when it finishes.
                        if (now - job.QueuedAt > FallbackSeconds)
                        {
                            Fallback(tile, "cook not done in " + FallbackSeconds.ToString("0") + " s");
                            BuildNow(tile);
                        }
                        continue;
                    }
                    tile.InFlight = null;
                    // A failed cook falls back to the game's mesh. A stale result is dropped and
                    // the collider keeps what it has.
                    if (job.Failed || job.Version != tile.Version)
                    {
                        s_orphans.Add(job); // stale mesh, never assigned
                        if (job.Failed) { s_failed++; Fallback(tile, "the cook failed"); BuildNow(tile); }
                        else s_dropped++;
                        continue;
                    }
                    var collider = ColliderOf(tile.Map);
                    // With the collider gone, the cooked copy is never assigned and is recycled
                    // once done.
                    if (collider == null) { s_orphans.Add(job); continue; }
                    var superseded = tile.Front;
                    // The new mesh goes on before the old copy is recycled, so the collider never
                    // holds a cleared mesh.
                    collider.sharedMesh = job.Mesh;
                    tile.Front = job.Mesh;
                    if (superseded != null) Recycle(superseded); // the previous cooked mesh
                    MarkAssigned(tile);
                    s_baked++;
                }
            }
            }
            catch (Exception ex) // anything not per-tile: everything vanilla from the next frame
            {
                // Assign goes vanilla from now on. Each tile still waiting is built at once, and
                // one failure doesn't stop the rest.
                s_standDown = true;
                Plugin.Log.LogWarning("[TerrainColliderBake] stood down after an error; vanilla builds every collider from now on: " + ex.Message);
                foreach (var t in s_tiles.Values)
                    if (t.Map != null && t.InFlight != null) { try { BuildNow(t); } catch { } }
            }
            if (now < s_nextLog) return;
            s_nextLog = now + 30f;
            // Logged only if a tile was cooked, built at once or fell back; the counters reset
            // every 30 s either way.
            if ((s_baked | s_nearNow | s_forced | s_fallbacks) != 0 && FfLog.DebugOn)
                Plugin.Log.LogDebug(string.Format("[TerrainColliderBake] last 30 s: {0} tile(s) cooked off the main thread, {1} near you built at once, {2} built at once for a ground query or a creature, {3} older cook(s) dropped, {4} fell back to vanilla, {5} failed; {6} waiting to free, pool {7}",
                    s_baked, s_nearNow, s_forced, s_dropped, s_fallbacks, s_failed, s_orphans.Count, s_pool.Count));
            s_baked = s_nearNow = s_forced = s_dropped = s_fallbacks = s_failed = 0;
        }

        private static bool CharacterIn(Tile t)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                var z = ZoneSystem.GetZone(c.transform.position);
                if (z.x == t.Zone.x && z.y == t.Zone.y) return true;
            }
            return false;
        }

        private static bool IsNear(Vector2s a, Vector2s z)
        {
            // For example, with the player in zone (4,7), tiles in zones x 3..5 by y 6..8 are
            // near.
            return Mathf.Abs(a.x - z.x) <= 1 && Mathf.Abs(a.y - z.y) <= 1;
        }
    }
}
