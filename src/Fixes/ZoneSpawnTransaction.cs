using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// A new zone whose generation fails part-way is otherwise retried on top of what it already
    /// placed, so every retry stacks another copy of the same objects on the same spots.
    /// Here everything the failed attempt created is removed and the zone is generated again
    /// cleanly next time; the error line names the mod that threw. A zone that fails three
    /// times in a row is only retried once its back-off has passed.
    /// </summary>
    [HarmonyPatch]
    internal static class ZoneSpawnTransaction
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> TestFailZone;

        private const int MaxFailures = 3;
        private const float RetryBackoffSeconds = 60f;

        private static readonly List<ZDO> s_created = new List<ZDO>();
        private static readonly Dictionary<Vector2s, int> s_failures = new Dictionary<Vector2s, int>();
        private static readonly Dictionary<Vector2s, float> s_nextTry = new Dictionary<Vector2s, float>();

        /// <summary>
        /// Assemblies that are not a mod: their frames are skipped when looking for the one to blame.
        /// </summary>
        private static readonly HashSet<string> s_ourAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "assembly_valheim", "Assembly-CSharp", "mscorlib", "netstandard", "System", "System.Core",
            "0Harmony", "OblaLin"
        };

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("World", "Clean Up A Failed Zone Spawn", true,
                "When generating a new zone fails part-way (usually another mod's error), the half-placed " +
                "objects are removed and the zone is generated again cleanly, instead of the retry placing " +
                "a second and third copy of everything on the same spots and leaving neighbouring zones " +
                "empty. One error line names the mod that failed.");
            TestFailZone = config.Bind("Debugging", "Test Fail Zone Spawn Once At", "",
                "Test tool: a zone \"x,y\" whose first generation throws right after its vegetation is placed " +
                "(once a session). Empty = off.");
        }

        /// <summary>
        /// Zone generation is only tracked on the server; everywhere else every patch in this class
        /// passes straight through.
        /// </summary>
        private static bool Active => Enabled != null && Enabled.Value &&
            ZNet.instance != null && ZNet.instance.IsServer();

        private struct State
        {
            public bool Tracking;
            public bool HadUnplacedLocation;
        }

        // ---------------- wrap: record creations, clean up on failure ----------------

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone)), HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
        private static bool Prefix(ZoneSystem __instance, Vector2s zoneID, ZoneSystem.SpawnMode mode,
            ref GameObject root, ref bool __result, out State __state)
        {
            __state = default;
            // Client spawns and nested SpawnZone calls pass through untracked. Their Tracking
            // stays false, so their finalizer leaves s_inSpawn and s_created to the outer call.
            if (!Active || mode == ZoneSystem.SpawnMode.Client || s_inSpawn)
            {
                return true;
            }
            // A zone that failed too often waits until its back-off has passed.
            if (s_nextTry.TryGetValue(zoneID, out float retryAt) && Time.unscaledTime < retryAt)
            {
                // Inside the back-off the original is skipped and the zone reports not spawned,
                // with no root.
                root = null;
                __result = false;
                return false;
            }
            __state.Tracking = true;
            // Whether the zone's location was still unplaced, so a failed attempt can set it back.
            __state.HadUnplacedLocation = __instance.m_locationInstances.TryGetValue(zoneID, out var li) && !li.m_placed;
            s_created.Clear();
            // The flag is set after the list is cleared, so only creations of this attempt are
            // recorded.
            s_inSpawn = true;
            return true;
        }

        private static bool s_inSpawn;

        /// <summary>
        /// This records every ZDO made through this overload while a tracked spawn runs, including
        /// ones other mods create.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), typeof(ZDOID), typeof(Vector3), typeof(int)), HarmonyPostfix]
        private static void ZdoCreated(ZDO __result)
        {
            if (s_inSpawn && __result != null)
            {
                s_created.Add(__result);
            }
        }

        // ---------------- test tool ----------------

        private static bool s_testThrown;

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceVegetation)), HarmonyPostfix]
        private static void TestFault(Vector2s zoneID)
        {
            // s_testThrown makes the test throw at most once per session.
            if (s_testThrown || TestFailZone == null || string.IsNullOrEmpty(TestFailZone.Value))
            {
                return;
            }
            string[] p = TestFailZone.Value.Split(',');
            // The format is two integers, e.g. "12, -3". Anything else, or another zone, does
            // nothing.
            if (p.Length != 2 || !int.TryParse(p[0].Trim(), out int zx) || !int.TryParse(p[1].Trim(), out int zy) ||
                zoneID.x != zx || zoneID.y != zy)
            {
                return;
            }
            s_testThrown = true;
            throw new InvalidOperationException("OblaLin test fault after PlaceVegetation in zone " +
                $"{zx},{zy} (Test Fail Zone Spawn Once At)");
        }

        // ---------------- finalizer: take it away, generate it again once ----------------

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone)), HarmonyFinalizer, HarmonyPriority(Priority.First + 1)]
        private static Exception Finalizer(ZoneSystem __instance, Exception __exception, Vector2s zoneID,
            ZoneSystem.SpawnMode mode, ref GameObject root, ref bool __result, State __state)
        {
            // An untracked call hands its exception on unchanged.
            if (!__state.Tracking)
            {
                return __exception;
            }
            // The flag goes off before cleanup, so nothing created from here on is counted as part
            // of the zone.
            s_inSpawn = false;
            if (__exception == null)
            {
                s_created.Clear();
                // A success wipes the zone's failure count and back-off.
                s_failures.Remove(zoneID);
                s_nextTry.Remove(zoneID);
                return null;
            }

            int destroyed = 0;
            try
            {
                // A ghost spawn still has to finish its ghost init after a failure.
                if (mode == ZoneSystem.SpawnMode.Ghost)
                {
                    ZNetView.FinishGhostInit();
                }
                // Every ZDO this attempt created goes, through its instance where there is one.
                ZNetScene scene = ZNetScene.instance;
                foreach (ZDO zdo in s_created)
                {
                    if (zdo == null || !zdo.IsValid())
                    {
                        continue;
                    }
                    // An object with an instance goes through the scene, so the GameObject goes
                    // with its ZDO. Without one, only the ZDO is destroyed.
                    ZNetView view = scene != null ? scene.FindInstance(zdo) : null;
                    if (view != null)
                    {
                        scene.Destroy(view.gameObject);
                    }
                    else
                    {
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                    destroyed++;
                }

                // The temporary objects and clear areas the game keeps for the zone being spawned.
                foreach (GameObject temp in __instance.m_tempSpawnedObjects)
                {
                    if (temp != null)
                    {
                        UnityEngine.Object.Destroy(temp);
                    }
                }
                __instance.m_tempSpawnedObjects.Clear();
                __instance.m_tempClearAreas.Clear();
                if (root != null)
                {
                    UnityEngine.Object.Destroy(root);
                    root = null;
                }
                // The location is reopened only when this attempt flipped it to placed, so the
                // next attempt places it again.
                if (__state.HadUnplacedLocation &&
                    __instance.m_locationInstances.TryGetValue(zoneID, out ZoneSystem.LocationInstance loc) && loc.m_placed)
                {
                    loc.m_placed = false;
                    __instance.m_locationInstances[zoneID] = loc;
                }
            }
            catch (Exception destroyError)
            {
                Plugin.Log.LogError($"[OblaLin] [ZoneSpawn] cleanup of zone {zoneID.x},{zoneID.y} failed too: " +
                    $"{destroyError.Message}");
            }
            s_created.Clear();

            // The count starts at 0 and is never reset by the back-off. Failures 1 and 2 retry at
            // once. Failure 3 and every later one set retryAt to now + 60 s.
            s_failures.TryGetValue(zoneID, out int count);
            count++;
            s_failures[zoneID] = count;

            string modFrame = TopModFrame(__exception);
            var tie = __exception as TargetInvocationException;
            // A TargetInvocationException only wraps the real error, so the inner one is logged.
            Exception inner = tie != null && tie.InnerException != null ? tie.InnerException : __exception;

            if (count < MaxFailures)
            {
                Plugin.Log.LogError($"[OblaLin] [ZoneSpawn] generating zone {zoneID.x},{zoneID.y} ({mode}) " +
                    $"failed: {inner.GetType().Name}: {inner.Message} (from {modFrame}). {destroyed} " +
                    $"half-placed object(s) removed; it is generated again cleanly next time (try {count}).");
            }
            else
            {
                s_nextTry[zoneID] = Time.unscaledTime + RetryBackoffSeconds;
                Plugin.Log.LogError($"[OblaLin] [ZoneSpawn] zone {zoneID.x},{zoneID.y} has FAILED {count} times " +
                    $"({inner.GetType().Name}: {inner.Message}, from {modFrame}). It stays ungenerated " +
                    $"and is retried every {RetryBackoffSeconds:0} s; fix or remove that mod. {destroyed} " +
                    $"half-placed object(s) removed.");
            }

            // Returning null swallows the exception. SpawnZone reports false, so the zone counts
            // as not generated and is tried again later.
            __result = false;
            return null;
        }

        /// <summary>
        /// The first stack frame, from the throwing end, that belongs neither to the game, the
        /// runtime nor this plugin: the mod that most likely broke the zone.
        /// </summary>
        private static string TopModFrame(Exception ex)
        {
            try
            {
                // Exceptions are searched outer to inner, and each one's frames from the throwing
                // end.
                for (Exception e = ex; e != null; e = e.InnerException)
                {
                    foreach (StackFrame frame in new StackTrace(e, false).GetFrames() ?? Array.Empty<StackFrame>())
                    {
                        MethodBase method = frame.GetMethod();
                        Type type = method?.DeclaringType;
                        if (type == null)
                        {
                            continue;
                        }
                        string asm = type.Assembly.GetName().Name;
                        // Besides the listed names, any assembly starting with UnityEngine, Mono
                        // or "System." is treated as game or runtime.
                        if (!s_ourAssemblies.Contains(asm) &&
                            !asm.StartsWith("UnityEngine", StringComparison.Ordinal) &&
                            !asm.StartsWith("Mono", StringComparison.Ordinal) &&
                            !asm.StartsWith("System.", StringComparison.Ordinal))
                        {
                            return asm + ": " + type.FullName + "." + method.Name;
                        }
                    }
                }
                // No such frame found: the first line of the exception's own stack is the next best answer.
                string first = ex.StackTrace?.Split('\n')[0]?.Trim();
                return string.IsNullOrEmpty(first) ? "no stack" : first;
            }
            catch
            {
                // A stack that cannot be read gives text, so the zone's own error line is still
                // written.
                return "stack unreadable";
            }
        }
    }
}
