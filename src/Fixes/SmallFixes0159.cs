using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// Several small, independent fixes, each behind its own setting.
namespace OblaLin.Fixes
{
    internal static class SmallFixes0159
    {
        /// <summary>
        /// Bind must run before patching, because the patches read .Value without a null check.
        /// </summary>
        internal static ConfigEntry<bool> Contacts;
        internal static ConfigEntry<bool> Chebyshev;
        internal static ConfigEntry<bool> MissingPrefabOnce;
        internal static ConfigEntry<bool> ContainerDebug;
        internal static ConfigEntry<bool> SpawnAreaNulls;
        internal static ConfigEntry<bool> StaminaNaN;
        internal static ConfigEntry<bool> ClothNoError;

        internal static void Bind(ConfigFile c)
        {
            Contacts = c.Bind("Performance", "Reuse Collision Contact Lists", true,
                "Characters and falling objects read their collision points without creating garbage on every physics contact.");
            Chebyshev = c.Bind("Performance", "Active Area Check Without Allocations", true,
                "The check for whether a spot is in the active area no longer creates garbage on every call.");
            MissingPrefabOnce = c.Bind("Logging", "Warn Once Per Missing Prefab", true,
                "A saved object whose mod is gone is reported once per object type instead of every time it comes into range.");
            ContainerDebug = c.Bind("Logging", "Chest Requests Only In Debug Log", true,
                "The lines vanilla prints whenever someone opens, stacks into or empties a chest go to the debug log.");
            SpawnAreaNulls = c.Bind("Creatures", "Spawners Ignore Missing Creatures", true,
                "A spawner listing a creature that does not exist (its mod was removed) drops that entry instead of throwing errors.");
            StaminaNaN = c.Bind("Creatures", "Ignore Invalid Stamina Use", true,
                "A stamina use message that is not a number is ignored, so it cannot break the stamina bar.");
            ClothNoError = c.Bind("Logging", "Cloth Wind Without Cloth Stays Quiet", true,
                "A cape or cloth piece missing its cloth component turns its wind effect off quietly instead of logging an error and failing later.");
        }

        // When BetterZeeLog is installed it changes these log lines itself, so the
        // log routing here is left out and the line is left to it.
        internal static bool BetterZeeLogLoaded(string what)
        {
            // The key is the plugin GUID, not its display name.
            bool installed = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("redseiko.valheim.betterzeelog");
            if (installed)
                Plugin.Log.LogInfo("[OblaLin] BetterZeeLog is loaded and changes " + what +
                    " itself: OblaLin leaves that log line to it");
            return installed;
        }

        // Replaces calls to ZLog.<name> with the helper. Matching the declaring type
        // as well as the name leaves other methods of the same name untouched.
        internal static IEnumerable<CodeInstruction> SwapZLog(IEnumerable<CodeInstruction> code,
            string name, MethodInfo helper)
        {
            int swapped = 0;
            // This is a lazy iterator, so the count and the warning happen only when Harmony
            // enumerates the whole sequence. With no match, the code passes through unchanged.
            foreach (var ins in code)
            {
                if (ins.operand is MethodInfo m && m.DeclaringType == typeof(ZLog) && m.Name == name)
                {
                    // The opcode stays as it is, so the helper must be static and take the same
                    // parameters as the ZLog method it replaces, because the arguments are already
                    // on the stack.
                    ins.operand = helper;
                    swapped++;
                }
                yield return ins;
            }
            if (swapped == 0)
                Plugin.Log.LogWarning("[OblaLin] no ZLog." + name + " call found to route to " + helper.Name +
                    ": that log change is inactive");
        }
    }

    // Collision.contacts returns a fresh array on every call. Character.OnCollisionStay,
    // ImpactEffect.OnCollisionEnter and FloatingTerrain.OnCollisionStay read it on
    // every physics contact. They get a cached array per contact count instead,
    // filled with GetContacts; a count above 32 is left to vanilla.
    [HarmonyPatch]
    internal static class CollisionContactsReuse
    {
        private const int MaxCached = 32;

        // One array per count 0..32.
        private static readonly ContactPoint[][] s_bySize = new ContactPoint[MaxCached + 1][];

        internal static ContactPoint[] Get(Collision c)
        {
            int n;
            // n is assigned only when the setting is on, and the setting is read on every call, so
            // changing it applies to the next contact.
            if (!SmallFixes0159.Contacts.Value || (n = c.contactCount) > MaxCached)
                return c.contacts;
            // The cached array is shared by every caller with the same count and is overwritten by
            // the next Get for that count, so a caller must finish with it before that. Its length
            // equals contactCount, so loops over Length see the same points as vanilla; a count of
            // 0 gives an empty array.
            ContactPoint[] a = s_bySize[n] ?? (s_bySize[n] = new ContactPoint[n]);
            c.GetContacts(a);
            return a;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), "OnCollisionStay");
            yield return AccessTools.Method(typeof(ImpactEffect), "OnCollisionEnter");
            yield return AccessTools.Method(typeof(FloatingTerrain), "OnCollisionStay");
        }

        private static readonly MethodInfo s_get = AccessTools.PropertyGetter(typeof(Collision), "contacts");

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase original)
        {
            int swapped = 0;
            var helper = AccessTools.Method(typeof(CollisionContactsReuse), "Get");
            foreach (var ins in code)
            {
                if (ins.operand is MethodInfo m && m == s_get)
                {
                    // The helper is static and takes the Collision as its argument. The instance
                    // already on the stack becomes that argument, so the callvirt of the getter
                    // must become a plain call.
                    ins.opcode = OpCodes.Call;
                    ins.operand = helper;
                    swapped++;
                }
                yield return ins;
            }
            if (swapped == 0)
                Plugin.Log.LogWarning("[OblaLin] " + original.DeclaringType.Name + "." + original.Name +
                    ": no Collision.contacts read found, contact reuse inactive there");
        }
    }

    // ChebyshevDistance(Vector3,Vector3): the largest per-axis distance, computed
    // directly.
    [HarmonyPatch(typeof(Utils), nameof(Utils.ChebyshevDistance),
        new[] { typeof(Vector3), typeof(Vector3) })]
    internal static class ChebyshevNoAlloc
    {
        [HarmonyPrefix]
        private static bool Prefix(Vector3 a, Vector3 b, ref float __result, bool __runOriginal)
        {
            // Another prefix has already skipped the original, so this one also skips it and
            // leaves the __result that prefix set.
            if (!__runOriginal) return false;
            if (!SmallFixes0159.Chebyshev.Value) return true;
            float dx = Mathf.Abs(a.x - b.x);
            float dy = Mathf.Abs(a.y - b.y);
            float dz = Mathf.Abs(a.z - b.z);
            // Example: a = (0,0,0) and b = (3,-5,2) give dx 3, dy 5 and dz 2, so the result is 5.
            float m = dx > dy ? dx : dy;
            __result = dz > m ? dz : m;
            return false;
        }
    }

    // A world saved with mods that have since been removed names prefabs that do not
    // exist. Vanilla prints one line every time one of them is asked for: at
    // ZLog.LogWarning in ZNetScene.CreateObject and at ZLog.Log in
    // ZNetScene.RPC_SpawnObject. Each line logs once per name instead.
    [HarmonyPatch]
    internal static class MissingPrefabLines
    {
        private static readonly HashSet<string> s_seen = new HashSet<string>();

        private static bool First(object o)
        {
            // Add returns false for a name already seen, so only the first line per name logs.
            // Every message that is not a string shares one key, so only the first of those logs.
            // The set is never cleared and grows by one entry per distinct line. With the setting
            // off, nothing is added.
            return !SmallFixes0159.MissingPrefabOnce.Value || s_seen.Add(o as string ?? "");
        }

        internal static void Warn(object o) { if (First(o)) ZLog.LogWarning(o); }
        internal static void Info(object o) { if (First(o)) ZLog.Log(o); }

        [HarmonyPatch(typeof(ZNetScene), "RPC_SpawnObject")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Spawn(IEnumerable<CodeInstruction> code)
        {
            return SmallFixes0159.SwapZLog(code, "Log", AccessTools.Method(typeof(MissingPrefabLines), "Info"));
        }

        // Left to BetterZeeLog when it is loaded, since it replaces ZLog.LogWarning itself.
        [HarmonyPatch]
        private static class CreateObjectLine
        {
            /// <summary>
            /// When this returns false, Harmony skips only this nested class, and the
            /// RPC_SpawnObject line is still routed.
            /// </summary>
            private static bool Prepare() => !SmallFixes0159.BetterZeeLogLoaded("the missing-prefab line in ZNetScene.CreateObject");

            [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Create(IEnumerable<CodeInstruction> code)
            {
                return SmallFixes0159.SwapZLog(code, "LogWarning", AccessTools.Method(typeof(MissingPrefabLines), "Warn"));
            }
        }
    }

    // Vanilla logs every chest open, stack and take-all at ZLog.Log. With the setting
    // on these lines go to the debug log. Left as they are when BetterZeeLog is loaded.
    [HarmonyPatch]
    internal static class ContainerLinesDebug
    {
        internal static void Line(object o)
        {
            if (SmallFixes0159.ContainerDebug.Value) Plugin.Log.LogDebug(o);
            else ZLog.Log(o);
        }

        private static bool Prepare() => !SmallFixes0159.BetterZeeLogLoaded("the chest request lines");

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Container), "RPC_RequestOpen");
            yield return AccessTools.Method(typeof(Container), "RPC_RequestStack");
            yield return AccessTools.Method(typeof(Container), "RPC_RequestTakeAll");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            return SmallFixes0159.SwapZLog(code, "Log", AccessTools.Method(typeof(ContainerLinesDebug), "Line"));
        }
    }

    // A creature prefab removed by a mod leaves an entry without a prefab in the
    // spawner's list, and vanilla then throws NullReferenceExceptions. Such entries
    // are dropped when the spawner wakes up, logged at debug per spawner.
    [HarmonyPatch(typeof(SpawnArea), "Awake")]
    internal static class SpawnAreaDropNulls
    {
        [HarmonyPrefix]
        private static void Prefix(SpawnArea __instance)
        {
            if (!SmallFixes0159.SpawnAreaNulls.Value || __instance.m_prefabs == null) return;
            // Removing the entries before vanilla Awake means Awake only sees entries that have a
            // prefab. Both a null entry and an entry with a null prefab are dropped.
            int removed = __instance.m_prefabs.RemoveAll(s => s == null || s.m_prefab == null);
            if (removed > 0)
                Plugin.Log.LogDebug("[OblaLin] spawner '" + __instance.name + "': dropped " +
                    removed + " entr(ies) with a missing creature");
        }
    }

    // A stamina use message carrying NaN would corrupt the stamina value, so it is
    // ignored: NaN is never a real value.
    [HarmonyPatch(typeof(Player), "RPC_UseStamina")]
    internal static class StaminaNaNGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(long sender, float v)
        {
            // Only NaN is filtered here; every other value goes on to vanilla.
            if (!SmallFixes0159.StaminaNaN.Value || !float.IsNaN(v)) return true;
            Plugin.Log.LogDebug("[OblaLin] ignored a stamina use that is not a number (sender " + sender + ")");
            return false;
        }
    }

    // A PlayerClothWindShelter without its cloth component logs an error in Awake
    // and fails later. With the setting on, the error goes to the debug log, the
    // component is disabled after Awake and SetPlayer is skipped for it.
    [HarmonyPatch]
    internal static class ClothShelterNoCloth
    {
        private static readonly System.Reflection.FieldInfo s_cloth = AccessTools.Field(typeof(PlayerClothWindShelter), "m_cloth");
        /// <summary>
        /// The cast makes == use Unity's comparison, so a destroyed component also counts as no
        /// cloth.
        /// </summary>
        private static bool NoCloth(PlayerClothWindShelter s) { return (s_cloth.GetValue(s) as UnityEngine.Object) == null; }

        internal static void Line(object o)
        {
            if (SmallFixes0159.ClothNoError.Value) Plugin.Log.LogDebug(o);
            else ZLog.LogError(o);
        }

        [HarmonyPatch(typeof(PlayerClothWindShelter), "Awake")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Quiet(IEnumerable<CodeInstruction> code)
        {
            return SmallFixes0159.SwapZLog(code, "LogError", AccessTools.Method(typeof(ClothShelterNoCloth), "Line"));
        }

        [HarmonyPatch(typeof(PlayerClothWindShelter), "Awake")]
        [HarmonyPostfix]
        private static void Disable(PlayerClothWindShelter __instance)
        {
            // This runs after Awake, so the error line has already been routed by the transpiler
            // above. A disabled component gets no further Update calls from Unity.
            if (SmallFixes0159.ClothNoError.Value && NoCloth(__instance)) __instance.enabled = false;
        }

        [HarmonyPatch(typeof(PlayerClothWindShelter), "SetPlayer")]
        [HarmonyPrefix]
        private static bool Set(PlayerClothWindShelter __instance) { return !SmallFixes0159.ClothNoError.Value || !NoCloth(__instance); }
    }

    // A distant teleport normally holds the loading screen for 8 seconds. From 3 s
    // on, once the object count around the target has not changed for 1.5 s and
    // IsAreaReady(target) is true, the timer is moved to the end of the fade.
    [HarmonyPatch]
    internal static class TeleportWait
    {
        internal static ConfigEntry<bool> Enabled;
        private const float MinSeconds = 3f;        // never end before this
        private const float SettleSeconds = 1.5f;   // count unchanged this long => stopped filling
        private const float VanillaHold = 8f;       // the cap in Player.UpdateTeleport

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Portal Arrival Ends When The Area Is Loaded", true,
                "A long-distance portal or teleport ends as soon as the area around you has loaded, instead of always waiting 8 seconds.");
        }

        private static int s_lastCount = -1;
        private static float s_countSince;

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            // PortalArrival handles the trip when its setting is on.
            if (PortalArrival.On) { s_lastCount = -1; return; }
            // Resetting to -1 makes the next trip start its count fresh instead of comparing
            // against the last trip's area.
            if (!Enabled.Value || __instance != Player.m_localPlayer
                || !__instance.m_teleporting || !__instance.m_distantTeleport) { s_lastCount = -1; return; }
            float t = __instance.m_teleportTimer;
            // Nothing is sampled before 3 s, and the first sample always differs from -1, so the
            // earliest end is 3 + 1.5 = 4.5 s on the timer.
            if (t < MinSeconds || t > VanillaHold || ZNetScene.instance == null) return;
            Vector3 target = __instance.m_teleportTargetPos;
            int count = LoadingWait.AreaObjects(target);
            if (count != s_lastCount) { s_lastCount = count; s_countSince = t; return; }
            // A count of 0 never counts as settled, because an empty area looks the same as one
            // that has not arrived yet.
            if (count == 0 || t - s_countSince < SettleSeconds || !ZNetScene.instance.IsAreaReady(target)) return;
            Plugin.Log.LogDebug("[OblaLin] portal arrival: done at " + t.ToString("0.0") + " s, " +
                count + " objects unchanged for " + (t - s_countSince).ToString("0.0") + " s, area ready");
            // Just past the vanilla hold, so UpdateTeleport ends the trip.
            __instance.m_teleportTimer = 8.01f;
            // The next trip then starts without a leftover count.
            s_lastCount = -1;
        }
    }
}
