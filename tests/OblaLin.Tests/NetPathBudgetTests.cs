/*
 * Runs OblaLin's patched game code inside a live game host and checks what players would see:
 * networked object cleanup, ownership and sync, loading handshakes, pathfinding tiles, saved-field
 * loading, per-frame budgets and garbage-collection timing. Each test flips one or more config
 * entries, drives the game by calling its methods directly or by stepping frames through
 * GameHost.Frames, and then reads state or the log lines collected in GameFixture.Lines. All tests
 * share the game singletons (ZNet, ZDOMan, ZNetScene, Pathfinding, Game, Player.m_localPlayer).
 * Each one therefore restores every setting and object it touched in a finally block, so the tests
 * can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OblaLin.Fixes;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using Xunit;

namespace OblaLin.Tests
{
    /// <summary>
    /// Putting the class in the xUnit "game" collection keeps these tests from running in parallel
    /// with others in that collection, which matters because they all mutate the same game
    /// singletons and static config entries.
    /// </summary>
    [Collection("game")]
    public class NetPathBudgetTests
    {
        /// <summary>
        /// Counts log lines containing the text. Tests take this count before and after an action
        /// to check that exactly one new line appeared, which works even when earlier tests already
        /// logged the same text.
        /// </summary>
        private static int Count(string text)
        {
            // Locks on the shared list itself, so a count never runs at the same moment as a
            // writer that takes the same lock.
            lock (GameFixture.Lines) return GameFixture.Lines.Count(l => l.Contains(text));
        }

        /// <summary>
        /// Adding the ZNetView is what makes the game give the object a ZDO and enter it in
        /// ZNetScene.m_instances; the tests below read both right away.
        /// </summary>
        private static ZNetView NewView(string name)
        {
            return new GameObject(name).AddComponent<ZNetView>();
        }

        // J151: a view destroyed while ZNetScene still maps its ZDO to it is unregistered and its ZDO reset; off leaves the entry.
        [Fact]
        public void J151_ObjectRemovedWithoutCleanupUnregistered()
        {
            // Holds a reference to the live map, so removals made by the destroy path show up
            // without looking it up again.
            var map = ZNetScene.instance.m_instances;
            ZNetView view = NewView("stale_on");
            ZDO zdo = view.GetZDO();
            // DestroyImmediate runs the view's teardown at once rather than at frame end, so the
            // asserts can check the map and the ZDO on the very next line.
            UnityEngine.Object.DestroyImmediate(view.gameObject);
            Assert.False(map.ContainsKey(zdo));
            Assert.False(zdo.Created);
            // With the setting off, the entry is expected to survive. Remove returning true both
            // proves that and takes the stale entry out, so later tests never see it.
            StaleInstanceUnregister.Enabled.Value = false;
            try
            {
                ZNetView kept = NewView("stale_off");
                ZDO z2 = kept.GetZDO();
                UnityEngine.Object.DestroyImmediate(kept.gameObject);
                Assert.True(map.Remove(z2));
            }
            finally { StaleInstanceUnregister.Enabled.Value = true; }
        }

        // J151 rule: an object recreated for the same ZDO keeps its entry when the old view goes; once the new one goes unregistered, its entry goes too.
        [Fact]
        public void J151_ReplacementEntryKept()
        {
            var map = ZNetScene.instance.m_instances;
            ZNetView old = NewView("stale_replaced");
            ZDO zdo = old.GetZDO();
            // Setting m_initZDO makes the next new view bind to this same ZDO instead of creating
            // one. That leaves two views sharing one ZDO, and the map now points at the
            // replacement.
            ZNetView.m_initZDO = zdo;
            ZNetView replacement = NewView("stale_replacement");
            try
            {
                // Destroying the old view must not touch the entry or reset the ZDO, because the
                // map no longer points at that view.
                UnityEngine.Object.DestroyImmediate(old.gameObject);
                Assert.Same(replacement, map[zdo]);
                Assert.True(zdo.Created);
                UnityEngine.Object.DestroyImmediate(replacement.gameObject);
                Assert.False(map.ContainsKey(zdo));
            }
            finally
            {
                // Removing the entry again covers a failed assert before the second destroy.
                // Remove on a missing key just returns false.
                map.Remove(zdo);
            }
        }

        // J158: a new owner of a kinematic body does not sync its velocity, and the setting is restored after the call.
        [Fact]
        public void J158_KinematicNewOwnerSkipsVelocitySync()
        {
            ZNetView view = NewView("kinematic");
            var sync = view.gameObject.AddComponent<ZSyncTransform>();
            sync.m_nview = view;
            // The Rigidbody is added by hand and marked kinematic, so OwnerSync takes the
            // kinematic branch on the first call.
            sync.m_body = view.gameObject.AddComponent<Rigidbody>();
            sync.m_body.isKinematic = true;
            sync.m_syncBodyVelocity = true;
            try
            {
                sync.OwnerSync();
                // No "vel" vector is written to the ZDO for a kinematic body. The next assert
                // shows that m_syncBodyVelocity was only bypassed for the call, not cleared.
                Assert.False(view.GetZDO().GetVec3("vel", out _));
                Assert.True(sync.m_syncBodyVelocity);
                // The same object with a non-kinematic body now writes "vel", which shows the skip
                // depends on isKinematic alone.
                sync.m_body.isKinematic = false;
                sync.OwnerSync();
                Assert.True(view.GetZDO().GetVec3("vel", out _));
            }
            finally { ZNetScene.instance.Destroy(view.gameObject); }
        }

        // J174: the start capped the frame step at 8 physics steps and turned collision callbacks reuse on; a Null device (dedicated server) is left alone.
        [Fact]
        public void J174_PhysicsStepCapAndCallbackReuse()
        {
            // StartLines holds what was logged during host start. The line reports 0.160 s for 8
            // steps, so the check below expects maximumDeltaTime to equal 8 × fixedDeltaTime, to 4
            // decimals.
            Assert.Contains(GameFixture.StartLines, l => l.Contains("physics catch-up (startup): max frame step 0.160 s (8 physics steps"));
            Assert.Equal(8 * Time.fixedDeltaTime, Time.maximumDeltaTime, 4);
            Assert.True(Physics.reuseCollisionCallbacks);
            // Creating another FejdStartup replaces FejdStartup.instance, so the current menu is
            // kept here and put back in the finally.
            FejdStartup menu = FejdStartup.instance;
            // A Null graphics device marks this process as a dedicated server. The new menu's
            // start is then expected to log that the cap and the callback reuse are not applied.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            var go = new GameObject("_Menu_T6");
            try
            {
                go.AddComponent<FejdStartup>();
                Assert.True(GameFixture.Logged("physics step cap / collision callback reuse: not applied (dedicated server"));
            }
            finally
            {
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
                UnityEngine.Object.DestroyImmediate(go);
                FejdStartup.instance = menu;
            }
        }

        // J172: on a dedicated server with players on, the hourly cleanup is skipped at most 3 times in a row, then runs and is timed.
        [Fact]
        public void J172_HourlyCleanupDeferredWhilePlayersOn()
        {
            // CollectResourcesCheckPeriodic is private, so it is invoked through reflection; this
            // lets the test run the hourly check four times without waiting hours.
            var periodic = typeof(Game).GetMethod("CollectResourcesCheckPeriodic", BindingFlags.NonPublic | BindingFlags.Instance);
            // Counting the timed line first means the final assert checks for one new timed call,
            // not the total number ever logged.
            int timed = Count("hourly cleanup (UnloadUnusedAssets): the call took");
            // A bare ZNetPeer in m_peers, together with m_isDedicated, is enough for the check to
            // see one player on a dedicated server.
            var peer = new ZNetPeer();
            ZNet.instance.m_isDedicated = true;
            ZNet.instance.m_peers.Add(peer);
            try
            {
                // Four runs: the first three are expected to be skips, and the log line shows the
                // third as "3/3". Removing the peer and the dedicated flag afterwards lets the
                // held cleanup go ahead.
                for (int i = 0; i < 4; i++) periodic.Invoke(Game.instance, null);
                Assert.Contains(GameFixture.Lines, l => l.Contains("hourly cleanup deferred: 1 player(s) on (3/3 skips"));
            }
            finally
            {
                ZNet.instance.m_isDedicated = false;
                ZNet.instance.m_peers.Remove(peer);
            }
            // After five normal Updates the test expects exactly one more timed UnloadUnusedAssets
            // line than before.
            for (int i = 0; i < 5; i++) Game.instance.Update();
            Assert.Equal(timed + 1, Count("hourly cleanup (UnloadUnusedAssets): the call took"));
        }

        /// <summary>
        /// Harmony postfixes must be static, so the counter they bump is a static field that the
        /// test resets before each use.
        /// </summary>
        private static int s_unloads;
        private static void Unloaded() => s_unloads++;

        // J173: the game's cleanup asked for while the player moves is held (no unload), then runs once the screen goes black (teleport).
        [Fact]
        public void J173_AssetCleanupHeldWhileMoving()
        {
            Player p = Player.m_localPlayer;
            // Patches the public Resources.UnloadUnusedAssets with a counting postfix under its
            // own Harmony id, so the finally can remove just this patch.
            var unload = typeof(Resources).GetMethod(nameof(Resources.UnloadUnusedAssets));
            var h = new HarmonyLib.Harmony("test.unload");
            h.Patch(unload, postfix: new HarmonyLib.HarmonyMethod(typeof(NetPathBudgetTests), nameof(Unloaded)));
            s_unloads = 0;
            // A non-zero current velocity makes the local player count as moving.
            p.m_currentVel = new Vector3(5f, 0f, 0f);
            try
            {
                // The cleanup is asked for here but is expected to be held through the next Update
                // while the player still moves.
                Game.instance.CollectResources(true);
                Game.instance.Update();
                Assert.Equal(0, s_unloads);
                // Marking the player as teleporting stands for the black-screen moment; one Update
                // then runs the held unload exactly once.
                p.m_teleporting = true;
                Game.instance.Update();
                Assert.Equal(1, s_unloads);
            }
            finally
            {
                h.UnpatchAll("test.unload");
                p.m_currentVel = Vector3.zero;
                p.m_teleporting = false;
            }
        }

        // J150: the server answers an area-sent ask with what it still has to send around the zone; the client goes open only on an in-zone answer with nothing pending.
        [Fact]
        public void J150_AreaSentHandshake()
        {
            ZNet net = ZNet.instance;
            // The peer is both a server connection and at a fixed reference position. The ZDOPeer
            // wraps it so ZDOMan sees a connected peer that the answer is computed for.
            var peer = new ZNetPeer { m_uid = 4242, m_server = true, m_refPos = new Vector3(6400f, 0f, 6400f) };
            var zdoPeer = new ZDOMan.ZDOPeer { m_peer = peer };
            var generated = ZoneSystem.instance.m_generatedZones;
            var zones = new List<Vector2s>();
            try
            {
                // OnNewConnection is called once as a client and once as a server, so handlers
                // registered under either role end up on this one peer's rpc. The test can then
                // play both sides in one process.
                net.m_isServer = false;
                net.OnNewConnection(peer);
                net.m_isServer = true;
                net.OnNewConnection(peer);
                ZDOMan.instance.m_peers.Add(zdoPeer);
                // Reset clears any stored answer, so the first check below reports that no answer
                // has arrived.
                LoadingWaitAreaSent.Reset();
                // Takes the server's registered handler straight out of the rpc's function table
                // and calls it directly, bypassing the network.
                var ask = (Action<ZRpc, int, int, int>)peer.m_rpc.m_functions["OblaLin_AreaSentAsk"];
                // Runs one round trip: it answers as the server with the given ask id and zone (x,
                // 100), then switches back to client and reports "open" or the reason AllSent
                // gives for waiting.
                string Answer(int id, int x)
                {
                    net.m_isServer = true;
                    ask(peer.m_rpc, id, x, 100);
                    net.m_isServer = false;
                    return LoadingWaitAreaSent.AllSent(Vector3.zero, out string why) ? "open" : why;
                }
                net.m_isServer = false;
                Assert.Equal("no answer from the server (vanilla's wait if it lacks OblaLin)", LoadingWaitAreaSent.AllSent(Vector3.zero, out string first) ? "open" : first);
                // An answer for zone (50, 100) does not match the position the client asks about,
                // so the client reads it as the server not having its new position.
                Assert.Equal("the server doesn't have our new position yet", Answer(1 << 20, 50));
                // For zone (100, 100) the server still counts 9 to send, and the client keeps
                // waiting.
                Assert.Equal("the server still has 9 to send here", Answer((1 << 20) + 1, 100));
                // Marks the 3×3 block of zones 99..101 around (100, 100) as generated, recording
                // only the ones newly added so the finally removes just those.
                for (int x = 99; x <= 101; x++)
                    for (int y = 99; y <= 101; y++)
                        if (generated.Add(new Vector2s(x, y))) zones.Add(new Vector2s(x, y));
                // This ask id (1<<19) is lower than the last one used, and the test expects the
                // client's result not to change: it still waits on 9.
                Assert.Equal("the server still has 9 to send here", Answer(1 << 19, 100));
                // With a newer id and all nine zones generated, the answer is in-zone with nothing
                // pending, and the client goes open.
                Assert.Equal("open", Answer((1 << 20) + 2, 100));
            }
            finally
            {
                net.m_isServer = true;
                // RemoveAll drops every copy of the peer the two OnNewConnection calls may have
                // added.
                net.m_peers.RemoveAll(p => p == peer);
                ZDOMan.instance.m_peers.Remove(zdoPeer);
                zones.ForEach(z => generated.Remove(z));
                LoadingWaitAreaSent.Reset();
            }
        }

        // J159: the host's census counts saved ZDOs whose prefab is not distant; with repair on, the flag is cleared (an unknown prefab is left alone).
        [Fact]
        public void J159_DistantFlagCensusRepairs()
        {
            // The host's startup census logged a zero count. Constructing a ZDOMan below makes it
            // the instance the next frame's census reads, which is why the finally puts the old
            // one back.
            Assert.Contains(GameFixture.Lines, l => l.Contains("[DistantFlags] 0 ZDO(s) carry a distant flag"));
            ZDOMan old = ZDOMan.instance;
            var world = new ZDOMan();
            ZDO zdo = world.CreateNewZDO(new Vector3(5000f, 0f, 5000f), "Boar".GetStableHashCode());
            // The second ZDO uses a prefab hash the census cannot resolve; both are flagged
            // distant, and only the known Boar is expected to be repaired.
            ZDO unknown = world.CreateNewZDO(new Vector3(5000f, 0f, 5000f), 424242);
            zdo.Distant = unknown.Distant = true;
            DistantFlagCensus.Repair.Value = true;
            // One frame is enough for the census to run over the fresh world, with repair on.
            try { GameHost.Frames(1); }
            finally
            {
                ZDOMan.instance = old;
                DistantFlagCensus.Repair.Value = false;
            }
            Assert.False(zdo.Distant);
            Assert.True(unknown.Distant);
            // Of the 2 distant ZDOs checked, Boar x1 is counted and repaired, and the unknown one
            // is left alone; both facts must be on the same log line.
            Assert.Contains(GameFixture.Lines, l => l.Contains("1 ZDO(s) carry a distant flag their prefab does not have: Boar x1; repaired 1")
                && l.Contains("2 distant ZDO(s) checked, 1 with an unknown prefab left alone"));
        }

        // J161: a tile whose sources are unchanged since its last build into the same data is not baked again; off bakes every time.
        [Fact]
        public void J161_UnchangedNavmeshTileNotRebaked()
        {
            Pathfinding pf = Pathfinding.instance;
            var tile = new Pathfinding.NavMeshTile { m_tile = new Vector3Int(7, 7, 1) };
            try
            {
                // The first build of a new tile always starts a build operation, which records the
                // tile's sources.
                pf.BuildTile(tile);
                Assert.NotNull(pf.m_buildOperation);
                // The second build sees the same sources and the same target data, so no operation
                // is started and m_buildOperation stays null.
                pf.BuildTile(tile);
                Assert.Null(pf.m_buildOperation);
                // With the change check off, the unchanged tile is baked again.
                Pathing.TilesOnlyWhenChanged.Value = false;
                pf.BuildTile(tile);
                Assert.NotNull(pf.m_buildOperation);
            }
            finally
            {
                Pathing.TilesOnlyWhenChanged.Value = true;
            }
        }

        // J162: with the build lists reused, a tile build allocates less than with fresh lists (same bake either way).
        [Fact]
        public void J162_NavmeshBuildListsReused()
        {
            Pathfinding pf = Pathfinding.instance;
            var tile = new Pathfinding.NavMeshTile { m_tile = new Vector3Int(8, 8, 1) };
            // The change check is turned off so that every BuildTile call really bakes and both
            // runs do the same work.
            Pathing.TilesOnlyWhenChanged.Value = false;
            // Builds once to warm up, so first-time allocations are not counted, then returns the
            // bytes this thread allocated during one more build.
            long Bytes(bool reuse)
            {
                Pathing.BuildListsReused.Value = reuse;
                pf.BuildTile(tile);
                long before = GC.GetAllocatedBytesForCurrentThread();
                pf.BuildTile(tile);
                return GC.GetAllocatedBytesForCurrentThread() - before;
            }
            try
            {
                long fresh = Bytes(false);
                long reused = Bytes(true);
                Assert.True(reused < fresh, reused + " >= " + fresh);
                // The reused-list run still produced a build operation, so the smaller allocation
                // did not come from skipping the bake.
                Assert.NotNull(pf.m_buildOperation);
            }
            finally
            {
                Pathing.TilesOnlyWhenChanged.Value = true;
                Pathing.BuildListsReused.Value = true;
            }
        }

        // J166: at 60535 links or more, tiles unused for 10 s are freed and the timeout lowered; back under 40000 the game's timeout returns.
        [Fact]
        public void J166_PathTilesFreedSoonerNearLinkLimit()
        {
            Pathfinding pf = Pathfinding.instance;
            // A default link value is enough, since only the number of links counts: 20 tiles ×
            // 3100 = 62000, which is above 60535 and matches the logged figure.
            var link = new KeyValuePair<Vector3, UnityEngine.AI.NavMeshLinkInstance>();
            for (int i = 0; i < 20; i++)
            {
                // Each tile was last poked 15 s ago, which is past the lowered 10 s timeout.
                var tile = new Pathfinding.NavMeshTile { m_pokeTime = Time.time - 15f };
                tile.m_links1.AddRange(Enumerable.Repeat(link, 3100));
                pf.m_tiles[new Vector3Int(i, 0, 1)] = tile;
            }
            try
            {
                PathLinkCap.Enabled.Value = false;
                // With the cap off, 51 frames free none of the 20 tiles.
                GameHost.Frames(51);
                Assert.Equal(20, pf.m_tiles.Count);
                PathLinkCap.Enabled.Value = true;
                // Steps one frame at a time, up to 60 frames, stopping as soon as every tile is
                // gone.
                for (int i = 0; i < 60 && pf.m_tiles.Count > 0; i++) GameHost.Frames(1);
                Assert.Empty(pf.m_tiles);
                Assert.Equal(10f, pf.m_tileTimeout);
                Assert.Contains(GameFixture.Lines, l => l.Contains("[Pathing] 62000 path links in 20 tiles, near Unity's limit"));
                // With the tiles gone the link count is 0, below 40000. After 51 more frames the
                // timeout is expected back at 30 s.
                GameHost.Frames(51);
                Assert.Equal(30f, pf.m_tileTimeout);
            }
            finally
            {
                PathLinkCap.Enabled.Value = true;
                pf.m_tiles.Clear();
                // Clears the fake tiles and any queued link removals, so no later frame tries to
                // act on the default link values.
                pf.m_linkRemoveQueue.Clear();
            }
        }

        // J155: single player, the ownership pass is spread over the following frames: the far owned object released and the near free one claimed; off, vanilla's one-frame pass.
        [Fact]
        public void J155_OwnershipPassSpread()
        {
            ZDOMan man = ZDOMan.instance;
            long me = ZDOMan.GetSessionID();
            var at = new Vector3(640f, 0f, 0f);
            // Both ZDOs sit east of the point: the owned one 128 units away, the free one 64 units
            // away. Prefab 0 is used and they are made persistent so the pass considers them.
            ZDO owned = man.CreateNewZDO(at + new Vector3(128f, 0f, 0f), 0);
            ZDO free = man.CreateNewZDO(at + new Vector3(64f, 0f, 0f), 0);
            owned.Persistent = free.Persistent = true;
            owned.SetOwner(me);
            try
            {
                SpreadOwnershipPass.Enabled.Value = false;
                // With spreading off, the test expects neither ZDO to change right after this
                // call.
                man.ReleaseNearbyZDOS(at, me);
                Assert.Equal(me, owned.GetOwner());
                Assert.False(free.HasOwner());
                SpreadOwnershipPass.Enabled.Value = true;
                // With spreading on, the call itself still changes nothing. After 90 frames the
                // far owned ZDO is released to owner 0 and the near free one is claimed by this
                // session.
                man.ReleaseNearbyZDOS(at, me);
                Assert.Equal(me, owned.GetOwner());
                GameHost.Frames(90);
                Assert.Equal(0L, owned.GetOwner());
                Assert.Equal(me, free.GetOwner());
            }
            finally
            {
                SpreadOwnershipPass.Enabled.Value = true;
                man.DestroyZDO(owned);
                man.DestroyZDO(free);
            }
        }

        // J156: the patched ownership area check gives the same answers as the game's own, reading the settings once a frame.
        [Fact]
        public void J156_FastActiveAreaSameAnswers()
        {
            ZNet net = ZNet.instance;
            // The reference position is saved because each probe moves it; the finally puts it
            // back.
            Vector3 was = net.GetReferencePosition();
            bool[] Answers()
            {
                // Probes zone (0, 0) from x = 0, ±95 and ±97 at z = 40. The expected answers put
                // the area's edge between 95 and 97 on both sides.
                return new[] { 0f, 95f, 97f, -95f, -97f }.Select(x =>
                {
                    net.SetReferencePosition(new Vector3(x, 0f, 40f));
                    return ZDOMan.instance.IsInPeerActiveArea(new Vector2s(0, 0), ZDOMan.GetSessionID());
                }).ToArray();
            }
            try
            {
                bool[] fast = Answers();
                Assert.Equal(new[] { true, true, false, true, false }, fast);
                Assert.Contains(GameFixture.Lines, l => l.Contains("Fast Active Area Checks on"));
                // Turning the fast check off runs the game's own check; the five answers must
                // match those of the fast path.
                FastActiveArea.Enabled.Value = false;
                Assert.Equal(fast, Answers());
            }
            finally
            {
                FastActiveArea.Enabled.Value = true;
                net.SetReferencePosition(was);
            }
        }

        // J157: a still object this client owns leaves the game's sync list until it moves; switching the setting off returns it.
        [Fact]
        public void J157_IdleOwnedSyncObjectParked()
        {
            IdleOwnedSyncPark.On.Value = true;
            ZNetView view = NewView("parked_prop");
            var sync = view.gameObject.AddComponent<ZSyncTransform>();
            sync.m_nview = view;
            // m_wasOwner makes the sync object count as already owned by this client, which is the
            // case that can be parked.
            sync.m_wasOwner = true;
            try
            {
                // After 52 quiet frames the object is expected to be out of
                // ZSyncTransform.Instances.
                GameHost.Frames(52);
                Assert.DoesNotContain(sync, ZSyncTransform.Instances);
                // Setting hasChanged simulates movement; one frame later the object is back in the
                // list. Clearing the flag and waiting two frames parks it again.
                view.transform.hasChanged = true;
                GameHost.Frames(1);
                Assert.Contains(sync, ZSyncTransform.Instances);
                view.transform.hasChanged = false;
                GameHost.Frames(2);
                Assert.DoesNotContain(sync, ZSyncTransform.Instances);
                // Switching parking off is expected to return the parked object within one frame.
                IdleOwnedSyncPark.On.Value = false;
                GameHost.Frames(1);
                Assert.Contains(sync, ZSyncTransform.Instances);
            }
            finally
            {
                IdleOwnedSyncPark.On.Value = false;
                ZNetScene.instance.Destroy(view.gameObject);
            }
        }

        // J149: a joined client passes over a sector its distant count says is empty; the audit corrects a wrong count; off walks every sector.
        [Fact]
        public void J149_EmptyDistantSectorsSkipped()
        {
            ZNet net = ZNet.instance;
            ZDOMan man = ZDOMan.instance;
            var sector = new Vector2s(30, 30);
            // Sector (30, 30) is turned into the index used by m_objectsBySector, where the test
            // plants its ZDO by hand.
            uint index = ZoneSystem.SectorToIndex(sector).Sector;
            var zdo = new ZDO { m_position = new Vector3(1984f, 0f, 1920f) };
            List<ZDO> Find()
            {
                var found = new List<ZDO>();
                man.FindDistantObjects(sector, new HashSet<ZoneSystem.SectorIndex>(), found);
                return found;
            }
            // Starting as a client builds the distant counts before the ZDO is planted, so the
            // count for this sector says empty.
            net.m_isServer = false;
            try
            {
                net.Start();
                Assert.Contains(GameFixture.Lines, l => l.Contains("Skip Empty Distant Sectors: distant counts built"));
                // The flag and the position are set after the counts were built, so the
                // hand-placed list and the counts disagree.
                zdo.Distant = true;
                zdo.m_position = new Vector3(1920f, 0f, 1920f);
                man.m_objectsBySector[index] = new List<ZDO> { zdo };
                // With skipping on, the client trusts the empty count and finds nothing. With
                // skipping off it walks the sector and finds the one ZDO.
                Assert.Empty(Find());
                DistantSectorSkip.Enabled.Value = false;
                Assert.Single(Find());
                DistantSectorSkip.Enabled.Value = true;
                // One ZDOMan update runs the audit, which corrects the count, so the skip path now
                // finds the ZDO too.
                man.Update(0f);
                Assert.Single(Find());
            }
            finally
            {
                DistantSectorSkip.Enabled.Value = true;
                man.m_objectsBySector[index] = null;
                // Clears the planted list and restarts as a server, bringing ZNet back to the host
                // state the other tests expect.
                net.m_isServer = true;
                net.Start();
            }
        }

        /// <summary>
        /// Builds a Smelter whose ZDO carries the "HasFields" markers and saved values for m_maxOre
        /// (25) and m_secPerProduct (7.5). Both the cache test and the hashed-key test load from
        /// it.
        /// </summary>
        private static Smelter SavedFieldsSmelter()
        {
            ZNetView view = NewView("saved_fields");
            Smelter smelter = view.gameObject.AddComponent<Smelter>();
            ZDO zdo = view.GetZDO();
            zdo.Set("HasFields", true);
            zdo.Set("HasFieldsSmelter", true);
            zdo.Set("Smelter.m_maxOre", 25);
            zdo.Set("Smelter.m_secPerProduct", 7.5f);
            return smelter;
        }

        // J152: saved field values are applied through the per-type cached field list (hashed keys off, so the game's own loop runs).
        [Fact]
        public void J152_SavedFieldListsCached()
        {
            Smelter smelter = SavedFieldsSmelter();
            LoadFieldsCache.HashedKeys.Value = false;
            try
            {
                smelter.GetComponent<ZNetView>().LoadFields();
                Assert.Equal(25, smelter.m_maxOre);
                Assert.Equal(7.5f, smelter.m_secPerProduct);
                // m_maxFuel has no saved entry, so it keeps the component's own value of 10.
                Assert.Equal(10, smelter.m_maxFuel);
                Assert.Contains(GameFixture.Lines, l => l.Contains("Cache Saved Field Lists Per Type: first object with saved fields read from the cache"));
            }
            finally
            {
                LoadFieldsCache.HashedKeys.Value = true;
                ZNetScene.instance.Destroy(smelter.gameObject);
            }
        }

        // J153: hashed keys apply the same values without building key strings, so a load allocates less than the game's way.
        [Fact]
        public void J153_HashedSavedFieldKeys()
        {
            Smelter smelter = SavedFieldsSmelter();
            ZNetView view = smelter.GetComponent<ZNetView>();
            // Loads once to warm up, then returns the bytes allocated by a second load with the
            // chosen key mode.
            long Bytes(bool hashed)
            {
                LoadFieldsCache.HashedKeys.Value = hashed;
                view.LoadFields();
                long before = GC.GetAllocatedBytesForCurrentThread();
                view.LoadFields();
                return GC.GetAllocatedBytesForCurrentThread() - before;
            }
            try
            {
                long plain = Bytes(false);
                // The self-test is turned off before the hashed run, so only the hashed load
                // itself is measured.
                LoadFieldsCache.HashedKeysSelfTest.Value = false;
                // Zeroing m_maxOre first means the 25 read back afterwards must have been written
                // by the hashed path.
                smelter.m_maxOre = 0;
                long hashed = Bytes(true);
                Assert.Equal(25, smelter.m_maxOre);
                Assert.Equal(7.5f, smelter.m_secPerProduct);
                Assert.True(hashed < plain, hashed + " >= " + plain);
            }
            finally
            {
                LoadFieldsCache.HashedKeys.Value = true;
                LoadFieldsCache.HashedKeysSelfTest.Value = true;
                ZNetScene.instance.Destroy(smelter.gameObject);
            }
        }

        // J154: a received object is read into the same data without the 14 helper delegates, so reading it allocates less.
        [Fact]
        public void J154_ZdoDeserializeWithoutHelperAllocations()
        {
            Assert.DoesNotContain(GameFixture.Lines, l => l.Contains("[ZdoDeserializeNoDelegates] ZDO.Deserialize:"));
            var zdo = new ZDO { m_uid = new ZDOID(777L, 1u) };
            var sent = new ZPackage();
            // The flags word is followed by three sections. Each holds a count of one, a key and a
            // value: float 1.5 under key 11, int 42 under key 12 and "text" under key 13.
            sent.Write(2 | 16 | 64);
            sent.Write(1); sent.Write(11); sent.Write(1.5f);
            sent.Write(1); sent.Write(12); sent.Write(42);
            sent.Write(1); sent.Write(13); sent.Write("text");
            byte[] data = sent.GetArray();
            // Deserializes once to warm up. The second package is built before the measurement
            // starts, so only the Deserialize call is counted.
            long Bytes(bool on)
            {
                Moved.ZdoDeserializeNoDelegates.ConfigEnabled.Value = on;
                zdo.Deserialize(new ZPackage(data));
                var pkg = new ZPackage(data);
                long before = GC.GetAllocatedBytesForCurrentThread();
                zdo.Deserialize(pkg);
                return GC.GetAllocatedBytesForCurrentThread() - before;
            }
            try
            {
                long vanilla = Bytes(false);
                // Releasing the ZDO's extra data between the runs makes the lean read fill empty
                // storage again, as the first read did.
                ZDOExtraData.Release(zdo.m_uid);
                long lean = Bytes(true);
                Assert.Equal(1.5f, zdo.GetFloat(11));
                Assert.Equal(42, zdo.GetInt(12));
                Assert.Equal("text", zdo.GetString(13));
                Assert.True(lean < vanilla, lean + " >= " + vanilla);
            }
            finally
            {
                Moved.ZdoDeserializeNoDelegates.ConfigEnabled.Value = false;
                ZDOExtraData.Release(zdo.m_uid);
            }
        }

        // J160: a missing prefab's line is written once per text, both where it is spawned and where it is created; off, every time.
        [Fact]
        public void J160_MissingPrefabWarnedOnce()
        {
            ZNetScene scene = ZNetScene.instance;
            // Masking TickCount to 24 bits gives a non-negative hash that varies between runs.
            // spawned is one more than created, so the two texts differ and each has its own
            // once-only record.
            int created = Environment.TickCount & 0xffffff, spawned = created + 1;
            var zdo = new ZDO { m_prefab = created };
            // The "Missing prefab" lines go to Console.Out, so that output is captured in a
            // StringWriter and put back in the finally.
            var output = new System.IO.StringWriter();
            System.IO.TextWriter was = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                // Turning SkipMissing off lets CreateObject reach the point where the
                // missing-prefab line is written.
                NullRefStudy0175.SkipMissing.Value = false;
                scene.CreateObject(zdo);
                scene.CreateObject(zdo);
                scene.RPC_SpawnObject(0L, spawned);
                scene.RPC_SpawnObject(0L, spawned);
                SmallFixes0159.MissingPrefabOnce.Value = false;
                // Two spawns with once-only on give one line. The spawn after turning it off gives
                // one more, so two lines are expected for spawned and one for created.
                scene.RPC_SpawnObject(0L, spawned);
            }
            finally
            {
                System.Console.SetOut(was);
                SmallFixes0159.MissingPrefabOnce.Value = true;
                NullRefStudy0175.SkipMissing.Value = true;
            }
            string[] lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Single(lines, l => l.Trim() == "Missing prefab " + created);
            Assert.Equal(2, lines.Count(l => l.Trim() == "Missing prefab " + spawned));
        }

        // J175: a character's collision reads its contacts into a cached array per count instead of a fresh copy each contact.
        [Fact]
        public void J175_CollisionContactArraysReused()
        {
            var character = new GameObject("contact_character").AddComponent<Character>();
            var stay = typeof(Character).GetMethod("OnCollisionStay", BindingFlags.NonPublic | BindingFlags.Instance);
            // The Collision with 3 contacts and its args array are built once, so the reflection
            // calls allocate the same in both runs and only the contact handling differs.
            var args = new object[] { new Collision { contacts = new ContactPoint[3] } };
            // Invokes OnCollisionStay once to warm up, then returns the bytes allocated by a
            // second call.
            long Bytes(bool reuse)
            {
                SmallFixes0159.Contacts.Value = reuse;
                stay.Invoke(character, args);
                long before = GC.GetAllocatedBytesForCurrentThread();
                stay.Invoke(character, args);
                return GC.GetAllocatedBytesForCurrentThread() - before;
            }
            try
            {
                long fresh = Bytes(false);
                long reused = Bytes(true);
                Assert.True(reused < fresh, reused + " >= " + fresh);
            }
            finally
            {
                SmallFixes0159.Contacts.Value = true;
                UnityEngine.Object.DestroyImmediate(character.gameObject);
            }
        }

        // J167: spread work shares one per-frame pool: on a tight frame a worker's take is cut to what the pool has left (a deferrable one
        // to half), what one worker used is gone for the next, and deferrable work runs only in its parity slot; off, each takes its own key.
        // The busy window measure (on by default) times the frame's main-thread span.
        [Fact]
        public void J167_SharedFrameBudgetPool()
        {
            GameHost.Frames(2);
            Assert.True(GameFixture.Logged("frame measure = BusyWindow"));
            // Busy-window measuring is turned off, and after three frames the headroom is expected
            // to be tight, so every take below is capped by the pool.
            FrameBudget.Busy.Value = false;
            try
            {
                GameHost.Frames(3);
                Assert.True(FrameHeadroom.Tight);
                float pool = FrameHeadroom.PoolLeftMs;
                // A take of 100 ms is cut to what the pool has left. A deferrable take (false)
                // gets half of that.
                Assert.Equal(pool, FrameHeadroom.Take("t6", 100f));
                Assert.Equal(pool / 2f, FrameHeadroom.Take("t6", 100f, false), 4);
                // Stopwatch.Frequency / 10000 ticks is 0.1 ms, so the next worker's take is the
                // pool minus 0.1 ms.
                FrameHeadroom.Used("t6", System.Diagnostics.Stopwatch.Frequency / 10000);
                Assert.Equal(pool - 0.1f, FrameHeadroom.Take("t7", 100f), 4);
                int runs = 0;
                // Over three frames the deferrable worker "t6" is allowed to run in exactly one,
                // its parity slot.
                for (int i = 0; i < 3; i++)
                {
                    GameHost.Frames(1);
                    if (FrameHeadroom.MayRun("t6")) runs++;
                }
                Assert.Equal(1, runs);
                FrameBudget.Pool.Value = false;
                FrameBudget.Parity.Value = false;
                // With pooling and parity off, one frame later "t6" gets its full 100 ms and may
                // run.
                GameHost.Frames(1);
                Assert.Equal(100f, FrameHeadroom.Take("t6", 100f));
                Assert.True(FrameHeadroom.MayRun("t6"));
            }
            finally
            {
                FrameBudget.Busy.Value = FrameBudget.Pool.Value = FrameBudget.Parity.Value = true;
            }
        }

        /// <summary>
        /// A new CanvasGroup's alpha starts at 1, fully visible, so setting it as the Hud's loading
        /// screen makes the screen count as black.
        /// </summary>
        private static CanvasGroup BlackScreen()
        {
            var screen = new GameObject("loading_screen").AddComponent<CanvasGroup>();
            Hud.instance.m_loadingScreen = screen;
            return screen;
        }

        /// <summary>
        /// Clears the Hud reference before destroying the object, so no later frame reads a
        /// destroyed loading screen.
        /// </summary>
        private static void EndScreen(CanvasGroup screen)
        {
            Hud.instance.m_loadingScreen = null;
            UnityEngine.Object.DestroyImmediate(screen.gameObject);
        }

        private static void SpawnPlayer()
        {
            // Game.SpawnPlayer is private and is invoked through reflection at the origin.
            typeof(Game).GetMethod("SpawnPlayer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Game.instance, new object[] { Vector3.zero });
        }

        // J168: in a fight the collector is switched to manual; once the screen goes black the held collection runs there and the collector is automatic again.
        [Fact]
        public void J168_ForcedGcHeldInFight()
        {
            Player p = Player.m_localPlayer;
            CanvasGroup screen = null;
            GcMoments.HoldCritical.Value = true;
            try
            {
                // A combat timer of 0 counts as being in a fight. After 15 frames the collector is
                // expected to be in manual mode.
                p.m_lastCombatTimer = 0f;
                GameHost.Frames(15);
                Assert.Equal(GarbageCollector.Mode.Manual, GarbageCollector.GCMode);
                Assert.Contains(GameFixture.Lines, l => l.Contains("[GcHold] on: garbage collections wait out fights"));
                // Ending the fight and blanking the screen: within 15 frames the held collection
                // runs, so the gen-2 count rises, and the mode returns to Enabled.
                p.m_lastCombatTimer = 1000f;
                screen = BlackScreen();
                int collections = GC.CollectionCount(2);
                GameHost.Frames(15);
                Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
                Assert.True(GC.CollectionCount(2) > collections);
            }
            finally
            {
                GcMoments.HoldCritical.Value = false;
                p.m_lastCombatTimer = 1000f;
                if (screen != null) EndScreen(screen);
                // One more frame lets the mode settle back after the settings and the screen are
                // reset.
                GameHost.Frames(1);
            }
        }

        /// <summary>
        /// A static counter for the static Harmony postfix on GarbageCollector.CollectIncremental,
        /// reset just before the frames are stepped.
        /// </summary>
        private static int s_steps;
        private static void Stepped() => s_steps++;

        // J169: behind the loading screen the collector takes extra steps.
        [Fact]
        public void J169_GcQuietMomentSteps()
        {
            CanvasGroup screen = BlackScreen();
            GcMoments.QuietSteps.Value = true;
            var h = new HarmonyLib.Harmony("test.gcstep");
            h.Patch(typeof(GarbageCollector).GetMethod(nameof(GarbageCollector.CollectIncremental)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(NetPathBudgetTests), nameof(Stepped)));
            s_steps = 0;
            try
            {
                // Four frames behind the black screen are expected to take at least one
                // incremental step.
                GameHost.Frames(4);
                Assert.True(s_steps > 0);
                Assert.Contains(GameFixture.Lines, l => l.Contains("[GcQuiet] on: the garbage collector takes extra steps behind menus"));
            }
            finally
            {
                h.UnpatchAll("test.gcstep");
                GcMoments.QuietSteps.Value = false;
                EndScreen(screen);
                GameHost.Frames(1);
            }
        }

        // J170: one full collection before the player spawns while the screen is black; without a black screen none.
        [Fact]
        public void J170_CollectBehindLoadingScreen()
        {
            GcMoments.ScreenCollect.Value = true;
            CanvasGroup screen = BlackScreen();
            try
            {
                int collections = GC.CollectionCount(2);
                // With the screen black, the spawn is expected to run one full collection, shown
                // by a rise in the gen-2 count.
                SpawnPlayer();
                Assert.True(GC.CollectionCount(2) > collections);
                Assert.Contains(GameFixture.Lines, l => l.Contains("before the player spawns: one collection"));
                // Hiding the screen's object makes the next spawn see no black screen, so it only
                // logs that no collection ran.
                screen.gameObject.SetActive(false);
                SpawnPlayer();
                Assert.Contains(GameFixture.Lines, l => l.Contains("[GcScreen] respawn: the screen was not black before the spawn, no collection"));
            }
            finally
            {
                GcMoments.ScreenCollect.Value = false;
                EndScreen(screen);
            }
        }

        // J171: the collector is manual from reading the save until the spawn, where one collection runs; off, it stays automatic.
        [Fact]
        public void J171_GcHeldDuringWorldLoad()
        {
            // Points at a temp path with no save, so LoadChunks reads nothing and only the hold
            // logic runs.
            string empty = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "oblalin-no-save");
            CanvasGroup screen = BlackScreen();
            try
            {
                // With the load hold off, loading leaves the collector automatic. With it on, the
                // collector is manual until the spawn runs one collection and re-enables it.
                ZDOMan.instance.LoadChunks(empty, FileHelpers.FileSource.Local);
                Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
                GcMoments.LoadHold.Value = true;
                ZDOMan.instance.LoadChunks(empty, FileHelpers.FileSource.Local);
                Assert.Equal(GarbageCollector.Mode.Manual, GarbageCollector.GCMode);
                int collections = GC.CollectionCount(2);
                SpawnPlayer();
                Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
                Assert.True(GC.CollectionCount(2) > collections);
                Assert.Contains(GameFixture.Lines, l => l.Contains("[GcPause] collect after the world-load hold"));
            }
            finally
            {
                GcMoments.LoadHold.Value = false;
                // Forces the collector back to automatic in case an assert failed while the hold
                // was still active.
                GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
                EndScreen(screen);
            }
        }

        // J157 rule: an object that wakes within a second of parking marks its prefab to be kept out of parking.
        [Fact]
        public void J157_QuickWakeKeepsPrefabOut()
        {
            IdleOwnedSyncPark.On.Value = true;
            // Appending TickCount gives each run its own object name, so a keep-out mark tied to
            // an earlier run's name doesn't apply.
            ZNetView view = NewView("churn_prop" + Environment.TickCount);
            var sync = view.gameObject.AddComponent<ZSyncTransform>();
            sync.m_nview = view;
            sync.m_wasOwner = true;
            try
            {
                // Parked after two quiet frames, it then wakes after one moving frame, within a
                // second of parking. Three more quiet frames later it is expected to still be in
                // the list, because its prefab is now kept out.
                GameHost.Frames(2);
                Assert.DoesNotContain(sync, ZSyncTransform.Instances);
                view.transform.hasChanged = true;
                GameHost.Frames(1);
                view.transform.hasChanged = false;
                GameHost.Frames(3);
                Assert.Contains(sync, ZSyncTransform.Instances);
            }
            finally
            {
                IdleOwnedSyncPark.On.Value = false;
                ZNetScene.instance.Destroy(view.gameObject);
            }
        }

        // J168 rule: a hold never outlasts 'Max Hold Seconds', even while the fight goes on.
        [Fact]
        public void J168_HoldReleasedAtTimeCap()
        {
            Player p = Player.m_localPlayer;
            GcMoments.HoldCritical.Value = true;
            // A 5 s cap with the fight kept going, so only the time cap can release the hold.
            GcMoments.MaxHoldSeconds.Value = 5;
            p.m_lastCombatTimer = 0f;
            try
            {
                // The count is taken before the frames, so one new "time cap 5 s" line shows that
                // this hold was released once.
                int capped = Count("released: time cap 5 s");
                GameHost.Frames(15);
                Assert.Equal(GarbageCollector.Mode.Manual, GarbageCollector.GCMode);
                // 250 more frames are expected to cover more than 5 s of game time while the
                // collector is held in manual mode.
                GameHost.Frames(250);
                Assert.Equal(capped + 1, Count("released: time cap 5 s"));
            }
            finally
            {
                GcMoments.HoldCritical.Value = false;
                // Puts the cap back to 20 s and ends the fight, so later tests start outside a
                // hold.
                GcMoments.MaxHoldSeconds.Value = 20;
                p.m_lastCombatTimer = 1000f;
                GameHost.Frames(1);
            }
        }
    }
}
