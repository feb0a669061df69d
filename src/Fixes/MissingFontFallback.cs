/*
 * Gives TextMeshPro texts that reach LoadFontAsset with no font asset a fallback font, but only
 * when TMP has no default font asset. A prefix on both text component types fills the private font
 * field with a font that UiFont finds and caches. It then starts a coroutine that checks one frame
 * later whether the text's own code set a font in the meantime. Only a text still holding the
 * fallback is reported as missing: the first report is a warning and later ones go to debug. Each
 * distinct object path is reported at most once, and at most 64 paths are kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace OblaLin.Fixes;

[HarmonyPatch]
internal static class MissingFontFallback
{
    internal static ConfigEntry<bool> Enabled;
    private const int MaxWarned = 64;
    /// <summary>
    /// Reference to TMP_Text's private font asset field, so the prefix can read and write the field
    /// directly instead of going through the property.
    /// </summary>
    private static readonly AccessTools.FieldRef<TMP_Text, TMP_FontAsset> f_font = AccessTools.FieldRefAccess<TMP_Text, TMP_FontAsset>("m_fontAsset");
    private static readonly HashSet<string> s_warned = new HashSet<string>();
    private static TMP_FontAsset s_font;
    private static float s_nextResolve;
    private static float s_nextProof;
    private static bool s_saidFirst;
    private static bool s_warnedOnce;
    private static int s_filled;
    private static int s_filledWindow;
    private static int s_noFont;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Fixes", "Missing Font Fallback", true, "A mod's text that comes with no font gets the game's own UI font instead of staying blank (one warning names the object). Texts that have a font are never changed.");
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(TextMeshProUGUI), "LoadFontAsset");
        yield return AccessTools.Method(typeof(TextMeshPro), "LoadFontAsset");
    }

    private static void Prefix(TMP_Text __instance)
    {
        // Texts that already have a font leave here untouched, as does every text while the
        // feature is off.
        if (Enabled == null || !Enabled.Value || __instance == null || f_font(__instance) != null)
            return;
        // When a TMP default font asset is set, nothing is filled in here.
        if (TMP_Settings.defaultFontAsset != null)
            return;
        var font = UiFont();
        if (font == null)
        {
            // Counted for the periodic debug line. This text stays without a font, and a later
            // text can try again once UiFont's retry delay has passed.
            s_noFont++;
            return;
        }
        f_font(__instance) = font;
        s_filled++;
        s_filledWindow++;
        var path = PathOf(__instance.transform);
        if (!s_saidFirst)
        {
            s_saidFirst = true;
            Plugin.Log.LogInfo("[OblaLin] Missing Font Fallback: first use: a text with no font got the game's UI font '" + font.name + "' (" + path + ")");
        }
        // The count is checked first, so Add never runs once 64 paths are stored. A path already
        // seen is neither checked again nor reported again.
        if (s_warned.Count < MaxWarned && s_warned.Add(path))
        {
            var started = false;
            try
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.StartCoroutine(CheckLater(__instance, path, font));
                    started = true;
                }
            }
            catch (Exception)
            {
            }
            // With no plugin instance, or if starting the coroutine throws, the report is written
            // at once and treats the font as still missing.
            if (!started)
                Report(path, font, true);
        }
        var now = Time.realtimeSinceStartup;
        if (now >= s_nextProof)
        {
            s_nextProof = now + 30f;
            Plugin.Log.LogDebug(string.Format("[OblaLin] Missing Font Fallback: {0} text(s) given the UI font in the last window, {1} since start, {2} distinct object(s), {3} with no UI font found yet", s_filledWindow, s_filled, s_warned.Count, s_noFont));
            s_filledWindow = 0;
        }
    }

    private static IEnumerator CheckLater(TMP_Text text, string path, TMP_FontAsset font)
    {
        // Waits one frame so that code setting a font right after creating the text runs first.
        yield return null;
        if (text == null)
        {
            Plugin.Log.LogDebug("[OblaLin] Missing Font Fallback: text '" + path + "' was destroyed before the check");
            yield break;
        }
        // The text counts as still missing only if the field holds exactly the fallback font; any
        // other value means its mod set a font of its own.
        Report(path, font, f_font(text) == font);
    }

    private static void Report(string path, TMP_FontAsset font, bool stillMissing)
    {
        if (!stillMissing)
        {
            Plugin.Log.LogDebug("[OblaLin] Missing Font Fallback: text '" + path + "' got a font from its mod right after it was made (not missing)");
            return;
        }
        var message = "[OblaLin] Missing Font Fallback: text '" + path + "' has no font of its own (a mod's UI without its font asset); it uses the game's UI font '" + (font != null ? font.name : "?") + "'";
        if (!s_warnedOnce)
        {
            s_warnedOnce = true;
            Plugin.Log.LogWarning(message + ". Further texts are listed at Debug");
            return;
        }
        Plugin.Log.LogDebug(message);
    }

    /// <summary>
    /// Returns the cached font once one is found; otherwise it searches at most once every 5
    /// seconds and returns null in between. The search order is the HUD piece description's font,
    /// then the first loaded font asset whose name contains "Averia" ignoring case, then the first
    /// non-null loaded font asset.
    /// </summary>
    private static TMP_FontAsset UiFont()
    {
        if (s_font != null)
            return s_font;
        var now = Time.realtimeSinceStartup;
        if (now < s_nextResolve)
            return null;
        s_nextResolve = now + 5f;
        try
        {
            var hud = Hud.instance;
            if (hud != null && hud.m_pieceDescription != null && f_font(hud.m_pieceDescription) != null)
                return s_font = f_font(hud.m_pieceDescription);
            TMP_FontAsset first = null;
            foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (asset == null)
                    continue;
                if (asset.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0)
                    return s_font = asset;
                if (first == null)
                    first = asset;
            }
            return s_font = first;
        }
        catch (Exception)
        {
            // A failure caches nothing; the next attempt comes after the same 5 second delay.
            return null;
        }
    }

    /// <summary>
    /// Builds a slash-separated path from the object up through at most eight ancestors, e.g.
    /// "Canvas/Panel/Label"; any ancestors above those eight are left out.
    /// </summary>
    private static string PathOf(Transform transform)
    {
        if (transform == null)
            return "?";
        var path = transform.name;
        var depth = 0;
        for (var parent = transform.parent; parent != null && depth < 8; parent = parent.parent, depth++)
        {
            path = parent.name + "/" + path;
        }
        return path;
    }
}
