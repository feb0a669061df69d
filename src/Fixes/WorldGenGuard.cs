/*
 * Works out, for each of four world-generation parts, whether another mod has Harmony-patched the
 * game methods that part relies on, so the part can step aside. Check walks each part's method
 * list through ForeignOwners, which sorts every patch into tolerated or foreign owners and stores
 * the joined text in per-part slots. StandsDown reads those slots, running Check first when
 * nothing is cached or a fresh check is asked for, and logs each part's result once. The
 * WorldGenerator.Initialize prefix clears the cached flags so the next query rechecks and logs
 * again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace OblaLin.Fixes
{

// ─────────────────────────────────────────────────────────────
// Decides, per world-generation part, whether our own patches may run.
//
// Each part's target methods are inspected with Harmony's patch info. Patches owned by one of
// our own plugins (or the known ValPerfPatcher GenerateBiomePoints patch) are counted and named
// once in a debug line. Any other owner is named once in an info line and the part stands down,
// leaving the game and that mod to do the work. The check is redone on every world load.
// ────────────────────────────────────────────────────────────

    internal static class WorldGenGuard
    {
        /// <summary>
        /// The values are used as indices into the four-slot arrays below, so their order must
        /// match s_names and the arrays must stay four long.
        /// </summary>
        internal enum Part
        {
            Biome,
            Rivers,
            Map,
            TerrainSector,
        }

        /// <summary>
        /// Log-facing names, indexed by Part.
        /// </summary>
        private static readonly string[] s_names =
        {
            "Biome Data Cache + Parallel Biome Points",
            "River Cache",
            "Parallel World Map Build + Minimap Cache For Any World Version",
            "Terrain Render Data Off Main",
        };

        /// <summary>
        /// Per part, the joined foreign-owner text, or null when no foreign owner was found.
        /// </summary>
        private static readonly string[] s_owners = new string[4];
        /// <summary>
        /// Per part, the joined text of tolerated owners, or null; filled through ForeignOwners'
        /// out parameter.
        /// </summary>
        private static readonly string[] s_ignored = new string[4];
        /// <summary>
        /// Per part, whether its log lines were already written since the last reset.
        /// </summary>
        private static readonly bool[] s_said = new bool[4];
        private static bool s_checked;

        /// <summary>
        /// Maps each loaded plugin's assembly to its chainloader GUID key, skipping entries without
        /// an instance; if two plugins share an assembly, the one enumerated later wins.
        /// </summary>
        private static Dictionary<Assembly, string> PluginAssemblies()
        {
            var map = new Dictionary<Assembly, string>();
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                {
                    BaseUnityPlugin bup = kv.Value?.Instance;
                    if (bup != null)
                        map[bup.GetType().Assembly] = kv.Key;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("[OblaLin] [WorldGen] plugin table read failed (every owner counts as foreign): " + e.Message); }
            // If reading the table throws, entries added before the failure stay in the map.
            return map;
        }

        // Returns the foreign patch owners on these methods, or null if there are none.
        // Patches from our own plugins are returned through 'ours' (null if none).
        internal static string ForeignOwners(IEnumerable<MethodBase> methods, bool allowOurs, out string ours)
        {
            var foreign = new HashSet<string>();
            var mine = new HashSet<string>();
            // The table is only built when allowOurs is set; with null plugins, every remaining
            // owner except the tolerated one is counted as foreign.
            var plugins = allowOurs ? PluginAssemblies() : null;
            foreach (var m in methods)
            {
                if (m == null) continue;
                try
                {
                    var info = Harmony.GetPatchInfo(m);
                    if (info == null) continue;
                    var all = new List<Patch>();
                    if (info.Prefixes != null) all.AddRange(info.Prefixes);
                    if (info.Postfixes != null) all.AddRange(info.Postfixes);
                    if (info.Transpilers != null) all.AddRange(info.Transpilers);
                    if (info.Finalizers != null) all.AddRange(info.Finalizers);
                    foreach (var p in all)
                    {
                        // Patches registered under this plugin's own GUID are skipped outright and
                        // land in neither set.
                        if (p == null || p.owner == Plugin.PluginGuid) continue;
                        // Produces the same biome points as ours, so it is tolerated.
                        if (p.owner == "valheimmods.ValPerfPatcher" && m.Name == "GenerateBiomePoints")
                        {
                            mine.Add(p.owner + " (AltBiomeWorldData.GenerateBiomePoints, same maths)");
                            continue;
                        }
                        // Example: a foreign patch on WorldGenerator.GetBiome gives the entry
                        // "owner (WorldGenerator.GetBiome)".
                        string where = " (" + m.DeclaringType?.Name + "." + m.Name + ")";
                        // Ownership is judged by the assembly that declares the patch method, not
                        // by the owner string, so a patch from one of the listed GUIDs' assemblies
                        // counts as ours whatever Harmony id it was registered under.
                        var pluginAsm = p.PatchMethod?.DeclaringType?.Assembly;
                        string pluginGuid = null;
                        bool ourPlugin = plugins != null && pluginAsm != null
                                         && plugins.TryGetValue(pluginAsm, out pluginGuid)
                                         && s_ourGuids.Contains(pluginGuid);
                        if (ourPlugin) mine.Add(pluginGuid + where);
                        else foreign.Add(p.owner + where);
                    }
                }
                catch (Exception e) { Plugin.Log.LogDebug("[OblaLin] [WorldGen] patch check on " + m.Name + " failed: " + e.Message); }
            }
            // The sets drop duplicates, so one owner with both a prefix and a postfix on the same
            // method is listed once, while the same owner on two methods gives two entries.
            ours = mine.Count > 0 ? string.Join(", ", mine) : null;
            return foreign.Count > 0 ? string.Join(", ", foreign) : null;
        }

        /// <summary>
        /// Lazy iterator over methods declared on t itself whose names are in the list; every
        /// overload of a name matches, and a name that matches nothing yields nothing.
        /// </summary>
        private static IEnumerable<MethodBase> Named(Type t, params string[] names)
        {
            var want = new HashSet<string>(names);
            foreach (var m in AccessTools.GetDeclaredMethods(t))
                if (want.Contains(m.Name)) yield return m;
        }

        /// <summary>
        /// Lazy too: the method lists are only enumerated when ForeignOwners walks them.
        /// </summary>
        private static IEnumerable<MethodBase> Concat(params IEnumerable<MethodBase>[] parts)
        {
            foreach (var p in parts)
                foreach (var m in p) yield return m;
        }

        internal static void Check()
        {
            // Set before the scan so that a StandsDown call during Check does not start a second
            // check.
            s_checked = true;
            // Enumerated only inside the Map part's scan, together with the Minimap methods.
            var mapBiome = Named(typeof(WorldGenerator), "GetBiome", "GetBiomeHeight");
            s_owners[(int)Part.Biome] = ForeignOwners(
                Concat(
                    Named(typeof(AltBiomeWorldData), "VerifyBiomeData", "GenerateBiomePoints", "MapSpaceToWorldSpace",
                        "WorldSpaceToMapSpace", "GenerateSectors", "Load", "TryLoadCache", "SaveCache"),
                    Named(typeof(WorldGenerator), "GetBiome", "GetBiomeHeight", "GetBiomeSector")),
                allowOurs: true, out s_ignored[(int)Part.Biome]);
            s_owners[(int)Part.Rivers] = ForeignOwners(
                Named(typeof(WorldGenerator), "Pregenerate", "FindLakes", "PlaceRivers", "PlaceStreams",
                    "FindStreamStartPoint", "FindStreamEndPoint", "FindClosestRiverEnd", "FindRandomRiverEnd",
                    "IsRiverAllowed", "GetBaseHeight", "AddRiverPoint"),
                allowOurs: true, out s_ignored[(int)Part.Rivers]);
            s_owners[(int)Part.Map] = ForeignOwners(
                Concat(
                    Named(typeof(Minimap), "GenerateWorldMap", "TryLoadMinimapTextureData", "SaveMapTextureDataToDisk",
                        "GetPixelColor", "GetMaskColor"),
                    mapBiome),
                allowOurs: true, out s_ignored[(int)Part.Map]);
            // GetBiomeSector is also in the Biome list, so a foreign patch on it makes both the
            // Biome and TerrainSector parts stand down.
            s_owners[(int)Part.TerrainSector] = ForeignOwners(
                Concat(
                    Named(typeof(WorldGenerator), "GetBiomeSector"),
                    Named(typeof(Heightmap), "GetBiomeColor")),
                allowOurs: true, out s_ignored[(int)Part.TerrainSector]);
        }

        /// <summary>
        /// Returns true when the part has foreign owners, telling the caller to leave the work to
        /// the game.
        /// </summary>
        internal static bool StandsDown(Part p, bool fresh = false)
        {
            // Re-check on a fresh world load (the mod could have been added or removed since the
            // last one) or if the part is asked before any world load has happened this session.
            if (fresh || !s_checked) Check();
            int i = (int)p;
            string foreign = s_owners[i];
            // Logging is limited to once per part until the Initialize prefix resets s_said; a
            // fresh recheck alone does not reset it, so a result changed by that recheck is not
            // logged again.
            if (!s_said[i])
            {
                s_said[i] = true;
                if (s_ignored[i] != null)
                    Plugin.Log.LogDebug($"[OblaLin] [WorldGen] {s_names[i]}: our own mods' patches seen and ignored (built to run together): {s_ignored[i]} (0.1.206)");
                if (foreign != null)
                    Plugin.Log.LogInfo($"[OblaLin] [WorldGen] {s_names[i]} stands down: another mod patches the game's world maths ({foreign}); the game and that mod build this part themselves");
            }
            return foreign != null;
        }

        /// <summary>
        /// Returns an empty string when the map size and offset read back as the expected pair,
        /// otherwise a "|size=" tag carrying both values.
        /// </summary>
        internal static string SizeSuffix
        {
            get
            {
                try
                {
                    int sz = AltBiomeWorldData.WorldSpaceToMapSpace(6f);
                    float off = AltBiomeWorldData.MapSpaceToWorldSpace(0f);
                    // The offset uses the "R" round-trip format with the invariant culture, so the
                    // decimal separator stays a point whatever the machine locale; sz 2048 with an
                    // offset of -12.5 would give "|size=2048/-12.5".
                    return sz == 1024 && off == -12282f ? "" : $"|size={sz}/{off.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}";
                }
                catch { return "|size=unknown"; }
            }
        }

        // Plugin GUIDs whose patches are treated as our own.
        private static readonly System.Collections.Generic.HashSet<string> s_ourGuids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "com.Fire.FiresAchievements", "com.Fire.FiresAdminTerrain", "com.Fire.FiresAdvancedPlayerMovement",
            "com.Fire.FiresAllTheItems", "com.Fire.FiresAlternateDimensions", "com.Fire.FiresCharacterCreator",
            "com.Fire.FiresClassTest", "com.Fire.FiresCompanions", "com.Fire.FiresDebugginTools",
            "com.Fire.FiresDiscordIntegration", "com.Fire.FiresDungeonMaster", "com.Fire.FiresDyes",
            "com.Fire.FiresEasyBakeMeshes", "com.Fire.OblaLin", "com.Fire.FiresGhettoNetworkMod",
            "com.Fire.FiresGuilds", "com.Fire.FiresIgloos", "com.Fire.FiresLootOverhaul", "com.Fire.FiresLoreBooks",
            "com.Fire.FiresMausoleum", "com.Fire.FiresMiniGames", "com.Fire.FiresMonsterOverhaul",
            "com.Fire.FiresMounts", "com.Fire.FiresRPGClasses", "com.Fire.FiresRPGCrafting", "com.Fire.FiresRPGmaker",
            "com.Fire.FiresSkillGuard", "com.Fire.FiresSnowmen", "com.Fire.FiresSteamyDumps", "com.Fire.FiresStorageNetwork",
            "com.Fire.FiresTossinShade", "com.Fire.FiresUnifiedCore", "com.Fire.FiresVAngarde",
            "com.Fire.FiresValheimGalaxies", "com.Fire.FiresWayshrines", "com.Fire.FiresZiplines", "com.Fire.StudioLink",
            "com.Fire.VACombinedSkills", "com.Fire.VAInventory", "com.Fire.VAShips", "com.Fire.VA_Backpacks",
            "com.Fire.adminprefabs", "com.Fire.firesvalcast", "com.Fire.vapieces", "com.Fire.vawanderer",
            "com.Fire.verdantsascent", "com.Fire.verdantsascent_assets", "com.Fire.verdantsascent_pieces",
            "Calvavex.Vedr",
        };

        // Don't let a previous world's result stand while a new one is loading.
        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.Initialize))]
        private static class WorldLoadCheck
        {
            /// <summary>
            /// Runs before Initialize, so the first StandsDown call after it scans again and writes
            /// each part's log lines anew.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix()
            {
                s_checked = false;
                for (int i = 0; i < 4; i++) s_said[i] = false;
            }
        }
    }
}
