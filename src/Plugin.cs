/*
 * Entry point that BepInEx loads. Awake binds the settings and applies the Harmony patches, and
 * Start adds a second, late pass. Awake runs the binding body between StartupConfigSaves.BeginOwn
 * and EndOwn inside a try/finally, then opens StartupConfigSaves' window. The body binds a few
 * entries itself and hands the cfg to each fix class's Bind. It also removes retired keys from
 * BepInEx's orphan list and advances a hidden marker. Patching the assembly comes only after all
 * of that binding is done. A patch on ZNet.OnDestroy clears per-world state of two terrain
 * classes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using OblaLin.Fixes;
using OblaLin.Moved;
using OblaLin.Terrain;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OblaLin
{
    /// <summary>
    /// The soft dependency makes BepInEx load the named plugin first when it is installed, without
    /// requiring it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("redseiko.valheim.betterzeelog", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id of the main patch pass in AwakeBody; the late pass in
        /// Start uses a different id.
        /// </summary>
        public const string PluginGuid = "com.Fire.OblaLin";
        public const string PluginName = "OblaLin";
        public const string PluginVersion = "0.1.206";

        /// <summary>
        /// Assigned first thing in Awake, before any Bind call that may log through it; FixesApi
        /// logs through it too.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Entries this class binds itself; the fix classes bind their own. The last three are
        /// bound after the first marker step in AwakeBody.
        /// </summary>
        internal static ConfigEntry<bool> LoadingWait;
        internal static ConfigEntry<bool> TerrainCrease;
        internal static ConfigEntry<bool> FastBorderTangents;
        internal static ConfigEntry<bool> TamedForgetSpawnPoint;
        internal static ConfigEntry<bool> TerrainEditBorders;
        internal static ConfigEntry<bool> GrassRebuildSpread;
        internal static ConfigEntry<bool> DeferAssetCleanup;
        internal static ConfigEntry<bool> EquipModifierNoBox;

        /// <summary>
        /// Static handle to the loaded plugin component, set in Awake next to Log.
        /// </summary>
        internal static Plugin Instance;
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // the two Config.Save calls Bind would make are suppressed while
            // binding (0.1.126) and owned by one deferred save (0.1.158)
            StartupConfigSaves.Bind(Config);
            // These three bind before BeginOwn, so they fall outside the span that BeginOwn and
            // EndOwn enclose.
            StartupPatchBatch.Bind(Config);
            StartupLanguageReuse.Bind(Config);
            StartupBundleCache.Bind(Config);
            StartupConfigSaves.BeginOwn(Config);
            // The finally pairs EndOwn with BeginOwn even when AwakeBody throws. The exception
            // still propagates, and OpenWindow is then not reached.
            try
            {
                AwakeBody();
            }
            finally
            {
                StartupConfigSaves.EndOwn(Config);
            }
            StartupConfigSaves.OpenWindow();
        }

        // one-way deletion of retired values (0.1.203). A key whose meaning
        // was retired has nothing to "run the old behaviour": keeping the old
        // default would leave users with a decision that no longer exists, so
        // the value is removed from the cfg and the retirement is logged.
        private static bool s_dropped;
        private void AwakeBody()
        {
            LoadingWait = Config.Bind("Loading", "End Loading When The Area Is Ready", true, "Spawn as soon as the area around you has loaded instead of always waiting 8 seconds.");

            // The retired key is dropped before its successor binds under a new key name in the
            // same section. If a row was actually removed, s_dropped requests the save near the
            // end of this method.
            DropOrphan("Terrain", "Smooth the 64 m terrain crease");
            TerrainCrease = Config.Bind("Terrain", "Smooth Terrain Tile Borders", true,
                "Removes the lighting lines you can see on slopes where terrain tiles meet.");
            // A lambda rather than the current value, so TerrainSeamNormals reads the setting at
            // each call and sees a change made while the game runs without rebinding.
            TerrainSeamNormals.Enabled = () => TerrainCrease.Value;

            DropOrphan("Terrain", "Fast Border Tangents");
            FastBorderTangents = Config.Bind("Terrain", "Fast Tile Border Tangents", true, new ConfigDescription("Faster terrain loading by only fixing tile edges (experimental).",
                null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            // The same delegate pattern is used for the tangent switch, for TerrainPaintSeams, and
            // for the debug hooks that forward to Log.LogDebug.
            OblaLin.Terrain.TerrainSeamNormals.FastEdgeTangents = () => FastBorderTangents.Value;
            TamedForgetSpawnPoint = Config.Bind("Creatures", "Tamed Creatures Forget Their Spawner", true, "Tamed creatures stop wandering back to where they spawned.");
            TerrainSeamNormals.LogDebug = m => Log.LogDebug(m);
            TerrainEditBorders = Config.Bind("Terrain", "Finish Terrain Edits At Tile Borders", true, "A hoe, pickaxe or terrain edit near a tile border also reaches the tile next to it, even if that tile loads later.");
            TerrainPaintSeams.Enabled = () => TerrainEditBorders.Value;
            OblaLin.Terrain.TerrainPaintSeams.LogDebug = m => Log.LogDebug(m);
            VisEquipSkip.Bind(Config);
            GroundCheckReuse.Bind(Config);
            _ = FfLog.DebugOn; // created here: the toggle shows the panel when on (0.1.116)
            AsyncDiskLog.Bind(Config);
            AsyncDiskLog.Install();
            TerrainCollisionSkip.Bind(Config);
            SleepingCreatureTicks.Bind(Config);
            VisColourSkip.Bind(Config);
            VisEquipProbe.Bind(Config);
            ArmorStandCapes.Bind(Config);
            ConsoleSpawnGuard.Bind(Config);
            EffectAreaStaleCharacters.Bind(Config);
            ClientChangesSaved.Bind(Config);
            StaleInstanceUnregister.Bind(Config);
            LovePotionSpawns.Bind(Config);
            FishWorldEdge.Bind(Config);
            GameplayFixes0101.Bind(Config);
            StationOverfillGuard.Bind(Config);
            SettingsWindowUnsubscribe.Bind(Config);
            LoopingSoundRestart.Bind(Config);
            TerrainSaveBatch.Bind(Config);
            TerrainSaveBatch.BindSnow(Config);
            IdleCreatureTicks.Bind(Config);
            TerrainColliderBake.Bind(Config);
            HeightmapQueueJump.Bind(Config);
            HeightmapQueueJump.BindReadyCap(Config);
            ZoneSpawnTransaction.Bind(Config);
            VegetationDuplicateEntries.Bind(Config);
            VppParityA.Bind(Config);
            PathLinkCap.Bind(Config);
            VppParitySmall.Bind(Config);
            AzuEpiPreviewOwnGear.Bind(Config);
            AzuEpiVanityCacheCap.Bind(Config);
            MultiUserChestBlockTrim.Bind(Config);
            DistantSectorSkip.Bind(Config);
            SmallFixes0159.Bind(Config);
            WearNTearVanilla0163.Bind(Config);
            WearNTearVanilla0164.Bind(Config);
            GrassEdgeUpdate.Bind(Config);
            // Fully qualified because inside this class the bare name GrassRebuildSpread resolves
            // to the plugin's own ConfigEntry field, not to the fix class.
            OblaLin.Fixes.GrassRebuildSpread.Bind(Config);
            GrassInstancePool.Bind(Config);
            GrassFadeCarry.Bind(Config);
            WearUpdaterBudget.Bind(Config);
            VpoPorts0166.Bind(Config);
            WearNTearOwnerCache.Bind(Config);
            PerfPorts0170.Bind(Config);
            HealthBandSkip.Bind(Config);
            WearPathTrims.Bind(Config);
            ReflectionCubeRenderer.Bind(Config);
            VpoMethods0171.Bind(Config);
            HeightmapGenerateFast.Bind(Config);
            SyncedAnimatorCache.Bind(Config);
            VpoStudy0174.Bind(Config);
            PauseFarLoopingSounds.BindVerify(Config);
            SelfCost.InitConfig(Config);
            MaterialVariationRetry.Bind(Config);
            FastActiveArea.Bind(Config);
            SpreadOwnershipPass.Bind(Config);
            // Host is assigned before Bind, so the plugin component is already in place when that
            // class binds.
            MovedFromFgn.Host = this;
            MovedFromFgn.Bind(Config);
            NullRefStudy0175.Bind(Config);
            GhostLoad0175.Bind(Config);
            TeleportWait.Bind(Config);
            FrameBudget.Bind(Config);
            PortalArrival.Bind(Config);
            MistChecks.Bind(Config);
            SpawnCountsOnce.Bind(Config);
            AmbientParticlesOffScreen.Bind(Config);
            AmbientEmitters.Bind(Config);
            LooseObjectSupport.Bind(Config);
            DungeonInteriorHold.Bind(Config);
            SavedSnowHide.Bind(Config);
            StationsAndArrival0199.Bind(Config);
            CollisionLoadHold.Bind(Config);
            RegenerateSplitProbe.Bind(Config);
            LocationLoadFrameHold.Bind(Config);
            SavePath.Bind(Config);
            TerrainPaintOnlyPokes.Bind(Config);
            SnowPaintOnce.Bind(Config);
            TerrainShortSnowTimer.Bind(Config);
            TailFrameRate.Bind(Config);
            TailBuoyancy.Bind(Config);
            ForcedCleanupHold.Bind(Config);
            WorldSaveProof.Bind(Config);
            LocationDeadChildren.Bind(Config);
            TerrainCompilerMerge.Bind(Config);
            DistantRingBudget.Bind(Config);
            SaveTableFilter.Bind(Config);
            TerrainCookingOptions.Bind(Config);
            RadialLodHide.Bind(Config);
            DistantFlagCensus.Bind(Config);
            LoadFieldsCache.Bind(Config);
            LoadFieldsCache.BindHashedKeys(Config);
            TerrainRenderShortcuts.Bind(Config);
            GcMoments.Bind(Config);
            FightFrame.Bind(Config);
            Pathing.Bind(Config);
            ZoneCensus.Bind(Config);
            TerrainDrawCensus.Bind(Config);
            UiFrame.Bind(Config);
            WorldLoad.Bind(Config);
            ZoneExpiryLookup.Bind(Config);
            CharacterStepCaches.Bind(Config);
            LocationSpawnBudget.Bind(Config);
            SafePatching.Bind(Config);
            PatchAudit.Bind(Config);
            PlayerLoopTiming.Bind(Config);
            UpdateCostCensus.Bind(Config);
            MonoUpdaterCensus.Bind(Config);
            SaveStepProbe.Bind(Config);
            IdleOwnedSyncPark.Bind(Config);
            OffScreenLightFlicker.Bind(Config);
            SettledDoorAnimators.Bind(Config);
            WearNTearHub.BindW8Diag(Config);

            // Hidden marker (Browsable = false, so a settings manager does not list it) that
            // starts at 0 on a fresh cfg. Each check below raises it only when it is lower, so
            // every step runs at most once per cfg.
            var migrated = Config.Bind("Performance", "Defaults Migrated", 0,
                new ConfigDescription("Internal: which default changes were applied once.", null, new ConfigurationManagerAttributes { Browsable = false }));

            // On a fresh cfg, 0 < 39 sets 39; the later checks then set 40, log and set 112, and
            // set 128. A cfg saved at 40 runs only the 112 and 128 steps. One already at 128 or
            // above passes every check unchanged.
            if (migrated.Value < 39)
            {
                migrated.Value = 39;
            }

            // Bound after the first marker step. They take their saved values like any other Bind,
            // and no marker step touches them.
            GrassRebuildSpread = Config.Bind("Performance", "Spread Grass Rebuilds", true, "After a terrain edit, rebuild nearby grass over a few frames instead of all in one (less hitching).");
            DeferAssetCleanup = Config.Bind("Performance", "Defer Hourly Cleanup While Players Are On", true, "Dedicated server: skip the hourly unused-asset cleanup while players are connected, at most 3 hours in a row.");
            EquipModifierNoBox = Config.Bind("Performance", "Equipment Modifiers Without Allocations", true, "Adds up your gear's movement and stamina modifiers without creating garbage every physics step.");
            if (migrated.Value < 40)
            {
                migrated.Value = 40;
            }

            if (migrated.Value < 112)
            {
                // The only marker step with an effect beyond the marker itself: a debug line,
                // written once per cfg since the marker then stays at 112 or higher.
                Log.LogDebug("[OblaLin] settings marker 112: saved values kept as they are (since 0.1.145 a default change never rewrites a saved value)");
                migrated.Value = 112;
            }

            if (migrated.Value < 128)
            {
                migrated.Value = 128;
            }

            // Runs after every Bind above, so patched code that reads a setting finds its entry
            // bound; ValPerfPatcher.Prime runs before the assembly is patched.
            ValPerfPatcher.Prime();
            SafePatching.PatchEachClass(new Harmony(PluginGuid), typeof(Plugin).Assembly);
            OverlapNotice.Scan();
            // the cfg save the orphan removal calls for (no other change to
            // save, so it is not left to the next shutdown alone)
            if (s_dropped && !StartupConfigSaves.SaveOwnOnce.Value)
            {
                // Written only when DropOrphan removed a row and SaveOwnOnce is off. A failed
                // write is swallowed so Awake carries on; the removal then exists only in memory.
                try { Config.Save(); } catch (Exception) { }
            }
            // Reads Enabled.Value of several fix classes, so this summary has to follow their Bind
            // calls above.
            Log.LogInfo("OblaLin " + PluginVersion
                + ": loading wait " + (LoadingWait.Value ? "on" : "off")
                + ", terrain crease " + (TerrainCrease.Value ? "on" : "off")
                + ", terrain edit borders " + (TerrainEditBorders.Value ? "on" : "off")
                + ", tamed forget spawner " + (TamedForgetSpawnPoint.Value ? "on" : "off")
                + ", crash guards on (recipe any-one-of, icon variant, null spawner prefab, null effect prefab, null extension connection)"
                + ", guards on (unkillable creatures, stamina floor, chest grid reset, bed spawn keep, station refund)"
                + ", effect areas " + (EffectAreaStaleCharacters.Enabled.Value ? "on" : "off")
                + ", client changes saved " + (ClientChangesSaved.Enabled.Value ? "on" : "off")
                + ", stale instances " + (StaleInstanceUnregister.Enabled.Value ? "on" : "off")
                + ", love potion " + (LovePotionSpawns.Enabled.Value ? "on" : "off")
                + ", settings window " + (SettingsWindowUnsubscribe.Enabled.Value ? "on" : "off")
                + ", looping sounds " + (LoopingSoundRestart.Enabled.Value ? "on" : "off"));
            Log.LogDebug("[OblaLin] unkillable creatures guard: health read first (0.1.33), IsOwner/IsDead only when health <= 0 or NaN");
            Log.LogDebug("[EventDriven] 0.1.48 caches on: sleeping-creature component fields (no behaviour change)");
        }

        private void Start()
        {
            GrassForeignDraw.Check();
            // patches that must run after the other plugins have applied theirs
            var harmony = new Harmony("com.Fire.OblaLin.late");
            // A separate Harmony id keeps these late patches apart from the main pass made under
            // PluginGuid.
            VppParitySmall.ApplyLate(harmony);
            OtherModFixes.AtStart(harmony);
        }

        /// An orphaned entry whose key was retired: drop it from the live file
        /// (the cfg written at exit no longer has the row). Take it from the
        /// lists BepInEx keeps of loaded entries, or the next Save resurrects it.
        private void DropOrphan(string section, string key)
        {
            try
            {
                // OrphanedEntries is read by reflection. If the property is missing or holds
                // another type, values is null and the call does nothing.
                var values = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
                if (values == null) { return; }
                var definition = new ConfigDefinition(section, key);
                // TryGetValue comes first so the old text can be logged. Only a row that was
                // present and then removed sets s_dropped. A key never seen, as on a fresh cfg,
                // leaves everything as it is.
                if (values.TryGetValue(definition, out string was) && values.Remove(definition))
                {
                    s_dropped = true;
                    Log.LogInfo("[OblaLin] config: retired key [" + section + "] \"" + key + "\" (was " + was + ") removed; its successor starts at the tested default");
                }
            }
            catch (Exception exc)
            {
                // Any reflection or dictionary failure is logged, and the row stays in the list.
                Log.LogWarning("[OblaLin] config: could not drop [" + section + "] \"" + key + "\": " + exc.Message);
            }
        }
    }

    /// <summary>
    /// Settings-manager hints passed as the tag of a ConfigDescription; a null field leaves that
    /// hint unset. Here Browsable = false hides the migration marker and IsAdvanced = true marks
    /// the tangent option.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool? IsAdvanced;
        public int? Order;
    }

    // A new world is another ZNet: seams already welded belong to the old one.
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class TerrainPaintSeamsReset
    {
        /// <summary>
        /// Runs after ZNet.OnDestroy and clears the state of TerrainPaintSeams and
        /// TerrainSaveBatch, so a later world starts without it.
        /// </summary>
        private static void Postfix()
        {
            TerrainPaintSeams.Reset();
            TerrainSaveBatch.Reset();
        }
    }
}
