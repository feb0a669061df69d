/*
 * Keeps a small text key file beside a cache data file so a later run can tell whether the cache
 * still belongs to the same identity and still has the byte length it had when the key was
 * written. Write stores the identity together with the data file's current size. Matches rebuilds
 * that string and compares it, and logs why a check fails. Write must run after the data file is
 * complete, because the size it stores is the size Matches will expect.
 */
using System;
using System.IO;

namespace OblaLin.Fixes;

internal static class DiskCacheKey
{
    /// <summary>
    /// The key is the identity, then "|size=", then the length. For example, identity "w1" with
    /// 1024 bytes gives "w1|size=1024".
    /// </summary>
    private static string Of(string identity, long size)
    {
        return identity + "|size=" + size.ToString();
    }

    /// <summary>
    /// Returns -1 for a missing file and also for any exception, so callers treat an unreadable
    /// file and an absent one the same way.
    /// </summary>
    private static long SizeOf(string dataPath)
    {
        try
        {
            var info = new FileInfo(dataPath);
            return info.Exists ? info.Length : -1L;
        }
        catch (Exception)
        {
            return -1L;
        }
    }

    /// <summary>
    /// Returns false without writing when the data file is missing or any I/O step throws; any key
    /// file already there is left as it was.
    /// </summary>
    internal static bool Write(string keyPath, string dataPath, string identity)
    {
        try
        {
            var size = SizeOf(dataPath);
            if (size < 0L)
                return false;
            File.WriteAllText(keyPath, Of(identity, size));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Any false result means the caller should rebuild; tag only labels the log lines.
    /// </summary>
    internal static bool Matches(string keyPath, string dataPath, string identity, string tag)
    {
        try
        {
            if (!File.Exists(keyPath))
            {
                Plugin.Log.LogDebug("[OblaLin] [" + tag + "] cache check: no key file, rebuilding");
                return false;
            }
            var size = SizeOf(dataPath);
            if (size < 0L)
            {
                Plugin.Log.LogDebug("[OblaLin] [" + tag + "] cache check: no data file, rebuilding");
                return false;
            }
            var stored = File.ReadAllText(keyPath);
            var expected = Of(identity, size);
            if (stored == expected)
            {
                Plugin.Log.LogDebug(string.Format("[OblaLin] [{0}] cache check passed (identity, format, {1} bytes)", tag, size));
                return true;
            }
            // A stored key that still starts with the identity and "|" can differ only in its size
            // part, which is how the two failure reasons are told apart.
            var reason = !stored.StartsWith(identity + "|", StringComparison.Ordinal)
                ? "world, game build or cache format changed"
                : "file size differs from when it was written (cut short or replaced)";
            Plugin.Log.LogDebug("[OblaLin] [" + tag + "] cache check failed (" + reason + "), rebuilding");
            return false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("[OblaLin] [" + tag + "] cache check failed (" + e.GetType().Name + "), rebuilding");
            return false;
        }
    }
}
