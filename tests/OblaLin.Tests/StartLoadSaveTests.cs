/*
 * Runs the start-up, loading and saving fixes against a live game host and checks their effects.
 * Each fact puts the game or a fix's config entry into a known state. It then calls a real game
 * method or advances frames through GameHost, and checks either game state or a line the fixes
 * wrote to GameFixture.Lines. All facts share the "game" collection, so xUnit runs them one at a
 * time against the same singletons and local player. Each fact undoes its changes in a finally
 * block so later facts start from the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using OblaLin.Fixes;
using UnityEngine;
using Xunit;

namespace OblaLin.Tests
{
    // Start & settings, loading and saving jobs (J003-J031).
    [Collection("game")]
    public class StartLoadSaveTests
    {
        /// <summary>
        /// Scans every line captured so far, under the same lock the capture uses, so a line added
        /// mid-scan cannot break the enumeration. Lines are not cleared between facts, so a match
        /// can come from any earlier fact that logged the same text.
        /// </summary>
        static bool Logged(Func<string, bool> match)
        {
            lock (GameFixture.Lines) return GameFixture.Lines.Any(match);
        }

        /// <summary>
        /// Writes a private static field by reflection. A misspelt name makes GetField return null,
        /// and the call then throws and fails the fact.
        /// </summary>
        static void SetStatic(Type t, string name, object value)
        {
            t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        // A profile whose world data has a logout point (logout) or a bed spawn (bed) at p.
        static PlayerProfile ProfileAt(Vector3 p, bool bed)
        {
            // HaveLogoutPoint is called first; First below reads the world-data entry it leaves in
            // the profile and would throw on an empty dictionary.
            var profile = new PlayerProfile();
            profile.HaveLogoutPoint();
            var data = profile.m_worldData.Values.First();
            // Both points are set to p and exactly one spawn kind is switched on, so the bed flag
            // alone decides which branch the spawn search takes.
            data.m_haveLogoutPoint = !bed;
            data.m_logoutPoint = p;
            data.m_haveCustomSpawnPoint = bed;
            data.m_spawnPoint = p;
            return profile;
        }

        // A terrain tile with its owned ZDO and its terrain compiler at p.
        static TerrainComp MakeTerrain(Vector3 p)
        {
            // TerrainComp is added last, after the Heightmap and ZNetView it works with, because
            // Unity runs a component's Awake as soon as it is added. The ZNetView gives the tile
            // the ZDO whose DataRevision the terrain facts count.
            var go = new GameObject("t1-terrain");
            go.transform.position = p;
            go.AddComponent<Heightmap>();
            go.AddComponent<ZNetView>();
            return go.AddComponent<TerrainComp>();
        }

        static TerrainOp.Settings Level()
        {
            // A level operation with a 2 m radius: the small edit every terrain fact uses to
            // change the tile's data.
            return new TerrainOp.Settings { m_level = true, m_levelRadius = 2f };
        }

        // Ground with a built collider at p and one object on it, the way a portal destination looks once loaded.
        static GameObject Destination(Vector3 p, out ZDO zdo)
        {
            // The caller owns both results and must destroy the GameObject and the returned ZDO.
            var go = new GameObject("t1-destination");
            go.transform.position = p;
            // An empty mesh is enough for the collider to exist on the ground at p.
            go.AddComponent<MeshCollider>().sharedMesh = new Mesh();
            go.AddComponent<Heightmap>();
            zdo = ZDOMan.instance.CreateNewZDO(p, 0);
            return go;
        }

        static void EndTrip(Player player, Vector3 home)
        {
            // Clears every teleport field that StartTrip set and moves the player home, so a
            // failing portal fact does not leave the shared local player mid-trip.
            player.m_teleporting = false;
            player.m_teleportTimer = 0f;
            player.m_teleportTargetPos = home;
            player.transform.position = home;
        }

        static void StartTrip(Player player, Vector3 target, float timer)
        {
            // Puts the player into a distant teleport with its timer already at timer seconds,
            // skipping the portal interaction. UpdateTeleport then decides from these fields when
            // the trip ends.
            player.m_teleporting = true;
            player.m_distantTeleport = true;
            player.m_teleportTargetPos = target;
            player.m_teleportTimer = timer;
        }

        // A zone whose root and ground exist at p, and a registered "_TerrainCompiler" prefab.
        static readonly int CompilerHash = "_TerrainCompiler".GetStableHashCode();

        static GameObject CompilerGround(Vector3 p)
        {
            // Registers a plain GameObject under the compiler hash as the prefab. It then gives
            // the zone of p an empty ZoneData entry and places a heightmap tile at p.
            // ClearCompilerGround undoes all three.
            ZNetScene.instance.m_namedPrefabs[CompilerHash] = new GameObject("_TerrainCompiler");
            ZoneSystem.instance.m_zones[ZoneSystem.GetZone(p)] = new ZoneSystem.ZoneData();
            var tile = new GameObject("t1-ground");
            tile.transform.position = p;
            tile.AddComponent<Heightmap>();
            return tile;
        }

        static int CompilerClones()
        {
            var prefab = ZNetScene.instance.m_namedPrefabs[CompilerHash];
            // Counts every compiler object, active or not, but not the registered prefab itself.
            // Unity names an instantiated copy after its source plus a "(Clone)" suffix, so the
            // prefix match finds the copies.
            return UnityEngine.Object.FindObjectsOfType<Transform>(true).Count(t => t.gameObject.name.StartsWith("_TerrainCompiler") && t.gameObject != prefab);
        }

        static void ClearCompilerGround(GameObject tile)
        {
            // ToList takes a snapshot before anything is destroyed. The registered prefab matches
            // the name too and is destroyed along with the copies.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t.gameObject.name.StartsWith("_TerrainCompiler")).ToList())
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            ZNetScene.instance.m_namedPrefabs.Remove(CompilerHash);
            ZoneSystem.instance.m_zones.Remove(ZoneSystem.GetZone(tile.transform.position));
            UnityEngine.Object.DestroyImmediate(tile);
        }

        [Fact]
        public void J003_BatchPatchingFallsBackPerClassWhenInternalsAreMissing()
        {
            // Only start-up log lines are checked: with batching enabled, the batch reports that
            // it stands down and the fixes are patched one class at a time instead.
            Assert.True(StartupPatchBatch.Enabled.Value);
            Assert.True(Logged(l => l.Contains("[Startup] patch batch stands down") && l.Contains("per-class patching")));
            Assert.True(Logged(l => l.Contains("patched ") && l.Contains("fix class(es)")));
        }

        [Fact]
        public void J004_OwnConfigWrittenOnceAfterAllBinds()
        {
            // The fix's own settings file must report a single write in place of one write per
            // bind.
            Assert.True(Logged(l => l.Contains("[Startup] own settings:") && l.Contains(", 1 write instead of ")));
        }

        [Fact]
        public void J005_HeldConfigSavesWrittenOnceAtRelease()
        {
            Assert.True(Logged(l => l.Contains("[Startup] config saves held until the main menu")));
            string path = Path.Combine(Paths.ConfigPath, "t1-held.cfg");
            // Holding is forced on through the private start time and flag, so the fact does not
            // depend on whether the start-up hold is still running.
            SetStatic(typeof(StartupConfigSaves), "s_openedAt", Time.realtimeSinceStartup);
            SetStatic(typeof(StartupConfigSaves), "s_holding", true);
            // With saveOnInit true, BepInEx would write the file at construction. The held state
            // must swallow that, the Bind and the explicit Save, so the file still does not exist.
            var cfg = new ConfigFile(path, true);
            cfg.Bind("A", "B", 1, "d").Value = 2;
            cfg.Save();
            Assert.False(File.Exists(path));
            var go = new GameObject("t1-menu");
            try
            {
                // Adding FejdStartup is the release point. The held save runs at once, the file
                // holds the value 2, and the log counts one file asked for and one written.
                go.AddComponent<FejdStartup>();
                Assert.Contains("B = 2", File.ReadAllText(path));
                Assert.True(Logged(l => l.Contains("config saves released (main menu): ") && l.Contains(" asked for 1 file(s), 1 written")));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                File.Delete(path);
            }
        }

        [Fact]
        public void J009_LogoutSpawnEndsWaitOnceAreaIsReady()
        {
            var game = Game.instance;
            var saved = game.m_playerProfile;
            // The logout point sits far from every other test position. The ZDO created there
            // gives the area one known object.
            Vector3 at = new Vector3(-9000f, 0f, 9000f);
            var zdo = ZDOMan.instance.CreateNewZDO(at, 0);
            // The spawn search can move the reference position, so it is restored in the finally
            // block.
            Vector3 refPos = ZNet.instance.GetReferencePosition();
            var bed = new GameObject("t1-bed").AddComponent<Bed>();
            try
            {
                game.m_playerProfile = ProfileAt(at, false);
                game.m_respawnAfterDeath = false;
                Plugin.LoadingWait.Value = false;
                // m_respawnWait is set again before each call, so both calls start from the same 1
                // s of waiting.
                game.m_respawnWait = 1f;
                // With the loading wait off, the logout spawn is not found at this point. Turned
                // on, the same call succeeds because the area around the point is reported ready.
                Assert.False(game.FindSpawnPoint(out _, out _, 0.02f));
                Plugin.LoadingWait.Value = true;
                game.m_respawnWait = 1f;
                Assert.True(game.FindSpawnPoint(out _, out _, 0.02f));
                Assert.True(Logged(l => l.Contains("loading wait: logout point area ready with ")));
                // A bed spawn waits while the loaded bed is not the current one, and ends once it is.
                game.m_playerProfile = ProfileAt(at, true);
                game.m_respawnAfterDeath = true;
                // A bed 3 m from the spawn point is not the current one, so the search keeps
                // waiting at 0.6 s. Once the bed is moved onto the point, the same call succeeds.
                bed.transform.position = at + new Vector3(3f, 0f, 0f);
                game.m_respawnWait = 0.6f;
                Assert.False(game.FindSpawnPoint(out _, out _, 0.02f));
                bed.transform.position = at;
                Assert.True(game.FindSpawnPoint(out _, out _, 0.02f));
            }
            finally
            {
                // Every field the fact touched goes back to its default, and the ZDO and bed are
                // removed so later spawn facts do not see them.
                Plugin.LoadingWait.Value = true;
                game.m_playerProfile = saved;
                game.m_respawnAfterDeath = false;
                game.m_respawnWait = 0f;
                ZDOMan.instance.DestroyZDO(zdo);
                ZNet.instance.SetReferencePosition(refPos);
                UnityEngine.Object.DestroyImmediate(bed.gameObject);
            }
        }

        [Fact]
        public void J010_BedRespawnKeepsWaitingForTheBed()
        {
            var game = Game.instance;
            var saved = game.m_playerProfile;
            Vector3 refPos = ZNet.instance.GetReferencePosition();
            Bed bed = null;
            try
            {
                game.m_playerProfile = ProfileAt(new Vector3(-700f, 0f, 300f), true);
                game.m_respawnAfterDeath = true;
                // One second past the game's load duration, with no bed loaded. The search fails,
                // leaves point at zero, and logs the spawn point as its x and z, (-700,300).
                game.m_respawnWait = game.m_respawnLoadDuration + 1f;
                Assert.False(game.FindSpawnPoint(out Vector3 point, out _, 0.02f));
                Assert.Equal(Vector3.zero, point);
                Assert.True(Logged(l => l.Contains("bed not found yet at spawn point (-700,300)")));
                // At twice the load duration the wait for the bed gives up and the search succeeds
                // without it.
                game.m_respawnWait = 2f * game.m_respawnLoadDuration;
                Assert.True(game.FindSpawnPoint(out _, out _, 0.02f));
                // The bed loads late: the respawn lands on it.
                bed = new GameObject("t1-bed").AddComponent<Bed>();
                bed.transform.position = new Vector3(-700f, 0f, 300f);
                game.m_respawnWait = game.m_respawnLoadDuration + 1f;
                Assert.True(game.FindSpawnPoint(out point, out _, 0.02f));
                Assert.Equal(bed.transform.position, point);
            }
            finally
            {
                if (bed != null) UnityEngine.Object.DestroyImmediate(bed.gameObject);
                game.m_playerProfile = saved;
                game.m_respawnAfterDeath = false;
                game.m_respawnWait = 0f;
                ZNet.instance.SetReferencePosition(refPos);
            }
        }

        [Fact]
        public void J008_LogFileWrittenByBackgroundThreadLive()
        {
            string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            try
            {
                // Turning the option on and letting one frame pass applies it live. BepInEx's
                // DiskLogListener is removed from the listeners, and the line logged next goes
                // through the background writer.
                AsyncDiskLog.On.Value = true;
                GameHost.Frames(1);
                Assert.DoesNotContain(BepInEx.Logging.Logger.Listeners, l => l is BepInEx.Logging.DiskLogListener);
                Plugin.Log.LogInfo("t1 line through the background writer");
            }
            finally
            {
                // Switching back off in the finally block puts the disk listener back even when an
                // assertion failed. The frame lets the change apply and the writer stop before the
                // checks below.
                AsyncDiskLog.On.Value = false;
                GameHost.Frames(1);
            }
            Assert.Contains(BepInEx.Logging.Logger.Listeners, l => l is BepInEx.Logging.DiskLogListener);
            Assert.True(Logged(l => l.Contains("Thread now OFF, applied live: writer thread stopped")));
            // FileShare.ReadWrite lets the read open the log while the restored listener still
            // holds it open for writing.
            using (var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("t1 line through the background writer", r.ReadToEnd());
        }

        [Fact]
        public void J011_UploadSliceRaisedWhileLoadingAndRestoredAfter()
        {
            var player = Player.m_localPlayer;
            // The original upload settings are kept so the fact can check that they come back
            // exactly.
            int slice = QualitySettings.asyncUploadTimeSlice, buffer = QualitySettings.asyncUploadBufferSize;
            try
            {
                LoadingUploads.Enabled.Value = true;
                player.m_teleporting = true;
                GameHost.Frames(1);
                // While teleporting, each setting is raised to the configured value but never
                // lowered, because Math.Max keeps a higher original. For example, with an original
                // slice of 2 and a configured 8 the result is 8; with an original of 10 it stays
                // 10.
                Assert.Equal(Math.Max(slice, LoadingUploads.SliceMs.Value), QualitySettings.asyncUploadTimeSlice);
                Assert.Equal(Math.Max(buffer, LoadingUploads.BufferMb.Value), QualitySettings.asyncUploadBufferSize);
                player.m_teleporting = false;
                GameHost.Frames(1);
                // One frame after the teleport ends, both settings are back at their originals.
                Assert.Equal(slice, QualitySettings.asyncUploadTimeSlice);
                Assert.Equal(buffer, QualitySettings.asyncUploadBufferSize);
            }
            finally
            {
                player.m_teleporting = false;
                LoadingUploads.Enabled.Value = false;
            }
        }

        [Fact]
        public void J012_MissingPrefabLookedUpOnlyOnce()
        {
            // The prefab hash here belongs to no registered prefab, so the scene cannot build the
            // object.
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(-3000f, 0f, -3000f), 0x7a11ed);
            var console = System.Console.Out;
            var captured = new StringWriter();
            try
            {
                // Console output is captured because the missing-prefab message checked below is
                // read from Console.Out, not from the fixture log.
                System.Console.SetOut(captured);
                Assert.Null(ZNetScene.instance.CreateObject(zdo));
                // Both attempts return null, but the message must appear only once across the two
                // calls.
                Assert.Null(ZNetScene.instance.CreateObject(zdo));
            }
            finally
            {
                System.Console.SetOut(console);
                ZDOMan.instance.DestroyZDO(zdo);
            }
            Assert.Single(captured.ToString().Split('\n'), l => l.Contains("Missing prefab " + 0x7a11ed));
            Assert.True(Logged(l => l.Contains("Skip Objects With Missing Prefabs is on")));
        }

        // J028: the timing line of a save that writes a new chunk counts its files' bytes.
        [Fact]
        public void J028_WorldSaveLogsItsTiming()
        {
            // A persistent ZDO gives the save a chunk with content, so the byte count in the
            // timing line cannot be zero.
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(-2600f, 0f, 2600f), 1);
            zdo.Persistent = true;
            try
            {
                ZNet.instance.SaveWorld(true);
                // Last picks the newest matching line, so a line from an earlier save does not
                // satisfy the check.
                string line = GameFixture.Lines.Last(l => l.Contains("[Save] world save took "));
                Assert.Contains("whole save on the main thread (sync)", line);
                Assert.DoesNotContain("bytes 0)", line);
            }
            finally
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        // J029: a persistent object the server receives is in the next save; a received portal also marks the portals.
        [Fact]
        public void J029_ServerMarksReceivedChangesForTheNextSave()
        {
            // The prefab hash is the one later added to the portal set, so the same object can
            // test both the save marking and the portal marking.
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(-2500f, 0f, 2500f), 0x9071a1);
            zdo.Persistent = true;
            var pkg = new ZPackage();
            // The package holds one zero int. It is replayed from position 0 on every receipt, so
            // each receipt reads the same bytes.
            pkg.Write(0);
            // Acts as one receipt. It deserializes the object, builds the save data, and reports
            // whether any chunk lists this ZDO. SaveCleanup then clears that data so the next call
            // starts fresh.
            bool Received()
            {
                pkg.SetPos(0);
                zdo.Deserialize(pkg);
                ZDOMan.instance.PrepareSave();
                bool saved = ZDOMan.instance.m_saveData.m_objectsByChunk.Any(c => c.Item2.Any(z => z.m_uid == zdo.m_uid));
                ZDOMan.instance.SaveCleanup();
                return saved;
            }
            try
            {
                // A full save first writes out the object's earlier changes, so only the receipt
                // itself can put it into the next save.
                ZNet.instance.SaveWorld(true);
                ClientChangesSaved.Enabled.Value = false;
                Assert.False(Received());
                ClientChangesSaved.Enabled.Value = true;
                Assert.True(Received());
                // With the prefab counted as a portal and the dirty flag cleared, one more receipt
                // must set the flag again.
                Game.instance.PortalPrefabHash.Add(0x9071a1);
                ZDOMan.instance.DirtyPortalObjects = false;
                pkg.SetPos(0);
                zdo.Deserialize(pkg);
                Assert.True(ZDOMan.instance.DirtyPortalObjects);
            }
            finally
            {
                ClientChangesSaved.Enabled.Value = true;
                ZDOMan.instance.DirtyPortalObjects = false;
                Game.instance.PortalPrefabHash.Remove(0x9071a1);
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        [Fact]
        public void J024_AutosaveHeldWhileTeleportingThenSaves()
        {
            var game = Game.instance;
            var player = Player.m_localPlayer;
            try
            {
                // The timer starts at the interval, the point where the autosave is due.
                game.m_saveTimer = Game.m_saveInterval;
                player.m_teleporting = true;
                // While the player teleports, half a second of saving time passes but the timer
                // stays at the interval, so the save is held.
                game.UpdateSaving(0.5f);
                Assert.Equal(Game.m_saveInterval, game.m_saveTimer);
                player.m_teleporting = false;
                game.UpdateSaving(0.5f);
                // Once the teleport ends, the held save runs and the timer is reset to zero.
                Assert.Equal(0f, game.m_saveTimer);
                Assert.True(Logged(l => l.Contains("[SavePath] autosave held ") && l.Contains(" s for a quiet moment")));
            }
            finally
            {
                player.m_teleporting = false;
                ZNet.instance.Shutdown();
                game.m_saveTimer = 0f;
            }
        }

        /// <summary>
        /// Counts calls of PlayerProfile.SavePlayerToDisk while the Harmony prefix below is
        /// installed.
        /// </summary>
        private static int s_diskSaves;

        /// <summary>
        /// A void prefix only counts; Harmony still runs the game's method after it.
        /// </summary>
        private static void DiskSave() => s_diskSaves++;

        // J025: off, the game's own save writes the character file on the calling (main) thread; on, the game's write does
        // not run there and the file is written off it, by the time the world shuts down.
        [Fact]
        public void J025_CharacterFileWrittenOffTheMainThread()
        {
            var game = Game.instance;
            var saved = game.m_playerProfile;
            // The character file sits in the local character folder under the profile's file name,
            // t1char.
            string file = SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local) + "t1char.fch";
            var h = new HarmonyLib.Harmony("test.charsave");
            h.Patch(HarmonyLib.AccessTools.Method(typeof(PlayerProfile), "SavePlayerToDisk"), new HarmonyLib.HarmonyMethod(typeof(StartLoadSaveTests), nameof(DiskSave)));
            try
            {
                game.m_playerProfile = new PlayerProfile { m_filename = "t1char", m_fileSource = FileHelpers.FileSource.Local };
                // Off: the game's own method runs once and the file exists straight after the
                // call.
                SavePath.CharacterOffMain.Value = false;
                s_diskSaves = 0;
                game.SavePlayerProfile(false, false);
                Assert.Equal(1, s_diskSaves);
                Assert.True(File.Exists(file));
                File.Delete(file);
                // On: the count stays at 1, so the game's method did not run for this save. The
                // file still exists after three frames and a world shutdown.
                SavePath.CharacterOffMain.Value = true;
                game.SavePlayerProfile(false, false);
                GameHost.Frames(3);
                ZNet.instance.Shutdown();
                Assert.True(File.Exists(file));
                Assert.Equal(1, s_diskSaves);
            }
            finally
            {
                // The patch is removed by its own Harmony id, leaving other patches on the method
                // in place.
                h.UnpatchAll("test.charsave");
                SavePath.CharacterOffMain.Value = true;
                game.m_playerProfile = saved;
                File.Delete(file);
            }
        }

        [Fact]
        public void J015_ZdoLoadReadsTheSameObjectOnItsOwnPath()
        {
            var pkg = new ZPackage();
            // A hand-built ZDO record: a flags word built from two bits, then position, prefab
            // 4242, and a count of 1 followed by the int pair 77 and 99. The asserts below read
            // these values back.
            pkg.Write((ushort)(256 | 16));
            pkg.Write(new Vector3(1f, 2f, 3f));
            pkg.Write(4242);
            pkg.Write(1);
            pkg.Write(77);
            pkg.Write(99);
            // A private counter of objects the fix's own loading path has read.
            var counter = typeof(WorldLoad).GetField("c_zdos", BindingFlags.NonPublic | BindingFlags.Static);
            long before = (long)counter.GetValue(null);
            var off = new ZDO();
            var on = new ZDO();
            try
            {
                // Off: the game's loader reads the record and the fix's counter does not move.
                WorldLoad.ZdoNoGarbage.Value = false;
                pkg.SetPos(0);
                off.Load(pkg, Version.World.MinimapWorldGenVersion);
                Assert.Equal(before, (long)counter.GetValue(null));
                // On: the same bytes, replayed from position 0, go through the fix's path and
                // raise the counter by exactly 1.
                WorldLoad.ZdoNoGarbage.Value = true;
                pkg.SetPos(0);
                on.Load(pkg, Version.World.MinimapWorldGenVersion);
                Assert.Equal(before + 1, (long)counter.GetValue(null));
            }
            finally
            {
                WorldLoad.ZdoNoGarbage.Value = true;
            }
            // Both paths must produce the same object: persistent, same position, prefab 4242, and
            // int 77 equal to 99.
            Assert.True(on.Persistent);
            Assert.Equal(off.GetPosition(), on.GetPosition());
            Assert.Equal(4242, on.GetPrefab());
            Assert.Equal(99, on.GetInt(77));
            Assert.Equal(off.GetInt(77), on.GetInt(77));
        }

        [Fact]
        public void J027_PendingTerrainEditSavedBeforeWorldSave()
        {
            var comp = MakeTerrain(new Vector3(6000f, 0f, 6000f));
            try
            {
                // The revision before the edit; each saved write of the tile's data raises it by
                // 1.
                uint rev = comp.m_nview.GetZDO().DataRevision;
                // One level edit leaves the tile pending instead of saving at once.
                comp.DoOperation(comp.transform.position, Vector3.zero, Level());
                Assert.Equal(1, TerrainSaveBatch.PendingCount);
                // The world save writes the pending tile first. The pending count drops to 0, the
                // revision goes up by exactly 1, and the log reports one area saved first.
                ZNet.instance.SaveWorld(true);
                Assert.Equal(0, TerrainSaveBatch.PendingCount);
                Assert.Equal(rev + 1, comp.m_nview.GetZDO().DataRevision);
                Assert.True(Logged(l => l.Contains("world save: 1 terrain area(s) with a waiting edit saved first")));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(comp.gameObject);
            }
        }

        [Fact]
        public void J030_TerrainBurstSavedOncePerFrame()
        {
            var comp = MakeTerrain(new Vector3(6200f, 0f, 6000f));
            var zdo = comp.m_nview.GetZDO();
            try
            {
                uint rev = zdo.DataRevision;
                // The tile's refresh still comes for the edits: its render mesh is built again on the next frame.
                comp.m_hmap.m_renderMesh = null;
                // Three edits in one frame are not saved while the frame runs; the next frame
                // saves them once. For example, revision r stays r during the burst and becomes r
                // + 1, not r + 3.
                for (int i = 0; i < 3; i++) comp.DoOperation(comp.transform.position, Vector3.zero, Level());
                Assert.Equal(rev, zdo.DataRevision);
                GameHost.Frames(1);
                Assert.Equal(rev + 1, zdo.DataRevision);
                Assert.NotNull(comp.m_hmap.m_renderMesh);
                // With batching off, every edit saves at once, so the next three edits add 3 more:
                // r + 1 + 3 = r + 4.
                TerrainSaveBatch.Enabled.Value = false;
                for (int i = 0; i < 3; i++) comp.DoOperation(comp.transform.position, Vector3.zero, Level());
                Assert.Equal(rev + 4, zdo.DataRevision);
            }
            finally
            {
                TerrainSaveBatch.Enabled.Value = true;
                UnityEngine.Object.DestroyImmediate(comp.gameObject);
            }
        }

        [Fact]
        public void J031_DeepNorthSnowPaintSaveHeldForTheInterval()
        {
            // A tile at z = 12500, far enough north to fall under the snow-paint interval.
            var comp = MakeTerrain(new Vector3(0f, 0f, 12500f));
            var zdo = comp.m_nview.GetZDO();
            var paint = new TerrainOp.Settings { m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Cultivate, m_paintRadius = 3f };
            try
            {
                // With a 5 s interval, a cultivate paint edit stays pending across two frames and
                // the revision does not move.
                TerrainSaveBatch.SnowInterval.Value = 5f;
                uint rev = zdo.DataRevision;
                comp.DoOperation(comp.transform.position, Vector3.zero, paint);
                GameHost.Frames(2);
                Assert.Equal(rev, zdo.DataRevision);
                Assert.Equal(1, TerrainSaveBatch.PendingCount);
                // With the interval at 0, a second paint and one frame save the tile once. The
                // revision goes up by 1 and nothing is left pending.
                TerrainSaveBatch.SnowInterval.Value = 0f;
                comp.DoOperation(comp.transform.position, Vector3.zero, paint);
                GameHost.Frames(1);
                Assert.Equal(rev + 1, zdo.DataRevision);
                Assert.Equal(0, TerrainSaveBatch.PendingCount);
            }
            finally
            {
                TerrainSaveBatch.SnowInterval.Value = 0f;
                UnityEngine.Object.DestroyImmediate(comp.gameObject);
            }
        }

        [Fact]
        public void J026_WorldSaveCopiesOnlyTheObjectsItWrites()
        {
            // Two ZDOs with the same int key, 11; only kept is persistent.
            var kept = ZDOMan.instance.CreateNewZDO(new Vector3(7000f, 0f, 7000f), 1);
            var temp = ZDOMan.instance.CreateNewZDO(new Vector3(7010f, 0f, 7000f), 1);
            kept.Persistent = true;
            kept.Set(11, 1);
            temp.Set(11, 2);
            try
            {
                // With the filter on, PrepareSave copies ints only for objects the save will
                // write, so kept's entry is present and temp's is not.
                ZDOMan.instance.PrepareSave();
                Assert.True(ZDOExtraData.s_saveInts.ContainsKey(kept.m_uid));
                Assert.False(ZDOExtraData.s_saveInts.ContainsKey(temp.m_uid));
                ZDOMan.instance.SaveCleanup();
                // With the filter off, the copy takes every object's ints, temp's included.
                SaveTableFilter.Enabled.Value = false;
                ZDOMan.instance.PrepareSave();
                Assert.True(ZDOExtraData.s_saveInts.ContainsKey(temp.m_uid));
            }
            finally
            {
                // SaveCleanup here also clears the data built by the second PrepareSave inside the
                // try block.
                ZDOMan.instance.SaveCleanup();
                SaveTableFilter.Enabled.Value = true;
                ZDOMan.instance.DestroyZDO(kept);
                ZDOMan.instance.DestroyZDO(temp);
            }
            Assert.True(Logged(l => l.Contains("save tables: ") && l.Contains("filtered to ")));
        }

        [Fact]
        public void J023_WorldSnapshotSpreadAcrossFrames()
        {
            var world = ZNet.m_world;
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(7400f, 0f, 7000f), 1);
            zdo.Persistent = true;
            var events = new GameObject("t1-events");
            // Both event-system components sit in the scene during the save and are destroyed with
            // their object afterwards.
            events.AddComponent<RandEventSystem>();
            events.AddComponent<PersistentEventSystem>();
            try
            {
                // When the host has no current world, a named one is set for the save and the
                // original value is put back afterwards.
                ZNet.m_world = world ?? new World { m_name = "t1world" };
                SavePath.SpreadSnapshot.Value = true;
                // A non-sync save with spreading on. Ten frames let the snapshot run across
                // frames, and the shutdown lets it finish before its log line is checked.
                ZNet.instance.SaveWorld(false);
                GameHost.Frames(10);
                ZNet.instance.Shutdown();
                Assert.True(Logged(l => l.Contains("[SavePath] world snapshot spread over ") && l.Contains("self-check PASSED")));
            }
            finally
            {
                SavePath.SpreadSnapshot.Value = false;
                ZNet.m_world = world;
                ZDOMan.instance.DestroyZDO(zdo);
                UnityEngine.Object.DestroyImmediate(events);
            }
        }

        [Fact]
        public void J019_TerrainCompilerCreatedBeforeTheAreaLoads()
        {
            Vector3 refPos = ZNet.instance.GetReferencePosition();
            Vector3 at = new Vector3(-6400f, 0f, -6400f);
            var tile = CompilerGround(at);
            var near = new System.Collections.Generic.List<ZDO> { ZDOMan.instance.CreateNewZDO(at, CompilerHash) };
            try
            {
                // Moving the reference position 200 m away leaves the active area unloaded, as the
                // assert confirms, so the compiler's ZDO arrives before its area is ready.
                ZNet.instance.SetReferencePosition(at + new Vector3(200f, 0f, 0f));
                Assert.False(ZoneSystem.instance.IsActiveAreaLoaded());
                // Off: no compiler is created yet. On: the same call creates exactly one copy from
                // the prefab.
                StationsAndArrival0199.TerrainEditsEarly.Value = false;
                ZNetScene.instance.CreateObjectsSorted(near, 0);
                Assert.Equal(0, CompilerClones());
                StationsAndArrival0199.TerrainEditsEarly.Value = true;
                ZNetScene.instance.CreateObjectsSorted(near, 0);
                Assert.Equal(1, CompilerClones());
            }
            finally
            {
                // The fix's default, on, is restored before the ground, prefab and zone entry are
                // cleared.
                StationsAndArrival0199.TerrainEditsEarly.Value = true;
                ZNet.instance.SetReferencePosition(refPos);
                ClearCompilerGround(tile);
                ZDOMan.instance.DestroyZDO(near[0]);
            }
        }

        [Fact]
        public void J020_PortalArrivalEndsWhenTheDestinationIsReady()
        {
            var player = Player.m_localPlayer;
            Vector3 home = player.transform.position;
            Vector3 target = new Vector3(3300f, 0f, -3300f);
            var ground = Destination(target, out ZDO zdo);
            try
            {
                // Hold-until-settled is off, so only the fix's readiness check decides when the
                // trip ends.
                PortalArrival.HoldUntilSettled.Value = false;
                // With the fix disabled, one teleport update at 2.5 s leaves the trip running.
                StartTrip(player, target, 2.5f);
                player.UpdateTeleport(0.02f);
                Assert.True(player.m_teleporting);
                // Once enabled, six frames are enough: the trip ends and the player stands exactly
                // on the target.
                PortalArrival.Enabled.Value = true;
                GameHost.Frames(6);
                Assert.False(player.m_teleporting);
                Assert.Equal(target, player.transform.position);
            }
            finally
            {
                // The finally block puts both options back to the values the other facts expect
                // and moves the player home.
                PortalArrival.Enabled.Value = false;
                PortalArrival.HoldUntilSettled.Value = true;
                EndTrip(player, home);
                UnityEngine.Object.DestroyImmediate(ground);
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        [Fact]
        public void J021_TeleportEndsOnceAreaObjectsAreSteady()
        {
            var player = Player.m_localPlayer;
            Vector3 home = player.transform.position;
            Vector3 target = new Vector3(3300f, 0f, 3300f);
            var ground = Destination(target, out ZDO zdo);
            try
            {
                // The first update starts the trip at 3.1 s. Jumping the timer to 4.5 s still
                // leaves the player teleporting, and at 4.7 s the trip ends on the target.
                StartTrip(player, target, 3.1f);
                player.UpdateTeleport(0.02f);
                player.m_teleportTimer = 4.5f;
                player.UpdateTeleport(0.02f);
                Assert.True(player.m_teleporting);
                player.m_teleportTimer = 4.7f;
                player.UpdateTeleport(0.02f);
                Assert.False(player.m_teleporting);
                Assert.Equal(target, player.transform.position);
            }
            finally
            {
                EndTrip(player, home);
                UnityEngine.Object.DestroyImmediate(ground);
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        [Fact]
        public void J014_RiversCachedAndReusedNextLoad()
        {
            var world = new World { m_name = "t1rivers", m_seed = 7 };
            // The river cache lives in the local save-data "cache" folder under the world's name,
            // with a ".key" file beside it.
            string path = Path.Combine(global::Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "cache", "t1rivers_rivers.fires");
            try
            {
                var first = new WorldGenerator(world);
                // A lake added before the first Pregenerate ends up in the cache, so finding it in
                // a fresh generator shows that the cache was read.
                first.m_lakes.Add(new Vector2(12f, 34f));
                first.Pregenerate();
                Assert.True(File.Exists(path));
                var next = new WorldGenerator(world);
                // A second generator for the same world and seed loads exactly that one lake from
                // the cache.
                next.Pregenerate();
                Assert.Equal(new Vector2(12f, 34f), Assert.Single(next.m_lakes));
                // A different seed must not match the cache key, so the lake list comes back
                // empty.
                world.m_seed = 8;
                var reseeded = new WorldGenerator(world);
                reseeded.Pregenerate();
                Assert.Empty(reseeded.m_lakes);
            }
            finally
            {
                File.Delete(path);
                File.Delete(path + ".key");
            }
        }

        [Fact]
        public void J013_BiomeCacheUsedOnlyWhenItsKeyMatches()
        {
            var world = new World { m_name = "t1biomes", m_seed = 7 };
            var gen = WorldGenerator.instance;
            // Only lines logged after this count is taken are counted, so biome lines from earlier
            // facts do not match.
            string path = AltBiomeWorldData.GetFilePath(world);
            int before = GameFixture.Lines.Count;
            Func<string, int> said = text => { lock (GameFixture.Lines) return GameFixture.Lines.Skip(before).Count(l => l.Contains("[WorldLoad] biome data " + text)); };
            try
            {
                WorldGenerator.instance = new WorldGenerator(world);
                // The first call generates the data and marks it ready. The second, with the same
                // seed, loads the cache, and a new seed regenerates it.
                AltBiomeWorldData.VerifyBiomeData(world);
                Assert.Equal(1, said("generated on "));
                Assert.True(world.m_biomeData.PointsGenerated && world.m_biomeData.IsReady);
                AltBiomeWorldData.VerifyBiomeData(world);
                Assert.Equal(1, said("loaded from cache"));
                world.m_seed = 8;
                AltBiomeWorldData.VerifyBiomeData(world);
                Assert.Equal(2, said("generated on "));
            }
            finally
            {
                // The generator singleton is restored, and both cache files are removed so the
                // fact can run again from scratch.
                WorldGenerator.instance = gen;
                File.Delete(path);
                File.Delete(path + ".fires");
            }
        }

        [Fact]
        public void J016_ChunkFilesServedFromMemory()
        {
            // A unique temporary folder keeps this chunk apart from any real world's chunks.
            string dir = Path.Combine(Path.GetTempPath(), "t1-chunks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var pkg = new ZPackage();
            // The chunk file: the world version as a short, a count of 1, then one record with a
            // flags word, a position and prefab 0x7c4c.
            pkg.Write((short)Version.World.MinimapWorldGenVersion);
            pkg.Write(1);
            pkg.Write((ushort)256);
            pkg.Write(new Vector3(8000f, 0f, 8000f));
            pkg.Write(0x7c4c);
            File.WriteAllBytes(Path.Combine(dir, "chunk0"), pkg.GetArray());
            try
            {
                // Loading reads the single chunk file from memory, so the log must report 1 from
                // memory and 0 from disk.
                ZDOMan.instance.LoadChunks(dir, FileHelpers.FileSource.Local);
                Assert.True(Logged(l => l.Contains("[WorldLoad] ZDOs loaded: ") && l.Contains("chunk prefetch 1 file(s) from memory, 0 from disk")));
            }
            finally
            {
                // The loaded ZDOs are found by their prefab and snapshotted with ToList before
                // they are destroyed.
                foreach (var z in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == 0x7c4c).ToList())
                    ZDOMan.instance.DestroyZDO(z);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void J017_LocationPrefabsPrewarmedTwoAtATime()
        {
            var zs = ZoneSystem.instance;
            Vector2s centre = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
            // Three location instances in zones next to the player's zone, each with its own
            // prefab name.
            var keys = new[] { new Vector2s(centre.x + 1, centre.y), new Vector2s(centre.x, centre.y + 1), new Vector2s(centre.x - 1, centre.y) };
            for (int i = 0; i < keys.Length; i++)
                zs.m_locationInstances[keys[i]] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "t1loc" + i } };
            int before;
            // The line count is read under the capture lock, and only later lines are searched.
            lock (GameFixture.Lines) before = GameFixture.Lines.Count;
            Func<string, bool> said = text => { lock (GameFixture.Lines) return GameFixture.Lines.Skip(before).Any(l => l.Contains("[WorldLoad] prewarmed " + text)); };
            try
            {
                // After 101 frames, two of the three location prefabs have been prewarmed; after
                // another 101, the remaining one.
                GameHost.Frames(101);
                Assert.True(said("2 location prefab(s) within 3 zone(s)"));
                GameHost.Frames(101);
                Assert.True(said("1 location prefab(s) within 3 zone(s)"));
            }
            finally
            {
                foreach (var k in keys) zs.m_locationInstances.Remove(k);
            }
        }

        [Fact]
        public void J006_LanguageFileParsedOnceAndReused()
        {
            var saved = Localization.instance;
            // A language file in CSV form: a header row with KEY, English and Deutsch, and one row
            // for t1_key.
            var file = new TextAsset { name = "t1lang", text = "KEY,English,Deutsch\nt1_key,Hello t1,Hallo\n" };
            try
            {
                // A new Localization must resolve $t1_key to its English text and log that one
                // file read was reused.
                var loc = new Localization();
                Assert.Equal("Hello t1", loc.Localize("$t1_key"));
                Assert.True(Logged(l => l.Contains("[Startup] language: 1 file read(s) reused out of 1 file(s)")));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(file);
                // The earlier Localization instance is put back through its private static field.
                SetStatic(typeof(Localization), "m_instance", saved);
            }
        }

        // J005: past the 120 s cap the next Save releases everything held and goes through itself.
        [Fact]
        public void Rules_HeldConfigSavesReleasedAtTheCap()
        {
            string path = Path.Combine(Paths.ConfigPath, "t1-cap.cfg");
            // The start time is set 121 s in the past, one second beyond the 120 s cap, with
            // holding on.
            SetStatic(typeof(StartupConfigSaves), "s_openedAt", Time.realtimeSinceStartup - 121f);
            SetStatic(typeof(StartupConfigSaves), "s_holding", true);
            try
            {
                // The save triggered by this new file is past the cap, so it releases everything
                // held and writes its own file at once, with B = 3.
                new ConfigFile(path, true).Bind("A", "B", 3, "d");
                Assert.Contains("B = 3", File.ReadAllText(path));
                Assert.True(Logged(l => l.Contains("config saves released (120 s cap)")));
            }
            finally
            {
                // Holding is turned off so later config saves in the run go straight through.
                SetStatic(typeof(StartupConfigSaves), "s_holding", false);
                File.Delete(path);
            }
        }

        // J009, J019: an empty area never counts as settled; at most 8 terrain compilers are made per call.
        [Fact]
        public void Rules_LoadingWaitEmptyAreaAndCompilerCap()
        {
            var game = Game.instance;
            var saved = game.m_playerProfile;
            Vector3 refPos = ZNet.instance.GetReferencePosition();
            try
            {
                // No ZDO exists near this logout point, so the area has no known objects and the
                // wait must not count it as settled.
                game.m_playerProfile = ProfileAt(new Vector3(-5000f, 0f, 5000f), false);
                game.m_respawnAfterDeath = false;
                game.m_respawnWait = 1f;
                Assert.False(game.FindSpawnPoint(out _, out _, 0.02f));
                Assert.True(Logged(l => l.Contains("loading wait: no objects known yet around the logout point")));
            }
            finally
            {
                game.m_playerProfile = saved;
                game.m_respawnWait = 0f;
                ZNet.instance.SetReferencePosition(refPos);
            }

            Vector3 at = new Vector3(-6400f, 0f, 6400f);
            var tile = CompilerGround(at);
            // Ten compiler ZDOs a metre apart in one unloaded area. One call may create only 8 of
            // them.
            var zdos = Enumerable.Range(0, 10).Select(i => ZDOMan.instance.CreateNewZDO(at + new Vector3(i, 0f, 0f), CompilerHash)).ToList();
            try
            {
                ZNet.instance.SetReferencePosition(at + new Vector3(200f, 0f, 0f));
                ZNetScene.instance.CreateObjectsSorted(zdos, 0);
                Assert.Equal(8, CompilerClones());
            }
            finally
            {
                ZNet.instance.SetReferencePosition(refPos);
                ClearCompilerGround(tile);
                foreach (var z in zdos) ZDOMan.instance.DestroyZDO(z);
            }
        }

        // J024, J025, J030: the autosave hold is capped; a cloud character keeps the game's own save; a pending terrain edit is saved when its compiler goes.
        [Fact]
        public void Rules_SaveHoldCapCloudRefusalAndFlushOnDestroy()
        {
            var game = Game.instance;
            var player = Player.m_localPlayer;
            var saved = game.m_playerProfile;
            int maxHold = SavePath.QuietMaxHoldSeconds.Value;
            try
            {
                // A 5 s hold cap with 3 s steps while teleporting: the first two steps still hold
                // the save, and the third saves anyway and logs the hold limit.
                SavePath.QuietMaxHoldSeconds.Value = 5;
                player.m_teleporting = true;
                game.m_saveTimer = Game.m_saveInterval;
                game.UpdateSaving(3f);
                game.UpdateSaving(3f);
                Assert.Equal(Game.m_saveInterval, game.m_saveTimer);
                game.UpdateSaving(3f);
                Assert.Equal(0f, game.m_saveTimer);
                Assert.True(Logged(l => l.Contains("(hold limit reached, saving anyway)")));

                // A cloud-stored character is refused by the off-main-thread path and saved the
                // game's own way, as the log line confirms.
                game.m_playerProfile = new PlayerProfile { m_filename = "t1cloud", m_fileSource = FileHelpers.FileSource.Cloud };
                game.SavePlayerProfile(false, false);
                Assert.True(Logged(l => l.Contains("runs the game's own way because the character is stored in the cloud")));
            }
            finally
            {
                SavePath.QuietMaxHoldSeconds.Value = maxHold;
                player.m_teleporting = false;
                game.m_playerProfile = saved;
                game.m_saveTimer = 0f;
                ZNet.instance.Shutdown();
            }

            // A pending level edit, then the tile is destroyed at once. Destroying the compiler
            // saves the edit: the revision goes up by 1 and nothing is left pending.
            var comp = MakeTerrain(new Vector3(6400f, 0f, 6000f));
            var zdo = comp.m_nview.GetZDO();
            uint rev = zdo.DataRevision;
            comp.DoOperation(comp.transform.position, Vector3.zero, Level());
            UnityEngine.Object.DestroyImmediate(comp.gameObject);
            Assert.Equal(rev + 1, zdo.DataRevision);
            Assert.Equal(0, TerrainSaveBatch.PendingCount);
        }

        // J014: a menu world's rivers are never cached.
        [Fact]
        public void Rules_MenuWorldRiversNotCached()
        {
            // A menu world generated with default settings must leave no river cache file behind.
            new WorldGenerator(new World { m_name = "t1menu", m_menu = true }).Pregenerate();
            Assert.False(File.Exists(Path.Combine(global::Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "cache", "t1menu_rivers.fires")));
        }
        [Fact]
        public void J022_PortalDestinationTerrainQueuedNearALinkedPortal()
        {
            var player = Player.m_localPlayer;
            GameObject zonePrefab = ZoneSystem.instance.m_zonePrefab;
            WorldGenerator gen = WorldGenerator.instance;
            // A zone prefab with one heightmap tile as a child, used for every zone the portal
            // prepares.
            var zone = new GameObject("t1-zone");
            var tile = new GameObject("t1-zone-tile");
            tile.transform.SetParent(zone.transform);
            tile.AddComponent<Heightmap>();
            var portal = new GameObject("t1-portal");
            portal.transform.position = player.transform.position;
            // The portal's ZNetView provides the near ZDO. The far ZDO sits 5000 m away and
            // becomes the portal's linked destination.
            ZDO near = portal.AddComponent<ZNetView>().GetZDO();
            ZDO far = ZDOMan.instance.CreateNewZDO(new Vector3(5000f, 0f, 5000f), 0);
            try
            {
                ZoneSystem.instance.m_zonePrefab = zone;
                WorldGenerator.instance = new WorldGenerator(ZNet.m_world);
                ZDOExtraData.s_connections[near.m_uid] = far.m_uid;
                // Updating the linked portal must queue 9 heightmap tiles for the destination and
                // log that number.
                int before = HeightmapBuilder.instance.m_toBuild.Count;
                portal.AddComponent<TeleportWorld>().UpdatePortal();
                Assert.Equal(before + 9, HeightmapBuilder.instance.m_toBuild.Count);
                Assert.True(Logged(l => l.Contains("[PortalArrive] preparing the terrain at the portal destination") && l.Contains("9 tile(s) queued")));
            }
            finally
            {
                ZDOExtraData.s_connections.Remove(near.m_uid);
                ZoneSystem.instance.m_zonePrefab = zonePrefab;
                WorldGenerator.instance = gen;
                // The build queue is cleared so the queued tiles are not built in later facts.
                HeightmapBuilder.instance.m_toBuild.Clear();
                UnityEngine.Object.DestroyImmediate(portal);
                UnityEngine.Object.DestroyImmediate(zone);
                ZDOMan.instance.DestroyZDO(far);
            }
        }
    }
}
