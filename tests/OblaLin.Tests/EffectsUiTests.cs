/*
 * Checks the plug-in's rendering, audio, effect and UI changes inside one hosted game. Each test
 * builds the few objects it needs, runs frames through GameHost or calls private game methods by
 * reflection, and asserts the changed result. It then turns the matching config entry off and
 * asserts the game's own behaviour comes back. Set, Call and StaticInt reach private members by
 * name, and Logged and GameFixture.Lines read the shared log. Emitter, Reflection and
 * MapWithTextures build the bare objects the game code under test needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OblaLin.Fixes;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Xunit;
using Object = UnityEngine.Object;
using static OblaLin.Tests.GameFixture;

namespace OblaLin.Tests
{
    /// <summary>
    /// Tests in the shared "game" collection never run in parallel with one another and see the
    /// same statics, config entries, camera and log. That is why every test puts back in finally
    /// what it changed.
    /// </summary>
    [Collection("game")]
    public class EffectsUiTests
    {
        /// <summary>
        /// Covers instance and static members at any visibility, so the helpers find the game's
        /// private fields and methods. A misspelt name makes GetField or GetMethod return null, and
        /// the helper then throws NullReferenceException instead of silently passing.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static void Set(object o, string field, object value) => o.GetType().GetField(field, Any).SetValue(o, value);

        /// <summary>
        /// Looks the method up by name only, so an overloaded name throws AmbiguousMatchException.
        /// The args must match the parameters in number and type, which is why callers pass 0.02f
        /// rather than 0.02 for a float delta.
        /// </summary>
        private static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

        /// <summary>
        /// Builds a bare ambient emitter at a world point. The particle system and renderer go on
        /// before the Emitter component, so they are already on the object when it is added; tests
        /// read them back through Ps and R.
        /// </summary>
        private static AmbientEmitters.Emitter Emitter(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<ParticleSystem>();
            go.AddComponent<ParticleSystemRenderer>();
            return go.AddComponent<AmbientEmitters.Emitter>();
        }

        // J120, J129: at the world load the burning fire's looping systems pause off screen (fire names catch up) and
        // move to TransparentFX, which the game camera draws; the fire pit, a building piece, keeps J120's hands off.
        [Fact]
        public void J120_J129_FireParticlesPauseOffScreen()
        {
            // Finds the named system on the registered prefab, inactive children included. First
            // throws when no child has that name, which fails the test rather than letting it pass
            // on the wrong object.
            ParticleSystem Ps(string prefab, string name) =>
                ZNetScene.instance.GetPrefab(prefab).GetComponentsInChildren<ParticleSystem>(true).First(p => p.name == name);
            Assert.Equal(ParticleSystemCullingMode.PauseAndCatchUp, Ps("fire", "flames").main.cullingMode);
            Assert.Equal(ParticleSystemCullingMode.Pause, Ps("fire", "smoke").main.cullingMode);
            // The fire pit's smoke still has Unity's Automatic default, while the next line shows
            // its flames were still moved to TransparentFX.
            Assert.Equal(ParticleSystemCullingMode.Automatic, Ps("fire_pit", "smoke").main.cullingMode);
            Assert.Equal(LayerMask.NameToLayer("TransparentFX"), Ps("fire_pit", "flames").gameObject.layer);
            Assert.True(OblaLin.Api.FixesApi.ParticleCullingActive);
        }

        // J121: an unseen emitter is paused and one beyond the fog range is switched off; seen again, it plays.
        [Fact]
        public void J121_AmbientEmittersPausedAndOffBeyondFog()
        {
            Camera cam = Camera.main;
            var near = Emitter("flies_near", new Vector3(10f, 0f, 0f));
            var far = Emitter("flies_far", new Vector3(500f, 0f, 0f));
            try
            {
                // Three frames let the emitter pass run. Neither renderer has been marked visible,
                // so the near emitter at 10 m counts as unseen, and the far one sits 500 m from
                // the camera at the origin.
                GameHost.Frames(3);
                Assert.True(near.Paused);
                Assert.False(far.R.enabled);
                // isVisible is set by hand to mark the renderer as seen; the camera also moves to
                // 9 m, 1 m from the near emitter.
                near.R.isVisible = true;
                cam.transform.position = new Vector3(9f, 0f, 0f);
                GameHost.Frames(3);
                Assert.False(near.Paused);
            }
            finally
            {
                // The camera is shared by every test, so it goes back to the origin that the other
                // tests' distances are measured from.
                cam.transform.position = Vector3.zero;
                foreach (Component c in new Component[] { near, far }) Object.DestroyImmediate(c.gameObject);
            }
        }

        // J121, roll-back: turning all four ambient keys off switches every emitter back on and resumes the paused ones.
        [Fact]
        public void J121_AllAmbientKeysOffRestoresEmitters()
        {
            var near = Emitter("flies_near", new Vector3(10f, 0f, 0f));
            var far = Emitter("flies_far", new Vector3(500f, 0f, 0f));
            try
            {
                GameHost.Frames(3);
                // Both states are asserted before the keys change, so the later assertion proves
                // the keys undid them rather than that they never happened.
                Assert.True(near.Paused && far.Off);
                AmbientEmitters.OwnPause.Value = false;
                AmbientEmitters.OffBeyondFog.Value = false;
                // One frame is enough: the restore happens on the next emitter pass, not after a
                // delay.
                GameHost.Frames(1);
                Assert.False(near.Paused || far.Off);
                Assert.True(far.R.enabled);
            }
            finally
            {
                // Put back to true, the values the other tests in the collection run with.
                AmbientEmitters.OwnPause.Value = true;
                AmbientEmitters.OffBeyondFog.Value = true;
                foreach (Component c in new Component[] { near, far }) Object.DestroyImmediate(c.gameObject);
            }
        }

        // J122: only the nearest N mist emitters run, and mist past half the fog range emits at the far rate.
        [Fact]
        public void J122_SwampMistThinned()
        {
            // The distances are picked so the nearest-two cut falls between 60 m and 80 m, and
            // half the fog range falls between 10 m and 60 m. Near keeps rate 1, mid gets the 0.5
            // far rate, and far is switched off.
            var near = Emitter("swamp_mist_a", new Vector3(10f, 0f, 0f));
            var mid = Emitter("swamp_mist_b", new Vector3(60f, 0f, 0f));
            var far = Emitter("swamp_mist_c", new Vector3(80f, 0f, 0f));
            try
            {
                AmbientEmitters.MistNearest.Value = 2;
                AmbientEmitters.MistFarEmission.Value = 0.5f;
                GameHost.Frames(2);
                Assert.True(near.R.enabled);
                Assert.True(mid.R.enabled);
                Assert.False(far.R.enabled);
                Assert.Equal(1f, near.Ps.emission.rateOverTimeMultiplier);
                Assert.Equal(0.5f, mid.Ps.emission.rateOverTimeMultiplier);
            }
            finally
            {
                // Restored to 0 and 1f before the next test runs.
                AmbientEmitters.MistNearest.Value = 0;
                AmbientEmitters.MistFarEmission.Value = 1f;
                foreach (Component c in new Component[] { near, mid, far }) Object.DestroyImmediate(c.gameObject);
            }
        }

        // J123: a looping sound beyond its max distance + 2 m pauses (within the second's pass) and resumes in place when
        // heard again; off, it plays on.
        [Fact]
        public void J123_FarLoopingSoundPaused()
        {
            Camera cam = Camera.main;
            var go = new GameObject("waterfall_loop");
            // Placed 503 m from the camera at the origin, just past the pause threshold of max
            // distance plus 2 m. The looping, fully spatial source is what the far-loop pause
            // applies to.
            go.transform.position = new Vector3(503f, 0f, 0f);
            AudioSource src = go.AddComponent<AudioSource>();
            src.loop = true;
            src.spatialBlend = 1f;
            src.isPlaying = true;
            go.AddComponent<ZSFX>();
            try
            {
                // Fifty-one frames are enough for the periodic check to have run at least once.
                GameHost.Frames(51);
                Assert.False(src.isPlaying);
                // Moving the camera to x = 10 cuts the distance to 493 m, close enough to be
                // heard, so the source resumes within two frames.
                cam.transform.position = new Vector3(10f, 0f, 0f);
                GameHost.Frames(2);
                Assert.True(src.isPlaying);
                VpoStudy0174.PauseFarLoops.Value = false;
                cam.transform.position = Vector3.zero;
                GameHost.Frames(2);
                Assert.True(src.isPlaying);
            }
            finally
            {
                VpoStudy0174.PauseFarLoops.Value = true;
                Object.DestroyImmediate(go);
                cam.transform.position = Vector3.zero;
                // DestroyImmediate leaves the ZSFX in the game's shared looping list as a
                // Unity-null entry. Removing such entries keeps later tests from seeing it.
                AudioMan.instance.m_loopingSfx.RemoveAll(s => s == null);
            }
        }

        // J124: a relit looping sound is listed once in AudioMan.m_loopingSfx; off, a replay lists it twice.
        [Fact]
        public void J124_RelitLoopingSoundListedOnce()
        {
            var go = new GameObject("fire_loop");
            go.AddComponent<AudioSource>().loop = true;
            var sfx = go.AddComponent<ZSFX>();
            // The game's own list is held by reference, and entries are counted by reference, so
            // only this test's ZSFX is counted.
            List<ZSFX> list = AudioMan.instance.m_loopingSfx;
            try
            {
                // Deactivating first makes the sound a relit one: it leaves the list, and
                // re-enabling plus Play must add it back exactly once.
                go.SetActive(false);
                Assert.DoesNotContain(sfx, list);
                go.SetActive(true);
                sfx.Play();
                Assert.Equal(1, list.Count(s => s == sfx));
                LoopingSoundRestart.Enabled.Value = false;
                sfx.Play();
                Assert.Equal(2, list.Count(s => s == sfx));
            }
            finally
            {
                LoopingSoundRestart.Enabled.Value = true;
                // Removes every copy, including the duplicate the off case added, so the shared
                // list ends as it began.
                list.RemoveAll(s => s == sfx);
                Object.DestroyImmediate(go);
            }
        }

        /// <summary>
        /// Reads a private static int counter by name. The cast throws if the field has another
        /// type, and a missing name throws NullReferenceException.
        /// </summary>
        private static int StaticInt(System.Type t, string field) => (int)t.GetField(field, Any).GetValue(null);

        // J125: a flicker light behind the camera skips its update (its time still advances); off, it is not skipped.
        [Fact]
        public void J125_OffScreenLightFlickerSkipped()
        {
            var go = new GameObject("torch_light");
            // At z = -100 the light is behind a camera at the origin, so it is off screen.
            go.transform.position = new Vector3(0f, 0f, -100f);
            go.AddComponent<Light>();
            var flicker = go.AddComponent<LightFlicker>();
            try
            {
                GameHost.Frames(1);
                // The counter is read just before the call, so the test compares a delta and is
                // unaffected by skips counted in earlier frames or tests.
                int skipped = StaticInt(typeof(OffScreenLightFlickerHook), "c_skipped");
                float time = flicker.m_time;
                flicker.CustomUpdate(0.02f);
                Assert.Equal(skipped + 1, StaticInt(typeof(OffScreenLightFlickerHook), "c_skipped"));
                // m_time still grows by exactly the 0.02 s delta, so skipping the update does not
                // freeze the flicker's clock.
                Assert.Equal(time + 0.02f, flicker.m_time);
                // The hand patch is the plug-in's own, under its Harmony id, as the patch audit reads it.
                Assert.Contains(Plugin.PluginGuid, HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(LightFlicker), "CustomUpdate")).Owners);
                OffScreenLightFlicker.On.Value = false;
                flicker.CustomUpdate(0.02f);
                // Unchanged counter: with the entry off the update runs in full and nothing is
                // counted as skipped.
                Assert.Equal(skipped + 1, StaticInt(typeof(OffScreenLightFlickerHook), "c_skipped"));
            }
            finally
            {
                OffScreenLightFlicker.On.Value = true;
                Object.DestroyImmediate(go);
            }
        }

        // J126: inside a mist step, mister questions are answered from one snapshot, the same as the game's own check (verify on).
        [Fact]
        public void J126_MistChecksFromOneSnapshot()
        {
            // A mister must exist for the mist step to have something to ask about.
            var mister = new GameObject("mister").AddComponent<Mister>();
            var mist = new GameObject("particle_mist").AddComponent<ParticleMist>();
            mist.transform.position = new Vector3(5f, 0f, 0f);
            try
            {
                MistChecks.Verify.Value = true;
                // One Update must add exactly one to c_checks, whatever earlier tests left in it.
                int checks = StaticInt(typeof(MistChecks), "c_checks");
                Call(mist, "Update");
                Assert.Equal(checks + 1, StaticInt(typeof(MistChecks), "c_checks"));
                Assert.True(Logged("Mist Checks From One Snapshot is on"));
                // No mismatch line means the snapshot answers agreed with the game's own check on
                // this step.
                Assert.False(Logged("[Mist] verify mismatch"));
                MistChecks.On.Value = false;
                Call(mist, "Update");
                // With On turned off the step takes the game's path, so the counter stays where it
                // was.
                Assert.Equal(checks + 1, StaticInt(typeof(MistChecks), "c_checks"));
            }
            finally
            {
                // Verify goes back off and On back on, the values the other tests expect.
                MistChecks.Verify.Value = false;
                MistChecks.On.Value = true;
                Object.DestroyImmediate(mister.gameObject);
                Object.DestroyImmediate(mist.gameObject);
            }
        }

        // J127: with its own rate on, the mist step runs once per 0.1 s and skips the frames between.
        [Fact]
        public void J127_MistStepsAtItsOwnRate()
        {
            var mist = new GameObject("particle_mist").AddComponent<ParticleMist>();
            try
            {
                MistChecks.OwnRate.Value = true;
                for (int i = 0; i < 4; i++) Call(mist, "Update");
                Assert.Equal(0f, mist.m_accumulator);
                for (int i = 0; i < 2; i++) Call(mist, "Update");
                Assert.Equal(0.1f, mist.m_accumulator);
            }
            finally
            {
                // OwnRate is off for the rest of the collection, so it is switched back.
                MistChecks.OwnRate.Value = false;
                Object.DestroyImmediate(mist.gameObject);
            }
        }

        // J128: the game camera culls the effect layers at the draw distance; turned off, its distances are restored.
        [Fact]
        public void J128_EffectsHiddenBeyondDistance()
        {
            Camera cam = GameCamera.instance.GetComponent<Camera>();
            int fx = LayerMask.NameToLayer("TransparentFX"), effect = LayerMask.NameToLayer("effect");
            try
            {
                Assert.Equal(288f, cam.layerCullDistances[fx]);
                Assert.Equal(288f, cam.layerCullDistances[effect]);
                Assert.True(cam.layerCullSpherical);
                // Turning the entry off changes the camera at once, with no frame run, so the
                // config change itself restores it. Zero is Unity's value for culling a layer at
                // the far clip plane.
                VpoMethods0171.EffectCull.Value = false;
                Assert.Equal(0f, cam.layerCullDistances[effect]);
                Assert.False(cam.layerCullSpherical);
            }
            finally
            {
                VpoMethods0171.EffectCull.Value = true;
            }
        }

        /// <summary>
        /// Builds a ReflectionUpdate with two probes at a 5000 m far clip and resolution 512. J131
        /// can then see these values change to 1000 m and to the cap, and recognise a probe that
        /// was left alone.
        /// </summary>
        private static ReflectionUpdate Reflection(out ReflectionProbe p1, out ReflectionProbe p2)
        {
            var ru = new GameObject("reflection_update").AddComponent<ReflectionUpdate>();
            ru.m_probe1 = p1 = new GameObject("probe1").AddComponent<ReflectionProbe>();
            ru.m_probe2 = p2 = new GameObject("probe2").AddComponent<ReflectionProbe>();
            p1.farClipPlane = p2.farClipPlane = 5000f;
            p1.resolution = p2.resolution = 512;
            return ru;
        }

        // J130: our camera draws one cube face per frame; a redraw with nothing changed (same place, sun, weather) is skipped.
        [Fact]
        public void J130_ReflectionOneFacePerFrameSkipsUnchanged()
        {
            // EnvMan is given a sun light for the change check to read. finally destroys it and
            // puts null back.
            EnvMan.instance.m_dirLight = new GameObject("sun").AddComponent<Light>();
            ReflectionUpdate ru = Reflection(out ReflectionProbe p1, out ReflectionProbe p2);
            try
            {
                ru.m_interval = 1f;
                GameHost.Frames(1);
                // A timer of 2 s against the 1 s interval makes the next update due.
                ru.m_updateTimer = 2f;
                // Five calls draw five of the six cube faces, so p2 is not yet switched to a
                // custom baked texture. The sixth call completes the cube and makes the switch.
                for (int face = 0; face < 5; face++) Call(ru, "Update");
                Assert.NotEqual(ReflectionProbeMode.Custom, p2.mode);
                Call(ru, "Update");
                Assert.Equal(ReflectionProbeMode.Custom, p2.mode);
                Assert.NotNull(p2.customBakedTexture);
                ru.m_updateTimer = 2f;
                // Nothing has changed since the last redraw, so this due update is skipped and the
                // current probe stays p2. With SkipUnchanged off, the same call goes ahead and
                // swaps to p1.
                Call(ru, "Update");
                Assert.Same(p2, ru.m_current);
                ReflectionCubeRenderer.SkipUnchanged.Value = false;
                ru.m_updateTimer = 2f;
                Call(ru, "Update");
                Assert.Same(p1, ru.m_current);
            }
            finally
            {
                ReflectionCubeRenderer.SkipUnchanged.Value = true;
                Object.DestroyImmediate(EnvMan.instance.m_dirLight.gameObject);
                EnvMan.instance.m_dirLight = null;
                // Each probe lives on its own GameObject, so every one is destroyed separately.
                foreach (Component c in new Component[] { ru, p1, p2 }) Object.DestroyImmediate(c.gameObject);
            }
        }

        // J131: with the cube renderer off, probes are sliced, leave out small things, draw to 1000 m and take the resolution cap live.
        [Fact]
        public void J131_ReflectionProbeTuning()
        {
            ReflectionUpdate ru = Reflection(out ReflectionProbe p1, out ReflectionProbe p2);
            ReflectionUpdate inert = Reflection(out ReflectionProbe q1, out ReflectionProbe q2);
            try
            {
                // The probe tuning is expected only with the cube renderer off, so it is disabled
                // before Start runs.
                ReflectionCubeRenderer.Enabled.Value = false;
                ru.Start();
                Assert.Equal(ReflectionProbeTimeSlicingMode.IndividualFaces, p1.timeSlicingMode);
                Assert.Equal(0, p2.cullingMask & (1 << LayerMask.NameToLayer("character")));
                Assert.Equal(1000f, p1.farClipPlane);
                // The cap applies as soon as the value changes, without another Start. Setting it
                // to 0 removes the cap, and the probe returns to its own 512.
                VpoPorts0166.ProbeResolutionCap.Value = 256;
                Assert.Equal(256, p2.resolution);
                VpoPorts0166.ProbeResolutionCap.Value = 0;
                Assert.Equal(512, p2.resolution);
                // With the cube renderer back on, Start on the second pair must leave their 5000 m
                // far clip as it was.
                ReflectionCubeRenderer.Enabled.Value = true;
                inert.Start();
                Assert.Equal(5000f, q1.farClipPlane);
            }
            finally
            {
                ReflectionCubeRenderer.Enabled.Value = true;
                VpoPorts0166.ProbeResolutionCap.Value = 0;
                foreach (Component c in new Component[] { ru, p1, p2, inert, q1, q2 }) Object.DestroyImmediate(c.gameObject);
            }
        }

        // J132: a material variation prop still unresolved after its update is parked, and woken about a second later; off, it stays on.
        [Fact]
        public void J132_MaterialVariationRetriedOnceASecond()
        {
            var go = new GameObject("dungeon_prop");
            go.SetActive(false);
            var mvw = go.AddComponent<MaterialVariationWorld>();
            try
            {
                Call(mvw, "Update");
                Assert.False(mvw.enabled);
                // Still parked after 30 frames and woken by 70. The two counts bracket the roughly
                // one-second wait at the host's frame rate.
                GameHost.Frames(30);
                Assert.False(mvw.enabled);
                GameHost.Frames(40);
                Assert.True(mvw.enabled);
                MaterialVariationRetry.Enabled.Value = false;
                Call(mvw, "Update");
                Assert.True(mvw.enabled);
            }
            finally
            {
                MaterialVariationRetry.Enabled.Value = true;
                Object.DestroyImmediate(go);
            }
        }

        // J133: a destroyed creature is dropped from the effect area's list before its update; off, it stays.
        [Fact]
        public void J133_EffectAreaForgetsDestroyedCreature()
        {
            var go = new GameObject("fire_area");
            var area = go.AddComponent<EffectArea>();
            var boar = new GameObject("gone_boar");
            area.m_collidedWithCharacter.Add(boar.AddComponent<Character>());
            area.m_collisions = 1;
            // DestroyImmediate leaves a Unity-null Character in the list; this is the stale entry
            // the update must drop.
            Object.DestroyImmediate(boar);
            try
            {
                // The off case runs first, so the list is emptied only by the update made with the
                // entry on.
                EffectAreaStaleCharacters.Enabled.Value = false;
                area.CustomFixedUpdate(0.02f);
                Assert.Single(area.m_collidedWithCharacter);
                EffectAreaStaleCharacters.Enabled.Value = true;
                area.CustomFixedUpdate(0.02f);
                Assert.Empty(area.m_collidedWithCharacter);
            }
            finally
            {
                EffectAreaStaleCharacters.Enabled.Value = true;
                Object.DestroyImmediate(go);
            }
        }

        // J135: a cloth wind shelter without cloth logs its error at Debug and turns itself off; off, it stays on (error logged as before).
        [Fact]
        public void J135_ClothShelterWithoutClothQuiet()
        {
            var go = new GameObject("shelter");
            try
            {
                // The object has no cloth, so just adding the shelter runs into the no-cloth path
                // during AddComponent.
                Assert.False(go.AddComponent<PlayerClothWindShelter>().enabled);
                Assert.Contains(GameFixture.Lines, l => l.StartsWith("[Debug") && l.Contains("PlayerClothWindShelter has no cloth"));
                SmallFixes0159.ClothNoError.Value = false;
                // A second shelter, added with the entry off, keeps itself enabled.
                Assert.True(go.AddComponent<PlayerClothWindShelter>().enabled);
            }
            finally
            {
                SmallFixes0159.ClothNoError.Value = true;
                Object.DestroyImmediate(go);
            }
        }

        // J143: a settings window destroyed without closing takes its graphics handler off the event; off, the handler stays.
        [Fact]
        public void J143_SettingsWindowHandlersRemovedOnDestroy()
        {
            // The static event is read through its field. Null means no handler is subscribed,
            // because a delegate whose last handler is removed becomes null.
            FieldInfo evt = typeof(GraphicsSettingsManager).GetField("GraphicsSettingsChanged", Any);
            var go = new GameObject("settings");
            go.AddComponent<Settings>();
            Assert.NotNull(evt.GetValue(null));
            Object.DestroyImmediate(go);
            Assert.Null(evt.GetValue(null));
            // This is set before try, so a failed assertion above leaves the entry on and nothing
            // to restore.
            SettingsWindowUnsubscribe.Enabled.Value = false;
            try
            {
                go = new GameObject("settings");
                go.AddComponent<Settings>();
                Object.DestroyImmediate(go);
                Assert.NotNull(evt.GetValue(null));
            }
            finally
            {
                SettingsWindowUnsubscribe.Enabled.Value = true;
                // Clears the handler the off case left behind, which still refers to the destroyed
                // window.
                evt.SetValue(null, null);
            }
        }

        // J144: with no player, new logs waiting and an empty queue, the unlock summary is held (Info once), not thrown on;
        // once the player exists it is shown.
        [Fact]
        public void J144_UnlockMessageHeldWithoutPlayer()
        {
            Player player = Player.m_localPlayer;
            MessageHud hud = MessageHud.instance;
            FieldInfo count = typeof(MessageHud).GetField("m_unlockMsgCount", Any);
            try
            {
                Player.m_localPlayer = null;
                // Two pending unlock logs and no player: the held summary keeps the count at 2
                // instead of clearing it.
                count.SetValue(hud, 2);
                Call(hud, "UpdateUnlockMsg", 0.02f);
                Assert.Equal(2, count.GetValue(hud));
                Assert.True(Logged("unlock summary held until the player exists"));
                Player.m_localPlayer = player;
                // With the player back, the same call shows the summary and the count falls to 0.
                Call(hud, "UpdateUnlockMsg", 0.02f);
                Assert.Equal(0, count.GetValue(hud));
            }
            finally
            {
                count.SetValue(hud, 0);
                Player.m_localPlayer = player;
            }
        }

        /// <summary>
        /// Counts InventoryGrid.ResetView calls through a test-only postfix. It is static because
        /// the postfix that bumps it is a static method, and the test sets it to 0 before counting.
        /// </summary>
        private static int s_resets;

        private static void ResetViewCounted() => s_resets++;

        // J145: switching the open panel to another owned container scrolls its grid back to the top; the same one is left.
        [Fact]
        public void J145_ChestGridResetOnSwitch()
        {
            InventoryGui gui = InventoryGui.instance;
            var anim = new GameObject("gui_anim").AddComponent<Animator>();
            // The animator reports visible, so the inventory panel counts as open for
            // UpdateContainer.
            anim.SetBool(Animator.StringToHash("visible"), true);
            var grid = new GameObject("grid").AddComponent<InventoryGrid>();
            var a = new GameObject("chest_a", typeof(ZNetView), typeof(Container)).GetComponent<Container>();
            var b = new GameObject("chest_b", typeof(ZNetView), typeof(Container)).GetComponent<Container>();
            var h = new HarmonyLib.Harmony("test.reset");
            // The postfix is patched under its own Harmony id, so finally removes just this patch
            // and leaves the plug-in's patches in place.
            h.Patch(typeof(InventoryGrid).GetMethod("ResetView"), postfix: new HarmonyLib.HarmonyMethod(typeof(EffectsUiTests), nameof(ResetViewCounted)));
            try
            {
                Set(gui, "m_animator", anim);
                Set(gui, "m_containerGrid", grid);
                s_resets = 0;
                Set(gui, "m_currentContainer", a);
                // Two calls with chest a and none with chest b: a count of 0 shows that neither
                // the first open nor a repeat on the same chest scrolls back.
                Call(gui, "UpdateContainer", Player.m_localPlayer);
                Call(gui, "UpdateContainer", Player.m_localPlayer);
                Assert.Equal(0, s_resets);
                Set(gui, "m_currentContainer", b);
                // Switching to chest b and calling twice gives exactly one reset, so only the
                // switch itself resets the grid.
                Call(gui, "UpdateContainer", Player.m_localPlayer);
                Call(gui, "UpdateContainer", Player.m_localPlayer);
                Assert.Equal(1, s_resets);
            }
            finally
            {
                h.UnpatchAll("test.reset");
                Set(gui, "m_currentContainer", null);
                Call(gui, "UpdateContainer", Player.m_localPlayer);
                Set(gui, "m_animator", null);
                Set(gui, "m_containerGrid", null);
                foreach (Component c in new Component[] { anim, grid, a, b }) Object.DestroyImmediate(c.gameObject);
            }
        }

        // J134: an empty effect list result is the fix's one shared array; off, it is vanilla's own.
        [Fact]
        public void J134_EffectListsWithoutGarbage()
        {
            var fx = new EffectList();
            object shared = typeof(FightFrame).GetField("s_fxEmpty", Any).GetValue(null);
            try
            {
                // An EffectList with no prefabs returns the one static empty array, so repeated
                // empty results allocate nothing.
                Assert.Same(shared, fx.Create(Vector3.zero, Quaternion.identity));
                FightFrame.EffectListNoGarbage.Value = false;
                Assert.NotSame(shared, fx.Create(Vector3.zero, Quaternion.identity));
            }
            finally
            {
                FightFrame.EffectListNoGarbage.Value = true;
            }
        }

        // J134, nesting: an effect whose own Awake creates another effect list does not disturb the outer list's result.
        [Fact]
        public void J134_NestedEffectListKeepsOuterResult()
        {
            var inner = new GameObject("inner_fx");
            var outerA = new GameObject("outer_fx_a");
            outerA.AddComponent<NestedEffect>();
            var outerB = new GameObject("outer_fx_b");
            // outerA's clone runs NestedEffect.Awake in the middle of the outer Create, which
            // calls Create on Inner before outerB is made. The outer result must still list both
            // outer clones, in order.
            NestedEffect.Inner = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = inner } } };
            var outer = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = outerA }, new EffectList.EffectData { m_prefab = outerB } } };
            GameObject[] made = null;
            try
            {
                made = outer.Create(Vector3.zero, Quaternion.identity);
                Assert.Equal(new[] { "outer_fx_a(Clone)", "outer_fx_b(Clone)" }, made.Select(g => g.name));
                Assert.Equal("inner_fx(Clone)", NestedEffect.Made.Single().name);
            }
            finally
            {
                NestedEffect.Inner = null;
                // Destroys the outer clones, the inner clone and the three template objects. made
                // is null if Create threw, hence the empty fallback.
                foreach (GameObject g in (made ?? new GameObject[0]).Concat(NestedEffect.Made).Concat(new[] { inner, outerA, outerB })) Object.DestroyImmediate(g);
            }
        }

        /// <summary>
        /// Test effect whose Awake creates the Inner list's effects and keeps them in Made for the
        /// assertion and cleanup. Made starts as an empty array, so cleanup can concatenate it even
        /// when Awake never ran.
        /// </summary>
        public class NestedEffect : MonoBehaviour
        {
            public static EffectList Inner;
            public static GameObject[] Made = new GameObject[0];

            private void Awake()
            {
                if (Inner != null) Made = Inner.Create(Vector3.zero, Quaternion.identity);
            }
        }

        // J146: a damage number's text object goes back to the pool and is reused by the next number; off, a new one is made.
        [Fact]
        public void J146_DamageTextPooled()
        {
            // The shared DamageText.instance is saved and put back in finally, so the test object
            // does not stay as the game's instance.
            DamageText was = DamageText.instance;
            var go = new GameObject("damage_text");
            var dt = go.AddComponent<DamageText>();
            dt.m_worldTextBase = new GameObject("world_text");
            try
            {
                dt.AddInworldText(Vector3.zero, "5");
                GameObject first = dt.m_worldTexts[0];
                // One 0.02 s update retires the text, which is then found inactive rather than
                // destroyed, so it is held for reuse.
                Call(dt, "UpdateWorldTexts", 0.02f);
                Assert.False(first.activeSelf);
                dt.AddInworldText(Vector3.zero, "7");
                Assert.Same(first, dt.m_worldTexts[0]);
                Assert.True(first.activeSelf);
                FightFrame.DamageTextPool.Value = false;
                // With pooling off, the retired text is not reused, and the next number gets a new
                // object.
                Call(dt, "UpdateWorldTexts", 0.02f);
                dt.AddInworldText(Vector3.zero, "9");
                Assert.NotSame(first, dt.m_worldTexts[0]);
            }
            finally
            {
                FightFrame.DamageTextPool.Value = true;
                Object.DestroyImmediate(dt.m_worldTextBase);
                Object.DestroyImmediate(go);
                DamageText.instance = was;
            }
        }

        /// <summary>
        /// Creates a minimap with the given texture size and the three textures the map code writes
        /// into. Callers save Minimap.instance and put it back afterwards.
        /// </summary>
        private static Minimap MapWithTextures(int size)
        {
            var map = new GameObject("minimap").AddComponent<Minimap>();
            map.m_textureSize = size;
            map.m_forestMaskTexture = new Texture2D();
            map.m_mapTexture = new Texture2D();
            map.m_heightTexture = new Texture2D();
            return map;
        }

        // J136: a world below the minimap's world version loads the saved map when the sidecar matches; off, the reason is logged.
        [Fact]
        public void J136_MinimapCacheForAnyWorldVersion()
        {
            World world = ZNet.m_world;
            Minimap was = Minimap.instance;
            // A unique temp folder per run, so cache files from another run can never match.
            // finally deletes it with its contents.
            string dir = Path.Combine(Path.GetTempPath(), "oblalin-map-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // World version 40 against the 41 named in the off log line, the case the
            // cache-any-version entry exists for.
            ZNet.m_world = new World { m_name = "t5", m_seed = 7, m_worldGenVersion = 2, m_worldVersion = (global::Version.World)40 };
            Minimap map = MapWithTextures(256);
            try
            {
                map.m_saveDirectory = dir;
                map.m_cachedMinimapMaskTexturePath = Path.Combine(dir, "mask");
                map.m_cachedMinimapBiomeTexturePath = Path.Combine(dir, "biome");
                map.m_cachedMinimapHeightTexturePath = Path.Combine(dir, "height");
                map.m_cachedMinimapMetaPath = Path.Combine(dir, "meta");
                foreach (string f in new[] { "mask", "biome", "height" }) File.WriteAllBytes(Path.Combine(dir, f), new byte[4]);
                // The sidecar's first four bytes are the seed 7 written as an int, the same value
                // passed to TryLoadMinimapTextureData below.
                File.WriteAllBytes(map.m_cachedMinimapMetaPath, BitConverter.GetBytes(7).Concat(BitConverter.GetBytes(1)).ToArray());
                Call(map, "SaveMapTextureDataToDisk", new Color32[0], new Color32[0], new float[0]);
                Assert.True((bool)Call(map, "TryLoadMinimapTextureData", 7));
                Assert.True(Logged("minimap loaded from its cache"));
                UiFrame.MapCacheAnyVersion.Value = false;
                Assert.False((bool)Call(map, "TryLoadMinimapTextureData", 7));
                Assert.True(Logged("minimap cache not used, the game regenerates the map (about 20+ s on a big world): world save version 40 is not 41"));
            }
            finally
            {
                UiFrame.MapCacheAnyVersion.Value = true;
                ZNet.m_world = world;
                Object.DestroyImmediate(map.gameObject);
                Minimap.instance = was;
                Directory.Delete(dir, true);
            }
        }

        // J137: the world map is computed on cores-1 threads, each pixel from its own world point (row -> world y, column ->
        // world x, at pixel centres); the verify pass finds no pixel differing from one thread.
        [Fact]
        public void J137_WorldMapBuiltInParallel()
        {
            World world = ZNet.m_world;
            WorldGenerator gen = WorldGenerator.instance;
            Minimap was = Minimap.instance;
            ZNet.m_world = new World { m_name = "t5" };
            WorldGenerator.instance = new WorldGenerator(ZNet.m_world);
            // A texture size of 8 gives an 8 x 8 map of 64 pixels, small enough to compare every
            // pixel.
            Minimap map = MapWithTextures(8);
            try
            {
                UiFrame.MapParallelVerify.Value = true;
                Call(map, "GenerateWorldMap");
                // The worker count as the log states it: processor count minus one, at least 1 and
                // at most 32. On 4 cores that is 3, and on 1 core still 1.
                int workers = Mathf.Clamp(SystemInfo.processorCount - 1, 1, 32);
                Assert.True(Logged("world minimap generated on " + workers + " thread(s)"));
                Assert.True(Logged("parallel map verify: 0 of 64 pixel(s) differ"));
                // Reads the mask pixels straight from the texture's private pixel array.
                var mask = (Color32[])typeof(Texture2D).GetField("m_pixels32", Any).GetValue(map.m_forestMaskTexture);
                for (int i = 0; i < 64; i++)
                {
                    // Pixel i sits at column i % 8 and row i / 8, 64 m apart and at pixel centres.
                    // So i = 0 gives world (-224, -224), i = 9 gives (-160, -160) and i = 63 gives
                    // (224, 224).
                    float wx = (i % 8 - 4) * 64f + 32f, wy = (i / 8 - 4) * 64f + 32f;
                    // GetMaskColor runs here on the test thread, so each match shows the threaded
                    // pixel equals the one-thread value at that point.
                    Assert.Equal((Color32)(Color)Call(map, "GetMaskColor", wx, wy, 0f, Heightmap.Biome.None), mask[i]);
                }
            }
            finally
            {
                UiFrame.MapParallelVerify.Value = false;
                ZNet.m_world = world;
                WorldGenerator.instance = gen;
                Object.DestroyImmediate(map.gameObject);
                Minimap.instance = was;
            }
        }

        // J138: the item tooltip text is kept while its inputs stay the same and rebuilt when one (stack, skills) changes.
        [Fact]
        public void J138_InventoryTooltipBuiltOnChange()
        {
            var grid = new GameObject("grid").AddComponent<InventoryGrid>();
            var tip = new GameObject("tooltip").AddComponent<UITooltip>();
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = "Sword";
            try
            {
                Call(grid, "CreateItemTooltip", item, tip);
                // Only the name changes, and it is not one of the tracked inputs, so the old text
                // stays; this proves the tooltip was reused.
                item.m_shared.m_name = "Sword 2";
                Call(grid, "CreateItemTooltip", item, tip);
                Assert.Equal("Sword", tip.m_text);
                // A new stack size rebuilds the text, which now picks up the rename.
                item.m_stack = 2;
                Call(grid, "CreateItemTooltip", item, tip);
                Assert.Equal("Sword 2", tip.m_text);
                item.m_shared.m_name = "Sword 3";
                // Raising any skill, even on a fresh Skills object, counts as a skill change and
                // rebuilds the text.
                new Skills().RaiseSkill(Skills.SkillType.None);
                Call(grid, "CreateItemTooltip", item, tip);
                Assert.Equal("Sword 3", tip.m_text);
            }
            finally
            {
                Object.DestroyImmediate(grid.gameObject);
                Object.DestroyImmediate(tip.gameObject);
            }
        }

        // J139: the status effect bar is set from child parts found once and kept; off, vanilla's (here empty) update runs.
        [Fact]
        public void J139_StatusEffectBarWithoutLookups()
        {
            List<RectTransform> pool = Hud.instance.m_statusEffects;
            var go = new GameObject("se_element");
            var element = go.AddComponent<RectTransform>();
            var name = go.AddComponent<TMPro.TMP_Text>();
            go.AddComponent<Animator>();
            // Children are created under the element with the names the part lookup looks for.
            GameObject Child(string n)
            {
                var c = new GameObject(n);
                c.transform.SetParent(element);
                return c;
            }
            var icon = Child("Icon").AddComponent<Image>();
            var cooldown = Child("Cooldown");
            Child("TimeText").AddComponent<TMPro.TMP_Text>();
            var se = new StatusEffect { m_name = "$se_rested", m_icon = new Sprite(), m_cooldownIcon = true };
            var list = new List<StatusEffect> { se };
            pool.Add(element);
            try
            {
                Call(Hud.instance, "UpdateStatusEffects", list);
                Assert.Same(se.m_icon, icon.sprite);
                Assert.Equal("$se_rested", name.text);
                Assert.True(cooldown.activeSelf);
                Assert.False(se.m_isNew);
                // After the icon child is renamed, a fresh lookup by name would miss it. The new
                // sprite still arriving shows the parts were kept from the first call.
                icon.gameObject.name = "renamed";
                se.m_icon = new Sprite();
                Call(Hud.instance, "UpdateStatusEffects", list);
                Assert.Same(se.m_icon, icon.sprite);
                UiFrame.SeBar.Value = false;
                Sprite kept = se.m_icon;
                se.m_icon = new Sprite();
                Call(Hud.instance, "UpdateStatusEffects", list);
                Assert.Same(kept, icon.sprite);
            }
            finally
            {
                UiFrame.SeBar.Value = true;
                pool.Remove(element);
                // The children are copied into a list first, since destroying them changes the
                // transform's child list while it is being walked.
                foreach (Transform c in element.Cast<Transform>().ToList()) Object.DestroyImmediate(c.gameObject);
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(se);
            }
        }

        // J140: the recipe panel and UI number transpilers stay unapplied (their Prepare refuses), so those methods run as shipped.
        [Fact]
        public void J140_RecipePanelTranspilersNotApplied()
        {
            // GetPatchInfo returns null for a method with no patches at all, so the empty fallback
            // lets that case count as no transpilers.
            foreach (MethodBase m in new MethodBase[]
                     {
                         HarmonyLib.AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"), HarmonyLib.AccessTools.Method(typeof(InventoryGui), "UpdateInventoryWeight"),
                         HarmonyLib.AccessTools.Method(typeof(InventoryGui), "UpdateContainerWeight"), HarmonyLib.AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
                         HarmonyLib.AccessTools.Method(typeof(Hud), "UpdateFood")
                     })
                Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(m)?.Transpilers ?? new System.Collections.ObjectModel.ReadOnlyCollection<HarmonyLib.Patch>(new HarmonyLib.Patch[0]));
        }

        // J146, cap: the pool holds at most 96 text objects; the ones returned past that are destroyed.
        [Fact]
        public void J146_DamageTextPoolCappedAt96()
        {
            DamageText was = DamageText.instance;
            var go = new GameObject("damage_text");
            var dt = go.AddComponent<DamageText>();
            dt.m_worldTextBase = new GameObject("world_text");
            try
            {
                // 100 texts against a pool of 96: once one update retires them all, 96 are kept
                // inactive and the 4 over the cap are destroyed.
                for (int i = 0; i < 100; i++) dt.AddInworldText(Vector3.zero, "1");
                // Copied before the update, so every created object can still be checked whatever
                // the update does to m_worldTexts.
                List<GameObject> texts = dt.m_worldTexts.ToList();
                Call(dt, "UpdateWorldTexts", 0.02f);
                // The frame lets any deferred Destroy finish before the null checks.
                GameHost.Frames(1);
                Assert.Equal(4, texts.Count(g => g == null));
                Assert.Equal(96, texts.Count(g => g != null && !g.activeSelf));
            }
            finally
            {
                Object.DestroyImmediate(dt.m_worldTextBase);
                Object.DestroyImmediate(go);
                DamageText.instance = was;
            }
        }

        // J141: a mod's text with no font gets the game's UI font, with one Warning naming it; off, it stays fontless.
        [Fact]
        public void J141_MissingFontFallback()
        {
            FieldInfo font = typeof(TMPro.TMP_Text).GetField("m_fontAsset", Any);
            // Created before the texts are added, so a UI font exists when the on text is made. It
            // is destroyed in finally.
            var ui = new TMPro.TMP_FontAsset { name = "AveriaSerifLibre-Bold" };
            var off = new GameObject("mod_text_off");
            var on = new GameObject("mod_text_on");
            try
            {
                // Off first, so the first text is made without the fallback. Both results are read
                // through the private m_fontAsset field.
                MissingFontFallback.Enabled.Value = false;
                Assert.Null(font.GetValue(off.AddComponent<TMPro.TextMeshProUGUI>()));
                MissingFontFallback.Enabled.Value = true;
                Assert.NotNull(font.GetValue(on.AddComponent<TMPro.TextMeshProUGUI>()));
                // A frame runs before the log is read, so the warning has been written; Single
                // also proves it was written only once.
                GameHost.Frames(1);
                // Taken out of the shared log once checked, so the start test's no-Warning check stays about the start.
                string warning = GameFixture.Lines.Single(l => l.StartsWith("[Warning") && l.Contains("'mod_text_on' has no font of its own"));
                lock (GameFixture.Lines) GameFixture.Lines.Remove(warning);
            }
            finally
            {
                MissingFontFallback.Enabled.Value = true;
                Object.DestroyImmediate(off);
                Object.DestroyImmediate(on);
                Object.DestroyImmediate(ui);
            }
        }

        // J142: a loaded Noto font joins TextMeshPro's fallback list when the language is set; off, it does not.
        [Fact]
        public void J142_LanguageFallbackFonts()
        {
            var noto = new TMPro.TMP_FontAsset { name = "NotoSansT5" };
            List<TMPro.TMP_FontAsset> list = TMPro.TMP_Settings.fallbackFontAssets;
            string lang = Localization.instance.GetSelectedLanguage();
            try
            {
                NullRefStudy0175.Fallbacks.Value = false;
                // Setting the current language again is enough to run the language change, so the
                // test needs no second language.
                Localization.instance.SetLanguage(lang);
                Assert.DoesNotContain(noto, list);
                NullRefStudy0175.Fallbacks.Value = true;
                Localization.instance.SetLanguage(lang);
                Assert.Contains(noto, list);
            }
            finally
            {
                NullRefStudy0175.Fallbacks.Value = true;
                // Removed by hand, because TMP_Settings.fallbackFontAssets is shared by every
                // later test.
                list.Remove(noto);
                Object.DestroyImmediate(noto);
            }
        }

        // J147: other players' pins are moved to the end of the pin root, so they draw on top.
        [Fact]
        public void J147_PlayerPinsOnTop()
        {
            Minimap was = Minimap.instance;
            var map = new GameObject("map").AddComponent<Minimap>();
            var root = new GameObject("pins").AddComponent<RectTransform>();
            var player = new GameObject("player_pin").AddComponent<RectTransform>();
            var other = new GameObject("other_pin").AddComponent<RectTransform>();
            try
            {
                // player_pin is parented first, at sibling index 0, and other_pin second. Index 1
                // afterwards means the player pin was moved to the end, where the UI draws it last
                // and so on top.
                player.SetParent(root);
                other.SetParent(root);
                map.m_pinRootSmall = root;
                map.m_playerPins.Add(new Minimap.PinData { m_type = Minimap.PinType.Player, m_uiElement = player });
                map.m_pins.Add(new Minimap.PinData { m_uiElement = other });
                map.UpdatePins();
                Assert.Equal(1, player.GetSiblingIndex());
            }
            finally
            {
                foreach (Component c in new Component[] { map, root, player, other }) Object.DestroyImmediate(c.gameObject);
                Minimap.instance = was;
            }
        }

        // J148: on a Null graphics device (dedicated server) the minimap textures shrink to 16 px; a client keeps its size.
        [Fact]
        public void J148_DedicatedMinimapTexturesSmall()
        {
            Minimap was = Minimap.instance;
            var go = new GameObject("minimap");
            var map = go.AddComponent<Minimap>();
            try
            {
                map.m_textureSize = 2048;
                map.Start();
                Assert.Equal(2048, map.m_textureSize);
                // The device type is set to Null to act as a dedicated server; finally puts
                // Direct3D11 back.
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
                // Set to 2048 again, so the 16 must come from this Start and not from the first
                // one.
                map.m_textureSize = 2048;
                map.Start();
                Assert.Equal(16, map.m_textureSize);
            }
            finally
            {
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
                Object.DestroyImmediate(go);
                Minimap.instance = was;
            }
        }
    }
}
