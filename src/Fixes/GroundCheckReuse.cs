using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Owner of the sampler switch that CharacterPathProbe and PerfProbes read at patch time. While
    /// the sampler is on, one Debug line every 10 s gives the character tick split
    /// (PerfProbes.TakeTickSplit) and the sleeping-creature steps seen and skipped.
    /// </summary>
    [HarmonyPatch]
    internal static class GroundCheckReuse
    {
        internal static ConfigEntry<bool> Sampler;
        internal static bool SamplerOn => Sampler != null && Sampler.Value;

        /// <summary>
        /// Written by SleepingCreatureTicks; read and cleared by the report.
        /// </summary>
        internal static int SleepingSeen, SleepingSkipped;

        private const float Window = 10f;
        private static float s_next;

        internal static void Bind(ConfigFile config)
        {
            Sampler = config.Bind("Debugging", "Character Tick Sampler", false,
                new ConfigDescription("Times character ticks, their steps and equipment setups, and logs them every 10 seconds (for testing). Costs a little time. Restart to change.",
                    null, new ConfigurationManagerAttributes { IsAdvanced = true }));
        }

        /// <summary>
        /// Harmony skips the class when this is false; like the probes, read only at patch time.
        /// </summary>
        private static bool Prepare() => SamplerOn;

        [HarmonyPatch(typeof(MonoUpdaters), "FixedUpdate")]
        [HarmonyPostfix]
        private static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            // The first call only opens the window.
            if (s_next == 0f) s_next = now + Window;
            if (now < s_next || !SamplerOn) return;
            // The real window is 10 s plus the overshoot.
            float secs = Window + (now - s_next);
            Plugin.Log.LogDebug("[OblaLin] tick sampler " + secs.ToString("0.0") + " s: " + PerfProbes.TakeTickSplit(secs)
                + "; sleeping creatures: " + SleepingSkipped + " of " + SleepingSeen + " step(s) skipped");
            SleepingSeen = SleepingSkipped = 0;
            s_next = now + Window;
        }
    }
}
