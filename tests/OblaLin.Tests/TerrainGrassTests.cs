/*
 * Tests run against a live game host in the shared "game" collection and drive terrain and grass
 * fixes directly. They build heightmap tiles, terrain compilers and clutter patches, act on them,
 * and assert on meshes, queues, paint masks and log lines with the fix on. Many then flip the
 * fix's config entry and assert the vanilla outcome. Each test restores the settings it changed
 * and destroys its objects in finally, because ZoneSystem.instance, ClutterSystem.instance and the
 * config entries are shared by every later test. Private helpers build the tiles (Map, DrawnMap,
 * Tile), read render mesh data, measure allocation and close a 30 s report window with LongFrame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OblaLin.Moved;
using OblaLin.Fixes;
using UnityEngine;
using Xunit;

namespace OblaLin.Tests
{
    [Collection("game")]
    public class TerrainGrassTests
    {
        // J032: border normals of two side-by-side tiles are taken across the seam from both tiles' heights, so they match.
        [Fact]
        public void J032_SmoothLightingAcrossTileBorders()
        {
            // Two tiles 32 m apart on x, so a's east column and b's west column meet on one seam;
            // only a gets a MeshRenderer.
            Heightmap a = DrawnMap(new Vector3(3000f, 0f, -3000f), true);
            Heightmap b = DrawnMap(new Vector3(3032f, 0f, -3000f), true);
            a.m_cornerBiomes = new BiomeSector[4];
            try
            {
                for (int i = 0; i < b.m_heights.Count; i++)
                {
                    // i % 33 == 0 picks column 0 of each 33-vertex row, so b's west edge stays at
                    // 0 m and the next column rises to 2 m, while a's heights are left untouched.
                    b.m_heights[i] = i % 33 == 0 ? 0f : 2f;
                }
                a.RebuildRenderMesh();
                b.RebuildRenderMesh();
                // Two frames run before the normals are read, so rebuild work finished inside a
                // frame is already in the meshes.
                GameHost.Frames(2);
                // 16 * 33 + 32 is row 16, column 32 (a's east edge) and 16 * 33 is row 16, column
                // 0 (b's west edge): the same seam vertex seen from each tile.
                Vector3 east = Normals(a)[16 * 33 + 32], west = Normals(b)[16 * 33];
                Assert.True(Vector3.Angle(east, west) < 0.01f);
                // The 2 m rise just inside b tilts the shared normal toward -x, which a's normal
                // can only show if it was taken from b's heights.
                Assert.True(east.x < -0.5f);
                Plugin.TerrainCrease.Value = false;
                a.RebuildRenderMesh();
                GameHost.Frames(2);
                // With the crease fix off, a's edge normal comes from a's own untouched heights
                // alone and is straight up.
                Assert.Equal(Vector3.up, Normals(a)[16 * 33 + 32]);
            }
            finally
            {
                // Restored to true here, the value the other tests expect.
                Plugin.TerrainCrease.Value = true;
                Object.DestroyImmediate(a.gameObject);
                Object.DestroyImmediate(b.gameObject);
            }
        }

        // J033: a paint op at a zone border whose neighbour tile is not loaded is replayed on that tile's compiler once it draws.
        [Fact]
        public void J033_TerrainEditFinishedOnTileLoadedLater()
        {
            // The border lies on the east edge of tile a (centre x -2560) and the west edge of
            // tile b (centre -2496), 32 m from each centre with b's width of 64.
            Vector3 border = new Vector3(-2528f, 0f, 2560f);
            Vector3 later = new Vector3(-2496f, 0f, 2560f);
            GameObject prefabs = new GameObject("prefabs");
            // Children of an inactive parent don't wake, so the op and compiler prefabs never run
            // their own components.
            prefabs.SetActive(false);
            GameObject opPrefab = new GameObject("paint_op");
            opPrefab.transform.SetParent(prefabs.transform, false);
            opPrefab.AddComponent<TerrainOp>();
            GameObject compilerPrefab = new GameObject("_TerrainCompiler");
            compilerPrefab.transform.SetParent(prefabs.transform, false);
            compilerPrefab.transform.position = later;
            compilerPrefab.AddComponent<TerrainComp>();
            // The paint_op prefab is reachable through ObjectDB only for this test; finally
            // removes it.
            ObjectDB.instance.m_items.Add(opPrefab);
            Heightmap a = Map(new Vector3(-2560f, 0f, 2560f), false);
            GameObject op = new GameObject("paint_op");
            // The op starts inactive so its paint settings are in place before its TerrainOp
            // wakes.
            op.SetActive(false);
            op.transform.position = border;
            op.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_paintCleared = true, m_paintRadius = 4f };
            GameObject b = new GameObject("terrain tile");
            // The tile starts inactive so its width and compiler prefab are set before its
            // Heightmap wakes.
            b.SetActive(false);
            b.transform.position = later;
            b.AddComponent<MeshRenderer>();
            Heightmap hb = b.AddComponent<Heightmap>();
            hb.m_width = 64;
            hb.m_terrainCompilerPrefab = compilerPrefab;
            try
            {
                // Order matters: the op fires while only tile a exists, so the part past the
                // border has no tile; b is woken after it.
                op.SetActive(true);
                b.SetActive(true);
                TerrainComp compiler = TerrainComp.FindTerrainCompiler(later);
                Assert.NotNull(compiler);
                // 32 * 65 is row 32, column 0 of a 65-wide mask (width 64 plus one): b's west edge
                // at the border's z, where the replayed clear must have put a g value.
                Assert.True(compiler.m_paintMask[32 * 65].g > 0f);
            }
            finally
            {
                ObjectDB.instance.m_items.Remove(opPrefab);
                // The compiler was created at run time from compilerPrefab, so it is looked up and
                // destroyed on its own; ?. covers the case where none was made.
                Object.DestroyImmediate(TerrainComp.FindTerrainCompiler(later)?.gameObject);
                foreach (GameObject go in new[] { op, b, a.gameObject, prefabs })
                {
                    Object.DestroyImmediate(go);
                }
            }
        }

        // J034: built far tiles asked to rebuild are queued (their zone not ready) and drained at most 3 a frame, nearest first.
        [Fact]
        public void J034_FarTerrainRebuildsSpreadNearestFirst()
        {
            // Five tiles from x 2000 outward in 64 m steps, listed in that order.
            List<Heightmap> maps = Enumerable.Range(0, 5).Select(i => Map(new Vector3(2000f + i * 64f, 0f, 2000f), false)).ToList();
            try
            {
                foreach (Heightmap hm in maps)
                {
                    hm.m_regenRequest = Heightmap.RegenRequest.Full;
                    hm.Regenerate();
                }
                // Every request is still Full right after Regenerate, so none was built at once;
                // all five were queued.
                Assert.All(maps, m => Assert.Equal(Heightmap.RegenRequest.Full, m.m_regenRequest));
                Assert.False(ZoneSystem.instance.IsZoneReadyForType(ZoneSystem.GetZone(maps[4].transform.position), ZDO.ObjectType.Default));
                // One zone update is one drain of the queue.
                ZoneSystem.instance.Update();
                int built = maps.Count(m => m.m_regenRequest == Heightmap.RegenRequest.None);
                // Between 1 and 3 built in one drain shows the per-frame cap of 3.
                Assert.InRange(built, 1, 3);
                // Since the list runs outward, the built ones must be a prefix of it: for example,
                // with 2 built, maps[0] and maps[1] are done and maps[2..4] still wait.
                Assert.All(maps.Take(built), m => Assert.Equal(Heightmap.RegenRequest.None, m.m_regenRequest));
                TerrainRebuildSpread.ConfigEnabled.Value = false;
                // With the spread off, Regenerate builds at once and clears the request.
                maps[4].Regenerate();
                Assert.Equal(Heightmap.RegenRequest.None, maps[4].m_regenRequest);
            }
            finally
            {
                TerrainRebuildSpread.ConfigEnabled.Value = true;
                maps.ForEach(m => Object.DestroyImmediate(m.gameObject));
                // One more update after the tiles are destroyed, so the shared zone system runs
                // with them gone before the next test.
                ZoneSystem.instance.Update();
            }
        }

        /// <summary>
        /// Written by the Harmony postfix below; holds the regen request a tile had when Generate
        /// returned.
        /// </summary>
        private static Heightmap.RegenRequest s_built;
        private static void Built(Heightmap __instance) => s_built = __instance.m_regenRequest;

        // J035: a paint-only rebuild asked of a tile that lost its render mesh is built Full, also with the spread off.
        [Fact]
        public void J035_MeshlessPaintOnlyRebuildBuiltAtOnce()
        {
            Heightmap hm = Map(new Vector3(2000f, 0f, -2000f), false);
            var h = new HarmonyLib.Harmony("test.generate");
            // Patched under its own Harmony id, so UnpatchAll with that id in finally removes only
            // this postfix.
            h.Patch(HarmonyLib.AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Generate)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(TerrainGrassTests), nameof(Built)));
            // The spread is turned off to show the Full build happens without it as well.
            TerrainRebuildSpread.ConfigEnabled.Value = false;
            try
            {
                // Dropping the render mesh is the "lost its render mesh" case; the Poke call is
                // the paint-only request of the heading.
                hm.m_renderMesh = null;
                hm.Poke(false, true);
                Assert.Equal(Heightmap.RegenRequest.Full, s_built);
                // The rebuild made a new render mesh with vertices.
                Assert.True(hm.m_renderMesh.vertexCount > 0);
            }
            finally
            {
                TerrainRebuildSpread.ConfigEnabled.Value = true;
                h.UnpatchAll("test.generate");
                Object.DestroyImmediate(hm.gameObject);
            }
        }

        // J036: a never-built far tile whose compiler ZDO waits builds at once; its zone holds other objects but not the compiler.
        [Fact]
        public void J036_EditedTileFirstBuildMerged()
        {
            Vector3 pos = new Vector3(-2000f, 0f, -1000f);
            Vector2s zone = ZoneSystem.GetZone(pos);
            // A compiler ZDO at the tile's position, made with the stable hash of the compiler's
            // name, stands for the compiler that waits.
            ZDO compiler = ZDOMan.instance.CreateNewZDO(pos, "_TerrainCompiler".GetStableHashCode());
            GameObject prefab = new GameObject("_TerrainCompiler");
            GameObject go = new GameObject("terrain tile");
            go.transform.position = pos;
            // Inactive so the compiler prefab is set before the Heightmap wakes.
            go.SetActive(false);
            Heightmap hm = go.AddComponent<Heightmap>();
            hm.m_terrainCompilerPrefab = prefab;
            // The merge option is off by default and finally turns it back off.
            TerrainRebuildSpread.ConfigMergeFirstBuild.Value = true;
            ZoneSystem.instance.m_generatedZones.Add(zone);
            // Marking the zone generated and giving it ZoneData makes it count as loaded for
            // terrain.
            ZoneSystem.instance.m_zones[zone] = new ZoneSystem.ZoneData();
            try
            {
                go.SetActive(true);
                // Heights filled as soon as the tile wakes show the first build ran at once, not
                // in a later drain.
                Assert.True(hm.m_heights.Count > 0);
                Assert.False(ZoneSystem.instance.IsZoneReadyForType(zone, ZDO.ObjectType.Default));
                // Default objects of the zone are still held while the terrain compiler may load.
                Assert.True(ZoneSystem.instance.IsZoneReadyForType(zone, ZDO.ObjectType.Terrain));
            }
            finally
            {
                TerrainRebuildSpread.ConfigMergeFirstBuild.Value = false;
                ZoneSystem.instance.m_generatedZones.Remove(zone);
                ZoneSystem.instance.m_zones.Remove(zone);
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(prefab);
                // The ZDO is destroyed so it doesn't outlive the test in the shared ZDOMan.
                ZDOMan.instance.DestroyZDO(compiler);
                ZoneSystem.instance.Update();
            }
        }

        // J037: a far tile's collider is cooked on the worker and assigned by a later drain; its zone is not ready until then.
        [Fact]
        public void J037_FarColliderBakedOffMainThread()
        {
            Heightmap hm = Map(new Vector3(-2000f, 0f, 2000f), true);
            MeshCollider col = hm.GetComponent<MeshCollider>();
            Vector2s zone = ZoneSystem.GetZone(hm.transform.position);
            try
            {
                // Right after the tile wakes, the collider has no mesh: the cook is still out.
                Assert.Null(col.sharedMesh);
                Assert.False(ZoneSystem.instance.IsZoneReadyForType(zone, ZDO.ObjectType.Default));
                // Polls for up to 500 steps of 10 ms (about 5 s), each step one drain that may
                // assign the cooked mesh.
                for (int i = 0; i < 500 && col.sharedMesh == null; i++)
                {
                    Thread.Sleep(10);
                    ZoneSystem.instance.Update();
                }
                Assert.NotNull(col.sharedMesh);
                // The assigned mesh is a separate Mesh from the game's m_collisionMesh, the cooked
                // copy.
                Assert.NotSame(hm.m_collisionMesh, col.sharedMesh);
                Assert.True(ZoneSystem.instance.IsZoneReadyForType(zone, ZDO.ObjectType.Default));
            }
            finally
            {
                Object.DestroyImmediate(hm.gameObject);
            }
        }

        // J037: a ground query on a tile whose cook is still out builds its collider at once with the game's own mesh.
        [Fact]
        public void J037_GroundQueryBuildsUnbakedTileAtOnce()
        {
            Heightmap hm = Map(new Vector3(-2000f, 0f, 3000f), true);
            MeshCollider col = hm.GetComponent<MeshCollider>();
            try
            {
                Assert.Null(col.sharedMesh);
                // Only the side effect of the ground query matters; the height is discarded.
                ZoneSystem.instance.GetGroundHeight(hm.transform.position, out _);
                // The collider now holds the game's own collision mesh itself, not a cooked copy.
                Assert.Same(hm.m_collisionMesh, col.sharedMesh);
            }
            finally
            {
                Object.DestroyImmediate(hm.gameObject);
            }
        }

        // J038: a zone whose root is not in m_zones is not ready for its terrain compiler; a loaded one is.
        [Fact]
        public void J038_ZoneNotReadyForTerrainUntilInstalled()
        {
            ZoneSystem zs = ZoneSystem.instance;
            // Zone (90, 90) is far from any zone the other tests load.
            Vector2s far = new Vector2s(90, 90);
            Assert.False(zs.IsZoneReadyForType(far, ZDO.ObjectType.Terrain));
            // An unloaded zone is still ready for Default objects; only terrain compilers are
            // held.
            Assert.True(zs.IsZoneReadyForType(far, ZDO.ObjectType.Default));
            // Installing ZoneData for the zone is what makes it ready for terrain.
            zs.m_zones[far] = new ZoneSystem.ZoneData();
            try
            {
                Assert.True(zs.IsZoneReadyForType(far, ZDO.ObjectType.Terrain));
            }
            finally
            {
                zs.m_zones.Remove(far);
            }
            // The hold is also reported once in the Info log.
            Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Info") && l.Contains("[ZoneGate] terrain compiler(s) held"));
        }

        // J039: a modifier that only paints asks its tile for a paint-only rebuild (no Full request); one that levels still asks Full.
        [Fact]
        public void J039_PaintOnlyModifierSkipsFullRebuild()
        {
            Heightmap hm = Map(new Vector3(-2000f, 0f, -2000f), false);
            TerrainModifier tm = new GameObject("paint").AddComponent<TerrainModifier>();
            tm.transform.position = hm.transform.position;
            // Only m_paintCleared is set, so this modifier paints without changing heights.
            tm.m_paintCleared = true;
            try
            {
                tm.PokeHeightmaps();
                // A None request shows no Full rebuild was queued for the paint-only change.
                Assert.Equal(Heightmap.RegenRequest.None, hm.m_regenRequest);
                Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Info") && l.Contains("paint-only terrain rebuilds are acting"));
                // Levelling changes heights, so the same modifier now needs a Full rebuild.
                tm.m_level = true;
                tm.PokeHeightmaps();
                Assert.Equal(Heightmap.RegenRequest.Full, hm.m_regenRequest);
            }
            finally
            {
                Object.DestroyImmediate(tm.gameObject);
                Object.DestroyImmediate(hm.gameObject);
                ZoneSystem.instance.Update();
            }
        }

        // J040: a render rebuild with the same inputs as the last one is skipped (the mesh keeps a mark set on it); off, it rebuilds.
        [Fact]
        public void J040_UnchangedTerrainRenderSkipped()
        {
            Heightmap hm = DrawnMap(new Vector3(3000f, 0f, -2000f), false);
            // The worker render path is off, so the rebuilds below run on the main thread and are
            // done when the call returns.
            TerrainRenderShortcuts.OffMain.Value = false;
            try
            {
                hm.RebuildRenderMesh();
                List<Vector3> vertices = new List<Vector3>();
                hm.m_renderMesh.GetVertices(vertices);
                // The first vertex's height is written straight into the mesh to 7 m; the tile's
                // heights still say 0.
                vertices[0] = new Vector3(vertices[0].x, 7f, vertices[0].z);
                hm.m_renderMesh.SetVertices(vertices);
                hm.RebuildRenderMesh();
                // The 7 m survived, so the second rebuild with unchanged inputs was skipped and
                // never rewrote the mesh.
                Assert.Equal(7f, FirstHeight(hm));
                TerrainRenderShortcuts.SkipUnchanged.Value = false;
                hm.RebuildRenderMesh();
                // With skipping off, the rebuild rewrites the vertex from the heights: 7 m back to
                // 0 m.
                Assert.Equal(0f, FirstHeight(hm));
            }
            finally
            {
                TerrainRenderShortcuts.OffMain.Value = true;
                TerrainRenderShortcuts.SkipUnchanged.Value = true;
                Object.DestroyImmediate(hm.gameObject);
            }
        }

        // J041: a full Generate starts a worker job; the render rebuild's self-test finds the worker's colours and UVs equal
        // to the game's; with the self-test off, the rebuild shows the worker's data in place of the game's own build.
        [Fact]
        public void J041_TerrainRenderDataOffMainThread()
        {
            Heightmap hm = DrawnMap(new Vector3(3000f, 0f, -1000f), false);
            // Corner 1 is set to Ocean so the corners differ and the colours have something to
            // compare.
            hm.m_cornerBiomes[1] = new BiomeSector { m_biome = Heightmap.Biome.Ocean };
            TerrainRenderShortcuts.VerifyOffMain.Value = true;
            // s_jobs and s_offMainUsed are private statics of TerrainRenderShortcuts, read by
            // reflection: the worker job per tile and the count of rebuilds that used worker data.
            var jobs = (Dictionary<Heightmap, TerrainRenderShortcuts.Job>)HarmonyLib.AccessTools.Field(typeof(TerrainRenderShortcuts), "s_jobs").GetValue(null);
            var used = HarmonyLib.AccessTools.Field(typeof(TerrainRenderShortcuts), "s_offMainUsed");
            // The rebuild takes the worker's data only once the worker is done.
            void GenerateAndWait()
            {
                // A request of All makes Generate a full one, which starts the worker job.
                hm.m_regenRequest = Heightmap.RegenRequest.All;
                hm.Generate();
                // Waits up to 500 steps of 10 ms while a job for this tile exists and isn't done;
                // with no job in the map the loop ends at once.
                for (int i = 0; i < 500 && jobs.TryGetValue(hm, out var job) && !job.Done; i++) Thread.Sleep(10);
            }
            try
            {
                GenerateAndWait();
                // This rebuild compares the worker's data with the game's: one comparison.
                hm.RebuildRenderMesh();
                // The 30 s census: a long frame closes its window, the next (skipped) rebuild logs it.
                LongFrame();
                // Same inputs as before, so this rebuild is skipped; it is the call that writes
                // out the closed window's census.
                hm.RebuildRenderMesh();
                Assert.True(GameFixture.Logged("self-test: 1 compared, 0 differed"));
                TerrainRenderShortcuts.VerifyOffMain.Value = false;
                // Ash Lands on corner 1 changes the inputs, so the next build and rebuild run
                // again with new colours.
                hm.m_cornerBiomes[1] = new BiomeSector { m_biome = Heightmap.Biome.AshLands };
                GenerateAndWait();
                // The counter is read before the rebuild so one use of worker data shows as
                // exactly +1.
                int before = (int)used.GetValue(null);
                hm.RebuildRenderMesh();
                var colours = new List<Color32>();
                hm.m_renderMesh.GetColors(colours);
                Assert.Equal(before + 1, (int)used.GetValue(null));
                // Index m_width is the last vertex of the first row; its colour must equal the
                // biome colour of corner 1 from the worker's data.
                Assert.Equal(Heightmap.GetBiomeColor(hm.m_cornerBiomes[1]), colours[hm.m_width]);
            }
            finally
            {
                TerrainRenderShortcuts.VerifyOffMain.Value = false;
                // Clears the All request the test set before the tile is destroyed.
                hm.m_regenRequest = Heightmap.RegenRequest.None;
                Object.DestroyImmediate(hm.gameObject);
            }
        }

        // J042: tiles with the same biome corners share one colour table, replayed vertex by vertex (a tile of
        // other biomes gets its own): same colours as vanilla, and the 30 s report counts the replays.
        [Fact]
        public void J042_TileColourTablesShared()
        {
            Heightmap[] maps = new Heightmap[4];
            for (int i = 0; i < 4; i++)
            {
                // Four tiles 32 m apart on x.
                maps[i] = DrawnMap(new Vector3(3000f + 32f * i, 0f, 0f), false);
                // Tiles 0 and 1 get Deep North on corner 2, tiles 2 and 3 Ash Lands: two corner
                // sets, two tiles each.
                maps[i].m_cornerBiomes[2] = new BiomeSector { m_biome = i < 2 ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands };
            }
            try
            {
                // The first long frame starts a fresh 30 s window, so only the four rebuilds below
                // fall in it.
                LongFrame();
                foreach (Heightmap hm in maps)
                {
                    hm.RebuildRenderMesh();
                }
                // The second long frame closes the window holding the four rebuilds.
                LongFrame();
                // The colours are captured here, before tile 0 is changed below.
                List<Color32>[] colours = maps.Select(hm => { List<Color32> c = new List<Color32>(); hm.m_renderMesh.GetColors(c); return c; }).ToArray();
                maps[0].m_cornerBiomes[3] = maps[0].m_cornerBiomes[2];
                // This rebuild, the first after the window closed, writes the report: 4 rebuilds,
                // 2 tables filled (tiles 0 and 2), 2 from the cache (tiles 1 and 3).
                maps[0].RebuildRenderMesh();
                Assert.True(GameFixture.Logged("[TileColours] last 30 s: 4 near tile rebuild(s), 2 from a cached table, 2 table(s) filled"));
                Assert.Equal(colours[1], colours[0]);
                // 32 * 33 is row 32, column 0; there the Ash Lands tile 2 and the Deep North tile
                // 0 must differ.
                Assert.NotEqual(colours[2][32 * 33], colours[0][32 * 33]);
            }
            finally
            {
                foreach (Heightmap hm in maps)
                {
                    Object.DestroyImmediate(hm.gameObject);
                }
            }
        }

        // J043: Generate copies the build heights in bulk (same heights); ApplyModifiers reuses its scratch arrays.
        [Fact]
        public void J043_FasterHeightmapGenerate()
        {
            Heightmap hm = Map(new Vector3(-2000f, 0f, 0f), false);
            // Build data for this tile's own centre, width and scale.
            HeightmapBuilder.HMBuildData data = new HeightmapBuilder.HMBuildData(hm.transform.position, hm.m_width, hm.m_scale, false, WorldGenerator.instance);
            // Heights 0, 1, 2, … one per vertex, so a copy that misplaced or dropped any value
            // would fail the equality below.
            data.m_baseHeights.AddRange(Enumerable.Range(0, hm.m_heights.Count).Select(i => (float)i));
            try
            {
                // Placed in the builder's ready list so Generate takes this data instead of
                // building it.
                HeightmapBuilder.instance.m_ready.Add(data);
                hm.Generate();
                Assert.Equal(data.m_baseHeights, hm.m_heights);
                // A first call sizes the scratch arrays, so the measured call below can reuse
                // them.
                hm.ApplyModifiers();
                long on = Allocated(hm.ApplyModifiers);
                HeightmapGenerateFast.Enabled.Value = false;
                long off = Allocated(hm.ApplyModifiers);
                // With the fix on, the call must allocate under half as much as with it off.
                Assert.True(on < off / 2, on + " vs " + off);
                Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Info") && l.Contains("Faster Heightmap Generate on"));
            }
            finally
            {
                HeightmapGenerateFast.Enabled.Value = true;
                Object.DestroyImmediate(hm.gameObject);
            }
        }

        // J044: a sync request for a queued tile moves to 2nd in the queue; the builder's ready-tile cap follows the setting.
        [Fact]
        public void J044_UrgentTerrainTileBuildsFirst()
        {
            // A fresh builder, not the shared instance, so its lists start empty.
            HeightmapBuilder b = new HeightmapBuilder();
            for (int i = 0; i < 4; i++)
            {
                // Four queued tiles at x 0, 64, 128 and 192.
                b.m_toBuild.Add(new HeightmapBuilder.HMBuildData(new Vector3(i * 64f, 0f, 0f), 32, 1f, false, null));
            }
            // The sync request for the last one (x 192) moves it to index 1.
            b.RequestTerrainSync(new Vector3(192f, 0f, 0f), 32, 1f, false, null);
            Assert.Equal(192f, b.m_toBuild[1].m_center.x);
            for (int i = 0; i < 16; i++)
            {
                // Sixteen ready entries fill the builder to the default cap of 16.
                b.m_ready.Add(new HeightmapBuilder.HMBuildData(Vector3.zero, 1, 1f, true, null));
            }
            try
            {
                // Raising the cap to 17 leaves room for one more.
                HeightmapQueueJump.ReadyCap.Value = 17;
                b.BuildThread();
                // One build adds one: 16 + 1 = 17, the cap.
                Assert.Equal(17, b.m_ready.Count);
                b.BuildThread();
                // At the cap, a second call adds nothing.
                Assert.Equal(17, b.m_ready.Count);
            }
            finally
            {
                HeightmapQueueJump.ReadyCap.Value = 16;
            }
        }

        // J045: Deep North cultivate on a zone line: the later tile's shared border vertex keeps the first tile's result.
        [Fact]
        public void J045_SnowPaintCountedOnceAcrossZoneLine()
        {
            // Two tiles 32 m apart in Deep North; the line x 1016 lies halfway between their
            // centres (1000 and 1032).
            TerrainComp a = Tile(new Vector3(1000f, 0f, 12500f));
            TerrainComp b = Tile(new Vector3(1032f, 0f, 12500f));
            TerrainOp.Settings paint = new TerrainOp.Settings { m_paintType = TerrainModifier.PaintType.Cultivate, m_paintRadius = 2f };
            Vector3 line = new Vector3(1016f, 0f, 12500f);
            // ia is row 16, column 32 (a's east edge) and ib is row 16, column 0 (b's west edge):
            // one vertex on the line seen by each tile.
            int ia = 16 * 33 + 32, ib = 16 * 33;
            try
            {
                SnowPaintOnce.Enabled.Value = true;
                // b's vertex starts at 0.5 so the test can tell whether b painted on top of it or
                // took a's result.
                b.m_paintMask[ib].g = 0.5f;
                a.PaintCleared(line, paint);
                b.PaintCleared(line, paint);
                Assert.Equal(0.25f, a.m_paintMask[ia].g);
                // a's paint gives 0.25 at the vertex and b keeps that result, in place of its own
                // 0.5 plus another stroke.
                Assert.Equal(0.25f, b.m_paintMask[ib].g);
                Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Info") && l.Contains("snow paint once: a snow edit on a zone line counted once"));
                SnowPaintOnce.Enabled.Value = false;
                a.m_paintMask[ia].g = 0f;
                b.m_paintMask[ib].g = 0.5f;
                a.PaintCleared(line, paint);
                b.PaintCleared(line, paint);
                // With the fix off, b adds its own stroke: 0.5 + 0.25 = 0.75, so the edit counts
                // twice at the line.
                Assert.Equal(0.75f, b.m_paintMask[ib].g);
            }
            finally
            {
                SnowPaintOnce.Enabled.Value = false;
                Object.DestroyImmediate(a.gameObject);
                Object.DestroyImmediate(b.gameObject);
            }
        }

        // J046: terrain data saved without the snow timer loads with timer 0, and the owner saves it in full again.
        [Fact]
        public void J046_TerrainSavedWithoutSnowTimerLoads()
        {
            GameObject go = new GameObject("_TerrainCompiler");
            go.transform.position = new Vector3(4000f, 0f, 4000f);
            // The ZNetView gives the object its ZDO, where the terrain data is saved under the
            // hash of "TCData".
            ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
            TerrainComp tc = go.AddComponent<TerrainComp>();
            int hash = "TCData".GetStableHashCode();
            try
            {
                // A non-zero snow time so the 0 after loading shows the timer was reset.
                tc.m_snowTime = 5.0;
                ZPackage pkg = new ZPackage();
                // The package holds only a generation time (one double) and no snow timer.
                pkg.Write(7.0);
                zdo.Set(hash, pkg.GetArray());
                Assert.True(tc.Load());
                Assert.Equal(7.0, tc.m_generationTime);
                Assert.Equal(0.0, tc.m_snowTime);
                // 16 bytes after loading: the generation time written here plus 8 more, the data
                // saved in full again.
                Assert.Equal(16, zdo.GetByteArray(hash).Length);
                Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Info") && l.Contains("saved without the snow timer") && l.Contains("saved it in full again"));
            }
            finally
            {
                Object.DestroyImmediate(go);
            }
        }

        // J047: the retired round-view setting only says it does nothing when set true.
        [Fact]
        public void J047_RetiredRoundViewSettingOnlyNotes()
        {
            try
            {
                // Setting it true must only log the note; nothing is asserted about terrain.
                RadialLodHide.Enabled.Value = true;
                Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Info") && l.Contains("Far Terrain Fits Round View Distance is retired"));
            }
            finally
            {
                RadialLodHide.Enabled.Value = false;
            }
        }

        // J048: the terrain classes src was missing: unchanged collision is not rebuilt, cooking options set, draw census line.
        [Fact]
        public void J048_TerrainCollisionSkipCookingAndCensus()
        {
            // A near tile with a collider, built at once.
            Heightmap hm = Map(new Vector3(10f, 0f, 10f), true);
            MeshCollider col = hm.GetComponent<MeshCollider>();
            try
            {
                Mesh first = col.sharedMesh;
                Assert.NotNull(first);
                // A new empty Mesh is assigned while the heights stay as they were.
                hm.m_collisionMesh = new Mesh();
                hm.RebuildCollisionMesh();
                // Unchanged heights, so the rebuild was skipped and the collider keeps its first
                // mesh.
                Assert.Same(first, col.sharedMesh);
                hm.m_heights[0] = 1f;
                // A changed height makes the rebuild run and hand over the current collision mesh.
                hm.RebuildCollisionMesh();
                Assert.Same(hm.m_collisionMesh, col.sharedMesh);
                TerrainCookingOptions.Enabled.Value = true;
                // A non-None option is set first, so the None read below shows the rebuild set it.
                col.cookingOptions = (MeshColliderCookingOptions)2;
                hm.RebuildCollisionMesh();
                Assert.Equal(MeshColliderCookingOptions.None, col.cookingOptions);
                TerrainDrawCensus.On.Value = true;
                // One zone update with the census on writes its line.
                ZoneSystem.instance.Update();
                Assert.Contains(GameFixture.Lines, l => l.Contains("terrain draw census:"));
            }
            finally
            {
                TerrainCookingOptions.Enabled.Value = false;
                TerrainDrawCensus.On.Value = false;
                Object.DestroyImmediate(hm.gameObject);
            }
        }

        // J049: after one vanilla pass, a frame that stays inside the band skips vanilla's walk (no timer reset), same patches.
        [Fact]
        public void J049_GrassUpdatedOnlyAtRadiusEdge()
        {
            ClutterSystem cs = ClutterSystem.instance;
            // Starts from no patches, so the keys below come only from this test.
            ClearGrass(cs);
            GrassEdgeUpdate.Enabled.Value = true;
            try
            {
                // A first full pass builds the patches around Far, each with a timer of 0.02.
                cs.UpdateGrass(0.02f, true, Far);
                var keys = cs.m_patches.Keys.ToList();
                cs.UpdateGrass(0.5f, false, Far);
                Assert.Equal(keys, cs.m_patches.Keys.ToList());
                // The 0.5 s frame left every timer at 0.02, so vanilla's walk over the patches
                // didn't run.
                Assert.All(cs.m_patches.Values, p => Assert.Equal(0.02f, p.m_timer));
                GrassEdgeUpdate.Enabled.Value = false;
                cs.UpdateGrass(0.5f, false, Far);
                // With the fix off, vanilla's walk runs and each timer takes the 0.5.
                Assert.All(cs.m_patches.Values, p => Assert.Equal(0.5f, p.m_timer));
            }
            finally
            {
                GrassEdgeUpdate.Enabled.Value = false;
                ClearGrass(cs);
            }
        }

        // J050: a forced rebuild of reset grass builds a fixed 4 patches a frame and asks for the next frame; off, all at once.
        [Fact]
        public void J050_ForcedGrassRebuildSpreadOverFrames()
        {
            ClutterSystem cs = ClutterSystem.instance;
            ClearGrass(cs);
            // The time budget is off, so the fixed count per frame applies.
            GrassRebuildSpread.BudgetOn.Value = false;
            try
            {
                cs.UpdateGrass(0.02f, true, Far);
                // Total patch count after a full build, used as the "all at once" figure.
                int all = cs.m_patches.Count;
                // Marks the patches within 100 m of Far for a rebuild.
                cs.ResetGrass(Far, 100f);
                cs.UpdateGrass(0.02f, true, Far);
                Assert.Equal(GrassRebuildSpread.FixedPerFrame, cs.m_patches.Values.Count(p => !p.m_reset));
                // The flag stays set, so the next frame goes on with the rest.
                Assert.True(cs.m_forceRebuild);
                Plugin.GrassRebuildSpread.Value = false;
                cs.UpdateGrass(0.02f, true, Far);
                // With the spread off, one update rebuilds every reset patch.
                Assert.Equal(all, cs.m_patches.Values.Count(p => !p.m_reset));
            }
            finally
            {
                GrassRebuildSpread.BudgetOn.Value = true;
                Plugin.GrassRebuildSpread.Value = true;
                ClearGrass(cs);
            }
        }

        // J050: with the time budget on (and room in it), a frame of the game rebuilds the patch cap, and the next frame goes on.
        [Fact]
        public void J050_GrassRebuildBudgetCapsPatchesPerFrame()
        {
            ClutterSystem cs = ClutterSystem.instance;
            // The game's own frames update grass around the reference position, so the patches
            // must be built there.
            Vector3 center = ZNet.instance.GetReferencePosition();
            ClearGrass(cs);
            // A cap of 2 patches a frame with 8 ms of budget, so the cap, not the time, is the
            // limit.
            GrassRebuildSpread.MaxPerFrame.Value = 2;
            GrassRebuildSpread.BudgetMs.Value = 8f;
            // Both FrameBudget options are off for this test and restored in finally.
            FrameBudget.Pool.Value = false;
            FrameBudget.Parity.Value = false;
            try
            {
                cs.UpdateGrass(0.02f, true, center);
                cs.ResetGrass(center, 100f);
                // Set by hand so the game's next frame does the forced rebuild.
                cs.m_forceRebuild = true;
                GameHost.Frames(1);
                Assert.Equal(2, cs.m_patches.Values.Count(p => !p.m_reset));
                GameHost.Frames(1);
                // Two more in the second frame: 2 + 2 = 4.
                Assert.Equal(4, cs.m_patches.Values.Count(p => !p.m_reset));
            }
            finally
            {
                GrassRebuildSpread.MaxPerFrame.Value = 16;
                GrassRebuildSpread.BudgetMs.Value = 1.5f;
                FrameBudget.Pool.Value = true;
                FrameBudget.Parity.Value = true;
                ClearGrass(cs);
            }
        }

        // J051: a patch rebuilt over a drawn one starts its fade at the old fraction (25 of 100 -> 50 of 200); off, from nothing.
        [Fact]
        public void J051_GrassFadeKeptThroughRebuild()
        {
            ClutterSystem cs = ClutterSystem.instance;
            GameObject prefab = new GameObject("grass lod");
            InstanceRenderer ir = prefab.AddComponent<InstanceRenderer>();
            ir.m_useLod = true;
            // A LOD renderer of 200 instances, the size of the rebuilt patch.
            ir.m_instanceCount = 200;
            ir.m_material = new Material();
            ClutterSystem.Clutter clutter = new ClutterSystem.Clutter { m_prefab = prefab };
            // Added to the shared clutter list, so generated patches include this prefab's object;
            // finally removes it.
            cs.m_clutter.Add(clutter);
            // Patch id (900, 900) stays clear of patches made elsewhere.
            Vector2Int id = new Vector2Int(900, 900);
            try
            {
                cs.m_patches[id] = cs.GenerateVegPatch(id, 10f);
                // The last object of the patch comes from the clutter entry added last, the test
                // prefab.
                InstanceRenderer old = cs.m_patches[id].m_objects.Last().GetComponent<InstanceRenderer>();
                old.m_firstFrame = false;
                old.m_instanceCount = 100;
                // 25 of 100 instances faded in, a fraction of 0.25: the drawn state a rebuild
                // should keep.
                old.m_lodCount = 25f;
                // The rebuilt patch has 200 instances, so keeping 0.25 gives 50.
                Assert.Equal(50f, RebuiltFade(cs, id));
                GrassFadeCarry.Enabled.Value = false;
                Assert.Equal(0f, RebuiltFade(cs, id));
            }
            finally
            {
                GrassFadeCarry.Enabled.Value = true;
                cs.m_clutter.Remove(clutter);
                ClearGrass(cs);
                Object.DestroyImmediate(prefab);
            }
        }

        // J052: a freed patch's Matrix4x4[1024] goes to the pool once its renderer is gone and the next renderer gets it.
        [Fact]
        public void J052_GrassInstanceArraysReused()
        {
            ClutterSystem cs = ClutterSystem.instance;
            ClearGrass(cs);
            GrassInstancePool.Enabled.Value = true;
            GameObject a = new GameObject("grass a");
            GameObject b = new GameObject("grass b");
            try
            {
                // The array made for renderer a, to be matched against b's.
                Matrix4x4[] arr = a.AddComponent<InstanceRenderer>().m_instances;
                ClutterSystem.PatchData patch = new ClutterSystem.PatchData();
                patch.m_objects.Add(a);
                // a is freed through a patch that holds it, not destroyed directly.
                cs.FreePatch(patch);
                // One frame passes so a's renderer is gone and its array is back in the pool.
                GameHost.Frames(1);
                // The next renderer gets the very same array instance.
                Assert.Same(arr, b.AddComponent<InstanceRenderer>().m_instances);
            }
            finally
            {
                GrassInstancePool.Enabled.Value = false;
                // Only b is destroyed here; a was freed with its patch.
                Object.DestroyImmediate(b);
            }
        }

        // J053: the host's clutter material went to the alpha-test queue 2450 at ClutterSystem.Awake, and back when the setting is turned off.
        [Fact]
        public void J053_GrassDrawnInAlphaTestQueue()
        {
            // The material of the host's first clutter prefab, already set at startup.
            Material mat = ClutterSystem.instance.m_clutter[0].m_prefab.GetComponent<InstanceRenderer>().m_material;
            try
            {
                Assert.Equal(2450, mat.renderQueue);
                VpoMethods0171.ClutterQueue.Value = false;
                // Turning the setting off puts it back to queue 2000.
                Assert.Equal(2000, mat.renderQueue);
            }
            finally
            {
                // Turned back on; the test doesn't check whether that raises the queue again.
                VpoMethods0171.ClutterQueue.Value = true;
            }
        }

        /// <summary>
        /// Fixed grass centre for the tests that don't use the game's own frames.
        /// </summary>
        private static readonly Vector3 Far = new Vector3(3005f, 0f, 3005f);

        /// <summary>
        /// Frees every patch and clears the map so each grass test starts from none.
        /// </summary>
        private static void ClearGrass(ClutterSystem cs)
        {
            foreach (ClutterSystem.PatchData p in cs.m_patches.Values)
            {
                cs.FreePatch(p);
            }
            // The map is cleared only after the loop, since removing entries inside the foreach
            // would invalidate its enumerator.
            cs.m_patches.Clear();
            // The flag is reset too, so a forced rebuild left by a test doesn't carry into the
            // next.
            cs.m_forceRebuild = false;
        }

        /// <summary>
        /// Generates a second patch for id without storing it, so the stored patch stays as the old
        /// drawn one and can be used again.
        /// </summary>
        private static float RebuiltFade(ClutterSystem cs, Vector2Int id)
        {
            ClutterSystem.PatchData p = cs.GenerateVegPatch(id, 10f);
            float fade = p.m_objects.Last().GetComponent<InstanceRenderer>().m_lodCount;
            cs.FreePatch(p);
            return fade;
        }

        /// <summary>
        /// A tile with a terrain compiler; the Heightmap is added first so it is on the object when
        /// TerrainComp is added.
        /// </summary>
        private static TerrainComp Tile(Vector3 pos)
        {
            GameObject go = new GameObject("tile");
            go.transform.position = pos;
            go.AddComponent<Heightmap>();
            return go.AddComponent<TerrainComp>();
        }

        /// <summary>
        /// A bare tile; the optional collider is added before the Heightmap so it is already there
        /// when the Heightmap wakes.
        /// </summary>
        private static Heightmap Map(Vector3 pos, bool collider)
        {
            GameObject go = new GameObject("terrain tile");
            go.transform.position = pos;
            if (collider)
            {
                go.AddComponent<MeshCollider>();
            }
            return go.AddComponent<Heightmap>();
        }

        /// <summary>
        /// Counts only bytes this thread allocates while run executes; allocations on other threads
        /// are not counted.
        /// </summary>
        private static long Allocated(System.Action run)
        {
            long before = System.GC.GetAllocatedBytesForCurrentThread();
            run();
            return System.GC.GetAllocatedBytesForCurrentThread() - before;
        }

        /// <summary>
        /// A tile with a MeshFilter for its render mesh; the MeshRenderer is optional.
        /// </summary>
        private static Heightmap DrawnMap(Vector3 pos, bool renderer)
        {
            GameObject go = new GameObject("terrain tile");
            go.transform.position = pos;
            go.AddComponent<MeshFilter>();
            if (renderer)
            {
                go.AddComponent<MeshRenderer>();
            }
            Heightmap hm = go.AddComponent<Heightmap>();
            BiomeSector sector = new BiomeSector();
            // One sector object fills all four corners, so the tile is one biome until a test
            // replaces an element.
            hm.m_cornerBiomes = new[] { sector, sector, sector, sector };
            return hm;
        }

        // A game-time report window (Time.unscaledTime) run past its 30 s in one long frame.
        private static void LongFrame()
        {
            // The frame time is put back to 0.02 in finally even if the frame throws.
            Time.fixedDeltaTime = 31f;
            try { GameHost.Frames(1); }
            finally { Time.fixedDeltaTime = 0.02f; }
        }

        /// <summary>
        /// Height of vertex 0 as stored in the render mesh, not in the heights list.
        /// </summary>
        private static float FirstHeight(Heightmap hm)
        {
            List<Vector3> vertices = new List<Vector3>();
            hm.m_renderMesh.GetVertices(vertices);
            return vertices[0].y;
        }

        /// <summary>
        /// Normals read from the render mesh, indexed row by row like the heights.
        /// </summary>
        private static List<Vector3> Normals(Heightmap hm)
        {
            List<Vector3> normals = new List<Vector3>();
            hm.m_renderMesh.GetNormals(normals);
            return normals;
        }
    }
}
