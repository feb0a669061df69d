using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

/// <summary>
/// The ground on the other side of a portal is built when the player arrives. Asking for it
/// while the player is still standing near the portal means the arrival finds more of it
/// ready - fewer, smaller stutters right at the exit.
///
/// Only asks for the tiles around the exit point (3x3), at most every RefreshSeconds while
/// the player is within NearMetres of a connected portal. Nothing here builds a mesh itself,
/// nothing runs outside play, nothing is network traffic.
/// </summary>
[HarmonyPatch]
internal static class PortalTerrainPrepare
{
    /// <summary>
    /// Read by the postfix; a null entry counts as off.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;

    /// <summary>Only while within this distance of the portal is the read worth doing.</summary>
    private const float NearMetres = 30f;
    private const float RefreshSeconds = 2f;

    /// <summary>The destination portal drives this patch, not the portal the player stands in.</summary>
    private static ZDOID s_target = ZDOID.None;
    /// <summary>
    /// Distance to the portal that last drove s_target. float.MaxValue means no driver, so the 0.8
    /// test below never blocks a portal.
    /// </summary>
    private static float s_targetDistance = float.MaxValue;

    /// <summary>
    /// Unscaled time before which the same target is not asked again.
    /// </summary>
    private static float s_nextAsk;
    private static float s_lastSeen;
    /// <summary>
    /// Guards s_width, s_scale and s_offset, which are read only after KnowKey has set them.
    /// </summary>
    private static bool s_keyKnown;
    private static int s_width;
    private static float s_scale;
    private static Vector3 s_offset;
    /// <summary>
    /// Session counters, used only in the debug log.
    /// </summary>
    private static int s_asked;
    private static int s_targets;

    internal static void Bind(ConfigFile c) => Enabled = c.Bind("Performance", "Prepare Portal Destination Terrain", true,
        "While you stand near a connected portal, the ground at its destination is prepared in the background, " +
        "so arriving builds it faster.");

    /// <summary>
    /// The trip is over (or going nowhere): stop prefetching for a portal that no longer
    /// answers, or the next trip inherits a dead ZDOID and waits for it to expire.
    /// </summary>
    internal static void TripEnded()
    {
        s_target = ZDOID.None;
        // With MaxValue, the next portal in range takes the target at once.
        s_targetDistance = float.MaxValue;
    }


    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.UpdatePortal))]
    [HarmonyPostfix]
    private static void Postfix(TeleportWorld __instance)
    {
        if (Enabled == null || !Enabled.Value || __instance == null)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        // Nothing to prepare while a teleport is already under way.
        if (player == null || player.IsTeleporting())
        {
            return;
        }

        if (ZDOMan.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null)
        {
            return;
        }

        // Near this portal: prepare the destination this one leads to, again every
        // RefreshSeconds while the player stays in range.
        ZNetView nv = __instance.GetComponent<ZNetView>();
        ZDO? self = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        if (self == null)
        {
            return;
        }
        float dist = Vector3.Distance(player.transform.position, __instance.transform.position);
        // Unscaled time, so a changed time scale does not stretch the refresh or the 4 s forget.
        float now = Time.unscaledTime;
        if (dist > NearMetres)
        {
            // s_lastSeen is refreshed only by an in-range portal that keeps or takes the target,
            // so 4 s with none clears the target.
            if (now - s_lastSeen > 4f) // no portal in range for a while: forget the target
            {
                s_target = ZDOID.None;
            }
            return;
        }

        ZDOID targetId = self.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        // Not connected, or the destination is not known here: nothing to prepare.
        ZDO? targetZdo = targetId.IsNone() ? null : ZDOMan.instance.GetZDO(targetId);
        if (targetZdo == null)
        {
            return;
        }

        bool same = targetZdo.m_uid == s_target;
        // Example: the target is held from 10 m. A second portal at 9 m is not under 8 m and
        // returns here; one at 7.9 m takes over. The hold lapses once the driver has been silent
        // for RefreshSeconds.
        if (!same && !s_target.IsNone() && now - s_lastSeen < RefreshSeconds
            && dist > s_targetDistance * 0.8f)
        {
            // two portals in range: the one that drives the target keeps it unless this
            // one is clearly nearer
            return;
        }
        // Recorded before the throttle below, so the driving portal renews its claim every frame,
        // even when it makes no request.
        s_lastSeen = now;
        s_targetDistance = dist;
        if (same && now < s_nextAsk)
        {
            return;
        }
        // A new target asks at once. The same target asks at most every RefreshSeconds.
        if (!same)
        {
            s_target = targetZdo.m_uid;
            s_targets++;
        }
        // Set before the key check, so an unreadable key is next tried for this target after
        // RefreshSeconds.
        s_nextAsk = now + RefreshSeconds;

        if (!KnowKey())
        {
            return;
        }
        // the zone of the exit point: m_exitDistance ahead of the destination portal
        Vector2s mid = ZoneSystem.GetZone(targetZdo.GetPosition()
                                          + targetZdo.GetRotation() * Vector3.forward * __instance.m_exitDistance);
        // The 3x3 around the exit zone; zones already loaded are skipped, and tiles the
        // builder reports ready are not counted.
        HeightmapBuilder b = HeightmapBuilder.instance;
        if (b == null)
        {
            return;
        }
        // At most 9 per ask (3x3). Only tiles the builder reports not ready are counted.
        int queued = 0;
        for (int dx = -1; dx <= 1; ++dx)
        {
            for (int dz = -1; dz <= 1; ++dz)
            {
                Vector2s zone = new Vector2s(mid.x + dx, mid.y + dz);
                if (ZoneSystem.instance.IsZoneLoaded(zone))
                {
                    continue;
                }
                // The zone origin plus the heightmap's offset inside the zone prefab must match
                // the key read in KnowKey.
                Vector3 pos = ZoneSystem.GetZonePos(zone) + s_offset;
                if (!b.IsTerrainReady(pos, s_width, s_scale, false, WorldGenerator.instance))
                {
                    queued++;
                }
            }
        }
        s_asked += queued;
        // Logged only when the target changes, not on each refresh.
        if (!same)
        {
            Plugin.Log.LogDebug($"[PortalArrive] preparing the terrain at the portal destination ({mid.x},{mid.y}): " +
                                $"{queued} tile(s) queued; {s_targets} destination(s), {s_asked} tile request(s) this session");
        }
    }


    /// <summary>
    /// The build key the builder queues tiles under: a heightmap's width, scale and
    /// position inside a zone, read off the zone prefab once. Computed rather than
    /// hardcoded so a mod that changes the zone layout keeps working.
    /// </summary>
    private static bool KnowKey()
    {
        if (s_keyKnown)
        {
            return true;
        }
        GameObject zone = ZoneSystem.instance.m_zonePrefab;
        // The true argument includes inactive children of the prefab.
        Heightmap hm = zone != null ? zone.GetComponentInChildren<Heightmap>(true) : null;
        if (hm == null)
        {
            return false; // not yet: try again next frame, nothing is wrong
        }
        s_width = hm.m_width;
        s_scale = hm.m_scale;
        // The heightmap position in the prefab's local space, so the prefab's own placement does
        // not enter the key.
        s_offset = zone.transform.InverseTransformPoint(hm.transform.position);
        // Set last, after all three fields hold their values.
        s_keyKnown = true;
        Plugin.Log.LogDebug($"[PortalArrive] terrain build key: width {s_width}, scale {s_scale}, offset {s_offset}");
        return true;
    }
}
