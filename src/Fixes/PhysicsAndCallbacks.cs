using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace OblaLin.Fixes
{
    // Two engine settings: how long one frame's physics catch-up may take, and whether
    // collision callbacks are reused. Applied after FejdStartup.Awake; the values Unity
    // had when we first apply are recorded as vanilla and used when config turns a
    // setting off.
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
    internal static class PhysicsAndCallbacks
    {
        /// <summary>
        /// A negative value means vanilla has not been recorded yet.
        /// </summary>
        private static float s_vanillaMaxDelta = -1f;
        private static bool s_vanillaReuse;

        [HarmonyPostfix]
        private static void Postfix() => Apply("startup");

        internal static void Apply(string why)
        {
            try
            {
                // A dedicated server keeps Unity's own limits.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                {
                    Plugin.Log.LogInfo("[OblaLin] physics step cap / collision callback reuse: not applied (dedicated server: its world clock reads Unity's own limit)");
                    return;
                }
                // Recorded on the first call only, so a later Apply never records our own cap as
                // vanilla.
                if (s_vanillaMaxDelta < 0f)
                {
                    // First application: whatever Unity says now is vanilla (another mod may have set it).
                    s_vanillaMaxDelta = Time.maximumDeltaTime;
                    s_vanillaReuse = Physics.reuseCollisionCallbacks;
                }
                int steps = VpoPorts0166.MaxPhysicsSteps.Value;
                // Example: 5 steps with a fixed step of 0.02 s gives 0.1 s; against a vanilla
                // 0.333 s the cap is 0.1 s. The cap is never above vanilla, and 0 or fewer steps
                // keeps vanilla.
                float cap = steps > 0 ? Mathf.Min(s_vanillaMaxDelta, steps * Time.fixedDeltaTime) : s_vanillaMaxDelta;
                Time.maximumDeltaTime = cap;
                // ORed with vanilla, so config can turn reuse on but never turns off a reuse that
                // was already on.
                Physics.reuseCollisionCallbacks = VpoPorts0166.ReuseCallbacks.Value || s_vanillaReuse;
                Plugin.Log.LogInfo($"[OblaLin] physics catch-up ({why}): max frame step {cap:0.000} s ({(steps > 0 ? steps + " physics steps of " + Time.fixedDeltaTime.ToString("0.000") + " s" : "vanilla")}, vanilla {s_vanillaMaxDelta:0.000} s); collision callback reuse {(Physics.reuseCollisionCallbacks ? "on" : "off")} (vanilla {(s_vanillaReuse ? "on" : "off")})");
            }
            catch (System.Exception e)
            {
                // Nothing is rethrown, so the Awake postfix never breaks startup.
                Plugin.Log.LogWarning("[OblaLin] physics catch-up settings threw, left as vanilla: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
