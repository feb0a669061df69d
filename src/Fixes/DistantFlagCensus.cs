/*
 * Finds saved objects whose distant flag disagrees with their prefab, counts them per prefab, and
 * can clear the flag. A Harmony postfix on ZNetScene.Awake creates one hidden, persistent Driver
 * object. The Driver's Update waits until this peer is the server and the world's object manager
 * and scene exist. It then walks ZDOMan.m_objectsBySector across frames, resuming from a saved
 * cursor and stopping each frame once roughly 2 ms are spent. When the walk ends, one summary line
 * is logged. The census runs again only for a new ZDOMan instance or after the game objects
 * disappear.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Finds saved ZDOs that carry the distant flag although their prefab is not distant. The
    /// game clears the flag only when such an object loads on its owner. Runs at world load on
    /// the host: counts them per prefab and reports; optionally clears the flag so the saved
    /// world no longer carries it. Repair is off by default because it rewrites the save.
    /// Self-contained (own scene driver, frame budget, Stopwatch).
    /// </summary>
    [HarmonyPatch]
    internal static class DistantFlagCensus
    {
        /// <summary>
        /// Read once when a walk starts, so toggling it mid-walk has no effect until the next
        /// census.
        /// </summary>
        internal static ConfigEntry<bool> Repair;
        /// <summary>
        /// Per-frame time limit for Step. The clock is checked only every 256 objects, so a frame
        /// can overrun by up to that many checks.
        /// </summary>
        private const double BudgetMs = 2.0;
        /// <summary>
        /// Set once and never cleared, so a later ZNetScene.Awake does not create a second driver.
        /// </summary>
        private static GameObject s_driver;

        internal static void Bind(ConfigFile c)
        {
            // Off by default: clearing the flag rewrites the saved world, so repair only on an
            // explicit opt-in; the census line below is always on and needs no action.
            Repair = c.Bind("Loading", "Repair Wrong Distant Flags", false,
                "At world load (host only), clear the 'distant' flag on saved objects whose prefab "
                + "is not distant (the game itself does this only when such an object loads on its "
                + "owner). It changes your saved world: read the census line in the log first. Off "
                + "= census only.");
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static void AfterSceneAwake()
        {
            if (s_driver != null) return;
            s_driver = new GameObject("FF DistantFlagCensus");
            // Keeps the driver alive across scene changes, so its state survives leaving and
            // re-entering a world.
            Object.DontDestroyOnLoad(s_driver);
            s_driver.hideFlags = HideFlags.HideAndDontSave;
            s_driver.AddComponent<Driver>();
        }

        private sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Per prefab hash: 1 means the prefab is distant, 0 means it is not, and -1 means no
            /// prefab or ZNetView was found.
            /// </summary>
            private readonly Dictionary<int, sbyte> _prefabDistant = new Dictionary<int, sbyte>();
            /// <summary>
            /// Count of wrongly flagged objects per prefab hash, used for the ranked report.
            /// </summary>
            private readonly Dictionary<int, int> _byPrefab = new Dictionary<int, int>();
            private Phase _phase = Phase.Wait;
            private ZDOMan _man;
            /// <summary>
            /// Cursor into the sector array and its list, kept between frames so each Step resumes
            /// where the last one stopped.
            /// </summary>
            private int _sector, _index;
            private bool _repair;
            /// <summary>
            /// Sum of Stopwatch ticks spent inside Step only; _start measures wall time from the
            /// first step to the end.
            /// </summary>
            private long _ticks;
            private int _frames, _scanned, _wrong, _fixed, _unresolved;
            private float _start;
            private enum Phase { Wait, Walk, Done }

            private void Update()
            {
                ZDOMan man = ZDOMan.instance;
                if (man == null || ZNet.instance == null || ZNetScene.instance == null)
                {
                    // If the world goes away, any partial walk and its counts are dropped.
                    if (_phase != Phase.Wait) Reset();
                    return;
                }
                if (_phase == Phase.Done)
                {
                    // A finished census stays idle for the same ZDOMan. A different instance means
                    // a new world, so state resets and the Wait branch below starts a new walk in
                    // this same frame.
                    if (!ReferenceEquals(man, _man)) Reset(); else return;
                }
                if (_phase == Phase.Wait)
                {
                    // Clients never scan, and the walk waits until the sector array exists.
                    if (!ZNet.instance.IsServer() || man.m_objectsBySector == null) return;
                    Reset();
                    _man = man;
                    _phase = Phase.Walk;
                    _repair = DistantFlagCensus.Repair != null && DistantFlagCensus.Repair.Value;
                    _start = Time.realtimeSinceStartup;
                }
                Step();
            }

            private void Reset()
            {
                _phase = Phase.Wait;
                _man = null;
                _sector = 0;
                _index = 0;
                _ticks = 0;
                _frames = 0;
                _scanned = 0;
                _wrong = 0;
                _fixed = 0;
                _unresolved = 0;
                _prefabDistant.Clear();
                _byPrefab.Clear();
            }

            private void Step()
            {
                long t0 = Stopwatch.GetTimestamp();
                // Converts the millisecond budget to Stopwatch ticks. For example, at a frequency
                // of 10,000,000 it gives 2.0 × 10,000,000 / 1000 = 20,000 ticks.
                long budget = (long)(BudgetMs * Stopwatch.Frequency / 1000.0);
                List<ZDO>[] sectors = _man.m_objectsBySector;
                int check = 0;
                while (_sector < sectors.Length)
                {
                    List<ZDO> list = sectors[_sector];
                    // A null or used-up list advances to the next sector. This path skips the
                    // budget check, so empty sectors cost no clock reads.
                    if (list == null || _index >= list.Count)
                    {
                        _sector++;
                        _index = 0;
                        continue;
                    }
                    // The index advances before the object is examined, so breaking out below
                    // leaves the cursor on the next unvisited object.
                    ZDO zdo = list[_index++];
                    if (zdo != null && zdo.Distant)
                    {
                        _scanned++;
                        int hash = zdo.GetPrefab();
                        sbyte pd = PrefabDistant(hash);
                        // Only a known, non-distant prefab counts as wrong. Unknown prefabs (-1)
                        // are tallied but never changed.
                        if (pd == 0)
                        {
                            _wrong++;
                            int c;
                            // When the hash is absent, TryGetValue leaves c at 0, so the first hit
                            // stores 1.
                            _byPrefab.TryGetValue(hash, out c);
                            _byPrefab[hash] = c + 1;
                            if (_repair)
                            {
                                zdo.SetDistant(false);
                                _fixed++;
                            }
                        }
                        else if (pd < 0) _unresolved++;
                    }
                    // The clock is read only when check reaches a multiple of 256 (e.g. 256 & 255
                    // == 0), which keeps Stopwatch calls rare.
                    if (((++check) & 255) == 0 && Stopwatch.GetTimestamp() - t0 >= budget) break;
                }
                _ticks += Stopwatch.GetTimestamp() - t0;
                _frames++;
                if (_sector >= sectors.Length) Finish();
            }

            private sbyte PrefabDistant(int hash)
            {
                sbyte v;
                if (_prefabDistant.TryGetValue(hash, out v)) return v;
                GameObject prefab = ZNetScene.instance.GetPrefab(hash);
                ZNetView nview = prefab != null ? prefab.GetComponent<ZNetView>() : null;
                // A missing prefab or a prefab without a ZNetView yields -1, and that result is
                // cached too.
                v = nview == null ? (sbyte)-1 : (sbyte)(nview.m_distant ? 1 : 0);
                _prefabDistant[hash] = v;
                return v;
            }

            private void Finish()
            {
                _phase = Phase.Done;
                double ms = _ticks * 1000.0 / Stopwatch.Frequency;
                // Report prefab names instead of raw hash values, most frequent first.
                List<KeyValuePair<int, int>> ranked = new List<KeyValuePair<int, int>>(_byPrefab);
                // Sorts descending by count. Prefabs with equal counts keep no guaranteed order.
                ranked.Sort(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b) { return b.Value.CompareTo(a.Value); });
                StringBuilder named = new StringBuilder();
                // At most 20 prefabs are named, while the total in the log still covers all of
                // them.
                for (int i = 0; i < ranked.Count && i < 20; i++)
                {
                    // Falls back to the raw hash when the scene no longer knows the prefab.
                    GameObject prefab = ZNetScene.instance.GetPrefab(ranked[i].Key);
                    named.Append(i == 0 ? " " : ", ")
                        .Append(prefab != null ? prefab.name : ranked[i].Key.ToString())
                        .Append(" x").Append(ranked[i].Value);
                }
                string action = _repair
                    ? string.Format("repaired {0} (flag cleared, as the game's own ZNetView.Awake does on the owner)", _fixed)
                    : "none changed ('Repair Wrong Distant Flags' is off)";
                Plugin.Log.LogInfo(string.Format(
                    "[OblaLin] [DistantFlags] {0} ZDO(s) carry a distant flag their prefab does not have:{1}; {2}; "
                    + "{3} distant ZDO(s) checked, {4} with an unknown prefab left alone; pass {5:0.0} ms over {6} frame(s) (budget {7:0.0} ms/frame, {8:0.0} s).",
                    _wrong, _wrong > 0 ? named.ToString() : " none", action, _scanned, _unresolved, ms, _frames, BudgetMs,
                    Time.realtimeSinceStartup - _start));
                // Only the per-prefab counts are released here. The prefab cache and totals stay
                // until the next Reset.
                _byPrefab.Clear();
            }
        }
    }
}
