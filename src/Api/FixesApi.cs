/*
 * Keeps three registries of per-owner tests that other mods supply: creature skips tested against
 * a Character, keep-alive areas tested against a world point, and create holds tested against a
 * ZDO. The Register methods refuse a missing owner or test. Otherwise they replace any earlier
 * entry of the same owner and append the new one, so each owner has at most one entry per list,
 * and the Unregister methods remove by owner. The internal SkippedBy, KeptAliveBy and HeldBy walk
 * a list in registration order and return the owner of the first test that answers true, or null.
 * A test that throws is removed on the spot and the walk goes on. Alongside, read-only properties
 * report the state of a few fixes, and HoldsInteriorObject forwards to DungeonInteriorHold.
 */
using OblaLin.Fixes;
using UnityEngine;

namespace OblaLin.Api
{
    /// Registry for other mods (notably VisualPerformanceOptimisations).
    public static class FixesApi
    {
        /// Bumped whenever the API changes, so a caller can check at runtime.
        public const int Version = 7;

        /// <summary>
        /// One registration: the owner name that replacement and removal match on, and its test.
        /// Area and Hold below have the same shape with a different argument type.
        /// </summary>
        private sealed class Skip
        {
            internal string Owner;
            internal System.Func<Character, bool> Test;
        }
        /// <summary>
        /// Kept in registration order, which decides whose owner a lookup reports when several
        /// tests match.
        /// </summary>
        private static readonly System.Collections.Generic.List<Skip> s_skips =
            new System.Collections.Generic.List<Skip>();
        private sealed class Area
        {
            internal string Owner;
            internal System.Func<UnityEngine.Vector3, bool> Test;
        }
        private static readonly System.Collections.Generic.List<Area> s_areas =
            new System.Collections.Generic.List<Area>();
        private sealed class Hold
        {
            internal string Owner;
            internal System.Func<ZDO, bool> Test;
        }
        private static readonly System.Collections.Generic.List<Hold> s_holds =
            new System.Collections.Generic.List<Hold>();

        /// <summary>
        /// Forwards to DungeonInteriorHold and does not consult the holds registered here.
        /// </summary>
        public static bool HoldsInteriorObject(ZDO zdo) => DungeonInteriorHold.HoldsInteriorObject(zdo);

        /// <summary>
        /// Public to read, but only code inside this assembly can set it.
        /// </summary>
        public static bool ParticleCullingActive { get; internal set; }

        /// The wanted state of the per-tile heightmap grouping — false when
        /// the option is not there to read.
        public static bool PiecesGroupedPerTileWanted =>
            OblaLin.Fixes.VpoMethods0171.HeightmapSubs != null
            && OblaLin.Fixes.VpoMethods0171.HeightmapSubs.Value;

        /// The per-tile grouping is attached and wanted right now.
        public static bool PiecesGroupedPerTileActive =>
            OblaLin.Fixes.PieceHeightmapGroups.Attached
            && OblaLin.Fixes.VpoMethods0171.HeightmapSubs != null
            && OblaLin.Fixes.VpoMethods0171.HeightmapSubs.Value;

        /// Creatures for which the test returns true are never throttled.
        /// A second registration by the same owner replaces the first.
        public static bool RegisterCreatureSkip(string owner, System.Func<Character, bool> keepFullSpeed)
        {
            // A null or empty owner is refused as well as a null test, because the owner is the
            // key every later replacement and removal matches on; the call returns false and the
            // list is unchanged.
            if (string.IsNullOrEmpty(owner) || keepFullSpeed == null)
            {
                Plugin.Log.LogWarning("[OblaLin] RegisterCreatureSkip refused: owner and keepFullSpeed are required");
                return false;
            }
            // Removing first makes a second registration a replacement. Register "A", then "A"
            // again: the list still holds one entry for "A", now at the end, so it is tested after
            // every other owner's.
            s_skips.RemoveAll(s => s.Owner == owner);
            s_skips.Add(new Skip { Owner = owner, Test = keepFullSpeed });
            Plugin.Log.LogInfo("[OblaLin] creature skip registered by " + owner + ": its creatures are never throttled (" + s_skips.Count + " skip(s))");
            return true;
        }

        public static bool UnregisterCreatureSkip(string owner)
        {
            // RemoveAll returns how many entries went; zero means the owner had nothing
            // registered, so false and no log. Because registration replaces, at most one entry
            // can match.
            if (s_skips.RemoveAll(s => s.Owner == owner) == 0) { return false; }
            Plugin.Log.LogInfo("[OblaLin] creature skip removed by " + owner + " (" + s_skips.Count + " left)");
            return true;
        }

        /// Points for which the test returns true are kept alive.
        public static bool RegisterAreaKeepAlive(string owner, System.Func<UnityEngine.Vector3, bool> keptAlive)
        {
            if (string.IsNullOrEmpty(owner) || keptAlive == null)
            {
                Plugin.Log.LogWarning("[OblaLin] RegisterAreaKeepAlive refused: owner and keptAlive are required");
                return false;
            }
            s_areas.RemoveAll(a => a.Owner == owner);
            s_areas.Add(new Area { Owner = owner, Test = keptAlive });
            Plugin.Log.LogInfo("[OblaLin] keep-alive area registered by " + owner + " (" + s_areas.Count + " in all)");
            return true;
        }

        public static bool UnregisterAreaKeepAlive(string owner)
        {
            // Same removal as the other Unregister methods but without a log line; true only when
            // an entry was removed.
            return s_areas.RemoveAll(a => a.Owner == owner) > 0;
        }

        /// <summary>
        /// Number of registered holds, readable only inside the assembly.
        /// </summary>
        internal static int CreateHoldCount => s_holds.Count;

        /// Objects for which the test returns true stay uncreated until the
        /// owner lets go.
        public static bool RegisterCreateHold(string owner, System.Func<ZDO, bool> holdUncreated)
        {
            if (string.IsNullOrEmpty(owner) || holdUncreated == null)
            {
                Plugin.Log.LogWarning("[OblaLin] RegisterCreateHold refused: owner and holdUncreated are required");
                return false;
            }
            s_holds.RemoveAll(h => h.Owner == owner);
            s_holds.Add(new Hold { Owner = owner, Test = holdUncreated });
            Plugin.Log.LogInfo("[OblaLin] create hold registered by " + owner + ": the objects it names stay uncreated until it lets go, 20 s at most each (" + s_holds.Count + " hold(s))");
            return true;
        }

        public static bool UnregisterCreateHold(string owner)
        {
            if (s_holds.RemoveAll(h => h.Owner == owner) == 0) { return false; }
            Plugin.Log.LogInfo("[OblaLin] create hold removed by " + owner + " (" + s_holds.Count + " left)");
            return true;
        }

        /// The owner of the first hold that names this object, or null.
        /// A hold whose test throws is dropped.
        internal static string HeldBy(ZDO zdo)
        {
            // An index loop rather than foreach, because a throwing test is removed mid-walk.
            // After RemoveAt(i), the decrement makes the next pass test the entry that slid into
            // slot i. With holds [A, B, C] and B throwing: B is removed at i = 1, i drops to 0,
            // then steps back to 1 and C is tested.
            for (int i = 0; i < s_holds.Count; i++)
            {
                try
                {
                    if (s_holds[i].Test(zdo)) { return s_holds[i].Owner; }
                }
                catch (System.Exception exc)
                {
                    Plugin.Log.LogWarning("[OblaLin] create hold of " + s_holds[i].Owner + " threw (" + exc.Message + "); dropped");
                    // The exception is not rethrown, so the caller just sees no match from this
                    // owner, which then holds nothing until it registers again.
                    s_holds.RemoveAt(i);
                    i--;
                }
            }
            // Reached when no test matched, including when the list is empty.
            return null;
        }

        /// <summary>
        /// Same walk as HeldBy over the keep-alive areas: the first owner whose test accepts the
        /// point, with any throwing test dropped.
        /// </summary>
        internal static string KeptAliveBy(UnityEngine.Vector3 point)
        {
            for (int i = 0; i < s_areas.Count; i++)
            {
                try
                {
                    if (s_areas[i].Test(point)) { return s_areas[i].Owner; }
                }
                catch (System.Exception exc)
                {
                    Plugin.Log.LogWarning("[OblaLin] keep-alive area of " + s_areas[i].Owner + " threw (" + exc.Message + "); dropped");
                    s_areas.RemoveAt(i);
                    i--;
                }
            }
            return null;
        }

        internal static string SkippedBy(Character c)
        {
            // A null creature returns before any test runs, so registered tests never receive
            // null.
            if (c == null) { return null; }
            for (int i = 0; i < s_skips.Count; i++)
            {
                try
                {
                    if (s_skips[i].Test(c)) { return s_skips[i].Owner; }
                }
                catch (System.Exception exc)
                {
                    Plugin.Log.LogWarning("[OblaLin] creature skip of " + s_skips[i].Owner + " threw (" + exc.Message + "); dropped");
                    s_skips.RemoveAt(i);
                    i--;
                }
            }
            return null;
        }
    }
}
