/*
 * Declares the plugin's wear-related performance settings as BepInEx config entries in the
 * "Performance" section, and stores them in static fields for other code to read. Bind creates the
 * first three feature and verify pairs, then hands off to BindF11F5 for the rest. BindF11F5 also
 * subscribes three of the toggles so that switching them at runtime calls
 * WearNTearHub.RefreshWearParts. Each field stays null until its Bind call has run.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;
using OblaLin;

namespace OblaLin.Fixes;

[HarmonyPatch]
internal static class WearPathTrims
{
    /// <summary>
    /// Each feature toggle is paired with a Verify toggle that only controls the testing aid
    /// described in its config text.
    /// </summary>
    internal static ConfigEntry<bool> W4;
    internal static ConfigEntry<bool> W4Verify;
    internal static ConfigEntry<bool> W8;
    internal static ConfigEntry<bool> W8Verify;
    internal static ConfigEntry<bool> W9;
    internal static ConfigEntry<bool> W9Verify;

    private const int Cap = 200000;
    private const int MaxMismatchLines = 50;

    /// <summary>
    /// Bound in BindF11F5 rather than Bind, so these can be set up without binding the first group.
    /// </summary>
    internal static ConfigEntry<bool> Calm;
    internal static ConfigEntry<bool> CalmVerify;
    internal static ConfigEntry<bool> Roof;
    internal static ConfigEntry<bool> RoofVerify;
    internal static ConfigEntry<bool> ServerTick;
    internal static ConfigEntry<bool> ServerTickVerify;
    /// <summary>
    /// Shared by Calm and ServerTick: it sets how often a calm piece still gets a full visit.
    /// </summary>
    internal static ConfigEntry<int> CalmEvery;

    /// <summary>
    /// Must run before anything reads these fields, since every entry is null until bound here or
    /// in BindF11F5.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        W4 = c.Bind("Performance", "Dry Piece Water Cache", true,
            "A building piece that is outside all water remembers that, instead of asking the physics engine every second whether it is under water. Asked again when water appears, changes shape or the piece moves. Same wear.");
        W4Verify = c.Bind("Performance", "Dry Piece Water Cache Verify", false,
            "Testing aid: when the remembered answer would be used, also ask the physics engine, use its answer and log any difference (Debug count every 30 seconds).");
        W8 = c.Bind("Performance", "Support Short-Circuit By Revision", true,
            "A building piece skips re-reading the pieces that hold it up when none of them (and not itself) changed since its last check found everything the same. Same support values and collapses. Needs Piece Support Owner Slots on.");
        W8Verify = c.Bind("Performance", "Support Short-Circuit By Revision Verify", false,
            "Testing aid: when the support check would be skipped, run it anyway, keep its result and log it if it did anything (Debug count every 30 seconds).");
        W9 = c.Bind("Performance", "Non-Owner Wear Visit Skip", true,
            "On a client, a building piece someone else looks after skips its once a second look refresh when its saved data, snow and health have not changed since the last one. Same look. Needs Piece Look Refresh Only On Change on.");
        W9Verify = c.Bind("Performance", "Non-Owner Wear Visit Skip Verify", false,
            "Testing aid: when the visit would be skipped, run it anyway and log it if it changed snow or the shown damage objects (Debug count every 30 seconds).");
        // Called last so that W9 already exists when BindF11F5 checks it and subscribes a refresh
        // handler to it.
        BindF11F5(c);
    }

    /// <summary>
    /// If this runs without Bind having run first, W9 is still null, so the guarded subscription
    /// below is skipped.
    /// </summary>
    internal static void BindF11F5(ConfigFile c)
    {
        Calm = c.Bind("Performance", "Calm Piece Wear Schedule", false,
            "On a client or the host, a building piece you look after that is intact, dry, not snowy, not in the Deep North or Ashlands and not damaged skips its once a second wear visit while nothing it reads has changed (its saved data, health, snow, support, rain, water, nearby building); it still gets a full visit every Calm Piece Wear Full Visit Every visits, and at least once a minute. Damage, rain, snow, a change of owner or building nearby wakes it at once. Same wear. Needs Dry Piece Water Cache and Support Short-Circuit By Revision on. Off until its town gate.");
        CalmVerify = c.Bind("Performance", "Calm Piece Wear Schedule Verify", false,
            "Testing aid: when a calm piece's visit would be skipped, run it anyway, keep its result and log it if it changed anything (Debug count every 30 seconds).");
        // AcceptableValueRange keeps the value between 1 and 16. With the default 4, a calm piece
        // gets a full visit on every fourth visit. A value of 1 gives a full visit every time.
        CalmEvery = c.Bind("Performance", "Calm Piece Wear Full Visit Every", 4,
            new ConfigDescription("Calm Piece Wear Schedule and Server Dry Piece Wear Tick: a calm piece gets a full wear visit on every this-many-th visit (the others still run every wake check), and never more than 60 seconds apart. 1 = every visit (vanilla). Off until its town gate.",
                new AcceptableValueRange<int>(1, 16)));
        Roof = c.Bind("Performance", "Piece Roof Result Cache", true,
            "A building piece that found no roof above it remembers that for up to 30 seconds instead of casting upwards again; any piece built or removed within 12 m, or the piece moving, makes it look again. Only matters while it rains or in the Deep North (and mostly with Piece Roof Check Every 4 Seconds on).");
        RoofVerify = c.Bind("Performance", "Piece Roof Result Cache Verify", false,
            "Testing aid: when the remembered 'no roof' would be used, cast anyway, use the cast's answer and log any difference (Debug count every 30 seconds).");
        ServerTick = c.Bind("Performance", "Server Dry Piece Wear Tick", false,
            "Dedicated server only (does nothing on a client or a single-player / host game): an intact, dry building piece the server looks after skips its once a second wear visit while nothing it reads has changed, with a full visit every Calm Piece Wear Full Visit Every visits (at least once a minute). Same wake rules and same wear as Calm Piece Wear Schedule. Off until its dedicated-server gate.");
        // Only Calm, ServerTick and W9 get runtime handlers here, so flipping any other entry in
        // this class triggers no refresh from this code.
        Calm.SettingChanged += (_, __) => WearNTearHub.RefreshWearParts();
        ServerTick.SettingChanged += (_, __) => WearNTearHub.RefreshWearParts();
        // The null check allows this method to run on its own, before Bind has created W9.
        if (W9 != null) W9.SettingChanged += (_, __) => WearNTearHub.RefreshWearParts();
        // This entry is bound after the subscriptions above and gets no change handler.
        ServerTickVerify = c.Bind("Performance", "Server Dry Piece Wear Tick Verify", false,
            "Testing aid: when a server piece's visit would be skipped, run it anyway, keep its result and log it if it changed anything (Debug count every 30 seconds).");
    }
}
