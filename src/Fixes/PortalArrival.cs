/*
 * Shortens the loading screen of a distant teleport by watching the game's teleport update before
 * and after it runs. Before each update, the first sight of a trip resets all per-trip state.
 * Every 0.1 s the destination is checked, and once it counts as ready the teleport timer is moved
 * just past vanilla's 8 s so the game ends the trip itself. With the hold setting on, the release
 * first waits on the object count around the target. After each update, the end of a trip is
 * detected; the trip is logged, terrain preparation is told, and a 10 s frame-time window starts
 * that AfterFadeTick fills. All state is static, and one scratch list is shared by the three zone
 * queries.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Ends a distant teleport's loading screen once the destination is ready:
    // objects built, terrain and its collider there, and either hosting, the server
    // reporting everything sent, or the floors/walls near the target unchanged for a
    // while. Optionally holds the screen a little longer while objects still arrive.
    // Every trip is logged with its time on the loading screen and the frame times
    // of the 10 seconds after it.
    [HarmonyPatch]
    internal static class PortalArrival
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> HoldUntilSettled;

        /// <summary>
        /// The timer value at which vanilla ends a distant trip; each release writes 8.01 so the
        /// timer is just past it.
        /// </summary>
        private const float VanillaHold = 8f;
        private const float CheckEvery = 0.1f;
        private const float SupportRadius = 32f;
        private const float QuietSeconds = 0.75f;
        /// <summary>
        /// The settled-floors path cannot release before the vanilla timer reaches 3 s, even if the
        /// count has been quiet long enough.
        /// </summary>
        private const float MinFallbackTimer = 3f;
        /// <summary>
        /// No checks or area reports run until the timer passes 2 s.
        /// </summary>
        private const float FastMoveTimer = 2f;
        /// <summary>
        /// A hold ends after 0.5 s with no change in the 3 x 3 count, or after 3 s in total,
        /// whichever comes first.
        /// </summary>
        private const float HoldQuietSeconds = 0.5f;
        private const float HoldMaxSeconds = 3f;
        private const float AfterFadeSeconds = 10f;

        /// <summary>
        /// Hold state: s_holdZdos is the 3 x 3 count at the last hold check, and s_holdRising
        /// records that the count has been seen changing.
        /// </summary>
        private static bool s_holding;
        private static string s_holdWhy;
        private static float s_holdStart;
        private static float s_holdQuietSince;
        private static int s_holdZdos;
        /// <summary>
        /// The 3 x 3 count at the last not-ready check; it is meaningful only when s_prevAreaSet is
        /// true.
        /// </summary>
        private static int s_prevArea;
        private static bool s_prevAreaSet;
        private static bool s_holdRising;

        private static bool s_inTrip;
        private static bool s_released;
        private static float s_tripStart;
        private static float s_nextCheck;
        private static float s_quietSince;
        private static float s_lastTimer;
        private static string s_why;
        private static string s_lastWait;
        private static Vector3 s_tripTarget;
        private static float s_nextArea;
        /// <summary>
        /// -1 means no accepted TeleportTo has been seen yet.
        /// </summary>
        private static float s_teleportToAt = -1f;
        /// <summary>
        /// Starts at -1 so the first real count, which is never negative, counts as a change and
        /// starts the quiet clock.
        /// </summary>
        private static int s_supports = -1;
        /// <summary>
        /// A scratch list shared by AreaReport, AreaObjects and Supports; each clears and refills
        /// it, so its contents are only valid until the next of these calls.
        /// </summary>
        private static readonly List<ZDO> s_area = new List<ZDO>();
        /// <summary>
        /// Set when the local player uses a portal; Begin reads it and resets it to -1.
        /// </summary>
        private static float s_portalAt = -1f;
        private static string s_tripKind = "goto/other";

        /// <summary>
        /// A negative value means no after-fade window is running.
        /// </summary>
        private static float s_afterStart = -1f;
        private static string s_afterKind = "goto/other";
        private static float s_afterMax;
        private static int s_afterOver50;
        private static int s_afterOver33;
        private static int s_afterSkip;

        /// <summary>
        /// These field references can read and also assign the private Player fields; assigning
        /// through f_timer is how a trip is ended early.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> f_teleporting =
            AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
        private static readonly AccessTools.FieldRef<Player, bool> f_distant =
            AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");
        private static readonly AccessTools.FieldRef<Player, float> f_timer =
            AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        private static readonly AccessTools.FieldRef<Player, Vector3> f_target =
            AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        private static readonly AccessTools.FieldRef<Player, float> f_cooldown =
            AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");

        /// <summary>
        /// False until Bind has run, so the patches do nothing before the config exists.
        /// </summary>
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        private static bool HoldOn
        {
            get { return HoldUntilSettled != null && HoldUntilSettled.Value; }
        }

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Portal Arrival Ends When The Destination Is Ready", false,
                "A long-distance portal or teleport ends as soon as the destination's floors, terrain and objects are there (the server confirms it when it runs OblaLin), instead of a fixed wait. The fade-in, cooldown and vanilla's own floor check are unchanged.");
            HoldUntilSettled = c.Bind("Performance", "Portal Arrival Waits For Objects To Stop Arriving", true,
                "After the destination counts as ready, if objects in the area around you are still arriving, the loading screen stays up until they have stopped for half a second, at most 3 s longer (never past vanilla's own 8 s), so you arrive in a finished area instead of watching things pop in. When nothing is still arriving it adds no wait. You can be hit while the screen is black, which is why it is capped. Client only (does nothing on a dedicated server).");
            PortalTerrainPrepare.Bind(c);
        }

        [HarmonyPatch(typeof(Player), "TeleportTo")]
        [HarmonyPostfix]
        private static void AfterTeleportTo(Player __instance, bool __result, Vector3 pos, bool distantTeleport)
        {
            if (__instance != Player.m_localPlayer) return;
            // Records accepted calls only, so Begin can report how long after the last accepted
            // TeleportTo the trip was first seen.
            if (__result) s_teleportToAt = Time.realtimeSinceStartup;
            bool owner = __instance.m_nview != null && __instance.m_nview.IsOwner();
            Plugin.Log.LogDebug(string.Format(
                "[PortalArrive] TeleportTo {0} ({1}) to ({2:F0},{3:F0},{4:F0}): timer {5:F2} s, teleporting {6}, cooldown {7:F2} s (vanilla refuses under 2 s), owner {8}, real time {9:F1}",
                new object[] {
                    __result ? "accepted" : "refused", distantTeleport ? "distant" : "near",
                    pos.x, pos.y, pos.z, f_timer(__instance), f_teleporting(__instance),
                    f_cooldown(__instance), owner, Time.realtimeSinceStartup }));
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !f_teleporting(__instance)) return;
            float timer = f_timer(__instance);
            // A timer that went down means a new trip started.
            if (!s_inTrip || timer < s_lastTimer) Begin(__instance);
            s_lastTimer = timer;
            // The area report runs for near trips and with the setting off, so every trip is
            // logged.
            AreaReport(__instance, timer);
            // Release logic is limited to distant trips whose timer is above 2 s and at most 8 s;
            // s_released stops it after one release per trip.
            if (!On || s_released || !f_distant(__instance) || timer <= FastMoveTimer || timer > VanillaHold) return;
            if (ZNetScene.instance == null || ZDOMan.instance == null || ZNet.instance == null) return;
            float now = Time.unscaledTime;
            // Checks are spaced 0.1 s apart in unscaled time; Begin sets s_nextCheck to 0 so the
            // first check of a trip runs at once.
            if (now < s_nextCheck) return;
            s_nextCheck = now + CheckEvery;
            // Once a hold has begun, readiness is not checked again; each check only lets Release
            // recount, with the reason saved when the hold began.
            if (s_holding)
            {
                Release(__instance, s_holdWhy);
                return;
            }
            Vector3 target = f_target(__instance);
            string ready;
            string waiting = WhyNotReady(target, timer, out ready);
            if (waiting != null)
            {
                if (HoldOn)
                {
                    // Recorded on every not-ready check, so Release can compare the count at the
                    // moment of readiness with the last count taken while waiting.
                    s_prevArea = AreaObjects(target);
                    s_prevAreaSet = true;
                }
                // Logged only when the text changes; the text includes counts, so a new count logs
                // a new line.
                if (waiting != s_lastWait)
                {
                    s_lastWait = waiting;
                    Plugin.Log.LogDebug(string.Format("[PortalArrive] waiting at {0:F1} s: {1}", timer, waiting));
                }
                return;
            }
            s_holdWhy = ready;
            Release(__instance, ready);
        }

        // Ends the fade, or with the hold on keeps it up until the object count
        // around the target has been quiet for a moment or the hold reaches its cap.
        private static void Release(Player player, string why)
        {
            if (!HoldOn)
            {
                s_released = true;
                s_why = why;
                // Just past VanillaHold, so vanilla's own update ends the trip on its next pass.
                f_timer(player) = 8.01f;
                return;
            }
            float now = Time.unscaledTime;
            int count = AreaObjects(f_target(player));
            string source;
            // The label depends on the start of the reason strings built in WhyNotReady; any other
            // reason is treated as settled supports.
            if (why != null && why.StartsWith("hosting")) source = "hosting";
            else if (why != null && why.StartsWith("the server has sent")) source = "area sent";
            else source = "settled supports";

            if (!s_holding)
            {
                // If nothing arrived since the last waiting check (for example 412 objects then
                // and 412 now), the fade is released without holding.
                if (s_prevAreaSet && count == s_prevArea)
                {
                    Plugin.Log.LogDebug(string.Format("[PortalArrive] fade not held ({0}): 3 x 3 already stable at {1} objects", source, count));
                    s_released = true;
                    s_why = why + "; held +0 ms (not needed: 3 x 3 stable, " + source + ")";
                    f_timer(player) = 8.01f;
                    return;
                }
                // Starting a hold releases nothing yet; the next check, 0.1 s later, comes back
                // through the Prefix into the branch below.
                s_holding = true;
                s_holdStart = now;
                s_holdQuietSince = now;
                s_holdZdos = count;
                // With no earlier count, meaning the area was ready at the first check, the count
                // is not yet known to be rising.
                s_holdRising = s_prevAreaSet;
                return;
            }

            // Any change in the count restarts the quiet clock and marks the count as rising.
            if (count != s_holdZdos)
            {
                s_holdZdos = count;
                s_holdQuietSince = now;
                s_holdRising = true;
            }
            float held = now - s_holdStart;
            float quiet = now - s_holdQuietSince;
            string result;
            // Example: ready at the first check with 300 objects and still 300 at the next check
            // gives "not needed". Otherwise, a count quiet for 0.5 s gives "quiet", 3 s held gives
            // "cap", and anything else keeps holding.
            if (!s_holdRising && quiet > 0f) result = "not needed: 3 x 3 stable at the first check";
            else if (quiet >= HoldQuietSeconds) result = "quiet";
            else if (held >= HoldMaxSeconds) result = "cap";
            else return;

            s_holding = false;
            Plugin.Log.LogDebug(string.Format(
                "[PortalArrive] fade held +{0:F0} ms after ready ({1}), released: {2} ({3} objects in the 3 x 3, quiet {4:F2} s)",
                new object[] { held * 1000f, source, result, count, quiet }));
            s_released = true;
            s_why = string.Format("{0}; held +{1:F0} ms ({2})", why, held * 1000f, result);
            f_timer(player) = 8.01f;
        }

        // Once a second: the target zone's object count and how many are not built yet.
        private static void AreaReport(Player p, float timer)
        {
            if (timer <= FastMoveTimer || ZDOMan.instance == null || ZNetScene.instance == null) return;
            float now = Time.unscaledTime;
            if (now < s_nextArea) return;
            s_nextArea = now + 1f;
            Vector3 target = f_target(p);
            s_area.Clear();
            // A radius of 0 takes only the target's own zone, unlike the 3 x 3 zones used by
            // AreaObjects and Supports.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(target), new SimulationDistance(0, 0, false), s_area, null);
            int notCreated = 0;
            for (int i = 0; i < s_area.Count; i++)
                if (!s_area[i].Created) notCreated++;
            bool areaReady = ZNetScene.instance.IsAreaReady(target);
            Plugin.Log.LogDebug(string.Format(
                "[PortalArrive] {0} trip at {1:F1} s: target zone {2} objects, {3} not yet created; vanilla area ready {4}",
                new object[] { f_distant(p) ? "distant" : "near", timer, s_area.Count, notCreated, areaReady }));
        }

        // Objects in the 3 x 3 zones around the target.
        private static int AreaObjects(Vector3 target)
        {
            s_area.Clear();
            // A radius of 1 takes the target zone and its eight neighbours; every object counts,
            // whatever its type.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(target), new SimulationDistance(1, 0, false), s_area, null);
            return s_area.Count;
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // Runs after vanilla's update, so a trip that was in progress and is no longer
            // teleporting ended on this frame; clearing s_inTrip makes the rest run once per trip.
            if (!s_inTrip || __instance != Player.m_localPlayer || f_teleporting(__instance)) return;
            s_inTrip = false;
            // A hold still running here means vanilla's 8 s ended the trip before the hold reached
            // quiet or cap.
            if (s_holding)
            {
                s_holding = false;
                Plugin.Log.LogDebug(string.Format(
                    "[PortalArrive] fade held +{0:F0} ms after ready, released: vanilla's own 8 s path came first",
                    (Time.unscaledTime - s_holdStart) * 1000f));
            }
            // Measured from the first frame Begin saw, not from the TeleportTo call.
            float seconds = Time.unscaledTime - s_tripStart;
            string reason;
            if (!On)
                reason = TeleportWait.Enabled != null && TeleportWait.Enabled.Value ? "key off (TeleportWait / vanilla)" : "key off (vanilla)";
            else if (s_released)
                reason = "destination ready: " + s_why;
            else
                reason = "vanilla's own path (8 s or later)";
            Plugin.Log.LogInfo(string.Format("[PortalArrive] {0:F1} s on the loading screen ({1}) [{2}]", seconds, reason, s_tripKind));
            PortalTerrainPrepare.TripEnded();
            StartAfterFade();
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyPostfix]
        private static void PortalUsed(Player player)
        {
            // Marked only if the portal actually started a teleport; Begin counts the trip as a
            // portal trip if it starts within 2 s of this mark.
            if (player != null && player == Player.m_localPlayer && player.IsTeleporting())
                s_portalAt = Time.unscaledTime;
        }

        private static void StartAfterFade()
        {
            s_afterStart = Time.realtimeSinceStartup;
            s_afterKind = s_tripKind;
            s_afterMax = 0f;
            s_afterOver50 = 0;
            s_afterOver33 = 0;
            // AfterFadeTick skips frames up to this number, so the arrival frame and the one after
            // it are not counted.
            s_afterSkip = Time.frameCount + 1;
        }

        // Frame times for the 10 seconds after a trip.
        internal static void AfterFadeTick()
        {
            if (s_afterStart < 0f) return;
            if (Time.frameCount <= s_afterSkip) return;
            // Each call counts one frame; a frame over 50 ms is also counted in the over-33 ms
            // tally.
            float ms = Time.unscaledDeltaTime * 1000f;
            if (ms > s_afterMax) s_afterMax = ms;
            if (ms > 50f) s_afterOver50++;
            if (ms > 33f) s_afterOver33++;
            float elapsed = Time.realtimeSinceStartup - s_afterStart;
            // A new trip ends the window early, and the note gives the time already covered.
            if (s_inTrip)
            {
                EndAfterFade(string.Format(" (cut short by a new trip after {0:F1} s)", elapsed));
                return;
            }
            if (elapsed >= AfterFadeSeconds) EndAfterFade("");
        }

        private static void EndAfterFade(string note)
        {
            // Clearing the start stops AfterFadeTick from counting until the next trip ends.
            s_afterStart = -1f;
            Plugin.Log.LogInfo(string.Format(
                "[PortalArrive] after fade 10 s: max {0:F1} ms, {1} frames > 50 ms, {2} frames > 33 ms{3} [{4}]",
                new object[] { s_afterMax, s_afterOver50, s_afterOver33, note, s_afterKind }));
        }

        private static void Begin(Player player)
        {
            s_inTrip = true;
            s_released = false;
            s_why = null;
            s_lastWait = null;
            s_tripStart = Time.unscaledTime;
            s_nextCheck = 0f;
            s_supports = -1;
            s_quietSince = 0f;
            s_holding = false;
            s_holdWhy = null;
            s_prevAreaSet = false;
            s_holdRising = false;
            s_tripTarget = f_target(player);
            // Example: a portal used at 100.0 s and a trip first seen at 100.4 s gives "portal";
            // first seen at 102.5 s gives "goto/other". Clearing s_portalAt lets one portal use
            // label only one trip.
            s_tripKind = s_portalAt >= 0f && Time.unscaledTime - s_portalAt < 2f ? "portal" : "goto/other";
            s_portalAt = -1f;
            string sinceTeleportTo = s_teleportToAt >= 0f
                ? (Time.realtimeSinceStartup - s_teleportToAt).ToString("F1") + " s"
                : "none seen";
            Plugin.Log.LogDebug(string.Format(
                "[PortalArrive] trip first seen at vanilla timer {0:F2} s ({1}) [{2}], real time {3:F1}, fixed step {4:F1} ms, time scale {5:F2}, since the last accepted TeleportTo {6}",
                new object[] {
                    f_timer(player), f_distant(player) ? "distant" : "near", s_tripKind,
                    Time.realtimeSinceStartup, Time.fixedDeltaTime * 1000f, Time.timeScale, sinceTeleportTo }));
            LoadingWaitAreaSent.Reset();
        }

        // Returns what is still missing, or null with the reason the destination
        // counts as ready in why.
        private static string WhyNotReady(Vector3 target, float timer, out string why)
        {
            why = null;
            // The checks run in order: vanilla's area check, terrain that is not distant LOD, and
            // a built terrain collider. Only after all three pass are floors and walls counted and
            // an answer sought from hosting or the server.
            if (!ZNetScene.instance.IsAreaReady(target))
                return "objects around the target not built yet";
            Heightmap heightmap = Heightmap.FindHeightmap(target);
            if (heightmap == null || heightmap.IsDistantLod)
                return "terrain at the target not built yet";
            MeshCollider collider = heightmap.GetComponent<MeshCollider>();
            if (collider == null || collider.sharedMesh == null)
                return "terrain collider at the target not built yet";
            int supports = Supports(target);
            if (ZNet.instance.IsServer())
            {
                why = string.Format("hosting, {0} floors/walls here", supports);
                return null;
            }
            string sentNote;
            if (LoadingWaitAreaSent.AllSent(target, out sentNote))
            {
                why = string.Format("the server has sent everything here, {0} floors/walls", supports);
                return null;
            }
            float now = Time.unscaledTime;
            // A new count restarts the quiet clock and keeps waiting; because s_supports starts at
            // -1, the first count of each trip always lands here.
            if (supports != s_supports)
            {
                s_supports = supports;
                s_quietSince = now;
                return string.Format("floors/walls still arriving ({0}); {1}", supports, sentNote);
            }
            // With no floors or walls, this path never releases; only a server answer or vanilla's
            // 8 s can end the trip.
            if (supports == 0)
                return "no floors/walls known here yet; " + sentNote;
            // Example: at timer 2.6 s with the count quiet for 1 s, the check still waits until
            // the timer reaches 3 s. At timer 3.2 s with the count quiet for 0.5 s, it waits until
            // 0.75 s of quiet.
            if (timer < MinFallbackTimer || now - s_quietSince < QuietSeconds)
                return string.Format("{0} floors/walls, waiting for them to settle; {1}", supports, sentNote);
            why = string.Format("{0} floors/walls unchanged for {1:F1} s (no server answer: {2})", supports, now - s_quietSince, sentNote);
            return null;
        }

        // Solid and terrain objects within SupportRadius of the target, horizontally.
        private static int Supports(Vector3 target)
        {
            s_area.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(target), new SimulationDistance(1, 0, false), s_area, null);
            int count = 0;
            float radiusSq = SupportRadius * SupportRadius;
            for (int i = 0; i < s_area.Count; i++)
            {
                ZDO zdo = s_area[i];
                // Types ordered before Solid in the enum are skipped; Solid and every type after
                // it count.
                if (zdo.Type < ZDO.ObjectType.Solid) continue;
                Vector3 pos = zdo.GetPosition();
                float dx = pos.x - target.x;
                float dz = pos.z - target.z;
                // Height is ignored. For example, dx 20 and dz 25 give 400 + 625 = 1025, which is
                // above 32 squared (1024), so that object is not counted.
                if (dx * dx + dz * dz <= radiusSq) count++;
            }
            return count;
        }
    }
}
