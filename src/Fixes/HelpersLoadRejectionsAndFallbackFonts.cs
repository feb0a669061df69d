using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;

namespace OblaLin.Fixes
{
    internal static class NullRefStudy0175
    {
        internal static ConfigEntry<bool> SkipMissing, Fallbacks;
        internal static void Bind(ConfigFile c)
        {
            SkipMissing = c.Bind("Loading", "Skip Objects With Missing Prefabs", true,
                "Saved objects whose mod you do not have are not looked up again on every pass once they are known to be missing. They stay in the world untouched (the server keeps them); if the mod loads later they are created as normal.");
            Fallbacks = c.Bind("UI", "Language Fallback Fonts", true,
                "Text in scripts the main font lacks (Arabic, Chinese, Thai and others, e.g. in player names) uses the game's own Noto fonts as a fallback instead of showing boxes. Checked at the main menu, on a language change and at world load.");
        }
    }

    // ZNetScene.CreateObject paid a full refused attempt for every object whose mod is missing. The missing
    // prefab hashes are now collected on the first such attempt and every later one is answered in a set
    // lookup. A dedicated server keeps the vanilla path; the save is untouched and an object of a mod the
    // user installs later is created as usual.
    [HarmonyPatch]
    internal static class SkipMissingPrefabs
    {
        private static readonly HashSet<int> s_missing = new HashSet<int>();
        /// <summary>
        /// The value -1 cannot match a real count, so the first call always records the count and
        /// clears the set.
        /// </summary>
        private static int s_prefabCount = -1;

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool Before(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            if (NullRefStudy0175.SkipMissing == null || !NullRefStudy0175.SkipMissing.Value || zdo == null || __instance == null) return true;
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return true;   // dedicated servers keep the vanilla path

            // A new prefab set (the normal course is none at all) clears the memory
            int count = __instance.m_namedPrefabs != null ? __instance.m_namedPrefabs.Count : 0;
            // A change in the count of named prefabs means hashes noted as missing may now
            // resolve. The set is dropped and learned again.
            if (count != s_prefabCount) { s_prefabCount = count; if (s_missing.Count > 0) s_missing.Clear(); }

            int prefab = zdo.GetPrefab();
            // Hash 0 is never noted as missing and always goes to vanilla.
            if (prefab == 0) return true;
            if (s_missing.Contains(prefab)) { s_skipped++; __result = null; Report(); return false; }   // the same null the slow path's own failure returns

            // When m_namedPrefabs is null, nothing is noted, so every attempt stays vanilla.
            if (__instance.m_namedPrefabs != null && !__instance.m_namedPrefabs.ContainsKey(prefab))
            {
                s_missing.Add(prefab); s_newMissing++;
                if (!s_said) { s_said = true; Plugin.Log.LogInfo("[OblaLin] Skip Objects With Missing Prefabs is on (objects of a mod this client lacks are not looked up again each pass)"); }
            }
            return true;   // the first attempt still takes the vanilla path
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        [HarmonyPostfix]
        private static void Unload() { s_missing.Clear(); s_prefabCount = -1; }

        private static int s_skipped, s_newMissing;
        private static float s_nextLog;
        private static bool s_said;
        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            if (s_nextLog > 0f && s_skipped > 0 && FfLog.DebugOn) Plugin.Log.LogDebug($"[OblaLin] [MissingPrefabs] last 30 s: {s_skipped} create(s) of objects with a missing prefab answered at once; {s_missing.Count} missing prefab type(s) known ({s_newMissing} new)");
            s_skipped = s_newMissing = 0; s_nextLog = now + 30f;
        }
    }

    // Text in scripts the main font lacks rendered as empty boxes. Every loaded font whose name starts with
    // "Noto" is added to the fallback list once it exists; Localization itself stays untouched and the
    // game's own fallback machinery does the drawing.
    [HarmonyPatch]
    internal static class LanguageFallbackFonts
    {
        /// <summary>
        /// Names only feed the session count in the log. Membership in the fallback list is decided
        /// by list.Contains.
        /// </summary>
        private static readonly HashSet<string> s_added = new HashSet<string>(StringComparer.Ordinal);

        internal static void Check(string when)
        {
            if (NullRefStudy0175.Fallbacks == null || !NullRefStudy0175.Fallbacks.Value) return;
            try
            {
                List<TMP_FontAsset> list = TMP_Settings.fallbackFontAssets;
                if (list == null) return;
                TMP_FontAsset main = TMP_Settings.defaultFontAsset;
                List<string> add = new List<string>();
                // FindObjectsOfTypeAll also returns loaded assets that are not in a scene. A font
                // loaded after this call is picked up at the next trigger.
                foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (f != null && f != main && f.name != null && f.name.StartsWith("Noto", StringComparison.Ordinal) && !list.Contains(f))
                    { list.Add(f); add.Add(f.name); s_added.Add(f.name); }
                if (add.Count > 0) Plugin.Log.LogInfo($"[OblaLin] Language Fallback Fonts ({when}): added {add.Count} fallback font(s): {string.Join(", ", add.ToArray())}; {list.Count} fallback(s) in total");
                else Plugin.Log.LogDebug($"[OblaLin] Language Fallback Fonts ({when}): no new Noto font loaded ({s_added.Count} added this session, {list.Count} fallback(s) in total)");
            }
            catch (Exception e) { Plugin.Log.LogDebug("[OblaLin] Language Fallback Fonts (" + when + ") skipped: " + e.Message); }
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        [HarmonyPostfix]
        private static void AtMenu() { Check("main menu"); }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void AtWorld() { Check("world load"); }

        [HarmonyPatch]
        private static class OnLanguage
        {
            private static MethodBase s_target;
            /// <summary>
            /// Returning false makes Harmony skip this class, so only the menu and world-load
            /// checks remain.
            /// </summary>
            private static bool Prepare()
            {
                foreach (MethodInfo m in typeof(Localization).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == "SetLanguage") { s_target = m; return true; }
                Plugin.Log.LogDebug("[OblaLin] Language Fallback Fonts: Localization.SetLanguage not found; checked at the menu and world load only");
                return false;
            }
            private static MethodBase TargetMethod() => s_target;
            private static void Postfix() { Check("language change"); }
        }
    }

    // Binds the settings of the two remaining load helpers.
    internal static class GhostLoad0175
    {
        internal static void Bind(ConfigFile c)
        {
            MissingFontFallback.Bind(c);
            LoadingUploads.Bind(c);
        }
    }
}
