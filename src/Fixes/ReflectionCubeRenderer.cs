/*
 * Redraws the world reflection with a hidden camera of its own, one cubemap face per frame, in
 * place of the ReflectionUpdate probe render. Harmony prefixes on Update and UpdateReflection
 * return false while this code owns an instance, so the original methods are skipped.
 * UpdateReflection's prefix swaps the current probe and arms face 0. Each Update advances the
 * timer, draws the next face into one of two owned cube RenderTextures and, after the sixth face,
 * hands the cube to the probe as a custom texture and fades the new probe's box in. All state is
 * static and one instance owns it at a time: TakeOver saves each probe's mode and baked texture,
 * and GiveBack and StandDown restore them and release the cubes. Redraws can be skipped while
 * nothing visible changed, and each finished cube is read back and redrawn if it holds NaN or
 * infinity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace OblaLin.Fixes
{
    internal static class ReflectionCubeRenderer
    {
        /// <summary>
        /// Both entries stay null until Bind runs; every reader treats null as off.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> SkipUnchanged;

        /// <summary>
        /// Sun direction and environment name captured by NotePass after the last finished cube,
        /// compared by Unchanged.
        /// </summary>
        private static Vector3 s_lastSun;
        private static string s_lastEnv;
        private static int s_statSkipped;
        /// <summary>
        /// Set when a redraw is skipped so RunUpdate keeps the probe at full size. Without it, the
        /// timer reset before the skipped UpdateReflection would restart the fade from zero and
        /// shrink the probe that still shows the old, valid cube.
        /// </summary>
        private static bool s_holdFull;

        /// <summary>
        /// Compared squared: the 4 m limit becomes 16 against sqrMagnitude.
        /// </summary>
        private const float SkipMoveMeters = 4f;
        private const float SkipSunDegrees = 1f;
        private const float SkipMaxAgeSeconds = 30f;

        /// <summary>
        /// Sentinels that make Unchanged fail: an x of float.MaxValue is out of range of any real
        /// position, and -999 is always more than 30 s in the past.
        /// </summary>
        static Vector3 s_lastPassPos = new Vector3(float.MaxValue, 0f, 0f);
        static float s_lastPassAt = -999f;

        /// <summary>
        /// Caps the camera's far plane and is the full height of the fading probe box.
        /// </summary>
        private const float FarClip = 1000f;
        private const float PieceCullDistance = 500f;
        private const float LodBias = 5f;
        private const float ShadowDistance = 80f;
        private const int MaxLodLevel = 1;
        private const int ShadowCascades = 2;
        private const int DefaultSize = 128;
        /// <summary>
        /// Faces are numbered 0 to 5 and select the face bit 1 &lt;&lt; face for RenderToCubemap.
        /// </summary>
        private const int LastFace = 5;
        private const float StatsEvery = 30f;

        /// <summary>
        /// Refs to private ReflectionUpdate fields, resolved once by CheckMembers; each stays null
        /// if its field is not found.
        /// </summary>
        private static AccessTools.FieldRef<ReflectionUpdate, ReflectionProbe> s_current;
        private static AccessTools.FieldRef<ReflectionUpdate, int> s_renderId;
        private static AccessTools.FieldRef<ReflectionUpdate, float> s_timer;
        private static bool s_membersChecked;
        private static bool s_othersChecked;
        private static bool s_graphicsChecked;
        private static bool s_graphicsOk;
        /// <summary>
        /// Latched true for the session by StandDown, HasMethod or CheckOthers; IsOn then returns
        /// false for every instance.
        /// </summary>
        private static bool s_standDown;
        private static bool s_saidMissing;
        private static bool s_saidNoProbes;

        private static Camera s_cam;
        private static int s_excludeMask;
        /// <summary>
        /// Per-layer cull distances indexed by layer number 0 to 31; an entry of 0 leaves that
        /// layer at the camera's far plane.
        /// </summary>
        private static readonly float[] s_layerCull = new float[32];
        private static readonly string[] s_excludeLayers = new string[] { "character", "character_net", "character_ghost", "character_noenv", "effect", "item", "TransparentFX" };
        private static readonly string[] s_pieceLayers = new string[] { "piece", "piece_nonsolid" };
        /// <summary>
        /// The one instance being driven. Compared through object casts, so the check is by
        /// reference and a destroyed instance still matches.
        /// </summary>
        private static ReflectionUpdate s_owner;
        private static bool s_active;

        private static RenderTexture s_rt1, s_rt2;
        /// <summary>
        /// Probe settings saved at takeover and written back by GiveBack.
        /// </summary>
        private static ReflectionProbeMode s_mode1, s_mode2;
        private static Texture s_baked1, s_baked2;
        /// <summary>
        /// False until this code has started its own cube for the owner; until then, RunUpdate asks
        /// the probe whether its own render is finished.
        /// </summary>
        private static bool s_ownStarted;
        private static bool s_finished;
        private static Vector3 s_pos;
        /// <summary>
        /// -1 means no cube is in progress; 0 to 5 is the next face to draw.
        /// </summary>
        private static int s_nextFace = -1;

        /// <summary>
        /// Per-window counters reset by Stats every 30 s; the NaN counters run for the whole
        /// session.
        /// </summary>
        private static int s_statFaces;
        private static int s_statCubes;
        private static long s_statTicks;
        private static long s_statWorstTicks;
        private static float s_statNext;
        private static int s_nanHits;
        private static int s_nanChecks;
        private static int s_nanReadFails;
        private static bool s_nanSaid;
        private static bool s_noReadbackSaid;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind<bool>("Performance", "Reflection Drawn One Face Per Frame", true,
                "The world reflection is redrawn by a small camera of ours, one of its six views per frame, nearer and with less detail; same timing and fade as vanilla.");
            SkipUnchanged = c.Bind<bool>("Performance", "Reflection Skips Unchanged Redraws", true,
                "With the one-face-per-frame reflection on: a redraw is skipped while you stand within 4 m of the last one, the sun has moved less than 1 degree and the weather is the same; it still redraws at least every 30 s. Looks the same, draws less.");
        }

        /// <summary>
        /// Returns true only when every test passes. Example: last pass at 100 s, now 125 s (under
        /// 30), moved 3 m (9 &lt; 16), sun turned 0.5 degrees, same environment name, so it returns
        /// true. At 131 s the age test fails and a redraw happens.
        /// </summary>
        private static bool Unchanged(Vector3 pos)
        {
            if (SkipUnchanged == null || !SkipUnchanged.Value)
            {
                return false;
            }

            if (Time.realtimeSinceStartup - s_lastPassAt > SkipMaxAgeSeconds)
            {
                return false;
            }

            if ((pos - s_lastPassPos).sqrMagnitude > SkipMoveMeters * SkipMoveMeters)
            {
                return false;
            }

            EnvMan env = EnvMan.instance;
            if (env == null || env.m_dirLight == null)
            {
                return false;
            }

            if (Vector3.Angle(env.m_dirLight.transform.forward, s_lastSun) > SkipSunDegrees)
            {
                return false;
            }

            EnvSetup setup = env.GetCurrentEnvironment();
            // A missing current environment counts as changed.
            return setup != null && setup.m_name == s_lastEnv;
        }

        /// <summary>
        /// Records where and under which light the finished cube was drawn. With no EnvMan it
        /// stores a zero sun and a null name, and Unchanged returns false while EnvMan is missing.
        /// </summary>
        private static void NotePass(Vector3 pos)
        {
            s_lastPassPos = pos;
            s_lastPassAt = Time.realtimeSinceStartup;
            EnvMan env = EnvMan.instance;
            s_lastSun = env != null && env.m_dirLight != null ? env.m_dirLight.transform.forward : Vector3.zero;
            EnvSetup setup = env != null ? env.GetCurrentEnvironment() : null;
            s_lastEnv = setup != null ? setup.m_name : null;
        }

        /// <summary>
        /// Prefix for Update: true runs the original method and false skips it. An instance that is
        /// not on is handed back if it owned the state. A new instance is taken over first, and
        /// only then is the replacement run. Any exception stands the feature down for the session,
        /// and the original runs that frame.
        /// </summary>
        private static bool OnUpdate(ReflectionUpdate inst)
        {
            try
            {
                if (!IsOn(inst))
                {
                    if (s_active && (object)s_owner == (object)inst)
                    {
                        GiveBack(inst, Enabled != null && !Enabled.Value ? "key off" : "standing down", true);
                    }
                    return true;
                }

                if (!s_active || (object)s_owner != (object)inst)
                {
                    if (!TakeOver(inst))
                    {
                        return true;
                    }
                }

                RunUpdate(inst);
                return false;
            }
            catch (Exception ex)
            {
                StandDown(inst, "Update threw " + ex.GetType().Name + ": " + ex.Message, true);
                return true;
            }
        }

        /// <summary>
        /// Advances the private timer the way the original does. Once the timer passes the
        /// interval, it resets the timer and calls UpdateReflection, which reaches the prefix below
        /// and may start a new cube. After that it draws at most one face and then sets importance
        /// and size on both probes.
        /// </summary>
        private static void RunUpdate(ReflectionUpdate inst)
        {
            s_timer(inst) += Time.deltaTime;
            if (s_timer(inst) > inst.m_interval)
            {
                s_timer(inst) = 0f;
                inst.UpdateReflection();
            }

            // UpdateReflection's prefix can stand down, which clears s_active.
            if (!s_active)
            {
                return;
            }

            if (s_nextFace >= 0)
            {
                DrawNextFace(inst);
            }

            // DrawNextFace stands down when a face fails to render.
            if (!s_active)
            {
                return;
            }

            Stats();

            ReflectionProbe current = s_current(inst);
            // Before this code's first cube, completion comes from the probe's own render id;
            // after that, from s_finished.
            bool done = s_ownStarted ? s_finished : current.IsFinishedRendering(s_renderId(inst));
            if (!done)
            {
                return;
            }

            // Example: timer 0.5 s, transition 1 s, power 2 gives 0.25, so the current probe's box
            // is 500 by 250 by 500. A skipped redraw holds the fade at 1.
            float fade = s_holdFull ? 1f : Mathf.Pow(Mathf.Clamp01(s_timer(inst) / inst.m_transitionDuration), inst.m_power);
            ReflectionProbe probe1 = inst.m_probe1;
            ReflectionProbe probe2 = inst.m_probe2;
            // The probe with the newest cube gets importance 1 and the fading box. The other probe
            // keeps importance 0 and a fixed box slightly larger than the current probe's full
            // size.
            if (probe1 == current)
            {
                probe1.importance = 1;
                probe2.importance = 0;
                probe1.size = new Vector3(2000f * fade, FarClip * fade, 2000f * fade);
                probe2.size = new Vector3(2001f, 1001f, 2001f);
                return;
            }

            probe1.importance = 0;
            probe2.importance = 1;
            probe2.size = new Vector3(2000f * fade, FarClip * fade, 2000f * fade);
            probe1.size = new Vector3(2001f, 1001f, 2001f);
        }

        /// <summary>
        /// Prefix for UpdateReflection: returns false to stop the original render. It either skips
        /// the redraw or swaps to the other probe and arms face 0. If a cube is still being drawn,
        /// that cube is abandoned, and drawing restarts on the other probe and its target.
        /// </summary>
        private static bool OnUpdateReflection(ReflectionUpdate inst)
        {
            try
            {
                if (!s_active || (object)s_owner != (object)inst || !IsOn(inst))
                {
                    return true;
                }

                Vector3 pos = ZNet.instance.GetReferencePosition() + Vector3.up * inst.m_reflectionHeight;
                // Skipping is only considered when no cube is in progress and the last one
                // finished.
                if (s_nextFace < 0 && s_finished && Unchanged(pos))
                {
                    s_statSkipped++;
                    s_holdFull = true;
                    return false;
                }

                s_holdFull = false;
                // A ref into the instance's private field, so the assignment below changes which
                // probe the instance treats as current.
                ref ReflectionProbe current = ref s_current(inst);
                current = current == inst.m_probe1 ? inst.m_probe2 : inst.m_probe1;
                current.transform.position = pos;
                s_pos = pos;
                s_nextFace = 0;
                s_finished = false;
                s_ownStarted = true;
                return false;
            }
            catch (Exception ex)
            {
                StandDown(inst, "UpdateReflection threw " + ex.GetType().Name + ": " + ex.Message, false);
                return true;
            }
        }

        /// <summary>
        /// Draws face s_nextFace of the current probe's cube, then advances. After face 5 it
        /// generates mips, installs the cube as the probe's custom texture and queues the NaN
        /// check.
        /// </summary>
        private static void DrawNextFace(ReflectionUpdate inst)
        {
            ReflectionProbe probe = s_current(inst);
            RenderTexture target = probe == inst.m_probe1 ? s_rt1 : s_rt2;
            // A RenderTexture can lose its GPU surface; it is recreated before the render.
            if (!target.IsCreated())
            {
                target.Create();
            }

            s_cam.transform.position = s_pos;
            s_cam.nearClipPlane = probe.nearClipPlane;
            s_cam.farClipPlane = Mathf.Min(FarClip, probe.farClipPlane);
            // Copies the probe's layers but drops characters, effects, items and transparent FX
            // through s_excludeMask.
            s_cam.cullingMask = probe.cullingMask & ~s_excludeMask;
            s_cam.clearFlags = probe.clearFlags == ReflectionProbeClearFlags.SolidColor ? CameraClearFlags.SolidColor : CameraClearFlags.Skybox;
            s_cam.backgroundColor = probe.backgroundColor;
            s_cam.allowHDR = probe.hdr;

            // Global quality settings are lowered only for this one render. The finally block
            // restores them even if RenderToCubemap throws, so the main camera never sees the
            // lowered values.
            float oldLodBias = QualitySettings.lodBias;
            float oldShadowDistance = QualitySettings.shadowDistance;
            int oldMaxLod = QualitySettings.maximumLODLevel;
            int oldCascades = QualitySettings.shadowCascades;
            long start = Stopwatch.GetTimestamp();
            FfMarkers.Ensure();
            bool ok;
            using (FfMarkers.ReflectionFace.Auto())
            {
                try
                {
                    QualitySettings.lodBias = LodBias;
                    QualitySettings.maximumLODLevel = MaxLodLevel;
                    QualitySettings.shadowCascades = ShadowCascades;
                    QualitySettings.shadowDistance = ShadowDistance;
                    // Face bit mask: face 2 gives 4, so only that face is drawn this frame.
                    ok = s_cam.RenderToCubemap(target, 1 << s_nextFace);
                }
                finally
                {
                    QualitySettings.lodBias = oldLodBias;
                    QualitySettings.maximumLODLevel = oldMaxLod;
                    QualitySettings.shadowCascades = oldCascades;
                    QualitySettings.shadowDistance = oldShadowDistance;
                }
            }

            // Raw Stopwatch ticks; Stats converts them to milliseconds.
            long ticks = Stopwatch.GetTimestamp() - start;
            s_statTicks += ticks;
            s_statFaces++;
            if (ticks > s_statWorstTicks)
            {
                s_statWorstTicks = ticks;
            }

            // A refused face means this GPU cannot take the path, so the feature stands down and
            // the original redraws.
            if (!ok)
            {
                StandDown(inst, "Camera.RenderToCubemap refused face " + s_nextFace.ToString() + " on this GPU", true);
                return;
            }

            s_nextFace++;
            if (s_nextFace > LastFace)
            {
                s_nextFace = -1;
                // Needed because MakeCube turns off autoGenerateMips; the faces are drawn one at a
                // time and the mip chain is built once all six exist.
                target.GenerateMips();
                probe.customBakedTexture = target;
                if (probe.mode != ReflectionProbeMode.Custom)
                {
                    probe.mode = ReflectionProbeMode.Custom;
                }
                s_finished = true;
                s_statCubes++;
                NotePass(s_pos);
                RequestNanCheck(target);
            }
        }

        /// <summary>
        /// Queues an async GPU read of the smallest mip of all six faces. Example: width 128 gives
        /// mip round(log2 128) = 7, the 1x1 level, so each face returns one RGBA float pixel. The
        /// callback captures the target, because the owned cubes can be swapped or released before
        /// it runs.
        /// </summary>
        private static void RequestNanCheck(RenderTexture target)
        {
            if (target == null || !target.IsCreated())
            {
                return;
            }

            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                if (!s_noReadbackSaid)
                {
                    s_noReadbackSaid = true;
                    Plugin.Log.LogDebug("[OblaLin] reflection NaN check: this GPU has no async readback; the check is off");
                }
                return;
            }

            // Clamped at 0 so a width below 1 cannot give a negative mip.
            int mip = Mathf.Max(0, Mathf.RoundToInt(Mathf.Log(target.width, 2f)));
            s_nanChecks++;
            AsyncGPUReadback.Request(target, mip, 0, 1, 0, 1, 0, 6, TextureFormat.RGBAFloat,
                req => OnNanCheck(req, target));
        }

        /// <summary>
        /// Runs when the readback completes, possibly frames later. It ignores errors and stale
        /// targets, finds the first non-finite value and clears the cube to a flat colour. It then
        /// makes sure a fresh cube will be drawn.
        /// </summary>
        private static void OnNanCheck(AsyncGPUReadbackRequest req, RenderTexture target)
        {
            try
            {
                if (req.hasError)
                {
                    s_nanReadFails++;
                    return;
                }

                // The target may have been released (Unity null) or replaced by a new takeover;
                // only a cube this code still owns is touched.
                if (target == null || (target != s_rt1 && target != s_rt2))
                {
                    return;
                }

                int badFace = -1;
                float badValue = 0f;
                // The outer test stops at the first face with a bad value; the inner break stops
                // within that face.
                for (int face = 0; face < 6 && badFace < 0; face++)
                {
                    NativeArray<float> data = req.GetData<float>(face);
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (float.IsNaN(data[i]) || float.IsInfinity(data[i]))
                        {
                            badFace = face;
                            badValue = data[i];
                            break;
                        }
                    }
                }

                if (badFace < 0)
                {
                    return;
                }

                s_nanHits++;
                Plugin.Log.LogDebug(string.Format("[OblaLin] reflection NaN check: cube '{0}' face {1} holds {2} (hit {3} of {4} check(s)); cleared, drawn again",
                    target.name, badFace, badValue, s_nanHits, s_nanChecks));
                if (!s_nanSaid)
                {
                    s_nanSaid = true;
                    Plugin.Log.LogInfo(string.Format("[OblaLin] reflection: the reflection picture held invalid values (NaN / Inf, face {0}); it was cleared and drawn again (once per session line)", badFace));
                }

                ClearCube(target);
                // Forces Unchanged to fail, so the next UpdateReflection redraws instead of
                // skipping.
                s_lastPassAt = -999f;
                s_holdFull = false;
                // If no cube is in progress and the bad cube belongs to the current probe, face 0
                // is armed to redraw into it directly, without swapping probes. Otherwise the next
                // normal redraw covers it.
                if (s_active && s_owner != null && s_nextFace < 0)
                {
                    ReflectionProbe current = s_current(s_owner);
                    if (current != null)
                    {
                        RenderTexture currentTarget = current == s_owner.m_probe1 ? s_rt1 : s_rt2;
                        if (currentTarget == target)
                        {
                            s_nextFace = 0;
                            s_finished = false;
                            s_ownStarted = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("[OblaLin] reflection NaN check threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Fills all six faces at mip 0 with the ambient sky colour, converted to linear in linear
        /// colour space, with alpha 1. It falls back to black if that colour is not finite, then
        /// rebuilds the mips so every level matches.
        /// </summary>
        private static void ClearCube(RenderTexture rt)
        {
            Color color = RenderSettings.ambientSkyColor;
            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                color = color.linear;
            }
            color.a = 1f;
            if (float.IsNaN(color.r) || float.IsNaN(color.g) || float.IsNaN(color.b)
                || float.IsInfinity(color.r) || float.IsInfinity(color.g) || float.IsInfinity(color.b))
            {
                color = Color.black;
            }

            // SetRenderTarget changes the active target; restoring it in finally leaves other
            // rendering unaffected even if a clear throws.
            RenderTexture previous = RenderTexture.active;
            try
            {
                for (int face = 0; face < 6; face++)
                {
                    Graphics.SetRenderTarget(rt, 0, (CubemapFace)face);
                    GL.Clear(true, true, color);
                }
            }
            finally
            {
                RenderTexture.active = previous;
            }
            rt.GenerateMips();
        }

        /// <summary>
        /// Gate for every prefix. The exact type test leaves subclasses of ReflectionUpdate to
        /// their own code. The graphics device is checked once and cached, so a device type of Null
        /// keeps this off.
        /// </summary>
        private static bool IsOn(ReflectionUpdate inst)
        {
            if (Enabled == null || !Enabled.Value || s_standDown)
            {
                return false;
            }

            if (inst.GetType() != typeof(ReflectionUpdate))
            {
                return false;
            }

            if (!s_graphicsChecked)
            {
                s_graphicsChecked = true;
                s_graphicsOk = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
                if (!s_graphicsOk)
                {
                    Plugin.Log.LogInfo("[OblaLin] reflection one face per frame: not used (no graphics device, dedicated server); vanilla reflection update");
                }
            }
            return s_graphicsOk;
        }

        /// <summary>
        /// Takes ownership of an instance. Order matters: missing private fields stand down for the
        /// session, and foreign prefixes stand down through CheckOthers. Missing probes only leave
        /// this instance to the original. A previous owner is handed back before the new cubes are
        /// made and the probes' settings are saved.
        /// </summary>
        private static bool TakeOver(ReflectionUpdate inst)
        {
            if (!CheckMembers())
            {
                StandDown(inst, null, false);
                return false;
            }

            if (!CheckOthers())
            {
                return false;
            }

            ReflectionProbe probe1 = inst.m_probe1;
            ReflectionProbe probe2 = inst.m_probe2;
            if (probe1 == null || probe2 == null)
            {
                if (!s_saidNoProbes)
                {
                    s_saidNoProbes = true;
                    Plugin.Log.LogDebug("[OblaLin] reflection one face per frame: this ReflectionUpdate has no probe 1 / 2, left to vanilla");
                }
                return false;
            }

            if (s_active && s_owner != null)
            {
                GiveBack(s_owner, "another ReflectionUpdate started", false);
            }

            EnsureCamera();

            // Both cubes use probe 1's resolution. A value outside 16 to 2048 or not a power of
            // two falls back to 128; for example, 100 and 4096 both become 128.
            int size = probe1.resolution;
            if (size < 16 || size > 2048 || !Mathf.IsPowerOfTwo(size))
            {
                size = DefaultSize;
            }

            // Frees any cubes left from an earlier owner before allocating new ones.
            ReleaseTextures();
            s_rt1 = MakeCube("OblaLin Reflection Cube 1", size, probe1.hdr);
            s_rt2 = MakeCube("OblaLin Reflection Cube 2", size, probe2.hdr);
            s_mode1 = probe1.mode;
            s_mode2 = probe2.mode;
            s_baked1 = probe1.customBakedTexture;
            s_baked2 = probe2.customBakedTexture;
            s_owner = inst;
            s_active = true;
            s_nextFace = -1;
            s_ownStarted = false;
            s_finished = false;
            // Resets the skip snapshot, so the first UpdateReflection after takeover always draws.
            s_lastPassAt = -999f;
            s_lastPassPos = new Vector3(float.MaxValue, 0f, 0f);
            s_holdFull = false;
            s_statNext = Time.realtimeSinceStartup + StatsEvery;
            Plugin.Log.LogInfo(string.Format("[OblaLin] reflection one face per frame: on ({0} px cube, far {1:0} m, pieces {2:0} m, vanilla probes were {3}/{4}, every {5:0.#} s, fade {6:0.#} s)",
                size, Mathf.Min(FarClip, probe1.farClipPlane), PieceCullDistance, s_mode1, probe1.refreshMode, inst.m_interval, inst.m_transitionDuration));
            return true;
        }

        /// <summary>
        /// Hands an instance back. Ownership is cleared first, so the UpdateReflection call used
        /// for the redraw passes through the prefix to the original. Saved modes and textures are
        /// written back, and the owned cubes are released in finally even if restoring throws.
        /// </summary>
        private static void GiveBack(ReflectionUpdate inst, string why, bool redraw)
        {
            s_active = false;
            s_owner = null;
            s_nextFace = -1;
            try
            {
                if (inst != null)
                {
                    ReflectionProbe probe1 = inst.m_probe1;
                    ReflectionProbe probe2 = inst.m_probe2;
                    if (probe1 != null)
                    {
                        probe1.mode = s_mode1;
                        probe1.customBakedTexture = s_baked1;
                    }
                    if (probe2 != null)
                    {
                        probe2.mode = s_mode2;
                        probe2.customBakedTexture = s_baked2;
                    }
                    // Resetting the timer before the redraw restarts the original fade from the
                    // new render.
                    if (redraw && probe1 != null && probe2 != null && s_timer != null)
                    {
                        s_timer(inst) = 0f;
                        inst.UpdateReflection();
                    }
                }
            }
            finally
            {
                ReleaseTextures();
            }

            if (why != null)
            {
                Plugin.Log.LogInfo("[OblaLin] reflection one face per frame: off (" + why + "); vanilla reflection update");
            }
        }

        /// <summary>
        /// Latches the feature off for the session; later calls return at once. The given instance
        /// is handed back with the caller's redraw choice if it is the owner. Otherwise any other
        /// owner is handed back without a redraw.
        /// </summary>
        private static void StandDown(ReflectionUpdate inst, string why, bool redraw)
        {
            if (s_standDown)
            {
                return;
            }

            s_standDown = true;
            if (why != null)
            {
                Plugin.Log.LogWarning("[OblaLin] reflection one face per frame: standing down for this session, vanilla reflection update (" + why + ")");
            }

            try
            {
                if (s_active && (object)s_owner == (object)inst)
                {
                    GiveBack(inst, null, redraw);
                }
                else if (s_active && s_owner != null)
                {
                    GiveBack(s_owner, null, false);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[OblaLin] reflection one face per frame: restoring the probes threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Called from each patch's Prepare. A missing method skips that patch and also stands the
        /// whole feature down, so no part runs with only some patches in place.
        /// </summary>
        private static bool HasMethod(string name)
        {
            if (AccessTools.DeclaredMethod(typeof(ReflectionUpdate), name) != null)
            {
                return true;
            }

            s_standDown = true;
            if (!s_saidMissing)
            {
                s_saidMissing = true;
                Plugin.Log.LogWarning("[OblaLin] reflection one face per frame: ReflectionUpdate." + name + " is missing on this game version; standing down, vanilla reflection update");
            }
            return false;
        }

        /// <summary>
        /// Resolves the three private field refs once and caches the result. If more than one field
        /// is missing, the warning names the last one tried.
        /// </summary>
        private static bool CheckMembers()
        {
            if (s_membersChecked)
            {
                return s_current != null && s_renderId != null && s_timer != null;
            }

            s_membersChecked = true;
            string missing = null;
            try
            {
                s_current = AccessTools.FieldRefAccess<ReflectionUpdate, ReflectionProbe>("m_current");
            }
            catch (Exception)
            {
                s_current = null;
                missing = "m_current";
            }

            try
            {
                s_renderId = AccessTools.FieldRefAccess<ReflectionUpdate, int>("m_renderID");
            }
            catch (Exception)
            {
                s_renderId = null;
                missing = "m_renderID";
            }

            try
            {
                s_timer = AccessTools.FieldRefAccess<ReflectionUpdate, float>("m_updateTimer");
            }
            catch (Exception)
            {
                s_timer = null;
                missing = "m_updateTimer";
            }

            if (s_current == null || s_renderId == null || s_timer == null)
            {
                Plugin.Log.LogWarning("[OblaLin] reflection one face per frame: ReflectionUpdate." + (missing ?? "field") + " is missing on this game version; standing down, vanilla reflection update");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks once, at the first takeover, whether any other Harmony owner has a prefix on
        /// Update, UpdateReflection or Start. Any such owner stands the feature down for the
        /// session, and later calls return the latched result.
        /// </summary>
        private static bool CheckOthers()
        {
            if (s_othersChecked)
            {
                return !s_standDown;
            }

            s_othersChecked = true;
            List<string> owners = new List<string>();
            foreach (string name in new string[] { "Update", "UpdateReflection", "Start" })
            {
                MethodInfo method = AccessTools.DeclaredMethod(typeof(ReflectionUpdate), name);
                Patches patches = method != null ? Harmony.GetPatchInfo(method) : null;
                if (patches != null)
                {
                    foreach (Patch patch in patches.Prefixes)
                    {
                        if (patch.owner != Plugin.PluginGuid && !owners.Contains(patch.owner))
                        {
                            owners.Add(patch.owner);
                        }
                    }
                }
            }

            if (owners.Count == 0)
            {
                return true;
            }

            s_standDown = true;
            Plugin.Log.LogInfo("[OblaLin] reflection one face per frame: standing down, " + string.Join(", ", owners.ToArray()) + " already prefixes ReflectionUpdate (vanilla path + theirs)");
            return false;
        }

        /// <summary>
        /// Builds the shared camera once and reuses it for every owner. Unknown layer names
        /// (NameToLayer returns -1) are skipped in both the exclude mask and the cull table.
        /// </summary>
        private static void EnsureCamera()
        {
            if (s_cam != null)
            {
                return;
            }

            s_excludeMask = 0;
            for (int i = 0; i < s_excludeLayers.Length; i++)
            {
                int layer = LayerMask.NameToLayer(s_excludeLayers[i]);
                if (layer >= 0)
                {
                    s_excludeMask |= 1 << layer;
                }
            }

            for (int i = 0; i < s_layerCull.Length; i++)
            {
                s_layerCull[i] = 0f;
            }

            for (int i = 0; i < s_pieceLayers.Length; i++)
            {
                int layer = LayerMask.NameToLayer(s_pieceLayers[i]);
                if (layer >= 0)
                {
                    // Piece layers are culled beyond 500 m; layers left at 0 use the far plane of
                    // at most 1000 m.
                    s_layerCull[layer] = PieceCullDistance;
                }
            }

            GameObject go = new GameObject("OblaLin Reflection Camera") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_cam = go.AddComponent<Camera>();
            // Disabled, so it draws only when RenderToCubemap is called; hidden and kept across
            // scene loads.
            s_cam.enabled = false;
            s_cam.transform.rotation = Quaternion.identity;
            s_cam.allowMSAA = false;
            s_cam.useOcclusionCulling = false;
            s_cam.stereoTargetEye = StereoTargetEyeMask.None;
            s_cam.layerCullSpherical = true;
            s_cam.layerCullDistances = s_layerCull;
        }

        /// <summary>
        /// Cube RenderTexture with a 16-bit depth buffer, HDR format when the probe is HDR, and a
        /// mip chain built by hand after all six faces are drawn.
        /// </summary>
        private static RenderTexture MakeCube(string name, int size, bool hdr)
        {
            RenderTexture rt = new RenderTexture(size, size, 16, hdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default) { name = name };
            rt.dimension = TextureDimension.Cube;
            rt.useMipMap = true;
            rt.autoGenerateMips = false;
            rt.hideFlags = HideFlags.HideAndDontSave;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Release frees the GPU memory and Destroy removes the object. Nulling the fields makes a
        /// late NaN callback see its target as stale.
        /// </summary>
        private static void ReleaseTextures()
        {
            if (s_rt1 != null)
            {
                s_rt1.Release();
                UnityEngine.Object.Destroy(s_rt1);
            }

            if (s_rt2 != null)
            {
                s_rt2.Release();
                UnityEngine.Object.Destroy(s_rt2);
            }

            s_rt1 = null;
            s_rt2 = null;
        }

        /// <summary>
        /// Every 30 s of real time, writes one debug line when debug logging is on and any face was
        /// drawn or redraw skipped, then resets the window counters either way. Example: at
        /// 10,000,000 ticks per second, a tick is 0.0001 ms, so 20,000 ticks make 2 ms.
        /// </summary>
        private static void Stats()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_statNext)
            {
                return;
            }

            s_statNext = now + StatsEvery;
            if (s_statFaces > 0 || s_statSkipped > 0)
            {
                if (FfLog.DebugOn)
                {
                    double msPerTick = 1000d / Stopwatch.Frequency;
                    Plugin.Log.LogDebug(string.Format("[OblaLin] reflection one face per frame: last {0:0} s {1} cube(s), {2} face(s), {3:0.00} ms per face, worst {4:0.00} ms; {5} redraw(s) skipped (nothing visible changed); NaN check (0.1.182, session): {6} check(s), {7} hit(s) cleared, {8} readback error(s)",
                        StatsEvery, s_statCubes, s_statFaces,
                        s_statFaces > 0 ? s_statTicks * msPerTick / s_statFaces : 0d,
                        s_statWorstTicks * msPerTick, s_statSkipped, s_nanChecks, s_nanHits, s_nanReadFails));
                }
            }

            s_statFaces = 0;
            s_statCubes = 0;
            s_statTicks = 0L;
            s_statWorstTicks = 0L;
            s_statSkipped = 0;
        }

        /// <summary>
        /// Prepare returning false tells Harmony not to apply this patch.
        /// </summary>
        [HarmonyPatch(typeof(ReflectionUpdate), "Update")]
        static class UpdatePatch
        {
            static bool Prepare()
            {
                return HasMethod("Update");
            }

            static bool Prefix(ReflectionUpdate __instance)
            {
                return OnUpdate(__instance);
            }
        }

        [HarmonyPatch(typeof(ReflectionUpdate), "UpdateReflection")]
        static class UpdateReflectionPatch
        {
            static bool Prepare()
            {
                return HasMethod("UpdateReflection");
            }

            static bool Prefix(ReflectionUpdate __instance)
            {
                return OnUpdateReflection(__instance);
            }
        }

        [HarmonyPatch(typeof(ReflectionUpdate), "OnDestroy")]
        static class OnDestroyPatch
        {
            static bool Prepare()
            {
                return HasMethod("OnDestroy");
            }

            /// <summary>
            /// Postfix: if the destroyed instance is the owner, the cubes are released and
            /// ownership cleared. The probes are not restored, because they belong to the instance
            /// being destroyed.
            /// </summary>
            static void Postfix(ReflectionUpdate __instance)
            {
                try
                {
                    if ((object)s_owner != (object)__instance)
                    {
                        return;
                    }

                    ReleaseTextures();
                    s_active = false;
                    s_owner = null;
                    s_nextFace = -1;
                    Plugin.Log.LogDebug("[OblaLin] reflection one face per frame: ReflectionUpdate destroyed, cube textures released");
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("[OblaLin] reflection one face per frame: OnDestroy cleanup threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}
