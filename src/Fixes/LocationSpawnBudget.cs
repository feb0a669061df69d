using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

/// <summary>
/// ZoneSystem spawns world locations (villages, camps, crypts) from Update: when a sector
/// becomes active, its locations can all be built in the same frame. The game already knows
/// how to delay the work: ShouldDelayProxyLocationSpawning pushes a proxy's build to a later
/// Update.
///
/// What changes: while a local player is in the world and not teleporting, once a location
/// has been built in a frame and the frame's location building has used up its budget
/// (FrameHeadroom "locations" budget), the next location waits for a later frame. The
/// locations are a few frames later than they would be without the mod, but each frame
/// stays within budget. A frame with no location work hands its unused budget to the other
/// claimants (FrameHeadroom).
///
/// The delay is the game's own avenue; a location the game already delays stays delayed,
/// and only the timing of a location's build changes, not the location itself.
/// </summary>
[HarmonyPatch]
internal static class LocationSpawnBudget
{
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> BudgetMs = null!;

    /// <summary>
    /// Restarted by each spawn prefix and read by its postfix.
    /// </summary>
    private static readonly Stopwatch s_watch = new Stopwatch();
    private static double s_frameMs;
    /// <summary>
    /// -1 matches no frame, so the first call always rolls.
    /// </summary>
    private static int s_frame = -1;
    private static int s_frameSpawns;
    /// <summary>
    /// Zero means the report window has not started yet.
    /// </summary>
    private static float s_windowStart;
    private static int s_spawns;
    private static int s_delays;
    private static int s_heavyFrames;
    private static double s_ms;
    private static double s_worstMs;
    private static double s_worstFrameMs;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Performance", "Spread Location Spawns", true,
            "When an area loads, build its locations (villages, camps, crypts) over a few frames instead of all in one (less hitching on arrival).");
        BudgetMs = config.Bind("Performance", "Location Spawn Budget Ms", 4f,
            new ConfigDescription("With Spread Location Spawns on: milliseconds of location building per frame " +
                                  "before the rest wait a frame.", new AcceptableValueRange<float>(1f, 50f)));
    }

    private static bool On => Enabled != null && PerfAbCommand.On("locations", Enabled);

    /// <summary>
    /// Called from both the delay check and the spawn prefix. The first call in a new frame closes
    /// the previous frame's figures.
    /// </summary>
    private static void RollFrame()
    {
        int frame = Time.frameCount;
        if (frame == s_frame)
        {
            return;
        }
        // A frame counts as heavy with two or more spawns.
        if (s_frameSpawns > 1)
        {
            s_heavyFrames++;
        }
        if (s_frameMs > s_worstFrameMs)
        {
            s_worstFrameMs = s_frameMs;
        }
        s_frame = frame;
        s_frameMs = 0;
        s_frameSpawns = 0;
        // Runs only on a frame change with location work, so the 10 s window is checked at most
        // once per frame.
        Report();
    }

    private static bool BudgetApplies()
    {
        Player player = Player.m_localPlayer;
        return player != null && !player.IsTeleporting();
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.ShouldDelayProxyLocationSpawning))]
    [HarmonyPostfix]
    private static void DelayPostfix(ref bool __result)
    {
        // The budget only ever adds delays; it never lifts one the game made.
        if (__result || !On)
        {
            return; // already delayed: the game's own reasons stand, nothing added to overwrite
        }
        RollFrame();
        // The first spawn of a frame always goes ahead, so locations keep coming even when one
        // spawn costs more than the budget. No player, or a teleport under way, means no delay.
        if (s_frameSpawns == 0 || !BudgetApplies())
        {
            return; // the first location of a frame always spawns: the latency floor
        }
        // Example with a 4 ms grant: spawns of 1.5 ms go ahead at 0 and 1.5 and 3.0 ms; at 4.5 ms
        // the next waits a frame.
        if (s_frameMs < FrameHeadroom.Take("locations", BudgetMs.Value, true))
        {
            return;
        }
        __result = true;
        s_delays++;
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnProxyLocation))]
    [HarmonyPrefix]
    private static void SpawnPrefix()
    {
        RollFrame();
        s_watch.Restart();
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnProxyLocation))]
    [HarmonyPostfix]
    private static void SpawnPostfix()
    {
        s_watch.Stop();
        // Stopwatch ticks, not TimeSpan ticks.
        FrameHeadroom.Used("locations", s_watch.ElapsedTicks);
        double ms = s_watch.Elapsed.TotalMilliseconds;
        s_frameMs += ms;
        s_frameSpawns++;
        s_spawns++;
        s_ms += ms;
        if (ms > s_worstMs)
        {
            s_worstMs = ms;
        }
    }

    private static void Report()
    {
        float now = Time.realtimeSinceStartup;
        // The first call only opens the window.
        if (s_windowStart == 0f)
        {
            s_windowStart = now;
            return;
        }
        if (now - s_windowStart < 10f)
        {
            return;
        }
        // A quiet window logs nothing but is still reset.
        if (s_spawns > 0 || s_delays > 0)
        {
            Plugin.Log.LogDebug($"[OblaLin] location spawns (budget {(On ? BudgetMs.Value.ToString("0.#") + " ms" : "off")}): last {now - s_windowStart:0} s " +
                                $"{s_spawns} spawn(s), {s_ms:0.0} ms, worst spawn {s_worstMs:0.0} ms, worst frame {s_worstFrameMs:0.0} ms, " +
                                $"{s_heavyFrames} frame(s) with 2+ spawns, {s_delays} delay(s)");
        }
        s_windowStart = now;
        s_heavyFrames = s_delays = s_spawns = 0;
        s_worstFrameMs = s_worstMs = s_ms = 0;
    }
}
