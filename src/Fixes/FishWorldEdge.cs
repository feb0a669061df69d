/*
 * A postfix on the spawn-point check turns an accepted point into a refusal when the spawn's
 * prefab carries a Fish component and the point lies farther from the world centre, on the XZ
 * plane, than the world edge minus the configured distance. The edge sources are looked up once,
 * on the first call to WorldEdge, and kept as delegates that are read again on every later call.
 * Fish checks are cached per prefab for the whole session. The first refusal is logged at info
 * level, then every hundredth at debug level.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// SpawnSystem.IsSpawnPointGood refuses fish spawn points farther from the centre than the world
    /// edge minus the configured distance. The edge comes from FAT or Expand World Size when present,
    /// else the vanilla 10500.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.IsSpawnPointGood))]
    public static class FishWorldEdge
    {
        /// <summary>
        /// Set by Bind; the postfix reads both without a null check, so Bind has to run before the
        /// first patched spawn check.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Distance;

        /// <summary>
        /// Fallback edge when no other source applies, and also the value that marks the first
        /// source as reporting vanilla size.
        /// </summary>
        const float VanillaEdge = 10500f;

        /// <summary>
        /// Filled by Resolve; null means that size source is absent or could not be read.
        /// </summary>
        static Func<float> s_fatEdge;
        static Func<float> s_ewsEdge;

        /// <summary>
        /// Latches the one-time assembly scan, whether or not it found anything.
        /// </summary>
        static bool s_resolved;
        /// <summary>
        /// s_proof latches the single info-level log; s_refused counts every refusal in the session
        /// and is never reset.
        /// </summary>
        static bool s_proof;
        static int s_refused;

        /// <summary>
        /// Keyed by prefab object and never cleared.
        /// </summary>
        static readonly Dictionary<GameObject, bool> s_isFish = new Dictionary<GameObject, bool>();

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Creatures", "Stop Fish Spawning Past The World Edge", true,
                "Fish no longer spawn beyond the distance set below, so they stay out of build yards past the edge of the world. Fish already there stay.");
            Distance = cfg.Bind("Creatures", "Fish Spawn Distance From World Edge", 0f,
                new ConfigDescription("How many metres inside the world edge fish stop spawning. 0 = at the edge. Works with the world's real size.",
                    new AcceptableValueRange<float>(0f, 5000f)));
        }

        static void Postfix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
        {
            // Only points the game already accepted are rechecked; rejected points stay rejected
            // and non-fish spawns pass unchanged.
            if (!__result || !Enabled.Value || !IsFish(spawn))
                return;
            float edge = WorldEdge();
            // Example: edge 10500 and distance 200 give a limit of 10300, so a point at 10350 m is
            // refused and one at exactly 10300 m is kept.
            float limit = edge - Distance.Value;
            // Height is ignored, so water depth does not change the distance.
            float distance = Utils.LengthXZ(spawnPoint);
            if (distance <= limit)
                return;
            __result = false;
            s_refused++;
            // The first refusal is reported at info level and returns early, skipping the periodic
            // debug line.
            if (!s_proof)
            {
                s_proof = true;
                Plugin.Log.LogInfo(
                    $"[FishEdge] fish spawns stop {limit:0} m from the centre (world edge {edge:0}, distance {Distance.Value:0}); first refused: {spawn.m_prefab.name} at {distance:0} m.");
                return;
            }
            // Debug lines appear at refusal counts 100, 200, 300 and so on.
            if (s_refused % 100 == 0)
                Plugin.Log.LogDebug(
                    $"[FishEdge] {s_refused} fish spawn point(s) refused this session; last {spawn.m_prefab.name} at {distance:0} m, limit {limit:0}.");
        }

        // A per-prefab cache, so GetComponent runs once for each prefab.
        static bool IsFish(SpawnSystem.SpawnData spawn)
        {
            GameObject thing = spawn.m_prefab;
            // A missing prefab is treated as not a fish and is not cached.
            if (thing == null)
                return false;
            if (!s_isFish.TryGetValue(thing, out bool known))
                s_isFish[thing] = known = thing.GetComponent<Fish>() != null;
            return known;
        }

        static float WorldEdge()
        {
            if (!s_resolved)
                Resolve();
            // The first source wins whenever it reports something other than 10500. Example: it
            // reports 10500 and Expand World Size reports 20000, so 20000 is used; with neither
            // present, 10500 is returned.
            float theirs = s_fatEdge != null ? s_fatEdge() : VanillaEdge;
            if (theirs != VanillaEdge)
                return theirs;
            return s_ewsEdge == null ? VanillaEdge : s_ewsEdge();
        }

        static void Resolve()
        {
            // Set before scanning, so a failed or empty scan is not repeated.
            s_resolved = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Matched by exact simple assembly name, and only among assemblies already loaded
                // when the first fish spawn point is checked.
                if (assembly.GetName().Name == "ExpandWorldSize")
                    s_ewsEdge = Getter(assembly, "ExpandWorldSize.Configuration", "WorldTotalRadius");
            }
            // A null value here means WorldEdge treats this source as reporting the vanilla edge.
            s_fatEdge = FatCompat.WorldEdgeRadius;
            Plugin.Log.LogDebug($"[FishEdge] world edge from: FAT {(s_fatEdge != null ? "yes" : "no")}, " +
                $"Expand World Size {(s_ewsEdge != null ? "yes" : "no")}, else vanilla {VanillaEdge:0}.");
        }

        static Func<float> Getter(Assembly assembly, string type, string property)
        {
            try
            {
                // Finds a static property, public or not, and takes its getter even when that
                // getter is non-public.
                MethodInfo getter = assembly.GetType(type)?
                    .GetProperty(property, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetGetMethod(true);
                // Requires a float return, because binding to Func<float> needs an exact signature
                // match.
                if (getter != null && getter.ReturnType == typeof(float))
                    return (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), getter);
                Plugin.Log.LogWarning($"[FishEdge] {type}.{property} not found; that size source is skipped.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[FishEdge] reading {type}.{property} threw ({e.GetType().Name}: {e.Message}); that size source is skipped.");
            }
            // Null makes WorldEdge skip this source.
            return null;
        }
    }
}
