/*
 * Redirects plain AssetBundle file loads from the plugins directory to recompressed copies, and
 * builds those copies later. Harmony prefixes on LoadFromFile and LoadFromFileAsync call Redirect,
 * which records each plugin path in s_seen and returns an indexed copy only while the source's
 * size and write ticks still match. Synchronous loads are timed to fill s_lastUncachedMs and the
 * saving estimate. When the menu starts, BuildCopies recompresses the seen LZMA bundles into the
 * cache, then Trim evicts by LastUsed and SaveIndex rewrites index.txt. EnsureReady sets the paths
 * and loads the index before any lookup, and s_lock guards the shared collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Keeps an LZ4 copy of mods' LZMA asset bundles in the BepInEx cache directory and hands it out in place of the original while the original's size and write time are unchanged. The copies are made in the background once the main menu is up and used from the next launch.
    /// </summary>
    internal static class StartupBundleCache
    {
        /// <summary>
        /// Read through On in each patch's Prepare, so its value when the patches are applied
        /// decides whether they are applied at all.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Megabytes, which Trim converts to bytes; Bind limits it to 64 through 65536.
        /// </summary>
        internal static ConfigEntry<int> MaxMb;

        /// <summary>
        /// Set once by EnsureReady; s_pluginsDir ends with a separator, so the prefix test in
        /// Redirect does not match a sibling folder such as plugins2.
        /// </summary>
        private static string s_dir, s_indexPath, s_pluginsDir;
        private static readonly object s_lock = new object();
        /// <summary>
        /// Keyed by the source bundle's full path, ignoring case; holds copies from earlier
        /// launches plus those BuildCopies adds.
        /// </summary>
        private static readonly Dictionary<string, Item> s_index = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plugin bundle paths loaded this launch, in first-seen order; s_seenSet keeps duplicates
        /// out, and BuildCopies works through this list.
        /// </summary>
        private static readonly List<string> s_seen = new List<string>();
        private static readonly HashSet<string> s_seenSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Duration of the latest synchronous load that read the mod's own file, per full path;
        /// BuildCopies stores it in the new Item.
        /// </summary>
        private static readonly Dictionary<string, double> s_lastUncachedMs = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// s_dirty marks index changes SaveIndex has not written yet; s_started keeps MenuUp to one
        /// run.
        /// </summary>
        private static bool s_ready, s_dirty, s_started;
        /// <summary>
        /// Totals that MenuUp logs: cached loads timed, their summed milliseconds and the estimated
        /// milliseconds saved.
        /// </summary>
        private static int s_used, s_dropped;
        private static double s_usedMs, s_estSavedMs;

        /// <summary>
        /// Source is the bundle's full path and Copy the copy's full path. Size and Ticks hold the
        /// source's length and UTC write time when copied. LastUsed holds the UTC ticks Trim sorts
        /// by, and UncachedMs the timed uncached load, or 0.
        /// </summary>
        private sealed class Item
        {
            internal string Source, Copy;
            internal long Size, Ticks, LastUsed;
            internal double UncachedMs;
        }

        /// <summary>
        /// Patches are skipped when the option is off or ValPerfPatcher.StandDown returns true for
        /// this feature.
        /// </summary>
        private static bool On => Enabled != null && Enabled.Value && !ValPerfPatcher.StandDown("Cache Mod Asset Bundles As LZ4", "Mod asset bundles: keep a fast-loading copy");

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Startup", "Cache Mod Asset Bundles As LZ4", true, new ConfigDescription("Keeps a faster-loading copy of mods' asset bundles on disk and uses it on the next launch while the mod's file is unchanged.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            MaxMb = cfg.Bind("Startup", "Bundle Cache Max MB", 2048, new ConfigDescription("Largest total size of the bundle cache on disk; the oldest-used copies are removed first.", new AcceptableValueRange<int>(64, 65536), new ConfigurationManagerAttributes { IsAdvanced = true }));
        }

        private static void EnsureReady()
        {
            // The flag is set before any work, so a failed index read is not retried; the index
            // then starts empty.
            if (s_ready) return;
            s_ready = true;
            s_pluginsDir = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            s_dir = Path.Combine(Path.Combine(Paths.CachePath, "OblaLin"), "bundles");
            s_indexPath = Path.Combine(s_dir, "index.txt");
            try
            {
                Directory.CreateDirectory(s_dir);
                if (File.Exists(s_indexPath))
                    foreach (var line in File.ReadAllLines(s_indexPath))
                    {
                        // Six tab-separated fields: source path, copy file name, size, write
                        // ticks, last-used ticks, uncached milliseconds; shorter lines or bad
                        // integers are skipped.
                        var p = line.Split('\t');
                        if (p.Length >= 6)
                        {
                            // Only the copy's file name is stored, so it is joined back onto
                            // s_dir.
                            var it = new Item { Source = p[0], Copy = Path.Combine(s_dir, p[1]) };
                            if (long.TryParse(p[2], out it.Size) && long.TryParse(p[3], out it.Ticks) && long.TryParse(p[4], out it.LastUsed))
                            {
                                // A bad or missing timing leaves UncachedMs at 0, which TimeEnd
                                // treats as unknown.
                                double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out it.UncachedMs);
                                // A repeated source line replaces the earlier one.
                                s_index[it.Source] = it;
                            }
                        }
                    }
            }
            catch (Exception e) { Plugin.Log.LogDebug("[Startup] bundle cache index not read: " + e.Message); }
        }

        /// <summary>The cached copy of a plugin bundle when the bundle's size and write time still match, null otherwise.</summary>
        private static string Redirect(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception) { return null; }
            EnsureReady();
            // Bundles outside the plugins directory are neither recorded nor redirected.
            if (!full.StartsWith(s_pluginsDir, StringComparison.OrdinalIgnoreCase)) return null;
            lock (s_lock)
                if (s_seenSet.Add(full)) s_seen.Add(full);
            Item it;
            lock (s_lock)
                if (!s_index.TryGetValue(full, out it)) return null;
            try
            {
                var fi = new FileInfo(full);
                // Any mismatch drops the entry, including when only the copy file went missing.
                if (fi.Exists && fi.Length == it.Size && fi.LastWriteTimeUtc.Ticks == it.Ticks && File.Exists(it.Copy))
                {
                    // Refreshing LastUsed moves this copy to the back of Trim's eviction order,
                    // and s_dirty gets it persisted.
                    it.LastUsed = DateTime.UtcNow.Ticks;
                    s_dirty = true;
                    return it.Copy;
                }
                Drop(it, "the mod's file changed");
            }
            catch (Exception) { }
            return null;
        }

        private static void Drop(Item it, string why)
        {
            // The entry is removed even if deleting the copy fails, and s_dirty makes the next
            // SaveIndex forget it.
            lock (s_lock) s_index.Remove(it.Source);
            try { if (File.Exists(it.Copy)) File.Delete(it.Copy); }
            catch (Exception) { }
            s_dropped++;
            s_dirty = true;
            Plugin.Log.LogDebug("[Startup] bundle cache: dropped the copy of " + Path.GetFileName(it.Source) + " (" + why + "); the mod's own file loads");
        }

        // Only loads without a crc check and without an offset are redirected.
        private static bool Plain(uint crc, ulong offset) { return crc == 0 && offset == 0; }

        /// <summary>The timing state is -1 when the path was redirected to a copy, otherwise the load's start timestamp.</summary>
        private static void Before(ref string path, out long state)
        {
            // 0 means neither redirected nor timed; Stopwatch timestamps are above 0, so After can
            // tell the three states apart.
            state = 0;
            var c = Redirect(path);
            if (c != null) { path = c; state = -1; return; }
            state = Stopwatch.GetTimestamp();
        }

        private static void After(string path, long start)
        {
            // Redirected loads are timed by TimeEnd instead; state 0 from a skipped load records
            // nothing.
            if (start == -1) return;
            if (start > 0)
            {
                // Ticks to milliseconds: at a frequency of 10,000,000, 5,000,000 elapsed ticks
                // give 500 ms.
                double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                // Only the latest time per bundle is kept, under the full path that BuildCopies
                // looks up.
                lock (s_lock) s_lastUncachedMs[Path.GetFullPath(path)] = ms;
            }
        }

        /// <summary>
        /// Per thread, so loads on different threads keep separate start times; TimeEnd resets it
        /// to 0.
        /// </summary>
        [ThreadStatic] private static long t_cachedStart;
        private static void TimeStart(long state) { if (state == -1) t_cachedStart = Stopwatch.GetTimestamp(); }
        private static void TimeEnd(string copyPath, long state)
        {
            if (state != -1 || t_cachedStart == 0) return;
            double ms = (Stopwatch.GetTimestamp() - t_cachedStart) * 1000.0 / Stopwatch.Frequency;
            t_cachedStart = 0;
            s_used++;
            s_usedMs += ms;
            // Matched by copy path, since the postfix receives the path the prefix rewrote; this
            // scans the whole index.
            lock (s_lock)
                foreach (var it in s_index.Values)
                    if (string.Equals(it.Copy, copyPath, StringComparison.OrdinalIgnoreCase))
                    { if (it.UncachedMs > 0) s_estSavedMs += Math.Max(0, it.UncachedMs - ms); break; }
        }

        /// <summary>Makes LZ4 copies of this session's LZMA bundles that have none yet, one at a time through a low-priority background recompress.</summary>
        private static IEnumerator BuildCopies()
        {
            List<string> todo;
            // A snapshot, because loads during the coroutine can still add to s_seen.
            lock (s_lock) todo = new List<string>(s_seen);
            int made = 0;
            foreach (var src in todo)
            {
                Item have;
                lock (s_lock) s_index.TryGetValue(src, out have);
                // Already indexed paths are skipped, whether or not their copy is still current.
                if (have != null) continue;
                FileInfo fi;
                try
                {
                    fi = new FileInfo(src);
                    // Files whose header is not the expected compression are skipped; short or
                    // unreadable files throw and are skipped too.
                    if (!fi.Exists || !IsLzma(src)) continue;
                }
                catch (Exception) { continue; }
                // Named by an absolute-path hash, so two mods that ship the same file name never share or overwrite a copy.
                string final = Path.Combine(s_dir, Hex(src) + ".lz4bundle");
                // Written under a temporary name, so a half-made copy never sits at the name the
                // index points to.
                string temp = final + ".tmp";
                var sw = Stopwatch.StartNew();
                var op = AssetBundle.RecompressAssetBundleAsync(src, temp, BuildCompression.LZ4Runtime, 0, ThreadPriority.Low);
                while (!op.isDone) yield return null;
                sw.Stop();
                if (!op.success)
                {
                    Plugin.Log.LogDebug("[Startup] bundle cache: could not make a copy of " + Path.GetFileName(src) + " (" + op.result + ": " + op.humanReadableResult + "); it keeps loading from the mod's file");
                    try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
                    continue;
                }
                try
                {
                    var now = new FileInfo(src);
                    // FileInfo read its values before the recompress, so a source changed
                    // meanwhile is caught and the copy discarded instead of indexed with stale
                    // size and time.
                    if (now.Length != fi.Length || now.LastWriteTimeUtc != fi.LastWriteTimeUtc) { File.Delete(temp); continue; }
                    // File.Move fails when the target exists, so a leftover copy at the final name
                    // is removed first.
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(temp, final);
                    double unc;
                    // Zero when no uncached synchronous load of this path was timed this launch.
                    lock (s_lock) s_lastUncachedMs.TryGetValue(src, out unc);
                    lock (s_lock) s_index[src] = new Item { Source = src, Copy = final, Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks, LastUsed = DateTime.UtcNow.Ticks, UncachedMs = unc };
                    s_dirty = true;
                    made++;
                    // Saved after each copy so finished work is kept if the session ends mid-loop.
                    SaveIndex();
                    Plugin.Log.LogDebug("[Startup] bundle cache: made an LZ4 copy of " + Path.GetFileName(src) + " in " + sw.Elapsed.TotalSeconds.ToString("F1") + " s (used from the next launch)");
                }
                catch (Exception e) { Plugin.Log.LogDebug("[Startup] bundle cache: copy of " + Path.GetFileName(src) + " not kept: " + e.Message); }
            }
            // New copies carry the current time as LastUsed, so older entries are evicted before
            // them.
            Trim();
            SaveIndex();
            if (made > 0) Plugin.Log.LogDebug("[Startup] bundle cache: " + made + " new copy(ies) this session");
        }

        private static bool IsLzma(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var br = new BinaryReader(fs, Encoding.ASCII))
            {
                // Anything not starting with the zero-terminated signature UnityFS is rejected.
                if (ReadZ(br) != "UnityFS") return false;
                // Skips a 4-byte field, two zero-terminated strings and 16 more bytes to reach the
                // 4-byte flags word.
                br.ReadBytes(4);
                ReadZ(br);
                ReadZ(br);
                br.ReadBytes(16);
                var fl = br.ReadBytes(4);
                // Assembled big-endian; only the low six bits are compared with 1.
                int flags = (fl[0] << 24) | (fl[1] << 16) | (fl[2] << 8) | fl[3];
                return (flags & 0x3F) == 1;
            }
        }

        private static string ReadZ(BinaryReader br)
        {
            var sb = new StringBuilder();
            // At most 64 bytes are read, so a longer string is cut short; ReadByte throws at end
            // of file, which callers catch.
            for (int i = 0; i < 64; i++)
            {
                byte b = br.ReadByte();
                if (b == 0) break;
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>A stable 16-hex-digit name for an absolute path, so the copies in the cache directory do not collide across mods.</summary>
        private static string Hex(string s)
        {
            ulong h = 1469598103934665603UL;
            // Each lower-cased character is XORed in and the value multiplied with wrap-around, so
            // paths differing only in case share a name, matching the case-insensitive index.
            foreach (char c in s.ToLowerInvariant()) { h ^= c; h *= 1099511628211UL; }
            // Zero-padded lowercase hex, always 16 digits.
            return h.ToString("x16");
        }

        /// <summary>Removes the least-recently-used copies once the cache is past its size cap.</summary>
        private static void Trim()
        {
            // Cast to long first: at the default 2048, 2048*1024*1024 is 2,147,483,648, one past
            // the largest int.
            long cap = (long)MaxMb.Value * 1024 * 1024;
            long total = 0;
            var all = new List<Item>();
            lock (s_lock) all.AddRange(s_index.Values);
            // Copies that cannot be read count as 0 bytes.
            foreach (var it in all) { try { total += new FileInfo(it.Copy).Length; } catch (Exception) { } }
            // Oldest LastUsed first; dropping stops once the total is at or under the cap.
            all.Sort((a, b) => a.LastUsed.CompareTo(b.LastUsed));
            foreach (var it in all)
            {
                if (total <= cap) return;
                long sz = 0;
                try { sz = new FileInfo(it.Copy).Length; } catch (Exception) { }
                Drop(it, "the cache is over its size cap");
                total -= sz;
            }
        }

        private static void SaveIndex()
        {
            // On a failed write s_dirty stays set, so a later call retries.
            if (!s_dirty) return;
            try
            {
                var sb = new StringBuilder();
                lock (s_lock)
                    foreach (var it in s_index.Values)
                        sb.Append(it.Source).Append('\t').Append(Path.GetFileName(it.Copy)).Append('\t').Append(it.Size).Append('\t').Append(it.Ticks).Append('\t').Append(it.LastUsed).Append('\t').Append(it.UncachedMs.ToString("F1", CultureInfo.InvariantCulture)).Append('\n');
                // Written to a temp file and moved into place, so a stopped write never leaves a
                // half-written index.
                File.WriteAllText(s_indexPath + ".tmp", sb.ToString());
                if (File.Exists(s_indexPath)) File.Delete(s_indexPath);
                File.Move(s_indexPath + ".tmp", s_indexPath);
                s_dirty = false;
            }
            catch (Exception e) { Plugin.Log.LogDebug("[Startup] bundle cache index not written: " + e.Message); }
        }

        // Plain loads from a file are sent to the cached copy; the synchronous ones also time the load.
        [HarmonyPatch(typeof(AssetBundle), "LoadFromFile", new Type[] { typeof(string) })]
        private static class Sync1
        {
            // With the feature off at patch time, Harmony skips this patch.
            static bool Prepare() { return On; }
            static void Prefix(ref string path, out long __state) { Before(ref path, out __state); TimeStart(__state); }
            static void Postfix(string path, long __state) { After(path, __state); TimeEnd(path, __state); }
        }
        [HarmonyPatch(typeof(AssetBundle), "LoadFromFile", new Type[] { typeof(string), typeof(uint) })]
        private static class Sync2
        {
            static bool Prepare() { return On; }
            // Loads with a crc or offset keep their path and a state of 0, which the postfix
            // ignores.
            static void Prefix(ref string path, uint crc, out long __state) { __state = 0; if (Plain(crc, 0)) { Before(ref path, out __state); TimeStart(__state); } }
            static void Postfix(string path, long __state) { After(path, __state); TimeEnd(path, __state); }
        }
        [HarmonyPatch(typeof(AssetBundle), "LoadFromFile", new Type[] { typeof(string), typeof(uint), typeof(ulong) })]
        private static class Sync3
        {
            static bool Prepare() { return On; }
            static void Prefix(ref string path, uint crc, ulong offset, out long __state) { __state = 0; if (Plain(crc, offset)) { Before(ref path, out __state); TimeStart(__state); } }
            static void Postfix(string path, long __state) { After(path, __state); TimeEnd(path, __state); }
        }
        // Asynchronous loads only get the cached path; they are not timed.
        [HarmonyPatch(typeof(AssetBundle), "LoadFromFileAsync", new Type[] { typeof(string) })]
        private static class Async1 { static bool Prepare() { return On; } static void Prefix(ref string path) { Before(ref path, out _); } }
        [HarmonyPatch(typeof(AssetBundle), "LoadFromFileAsync", new Type[] { typeof(string), typeof(uint) })]
        private static class Async2 { static bool Prepare() { return On; } static void Prefix(ref string path, uint crc) { if (Plain(crc, 0)) Before(ref path, out _); } }
        [HarmonyPatch(typeof(AssetBundle), "LoadFromFileAsync", new Type[] { typeof(string), typeof(uint), typeof(ulong) })]
        private static class Async3
        {
            static bool Prepare() { return On; }
            static void Prefix(ref string path, uint crc, ulong offset) { if (Plain(crc, offset)) Before(ref path, out _); }
        }

        /// <summary>Once the main menu starts, logs this launch's cache use and starts making the copies in the background.</summary>
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class MenuUp
        {
            static bool Prepare() { return On; }
            static void Postfix(FejdStartup __instance)
            {
                // Only the first menu start this launch logs and builds copies.
                if (s_started) return;
                s_started = true;
                Plugin.Log.LogDebug("[Startup] bundle cache: " + s_used + " cached load(s) this launch in " + s_usedMs.ToString("F0") + " ms, about " + (s_estSavedMs / 1000.0).ToString("F2") + " s saved against their last uncached loads; " + s_dropped + " stale copy(ies) dropped");
                // Runs on the menu object, so Unity stops it if that object is destroyed; unmade
                // copies can be made in a later launch.
                __instance.StartCoroutine(BuildCopies());
            }
        }
    }
}
