/*
 * Skips the per-frame brightness and wobble update of flickering point and spot lights whose reach
 * cannot fall inside the camera's view, advancing only their flicker clock so they resume exactly
 * in step. LightFlickerOwner is ticked from outside and, at most every 2 s, applies or removes the
 * Harmony prefix on LightFlicker.CustomUpdate. It does so depending on the option, the hook's
 * failure flag and whether the other mod's flicker LOD reports itself active. The hook reads the
 * camera once per frame, tests each light's range sphere against a widened view cone, can
 * cross-check sampled skips against Unity's exact frustum planes, and writes a 30 s census.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    internal static class OffScreenLightFlicker
    {
        internal static ConfigEntry<bool> On, Verify;

        /// <summary>
        /// Both classes null-check On, so before Bind runs they behave as if the option were off.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Performance", "Skip Off-Screen Light Flicker", true,
                "Flickering torches, fires and lamps whose light cannot reach anything on your screen stop working out " +
                "their flicker until they could be seen again; they pick up the exact flicker they would have had. " +
                "Skips: the brightness and wobble update of lights fully behind or beside you. Turn off to test.");
            Verify = c.Bind("Debugging", "Verify Off-Screen Light Flicker", false,
                "Testing aid: on sampled skips, also runs Unity's exact camera frustum test and logs a Warning (and turns " +
                "the skip off for this session) if a skipped light's range could have been on screen.");
        }
    }

    // Keeps the LightFlicker.CustomUpdate prefix patched only while the skip is on, has not failed, and the other
    // mod's flicker LOD is not active; checked every 2 s.
    internal static class LightFlickerOwner
    {
        /// <summary>
        /// Created lazily on the first switch, together with the two method handles below.
        /// </summary>
        private static Harmony s_harmony;
        private static MethodBase s_original;
        private static MethodInfo s_prefix;
        /// <summary>
        /// s_patched mirrors whether the prefix is applied; s_broken stops every further switch for
        /// the session once one has thrown.
        /// </summary>
        private static bool s_patched, s_broken;
        private static float s_next;
        internal static int Changes;

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // Throttled by unscaled time, so pausing or time scaling does not change the 2 s
            // rhythm.
            if (now < s_next || s_broken) return;
            s_next = now + 2f;
            bool want = OffScreenLightFlicker.On != null && OffScreenLightFlicker.On.Value
                        && !OffScreenLightFlickerHook.Dead && !OffScreenLightFlickerHook.EbmFlickerActive();
            // Harmony is touched only when the wanted state differs from the applied one, so a
            // steady state costs one comparison per check.
            if (want == s_patched) return;
            try
            {
                if (s_harmony == null)
                {
                    s_harmony = new Harmony(Plugin.PluginGuid);
                    s_original = AccessTools.Method(typeof(LightFlicker), "CustomUpdate");
                    s_prefix = AccessTools.Method(typeof(OffScreenLightFlickerHook), "BeforeCustomUpdate");
                    // A missing method goes through the catch below, which sets s_broken, so the
                    // lookup is not retried every 2 s.
                    if (s_original == null || s_prefix == null)
                        throw new MissingMethodException("LightFlicker.CustomUpdate or the FF prefix");
                }
                if (want)
                {
                    s_harmony.Patch(s_original, new HarmonyMethod(s_prefix));
                    Plugin.Log.LogInfo("[OblaLin] Skip Off-Screen Light Flicker patched (EBM's LightFlickerLod is not active)");
                }
                else
                {
                    // Unpatching with the specific prefix removes only this prefix and leaves any
                    // other patches on CustomUpdate in place.
                    s_harmony.Unpatch(s_original, s_prefix);
                    Plugin.Log.LogInfo("[OblaLin] Skip Off-Screen Light Flicker unpatched: " +
                        (OffScreenLightFlickerHook.EbmFlickerActive() ? "EBM's LightFlickerLod owns the flicker lights (one owner)" : "turned off"));
                }
                s_patched = want;
                Changes++;
            }
            catch (Exception e)
            {
                s_broken = true;
                Plugin.Log.LogError("[OblaLin] Skip Off-Screen Light Flicker owner switch stopped for this session (cfg untouched): " +
                    e.GetType().Name + ": " + e.Message);
            }
        }
    }

    // Prefix on LightFlicker.CustomUpdate: a point or spot light whose range sphere lies wholly outside the camera's
    // view cone (half-angle widened by a slack) only advances its flicker time; everything else runs as usual.
    internal static class OffScreenLightFlickerHook
    {
        /// <summary>
        /// Slack of 0.349 rad (about 20 degrees) is added to the cone half-angle, and 2 units are
        /// added to each light's radius; both widen the test so borderline lights keep updating.
        /// </summary>
        private const float SlackRad = 0.34906584f;
        private const float ExtraRange = 2f;

        /// <summary>
        /// s_dead is set by any exception in the prefix; LightFlickerOwner reads it through Dead
        /// and unpatches on its next check.
        /// </summary>
        private static bool s_haveCam, s_dead, s_said;
        private static Camera s_camObj;
        private static Vector3 s_camPos, s_camFwd;
        private static float s_halfRad;
        private static int c_calls, c_skipped;
        private static float s_nextLog;
        /// <summary>
        /// Cached getter of the other mod's flag; s_ebmLooked makes the reflection lookup happen at
        /// most once.
        /// </summary>
        private static Func<bool> s_ebmFlicker;
        private static bool s_ebmLooked;

        /// <summary>
        /// When s_check reports Off, the prefix lets every update run.
        /// </summary>
        private static readonly SelfCheck s_check = new SelfCheck("Skip Off-Screen Light Flicker", "LightFlickerSkip", 200, 500, true);
        private static readonly Plane[] s_planes = new Plane[6];
        /// <summary>
        /// Frame stamps start at -1, so the first frame always refreshes the camera and the planes.
        /// </summary>
        private static int s_camFrame = -1;
        private static int s_planesFrame = -1;

        internal static bool Dead => s_dead;

        // Camera position, direction and widened view-cone half-angle, read once per frame.
        private static bool CameraReady()
        {
            int frame = Time.frameCount;
            // Every light in the same frame shares one camera read.
            if (frame == s_camFrame) return s_haveCam;
            s_camFrame = frame;
            Camera cam = Utils.GetMainCamera();
            s_haveCam = cam != null;
            if (!s_haveCam) return false;
            s_camObj = cam;
            Transform t = cam.transform;
            s_camPos = t.position;
            s_camFwd = t.forward;
            float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = cam.aspect;
            // Half-angle of the cone enclosing the frustum's corners: the corner direction has
            // tangent tanHalf·√(1+aspect²). Example: fov 60 and aspect 16/9 give 0.577·2.04 =
            // 1.18, atan = 0.867 rad, plus slack = 1.22 rad.
            s_halfRad = Mathf.Atan(tanHalf * Mathf.Sqrt(1f + aspect * aspect)) + SlackRad;
            // The census therefore runs only on frames where some light reached the camera step.
            CensusLine();
            return true;
        }

        // True while the other mod reports that its LightFlickerLod is active; looked up once by reflection.
        internal static bool EbmFlickerActive()
        {
            if (!s_ebmLooked)
            {
                s_ebmLooked = true;
                try
                {
                    // Passing false makes a missing type yield null instead of throwing; the whole
                    // chain then leaves the delegate null and the result false.
                    MethodInfo getter = Type.GetType("BelriNia.EbmApi, BelriNia", false)
                        ?.GetProperty("LightFlickerLodActive", BindingFlags.Static | BindingFlags.Public)?.GetGetMethod();
                    if (getter != null && getter.ReturnType == typeof(bool))
                        s_ebmFlicker = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
                }
                catch
                {
                    s_ebmFlicker = null;
                }
            }
            if (s_ebmFlicker == null) return false;
            try
            {
                return s_ebmFlicker();
            }
            catch
            {
                // A getter that throws is dropped for good, so later calls report the other mod as
                // inactive.
                s_ebmFlicker = null;
                return false;
            }
        }

        internal static bool BeforeCustomUpdate(LightFlicker __instance, float deltaTime, Light ___m_light, ref float ___m_time, bool ___m_smoothFlicker)
        {
            if (s_dead || OffScreenLightFlicker.On == null || !OffScreenLightFlicker.On.Value || s_check.Off) return true;
            if (EbmFlickerActive()) return true;
            try
            {
                c_calls++;
                // Disabled lights, smooth flicker and lights with a positive ttl always run the
                // game's update.
                if (___m_light == null || !___m_light.enabled || ___m_smoothFlicker || __instance.m_ttl > 0f) return true;
                LightType type = ___m_light.type;
                if (type != LightType.Point && type != LightType.Spot) return true;
                if (!CameraReady()) return true;

                Vector3 toLight = ___m_light.transform.position - s_camPos;
                // Example: range 8 and movement 0.5 give radius 10.5.
                float radius = ___m_light.range + Mathf.Abs(__instance.m_movement) + ExtraRange;
                float sqrDist = toLight.sqrMagnitude;
                if (sqrDist <= radius * radius) return true;             // camera inside the light's reach
                float dist = Mathf.Sqrt(sqrDist);
                // A sphere of radius r at distance d subtends asin(r/d). It can be in view only if
                // its centre lies within halfRad plus that angle of the forward axis. Example: r
                // 10, d 40 gives 0.253. With halfRad 1.22 the reach is 1.47, cos 0.10, so a light
                // straight behind (dot −1) is skipped.
                float reach = s_halfRad + Mathf.Asin(radius / dist);
                if (reach >= Mathf.PI) return true;
                if (Vector3.Dot(s_camFwd, toLight) / dist >= Mathf.Cos(reach)) return true;   // could be in view

                if (s_check.Sample(OffScreenLightFlicker.Verify != null && OffScreenLightFlicker.Verify.Value))
                {
                    int frame = Time.frameCount;
                    if (frame != s_planesFrame)
                    {
                        s_planesFrame = frame;
                        GeometryUtility.CalculateFrustumPlanes(s_camObj, s_planes);
                    }
                    // The check uses an axis-aligned cube of side 2·radius around the light; the
                    // planes are computed at most once per frame.
                    if (GeometryUtility.TestPlanesAABB(s_planes, new Bounds(___m_light.transform.position, new Vector3(2f * radius, 2f * radius, 2f * radius))))
                    {
                        // On a mismatch the light still gets its normal update this time.
                        s_check.Mismatch(string.Format("'{0}' at {1} range {2:0.0} is inside the camera frustum",
                            __instance.name, ___m_light.transform.position, radius));
                        return true;
                    }
                }

                // Only the flicker time moves on, so once the light is back in view the game
                // computes the flicker it would have had; returning false skips the original body.
                ___m_time += deltaTime;
                c_skipped++;
                if (!s_said)
                {
                    s_said = true;
                    Plugin.Log.LogInfo("[OblaLin] Skip Off-Screen Light Flicker is on (lights that cannot reach the screen skip their flicker update)");
                }
                return false;
            }
            catch (Exception e)
            {
                // After this every call returns true at the first guard.
                s_dead = true;
                Plugin.Log.LogError("[OblaLin] Skip Off-Screen Light Flicker turned off for this session (cfg untouched): " +
                    e.GetType().Name + ": " + e.Message);
                return true;
            }
        }

        private static void CensusLine()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            // The first call only arms the 30 s timer; counters are reset either way.
            if (s_nextLog > 0f && c_calls > 0 && FfLog.DebugOn)
            {
                Plugin.Log.LogDebug(string.Format(
                    "[OblaLin] [LightFlickerSkip] last 30 s: {0} of {1} flicker update(s) skipped (light range out of view), {2} light(s) listed now; {3}; owner switches so far {4}",
                    c_skipped, c_calls, LightFlicker.Instances.Count, s_check.Census(), LightFlickerOwner.Changes));
            }
            c_calls = c_skipped = 0;
            s_nextLog = now + 30f;
        }
    }
}
