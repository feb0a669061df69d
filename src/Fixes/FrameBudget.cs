using BepInEx.Configuration;

namespace OblaLin.Fixes
{
    // The bundled FrameHeadroom copy's settings, bound once. Values are re-read
    // live (the callbacks run on every frame the budget rolls), so the A/B
    // commands take effect without rebinding.
    internal static class FrameBudget
    {
        /// <summary>
        /// The three settings are read through the callbacks below, never cached.
        /// </summary>
        internal static ConfigEntry<bool> Pool;
        internal static ConfigEntry<bool> Parity;
        internal static ConfigEntry<bool> Busy;

        /// <summary>The shared-budget settings: the pool, the parity slot rule, and the BusyWindow frame
        /// measure (its A/B key), bound under Performance like the rest.</summary>
        internal static void Bind(ConfigFile c)
        {
            Pool = c.Bind("Performance", "Budget Pool", true,
                "OblaLin' spread-over-frames work (terrain, dungeon rooms, locations, grass, piece cover, ownership, save snapshot, GC steps) shares one per-frame time pool sized from the measured frame headroom, so it never stacks into one frame with EBM's and FGN's. Each setting above stays that worker's maximum.");
            Parity = c.Bind("Performance", "Budget Parity", true,
                "On a tight frame, OblaLin' deferrable spread work runs only every third frame (its slot), leaving the other two frames to EBM and FGN.");
            Busy = c.Bind("Performance", "Budget Busy Window Measure", true,
                "Measure the frame as the main thread's busy span instead of the frame time, so a vsync or fps cap does not hide the headroom. A/B key.");
            // OblaLin takes slot 1 with a 0.5 ms floor. The lambdas are re-run on every roll, so a
            // change to these entries, or the A/B keys, applies from the next frame.
            FrameHeadroom.Configure("OblaLin", 1, 0.5f,
                () => PerfAbCommand.On("budgetpool", Pool),
                () => PerfAbCommand.On("budgetparity", Parity),
                () => PerfAbCommand.On("budgetbusy", Busy),
                s => Plugin.Log.LogDebug("[OblaLin] " + s),
                s => Plugin.Log.LogInfo("[OblaLin] " + s));
        }
    }
}
