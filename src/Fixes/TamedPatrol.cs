using System.Reflection.Emit;
using HarmonyLib;

namespace OblaLin.Fixes
{
    // A tamed animal can keep the patrol point its spawner gave it and drift back there
    // instead of staying with its tamer. When enabled, taming clears that patrol point on
    // the owning client.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.MakeTame))]
    internal static class TamedPatrol
    {
        [HarmonyPostfix]
        static void Postfix(MonsterAI __instance)
        {
            if (Plugin.TamedForgetSpawnPoint == null || !Plugin.TamedForgetSpawnPoint.Value) return;
            if (__instance == null) return;
            var nview = __instance.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Only the owner writes to the ZDO, and only an animal with its patrol flag set has a
            // point to clear.
            if (zdo == null || !nview.IsOwner() || !zdo.GetBool(ZDOVars.s_patrol, false)) return;

            // Read before the reset so the log can show the old point; zero if none is stored.
            UnityEngine.Vector3 oldPoint = zdo.GetVec3(ZDOVars.s_patrolPoint, UnityEngine.Vector3.zero);
            __instance.ResetPatrolPoint();
            Plugin.Log.LogDebug($"[OblaLin] tamed {__instance.name}: cleared its spawner patrol point ({oldPoint.x:0},{oldPoint.z:0}, " +
                $"{UnityEngine.Vector3.Distance(oldPoint, __instance.transform.position):0} m away) so it stays with its tamer");
        }
    }
}
