/*
 * Steps in front of the game's spawn-point search during a bed respawn. When the respawn wait is
 * between the load duration and twice that, the area is ready and no bed is within 5 units, it
 * reports "not found yet" and advances the wait itself. This holds the bed spawn instead of
 * letting the original method run.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // When spawning at the custom spawn point (bed) and the respawn load time has just run out while the area is ready but no bed
    // has been found nearby yet, keep waiting (up to twice the load duration) instead of giving up on the bed spawn.
    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    internal static class BedSpawnKeep
    {
        /// <summary>
        /// The field accessors reach private Game fields by name. Wait is written as well as read,
        /// because the skipped original no longer advances it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, float> Wait =
            AccessTools.FieldRefAccess<Game, float>("m_respawnWait");
        private static readonly AccessTools.FieldRef<Game, PlayerProfile> Profile =
            AccessTools.FieldRefAccess<Game, PlayerProfile>("m_playerProfile");
        private static readonly AccessTools.FieldRef<Game, bool> AfterDeath =
            AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");
        private static readonly MethodInfo FindBed =
            AccessTools.Method(typeof(Game), "FindBedNearby");
        private static readonly HashSet<Vector3> Logged = new HashSet<Vector3>();

        [HarmonyPrefix]
        private static bool Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
        {
            PlayerProfile prof = Profile(__instance);
            // If any needed piece is missing, the original method runs unchanged.
            if (prof == null || FindBed == null || ZNetScene.instance == null || ZNet.instance == null) return true;
            if (!AfterDeath(__instance) && prof.HaveLogoutPoint()) return true; // logout point spawn is left to vanilla
            if (!prof.HaveCustomSpawnPoint()) return true;

            // This adds this call's dt to get the wait the original would reach. For example, with
            // a load duration of 4, w = 5.2 falls inside (4, 8) and is held, while 8.0 or more
            // lets the original run.
            float w = Wait(__instance) + dt;
            float max = __instance.m_respawnLoadDuration;
            if (w <= max || w >= 2f * max) return true; // not the window where the load tolerance just elapsed

            Vector3 c = prof.GetCustomSpawnPoint();
            if (!ZNetScene.instance.IsAreaReady(c)) return true;

            // Calls FindBedNearby by reflection, centred on the spawn point with a radius of 5.
            if (FindBed.Invoke(__instance, new object[] { c, 5.0f }) != null) return true; // bed already in range, normal spawn

            // Because the original is skipped, the counter must be advanced here; otherwise w
            // would never reach 2 × max and the window would never end.
            Wait(__instance) = w; // keep the bed spawn in sight instead
            usedLogoutPoint = false;
            ZNet.instance.SetReferencePosition(c);
            point = Vector3.zero;
            // A false result with a zero point reports that no spawn point was found on this call.
            __result = false;
            // Logs once for each exact spawn position.
            if (Logged.Add(c))
                Plugin.Log.LogDebug($"[OblaLin] bed not found yet at spawn point ({c.x:0},{c.z:0}) after {w:0.0}s; kept the bed spawn, waiting up to {2f * max:0}s");
            return false;
        }
    }
}
