/*
 * Counts which code asks for terrain tile rebuilds by walking each request's stack, and logs a
 * summary through debug logging every ten seconds; a second class sets the time-skip step on
 * servers. Delayed Poke calls record their asker per tile, so a rebuild later run from the tile's
 * own update loop is credited to that asker. RegeneratePrefix sorts each built request into
 * sampled per-asker rows and unsampled same-tile repeats, and uses terrain revision stamps to tell
 * edits apart. The collision hooks hash heights and time RebuildCollisionMesh. Tick logs and
 * clears the window's tables, while per-tile state lasts until the tile is destroyed or the
 * setting changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace OblaLin.Moved
{
    // Counts which code path asks for Heightmap.Regenerate, with caller stacks captured on the calling thread.
    [HarmonyPatch]
    internal static class RegenerateCensus
    {
        /// <summary>
        /// Bound by InitConfig; Prepare refuses to patch while it is still null, and On reads it on
        /// every hooked call.
        /// </summary>
        internal static ConfigEntry<bool> ConfigEnabled = null!;
        /// <summary>
        /// One in this many built Regenerate calls is recorded into s_rows; Tick multiplies those
        /// counts back, so a row with Count 5 is reported as 20.
        /// </summary>
        private const int SampleEvery = 4;
        private const float ReportSeconds = 10f;
        /// <summary>
        /// Two builds of the same tile closer together than this, in real time, count as a repeat,
        /// and every repeat is recorded.
        /// </summary>
        private const float RepeatSeconds = 2f;
        /// <summary>
        /// Cap on tiles kept in s_heightHash; once it is reached, new tiles are still hashed and
        /// counted but not stored, while tiles already stored keep updating.
        /// </summary>
        private const int MaxHashes = 4096;
        /// <summary>
        /// Collision counters for the report; s_collisionTicks is in Stopwatch ticks, converted
        /// with Stopwatch.Frequency. Tick resets them only after logging them.
        /// </summary>
        private static int s_collisionBuilds;
        private static int s_collisionSame;
        private static long s_collisionTicks;
        private static int s_calls;
        /// <summary>
        /// Counts built calls to pick every SampleEvery-th one; Clear leaves it alone, so the
        /// sampling phase carries over a toggle.
        /// </summary>
        private static int s_seq;
        private static int s_skipped;
        /// <summary>
        /// Lets the "on" info line appear once per process; Clear does not reset it.
        /// </summary>
        private static bool s_infoLogged;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("14 - Diagnostics", "Regenerate Census", false, Cfg.Adv("Debug only: counts who asks for terrain tile rebuilds, one log line every 10 seconds (for testing)."));
            // Toggling either way drops all counters and per-tile maps, so a re-enable starts a
            // fresh window and Tick re-arms its timer.
            ConfigEnabled.SettingChanged += delegate { Clear(); };
            ConfigEnabled.SettingChanged += delegate
            {
                Plugin.Log.LogInfo("[OblaLin] Regenerate Census now " + (ConfigEnabled.Value ? "ON" : "OFF")
                    + ", applied live: counters cleared; "
                    + (ConfigEnabled.Value ? "counting from now (Debug lines every 10 s)" : "hooks return at once"));
            };
        }

        private sealed class Row
        {
            /// <summary>
            /// Count is every recorded build for one asker; Full and Paint split it by the tile's
            /// m_regenRequest at call time. Repeat, used only in s_repeats, counts repeats where
            /// the terrain revision changed since the previous build.
            /// </summary>
            public int Count, Full, Paint, Repeat;
        }

        // Everything returns at once unless both the census and debug logging are enabled.
        private static bool On => ConfigEnabled != null && ConfigEnabled.Value && LoggerOptions.DebugEnabled;

        private static void Clear()
        {
            // s_seq, s_infoLogged and the collision counters are not touched here.
            s_rows.Clear();
            s_repeats.Clear();
            s_queuedBy.Clear();
            s_pokedBy.Clear();
            s_pokeFrame.Clear();
            s_lastRegen.Clear();
            s_lastStamp.Clear();
            s_heightHash.Clear();
            s_calls = s_skipped = 0;
            s_nextReport = -1f;
        }

        /// <summary>
        /// Harmony's Prepare: returning false skips patching this class, so the hooks are applied
        /// only when InitConfig ran before patching.
        /// </summary>
        private static bool Prepare() => ConfigEnabled != null;

        // Skips our own frames and Harmony's, and reports the first frame left; the Heightmap method
        // the request came through is returned separately as path.
        private static string Caller(StackTrace st, out string path)
        {
            // path stays null when no Heightmap frame other than Regenerate is on the stack; Asker
            // turns that into "direct".
            path = null;
            for (int i = 0; i < st.FrameCount; i++)
            {
                // Frames without method info are skipped.
                MethodBase m = st.GetFrame(i)?.GetMethod();
                if (m == null)
                {
                    continue;
                }
                Type owner = m.DeclaringType;
                // Frames with no declaring type are dynamic methods, such as Harmony's patched
                // replacements, whose names carry the patched target, for example
                // "DMD<Heightmap::Poke>".
                if (owner == null)
                {
                    string dm = m.Name ?? "";
                    int at = dm.IndexOf("Heightmap::", StringComparison.Ordinal);
                    if (at >= 0 && path == null)
                    {
                        // 11 is the length of "Heightmap::"; for "DMD<Heightmap::Poke>" the rest
                        // is "Poke>", trimmed to "Poke". A Regenerate target leaves path unset, so
                        // the method that asked can still be found further down.
                        string inner = dm.Substring(at + 11).TrimEnd('>');
                        if (inner != "Regenerate")
                        {
                            path = inner;
                        }
                    }
                    else if (at < 0 && dm.StartsWith("DMD<", StringComparison.Ordinal))
                    {
                        // A patched method of another type is taken as the caller: "DMD<Foo::Bar>"
                        // is reported as "Foo.Bar (patched)". A Heightmap dynamic frame seen after
                        // path is set falls through and is skipped.
                        return dm.Substring(4).TrimEnd('>').Replace("::", ".") + " (patched)";
                    }
                    continue;
                }
                // Plain Heightmap frames are never the caller; the first one other than Regenerate
                // becomes path, with any "DMD<Heightmap::" prefix cut back to the method name.
                if (owner == typeof(Heightmap))
                {
                    string n = m.Name ?? "";
                    if (n.StartsWith("DMD<", StringComparison.Ordinal))
                    {
                        int at = n.IndexOf("::", StringComparison.Ordinal);
                        n = (at >= 0 ? n.Substring(at + 2) : n.Substring(4)).TrimEnd('>');
                    }
                    if (path == null && n != "Regenerate")
                    {
                        path = n;
                    }
                    continue;
                }
                // Only this class's own frames and the TerrainHooks wrapper that calls it are
                // skipped here, not other types in the assembly.
                if (owner.Assembly == typeof(RegenerateCensus).Assembly
                    && owner.Namespace != null
                    && (owner == typeof(RegenerateCensus) || owner.DeclaringType == typeof(Fixes.TerrainHooks)))
                {
                    continue;
                }
                // Harmony's own frames, matched by namespace prefix, are skipped as well.
                if (owner.FullName != null && owner.FullName.StartsWith("HarmonyLib", StringComparison.Ordinal))
                {
                    continue;
                }
                // The first frame left is the caller, given as type name, method name and the
                // declaring assembly's simple name in brackets.
                return owner.Name + "." + m.Name + " (" + owner.Assembly.GetName().Name + ")";
            }
            // Reached when every frame was skipped.
            return "(no caller frame)";
        }

        private static readonly Dictionary<string, Row> s_rows = new Dictionary<string, Row>();
        /// <summary>
        /// Last asker of a delayed Poke per tile; it is kept after use and replaced only by a later
        /// poke, by Clear or by the tile's destruction.
        /// </summary>
        private static readonly Dictionary<Heightmap, string> s_pokedBy = new Dictionary<Heightmap, string>();
        /// <summary>
        /// Frame number of each tile's last recorded poke, so a tile poked many times in one frame
        /// has its stack walked once.
        /// </summary>
        private static readonly Dictionary<Heightmap, int> s_pokeFrame = new Dictionary<Heightmap, int>();
        /// <summary>
        /// realtimeSinceStartup of each tile's last built Regenerate, for the repeat window.
        /// </summary>
        private static readonly Dictionary<Heightmap, float> s_lastRegen = new Dictionary<Heightmap, float>();
        /// <summary>
        /// Terrain data revision seen at each tile's last build; 0 when no terrain compiler covers
        /// it.
        /// </summary>
        private static readonly Dictionary<Heightmap, uint> s_lastStamp = new Dictionary<Heightmap, uint>();
        private static readonly Dictionary<string, Row> s_repeats = new Dictionary<string, Row>();

        // Requests skipped by an earlier prefix, by who asked for them.
        private static readonly Dictionary<Heightmap, string> s_queuedBy = new Dictionary<Heightmap, string>();

        // Hash of each tile's heights at its last collision rebuild.
        private static readonly Dictionary<Heightmap, ulong> s_heightHash = new Dictionary<Heightmap, ulong>();
        private static float s_nextReport = -1f;

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Poke))]
        [HarmonyPrefix]
        private static void PokePrefix(Heightmap __instance, int delayed)
        {
            // Only delayed pokes are recorded; a poke with delayed 0 returns at once.
            if (!On || __instance == null || delayed == 0)
            {
                return;
            }
            int frame = Time.frameCount;
            if (s_pokeFrame.TryGetValue(__instance, out int seen) && seen == frame)
            {
                return;
            }
            s_pokeFrame[__instance] = frame;
            try
            {
                // Skips this prefix's own frame, and false leaves out file and line info. A failed
                // walk is dropped, so the poke itself goes on.
                s_pokedBy[__instance] = Caller(new StackTrace(1, false), out _);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts each request. Every built call updates the per-tile repeat and stamp state, but
        /// only sampled calls and repeats walk the stack, so most calls skip the walk.
        /// </summary>
        internal static void RegeneratePrefix(Heightmap __instance, bool __runOriginal)
        {
            if (!On || __instance == null)
            {
                return;
            }
            // __runOriginal is Harmony's flag, false when an earlier prefix has already chosen to
            // skip the original; such requests are only counted, and their asker is queued.
            if (!__runOriginal)
            {
                s_skipped++;
                try
                {
                    // The asker is kept per tile, so a later build that serves this request can be
                    // credited to it.
                    s_queuedBy[__instance] = Asker(__instance, new StackTrace(1, false));
                }
                catch
                {
                }
                return;
            }
            s_calls++;
            try
            {
                float realNow = Time.realtimeSinceStartup;
                // Read before the original runs, so it shows the request being served.
                bool full = __instance.m_regenRequest == Heightmap.RegenRequest.Full;
                // Builds at 100.0 s and 101.5 s are 1.5 s apart, under RepeatSeconds, so the
                // second one is a repeat.
                bool repeat = s_lastRegen.TryGetValue(__instance, out float last) && realNow - last < RepeatSeconds;
                // Updated on every built call, sampled or not, so the repeat window always runs
                // from the tile's actual previous build.
                s_lastRegen[__instance] = realNow;
                uint stamp = Stamp(__instance);
                // The terrain data changed since this tile's previous rebuild.
                bool editBetween = s_lastStamp.TryGetValue(__instance, out uint was) && was != stamp;
                s_lastStamp[__instance] = stamp;
                // Pre-increment, so calls 4, 8, 12 and so on are recorded.
                bool record = ++s_seq % SampleEvery == 0;
                if (!record && !repeat)
                {
                    return;
                }
                string who = Asker(__instance, new StackTrace(1, false));
                // A build made directly from TerrainRebuildSpread's Drain or ForceAllPre relays an
                // earlier queued request. The text up to the " (" assembly suffix is kept and the
                // queued asker is appended in brackets, or "asker not seen" when none was queued.
                if (who.StartsWith("direct <- TerrainRebuildSpread.Drain", StringComparison.Ordinal)
                    || who.StartsWith("direct <- TerrainRebuildSpread.ForceAllPre", StringComparison.Ordinal))
                {
                    string relayed = who.Substring(0, who.IndexOf(" (", StringComparison.Ordinal) < 0
                        ? who.Length : who.IndexOf(" (", StringComparison.Ordinal));
                    who = relayed + " for [" + (s_queuedBy.TryGetValue(__instance, out string queuedHere)
                        ? queuedHere : "asker not seen") + "]";
                }
                // The queued entry is used up here; unsampled calls that are not repeats return
                // earlier and leave it for a later build.
                s_queuedBy.Remove(__instance);
                if (record)
                {
                    if (!s_rows.TryGetValue(who, out Row row))
                    {
                        s_rows[who] = row = new Row();
                    }
                    row.Count++;
                    if (full)
                    {
                        row.Full++;
                    }
                    else
                    {
                        row.Paint++;
                    }
                }
                // Repeats go to a separate table that is not scaled, one entry per occurrence.
                if (repeat)
                {
                    if (!s_repeats.TryGetValue(who, out Row row))
                    {
                        s_repeats[who] = row = new Row();
                    }
                    row.Count++;
                    if (full)
                    {
                        row.Full++;
                    }
                    else
                    {
                        row.Paint++;
                    }
                    // Separates repeats that follow a real terrain edit from rebuilds with no new
                    // data.
                    if (editBetween)
                    {
                        row.Repeat++;
                    }
                }
                if (!s_infoLogged)
                {
                    s_infoLogged = true;
                    LoggerOptions.LogInfo("[RegenCensus] on: counting terrain tile rebuilds by requester (1 in 4 sampled, every same-tile repeat)");
                }
            }
            catch (Exception e)
            {
                // A failed sample is logged and dropped; the rebuild itself goes on.
                LoggerOptions.LogDebug("[RegenCensus] sample failed: " + e.Message);
            }
        }

        private static string Asker(Heightmap hm, StackTrace st)
        {
            // The result has the form "path <- caller", where path is the Heightmap method the
            // request came through, or "direct" when Regenerate was reached straight from outside
            // Heightmap.
            string who = Caller(st, out string path);
            if (path == null)
            {
                path = "direct";
            }
            // On these three paths the tile rebuilds from its own update loop or a force-all, so
            // the stack shows only that loop; the loop is kept in brackets after the recorded
            // poker.
            if (path == "LateUpdate" || path == "CustomLateUpdate" || path == "ForceGenerateAll")
            {
                // Queued requests are attributed to whoever poked the tile.
                if (s_pokedBy.TryGetValue(hm, out string poke))
                {
                    who = poke + " (via " + who + ")";
                }
            }
            return path + " <- " + who;
        }

        private static uint Stamp(Heightmap hm)
        {
            // The terrain compiler covering the tile's position; its data revision is the edit
            // stamp.
            TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
            return tc != null ? tc.m_lastDataRevision : 0;
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildCollisionMesh))]
        [HarmonyPrefix]
        private static void CollisionPrefix(Heightmap __instance, out long __state)
        {
            // Taken first, so the postfix has a start time even when hashing is skipped.
            __state = Stopwatch.GetTimestamp();
            List<float> heights;
            if (!On || __instance == null || (heights = __instance.m_heights) == null || heights.Count == 0)
            {
                return;
            }
            // 64-bit FNV-1a offset basis and prime, folded over each height's 32-bit float bit
            // pattern rather than byte by byte; an equal hash means the heights match the tile's
            // last build.
            ulong h = 14695981039346656037u;
            for (int i = 0; i < heights.Count; i++)
            {
                h ^= (uint)BitConverter.ToInt32(BitConverter.GetBytes(heights[i]), 0);
                h *= 1099511628211u;
            }
            s_collisionBuilds++;
            // Compared with the stored hash before it is overwritten below.
            if (s_heightHash.TryGetValue(__instance, out ulong last) && last == h)
            {
                s_collisionSame++;
            }
            if (s_heightHash.Count < MaxHashes || s_heightHash.ContainsKey(__instance))
            {
                s_heightHash[__instance] = h;
            }
            // Taken again after hashing, so the postfix times only RebuildCollisionMesh itself.
            __state = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildCollisionMesh))]
        [HarmonyPostfix]
        private static void CollisionPostfix(long __state)
        {
            if (On)
            {
                // Elapsed Stopwatch ticks since the prefix's last timestamp, summed until Tick
                // logs them.
                s_collisionTicks += Stopwatch.GetTimestamp() - __state;
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.OnDestroy))]
        [HarmonyPrefix]
        private static void OnDestroyPrefix(Heightmap __instance)
        {
            if (__instance != null)
            {
                // The height hash is dropped even while the census is off, so a destroyed tile
                // never holds one of the MaxHashes slots.
                s_heightHash.Remove(__instance);
            }
            // The other maps are touched only when one of them holds something; after Clear this
            // returns at once.
            if (__instance == null || s_pokedBy.Count + s_lastRegen.Count + s_pokeFrame.Count + s_lastStamp.Count + s_queuedBy.Count == 0)
            {
                return;
            }
            s_pokedBy.Remove(__instance);
            s_pokeFrame.Remove(__instance);
            s_lastRegen.Remove(__instance);
            s_lastStamp.Remove(__instance);
            s_queuedBy.Remove(__instance);
        }

        internal static void Tick()
        {
            if (!On)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            // The first call after start or Clear only arms the timer, so the first report covers
            // a full window.
            if (s_nextReport < 0f)
            {
                s_nextReport = now + ReportSeconds;
                return;
            }
            if (now < s_nextReport)
            {
                return;
            }
            s_nextReport = now + ReportSeconds;
            if (s_collisionBuilds > 0)
            {
                LoggerOptions.LogDebug($"[RegenCensus] 10 s: {s_collisionBuilds} collision rebuild(s), "
                    + $"{s_collisionSame} with heights identical to that live tile's last build, "
                    + $"{s_collisionTicks * 1000d / Stopwatch.Frequency:0.0} ms total in RebuildCollisionMesh");
                s_collisionBuilds = s_collisionSame = 0;
                s_collisionTicks = 0;
            }
            if (s_calls > 0 || s_skipped > 0)
            {
                // Top 8 askers by sampled count, each count scaled by SampleEvery, with the full
                // and paint split.
                var top = s_rows.OrderByDescending(kv => kv.Value.Count).Take(8)
                    .Select(kv => $"{kv.Key} {kv.Value.Count * SampleEvery} (full {kv.Value.Full * SampleEvery} / paint {kv.Value.Paint * SampleEvery})");
                LoggerOptions.LogDebug($"[RegenCensus] 10 s: {s_calls} regenerates built, {s_skipped} queued by an earlier prefix and not built "
                    + $"(sampled 1/{SampleEvery}, counts x{SampleEvery}): {string.Join(" | ", top)}");
                // Totals over all repeat rows; afterEdit comes from Row.Repeat, so again minus
                // afterEdit is the repeats with no terrain change.
                int again = 0, afterEdit = 0;
                foreach (Row row in s_repeats.Values)
                {
                    again += row.Count;
                    afterEdit += row.Repeat;
                }
                var repTop = s_repeats.OrderByDescending(kv => kv.Value.Count).Take(6)
                    .Select(kv => $"{kv.Key} {kv.Value.Count} (edit between {kv.Value.Repeat}, no edit {kv.Value.Count - kv.Value.Repeat}; full {kv.Value.Full} / paint {kv.Value.Paint})");
                LoggerOptions.LogDebug($"[RegenCensus] 10 s: same tile rebuilt again within {RepeatSeconds:F0} s (every call, not sampled): {again}, "
                    + $"{afterEdit} after a real terrain edit, {again - afterEdit} with no edit" + (again > 0 ? ": " + string.Join(" | ", repTop) : ""));
            }
            // Per-window tables and call counts are cleared at each report; per-tile maps stay, so
            // repeats and stamps span windows.
            s_rows.Clear();
            s_repeats.Clear();
            s_calls = s_skipped = 0;
        }
    }

    // On a server, time skipping is driven by the real time between calls instead of the frame delta.
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.UpdateTimeSkip))]
    public static class SleepTimeSkipFix
    {
        private const double NotSkipping = -1.0;
        /// <summary>
        /// Real time of the last adjusted call, or -1 when the previous call was not part of a
        /// server time skip.
        /// </summary>
        private static double s_previousCallRealtime = NotSkipping;

        [HarmonyPrefix]
        public static void Prefix(EnvMan __instance, ref float dt)
        {
            // Any call outside a server time skip with the setting on resets the chain, so the
            // next skip starts fresh.
            if (!(MovedFromFgn.FixSlowSleep?.Value ?? false)
                || ZNet.instance == null || !ZNet.instance.IsServer() || !__instance.IsTimeSkipping())
            {
                s_previousCallRealtime = NotSkipping;
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // The first call of a skip keeps the frame's dt; later calls use the real gap, so
            // calls at 50.0 s and 50.25 s pass dt 0.25.
            if (s_previousCallRealtime != NotSkipping)
            {
                dt = (float)(now - s_previousCallRealtime);
            }
            s_previousCallRealtime = now;
        }
    }
}
