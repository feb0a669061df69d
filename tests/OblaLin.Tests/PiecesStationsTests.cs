/*
 * Runs the game's building-piece, crafting-station and item code inside a live game host and
 * checks that each patched shortcut skips work only when it should, and that each one's switch
 * brings back the full call when turned off. Most tests follow the same order: make a call to warm
 * a cache, read a fix's private static tally through reflection, repeat the call, compare the
 * tally, then change one input or flip the switch and check that the tally does not move. The
 * switches are static config entries shared by every test in the "game" collection, so each test
 * sets its entry back to the default in a finally block, along with any scene objects it made.
 */
using System;
using System.Linq;
using System.Reflection;
using OblaLin.Moved;
using OblaLin.Fixes;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OblaLin.Tests
{
    // Jobs J089-J119: building pieces, stations and items.
    [Collection("game")]
    public class PiecesStationsTests
    {
        /// <summary>
        /// Builds a bare piece at the given position. The ZNetView is added before the WearNTear so
        /// the piece has a network view, which the tests reach through m_nview.GetZDO() to set
        /// owners and bump revisions.
        /// </summary>
        private static WearNTear Piece(Vector3 at)
        {
            // The game object is left at the scene root; cleanup goes through Gone or
            // DestroyImmediate on this object.
            var go = new GameObject("piece_test");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            return go.AddComponent<WearNTear>();
        }

        // A fix's own private tally (int or long), read to see whether a game call was skipped.
        private static long Count(Type t, string field) =>
            Convert.ToInt64(t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));

        // Piece a held up by piece b (one support collider), old enough that no load hold applies.
        private static WearNTear Supported(out WearNTear b)
        {
            // The piece and its supporter sit one metre apart, a at y=50 and b at y=49, which
            // keeps them well away from the other tests' positions.
            var a = Piece(new Vector3(3f, 50f, 3f));
            b = Piece(new Vector3(3f, 49f, 3f));
            // A create time of -1 puts the piece long before Time.time, so the collision load hold
            // for new pieces never applies to it.
            a.m_createTime = -1f;
            // The supporter's collider goes into both lists at the same index. The support check
            // pairs m_supportColliders with m_supportWearNTear, and the owner cache in J091 books
            // this collider's instance id against b.
            a.m_supportColliders.Add(b.gameObject.AddComponent<Collider>());
            a.m_supportWearNTear.Add(b);
            return a;
        }

        // Live item drops whose name starts with the given one (a prefab and its clones).
        private static ItemDrop[] Drops(string name) =>
            Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith(name)).ToArray();

        private static Smelter Smelter()
        {
            // Same order as Piece: the ZNetView comes before the Smelter so the station has a ZDO
            // to read and write fuel, queue and start time.
            var go = new GameObject("smelter_test");
            go.AddComponent<ZNetView>();
            return go.AddComponent<Smelter>();
        }

        private static void Gone(params Component[] cs)
        {
            // Null entries are skipped, so callers can pass pieces that a test never got round to
            // creating. The whole game object is destroyed, not just the component.
            foreach (var c in cs) if (c != null) Object.DestroyImmediate(c.gameObject);
        }

        // J089: a dry piece keeps its dry answer until water appears (a WaterVolume wakes), then asks again.
        [Fact]
        public void J089_DryPieceWaterMemo()
        {
            // The zone system's water level is changed in the test, so it is saved here and
            // written back in the finally block.
            var zs = ZoneSystem.instance;
            float level = zs.m_waterLevel;
            var w = Piece(new Vector3(5f, 100f, 5f));
            GameObject water = null;
            try
            {
                // The first call computes and stores the dry answer that the rest of the test
                // relies on.
                Assert.False(w.IsUnderWater());
                zs.m_waterLevel = 200f;
                // Raising the level to 200 puts the piece at y=100 under the water line, yet the
                // stored dry answer still comes back, because nothing has woken the memo.
                Assert.False(w.IsUnderWater());
                water = new GameObject("water");
                // A new WaterVolume is the wake signal, so the very next call asks again and sees
                // the raised level.
                water.AddComponent<WaterVolume>();
                Assert.True(w.IsUnderWater());
                // With W4 off every call asks the game directly. Dropping and raising the level
                // then flips the result both ways with no WaterVolume needed.
                WearPathTrims.W4.Value = false;
                zs.m_waterLevel = level;
                Assert.False(w.IsUnderWater());
                zs.m_waterLevel = 200f;
                Assert.True(w.IsUnderWater());
            }
            finally
            {
                WearPathTrims.W4.Value = true;
                zs.m_waterLevel = level;
                Object.DestroyImmediate(water);
                Object.DestroyImmediate(w.gameObject);
            }
        }
    
        // J090: a second support check with the same revisions is skipped; a supporter's change runs it again.
        [Fact]
        public void J090_SupportSkippedWhileRevisionsUnchanged()
        {
            // Both pieces come from Supported, so a has one supporter, b, and is old enough that
            // no load hold interferes.
            var a = Supported(out var b);
            var hub = typeof(WearNTearHub);
            try
            {
                // The first call does the full check and stamps the revisions it saw; only later
                // calls can be skipped.
                a.UpdateSupport();
                long skipped = Count(hub, "c8Skipped");
                a.UpdateSupport();
                Assert.Equal(skipped + 1, Count(hub, "c8Skipped"));
                // Bumping the supporter's ZDO DataRevision changes the stamp, so the next call
                // must run in full, and the skip tally stays at skipped + 1.
                b.m_nview.GetZDO().DataRevision++;
                a.UpdateSupport();
                Assert.Equal(skipped + 1, Count(hub, "c8Skipped"));
                // With W8 off, two calls in a row with unchanged revisions both run, which shows
                // that the skip depends on the switch and not only on the stamp.
                WearPathTrims.W8.Value = false;
                a.UpdateSupport();
                a.UpdateSupport();
                Assert.Equal(skipped + 1, Count(hub, "c8Skipped"));
            }
            finally
            {
                WearPathTrims.W8.Value = true;
                Gone(a, b);
            }
        }
    
        // J091: the support check books each supporter collider's piece in the owner cache; off, nothing is booked.
        [Fact]
        public void J091_SupportOwnerLookupCache()
        {
            var a = Supported(out var b);
            // s_owner is a private static dictionary keyed by collider instance id, with the
            // owning piece as its value. It is read as a plain IDictionary so the test needs no
            // knowledge of its generic types.
            var owners = (System.Collections.IDictionary)typeof(WearNTearOwnerCache).GetField("s_owner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            int id = a.m_supportColliders[0].GetInstanceID();
            try
            {
                // The cache is turned off before the first call, so a lookup made now must not be
                // booked.
                WearNTearOwnerCache.Enabled.Value = false;
                a.UpdateSupport();
                Assert.False(owners.Contains(id));
                WearNTearOwnerCache.Enabled.Value = true;
                // The revision bump is needed here: without it, the stamp from the previous call
                // could let this call be skipped, and no lookup would be booked.
                b.m_nview.GetZDO().DataRevision++;
                a.UpdateSupport();
                // Assert.Same checks identity, so the cached value must be the exact supporter
                // instance b, not just some piece.
                Assert.Same(b, owners[id]);
            }
            finally
            {
                WearNTearOwnerCache.Enabled.Value = true;
                Gone(a, b);
            }
        }

        // J092: the piece's own collider among its supporters is still skipped by the LINQ-free test.
        [Fact]
        public void J092_SupportColliderCheckWithoutLinq()
        {
            // The startup log must report one owner lookup and one own-collider test routed, which
            // shows the patch was applied before the behaviour is tested.
            Assert.Contains(GameFixture.Lines, l => l.Contains("WearNTear.UpdateSupport: 1 owner lookup(s), 1 own-collider test(s) routed"));
            var a = Supported(out var b);
            // The piece's own collider is listed both as one of its colliders and as a supporter.
            // The check must pass over it, because a piece cannot hold itself up.
            var own = a.gameObject.AddComponent<Collider>();
            a.m_colliders = new[] { own };
            a.m_supportColliders.Add(own);
            // b is added again to keep the two support lists the same length, one piece entry for
            // each collider.
            a.m_supportWearNTear.Add(b);
            var owners = (System.Collections.IDictionary)typeof(WearNTearOwnerCache).GetField("s_owner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            try
            {
                a.UpdateSupport();
                // Index 0 is still b's collider from Supported, and it is booked in the owner
                // cache.
                Assert.True(owners.Contains(a.m_supportColliders[0].GetInstanceID()));
                // The own collider never reaches the owner lookup, so it has no entry in the
                // cache.
                Assert.False(owners.Contains(own.GetInstanceID()));
            }
            finally
            {
                Gone(a, b);
            }
        }

        // J101: a new piece in a zone that is not loaded yet does not check its support; off, it does.
        [Fact]
        public void J101_SupportHeldWhileCollisionLoads()
        {
            var a = Supported(out var b);
            // Moving the piece to 9000, 9000 places it in a zone with no loaded collision in this
            // host.
            a.transform.position = new Vector3(9000f, 50f, 9000f);
            // A create time of Time.time makes the piece brand new, which is the case the hold is
            // for.
            a.m_createTime = Time.time;
            var hold = typeof(CollisionLoadHold);
            try
            {
                // c_held1 counts held pieces and c8Calls counts support checks that ran in full.
                // Both are read before the call so their deltas can be compared.
                long held = Count(hold, "c_held1"), calls = Count(typeof(WearNTearHub), "c8Calls");
                a.UpdateSupport();
                Assert.Equal(held + 1, Count(hold, "c_held1"));
                // An unchanged c8Calls shows that the hold stopped the check before it ran, not
                // just that it was counted.
                Assert.Equal(calls, Count(typeof(WearNTearHub), "c8Calls"));
                CollisionLoadHold.Enabled.Value = false;
                a.UpdateSupport();
                // With the hold off, the same new piece in the same unloaded zone goes through one
                // full check.
                Assert.Equal(calls + 1, Count(typeof(WearNTearHub), "c8Calls"));
            }
            finally
            {
                CollisionLoadHold.Enabled.Value = true;
                Gone(a, b);
            }
        }

        // J105: an invulnerable piece skips its support check; with the key off it runs.
        [Fact]
        public void J105_InvulnerableSupportSkip()
        {
            var a = Supported(out var b);
            // An invulnerable piece cannot fall, so its support check is the one being skipped
            // here.
            a.m_invulnerable = true;
            try
            {
                long calls = Count(typeof(WearNTearHub), "c8Calls");
                a.UpdateSupport();
                // No change in c8Calls means the skip happened before the support check was
                // counted.
                Assert.Equal(calls, Count(typeof(WearNTearHub), "c8Calls"));
                MovedFromFgn.ConfigEnableInvulnerableSupportSkip.Value = false;
                a.UpdateSupport();
                Assert.Equal(calls + 1, Count(typeof(WearNTearHub), "c8Calls"));
            }
            finally
            {
                MovedFromFgn.ConfigEnableInvulnerableSupportSkip.Value = true;
                Gone(a, b);
            }
        }
    
        // J093: a piece someone else owns skips an unchanged wear visit; a health change or the key off runs it.
        [Fact]
        public void J093_NonOwnerWearVisitSkip()
        {
            var w = Piece(new Vector3(20f, 50f, 20f));
            // The owner id is any value other than this host's own peer, so the piece counts as
            // owned by someone else.
            w.m_nview.GetZDO().SetOwner(424242L);
            var hub = typeof(WearNTearHub);
            try
            {
                // The first visit records the piece's state; only an unchanged repeat of it can be
                // skipped.
                w.UpdateWear(Time.time);
                long skipped = Count(hub, "c9Skipped");
                w.UpdateWear(Time.time);
                Assert.Equal(skipped + 1, Count(hub, "c9Skipped"));
                // Changing the health percentage is the change that must force the next visit to
                // run in full.
                w.m_healthPercentage = 0.5f;
                w.UpdateWear(Time.time);
                Assert.Equal(skipped + 1, Count(hub, "c9Skipped"));
                WearPathTrims.W9.Value = false;
                w.UpdateWear(Time.time);
                Assert.Equal(skipped + 1, Count(hub, "c9Skipped"));
            }
            finally
            {
                WearPathTrims.W9.Value = true;
                Gone(w);
            }
        }

        // J094: an intact dry owned piece gets a full visit every 4th visit; the others are skipped.
        [Fact]
        public void J094_CalmWearSchedule()
        {
            var w = Piece(new Vector3(-20f, 50f, 20f));
            // Old create time and the Ocean biome keep the piece out of the new-piece and weather
            // paths, so only the calm schedule decides its visits.
            w.m_createTime = -1f;
            w.m_biome = Heightmap.Biome.Ocean;
            var hub = typeof(WearNTearHub);
            // Calm is off by default, which is why this test turns it on before the try and turns
            // it off again in cleanup.
            WearPathTrims.Calm.Value = true;
            try
            {
                // The schedule only covers dry pieces, so the test first confirms the piece is
                // dry.
                Assert.False(w.IsUnderWater());
                long skipped = Count(hub, "c11Skipped");
                // With a full visit every 4th one, five visits go: full, skipped, skipped,
                // skipped, full, which is the 3 skips checked next.
                for (int i = 0; i < 5; i++) w.UpdateWear(Time.time);
                Assert.Equal(skipped + 3, Count(hub, "c11Skipped"));
                WearPathTrims.Calm.Value = false;
                // With Calm off, five more visits are all full, and the tally stays at skipped +
                // 3.
                for (int i = 0; i < 5; i++) w.UpdateWear(Time.time);
                Assert.Equal(skipped + 3, Count(hub, "c11Skipped"));
            }
            finally
            {
                WearPathTrims.Calm.Value = false;
                Gone(w);
            }
        }

        // J095: "no roof" is remembered until a piece is built within 12 m.
        [Fact]
        public void J095_RoofResultCache()
        {
            var w = Piece(new Vector3(40f, 50f, -40f));
            WearNTear near = null;
            var hub = typeof(WearNTearHub);
            try
            {
                // The first cover check finds no roof and stores that answer.
                w.UpdateCover(1f);
                long skipped = Count(hub, "cRoofSkipped");
                w.UpdateCover(1f);
                Assert.Equal(skipped + 1, Count(hub, "cRoofSkipped"));
                // The new piece is 5 m away, inside 12 m, so building it clears the stored answer
                // and the next check runs in full.
                near = Piece(new Vector3(45f, 50f, -40f));
                w.UpdateCover(1f);
                Assert.Equal(skipped + 1, Count(hub, "cRoofSkipped"));
                // With Roof off, a repeat check next to an unchanged neighbour still runs, so the
                // tally does not move.
                WearPathTrims.Roof.Value = false;
                w.UpdateCover(1f);
                Assert.Equal(skipped + 1, Count(hub, "cRoofSkipped"));
            }
            finally
            {
                WearPathTrims.Roof.Value = true;
                Gone(w, near);
            }
        }

        // J096: an unchanged snow level is sent once, then only every 16th call.
        [Fact]
        public void J096_UnchangedSnowUpdatesSkipped()
        {
            var w = Piece(new Vector3(60f, 50f, 60f));
            var hub = typeof(WearNTearHub);
            try
            {
                long skipped = Count(hub, "c_snowSkipped");
                // Seventeen calls with the same snow level: call 1 is sent, calls 2 to 16 are
                // skipped, and call 17 is due again 16 calls after the first, so 15 skips in
                // total.
                for (int i = 0; i < 17; i++) w.UpdateSnowVisual();
                Assert.Equal(skipped + 15, Count(hub, "c_snowSkipped"));
                WearNTearVanilla0164.SnowSkipSame.Value = false;
                // With SnowSkipSame off, five more calls all go through, so the tally stays at
                // skipped + 15.
                for (int i = 0; i < 5; i++) w.UpdateSnowVisual();
                Assert.Equal(skipped + 15, Count(hub, "c_snowSkipped"));
            }
            finally
            {
                WearNTearVanilla0164.SnowSkipSame.Value = true;
                Gone(w);
            }
        }

        // J097: saved snow outside the Deep North is hidden (kept in the piece); not in the Deep North, nor with a snow mod.
        [Fact]
        public void J097_SavedSnowHiddenWithoutSnowMod()
        {
            var w = Piece(new Vector3(80f, 50f, 80f));
            w.m_biome = Heightmap.Biome.Ocean;
            // The piece has saved snow in a biome other than the Deep North, which is the case
            // that gets hidden.
            w.m_snowBuildup = 0.8f;
            var hide = typeof(SavedSnowHide);
            try
            {
                // The first call sets up the hidden state; the tally is read after it, and the
                // second call is the one counted.
                w.UpdateSnowVisual();
                long hidden = Count(hide, "s_hidden");
                w.UpdateSnowVisual();
                Assert.Equal(hidden + 1, Count(hide, "s_hidden"));
                // Hiding only changes what is shown. The stored buildup of 0.8 is kept exactly as
                // it was.
                Assert.Equal(0.8f, w.m_snowBuildup);
                // In the Deep North the saved snow is shown, so the hidden tally does not grow.
                w.m_biome = Heightmap.Biome.DeepNorth;
                w.UpdateSnowVisual();
                Assert.Equal(hidden + 1, Count(hide, "s_hidden"));
                w.m_biome = Heightmap.Biome.Ocean;
                // A plugin entry is added under the same id as the SnowMods setting, so the fix
                // counts a snow mod as loaded and leaves the snow alone. The finally block removes
                // the entry and puts the setting back to its default.
                BepInEx.Bootstrap.Chainloader.PluginInfos["Norger.Vedr"] = new BepInEx.PluginInfo();
                SavedSnowHide.SnowMods.Value = "Norger.Vedr";
                w.UpdateSnowVisual();
                Assert.Equal(hidden + 1, Count(hide, "s_hidden"));
            }
            finally
            {
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("Norger.Vedr");
                SavedSnowHide.SnowMods.Value = (string)SavedSnowHide.SnowMods.DefaultValue;
                Gone(w);
            }
        }

        // J098: the damage look is reapplied only when the health band changes.
        [Fact]
        public void J098_PieceLookRefreshOnlyOnBandChange()
        {
            var w = Piece(new Vector3(100f, 50f, 100f));
            // UpdateVisual works on the piece's look objects, so an m_new child is set before it
            // is called. The finally block destroys it separately because it is not a child of the
            // piece.
            w.m_new = new GameObject("new");
            var band = typeof(HealthBandSkip);
            try
            {
                // The first refresh records the band for full health.
                w.UpdateVisual(true);
                long skipped = Count(band, "s_skipped");
                // 0.9 stays in the same band as the first refresh, so the look is not applied
                // again.
                w.m_healthPercentage = 0.9f;
                w.UpdateVisual(true);
                Assert.Equal(skipped + 1, Count(band, "s_skipped"));
                // 0.5 crosses into another band, so the look is applied and the skip tally stays
                // the same.
                w.m_healthPercentage = 0.5f;
                w.UpdateVisual(true);
                Assert.Equal(skipped + 1, Count(band, "s_skipped"));
                // With the switch off, even an unchanged band refreshes.
                HealthBandSkip.Enabled.Value = false;
                w.UpdateVisual(true);
                Assert.Equal(skipped + 1, Count(band, "s_skipped"));
            }
            finally
            {
                HealthBandSkip.Enabled.Value = true;
                Object.DestroyImmediate(w.m_new);
                Gone(w);
            }
        }
    
        // J099: the material queue keeps one entry per container, tested through a set; a list holding duplicates runs vanilla.
        [Fact]
        public void J099_MaterialQueueWithoutLinearSearch()
        {
            MaterialMan mm = MaterialMan.instance;
            var p1 = new MaterialMan.PropertyContainer();
            var p2 = new MaterialMan.PropertyContainer();
            try
            {
                mm.QueuePropertyUpdate(p1);
                // Queueing p1 twice keeps one entry, so the list reads p1, p2 in the order first
                // queued.
                mm.QueuePropertyUpdate(p1);
                mm.QueuePropertyUpdate(p2);
                Assert.Equal(new[] { p1, p2 }, mm.m_containersToUpdate);
                Assert.Contains(GameFixture.Lines, l => l.Contains("Material Update Queue Without Linear Search is on"));
                // Putting a duplicate into the list by hand breaks the one-entry rule that the set
                // relies on. The fix then runs the game's own path, which still finds p1 already
                // queued, so nothing is added.
                mm.m_containersToUpdate.Add(p2);
                mm.QueuePropertyUpdate(p1);
                Assert.Equal(new[] { p1, p2, p2 }, mm.m_containersToUpdate);
            }
            finally
            {
                // The material manager is shared across tests, so its queue is emptied whatever
                // happened in the test.
                mm.m_containersToUpdate.Clear();
            }
        }

        // J100: the once-a-second cover pass is spread over the frames of that second; off, the game's own pass runs.
        [Fact]
        public void J100_CoverChecksSpreadOverTheSecond()
        {
            // A hundred pieces 10 m apart in a row at z=3000 give the per-second cover pass enough
            // work to spread.
            var pieces = Enumerable.Range(0, 100).Select(i => Piece(new Vector3(i * 10f, 50f, 3000f))).ToArray();
            float budget = WearUpdaterBudget.BudgetMs.Value;
            // For 60 single frames, reads how many cover calls c_calls gained in each frame. It
            // returns the largest gain and passes out the sum.
            int Most(out int total)
            {
                int most = 0;
                total = 0;
                for (int i = 0; i < 60; i++)
                {
                    int c = WearUpdaterBudget.c_calls;
                    GameHost.Frames(1);
                    total += WearUpdaterBudget.c_calls - c;
                    most = Math.Max(most, WearUpdaterBudget.c_calls - c);
                }
                return most;
            }
            try
            {
                // The budget is set to zero and the previous value is restored in cleanup; sixty
                // frames then run first so the spread is under way before measuring.
                WearUpdaterBudget.BudgetMs.Value = 0f;
                GameHost.Frames(60);
                // Spread over about 60 frames, no frame should take more than 20 of the 100
                // pieces, while all of them must be visited at least once, so the total is 100 or
                // more.
                Assert.InRange(Most(out int total), 1, 20);
                Assert.True(total >= 100);
                WearUpdaterBudget.Spread.Value = false;
                Most(out total);
                // With Spread off the counter never moves, so the game's own pass is running.
                Assert.Equal(0, total);
            }
            finally
            {
                WearUpdaterBudget.Spread.Value = true;
                WearUpdaterBudget.BudgetMs.Value = budget;
                Gone(pieces);
            }
        }

        // J102: pieces on one terrain tile share one subscription to its support-cache clear, and all are still cleared.
        [Fact]
        public void J102_OneSupportCacheHandlerPerTile()
        {
            var hm = new GameObject("hm").AddComponent<Heightmap>();
            // The tile sits at 6400, 6400, and the three pieces placed next to it at x 6400 to
            // 6402 all fall on it.
            hm.transform.position = new Vector3(6400f, 0f, 6400f);
            // The tile's clear event is a private delegate field, and its invocation list shows
            // how many handlers are subscribed.
            var field = typeof(Heightmap).GetField("m_clearConnectedWearNTearCache", BindingFlags.NonPublic | BindingFlags.Instance);
            var pieces = Enumerable.Range(0, 3).Select(i => Piece(new Vector3(6400f + i, 10f, 6400f))).ToArray();
            try
            {
                // One frame lets the new pieces subscribe before the count is read.
                GameHost.Frames(1);
                Assert.Single(((Action)field.GetValue(hm)).GetInvocationList());
                // One piece is given a supporter so the tile's clear has something to empty,
                // proving the single shared handler still reaches every piece.
                pieces[2].m_supportColliders.Add(pieces[0].gameObject.AddComponent<Collider>());
                hm.Clear();
                Assert.Empty(pieces[2].m_supportColliders);
                // With HeightmapSubs off, a new piece subscribes on its own, which makes two
                // handlers on the tile.
                VpoMethods0171.HeightmapSubs.Value = false;
                var more = Piece(new Vector3(6405f, 10f, 6400f));
                GameHost.Frames(1);
                Assert.Equal(2, ((Action)field.GetValue(hm)).GetInvocationList().Length);
                VpoMethods0171.HeightmapSubs.Value = true;
                // After the switch is back on, destroying the extra piece takes its own handler
                // off again and leaves the single shared one.
                Gone(more);
                Assert.Single(((Action)field.GetValue(hm)).GetInvocationList());
            }
            finally
            {
                VpoMethods0171.HeightmapSubs.Value = true;
                Gone(pieces);
                Gone(hm);
            }
        }

        // J104: a sign whose view is gone skips its text update (Debug line) instead of throwing.
        [Fact]
        public void J104_SignTeardownGuard()
        {
            var sign = new GameObject("sign").AddComponent<Sign>();
            try
            {
                // UpdateText is private, so reflection calls it directly on a sign that has no
                // network view.
                typeof(Sign).GetMethod("UpdateText", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sign, null);
                // The skip must be logged at Debug level, not as a warning or error.
                Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Debug") && l.Contains("sign text update skipped"));
            }
            finally
            {
                Gone(sign);
            }
        }
    
        // J106: fuel added to a full smelter is refunded at the station with the guard on, taken as before with it off.
        [Fact]
        public void J106_StationOverfillGuard()
        {
            var s = Smelter();
            s.m_fuelItem = new GameObject("TestFuelWood").AddComponent<ItemDrop>();
            // Setting the fuel to 2 when the maximum is 2 makes the smelter full before any fuel
            // is added.
            s.m_maxFuel = 2;
            s.m_nview.GetZDO().Set(ZDOVars.s_fuel, 2f);
            try
            {
                StationOverfillGuard.Enabled.Value = true;
                s.RPC_AddFuel(0L);
                // Two matches are the fuel prefab itself and one refunded drop at the station.
                Assert.Equal(2, Drops("TestFuelWood").Length);
                // The log line names the station by its game object name, smelter_test.
                Assert.Contains(GameFixture.Lines, l => l.Contains("[Overfill] smelter_test was full; the extra fuel was given back"));
                StationOverfillGuard.Enabled.Value = false;
                s.RPC_AddFuel(0L);
                // With the guard off the fuel is taken as before, so no new drop appears and the
                // count stays at 2.
                Assert.Equal(2, Drops("TestFuelWood").Length);
            }
            finally
            {
                StationOverfillGuard.Enabled.Value = false;
                Gone(Drops("TestFuelWood"));
                Gone(s);
            }
        }

        // J107: ore the smelter does not take is dropped back at its output, ore it takes is not; with AutomaticFuel loaded it stands down.
        [Fact]
        public void J107_SmelterDropsBackDisallowedItems()
        {
            var s = Smelter();
            var ore = new GameObject("TestOreRock").AddComponent<ItemDrop>();
            var copper = new GameObject("TestOreCopper").AddComponent<ItemDrop>();
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = copper });
            // Both prefabs are registered in ObjectDB so RPC_AddOre can find them by name; cleanup
            // takes them out again.
            ObjectDB.instance.m_items.Add(ore.gameObject);
            ObjectDB.instance.m_items.Add(copper.gameObject);
            try
            {
                s.RPC_AddOre(0L, "TestOreCopper", false);
                // Copper is in the conversion list, so it is taken and only the prefab itself
                // matches.
                Assert.Single(Drops("TestOreCopper"));
                s.RPC_AddOre(0L, "TestOreRock", false);
                // Rock has no conversion, so one copy is dropped back at the output, making 2 with
                // the prefab.
                Assert.Equal(2, Drops("TestOreRock").Length);
                BepInEx.Bootstrap.Chainloader.PluginInfos["test.AutomaticFuel"] = new BepInEx.PluginInfo();
                // The cached s_fuelMod is cleared so the plugin entry added above is taken into
                // account; cleanup clears it again after the entry is removed.
                StationRefund.s_fuelMod = null;
                s.RPC_AddOre(0L, "TestOreRock", false);
                // With the fuel plugin present the fix stands down, so no second rock is dropped.
                Assert.Equal(2, Drops("TestOreRock").Length);
            }
            finally
            {
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("test.AutomaticFuel");
                StationRefund.s_fuelMod = null;
                ObjectDB.instance.m_items.Remove(ore.gameObject);
                ObjectDB.instance.m_items.Remove(copper.gameObject);
                Gone(Drops("TestOreRock"));
                Gone(Drops("TestOreCopper"));
                Gone(s);
            }
        }

        // J108: a smelter away for two minutes catches up in memory from its own queue: three ores made, their fuel burnt.
        [Fact]
        public void J108_SmelterCatchUpInMemory()
        {
            var s = Smelter();
            var copper = new GameObject("TestOreCopper").AddComponent<ItemDrop>();
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = copper });
            var zdo = s.m_nview.GetZDO();
            zdo.Set(ZDOVars.s_fuel, 5f);
            // Setting the start time 120 seconds before now makes the smelter look as if it had
            // been away for two minutes.
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-120).Ticks);
            // Three copper ores are queued through the same RPC a player would use.
            for (int i = 0; i < 3; i++) s.RPC_AddOre(0L, "TestOreCopper", false);
            try
            {
                StationsAndArrival0199.CatchUp.Value = true;
                // A single update has to work through the whole queue from memory.
                s.UpdateSmelter();
                Assert.Equal(0, s.GetQueueSize());
                // Each ore burns one unit of fuel in this setup: 5 minus 3 leaves 2, checked to
                // three decimal places.
                Assert.Equal(2f, s.GetFuel(), 3);
                // The made ores are stored under the game's own spawnAmount key, which is read
                // back through its stable hash.
                Assert.Equal(3, zdo.GetInt("spawnAmount".GetStableHashCode()));
            }
            finally
            {
                StationsAndArrival0199.CatchUp.Value = false;
                Gone(s, copper);
            }
        }

        // J109: cooking slots written and read through the cached keys land under the game's own slot keys.
        [Fact]
        public void J109_CookingSlotKeysCached()
        {
            var go = new GameObject("cook");
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<CookingStation>();
            try
            {
                // Slot 2 is written with a cook time of 12.5 and the cheated flag set, and the
                // same values must come back.
                c.SetSlot(2, "RawMeat", 12.5f, default, true);
                c.GetSlot(2, out string item, out float time, out _, out bool cheated);
                Assert.Equal(("RawMeat", 12.5f, true), (item, time, cheated));
                // The raw ZDO read uses the game's own key, "slot2" hashed, which proves the
                // cached key is the same one.
                Assert.Equal("RawMeat", c.m_nview.GetZDO().GetString("slot2".GetStableHashCode()));
            }
            finally
            {
                Gone(c);
            }
        }

        // J110: stations and extensions are found by squared distance: only those in range, the closest first.
        [Fact]
        public void J110_StationRangeWithoutSquareRoot()
        {
            // Each bench shares the name $test_bench and sits at z=7000 on the x axis, so its
            // distance from the search point is just its x offset.
            CraftingStation At(float x)
            {
                var st = new GameObject("bench").AddComponent<CraftingStation>();
                st.m_name = "$test_bench";
                st.transform.position = new Vector3(x, 0f, 7000f);
                return st;
            }
            var near = At(5f);
            var far = At(15f);
            var e1 = new GameObject("ext1").AddComponent<StationExtension>();
            var e2 = new GameObject("ext2").AddComponent<StationExtension>();
            // e1 stays at the origin and e2 is 1 m away on x. Their squared distance is 1, against
            // 4 for range 2 and 0.25 for range 0.5.
            e2.transform.position = new Vector3(1f, 0f, 0f);
            try
            {
                var found = new System.Collections.Generic.List<CraftingStation>();
                // From x=0 with range 10, the near bench is 5 away (25 against 100), while the far
                // one is 15 away (225 against 100), so only near is found.
                CraftingStation.FindStationsInRange("$test_bench", new Vector3(0f, 0f, 7000f), 10f, found);
                Assert.Equal(new[] { near }, found);
                // From x=12 the far bench is 3 away and the near one 7 away, both in range, so the
                // closest, far, is returned.
                Assert.Same(far, CraftingStation.FindClosestStationInRange("$test_bench", new Vector3(12f, 0f, 7000f), 10f));
                Assert.True(e1.OtherExtensionInRange(2f));
                Assert.False(e1.OtherExtensionInRange(0.5f));
            }
            finally
            {
                Gone(near, far, e1, e2);
            }
        }
    
        // J111: the equipment modifiers summed without boxing equal the game's own sum.
        [Fact]
        public void J111_EquipmentModifiersWithoutAllocations()
        {
            var p = Player.m_localPlayer;
            // Builds an item whose shared data carries only a modifier, so the other fields keep
            // their defaults.
            ItemDrop.ItemData Item(float m) => new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_modifier = m } };
            p.m_rightItem = Item(-0.05f);
            p.m_chestItem = Item(0.15f);
            try
            {
                // The slot is set to 9 first, so the result must come from a fresh sum and not
                // from whatever the slot held.
                p.m_equipmentModifierValues[0] = 9f;
                p.UpdateModifiers();
                float ours = p.m_equipmentModifierValues[0];
                Assert.Contains(GameFixture.Lines, l => l.Contains("equipment modifiers: summed without boxing"));
                Plugin.EquipModifierNoBox.Value = false;
                p.m_equipmentModifierValues[0] = 9f;
                p.UpdateModifiers();
                // The game's own sum, run with the switch off, must match the fix's sum.
                Assert.Equal(p.m_equipmentModifierValues[0], ours);
                // The two items give -0.05 plus 0.15, which is 0.1, compared to five decimal
                // places.
                Assert.Equal(0.1f, ours, 5);
            }
            finally
            {
                Plugin.EquipModifierNoBox.Value = true;
                p.m_rightItem = p.m_chestItem = null;
                // Recalculating after the items are removed leaves the shared local player's
                // modifiers as they were before the test.
                p.UpdateModifiers();
            }
        }

        // J112: a cape on an armor stand gets copies of the Player prefab's cloth colliders on the stand's own bones.
        [Fact]
        public void J112_CapesOnArmorStands()
        {
            var player = new GameObject("Player");
            var bone = new GameObject("Spine");
            bone.transform.SetParent(player.transform);
            var sample = player.AddComponent<VisEquipment>();
            sample.m_clothColliders.Add(new GameObject("cc").AddComponent<Collider>());
            sample.m_clothColliders[0].transform.SetParent(bone.transform);
            int hash = "Player".GetStableHashCode();
            ZNetScene.instance.m_namedPrefabs[hash] = player;
            var stand = new GameObject("ArmorStand_Male");
            stand.AddComponent<ZNetView>();
            // The stand has a bone with the same name as the prefab's, which is where the copied
            // collider must go.
            new GameObject("Spine").transform.SetParent(stand.transform);
            var vis = stand.AddComponent<VisEquipment>();
            vis.m_isArmorStand = true;
            var cape = new GameObject("CapeTest");
            try
            {
                ArmorStandCapes.Enabled.Value = false;
                // With the fix off, setting up a cape on the stand adds no colliders.
                vis.SetupCloth(cape);
                Assert.Empty(vis.m_clothColliders);
                ArmorStandCapes.Enabled.Value = true;
                vis.SetupCloth(cape);
                Assert.Single(vis.m_clothColliders);
                Assert.Equal("Spine", vis.m_clothColliders[0].transform.parent.name);
                // The copy belongs to the stand's own hierarchy, not the prefab's, which shows it
                // was cloned rather than moved.
                Assert.Same(stand.transform, vis.m_clothColliders[0].transform.root);
            }
            finally
            {
                ArmorStandCapes.Enabled.Value = true;
                ZNetScene.instance.m_namedPrefabs.Remove(hash);
                Object.DestroyImmediate(cape);
                Object.DestroyImmediate(stand);
                Object.DestroyImmediate(player);
            }
        }

        // J113: broken mod content (no prefab, no network object) is skipped with an Info line instead of throwing.
        [Fact]
        public void J113_CrashGuardsForBrokenModContent()
        {
            var go = new GameObject("BrokenModThing");
            var spawner = go.AddComponent<CreatureSpawner>();
            var ext = go.AddComponent<StationExtension>();
            var ch = go.AddComponent<Character>();
            // An effect entry with no prefab is the broken content that must be dropped from the
            // list.
            var effects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData() } };
            try
            {
                // A spawner with no prefab returns null instead of throwing.
                Assert.Null(spawner.Spawn());
                ext.StartConnectionEffect(Vector3.zero, 1f);
                ch.RPC_Damage(0L, new HitData());
                Assert.Empty(effects.Create(Vector3.zero, Quaternion.identity, go.transform));
                // The broken entry is removed from the list itself, so later calls do not meet it
                // again.
                Assert.Empty(effects.m_effectPrefabs);
                foreach (string key in new[] { "creature spawner 'BrokenModThing'", "station extension 'BrokenModThing'", "a hit arrived for 'BrokenModThing'", "an effect list on 'BrokenModThing'" })
                    Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Info") && l.Contains("crash guard: " + key));
                // An any-one-of recipe runs the game's own amount while the player holds an ingredient; the guard takes it once none is held.
                var ore = go.AddComponent<ItemDrop>();
                ore.m_itemData.m_shared.m_name = "$item_testore";
                // The any-one-of recipe makes 2 per craft, so asking for 3 gives 6 either way.
                var recipe = new Recipe { name = "BrokenModRecipe", m_requireOnlyOneIngredient = true, m_amount = 2,
                    m_resources = new[] { new Piece.Requirement { m_resItem = ore } } };
                var held = new ItemDrop.ItemData { m_shared = { m_name = "$item_testore" } };
                // While the player holds the ingredient the game's own amount is used and no guard
                // line is logged.
                Player.m_localPlayer.GetInventory().m_inventory.Add(held);
                Assert.Equal(6, recipe.GetAmount(1, out _, out _, 3));
                Assert.False(GameFixture.Logged("recipe 'BrokenModRecipe'"));
                Player.m_localPlayer.GetInventory().m_inventory.Remove(held);
                // With the ingredient removed the guard takes over, still returns 6, and logs why.
                Assert.Equal(6, recipe.GetAmount(1, out _, out _, 3));
                Assert.True(GameFixture.Logged("recipe 'BrokenModRecipe' (any-one-of ingredients, 0 with no item) has no usable ingredient in the inventory"));
            }
            finally
            {
                Object.DestroyImmediate(go);
            }
        }
    
        // J114: a loose object found supported skips its fall check until an object near it is removed or it moves.
        [Fact]
        public void J114_LooseObjectsSkipFallChecksWhileSupported()
        {
            var sp = new GameObject("stone_test").AddComponent<StaticPhysics>();
            sp.transform.position = new Vector3(500f, 30f, 500f);
            var gone = new GameObject("gone_test");
            // The removed object is 10 m from the stone, close enough that destroying it must wake
            // the stone.
            gone.transform.position = new Vector3(510f, 30f, 500f);
            var t = typeof(LooseObjectSupport);
            try
            {
                // The first check finds the stone supported and records it; the second is the one
                // skipped.
                sp.CheckFall();
                long skipped = Count(t, "c_skipped");
                sp.CheckFall();
                Assert.Equal(skipped + 1, Count(t, "c_skipped"));
                // Destroying through ZNetScene is the removal the fix watches for, so the next
                // check runs in full.
                ZNetScene.instance.Destroy(gone);
                sp.CheckFall();
                Assert.Equal(skipped + 1, Count(t, "c_skipped"));
                // A second check after moving the stone 1 m runs again, because the recorded
                // support no longer holds for the new position.
                sp.transform.position += Vector3.right;
                sp.CheckFall();
                Assert.Equal(skipped + 1, Count(t, "c_skipped"));
                // With On off, two calls in a row both run, which shows the skip depends on the
                // switch.
                LooseObjectSupport.On.Value = false;
                sp.CheckFall();
                sp.CheckFall();
                Assert.Equal(skipped + 1, Count(t, "c_skipped"));
            }
            finally
            {
                LooseObjectSupport.On.Value = true;
                Gone(sp);
            }
        }

        // J115: a supported loose object leaves the slow-update list, and is back when something near it changes or the key goes off.
        [Fact]
        public void J115_SupportedLooseObjectsLeaveSlowUpdate()
        {
            // SlowUpdate keeps every live instance in a private static list, which is read here to
            // see whether the object is parked.
            var all = (System.Collections.IList)typeof(SlowUpdate).GetField("m_allInstances", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var sp = new GameObject("branch_test").AddComponent<StaticPhysics>();
            sp.transform.position = new Vector3(-500f, 30f, 500f);
            var gone = new GameObject("gone_test");
            gone.transform.position = new Vector3(-505f, 30f, 500f);
            // Park is off by default, so it is turned on for this test and off again in cleanup.
            LooseObjectSupport.Park.Value = true;
            try
            {
                // One supported check takes the object off the list straight away.
                sp.CheckFall();
                Assert.False(all.Contains(sp));
                ZNetScene.instance.Destroy(gone);
                // The removal 5 m away puts the object back on the list at once, before any
                // further check.
                Assert.True(all.Contains(sp));
                sp.CheckFall();
                Assert.False(all.Contains(sp));
                // Turning Park off brings parked objects back to the list straight away.
                LooseObjectSupport.Park.Value = false;
                Assert.True(all.Contains(sp));
            }
            finally
            {
                LooseObjectSupport.Park.Value = false;
                Gone(sp);
            }
        }

        // J117: a chest request line goes to the Debug log; with the key off it goes to the game's own log.
        [Fact]
        public void J117_ChestRequestsOnlyInDebugLog()
        {
            var c = new GameObject("chest_test").AddComponent<Container>();
            var open = typeof(Container).GetMethod("RPC_RequestOpen", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                // Reflection calls the private RPC with a distinctive sender id, so its line can
                // be found among the shared log lines.
                open.Invoke(c, new object[] { 7777001L, 1L });
                Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Debug") && l.Contains("Container open request from 7777001"));
                SmallFixes0159.ContainerDebug.Value = false;
                open.Invoke(c, new object[] { 7777002L, 1L });
                // With ContainerDebug off, the line must not reach the captured log lines at all.
                Assert.DoesNotContain(GameFixture.Lines, l => l.Contains("Container open request from 7777002"));
            }
            finally
            {
                SmallFixes0159.ContainerDebug.Value = true;
                Gone(c);
            }
        }

        // J118: a remote character's unchanged gear and colours are not set up again; an unchanged fireplace fuel value is not re-saved.
        [Fact]
        public void J118_ItemFeaturesFromMissingClasses()
        {
            var go = new GameObject("remote_test");
            // Owning the view under a different id makes the character remote, which is the case
            // the skips are for.
            go.AddComponent<ZNetView>().GetZDO().SetOwner(55555L);
            var vis = go.AddComponent<VisEquipment>();
            var fire = new GameObject("fire_test");
            fire.AddComponent<ZNetView>();
            fire.AddComponent<Fireplace>();
            var zdo = fire.GetComponent<ZNetView>().GetZDO();
            try
            {
                // The first pass sets up gear and colours; the tallies are read after it.
                vis.UpdateEquipmentVisuals();
                vis.UpdateColors();
                int gear = VisEquipSkip.Skipped, colour = VisColourSkip.Skipped;
                vis.UpdateEquipmentVisuals();
                vis.UpdateColors();
                Assert.Equal((gear + 1, colour + 1), (VisEquipSkip.Skipped, VisColourSkip.Skipped));
                zdo.Set(ZDOVars.s_fuel, 3f);
                // Writing the same fuel value again must leave the ZDO's data revision unchanged,
                // while a new value must change it.
                uint rev = zdo.DataRevision;
                zdo.Set(ZDOVars.s_fuel, 3f);
                Assert.Equal(rev, zdo.DataRevision);
                zdo.Set(ZDOVars.s_fuel, 2f);
                Assert.NotEqual(rev, zdo.DataRevision);
            }
            finally
            {
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(fire);
            }
        }

        // J119: settings bound with no code of their own behind them keep their saved defaults.
        [Fact]
        public void J119_SettingsWithNoCodeBehindThem()
        {
            // Reads the plugin's saved config file from the BepInEx config folder and checks each
            // setting's row as plain text.
            string cfg = System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "com.Fire.OblaLin.cfg"));
            foreach (string row in new[] { "Equipment Look Reads Saved Data Once = true", "Saved Number Writes Without Garbage = true", "Fix Ground Snap Through Floors = true", "Cart push-up wheel depth (m) = 0.5" })
                Assert.Contains(row, cfg);
        }
    
        // W8 refusals: no skip over 31 supporters, none with owner slots off, none after a health change moved the structure.
        [Fact]
        public void J090_SupportStampRefusals()
        {
            var hub = typeof(WearNTearHub);
            var a = Supported(out var b);
            // many starts with one supporter from Supported, and 31 more are added, making 32, one
            // over the limit the stamp can hold.
            var many = Supported(out var b0);
            var extra = Enumerable.Range(0, 31).Select(i => Piece(new Vector3(3f, 40f - i, 3f))).ToArray();
            foreach (var e in extra)
            {
                many.m_supportColliders.Add(e.gameObject.AddComponent<Collider>());
                many.m_supportWearNTear.Add(e);
            }
            try
            {
                long skipped = Count(hub, "c8Skipped");
                // Three calls on the overfull piece must all run, since the stamp cannot record so
                // many supporters.
                for (int i = 0; i < 3; i++) many.UpdateSupport();
                a.UpdateSupport();
                // A health change on b moves the structure, so a's next check cannot reuse its
                // stamp.
                b.RPC_HealthChanged(0L, 0.5f);
                a.UpdateSupport();
                Assert.Equal(skipped, Count(hub, "c8Skipped"));
                // Without owner slots nothing is stamped, so three calls in a row all run, and
                // startup logs why.
                WearNTearOwnerCache.Slots.Value = false;
                for (int i = 0; i < 3; i++) a.UpdateSupport();
                Assert.Equal(skipped, Count(hub, "c8Skipped"));
                Assert.Contains(GameFixture.Lines, l => l.Contains("Piece Support Owner Slots is off, so nothing is skipped"));
            }
            finally
            {
                WearNTearOwnerCache.Slots.Value = true;
                Gone(extra);
                Gone(a, b, many, b0);
            }
        }

        // Swap-remove: a destroyed piece's index goes to the last piece with its memo; a new piece on a freed index starts with none.
        [Fact]
        public void J089_MemoFollowsItsPieceAcrossSwapRemove()
        {
            var zs = ZoneSystem.instance;
            float level = zs.m_waterLevel;
            // x is made first so it takes a lower index than y, and destroying it moves y into x's
            // slot.
            var x = Piece(new Vector3(7f, 100f, 7f));
            var y = Piece(new Vector3(8f, 100f, 8f));
            WearNTear z = null;
            try
            {
                // y's dry answer is stored before the swap.
                Assert.False(y.IsUnderWater());
                int at = x.m_myIndex;
                Gone(x);
                Assert.Equal(at, y.m_myIndex);
                zs.m_waterLevel = 200f;
                // After the move y still answers dry while the level is raised, so its memo
                // travelled with it.
                Assert.False(y.IsUnderWater());
                z = Piece(new Vector3(8f, 100f, 8f));
                // z starts with no memo and asks afresh, so it sees the raised level.
                Assert.True(z.IsUnderWater());
            }
            finally
            {
                zs.m_waterLevel = level;
                Gone(y, z);
            }
        }

        // Calm schedule wake rules: damage wakes the piece at once, and a full visit is due 60 s after the last one whatever the count.
        [Fact]
        public void J094_CalmWearWakesOnDamageAndAfterAMinute()
        {
            var w = Piece(new Vector3(-20f, 50f, -20f));
            w.m_createTime = -1f;
            w.m_biome = Heightmap.Biome.Ocean;
            var hub = typeof(WearNTearHub);
            WearPathTrims.Calm.Value = true;
            // CalmEvery is set to 16 so the count alone cannot force a full visit within this
            // test; cleanup restores 4.
            WearPathTrims.CalmEvery.Value = 16;
            float t = Time.time;
            try
            {
                Assert.False(w.IsUnderWater());
                w.UpdateWear(t);
                long skipped = Count(hub, "c11Skipped");
                w.UpdateWear(t);
                Assert.Equal(skipped + 1, Count(hub, "c11Skipped"));
                // Damage wakes the piece at once, so this visit runs in full.
                w.m_healthPercentage = 0.9f;
                w.UpdateWear(t);
                Assert.Equal(skipped + 1, Count(hub, "c11Skipped"));
                // 61 seconds after the last full visit passes the 60 s limit, so a full visit is
                // due whatever the count.
                w.UpdateWear(t + 61f);
                Assert.Equal(skipped + 1, Count(hub, "c11Skipped"));
                // A repeat at the same time is 0 s after that full visit, so it is skipped again,
                // making skipped + 2.
                w.UpdateWear(t + 61f);
                Assert.Equal(skipped + 2, Count(hub, "c11Skipped"));
            }
            finally
            {
                WearPathTrims.Calm.Value = false;
                WearPathTrims.CalmEvery.Value = 4;
                Gone(w);
            }
        }

        // The collision load hold ends at its cap, and under Verify it holds nothing but counts the piece it would have held.
        [Fact]
        public void J101_HoldEndsAtCapAndOnlyCountsUnderVerify()
        {
            var a = Supported(out var b);
            a.transform.position = new Vector3(-9000f, 50f, 9000f);
            var hub = typeof(WearNTearHub);
            try
            {
                // Created 100 s ago, the piece is past the hold's cap, so the check runs even in
                // the unloaded zone.
                a.m_createTime = Time.time - 100f;
                long calls = Count(hub, "c8Calls");
                a.UpdateSupport();
                Assert.Equal(calls + 1, Count(hub, "c8Calls"));
                a.m_createTime = Time.time;
                // Under Verify the new piece is not held; the check runs and c_would1 records that
                // it would have been.
                CollisionLoadHold.Verify.Value = true;
                long would = Count(typeof(CollisionLoadHold), "c_would1");
                a.UpdateSupport();
                Assert.Equal(calls + 2, Count(hub, "c8Calls"));
                Assert.Equal(would + 1, Count(typeof(CollisionLoadHold), "c_would1"));
            }
            finally
            {
                CollisionLoadHold.Verify.Value = false;
                Gone(a, b);
            }
        }
    }
}
