/*
 * Holds the Unity profiler markers used by the FF tick hubs and the per-method wraps, all built
 * lazily by one Ensure call. Every field stays a default marker and the two part arrays stay null
 * until Ensure runs, so each user calls Ensure right before taking a marker's Auto scope. The part
 * markers are built from the two name lists by index, which lets the tick hubs pick a part's
 * marker by its position in their fixed call order. The marker text, not the field name, is what
 * shows in the profiler.
 */
using Unity.Profiling;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Named profiler markers, created once on the first guarded tick. Every FF patch cost
    /// shows up in the profiler under a marker named after the patch: the two hot roots get one marker per
    /// part, and the prefix/finalizer wraps on the zone and terrain methods get one marker each (the
    /// finalizer always ends a marker, exceptions included).
    /// </summary>
    internal static class FfMarkers
    {
        /// <summary>
        /// Guards Ensure so the markers are constructed once. It is static and never cleared.
        /// </summary>
        private static bool s_ready;

        /// <summary>
        /// Single markers: the two whole-tick roots, the wrapped ZoneSystem and Heightmap methods,
        /// the report sections and other single spans.
        /// </summary>
        internal static ProfilerMarker SceneTick;
        internal static ProfilerMarker ZoneTick;
        internal static ProfilerMarker CreateObjectsHold;
        internal static ProfilerMarker CreateDistantLog;
        internal static ProfilerMarker LocationEnqueue;
        internal static ProfilerMarker WearPass;
        internal static ProfilerMarker WearSlice;
        internal static ProfilerMarker CreaturePrune;
        internal static ProfilerMarker SpawnZone;
        internal static ProfilerMarker CreateLocalZones;
        internal static ProfilerMarker SpawnLocation;
        internal static ProfilerMarker SpawnProxyLocation;
        internal static ProfilerMarker ReportAmbient;
        internal static ProfilerMarker ReportMaterial;
        internal static ProfilerMarker ReportFarLoops;
        internal static ProfilerMarker ReportOwnership;
        internal static ProfilerMarker ReportTerrain;
        internal static ProfilerMarker ReportWearHub;
        internal static ProfilerMarker SpawnZoneGhost;
        internal static ProfilerMarker SpawnZoneFull;
        internal static ProfilerMarker PlaceVegetation;
        internal static ProfilerMarker PlaceLocations;
        internal static ProfilerMarker PlaceZoneCtrl;
        internal static ProfilerMarker HeightmapGenerate;
        internal static ProfilerMarker HeightmapInitialize;
        internal static ProfilerMarker HeightmapBuildData;
        internal static ProfilerMarker HeightmapModifiers;
        internal static ProfilerMarker HeightmapCollision;
        internal static ProfilerMarker IsTerrainReady;
        internal static ProfilerMarker PokeCanSpawnLocation;
        internal static ProfilerMarker ReflectionFace;

        /// <summary>
        /// This order must stay in step with the part calls and Part indices in the
        /// ZNetScene.Update hub, where SceneParts[i] wraps the call timed as part i. The same
        /// strings are repeated there for its log line.
        /// </summary>
        private static readonly string[] s_sceneParts =
        {
            "ownership slice", "material retry", "far looping sounds", "ambient emitters",
            "regen census", "sync park", "door settle",
        };
        /// <summary>
        /// Six entries, one per FF call in the ZoneSystem.Update hub. ZoneParts[k] wraps the call
        /// whose time lands in that hub's slot k + 1, because slot 0 there is the time before the
        /// hub's own calls.
        /// </summary>
        private static readonly string[] s_zoneParts =
        {
            "terrain rebuild drain", "collider bake drain", "zone budget", "dungeon report", "portal arrival", "light flicker owner",
        };
        /// <summary>
        /// Null until Ensure runs. They are sized from the name lists above, giving 7 scene parts
        /// and 6 zone parts.
        /// </summary>
        internal static ProfilerMarker[] SceneParts;
        internal static ProfilerMarker[] ZoneParts;

        /// <summary>
        /// Costs a single flag test after the first call, so the patches can call it on every
        /// invocation.
        /// </summary>
        internal static void Ensure()
        {
            if (s_ready) return;
            s_ready = true;
            SceneTick = new ProfilerMarker("FF ZNetScene.Update tick");
            ZoneTick = new ProfilerMarker("FF ZoneSystem.Update tick");
            CreateObjectsHold = new ProfilerMarker("FF CreateObjects dungeon hold");
            CreateDistantLog = new ProfilerMarker("FF CreateDistantObjects burst log");
            LocationEnqueue = new ProfilerMarker("FF ZoneSystem.SpawnLocation dead children");
            WearPass = new ProfilerMarker("FF WearNTearUpdater.UpdateWearNTear pass");
            WearSlice = new ProfilerMarker("FF WearNTearUpdater.Update slice");
            CreaturePrune = new ProfilerMarker("FF MonoUpdaters.FixedUpdate creature prune");
            ReflectionFace = new ProfilerMarker("FF Reflection face");
            SpawnZone = new ProfilerMarker("FF ZoneSystem.SpawnZone");
            CreateLocalZones = new ProfilerMarker("FF ZoneSystem.CreateLocalZones");
            SpawnLocation = new ProfilerMarker("FF ZoneSystem.SpawnLocation");
            SpawnProxyLocation = new ProfilerMarker("FF ZoneSystem.SpawnProxyLocation");
            ReportAmbient = new ProfilerMarker("FF ZNetScene.Update ambient emitters report");
            ReportMaterial = new ProfilerMarker("FF ZNetScene.Update material retry report");
            ReportFarLoops = new ProfilerMarker("FF ZNetScene.Update far looping sounds report");
            ReportOwnership = new ProfilerMarker("FF ZNetScene.Update ownership slice report");
            ReportTerrain = new ProfilerMarker("FF ZoneSystem.Update terrain rebuild drain report");
            ReportWearHub = new ProfilerMarker("FF WearNTear hub report");
            SpawnZoneGhost = new ProfilerMarker("FF ZoneSystem.SpawnZone ghost");
            SpawnZoneFull = new ProfilerMarker("FF ZoneSystem.SpawnZone full");
            PlaceVegetation = new ProfilerMarker("FF ZoneSystem.PlaceVegetation");
            PlaceLocations = new ProfilerMarker("FF ZoneSystem.PlaceLocations");
            PlaceZoneCtrl = new ProfilerMarker("FF ZoneSystem.PlaceZoneCtrl");
            HeightmapGenerate = new ProfilerMarker("FF Heightmap.Generate");
            HeightmapInitialize = new ProfilerMarker("FF Heightmap.Initialize");
            HeightmapBuildData = new ProfilerMarker("FF HeightmapBuilder.RequestTerrainSync");
            HeightmapModifiers = new ProfilerMarker("FF Heightmap.ApplyModifiers");
            HeightmapCollision = new ProfilerMarker("FF Heightmap.RebuildCollisionMesh (collider cook)");
            IsTerrainReady = new ProfilerMarker("FF HeightmapBuilder.IsTerrainReady");
            PokeCanSpawnLocation = new ProfilerMarker("FF ZoneSystem.PokeCanSpawnLocation");
            SceneParts = new ProfilerMarker[s_sceneParts.Length];
            // Each part marker's name is the hooked method plus the part name. For example, index
            // 2 becomes "FF ZNetScene.Update far looping sounds".
            for (int i = 0; i < s_sceneParts.Length; i++) SceneParts[i] = new ProfilerMarker("FF ZNetScene.Update " + s_sceneParts[i]);
            ZoneParts = new ProfilerMarker[s_zoneParts.Length];
            // For example, zone index 0 becomes "FF ZoneSystem.Update terrain rebuild drain".
            for (int i = 0; i < s_zoneParts.Length; i++) ZoneParts[i] = new ProfilerMarker("FF ZoneSystem.Update " + s_zoneParts[i]);
        }
    }
}
