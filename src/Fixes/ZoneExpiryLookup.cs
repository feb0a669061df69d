using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using OblaLin.Api;
using UnityEngine;

namespace OblaLin.Fixes
{
    // ZoneSystem.UpdateTTL: a zone past the zone TTL expires unless an instance is still in
    // it. Instead of a search per zone, the zones holding an instance are filed once per call
    // and each zone's answer becomes a set read. A zone whose centre a test registered through
    // FixesApi.RegisterAreaKeepAlive keeps alive does not expire either.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.UpdateTTL))]
    internal static class ZoneExpiryLookup
    {
        internal static ConfigEntry<bool> Enabled;
        private static readonly HashSet<Vector2s> s_occupied = new HashSet<Vector2s>();
        private static readonly List<Vector2s> s_gone = new List<Vector2s>();
        private static int s_expired, s_keptAlive;
        private static float s_nextLog;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Zone Expiry Lookup", true,
                "When the game checks which loaded zones have expired, it reads which zones still hold something from one table built per check, instead of searching once per zone. Same zones unload.");
        }

        [HarmonyPrefix]
        private static bool Prefix(ZoneSystem __instance, float dt)
        {
            if (Enabled == null || !Enabled.Value || ZNetScene.instance == null) return true;
            s_occupied.Clear();
            foreach (KeyValuePair<ZDO, ZNetView> inst in ZNetScene.instance.m_instances)
            {
                if (inst.Key != null) s_occupied.Add(inst.Key.GetSector());
            }
            s_gone.Clear();
            foreach (KeyValuePair<Vector2s, ZoneSystem.ZoneData> zone in __instance.m_zones)
            {
                ZoneSystem.ZoneData data = zone.Value;
                data.m_ttl += dt;
                if (data.m_ttl <= __instance.m_zoneTTL || s_occupied.Contains(zone.Key)) continue;
                if (FixesApi.KeptAliveBy(ZoneSystem.GetZonePos(zone.Key)) != null)
                {
                    s_keptAlive++;
                    continue;
                }
                s_gone.Add(zone.Key);
            }
            // Removed after the walk: the dictionary cannot change while it is enumerated.
            for (int i = 0; i < s_gone.Count; i++)
            {
                ZoneSystem.ZoneData data = __instance.m_zones[s_gone[i]];
                if (data.m_root != null) Object.Destroy(data.m_root);
                __instance.m_zones.Remove(s_gone[i]);
            }
            s_expired += s_gone.Count;
            s_gone.Clear();
            s_occupied.Clear();
            Report();
            return false;
        }

        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            if (s_nextLog > 0f && FfLog.DebugOn && s_expired + s_keptAlive > 0)
                Plugin.Log.LogDebug($"[OblaLin] zone expiry (last 30 s): {s_expired} zone(s) expired, {s_keptAlive} expiry check(s) kept alive by a registered area");
            s_nextLog = now + 30f;
            s_expired = s_keptAlive = 0;
        }
    }
}
