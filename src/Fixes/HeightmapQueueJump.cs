/*
 * Reorders the background terrain builder's queue so that a synchronous tile request is built
 * next, and changes the builder thread's loop. The RequestTerrainSync prefix holds the builder's
 * m_lock while it works. It leaves the queue alone when the tile is already finished or already in
 * one of the first two positions, and otherwise moves or inserts the request at index 1. The
 * postfix logs each jump with its wait and writes a throttled 30 s summary. A transpiler on
 * BuildThread replaces the ready list's literal 16 with ReadyTileCap and its Sleep(10) with
 * IdleSleep, which skips the pause while jobs are queued. s_sleepsSkipped is written on the
 * builder thread, so it is changed and read with Interlocked.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // The game builds terrain tiles on a background thread (HeightmapBuilder) from a queue.
    // When the game needs a tile synchronously, that request is moved to the front of the
    // queue instead of waiting behind every tile already queued, and the builder skips its
    // pause between tiles while more are waiting. The number of finished tiles the builder
    // keeps ready is configurable.
    [HarmonyPatch]
    internal static class HeightmapQueueJump
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> ReadyCap;
        static readonly Stopwatch s_wait = new Stopwatch();
        /// <summary>
        /// -1 means the current sync request did not jump. The prefix sets it, and the postfix
        /// reads and clears it.
        /// </summary>
        static int s_jumpedFrom = -1;
        /// <summary>
        /// Queue length after the matched job is removed and before the insert; logged as the "of"
        /// figure.
        /// </summary>
        static int s_jumpedOf;
        static int s_ready, s_front, s_jumps, s_sleepsSkipped;
        static float s_nextLog;

        // The ready-tile cap the patched BuildThread reads; the game's 16 until the config is bound.
        static int ReadyTileCap() => ReadyCap == null ? 16 : ReadyCap.Value;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Performance", "Urgent Terrain Tiles Build First", true,
                "When the game must have a terrain tile right now, it is built next instead of after " +
                "every tile already waiting in the background, and the terrain builder does not pause " +
                "between tiles while more are waiting. Prevents multi-second freezes in big or heavily edited worlds.");
        }

        static bool On => Enabled != null && Enabled.Value;

        internal static void BindReadyCap(ConfigFile config)
        {
            ReadyCap = config.Bind("Performance", "Terrain Ready Tile Cap", 16,
                new ConfigDescription("How many finished terrain tiles the background builder keeps waiting for " +
                    "the game to pick up (the game keeps 16). Higher can avoid rebuilding a tile that was pushed " +
                    "out on a fast arrival, for a little more memory.",
                    new AcceptableValueRange<int>(16, 128)));
        }

        [HarmonyPatch(typeof(HeightmapBuilder), nameof(HeightmapBuilder.RequestTerrainSync))]
        [HarmonyPrefix]
        // Runs after the terrain mod's own patch of this method.
        [HarmonyAfter("com.Fire.FiresAdminTerrain")]
        static void SyncPrefix(HeightmapBuilder __instance, Vector3 center, int width,
            float scale, bool distantLod, WorldGenerator worldGen)
        {
            // Cleared first so that an early return or a disabled setting never lets the postfix
            // log a jump from an earlier call.
            s_jumpedFrom = -1;
            if (!On || __instance == null) return;
            // m_lock also guards IdleSleep's queue check on the builder thread. Holding it keeps
            // the search, removal and insert as one step.
            lock (__instance.m_lock)
            {
                var ready = __instance.m_ready;
                for (int i = 0; i < ready.Count; i++)
                    if (ready[i].IsEqual(center, width, scale, distantLod, worldGen)) { s_ready++; return; } // already built
                var list = __instance.m_toBuild;
                int idx = -1;
                for (int i = 0; i < list.Count; i++)
                    if (list[i].IsEqual(center, width, scale, distantLod, worldGen)) { idx = i; break; }
                // Positions 0 and 1 count as already next, the same slot the insert below targets.
                // An unmatched request with 0 or 1 queued entries is also left as it is.
                if (idx == 0 || idx == 1 || (idx < 0 && list.Count <= 1)) { s_front++; return; }
                // A matched job is reused; an unmatched request gets new build data so it still
                // goes ahead of the rest.
                var data = idx > 0
                    ? list[idx]
                    : new HeightmapBuilder.HMBuildData(center, width, scale, distantLod, worldGen);
                if (idx > 0) list.RemoveAt(idx);
                // Example: five jobs queued, match at index 3. After RemoveAt four remain, so
                // s_jumpedOf is 4, the job goes to index 1 and s_jumpedFrom is 3. This is logged
                // as 2 jobs skipped (was #3 of 4).
                s_jumpedOf = list.Count;
                list.Insert(list.Count > 0 ? 1 : 0, data);
                s_jumpedFrom = idx < 0 ? s_jumpedOf : idx;
                s_jumps++;
            }
            // Timed from after the reorder, so the logged wait is how long RequestTerrainSync
            // itself then ran.
            s_wait.Restart();
        }

        [HarmonyPatch(typeof(HeightmapBuilder), nameof(HeightmapBuilder.RequestTerrainSync))]
        [HarmonyPostfix]
        static void SyncPostfix()
        {
            if (s_jumpedFrom >= 0)
            {
                s_wait.Stop();
                // One line per priority jump, with how long the synchronous request waited.
                Plugin.Log.LogDebug($"[OblaLin] sync heightmap jumped the queue: {s_jumpedFrom - 1} job(s) skipped ahead " +
                    $"(was #{s_jumpedFrom} of {s_jumpedOf}), waited {s_wait.Elapsed.TotalMilliseconds:0} ms");
                s_jumpedFrom = -1;
            }
            Report();
        }

        static void Report()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (now < s_nextLog) return;
            // The first call only arms the timer, because s_nextLog is still 0. now - (s_nextLog -
            // 30) is the time since the previous window began: a window set at t=100 and closed at
            // t=147 reports 47 s.
            if (s_nextLog > 0f && s_jumps + s_ready + s_front > 0)
                Plugin.Log.LogDebug($"[OblaLin] urgent terrain tiles (since the last summary, {now - (s_nextLog - 30f):0} s ago): " +
                    $"{s_jumps} sync request(s) jumped the queue, {s_front} were next already, {s_ready} built already; " +
                    $"builder pause skipped {Interlocked.Exchange(ref s_sleepsSkipped, 0)} time(s) while tiles waited");
            s_nextLog = now + 30f; // one summary every 30 s at most
            // Counters reset whenever a window closes, whether or not a line was logged, so each
            // summary covers one window.
            s_front = s_ready = s_jumps = 0;
        }

        // The builder's pause: skipped while tiles wait to be built, so an urgent tile is
        // started sooner, not just queued ahead.
        static void IdleSleep(int ms)
        {
            HeightmapBuilder b = HeightmapBuilder.m_instance;
            if (On && b != null)
            {
                lock (b.m_lock)
                {
                    // With jobs waiting, returns without sleeping so the builder loop starts the
                    // next job at once; otherwise falls through to the normal sleep.
                    if (b.m_toBuild.Count > 0)
                    {
                        Interlocked.Increment(ref s_sleepsSkipped);
                        return;
                    }
                }
            }
            Thread.Sleep(ms);
        }

        [HarmonyPatch(typeof(HeightmapBuilder), "BuildThread")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> BuildThreadTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo sleep = AccessTools.Method(typeof(Thread), nameof(Thread.Sleep), new System.Type[] { typeof(int) });
            MethodInfo idleSleep = AccessTools.Method(typeof(HeightmapQueueJump), nameof(IdleSleep));
            var il = new List<CodeInstruction>(instructions);
            FieldInfo readyField = AccessTools.Field(typeof(HeightmapBuilder), "m_ready");
            MethodInfo readyCap = AccessTools.Method(typeof(HeightmapQueueJump), nameof(ReadyTileCap));

            // The ready list's literal cap of 16 becomes the configured cap.
            int capHits = 0;
            // Matches ldfld m_ready, callvirt get_Count, load 16; starting at 2 keeps both
            // look-backs in range. The call returns the current config value each time, so a
            // changed cap applies without re-patching. MoveLabelsFrom keeps branches aimed at the
            // replaced instruction.
            for (int i = 2; i < il.Count; i++)
            {
                if (!il[i].LoadsConstant(16L)) continue;
                if (il[i - 1].opcode != OpCodes.Callvirt) continue;
                if (!(il[i - 1].operand is MethodInfo m) || m.Name != "get_Count") continue;
                if (!il[i - 2].LoadsField(readyField)) continue;
                il[i] = new CodeInstruction(OpCodes.Call, readyCap).MoveLabelsFrom(il[i]);
                capHits++;
            }
            if (capHits == 1)
                Plugin.Log.LogDebug($"[OblaLin] Terrain Ready Tile Cap: patched (the builder keeps {ReadyTileCap()} finished tile(s))");
            else
                Plugin.Log.LogInfo($"[OblaLin] Terrain Ready Tile Cap: found {capHits} ready-list cap(s) in HeightmapBuilder.BuildThread (expected 1); the game's own cap stays");

            // The builder's Sleep(10) becomes IdleSleep.
            var sleeps = new List<int>();
            for (int i = 1; i < il.Count; i++)
                if (il[i].Calls(sleep) && il[i - 1].LoadsConstant(10)) sleeps.Add(i);
            if (sleeps.Count != 1)
            {
                Plugin.Log.LogWarning($"[OblaLin] Urgent Terrain Tiles Build First: found {sleeps.Count} Sleep(10) call(s) " +
                    $"in HeightmapBuilder.BuildThread (expected 1); the builder keeps its vanilla pause (the queue order part still works)");
                return il;
            }
            il[sleeps[0]] = new CodeInstruction(OpCodes.Call, idleSleep).MoveLabelsFrom(il[sleeps[0]]);
            Plugin.Log.LogDebug("[OblaLin] Urgent Terrain Tiles Build First: builder pause patched (1 Sleep(10) in HeightmapBuilder.BuildThread)");
            return il;
        }
    }
}
