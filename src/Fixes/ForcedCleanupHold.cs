using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
// The game's memory cleanup (Game.CollectResources) causes a visible freeze. When the game asks for it
// (displayMessage true) while the player is moving or fighting, the call is held back; the held cleanup
// then runs when the player has stood still for 3 s, when the player is gone, teleports, sleeps, dies
// or the game is paused, after 3 minutes of holding, or when the managed heap has grown by 512 MB
// since the hold. Other callers and dedicated servers are not affected.

/// <summary>Holds the game's memory cleanup while the player is moving or fighting.</summary>
[HarmonyPatch]
static class ForcedCleanupHold
{
    internal static ConfigEntry<bool> Enabled;

    private const float MaxHoldSeconds = 180f;   // never longer in one hold
    private const float MinStill = 3f;           // how long to stand still before the held cleanup runs
    /// <summary>
    /// 0.25 is 0.5 squared, so the squared velocity is compared without a square root.
    /// </summary>
    private const float StillSpeedSqr = 0.25f;   // a speed below half a unit a second counts as still
    private const long MaxGrowthMb = 512L;       // the managed heap growing this much releases the hold even if the player neither stands still nor stops fighting

    private static bool s_held;
    private static bool s_releasing;   // our own cleanup call passes through
    private static bool s_saidOn;
    private static float s_heldAt;

    private static float s_stillSince;                        // when standing still started this hold (<0: not standing still)
    private static long s_heapAtHold;                         // the managed heap when this hold started

    internal static void Bind(ConfigFile c)
    {
        Enabled = c.Bind("Performance", "Hold Asset Cleanup While Moving Or Fighting", true,
            "The game's occasional memory cleanup, a visible freeze, waits until you stand still, sleep, pause or teleport (at most 3 minutes).");
    }

    [HarmonyPatch(typeof(Game), nameof(Game.CollectResources))]
    [HarmonyPrefix]
    static bool Prefix(bool displayMessage)
    {
        // only the game's own call (displayMessage) is held: every other call keeps the game's original behaviour
        if (s_releasing || !displayMessage || Enabled == null || !Enabled.Value
            || (ZNet.instance != null && ZNet.instance.IsDedicated())) return true;

        // Further requests during a hold are dropped; the one held cleanup runs for all of them.
        if (s_held) return false;

        Player p = Player.m_localPlayer;
        // No player, teleport, sleep, death, pause, or a player neither fighting nor moving: the
        // cleanup runs at once as the game asked.
        if (p == null || BlackScreenOrPaused(p) || (!Fighting(p) && !Moving(p))) return true;

        s_held = true;
        s_heldAt = Time.realtimeSinceStartup;
        s_stillSince = -1f;
        s_heapAtHold = GC.GetTotalMemory(false);
        if (!s_saidOn)
        {
            s_saidOn = true;
            Plugin.Log.LogInfo("[OblaLin] asset cleanup held: the game asked for its memory cleanup while the player was moving or fighting; it runs at the next quiet moment.");
        }
        Plugin.Log.LogDebug($"[OblaLin] asset cleanup held ({(Fighting(p) ? "fighting" : "moving")}), managed heap {s_heapAtHold >> 20} MB");
        return false;
    }

    // poll once per game frame; releases when the player has been still for MinStill seconds, when the player is gone, on a black screen or pause, at the hold's time limit, or when the heap has grown too much
    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    [HarmonyPostfix]
    static void Poll()
    {
        if (!s_held) return;

        float now = Time.realtimeSinceStartup;
        Player p = Player.m_localPlayer;
        string why = null;
        // Shifting by 20 turns bytes into MB; 600,000,000 bytes of growth gives 572.
        long grew = (GC.GetTotalMemory(false) - s_heapAtHold) >> 20;
        // Release reasons are checked before stillness. Moving or fighting resets the still timer,
        // and the first still frame only starts it, so a release by standing still needs a full 3
        // s without movement.
        if (p == null) why = "no player";
        else if (BlackScreenOrPaused(p)) why = "black screen or pause";
        else if (now - s_heldAt >= MaxHoldSeconds) why = "held for the longest allowed";
        else if (grew >= MaxGrowthMb) why = $"managed heap grew {grew} MB";
        else if (Fighting(p) || Moving(p)) s_stillSince = -1f;
        else if (s_stillSince < 0f) s_stillSince = now;
        else if (now - s_stillSince >= MinStill) why = "standing still";
        if (why == null) return;

        // Cleared before the call so the prefix does not treat it as a new hold. s_releasing lets
        // this call pass, and finally resets it even if CollectResources throws.
        s_held = false;
        Plugin.Log.LogDebug($"[OblaLin] asset cleanup released after {now - s_heldAt:0.0} s: {why}");
        // With no Game instance, the held cleanup is dropped rather than kept for later.
        if (Game.instance == null) return;
        s_releasing = true;
        try { Game.instance.CollectResources(true); }
        finally { s_releasing = false; }
    }

    private static bool BlackScreenOrPaused(Player p) =>
        p.IsTeleporting() || p.IsSleeping() || p.IsDead() || Game.IsPaused();

    // a fight: attacking, or PvP cannot be switched right now
    private static bool Fighting(Player p) => p.InAttack() || !p.CanSwitchPVP();

    private static bool Moving(Player p) => p.GetVelocity().sqrMagnitude > StillSpeedSqr;
}
}
