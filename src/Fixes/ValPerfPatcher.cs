using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.IO;

namespace OblaLin.Fixes
{
    // Some fixes here overlap ones that ValPerfPatcher (VPP) also applies. Each such fix asks StandDown with the
    // key VPP writes for it in the [Fixes] section of its config. When VPP is installed and would apply that fix
    // (per its config, or by its default), ours stands down. Otherwise ours runs.
    internal static class ValPerfPatcher
    {
        public const string Guid = "valheimmods.ValPerfPatcher";
        // Its early plugin is a separate BepInPlugin; both GUIDs are one mod.
        public const string EarlyGuid = "__valheimmods.ValPerfPatcher.Early";
        private const string DllName = "ValPerfPatcher.dll";
        private const string CfgName = Guid + ".cfg";
        private const string Tag = "[VPP compat] ";

        private static bool? s_onDisk;
        // VPP's [Fixes] keys  ->  true if it would apply it. Null until read.
        private static Dictionary<string, bool>? s_fixes;
        // VPP fixes that are off by default.
        private static readonly HashSet<string> DefaultOff = new HashSet<string>(StringComparer.Ordinal)
            { "World: remove stacked mod plants" };

        // Settles both answers before the first patcher runs: whether VPP is present, and if so what its
        // [Fixes] section says.
        internal static void Prime()
        {
            try
            {
                // The dummy key only forces ReadFixes to run now, and its answer is ignored. When
                // VPP is absent it gets an empty table, so no later read happens.
                if (Present) { FixOn("__prime__"); }
                else lock (s_gate) { s_fixes ??= new Dictionary<string, bool>(StringComparer.Ordinal); }
            }
            catch (Exception ex)
            {
                // Read-only probes, so on failure VPP is treated as absent.
                Plugin.Log.LogWarning($"[OblaLin] {Tag}startup check failed ({ex.Message}); VPP counts as absent unless it loads.");
                // ??= keeps whatever was already settled before the failure.
                lock (s_gate) { s_onDisk ??= false; s_fixes ??= new Dictionary<string, bool>(StringComparer.Ordinal); }
            }
        }

        public static bool Present
        {
            get
            {
                // Loaded plugins are checked on every call, outside the lock; only the disk search
                // is cached. The disk check covers the time before VPP has loaded.
                if (Chainloader.PluginInfos.ContainsKey(Guid) || Chainloader.PluginInfos.ContainsKey(EarlyGuid)) { return true; }
                lock (s_gate)
                {
                    if (!s_onDisk.HasValue)
                    {
                        // Any ValPerfPatcher.dll under the plugin folder or its subfolders counts,
                        // even one that never loads.
                        try { s_onDisk = Directory.GetFiles(Paths.PluginPath, DllName, SearchOption.AllDirectories).Length > 0; }
                        catch (Exception ex)
                        {
                            // Reported as not installed, so the fixes here still apply.
                            s_onDisk = false;
                            Plugin.Log.LogWarning($"[OblaLin] {Tag}could not look for ValPerfPatcher.dll ({ex.Message}); VPP counts as absent unless it loads.");
                        }
                    }
                    return s_onDisk.Value;
                }
            }
        }

        // Whether VPP's [Fixes] section would run this fix. The config is read once and kept for the session,
        // so an edit takes effect at the next launch. False while VPP is absent. A key VPP does not write counts
        // as its default (on, except the default-off fixes).
        public static bool FixOn(string vppKey)
        {
            if (string.IsNullOrEmpty(vppKey) || !Present) { return false; }
            lock (s_gate)
            {
                s_fixes ??= ReadFixes();
                // A key absent from the file falls back to its default: "World: remove stacked mod
                // plants" gives false, and any other key gives true.
                return s_fixes.TryGetValue(vppKey, out bool v) ? v : !DefaultOff.Contains(vppKey);
            }
        }

        // Ask before applying a fix that overlaps a VPP patch. True means ours must stand down because VPP
        // applies it as well. False while VPP is absent or keeps the fix off.
        // vppKey is the literal key VPP writes for the fix.
        public static bool StandDown(string ourFix, string vppKey)
        {
            if (!FixOn(vppKey)) { return false; }
            lock (s_gate)
            {
                // Each fix is announced once per session; a null ourFix is logged under vppKey.
                if (s_said.Add(ourFix ?? vppKey))
                {
                    Plugin.Log.LogInfo($"[OblaLin] {Tag}{ourFix}: ValPerfPatcher's \"{vppKey}\" does this, standing down (switch it off in {CfgName} to use ours).");
                }
            }
            return true;
        }

        // Reads the [Fixes] section of VPP's config. Missing or unreadable => VPP's defaults.
        private static Dictionary<string, bool> ReadFixes()
        {
            var fixes = new Dictionary<string, bool>(StringComparer.Ordinal);
            string path = Path.Combine(Paths.ConfigPath, CfgName);
            try
            {
                if (!File.Exists(path))
                {
                    Plugin.Log.LogInfo($"[OblaLin] {Tag}{CfgName} not written yet; VPP's defaults are assumed.");
                    return fixes;
                }
                bool inFixes = false;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') { continue; }
                    // A section header sets whether the lines after it belong to [Fixes]. Headers
                    // are matched exactly, after trimming.
                    if (line[0] == '[') { inFixes = line == "[Fixes]"; continue; }
                    if (!inFixes) { continue; }
                    // LastIndexOf keeps an '=' inside the key: "A = B = true" reads as key "A = B"
                    // with value true. eq <= 0 drops lines that have no key.
                    int eq = line.LastIndexOf('=');
                    if (eq <= 0) { continue; }
                    string key = line.Substring(0, eq).Trim();
                    // bool.TryParse ignores case. Any other value is skipped, leaving that key at
                    // its default. A repeated key keeps its last value.
                    if (bool.TryParse(line.Substring(eq + 1).Trim(), out bool v)) { fixes[key] = v; }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[OblaLin] {Tag}could not read {CfgName} ({ex.Message}); VPP's defaults are assumed.");
                // A partly read file is dropped, so every key falls back to its default.
                fixes.Clear();
            }
            return fixes;
        }

        private static readonly object s_gate = new object();
        private static readonly HashSet<string> s_said = new HashSet<string>(StringComparer.Ordinal);
    }
}
