/*
 * Keeps a count of distant objects for every world sector so that, on a client joined to a server,
 * the distant-object search can pass over a sector holding none instead of reading its whole list.
 * Rebuild fills the counts from the world's per-sector lists when the network starts and after
 * chunks load; the sector add/remove hooks and the Distant setter keep them current between
 * rebuilds. The search prefix reads them through DistantCount and records each sector it passes
 * over, or cannot count, in a small ring. An audit on ZDOMan.Update recounts a moving slice of
 * sectors plus that ring every five seconds and overwrites any count that disagrees. All of this
 * shares the static array and its ready flag, which Rebuild sets and Shutdown clears.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Faster "pick which sectors to search for far-away objects" for clients. The count of
    /// distant objects is kept per sector and a sector with none is passed over instead of
    /// having its whole list re-read. The counts are checked against the real lists every few
    /// seconds, over a slice of the world plus the sectors recently passed over or not counted,
    /// and corrected where they disagree; the corrections are reported in the debug log.
    /// </summary>
    [HarmonyPatch]
    internal static class DistantSectorSkip
    {
        const string Section = "Performance";
        const string Key = "Skip Empty Distant Sectors";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> PureClientsOnly;

        /// <summary>
        /// Sectors passed over and sectors handed to the original search; both are zeroed only when
        /// a report is logged.
        /// </summary>
        static long s_skipped;
        static long s_walked;

        /// <summary>
        /// Marks a count that can no longer be trusted; the search treats it like a non-zero count
        /// and runs the original for that sector.
        /// </summary>
        const int Unknown = -1;
        /// <summary>
        /// The array below is sized from this value, and Rebuild replaces both together, so every
        /// index check compares against SectorCount.
        /// </summary>
        static int SectorCount = 0x40000; // vanilla's world size; corrected from the world's sector list
        static int[] s_distant = new int[SectorCount];
        static bool s_ready;

        /// <summary>
        /// Reads ZDOMan's private per-sector object lists, which are indexed by the same sector
        /// number as the counts.
        /// </summary>
        static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> s_objectsBySector =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        // The audit checks a slice of the world every few seconds; the report comes every five
        // minutes.
        const double AuditSeconds = 5d;
        const double ReportSeconds = 300d;
        /// <summary>
        /// A full sweep of the world takes SectorCount / 64 audit passes, each at least five
        /// seconds apart.
        /// </summary>
        const int AuditSectorsPerPass = 64;

        static double s_nextAudit, s_nextReport;
        static int s_auditCursor;
        static long s_audited, s_wrong;

        // The last sectors the search passed over or could not count, as a small ring.
        static readonly uint[] s_queried = new uint[64];
        static int s_queriedNext, s_queriedCount;

        static bool s_loggedOnce;
        static bool s_loggedUnused;

        internal static void Bind(ConfigFile config)
        {
            PureClientsOnly = config.Bind(
                Section,
                "Keep Distant Counts Only When Joined To A Server",
                true,
                "ON by default. The counts behind Skip Empty Distant Sectors are only read when you "
                    + "have joined someone else's server. With this on, single player and hosting skip "
                    + "the work of keeping them. Takes effect at the next world load.");

            Enabled = config.Bind(
                Section,
                Key,
                true,
                "ON by default. Choosing what to draw around you examines every object in the ring of "
                    + "world sectors surrounding you to find the few visible from a distance, and throws "
                    + "away almost all of them. With this on, a sector known to hold none of them is "
                    + "passed over instead. The count it relies on checks itself continuously and says "
                    + "so in the log. Turn it OFF if far-away objects stop appearing. Clients only; "
                    + "this machine only; read live.");
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.FindDistantObjects))]
        [HarmonyPrefix]
        static bool FindDistantObjects_Prefix(Vector2s sector, HashSet<ZoneSystem.SectorIndex> visitedSectorIndices)
        {
            // Counts are not ready before the first Rebuild, on a dedicated server, or on a host
            // with the client-only setting on; returning true runs the original search.
            if (Enabled == null || !Enabled.Value || !s_ready)
            {
                return true;
            }
            // The counts are only read on a joined client, so any server, including a host keeping
            // counts, always takes the original search.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return true;
            }
            // A sector known to hold no distant objects is marked visited and skipped.
            var index = ZoneSystem.SectorToIndex(sector);
            // Already visited, so neither this prefix nor the original has anything left to do for
            // it.
            if (visitedSectorIndices.Contains(index))
            {
                return false;
            }
            int count = DistantCount(index.Sector);
            if (count != 0)
            {
                if (count == Unknown)
                {
                    // An Unknown sector is queued so the next audit recounts it and replaces
                    // Unknown with a real count.
                    NoteQueried(index.Sector);
                }
                s_walked++;
                return true;
            }
            // A skipped sector is queued for the next audit, so a wrong zero is recounted within
            // about one audit period while it stays in the ring.
            NoteQueried(index.Sector);
            visitedSectorIndices.Add(index);
            s_skipped++;
            return false;
        }

        /// <summary>
        /// The ring keeps the last 64 sectors noted. After 70 notes, the count stays at 64, the
        /// next slot is 6, and slots 0–5 hold notes 65–70.
        /// </summary>
        static void NoteQueried(uint sector)
        {
            s_queried[s_queriedNext] = sector;
            s_queriedNext = (s_queriedNext + 1) % s_queried.Length;
            if (s_queriedCount < s_queried.Length)
            {
                s_queriedCount++;
            }
        }

        // Counts one sector's real list and corrects the kept count if it disagrees.
        static void AuditSector(List<ZDO>[] bySector, int sector)
        {
            // The second check guards the counts array after a resize has made it differ from the
            // world's list length.
            if (sector >= bySector.Length || sector >= SectorCount)
            {
                return;
            }
            int kept = s_distant[sector];
            int found = 0;
            var list = bySector[sector];
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Distant)
                    {
                        found++;
                    }
                }
            }
            s_audited++;
            // An Unknown count (-1) can never equal a real count, so every Unknown sector audited
            // is counted as wrong and replaced.
            if (found == kept)
            {
                return;
            }
            s_wrong++;
            s_distant[sector] = found;
        }

        // Unknown rather than an earlier answer when a sector is past the end of what was sized:
        // a remembered "no distant objects there" is exactly what must never be given for one
        // this count has not been told about.
        static int DistantCount(uint sector)
        {
            // The bound check keeps any sector past the sized array from reading a stale entry.
            return s_ready && sector < SectorCount ? s_distant[(int)sector] : Unknown;
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Start))]
        [HarmonyPostfix]
        static void OnStart()
        {
            Rebuild();
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        [HarmonyPostfix]
        static void OnShutdown()
        {
            // Clearing the flag first stops the hooks and the search from using the counts while
            // they are being wiped.
            s_ready = false;
            Array.Clear(s_distant, 0, SectorCount);
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.LoadChunks))]
        [HarmonyPostfix]
        static void OnLoadChunks()
        {
            // Loading chunks fills sectors in bulk, so the counts are rebuilt from the lists
            // rather than relying on the per-object hooks.
            Rebuild();
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddToSector))]
        [HarmonyPostfix]
        static void OnAddToSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
        {
            // Only objects flagged Distant at the moment they enter or leave a sector change the
            // count.
            if (s_ready && zdo != null && zdo.Distant)
            {
                Add(sectorIndex.Sector, +1);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RemoveFromSector))]
        [HarmonyPostfix]
        static void OnRemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
        {
            if (s_ready && zdo != null && zdo.Distant)
            {
                Add(sectorIndex.Sector, -1);
            }
        }

        [HarmonyPatch(typeof(ZDO), "set_Distant")]
        [HarmonyPrefix]
        static void DistantSetter_Prefix(ZDO __instance, bool value)
        {
            // As a prefix this runs before the setter, so Distant still holds the old value; an
            // unchanged value leaves the count alone.
            if (!s_ready || __instance == null || value == __instance.Distant)
            {
                return;
            }
            // The sector is taken from the object's current position, and any drift from the real
            // lists is left for the audit to correct.
            uint sector = ZoneSystem.GetSectorIndex(__instance.GetPosition()).Sector;
            Add(sector, value ? +1 : -1);
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
        [HarmonyPostfix]
        static void Audit(ZDOMan __instance)
        {
            if (!s_ready)
            {
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // The report check runs on every Update, ahead of the five-second audit throttle.
            ReportIfDue(now);
            if (now < s_nextAudit)
            {
                return;
            }
            // The next audit is scheduled even when the lists are missing, so a missing array is
            // retried at most once per period.
            s_nextAudit = now + AuditSeconds;

            var bySector = s_objectsBySector(__instance);
            if (bySector == null)
            {
                return;
            }
            for (int i = 0; i < AuditSectorsPerPass; i++)
            {
                int sector = s_auditCursor;
                // The cursor wraps to 0 after the last sector.
                s_auditCursor = s_auditCursor + 1 >= SectorCount ? 0 : s_auditCursor + 1;
                AuditSector(bySector, sector);
            }
            // And the sectors the search recently passed over or could not count.
            for (int i = 0; i < s_queriedCount; i++)
            {
                // The ring is not emptied after auditing, so recent sectors are rechecked on every
                // pass until newer notes push them out.
                AuditSector(bySector, (int)s_queried[i]);
            }
        }

        // Reports once per period, skipping the first one, then starts the counters afresh.
        static void ReportIfDue(double now)
        {
            if (now < s_nextReport)
            {
                return;
            }
            // A zero deadline exists only after Rebuild; that first call just schedules the first
            // report five minutes later.
            bool first = s_nextReport == 0d;
            s_nextReport = now + ReportSeconds;
            if (first)
            {
                return;
            }
            if (s_audited > 0)
            {
                Plugin.Log.LogDebug(string.Format(
                    "[OblaLin] [Sectors] distant counts checked against a real count {0:N0} "
                    + "times (a world slice plus the sectors just searched), {1:N0} disagreed and "
                    + "were corrected.",
                    s_audited, s_wrong));
            }
            long total = s_skipped + s_walked;
            if (total > 0)
            {
                // Integer percentage, truncated: 300 skipped and 100 walked gives 400 total and
                // 75%.
                long pct = s_skipped * 100 / total;
                Plugin.Log.LogDebug(string.Format(
                    "[OblaLin] [Sectors] distant-object search: {0:N0} sectors examined, "
                    + "{1:N0} passed over ({2}%).",
                    s_walked, s_skipped, pct));
            }
            s_walked = s_skipped = s_wrong = s_audited = 0;
        }

        static void Rebuild()
        {
            Array.Clear(s_distant, 0, SectorCount);
            s_auditCursor = 0;
            s_nextAudit = 0d;
            s_nextReport = 0d;
            s_queriedNext = s_queriedCount = 0;
            var zdoMan = ZDOMan.instance;
            var bySector = zdoMan == null ? null : s_objectsBySector(zdoMan);
            // A world whose sector grid differs in size gets a fresh counts array of the same
            // length; an empty grid keeps the current size.
            if (bySector != null && bySector.Length != 0 && bySector.Length != SectorCount)
            {
                Plugin.Log.LogInfo(string.Format(
                    "[OblaLin] Skip Empty Distant Sectors: this world's sector grid has "
                    + "{0:N0} sectors (vanilla {1:N0}); counts sized to match.",
                    bySector.Length, 0x40000));
                SectorCount = bySector.Length;
                s_distant = new int[SectorCount];
                s_auditCursor = 0;
            }
            if (bySector != null)
            {
                int n = Math.Min(bySector.Length, SectorCount);
                for (int i = 0; i < n; i++)
                {
                    var list = bySector[i];
                    if (list == null)
                    {
                        // A sector with no list keeps the zero written by the clear above.
                        continue;
                    }
                    int count = 0;
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (list[j].Distant)
                        {
                            count++;
                        }
                    }
                    s_distant[i] = count;
                }
            }
            // A server counts as pure only when the client-only setting is on; a host with it off
            // still keeps counts, which the search then ignores.
            bool pure = ZNet.instance != null && ZNet.instance.IsServer()
                && PureClientsOnly != null && PureClientsOnly.Value;
            s_ready = bySector != null && ZNet.instance != null && !ZNet.instance.IsDedicated() && !pure;
            if (pure && !s_loggedUnused)
            {
                s_loggedUnused = true;
                Plugin.Log.LogInfo("[OblaLin] Skip Empty Distant Sectors: not keeping distant "
                    + "counts here (single player or host: only a client joined to a server reads "
                    + "them)");
            }
            if (!s_loggedOnce && s_ready)
            {
                s_loggedOnce = true;
                Plugin.Log.LogInfo("[OblaLin] Skip Empty Distant Sectors: distant counts built");
            }
        }

        /// <summary>
        /// Applies one object's arrival or departure: a count of 2 with +1 becomes 3, and a count
        /// of 0 with -1 would become -1, so it is stored as Unknown.
        /// </summary>
        static void Add(uint sector, int delta)
        {
            if (sector >= SectorCount)
            {
                return;
            }
            int count = s_distant[sector];
            // Unknown persists through later changes until an audit or a rebuild counts the sector
            // again.
            if (count == Unknown)
            {
                return;
            }
            count += delta;
            s_distant[sector] = count < 0 ? Unknown : count;
        }
    }
}
