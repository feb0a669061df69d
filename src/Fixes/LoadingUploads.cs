/*
 * Raises Unity's async upload time slice and buffer size while the loading screen is up, then
 * restores the values it found once the screen goes. A Harmony postfix on the HUD's black-screen
 * update decides on each call whether loading is under way. It calls Enter or Leave only when that
 * state flips, and s_inside holds the state between calls. Enter records both the values it found
 * and the values it set. Leave restores the found values only if the current ones still equal what
 * Enter set.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

[HarmonyPatch]
internal static class LoadingUploads
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<int> SliceMs;
    internal static ConfigEntry<int> BufferMb;
    /// <summary>
    /// True between a successful Enter and the next Leave; Leave does nothing while it is false.
    /// </summary>
    private static bool s_inside;
    private static bool s_saidFirst;
    private static int s_foundSlice;
    private static int s_foundBuffer;
    private static int s_setSlice;
    private static int s_setBuffer;
    private static int s_loads;
    private static float s_since;
    private static float s_nextProof;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Performance", "Faster Asset Uploads While Loading", false, "While the loading screen is up (joining a world, a portal), textures and meshes are sent to the graphics card faster; the game's own values come back as soon as the loading screen goes. Nothing changes during play.");
        SliceMs = config.Bind("Performance", "Loading Upload Time Per Frame Ms", 8, new ConfigDescription("With 'Faster Asset Uploads While Loading': milliseconds of each loading-screen frame spent sending assets to the graphics card (the game uses 2).", new AcceptableValueRange<int>(2, 33)));
        BufferMb = config.Bind("Performance", "Loading Upload Buffer Mb", 32, new ConfigDescription("With 'Faster Asset Uploads While Loading': upload buffer size while loading, in MB; the game's own size comes back after (more = faster loads, more memory while loading).", new AcceptableValueRange<int>(4, 128)));
        // Turning the key off restores the values at once instead of waiting for the next postfix
        // call. Turning it on waits for the next loading screen.
        Enabled.SettingChanged += (_, __) =>
        {
            if (!Enabled.Value)
                Leave("key turned off");
        };
    }

    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Hud), "UpdateBlackScreen");
    }

    private static void Postfix(Player player)
    {
        // Loading means the feature is on, the game exists and is not shutting down, and there is
        // either no player yet or the player is teleporting. The null check on Enabled covers
        // calls that arrive before Bind.
        var loading = Enabled != null && Enabled.Value && Game.instance != null && !Game.instance.IsShuttingDown() && (player == null || player.IsTeleporting());
        if (loading != s_inside)
        {
            if (loading)
                Enter(player == null ? "joining / waiting to spawn" : "portal");
            else
                Leave("loading screen gone");
        }
        // While loading, a debug line is written at most once per 30 seconds of real time.
        if (s_inside && Time.realtimeSinceStartup >= s_nextProof)
        {
            s_nextProof = Time.realtimeSinceStartup + 30f;
            Plugin.Log.LogDebug(string.Format("[OblaLin] Faster Asset Uploads While Loading: loading for {0:F0} s at {1} ms / {2} MB (found {3} ms / {4} MB); {5} load(s) this session", Time.realtimeSinceStartup - s_since, QualitySettings.asyncUploadTimeSlice, QualitySettings.asyncUploadBufferSize, s_foundSlice, s_foundBuffer, s_loads));
        }
    }

    private static void Enter(string why)
    {
        try
        {
            s_foundSlice = QualitySettings.asyncUploadTimeSlice;
            s_foundBuffer = QualitySettings.asyncUploadBufferSize;
            // Math.Max means values are only ever raised. Found 2 ms / 4 MB with config 8 / 32
            // sets 8 ms / 32 MB. If the game already uses 10 ms and the config says 8, 10 is kept.
            s_setSlice = Math.Max(s_foundSlice, SliceMs.Value);
            s_setBuffer = Math.Max(s_foundBuffer, BufferMb.Value);
            QualitySettings.asyncUploadTimeSlice = s_setSlice;
            QualitySettings.asyncUploadBufferSize = s_setBuffer;
            s_inside = true;
            s_loads++;
            s_since = Time.realtimeSinceStartup;
            s_nextProof = s_since + 30f;
            if (!s_saidFirst)
            {
                s_saidFirst = true;
                Plugin.Log.LogInfo(string.Format("[OblaLin] Faster Asset Uploads While Loading: first use ({0}): {1} -> {2} ms per frame, buffer {3} -> {4} MB while the loading screen is up", why, s_foundSlice, s_setSlice, s_foundBuffer, s_setBuffer));
            }
            else
            {
                Plugin.Log.LogDebug(string.Format("[OblaLin] Faster Asset Uploads While Loading: on ({0}): {1} ms / {2} MB", why, s_setSlice, s_setBuffer));
            }
        }
        catch (Exception e)
        {
            // With s_inside left false, Leave will not restore anything. Because loading still
            // differs from s_inside, the postfix calls Enter again on its next call.
            s_inside = false;
            Plugin.Log.LogDebug("[OblaLin] Faster Asset Uploads While Loading: not applied: " + e.Message);
        }
    }

    private static void Leave(string why)
    {
        if (!s_inside)
            return;
        // Cleared before the restore, so even if the restore throws, the state is closed and the
        // next loading screen starts with a fresh Enter.
        s_inside = false;
        try
        {
            // If either value differs from what Enter set, something else changed it during
            // loading, and those values are kept rather than overwritten.
            var untouched = QualitySettings.asyncUploadTimeSlice == s_setSlice && QualitySettings.asyncUploadBufferSize == s_setBuffer;
            if (untouched)
            {
                QualitySettings.asyncUploadTimeSlice = s_foundSlice;
                QualitySettings.asyncUploadBufferSize = s_foundBuffer;
            }
            var seconds = Time.realtimeSinceStartup - s_since;
            Plugin.Log.LogInfo(untouched
                ? string.Format("[OblaLin] Faster Asset Uploads While Loading: {0:F1} s on the loading screen at {1} ms / {2} MB; back to {3} ms / {4} MB ({5})", seconds, s_setSlice, s_setBuffer, s_foundSlice, s_foundBuffer, why)
                : string.Format("[OblaLin] Faster Asset Uploads While Loading: {0:F1} s on the loading screen; another mod changed the upload settings meanwhile, so theirs stay ({1})", seconds, why));
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("[OblaLin] Faster Asset Uploads While Loading: restore failed: " + e.Message);
        }
    }
}
