/*
 * Counts, on the server only, how zones get loaded and kept, and writes one Info log line every 30
 * seconds of unscaled time. Between reports, two Harmony prefixes and one postfix gather counts:
 * CreateLocalZones calls and their centre zones, a 1-in-128 sample of PokeLocalZone callers with
 * the rings and box of the zones they name, and successful PokeLocalZone results that repeat for a
 * zone within 60 s. The ZoneSystem.Update postfix builds the report from the live zone table, the
 * scene's instances and the peers, then zeroes the per-window counters. Ring distances are
 * Chebyshev distances in zones to the nearest ready peer, cached for one second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

/// <summary>
/// Per-zone census, server only. Every 30 seconds it prints one Info line with:
/// - how many zones are loaded, in distance rings from the nearest player's zone;
/// - of those, how many have a TTL above the zone TTL (held by something still in them), their
///   rings, and the prefabs of the instances inside them;
/// - each player's zone and, when FiresGhettoNetworkMod's predictive streaming is present, its
///   predicted zone;
/// - the CreateLocalZones calls and the zones they were centred on, and the ZNet reference position;
/// - the far (16+) zones with their bounding box, centroid and busiest 16x16-zone blocks;
/// - the callers of ZoneSystem.PokeLocalZone (1 in 128 calls sampled) by ring, with the bounding
///   box of the zones each was handed;
/// - the zones that spawned again within 60 s of their last spawn.
/// </summary>
internal static class ZoneCensus
{
    internal static void Bind(ConfigFile c)
    {
        // Defaults to off. Every patch below returns at once unless this is true and the game runs
        // as server, so clients pay only that check.
        On = c.Bind("Debugging", "Zone Census", false,
            "Server only. Every 30 s one Info line: how many zones the server keeps loaded and how far from " +
            "the players, which zones stay loaded only because something is still in them (and what), who " +
            "keeps asking for zones, and which zones load again within a minute. Read-only, for finding zone " +
            "churn and oversized loaded areas.");
    }

    internal static ConfigEntry<bool> On;

    /// <summary>
    /// Rechecked on every patched call, and false while ZNet has no instance or the entry is
    /// unbound.
    /// </summary>
    private static bool Active =>
        On != null && On.Value && ZNet.instance != null && ZNet.instance.IsServer();

    // ---------------------------------------------------------------- sampling

    private const int SampleMask = 127;     // 1 in 128 PokeLocalZone calls
    /// <summary>
    /// Caps each top list in the report at eight entries, after sorting by count, highest first.
    /// </summary>
    private const int TopN = 8;

    /// <summary>
    /// Inclusive upper ring of each bucket. A ring above the last edge, 15, falls into a sixth
    /// bucket, so RingNames and the six-slot arrays below need one more entry than this array.
    /// </summary>
    private static readonly int[] RingEdges = { 2, 5, 8, 11, 15 };
    private static readonly string[] RingNames = { "0-2", "3-5", "6-8", "9-11", "12-15", "16+" };

    /// <summary>
    /// Counts every PokeLocalZone call while active; s_sampled counts only those whose stack was
    /// inspected.
    /// </summary>
    private static int s_pokes;             // calls since the last report
    private static int s_sampled;
    /// <summary>
    /// Slot 0 holds the sampled call count and slots 1 to 6 the counts per ring bucket, in
    /// RingNames order.
    /// </summary>
    private static readonly Dictionary<string, int[]> s_callers = new();   // name -> [count, ringCounts...]
    /// <summary>
    /// Game time (Time.time) of each zone's last successful poke. It outlives report windows, so a
    /// respawn is caught across a boundary.
    /// </summary>
    private static readonly Dictionary<Vector2s, float> s_lastSpawn = new();
    /// <summary>
    /// Per-zone count of respawns within 60 s in the current window; s_spawns and s_respawn60 are
    /// the matching totals.
    /// </summary>
    private static readonly Dictionary<Vector2s, int> s_respawns = new();
    private static int s_spawns;
    private static int s_respawn60;
    /// <summary>
    /// Unscaled time of the next report; zero means the timer is not yet armed.
    /// </summary>
    private static float s_next;

    // CreateLocalZones calls since the last report and the zones they were centred on.
    private static int s_clzCalls;
    private static readonly Dictionary<Vector2s, int> s_clzCentres = new();

    /// <summary>
    /// Scratch set for Report: zones whose TTL exceeds the zone TTL, later used to match instances
    /// by sector.
    /// </summary>
    private static readonly HashSet<Vector2s> s_held = new();
    private static readonly Dictionary<int, int> s_heldPrefabs = new();
    /// <summary>
    /// Loaded zones per ring bucket, and the held subset; both are cleared at the start of each
    /// report.
    /// </summary>
    private static readonly int[] s_ringAll = new int[6];
    private static readonly int[] s_ringHeld = new int[6];
    /// <summary>
    /// With no ready peers this list is empty, every ring comes out as 999 and every zone lands in
    /// 16+.
    /// </summary>
    private static readonly List<Vector2s> s_peerZones = new(8);       // refreshed at most once a second
    private static float s_peerZonesAt = -1f;
    /// <summary>
    /// Updated in place from the sampled pokes; a caller's first sample sets a zero-size box on its
    /// zone.
    /// </summary>
    private static readonly Dictionary<string, int[]> s_callerBox = new();   // name -> [minX, maxX, minZ, maxZ]
    /// <summary>
    /// Keys are the lower-left zone of each block. For zone (-5, 20) the key is (-16, 16), because
    /// the division floors towards negative infinity.
    /// </summary>
    private static readonly Dictionary<Vector2s, int> s_farBlocks = new();   // 16x16-zone blocks with far zones

    // FiresGhettoNetworkMod lookups, resolved once.
    private static bool s_fgnLooked;
    /// <summary>
    /// Static per-peer motion table in the other mod, keyed by peer uid. It stays null when that
    /// mod or field is absent, and TryFgnPredicted then reports the mod as not loaded.
    /// </summary>
    private static FieldInfo s_motion;
    private static Type s_fgnMain;

    /// <summary>
    /// Maps a ring to bucket 0..5 by the first edge it does not exceed. Ring 7 passes 2 and 5 and
    /// stops at 8, giving index 2 ("6-8"); ring 16 or the 999 sentinel gives 5.
    /// </summary>
    private static int Bucket(int ring)
    {
        for (int i = 0; i < RingEdges.Length; i++)
        {
            if (ring <= RingEdges[i])
                return i;
        }
        return RingEdges.Length;
    }

    private static void RefreshPeerZones()
    {
        float now = Time.unscaledTime;
        // Throttles the peer walk because the sampled poke prefix calls this; Report forces a
        // fresh read by resetting the stamp first.
        if (now - s_peerZonesAt < 1f) return;
        s_peerZonesAt = now;
        s_peerZones.Clear();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            // Peers that are not ready are skipped, so they do not pull zones into inner rings.
            if (peer != null && peer.IsReady())
                s_peerZones.Add(ZoneSystem.GetZone(peer.GetRefPos()));
        }
    }

    /// <summary>
    /// Returns the Chebyshev distance in zones to the nearest cached peer zone. Zone (10, 3)
    /// against peer zone (4, 5) gives max(6, 2) = 6. With no peers it returns 999.
    /// </summary>
    private static int RingFromPeers(Vector2s z)
    {
        int best = 999;
        for (int i = 0; i < s_peerZones.Count; i++)
        {
            Vector2s p = s_peerZones[i];
            int d = Math.Max(Math.Abs(z.x - p.x), Math.Abs(z.y - p.y));
            if (d < best) best = d;
        }
        return best;
    }

    private static void Report(ZoneSystem zs)
    {
        // Gets past RefreshPeerZones' one-second throttle, so rings use the peers as they are now.
        s_peerZonesAt = -1f;
        RefreshPeerZones();
        Array.Clear(s_ringAll, 0, 6);
        Array.Clear(s_ringHeld, 0, 6);
        s_held.Clear();
        s_heldPrefabs.Clear();
        s_farBlocks.Clear();

        int farCount = 0;
        int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
        long sumX = 0L, sumZ = 0L;
        // One pass over the live zone table yields the ring histogram, the far-zone bounds, sums
        // and blocks, and the held set.
        foreach (KeyValuePair<Vector2s, ZoneSystem.ZoneData> zone in zs.m_zones)
        {
            int bucket = Bucket(RingFromPeers(zone.Key));
            s_ringAll[bucket]++;
            // Bucket index 5 is the 16+ ring; only those zones feed the far statistics.
            if (bucket == RingEdges.Length)
            {
                Vector2s z = zone.Key;
                farCount++;
                sumX += z.x;
                sumZ += z.y;
                if (z.x < minX) minX = z.x;
                if (z.x > maxX) maxX = z.x;
                if (z.y < minZ) minZ = z.y;
                if (z.y > maxZ) maxZ = z.y;
                var block = new Vector2s(Mathf.FloorToInt(z.x / 16f) * 16, Mathf.FloorToInt(z.y / 16f) * 16);
                s_farBlocks.TryGetValue(block, out int inBlock);
                s_farBlocks[block] = inBlock + 1;
            }
            // A TTL above the configured zone TTL counts as held. Zones with null data are counted
            // by ring but never as held.
            if (zone.Value != null && zone.Value.m_ttl > zs.m_zoneTTL)
            {
                s_ringHeld[bucket]++;
                s_held.Add(zone.Key);
            }
        }

        int heldInstances = 0;
        // The instance scan is skipped when nothing is held.
        if (s_held.Count > 0 && ZNetScene.instance != null)
        {
            foreach (KeyValuePair<ZDO, ZNetView> inst in ZNetScene.instance.m_instances)
            {
                ZDO zdo = inst.Key;
                // Instances are tied to zones through their ZDO sector, so an instance counts for
                // the zone its data sits in.
                if (zdo == null || !s_held.Contains(zdo.GetSector())) continue;
                heldInstances++;
                int prefab = zdo.GetPrefab();
                s_heldPrefabs.TryGetValue(prefab, out int count);
                s_heldPrefabs[prefab] = count + 1;
            }
        }

        var sb = new StringBuilder(1024);
        sb.Append("[OblaLin] [ZoneCensus] last 30 s: ").Append(zs.m_zones.Count)
          .Append(" zone(s) loaded, by ring from the nearest player:");
        for (int r = 0; r < 6; r++)
            sb.Append(' ').Append(RingNames[r]).Append('=').Append(s_ringAll[r]);

        sb.Append(" | HELD past the ").Append(zs.m_zoneTTL.ToString("0"))
          .Append(" s TTL by an instance in them: ").Append(s_held.Count);
        for (int r = 0; r < 6; r++)
        {
            if (s_ringHeld[r] > 0)
                sb.Append(' ').Append(RingNames[r]).Append('=').Append(s_ringHeld[r]);
        }
        sb.Append("; ").Append(heldInstances).Append(" instance(s) in them, top: ");
        // Falls back to the raw prefab hash when the scene has no prefab for it.
        AppendTop(sb, s_heldPrefabs, hash =>
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            return prefab != null ? prefab.name : hash.ToString();
        });

        sb.Append(" | players:");
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer == null || !peer.IsReady()) continue;
            Vector3 pos = peer.GetRefPos();
            sb.Append(' ').Append(peer.m_playerName).Append(" zone ")
              .Append(ZoneSystem.GetZone(pos).x).Append(',').Append(ZoneSystem.GetZone(pos).y);
            // When prediction is present but switched off, the helper still returns true with
            // predicted equal to the current position. The line then shows the current zone and 0
            // m ahead.
            if (TryFgnPredicted(peer, pos, out Vector3 predicted, out string why))
            {
                Vector2s pz = ZoneSystem.GetZone(predicted);
                // Horizontal distance only; both y values are zeroed before measuring.
                float ahead = Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(predicted.x, 0f, predicted.z));
                sb.Append(", FGN predicted zone ").Append(pz.x).Append(',').Append(pz.y)
                  .Append(" (").Append(ahead.ToString("0")).Append(" m ahead)");
            }
            else
            {
                sb.Append(", FGN predicted n/a (").Append(why).Append(')');
            }
        }

        SimulationDistance sim = zs.m_simulationDistance;
        sb.Append(" | CreateLocalZones ").Append(s_clzCalls).Append(" call(s), radius near ")
          .Append(sim.NearSimulationDistance).Append(" / total ").Append(sim.TotalSimulationDistance)
          .Append(sim.IsClassic ? " classic" : "").Append(", centre(s): ");
        // Centres are the zones of the refPoint passed to CreateLocalZones, each tagged with its
        // ring from the nearest player.
        AppendTop(sb, s_clzCentres, z => "zone " + z.x + "," + z.y + " (ring " + RingFromPeers(z) + ")");

        Vector3 refPos = ZNet.instance.GetReferencePosition();
        Vector2s refZone = ZoneSystem.GetZone(refPos);
        sb.Append(" | ZNet reference position ").Append(refPos.x.ToString("0")).Append(' ')
          .Append(refPos.y.ToString("0")).Append(' ').Append(refPos.z.ToString("0"))
          .Append(" (zone ").Append(refZone.x).Append(',').Append(refZone.y).Append(')');

        sb.Append(" | 16+ zones: ").Append(farCount);
        if (farCount > 0)
        {
            sb.Append(", x ").Append(minX).Append("..").Append(maxX).Append(" z ").Append(minZ).Append("..").Append(maxZ)
              .Append(", centroid ").Append(((double)sumX / farCount).ToString("0")).Append(',')
              .Append(((double)sumZ / farCount).ToString("0")).Append(", top 16x16-zone blocks (corner): ");
            AppendTop(sb, s_farBlocks, z => z.x + "," + z.y);
        }

        sb.Append(" | PokeLocalZone calls ").Append(s_pokes).Append(" (caller of every 128th: ")
          .Append(s_sampled).Append(" sampled), top callers (rings):");
        // Copies the dictionary so it can be sorted by sampled count without touching the live
        // table.
        var callers = new List<KeyValuePair<string, int[]>>(s_callers);
        callers.Sort((x, y) => y.Value[0].CompareTo(x.Value[0]));
        for (int i = 0; i < callers.Count && i < TopN; i++)
        {
            sb.Append(' ').Append(callers[i].Key).Append(' ').Append(callers[i].Value[0]).Append(" (");
            bool first = true;
            for (int r = 0; r < 6; r++)
            {
                int n = callers[i].Value[1 + r];
                // Empty ring buckets are left out, so the bracket lists only the rings this caller
                // hit.
                if (n <= 0) continue;
                if (!first) sb.Append(' ');
                first = false;
                sb.Append(RingNames[r]).Append('=').Append(n);
            }
            if (s_callerBox.TryGetValue(callers[i].Key, out int[] box))
                sb.Append("; box x ").Append(box[0]).Append("..").Append(box[1]).Append(" z ").Append(box[2]).Append("..").Append(box[3]);
            sb.Append(')');
        }

        sb.Append(" | zones spawned ").Append(s_spawns).Append(", of them again within 60 s of their last spawn: ")
          .Append(s_respawn60).Append(", top: ");
        AppendTop(sb, s_respawns, z => z.x + "," + z.y + " (ring " + RingFromPeers(z) + ")");

        Plugin.Log.LogInfo(sb.ToString());
    }

    /// <summary>
    /// Writes up to TopN "name count" pairs, highest count first, or "none" for an empty table.
    /// Ties have no defined order because List.Sort is unstable.
    /// </summary>
    private static void AppendTop<T>(StringBuilder sb, Dictionary<T, int> counts, Func<T, string> name)
    {
        if (counts.Count == 0)
        {
            sb.Append("none");
            return;
        }
        var sorted = new List<KeyValuePair<T, int>>(counts);
        sorted.Sort((x, y) => y.Value.CompareTo(x.Value));
        for (int i = 0; i < sorted.Count && i < TopN; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(name(sorted[i].Key)).Append(' ').Append(sorted[i].Value);
        }
    }

    /// <summary>
    /// Estimates where the other mod would stream zones for this peer: the current position plus
    /// its stored velocity times the lookahead, capped at the configured zone count. Returns false
    /// with a reason when the mod, its motion table or this peer's sample is missing, or when
    /// reflection throws.
    /// </summary>
    private static bool TryFgnPredicted(ZNetPeer peer, Vector3 current, out Vector3 predicted, out string why)
    {
        predicted = current;
        why = "";
        try
        {
            // The lookups run on the first call only; a failed lookup stays failed for the rest of
            // the process.
            if (!s_fgnLooked)
            {
                s_fgnLooked = true;
                Type authority = AccessTools.TypeByName("FiresGhettoNetworkMod.ServerAuthorityPatches");
                s_fgnMain = AccessTools.TypeByName("FiresGhettoNetworkMod.FiresGhettoNetworkMod");
                if (authority != null)
                    s_motion = AccessTools.Field(authority, "_peerMotion");
            }
            if (s_motion == null || s_fgnMain == null)
            {
                why = "FGN not loaded or changed";
                return false;
            }

            bool enabled = Read("ConfigEnablePredictiveZoneStreaming", false);
            float lookahead = Read("ConfigPredictionLookaheadSec", 0f);
            float minVelocity = Read("ConfigPredictionMinVelocity", 0f);
            int maxZones = Read("ConfigPredictionMaxLookaheadZones", 0);
            if (!enabled || lookahead <= 0f)
            {
                why = "prediction off";
                return true;
            }

            var motion = s_motion.GetValue(null) as IDictionary;
            if (motion == null || !motion.Contains(peer.m_uid))
            {
                why = "no motion sample";
                return false;
            }
            object sample = motion[peer.m_uid];
            var velocity = (Vector3)AccessTools.Field(sample.GetType(), "Velocity").GetValue(sample);
            // Below the minimum speed the peer counts as standing still, and the current position
            // is returned as the prediction.
            if (velocity.sqrMagnitude < minVelocity * minVelocity)
                return true;

            // Velocity (8, 0, 6), which is 10 m/s, with a 3 s lookahead gives a 30 m offset. With
            // maxZones 1 the cap is 64 m, so the offset stays 30 m. A maxZones of 0 disables the
            // cap.
            Vector3 offset = velocity * lookahead;
            float maxDist = maxZones * 64f;
            if (maxZones > 0 && offset.sqrMagnitude > maxDist * maxDist)
                offset = offset.normalized * maxDist;
            predicted = current + offset;
            return true;
        }
        catch (Exception e)
        {
            why = e.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Reads a static ConfigEntry&lt;T&gt; from the other mod's main type. A missing field, a null
    /// value or an entry of another type yields the fallback.
    /// </summary>
    private static T Read<T>(string field, T fallback)
    {
        FieldInfo fi = AccessTools.Field(s_fgnMain, field);
        if (fi != null && fi.GetValue(null) is ConfigEntry<T> entry)
            return entry.Value;
        return fallback;
    }

    [HarmonyPatch(typeof(ZoneSystem), "CreateLocalZones")]
    private static class CentreProbe
    {
        [HarmonyPrefix]
        private static void Prefix(Vector3 refPoint)
        {
            if (!Active) return;
            // Every call is counted, including repeats on the same centre.
            s_clzCalls++;
            Vector2s zone = ZoneSystem.GetZone(refPoint);
            if (s_clzCentres.TryGetValue(zone, out int n))
            {
                s_clzCentres[zone] = n + 1;
                return;
            }
            // New centres beyond 256 distinct ones are left out of the table but still counted in
            // s_clzCalls.
            if (s_clzCentres.Count < 256)
                s_clzCentres[zone] = 1;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "PokeLocalZone")]
    private static class Poke
    {
        [HarmonyPrefix]
        private static void Prefix(Vector2s zoneID)
        {
            if (!Active) return;
            // Pre-increments, then masks, so only calls 128, 256, 384 and so on pay for the stack
            // walk.
            if ((++s_pokes & SampleMask) != 0) return;
            s_sampled++;

            string caller = "?";
            try
            {
                // Two frames up from this prefix gives the method taken as PokeLocalZone's caller.
                // Any failure leaves the name as "?".
                MethodBase m = new StackFrame(2, false).GetMethod();
                if (m != null)
                    caller = (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
            }
            catch
            {
            }

            // Refreshed here because samples can arrive long after the last report; the throttle
            // keeps this cheap.
            RefreshPeerZones();
            if (!s_callers.TryGetValue(caller, out int[] counts))
                s_callers[caller] = counts = new int[1 + RingNames.Length];
            counts[0]++;
            counts[1 + Bucket(RingFromPeers(zoneID))]++;

            if (!s_callerBox.TryGetValue(caller, out int[] box))
            {
                s_callerBox[caller] = new[] { (int)zoneID.x, (int)zoneID.x, (int)zoneID.y, (int)zoneID.y };
                return;
            }
            if (zoneID.x < box[0]) box[0] = zoneID.x;
            if (zoneID.x > box[1]) box[1] = zoneID.x;
            if (zoneID.y < box[2]) box[2] = zoneID.y;
            if (zoneID.y > box[3]) box[3] = zoneID.y;
        }

        [HarmonyPostfix]
        private static void Postfix(Vector2s zoneID, bool __result)
        {
            // A true result counts as a zone spawn; false results and inactive periods change
            // nothing.
            if (!__result || !Active) return;
            s_spawns++;
            float now = Time.time;
            if (s_lastSpawn.TryGetValue(zoneID, out float last) && now - last < 60f)
            {
                s_respawn60++;
                s_respawns.TryGetValue(zoneID, out int n);
                s_respawns[zoneID] = n + 1;
            }
            // Clearing bounds memory but forgets every last-spawn time, so repeat spawns just
            // after a clear are not counted.
            if (s_lastSpawn.Count > 20000)
                s_lastSpawn.Clear();
            s_lastSpawn[zoneID] = now;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "Update")]
    private static class Tick
    {
        [HarmonyPostfix]
        private static void Postfix(ZoneSystem __instance)
        {
            if (!Active) return;
            float now = Time.unscaledTime;
            // The first active frame only arms the timer, so the first report covers a full 30 s
            // window.
            if (s_next == 0f)
            {
                s_next = now + 30f;
                return;
            }
            if (now < s_next) return;
            // Rescheduled before reporting, so a report that throws is retried only after another
            // 30 s, not every frame.
            s_next = now + 30f;

            try
            {
                Report(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[OblaLin] [ZoneCensus] report failed: " + e.Message);
            }

            // Counters reset whether or not the report succeeded, so each line covers one window.
            // s_lastSpawn is kept so respawns can span windows.
            s_pokes = s_sampled = s_spawns = s_respawn60 = 0;
            s_callers.Clear();
            s_respawns.Clear();
            s_clzCalls = 0;
            s_clzCentres.Clear();
            s_callerBox.Clear();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
    private static class ClearOnUnload
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Zeroing s_next re-arms the timer for the next session, and the cleared tables drop
            // zones of the world being unloaded.
            s_lastSpawn.Clear();
            s_respawns.Clear();
            s_callers.Clear();
            s_next = 0f;
            s_clzCalls = 0;
            s_clzCentres.Clear();
            s_callerBox.Clear();
        }
    }
}
