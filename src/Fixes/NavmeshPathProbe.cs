/*
 * Once every 30 s of unscaled time, the postfix on each Pathfinding.Update runs the probe when the
 * option is on. The probe first fixes a centre, from the config or else from a player's position,
 * and keeps it for the rest of the session. For each of the three agent types that has settings,
 * it builds eight endpoint pairs mirrored through that centre and snaps both ends to the navmesh.
 * It then queries a path for each pair and writes one log line per agent with an entry #0 to #7
 * for each pair.
 */
using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace OblaLin.Fixes
{
    // [Pathing opt-in, diagnostic] Every 30 s: runs NavMesh.CalculatePath between pairs of points on opposite sides of a centre, for three agent types, with each agent's agent type and area mask, and logs status, corner count, length and a 32-bit hash of the corners rounded to cm. An unchanged navmesh logs unchanged hashes, so runs with and without merged links can be compared. Config: PathProbeCentre as "x,z"; empty uses the first player position.
    //PokeArea loads the navmesh around the centre and both ends of each path before the query.
    [HarmonyPatch]
    internal static class NavmeshPathProbe
    {
        static readonly Pathfinding.AgentType[] Agents = { Pathfinding.AgentType.Humanoid, Pathfinding.AgentType.TrollSize, Pathfinding.AgentType.HorseSize };
        static readonly float[] Radii = { 24f, 56f };
        /// <summary>
        /// Two radii times four angles give the eight pairs. Angles stop at 135° because each pair
        /// already runs to the mirrored point, so 180° to 315° would only repeat the same pairs
        /// reversed.
        /// </summary>
        static readonly float[] Angles = { 0f, 45f, 90f, 135f };
        static float s_next;
        /// <summary>
        /// Counts probe runs so that lines from the same run share the tag w1, w2, and so on.
        /// </summary>
        static int s_window;
        static bool s_haveCentre;
        static Vector3 s_centre;
        static NavMeshPath s_path;

        [HarmonyPatch(typeof(Pathfinding), "Update")]
        [HarmonyPostfix]
        static void Postfix(Pathfinding __instance)
        {
            if (Pathing.PathProbe == null || !Pathing.PathProbe.Value) return;
            float now = Time.unscaledTime;
            if (now < s_next) return;
            // The next time is set before Run, so a run that throws still waits 30 s. s_next
            // starts at 0, so the first call probes at once.
            s_next = now + 30f;
            try { Run(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("[OblaLin] [Pathing] path probe threw: " + e.Message); }
        }

        static bool TryCentre()
        {
            if (s_haveCentre) return true;
            string text = Pathing.PathProbeCentre != null ? Pathing.PathProbeCentre.Value : "";
            if (!string.IsNullOrWhiteSpace(text))
            {
                var parts = text.Split(',');
                if (parts.Length == 2 && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float cx)
                    && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float cz))
                {
                    s_centre = new Vector3(cx, 0f, cz); s_haveCentre = true;
                    Plugin.Log.LogInfo("[OblaLin] [Pathing] path probe centre " + cx.ToString("F1", CultureInfo.InvariantCulture) + "," + cz.ToString("F1", CultureInfo.InvariantCulture) + " (from the config)");
                    return true;
                }
                Plugin.Log.LogWarning("[OblaLin] [Pathing] path probe centre '" + text + "' is not \"x,z\"; using the first player position");
            }
            // The local player comes first, then the first peer's m_refPos. If neither exists, the
            // method returns false and the next window tries again.
            Vector3 pos; bool found = false;
            if (Player.m_localPlayer != null) { pos = Player.m_localPlayer.transform.position; found = true; }
            else
            {
                pos = Vector3.zero;
                var peers = ZNet.instance != null ? ZNet.instance.GetPeers() : null;
                if (peers != null && peers.Count > 0) { pos = peers[0].m_refPos; found = true; }
            }
            if (!found) return false;
            // The position is rounded to whole metres, so (103.6, y, -42.2) gives a centre of 104,
            // -42.
            s_centre = new Vector3(Mathf.Round(pos.x), 0f, Mathf.Round(pos.z)); s_haveCentre = true;
            Plugin.Log.LogInfo("[OblaLin] [Pathing] path probe centre " + s_centre.x.ToString("F1", CultureInfo.InvariantCulture) + "," + s_centre.z.ToString("F1", CultureInfo.InvariantCulture) + " (first player position)");
            return true;
        }

        static void Run(Pathfinding pf)
        {
            if (!TryCentre()) return;
            if (s_path == null) s_path = new NavMeshPath();
            s_window++;
            var sb = new StringBuilder(512);
            foreach (var t in Agents)
            {
                var settings = pf.GetSettings(t);
                if (settings == null) continue;
                //Loads this agent's navmesh around the centre before any query.
                pf.PokeArea(s_centre, t);
                sb.Length = 0;
                sb.Append("[OblaLin] [Pathing] path probe w").Append(s_window).Append(' ').Append(t).Append(':');
                int li = 0;
                foreach (float r in Radii)
                    foreach (float ang in Angles)
                    {
                        float a = ang * Mathf.Deg2Rad;
                        // The angle is measured from +z toward +x. At 90° and r = 24, d is (24, 0,
                        // 0), so the path runs from centre + 24 x to centre - 24 x.
                        Vector3 d = new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
                        Vector3 from = s_centre + d, to = s_centre - d;
                        // Both ends get the same fixed height so that the centre's y has no
                        // effect. SnapToNavMesh takes them by ref, and the query uses the values
                        // it leaves there.
                        from.y = to.y = -10000f;
                        pf.PokeArea(from, t); pf.PokeArea(to, t);
                        sb.Append(" #").Append(li++).Append(' ');
                        // Because of the short-circuit, `to` is not snapped when `from` fails. The
                        // entry still takes its index, so entry numbers stay aligned between runs.
                        if (!pf.SnapToNavMesh(ref from, true, settings) || !pf.SnapToNavMesh(ref to, true, settings))
                        { sb.Append("nosnap"); continue; }
                        var filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
                        // A true result can still carry a partial or invalid status, which the
                        // next lines report.
                        if (!NavMesh.CalculatePath(from, to, filter, s_path)) { sb.Append("nopath"); continue; }
                        // The hash starts from the 32-bit FNV-1a offset basis. Each corner
                        // coordinate is rounded to centimetres before hashing, so x = 12.347 feeds
                        // 1235.
                        var c = s_path.corners; float len = 0f; uint h = 2166136261u;
                        for (int i = 0; i < c.Length; i++)
                        {
                            if (i > 0) len += Vector3.Distance(c[i - 1], c[i]);
                            h = Fnv(h, Mathf.RoundToInt(c[i].x * 100f)); h = Fnv(h, Mathf.RoundToInt(c[i].y * 100f)); h = Fnv(h, Mathf.RoundToInt(c[i].z * 100f));
                        }
                        sb.Append(s_path.status == NavMeshPathStatus.PathComplete ? "ok" : s_path.status == NavMeshPathStatus.PathPartial ? "partial" : "invalid").Append(' ').Append(c.Length).Append("c ").Append(len.ToString("F2", CultureInfo.InvariantCulture)).Append("m ").Append(h.ToString("X8"));
                    }
                Plugin.Log.LogInfo(sb.ToString());
            }
        }

        /// <summary>
        /// Hashes v's four bytes, lowest first, by xor and then multiply by the FNV prime. A
        /// negative v hashes its two's-complement bytes, because each round masks the low byte
        /// before the shift.
        /// </summary>
        static uint Fnv(uint h, int v) { for (int i = 0; i < 4; i++) { h ^= (uint)(v & 255); h *= 16777619u; v >>= 8; } return h; }
    }
}
