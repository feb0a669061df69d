/*
 * Runs the compatibility and diagnostics jobs against the one game that GameFixture starts for the
 * "game" collection, so every test reads and changes shared global state: config switches, private
 * statics, Chainloader.PluginInfos, Harmony patches and the captured log lines. Most tests check
 * their result by searching the log with Logged, which scans every line captured since the fixture
 * started. Report windows are ended early by setting a private static next-report time to 0.001f
 * or 0 through SetStatic, or by running one long frame with LongFrame. Most tests put back what
 * they change in a finally block so that later tests see the game as it was.
 */
using System;
using System.IO;
using System.Linq;
using AzuEPI.Game.Panels.Vanity;
using AzuEPI.Game.PlayerPreview;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using MultiUserChest;
using OblaLin.Fixes;
using UnityEngine;
using Xunit;
using static OblaLin.Tests.GameFixture;

namespace OblaLin.Tests
{
    // The compatibility jobs with the stand-in mods the fixture loads at start, and the diagnostics jobs.
    [Collection("game")]
    public class ModsDiagnosticsTests
    {
        // J208: another humanoid's equip no longer redraws AzuEPI's preview; the local player's still does.
        [Fact]
        public void J208_AzuPreviewRefreshedOnlyForOwnGear()
        {
            // Logged scans every line since the fixture started, so this checks that the feature
            // reported itself applied during start.
            Assert.True(Logged("AzuEPI preview refresh only for your own gear: applied"));
            var go = new GameObject("Skeleton");
            var other = go.AddComponent<Humanoid>();
            // The counter is read before the non-player equip and unequip, and the assertion after
            // them expects it to be unchanged.
            int before = PlayerPreviewManager.s_refreshes;
            other.EquipItem(new ItemDrop.ItemData(), true);
            other.UnequipItem(new ItemDrop.ItemData(), true);
            Assert.Equal(before, PlayerPreviewManager.s_refreshes);
            // Only the start of the skip line is matched: the text ends at the open parenthesis,
            // so whatever the line puts after it is not checked.
            Assert.True(Logged("AzuEPI preview refresh only for your own gear: first refresh skipped this session ("));
            // This relies on the shared game having a local player; its equip must add exactly one
            // refresh, giving before + 1.
            Player.m_localPlayer.EquipItem(new ItemDrop.ItemData(), true);
            Assert.Equal(before + 1, PlayerPreviewManager.s_refreshes);
            UnityEngine.Object.DestroyImmediate(go);
        }

        // J209: a vanity dictionary past 2048 entries is emptied before the lookup refills it; at 2048 it is kept.
        [Fact]
        public void J209_AzuVanityListsClearedPast2048()
        {
            // Each new SharedData is a separate key. With exactly 2048 entries the first lookup
            // keeps them and adds its own, giving 2049. The second lookup then finds 2049, which
            // is past 2048, so it empties the dictionary before adding, and one entry is left.
            for (int i = 0; i < 2048; i++) CustomSlotVanity._byShared[new ItemDrop.ItemData.SharedData()] = null;
            CustomSlotVanity.ForItem(new ItemDrop.ItemData());
            Assert.Equal(2049, CustomSlotVanity._byShared.Count);
            CustomSlotVanity.ForItem(new ItemDrop.ItemData());
            Assert.Single(CustomSlotVanity._byShared);
            // Here the dictionary starts at 2049, already past the cap, so a single GetOrAdd
            // empties it and refills it to one entry.
            for (int i = 0; i < 2049; i++) WeaponVanity._byShared[new ItemDrop.ItemData.SharedData()] = null;
            WeaponVanity.GetOrAdd(new ItemDrop.ItemData.SharedData());
            Assert.Single(WeaponVanity._byShared);
            // Both dictionaries are static and shared with the rest of the run, so they are
            // emptied here by hand.
            CustomSlotVanity._byShared.Clear();
            WeaponVanity._byShared.Clear();
        }

        // J210: a world start empties MUC's records; past 64, those with no blocked slot are dropped, at most every 10 s.
        [Fact]
        public void J210_MultiUserChestDropsUnblockedRecords()
        {
            // Game.Start is private and is invoked by reflection. m_requestRespawn is saved first
            // and written back right after the call, so whatever Start sets there does not carry
            // into other tests.
            var respawn = AccessTools.Field(typeof(Game), "m_requestRespawn");
            object was = respawn.GetValue(Game.instance);
            // One record goes in before the world start, and Start is expected to leave the table
            // empty.
            InventoryBlock.Inventories[new Inventory()] = new InventoryBlock();
            AccessTools.Method(typeof(Game), "Start").Invoke(Game.instance, null);
            respawn.SetValue(Game.instance, was);
            Assert.Empty(InventoryBlock.Inventories);
            var blocked = new Inventory();
            // One blocked record plus 69 unblocked ones makes 70, which is past 64. The Get with a
            // new inventory drops all 69 unblocked records, keeps the blocked one and adds its
            // own, so 2 are left.
            InventoryBlock.Inventories[blocked] = new InventoryBlock { m_blockedSlots = 1 };
            for (int i = 0; i < 69; i++) InventoryBlock.Inventories[new Inventory()] = new InventoryBlock();
            InventoryBlock.Get(new Inventory());
            Assert.Equal(2, InventoryBlock.Inventories.Count);
            Assert.True(InventoryBlock.Inventories.ContainsKey(blocked));
            // 70 more are added, for 72 in all. The second Get comes within the 10 s limit, so
            // nothing is dropped and it only adds its own record, giving 73.
            for (int i = 0; i < 70; i++) InventoryBlock.Inventories[new Inventory()] = new InventoryBlock();
            InventoryBlock.Get(new Inventory());
            Assert.Equal(73, InventoryBlock.Inventories.Count);
            InventoryBlock.Inventories.Clear();
        }

        // J211: Jotunn's gamepad button checks reuse one cached "Joy!" name per button: no garbage per call.
        [Fact]
        public void J211_JotunnGamepadNamesWithoutGarbage()
        {
            Assert.True(Logged("Jotunn Gamepad Names Without Garbage: on"));
            // The first call for each button fills its cached name, so all three calls run once
            // before the allocation baseline is taken.
            var input = new Jotunn.Managers.InputManager();
            input.ZInput_GetButtonDown("Jump");
            input.ZInput_GetButton("Jump");
            input.ZInput_GetButtonUp("Jump");
            // GC.GetAllocatedBytesForCurrentThread counts only this thread's allocations. 3000
            // calls allocating under 1000 bytes in total means no new string per call.
            long before = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 1000; i++)
            {
                input.ZInput_GetButtonDown("Jump");
                input.ZInput_GetButton("Jump");
                input.ZInput_GetButtonUp("Jump");
            }
            Assert.True(GC.GetAllocatedBytesForCurrentThread() - before < 1000);
        }

        // J212: Server Devcommands' permission check lower-cases each section once, with the same answers.
        [Fact]
        public void J212_DevcommandsPermissionCheckWithoutGarbage()
        {
            Assert.True(Logged("Server Devcommands Permission Check Without Garbage: on"));
            // The hash is taken from the lower-case text, so "Admin" must match it once
            // lower-cased, while hash + 1 must not.
            int hash = "admin".GetHashCode();
            Assert.True(ServerDevcommands.PermissionManager.GetFeaturePermissionByHash("Admin", hash));
            Assert.False(ServerDevcommands.PermissionManager.GetFeaturePermissionByHash("Admin", hash + 1));
            // The answers are checked once before the loop; the loop of 1000 calls is then held to
            // under 1000 bytes, less than one byte per call.
            long before = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 1000; i++) ServerDevcommands.PermissionManager.GetFeaturePermissionByHash("Admin", hash);
            Assert.True(GC.GetAllocatedBytesForCurrentThread() - before < 1000);
        }

        // J213: with ValPerfPatcher loaded, a fix whose [Fixes] row is on (or absent) stands down with one Info line;
        // a row switched off leaves ours to run; a default-off fix counts as off.
        [Fact]
        public void J213_ValPerfPatcherDetectedAndOursStandsDown()
        {
            // s_fixes is a private static of the plug-in's ValPerfPatcher class. It is saved and
            // set to null so the state it held before does not decide this test, and the finally
            // puts it back.
            var fixes = AccessTools.Field(typeof(OblaLin.Fixes.ValPerfPatcher), "s_fixes");
            object was = fixes.GetValue(null);
            string cfg = Path.Combine(Paths.ConfigPath, "valheimmods.ValPerfPatcher.cfg");
            // Only the vanity row is written, and it is switched off. That makes StandDown for the
            // vanity cap return false, while the preview row is absent and therefore counts as on.
            File.WriteAllText(cfg, "[Fixes]\nAzuExtendedPlayerInventory: keep the vanity item lists from growing = false\n");
            fixes.SetValue(null, null);
            var go = new GameObject("ValPerfPatcher");
            // With this component added, Present is expected to be true. The finally removes the
            // class's Guid from Chainloader.PluginInfos so that later tests do not see the mod as
            // loaded.
            go.AddComponent<global::ValPerfPatcher.ValPerfPatcherPlugin>();
            try
            {
                Assert.True(OblaLin.Fixes.ValPerfPatcher.Present);
                var h = new Harmony("test.vpp");
                // Start gets a Harmony with its own id, so the Assert.Empty on
                // h.GetPatchedMethods() shows that standing down applied no patch at all.
                AzuEpiPreviewOwnGear.Start(h);
                Assert.True(Logged("[VPP compat] AzuEPI preview refresh only for your own gear: ValPerfPatcher's \"AzuExtendedPlayerInventory: refresh the character preview only for your own gear\" does this, standing down"));
                Assert.False(OblaLin.Fixes.ValPerfPatcher.StandDown(AzuEpiVanityCacheCap.Name, "AzuExtendedPlayerInventory: keep the vanity item lists from growing"));
                // This row is not in the written cfg, and as a default-off feature it must count
                // as off.
                Assert.False(OblaLin.Fixes.ValPerfPatcher.FixOn("World: remove stacked mod plants"));
                Assert.Empty(h.GetPatchedMethods());
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                // The entry is taken out of the plugin table before s_fixes is restored and the
                // cfg is deleted, so nothing left behind still reports the mod as present.
                Chainloader.PluginInfos.Remove(OblaLin.Fixes.ValPerfPatcher.Guid);
                fixes.SetValue(null, was);
                File.Delete(cfg);
            }
        }

        // J217: the terrain mod's world edge is honoured by the fish edge fix and by the border edit memory (an op past
        // the edge is refused); at the vanilla value the vanilla edge holds.
        [Fact]
        public void J217_FatWorldEdgeHonoured()
        {
            // The root stays inactive so that the fish and the SpawnSystem added under it do not
            // get Unity's Awake, which runs only when an object is active.
            var root = new GameObject("fish root");
            root.SetActive(false);
            var fish = new GameObject("Fish1");
            fish.transform.SetParent(root.transform);
            fish.AddComponent<Fish>();
            var spawner = root.AddComponent<SpawnSystem>();
            var spawn = new SpawnSystem.SpawnData { m_prefab = fish };
            // x = 12000 lies past the 10500 edge that the finally restores, but inside the 20000
            // edge set during the test.
            var far = new Vector3(12000f, 0f, 0f);
            // s_pendingCount is private, so each op's effect is read by reflection.
            var pending = AccessTools.Field(typeof(OblaLin.Terrain.TerrainPaintSeams), "s_pendingCount");
            // Each op is built inactive and only activated after its position and paint radius are
            // set, so its activation sees those settings; the op is then destroyed and the pending
            // count returned.
            int Op()
            {
                var op = new GameObject("paint_op");
                op.SetActive(false);
                op.transform.position = far;
                op.AddComponent<TerrainOp>().m_settings.m_paintRadius = 4f;
                op.SetActive(true);
                UnityEngine.Object.DestroyImmediate(op);
                return (int)pending.GetValue(null);
            }
            // The counter is reset before the test so that the first op's count starts from 0, and
            // it is reset again in the finally.
            OblaLin.Terrain.TerrainPaintSeams.Reset();
            try
            {
                // At the vanilla edge the far spawn point is refused and an op there adds nothing.
                // At the 20000 edge the spawn point is accepted and an op is expected to leave 2
                // pending.
                Assert.False(spawner.IsSpawnPointGood(spawn, ref far));
                Assert.Equal(0, Op());
                VerdantsAscent.FatApi.WorldEdgeRadius = 20000f;
                Assert.True(spawner.IsSpawnPointGood(spawn, ref far));
                Assert.Equal(2, Op());
            }
            finally
            {
                // Both statics are put back to their vanilla values so that later tests see the
                // vanilla edge and an empty seam queue.
                VerdantsAscent.FatApi.WorldEdgeRadius = 10500f;
                OblaLin.Terrain.TerrainPaintSeams.Reset();
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        // J218: with BetterZeeLog loaded, the chest log lines are left to it: that class patches nothing and says so.
        [Fact]
        public void J218_BetterZeeLogLeftItsLogLines()
        {
            var h = new Harmony("test.bzl");
            GameObject go = null;
            try
            {
                // Without BetterZeeLog the class processor applies at least one patch, and those
                // patches are removed before the loaded case is tried.
                Assert.NotEmpty(h.CreateClassProcessor(typeof(ContainerLinesDebug)).Patch());
                h.UnpatchAll("test.bzl");
                go = new GameObject("BetterZeeLog");
                go.AddComponent<BetterZeeLog.BetterZeeLog>();
                // Patch() may return null here, so the ?? turns a null into an empty list and
                // Assert.Empty accepts either one as nothing patched.
                Assert.Empty(h.CreateClassProcessor(typeof(ContainerLinesDebug)).Patch() ?? new System.Collections.Generic.List<System.Reflection.MethodInfo>());
                Assert.True(Logged("BetterZeeLog is loaded and changes the chest request lines itself"));
            }
            finally
            {
                h.UnpatchAll("test.bzl");
                if (go != null) UnityEngine.Object.DestroyImmediate(go);
                Chainloader.PluginInfos.Remove("redseiko.valheim.betterzeelog");
            }
        }

        /// <summary>
        /// A player whose Message only counts its calls, so the test can count how many notices it
        /// received.
        /// </summary>
        private sealed class MessagedPlayer : Player
        {
            public int Messages;

            public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Messages++;
        }

        // J214: another optimizer installed gives one Warning naming it, and one message once the local player spawns.
        [Fact]
        public void J214_OverlapNoticeWarnsOnceOnSpawn()
        {
            // A plugin entry added straight into Chainloader.PluginInfos is all the overlap scan
            // needs to see another optimizer; the finally removes it again.
            Chainloader.PluginInfos["test.fpsboost"] = new PluginInfo { Metadata = new BepInPlugin("test.fpsboost", "FPS Boost", "1.0") };
            var go = new GameObject("Player2");
            var player = go.AddComponent<MessagedPlayer>();
            Player was = Player.m_localPlayer;
            try
            {
                OverlapNotice.Scan();
                Assert.True(Logged("Also installed: FPS Boost 1.0 (test.fpsboost)"));
                // The player must be the local player before OnSpawned. Two spawns must still give
                // exactly one message.
                Player.m_localPlayer = player;
                player.OnSpawned();
                player.OnSpawned();
                Assert.Equal(1, player.Messages);
            }
            finally
            {
                Player.m_localPlayer = was;
                UnityEngine.Object.DestroyImmediate(go);
                Chainloader.PluginInfos.Remove("test.fpsboost");
                // Lines is locked here as well as inside RemoveAll; a thread can take the same
                // lock again, so this does not block. The removal keeps these lines out of other
                // tests' searches.
                lock (GameFixture.Lines) GameFixture.Lines.RemoveAll(l => l.Contains("Also installed: FPS Boost"));
            }
        }

        /// <summary>
        /// The body is empty because only the patch itself matters: it puts a prefix owned by
        /// another Harmony id on a game method.
        /// </summary>
        private static void ForeignPrefix()
        {
        }

        // J215: another mod patching InstanceRenderer draws the grass: at ClutterSystem.Awake our grass patches come off.
        [Fact]
        public void J215_GrassPatchesRemovedWhenAnotherModDrawsGrass()
        {
            // The patch info of the three grass methods is taken before the test, so the finally
            // can re-apply the plug-in's own patches from it.
            var grass = new[] { "UpdateGrass", "GeneratePatch", "ResetGrass" }.Select(n => AccessTools.Method(typeof(ClutterSystem), n)).ToArray();
            var ours = grass.Select(m => Harmony.GetPatchInfo(m)).ToArray();
            Assert.Contains(ours, i => i != null && i.Owners.Contains(Plugin.PluginGuid));
            var h = new Harmony("test.grassdraw");
            // Any prefix on InstanceRenderer.CustomUpdate from another owner counts as another mod
            // drawing the grass.
            h.Patch(AccessTools.Method(typeof(InstanceRenderer), "CustomUpdate"), prefix: new HarmonyMethod(typeof(ModsDiagnosticsTests), nameof(ForeignPrefix)));
            try
            {
                // Calling Awake again on the live ClutterSystem runs the check that is made when
                // the system wakes.
                ClutterSystem.instance.Awake();
                Assert.True(Logged("grass: test.grassdraw draws the grass"));
                Assert.DoesNotContain(grass, m => Harmony.GetPatchInfo(m)?.Owners.Contains(Plugin.PluginGuid) == true);
            }
            finally
            {
                h.UnpatchAll("test.grassdraw");
                // Our patches back as they were, for the other tests.
                var own = new Harmony(Plugin.PluginGuid);
                // For each method that had patches, only the prefixes, postfixes, transpilers and
                // finalizers owned by the plug-in are re-applied, with their priority and
                // before/after order kept. Patches from other owners are left alone, and a method
                // without patch info is skipped.
                for (int i = 0; i < grass.Length; i++)
                {
                    if (ours[i] == null) continue;
                    HarmonyMethod M(Patch p) => new HarmonyMethod(p.PatchMethod, p.priority, p.before, p.after);
                    foreach (var p in ours[i].Prefixes.Where(p => p.owner == Plugin.PluginGuid)) own.Patch(grass[i], prefix: M(p));
                    foreach (var p in ours[i].Postfixes.Where(p => p.owner == Plugin.PluginGuid)) own.Patch(grass[i], postfix: M(p));
                    foreach (var p in ours[i].Transpilers.Where(p => p.owner == Plugin.PluginGuid)) own.Patch(grass[i], transpiler: M(p));
                    foreach (var p in ours[i].Finalizers.Where(p => p.owner == Plugin.PluginGuid)) own.Patch(grass[i], finalizer: M(p));
                }
            }
        }

        // J216: another mod patching the river maths stands the river part down at the next world load; the biome part stays.
        [Fact]
        public void J216_WorldGenGuardStandsDownForForeignPatch()
        {
            // The current WorldGenerator is saved because Initialize replaces the instance, and
            // the finally restores it.
            WorldGenerator was = WorldGenerator.instance;
            var h = new Harmony("test.rivers");
            h.Patch(AccessTools.Method(typeof(WorldGenerator), "Pregenerate"), prefix: new HarmonyMethod(typeof(ModsDiagnosticsTests), nameof(ForeignPrefix)));
            try
            {
                // Initialize is what runs the guard, so the foreign prefix on Pregenerate must
                // already be in place before this call.
                WorldGenerator.Initialize(null);
                Assert.True(WorldGenGuard.StandsDown(WorldGenGuard.Part.Rivers));
                Assert.False(WorldGenGuard.StandsDown(WorldGenGuard.Part.Biome));
                Assert.True(Logged("[WorldGen] River Cache stands down: another mod patches the game's world maths (test.rivers (WorldGenerator.Pregenerate))"));
            }
            finally
            {
                h.UnpatchAll("test.rivers");
                // After unpatching, Initialize runs once more so the guard sees no foreign patch,
                // and only then is the saved instance put back.
                WorldGenerator.Initialize(null);
                WorldGenerator.instance = was;
            }
        }

        /// <summary>
        /// Writes a private static field by reflection; each diagnostics test uses it to move its
        /// report time.
        /// </summary>
        private static void SetStatic(Type t, string field, object value) => AccessTools.Field(t, field).SetValue(null, value);

        // A game-time report window (Time.unscaledTime) run past its 30 s in one long frame.
        private static void LongFrame()
        {
            // The 31 s frame step is put back to 0.02f in the finally, whether or not the frame
            // throws.
            Time.fixedDeltaTime = 31f;
            try { GameHost.Frames(1); }
            finally { Time.fixedDeltaTime = 0.02f; }
        }

        /// <summary>
        /// In Harmony a prefix that returns bool is one that can skip the original, even though
        /// this one returns true and lets it run.
        /// </summary>
        private static bool SkipPrefix() => true;

        // J176: at the next frame the audit lists the methods OblaLin shares with other mods, with a Warning for
        // a foreign prefix that can skip the game method ahead of ours.
        [Fact]
        public void J176_PatchAuditListsSharedMethodsAndSkippingPrefix()
        {
            var h = new Harmony("test.audit");
            // Priority 1000 is above Harmony's named priorities, so this prefix runs ahead of
            // prefixes that use them.
            h.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem)), prefix: new HarmonyMethod(AccessTools.Method(typeof(ModsDiagnosticsTests), nameof(SkipPrefix)), 1000));
            try
            {
                PatchAudit.Enabled.Value = true;
                GameHost.Frames(1);
                // The audit is expected to report 2 game methods that AzuEpiPreviewOwnGearWho
                // shares with other mods, and to name the 'test.audit' prefix on EquipItem.
                Assert.True(Logged("[PatchAudit] AzuEpiPreviewOwnGearWho: shares 2 game method(s) with other mods"));
                Assert.True(Logged("[PatchAudit] AzuEpiPreviewOwnGearWho: Humanoid.EquipItem has a prefix from 'test.audit'"));
                Assert.True(Logged("[PatchAudit] done: OblaLin patches"));
            }
            finally
            {
                PatchAudit.Enabled.Value = false;
                h.UnpatchAll("test.audit");
                // The audit lines that name test.audit are removed so they do not match later
                // searches.
                lock (GameFixture.Lines) GameFixture.Lines.RemoveAll(l => l.Contains("from 'test.audit'"));
            }
        }

        // J178: the census times the game's per-frame object loops and reports them when its window ends.
        [Fact]
        public void J178_UpdateCostCensusReportsLoopTimes()
        {
            UpdateCostCensus.On.Value = true;
            try
            {
                // The first frame starts the census window. s_next is then moved to 0.001f so that
                // the next frame finds the window over and reports.
                GameHost.Frames(1);
                SetStatic(typeof(UpdateCostCensus), "s_next", 0.001f);
                GameHost.Frames(1);
                Assert.True(Logged("[UpdateCensus] 30 s over 1 frames: CreateDestroyObjects"));
                Assert.True(Logged("MonoUpdaters.LateUpdate"));
            }
            finally { UpdateCostCensus.On.Value = false; }
        }

        // J179: each MonoUpdaters list is timed under its profile scope, with calls and instances per call.
        [Fact]
        public void J179_MonoUpdaterCensusReportsPerScope()
        {
            // With an empty list nothing is updated, but the call is still timed under the
            // "MonoUpdaters.J179" scope, and the report is expected to show J179.
            var list = new System.Collections.Generic.List<IMonoUpdater>();
            MonoUpdaterCensus.Enabled.Value = true;
            try
            {
                MonoUpdatersExtra.CustomUpdate(list, "MonoUpdaters.J179", 0.02f);
                GameHost.Frames(1);
                SetStatic(typeof(MonoUpdaterCensus), "s_next", 0.001f);
                MonoUpdatersExtra.CustomUpdate(list, "MonoUpdaters.J179", 0.02f);
                Assert.True(Logged("[MonoCensus]"));
                Assert.True(Logged("| J179 "));
            }
            finally { MonoUpdaterCensus.Enabled.Value = false; }
        }

        // J181: every 30 s one Info line: zones by ring, the players' zones and FGN's predicted zone when FGN is loaded.
        [Fact]
        public void J181_ZoneCensusReportsZonesAndFgnPrediction()
        {
            var go = new GameObject("FGN");
            go.AddComponent<FiresGhettoNetworkMod.FiresGhettoNetworkMod>();
            FiresGhettoNetworkMod.FiresGhettoNetworkMod.ConfigEnablePredictiveZoneStreaming.Value = true;
            // Peer 4711 is given a velocity of 100 m/s along x and added as a peer named Runner.
            // The report is expected to show Runner in zone 0,0 with FGN's predicted zone 2,0, 100
            // m ahead.
            FiresGhettoNetworkMod.ServerAuthorityPatches._peerMotion[4711] = new FiresGhettoNetworkMod.ServerAuthorityPatches.MotionSample { Velocity = new Vector3(100f, 0f, 0f) };
            var peer = new ZNetPeer { m_uid = 4711, m_playerName = "Runner" };
            ZNet.instance.m_peers.Add(peer);
            ZoneCensus.On.Value = true;
            try
            {
                GameHost.Frames(1);
                LongFrame();
                Assert.True(Logged("[ZoneCensus] last 30 s: "));
                Assert.True(Logged("Runner zone 0,0, FGN predicted zone 2,0 (100 m ahead)"));
            }
            finally
            {
                ZoneCensus.On.Value = false;
                ZNet.instance.m_peers.Remove(peer);
                FiresGhettoNetworkMod.ServerAuthorityPatches._peerMotion.Clear();
                UnityEngine.Object.DestroyImmediate(go);
                // FGN's entry is removed from the plugin table so later tests do not find the mod
                // loaded.
                Chainloader.PluginInfos.Remove("com.Fire.FiresGhettoNetworkMod");
            }
        }

        // J182: zone spawns are counted and reported every 30 s from CreateLocalZones; a zone whose location is held back counts as refused by it.
        [Fact]
        public void J182_ZoneSpawnCountsReported()
        {
            var zs = ZoneSystem.instance;
            Vector3 at = ZNet.instance.GetReferencePosition();
            // The held zone gets a location instance whose prefab asset is "t182", while the plain
            // zone next to it has no location.
            Vector2s held = new Vector2s(120, 120), plain = new Vector2s(121, 120);
            var loc = new ZoneSystem.ZoneLocation { m_prefab = new SoftReferenceableAssets.SoftReference<GameObject> { m_assetID = "t182" } };
            zs.m_locationInstances[held] = new ZoneSystem.LocationInstance { m_location = loc };
            try
            {
                // Setting s_nextLog before the first CreateLocalZones closes any earlier window,
                // so only the two spawns that follow are counted.
                SetStatic(typeof(ZoneSpawnMarkers), "s_nextLog", 0.001f);
                zs.CreateLocalZones(at);
                new ZoneSystem.LocationPrefabLoadData { PrefabAssetID = "t182", IsLoaded = true }.OnPrefabLoaded();
                zs.SpawnZone(held, ZoneSystem.SpawnMode.Full, out _);
                zs.SpawnZone(plain, ZoneSystem.SpawnMode.Full, out _);
                SetStatic(typeof(ZoneSpawnMarkers), "s_nextLog", 0.001f);
                zs.CreateLocalZones(at);
                // From the two spawn tries the report must show one spawned and one refused as
                // location not ready.
                Assert.True(Logged("[ZoneSpawn] last 30 s: zones spawned 1 (of 2 tries; refused: terrain not ready yet 0 = vanilla async heightmap request, location not ready 1 ="));
            }
            finally
            {
                // The location instance and the plain zone's generated mark are removed so the
                // shared ZoneSystem is as it was.
                zs.m_locationInstances.Remove(held);
                zs.m_generatedZones.Remove(plain);
            }
        }

        // J183: UpdateGrass is timed separately while the player stands and while it moves.
        [Fact]
        public void J183_GrassCensusSplitsStandingAndMoving()
        {
            ClutterSystem cs = ClutterSystem.instance;
            // The window is ended before the calls and again before the last one. Between them the
            // position moves once, from (1,0,1) to (9,0,9), and then stays, and the report is
            // expected to give 2 standing frames and 1 moving.
            SetStatic(typeof(GrassCensus), "s_next", 0.001f);
            cs.UpdateGrass(0.02f, false, new Vector3(1f, 0f, 1f));
            cs.UpdateGrass(0.02f, false, new Vector3(9f, 0f, 9f));
            cs.UpdateGrass(0.02f, false, new Vector3(9f, 0f, 9f));
            SetStatic(typeof(GrassCensus), "s_next", 0.001f);
            cs.UpdateGrass(0.02f, false, new Vector3(9f, 0f, 9f));
            Assert.Contains(GameFixture.Lines, l => l.Contains("[GrassCensus] 30 s: UpdateGrass standing") && l.Contains("over 2 frames, moving") && l.Contains("over 1 frames"));
        }

        // J184: gear updates are timed per instance and listed every 10 s.
        [Fact]
        public void J184_VisEquipmentProbeListsGearUpdates()
        {
            // The object's name is what the probe lists, and three UpdateEquipmentVisuals calls
            // are expected to show as "Probe184 (other) 3".
            var go = new GameObject("Probe184");
            var ve = go.AddComponent<VisEquipment>();
            VisEquipProbe.Enabled.Value = true;
            try
            {
                ve.UpdateEquipmentVisuals();
                ve.UpdateEquipmentVisuals();
                SetStatic(typeof(VisEquipProbe), "s_next10", 0.001f);
                ve.UpdateEquipmentVisuals();
                Assert.True(Logged("VisEquipment probe 10 s: 1 instances; "));
                Assert.True(Logged("Probe184 (other) 3, "));
            }
            finally
            {
                VisEquipProbe.Enabled.Value = false;
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        /// <summary>
        /// The prefix sleeps 25 ms, which is over the 20 ms at which an impact gets named.
        /// </summary>
        private static void SlowImpact() => System.Threading.Thread.Sleep(25);

        // J185: with "Character Tick Sampler" on at the start, a creature's tick steps are timed and listed every 10 s, and an
        // impact over 20 ms is named.
        [Fact]
        public void J185_CharacterStepsSampled()
        {
            var h = new Harmony("test.sampler");
            h.Patch(AccessTools.Method(typeof(ImpactEffect), "OnCollisionEnter"), prefix: new HarmonyMethod(typeof(ModsDiagnosticsTests), nameof(SlowImpact)));
            var go = new GameObject("Sampled");
            go.AddComponent<ZNetView>();
            go.AddComponent<Humanoid>();
            // The object's name, "rock", is the name the impact line shows.
            var rock = new GameObject("rock").AddComponent<ImpactEffect>();
            try
            {
                // Two frames let the sampler gather tick steps, and the third frame after s_next
                // is moved must print the list. The regex needs a non-zero count for
                // UpdateGroundTilt.
                GameHost.Frames(2);
                SetStatic(typeof(CharacterPathProbe), "s_next", 0.001f);
                GameHost.Frames(1);
                Assert.Contains(GameFixture.Lines, l => l.Contains("character steps") && System.Text.RegularExpressions.Regex.IsMatch(l, @"UpdateGroundTilt [\d.]+ \| [\d.]+ \(\d+/[1-9]"));
                // A relative velocity of (3, 0, 4) has a magnitude of 5, which is why the line
                // expects "5.0 m/s".
                AccessTools.Method(typeof(ImpactEffect), "OnCollisionEnter").Invoke(rock, new object[] { new Collision { relativeVelocity = new Vector3(3f, 0f, 4f) } });
                Assert.True(Logged(": rock hit ? at 5.0 m/s; routed RPCs handled inside it 0"));
            }
            finally
            {
                h.UnpatchAll("test.sampler");
                UnityEngine.Object.DestroyImmediate(go);
                UnityEngine.Object.DestroyImmediate(rock.gameObject);
            }
        }

        /// <summary>
        /// The prefix sleeps 8 ms, which is over the 5 ms threshold set below, so each Regenerate
        /// counts as slow.
        /// </summary>
        private static void SlowPrefix() => System.Threading.Thread.Sleep(8);

        // J186: a terrain rebuild over the threshold prints one line splitting its time, and the hooks on Regenerate once.
        [Fact]
        public void J186_SlowTerrainRebuildSplit()
        {
            var h = new Harmony("test.slowregen");
            h.Patch(AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Regenerate)), prefix: new HarmonyMethod(typeof(ModsDiagnosticsTests), nameof(SlowPrefix)));
            var go = new GameObject("tile");
            var hm = go.AddComponent<Heightmap>();
            RegenerateSplitProbe.On.Value = true;
            // The 5 ms threshold is put back to 100 in the finally.
            RegenerateSplitProbe.ThresholdMs.Value = 5f;
            try
            {
                hm.Regenerate();
                Assert.True(Logged(" ms tile at ("));
                Assert.True(Logged("[SlowRegen] hooks on Heightmap.Regenerate: "));
                Assert.True(Logged("test.slowregen"));
            }
            finally
            {
                RegenerateSplitProbe.On.Value = false;
                RegenerateSplitProbe.ThresholdMs.Value = 100f;
                h.UnpatchAll("test.slowregen");
                UnityEngine.Object.DestroyImmediate(go);
                // The SlowRegen lines are removed so that later log searches cannot match them.
                lock (GameFixture.Lines) GameFixture.Lines.RemoveAll(l => l.Contains("[SlowRegen]"));
            }
        }

        // J187: terrain tile rebuilds are counted by requester and reported every 10 s.
        [Fact]
        public void J187_RegenerateCensusCountsRebuilds()
        {
            var go = new GameObject("tile187");
            var hm = go.AddComponent<Heightmap>();
            OblaLin.Moved.RegenerateCensus.ConfigEnabled.Value = true;
            try
            {
                // One frame runs first so the census is active before the two rebuilds, and the
                // next frame after s_nextReport is moved prints the report.
                GameHost.Frames(1);
                hm.Regenerate();
                hm.Regenerate();
                SetStatic(typeof(OblaLin.Moved.RegenerateCensus), "s_nextReport", 0.001f);
                GameHost.Frames(1);
                // Built now or queued by the spread fix (as the shared world's state has it), both are counted.
                Assert.Contains(GameFixture.Lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"\[RegenCensus\] 10 s: \d+ regenerates built, \d+ queued") && !l.Contains(": 0 regenerates built, 0 queued"));
                // The requester is expected to be named as this test method itself.
                Assert.True(Logged("direct <- ModsDiagnosticsTests.J187_RegenerateCensusCountsRebuilds"));
            }
            finally
            {
                OblaLin.Moved.RegenerateCensus.ConfigEnabled.Value = false;
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // J188: who asks for terrain rebuilds is tallied into the 30 s spread report.
        [Fact]
        public void J188_TerrainRebuildCallersTallied()
        {
            var go = new GameObject("tile188");
            var hm = go.AddComponent<Heightmap>();
            OblaLin.Moved.TerrainRebuildSpread.ConfigCallerCensus.Value = true;
            try
            {
                GameHost.Frames(1);
                hm.Regenerate();
                LongFrame();
                // The caller is the code that asked, not the TerrainHooks wrapper around the census.
                Assert.True(Logged("[TerrainSpread] Regenerate callers (last 30 s): ModsDiagnosticsTests.J188_TerrainRebuildCallersTallied x1"));
            }
            finally
            {
                OblaLin.Moved.TerrainRebuildSpread.ConfigCallerCensus.Value = false;
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        private static void SlowSavePrefix() => System.Threading.Thread.Sleep(25);

        // J189: a save step of 20 ms or more on the main thread prints one line naming it.
        [Fact]
        public void J189_SlowSaveStepNamed()
        {
            // EnoughDiskSpaceAvailable is private, so it is patched and invoked through its
            // MethodInfo. The 25 ms prefix puts the step over 20 ms.
            var disk = AccessTools.Method(typeof(ZNet), "EnoughDiskSpaceAvailable");
            var h = new Harmony("test.slowsave");
            h.Patch(disk, prefix: new HarmonyMethod(typeof(ModsDiagnosticsTests), nameof(SlowSavePrefix)));
            SaveStepProbe.On.Value = true;
            try
            {
                disk.Invoke(ZNet.instance, null);
                Assert.True(Logged("[SlowSave] disk space check (ZNet.EnoughDiskSpaceAvailable): "));
            }
            finally
            {
                SaveStepProbe.On.Value = false;
                h.UnpatchAll("test.slowsave");
            }
        }

        // J190: the save proof counts the writer's reads outside the objects the snapshot listed.
        [Fact]
        public void J190_SaveProofCountsReadsOutsideTheList()
        {
            // A persistent ZDO makes sure the snapshot lists at least one object. The writer then
            // reads it and also reads ZDOID(4242, 4242), which no ZDO here was created with, so
            // exactly 1 read falls outside the list.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(3000f, 0f, 3000f), 0);
            zdo.Persistent = true;
            WorldSaveProof.Prove.Value = true;
            try
            {
                ZDOMan.instance.PrepareSave();
                ZDOExtraData.GetSaveData(zdo.m_uid);
                ZDOExtraData.GetSaveData(new ZDOID(4242, 4242));
                ZDOMan.instance.SaveCleanup();
                Assert.True(Logged("read by the writer, 1 read outside the list (first: "));
                Assert.True(Logged("; the filter would have lost data on this save, keep it OFF"));
            }
            finally
            {
                WorldSaveProof.Prove.Value = false;
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        // J191: why the support check was not skipped is counted by reason and reported every 30 s.
        [Fact]
        public void J191_SupportSkipReasonsCounted()
        {
            var go = new GameObject("piece191");
            go.transform.position = new Vector3(5000f, 50f, 5000f);
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<WearNTear>();
            // The test sets m_createTime to -1 before the support checks run.
            piece.m_createTime = -1f;
            WearNTearHub.W8Diag.Value = true;
            try
            {
                // The log time is set to 0 before the two counted checks and to 0.001f before the
                // third one, which prints the line expecting "no cached supporters at entry 2".
                SetStatic(typeof(WearNTearHub), "s_w8NextLog", 0f);
                piece.UpdateSupport();
                piece.UpdateSupport();
                SetStatic(typeof(WearNTearHub), "s_w8NextLog", 0.001f);
                piece.UpdateSupport();
                Assert.True(Logged("[W8Why] last 30 s: no cached supporters at entry 2;"));
            }
            finally
            {
                WearNTearHub.W8Diag.Value = false;
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // J192: with the census on, the navmesh's tiles and links per agent type are reported against Unity's 65535 at Info.
        [Fact]
        public void J192_NavmeshCensusCountsTilesAndLinks()
        {
            Pathfinding pf = Pathfinding.instance;
            // The tile has one link in each list, which gives 1 tile with 2 live links; the key's
            // z component picks the TrollSize agent type.
            var tile = new Pathfinding.NavMeshTile();
            tile.m_links1.Add(default);
            tile.m_links2.Add(default);
            pf.m_tiles[new Vector3Int(0, 0, (int)Pathfinding.AgentType.TrollSize)] = tile;
            Pathing.NavmeshCensus.Value = true;
            try
            {
                // s_nextLog set to 0 lets the census report at the first GetPath call.
                SetStatic(typeof(Pathing), "s_nextLog", 0f);
                pf.GetPath(Vector3.zero, Vector3.one, new System.Collections.Generic.List<Vector3>(), Pathfinding.AgentType.TrollSize, false);
                Assert.True(Logged("[Pathing] navmesh now: 1 tile(s), 0 built, 2 live link(s) + 0 queued for removal = 2 of Unity's 65535; 0 tile(s) queued for removal; per agent type (tiles/built/links): TrollSize 1/0/2"));
            }
            finally
            {
                Pathing.NavmeshCensus.Value = false;
                pf.m_tiles.Clear();
            }
        }

        // J193: every 30 s the path probe queries paths around the configured centre for each agent type: status, corners, length.
        [Fact]
        public void J193_NavmeshPathProbeLinePerAgent()
        {
            // The three patches come from NavmeshTests.Patch, and the finally removes the patches
            // under the "test.rc" id.
            Harmony h = NavmeshTests.Patch((AccessTools.Method(typeof(UnityEngine.AI.NavMesh), "CalculatePath"), nameof(NavmeshTests.PathFound)),
                (AccessTools.PropertyGetter(typeof(UnityEngine.AI.NavMeshPath), "corners"), nameof(NavmeshTests.CornersCopy)),
                (AccessTools.Method(typeof(Pathfinding), "SnapToNavMesh"), nameof(NavmeshTests.Snapped)));
            // The centre text "100,200" is expected to be logged as 100.0,200.0 and marked as
            // coming from the config.
            Pathing.PathProbeCentre.Value = "100,200";
            Pathing.PathProbe.Value = true;
            try
            {
                GameHost.Frames(1);
                Assert.True(Logged("[Pathing] path probe centre 100.0,200.0 (from the config)"));
                Assert.True(Logged("[Pathing] path probe w1 Humanoid: #0 ok 3c 12.19m "));
                Assert.True(Logged("[Pathing] path probe w1 HorseSize: #0 ok 3c 12.19m "));
                Assert.True(Logged(" #7 ok 3c 12.19m "));
            }
            finally
            {
                h.UnpatchAll("test.rc");
                Pathing.PathProbe.Value = false;
                Pathing.PathProbeCentre.Value = "";
            }
        }

        // J194: the two diagnostics switches are bound (off) in the cfg and change nothing.
        [Fact]
        public void J194_CapeAndFallThroughDiagnosticsBoundOnly()
        {
            // The two switches are checked only as written to the cfg with the value false.
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.Fire.OblaLin.cfg"));
            Assert.Contains("Enable Cape Crash Diagnostics = false", cfg);
            Assert.Contains("Enable Fall-Through Diagnostics = false", cfg);
        }

        /// <summary>
        /// Each Update sleeps 8 ms, which puts any frame with this component over the 5 ms
        /// slow-frame threshold.
        /// </summary>
        private sealed class SlowUpdate : MonoBehaviour
        {
            private void Update() => System.Threading.Thread.Sleep(8);
        }

        // J180: markers time each phase of the frame; the report lists phase times and the slow frames with their
        // slowest phases; switched off, the markers come out.
        [Fact]
        public void J180_FramePhaseTimingListsSlowFrames()
        {
            var go = new GameObject("slow180");
            // The threshold is set before the timing is switched on, and it is put back to 33 ms
            // in the finally.
            PlayerLoopTiming.SlowFrameMs.Value = 5f;
            PlayerLoopTiming.Enabled.Value = true;
            try
            {
                Assert.True(Logged("[FramePhases] on: markers in 5 phase(s): Initialization, FixedUpdate, Update, PreLateUpdate, PostLateUpdate"));
                GameHost.Frames(1);
                go.AddComponent<SlowUpdate>();
                GameHost.Frames(2);
                // s_nextReport is set with 0L because FieldInfo.SetValue throws when the boxed
                // value's type does not fit the field, and this field takes a long, unlike the
                // float times of the other probes.
                SetStatic(typeof(PlayerLoopTiming), "s_nextReport", 0L);
                GameHost.Frames(1);
                Assert.True(Logged("slow frame(s) over 5 ms"));
                Assert.Contains(GameFixture.Lines, l => l.Contains("[FramePhases] slow-frame table") && l.Contains(" ms: Update "));
            }
            finally
            {
                PlayerLoopTiming.Enabled.Value = false;
                PlayerLoopTiming.SlowFrameMs.Value = 33f;
                UnityEngine.Object.DestroyImmediate(go);
            }
            // This runs after the finally because switching the timing off is what logs the
            // removal. The count of 10 expected here is twice the five phases listed at switch-on.
            Assert.True(Logged("[FramePhases] off: 10 marker(s) removed"));
        }

        // J177: switched on in the world, every hook and update loop of the plug-in is timed, and its top 10 are reported.
        [Fact]
        public void J177_SelfCostCensusTimesOwnHooks()
        {
            // ConfigAfterArrival is switched off before the census is enabled, so enabling applies
            // the timers at once, as the first log line expects.
            SelfCost.ConfigAfterArrival.Value = false;
            SelfCost.ConfigEnabled.Value = true;
            try
            {
                Assert.True(Logged("Self Cost Census now ON, applied live: timers installed now"));
                Assert.True(Logged("[SelfCost] timing "));
                // Two frames are timed, and after s_next is moved, the next frames are expected to
                // print the report of the plug-in's own cost.
                GameHost.Frames(2);
                SetStatic(typeof(SelfCost), "s_next", 0.001f);
                GameHost.Frames(2);
                Assert.True(Logged("[SelfCost] last 30 s: this mod "));
            }
            finally
            {
                SelfCost.ConfigEnabled.Value = false;
                SelfCost.ConfigAfterArrival.Value = true;
            }
        }
    }
}
