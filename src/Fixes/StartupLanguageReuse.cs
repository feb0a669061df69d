using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // While the Localization constructor runs, the same language file can be read more than once. The split
    // rows depend only on the file, so they are made once and kept until the constructor ends.
    //
    // Where anything else is patched onto Localization.LoadCSV or Localization.DoQuoteLineSplit, a vanilla
    // helper is missing, or something unexpected happens while applying the rows, this stands down for the
    // session and the game reads the file itself.
    internal static class StartupLanguageReuse
    {
        internal static ConfigEntry<bool> Enabled;

        static bool On => Enabled != null && Enabled.Value
            && !ValPerfPatcher.StandDown("Reuse Parsed Language Tables", "Base game: read the translation table once");

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Startup", "Reuse Parsed Language Tables", true, new ConfigDescription(
                "At startup the game reads its translation files twice; this reads them once and reuses the "
                + "result. Same text.",
                null, new ConfigurationManagerAttributes { IsAdvanced = true }));
        }

        sealed class Parsed
        {
            internal string[] Header;
            internal List<List<string>> Rows;
        }

        /// <summary>
        /// Keyed by the asset object. The split rows depend only on the file, not on the language
        /// asked for, so one entry serves every column.
        /// </summary>
        static readonly Dictionary<TextAsset, Parsed> s_rows = new Dictionary<TextAsset, Parsed>();
        static readonly MethodInfo M_loadCsv = AccessTools.Method(typeof(Localization), "LoadCSV");

        // Localization methods read by the copy below: vanilla's own splitter, quote stripping and AddWord.
        static MethodInfo M_split;
        static MethodInfo M_strip;
        static MethodInfo M_addWord;

        // Called once per cell, so bound once as delegates rather than invoked through reflection.
        static Func<Localization, string, string> D_strip;
        static Action<Localization, string, string> D_addWord;

        /// <summary>
        /// s_inCtor is true only between the constructor's prefix and finalizer. s_checked makes
        /// the check run once a session, and s_standDown stays set once set.
        /// </summary>
        static bool s_inCtor;
        static bool s_standDown;
        static bool s_checked;
        static double s_splitMs;
        static double s_reuseMs;
        static int s_reused;

        /// <summary>
        /// Runs at the first LoadCSV inside the constructor, so patches added by then are seen.
        /// Other owners' prefixes or transpilers on LoadCSV, or any owner on DoQuoteLineSplit
        /// including this plugin, make it stand down. Postfixes and finalizers are not checked.
        /// </summary>
        static bool CheckOthers()
        {
            if (s_checked)
            {
                return !s_standDown;
            }
            s_checked = true;
            M_split = AccessTools.Method(typeof(Localization), "DoQuoteLineSplit");
            M_strip = AccessTools.Method(typeof(Localization), "StripCitations");
            M_addWord = AccessTools.Method(typeof(Localization), "AddWord");
            string why = null;
            if (M_split == null || M_strip == null || M_addWord == null || M_loadCsv == null)
            {
                why = "a vanilla Localization method was not found";
            }
            else
            {
                var patch = Harmony.GetPatchInfo(M_loadCsv);
                if (patch != null)
                {
                    foreach (var p in patch.Prefixes)
                    {
                        if (p.owner != Plugin.PluginGuid)
                        {
                            why = p.owner + " has a prefix on Localization.LoadCSV";
                            break;
                        }
                    }
                    if (why == null)
                    {
                        foreach (var t in patch.Transpilers)
                        {
                            if (t.owner != Plugin.PluginGuid)
                            {
                                why = t.owner + " has a transpiler on Localization.LoadCSV";
                                break;
                            }
                        }
                    }
                }
                var splitPatch = Harmony.GetPatchInfo(M_split);
                if (why == null && splitPatch != null && splitPatch.Owners.Count > 0)
                {
                    why = string.Join(", ", splitPatch.Owners) + " patches Localization.DoQuoteLineSplit";
                }
            }
            if (why == null)
            {
                try
                {
                    // Binding throws if a signature differs, which also stands down instead of
                    // failing at the first cell.
                    D_strip = AccessTools.MethodDelegate<Func<Localization, string, string>>(M_strip);
                    D_addWord = AccessTools.MethodDelegate<Action<Localization, string, string>>(M_addWord);
                }
                catch (Exception e)
                {
                    why = "could not bind Localization helpers: " + e.Message;
                }
            }
            if (why != null)
            {
                s_standDown = true;
                Plugin.Log.LogDebug("[Startup] language reuse stands down this session (vanilla runs): " + why);
            }
            return !s_standDown;
        }

        // The core of Localization.LoadCSV once the header is known, minus the file reading: the column for the
        // language, then every key with the text for it, in file order.
        static bool ApplyColumn(Localization loc, TextAsset file, string language, Parsed parsed)
        {
            int column = -1;
            for (int i = 0; i < parsed.Header.Length; i++)
            {
                // Header cells go through the same quote stripping before the compare, and the
                // first match wins.
                if (D_strip(loc, parsed.Header[i]) == language)
                {
                    column = i;
                    break;
                }
            }
            // The warning matches the one for a missing language, and false becomes LoadCSV's
            // result.
            if (column == -1)
            {
                ZLog.LogWarning("Failed to find language '" + language + "' in file '" + file.name + "'");
                return false;
            }
            foreach (var line in parsed.Rows)
            {
                if (line.Count == 0)
                {
                    continue;
                }
                var key = line[0];
                if (Utils.CustomStartsWith(key, "//") || key.Length == 0 || line.Count <= column)
                {
                    continue;
                }
                var text = line[column].Trim();
                // An empty cell, or one starting with a carriage return, falls back to column 1.
                if (string.IsNullOrEmpty(text) || text[0] == '\r')
                {
                    text = line[1];
                }
                D_addWord(loc, key, text);
            }
            return true;
        }

        // Reuse is limited to the constructor; the kept rows are dropped when it ends.
        [HarmonyPatch(typeof(Localization), MethodType.Constructor)]
        static class CtorWindow
        {
            static bool Prepare() { return On; }

            static void Prefix() => s_inCtor = true;

            /// <summary>
            /// A finalizer rather than a postfix, so the window closes and the rows are freed even
            /// when the constructor throws.
            /// </summary>
            static void Finalizer()
            {
                s_inCtor = false;
                int files = s_rows.Count;
                s_rows.Clear();
                // Example: first splits of 40 ms over 2 files and 3 reuses taking 6 ms give 40 × 3
                // / 2 − 6 = 54 ms, logged as 0.054 s.
                if (files > 0 && !s_standDown)
                {
                    // Estimate: the average first split per file times the reuses, minus the time the reuses took.
                    Plugin.Log.LogDebug(string.Format("[Startup] language: {0} file read(s) reused out of {1} "
                        + "file(s); first split {2:F1} ms, reuse {3:F1} ms, ",
                        s_reused, files, s_splitMs, s_reuseMs)
                        + string.Format("so about {0:F3} s saved",
                            Math.Max(0, s_splitMs * s_reused / Math.Max(1, files) - s_reuseMs) / 1000.0));
                }
            }
        }

        [HarmonyPatch(typeof(Localization), "LoadCSV")]
        static class LoadCsvReuse
        {
            static bool Prepare() { return On; }

            /// <summary>
            /// Last priority puts this after any other prefix on LoadCSV. Returning false skips the
            /// vanilla body.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(Localization __instance, TextAsset file, string language, ref bool __result)
            {
                // Outside the constructor, or after a stand-down, nothing is reused.
                if (!s_inCtor || file == null || !CheckOthers())
                {
                    return true; // the game runs this one itself
                }
                try
                {
                    var stop = Stopwatch.StartNew();
                    bool first = !s_rows.TryGetValue(file, out var parsed);
                    if (first)
                    {
                        var reader = new StringReader(file.text);
                        parsed = new Parsed();
                        // The header is split on plain commas and stripped per cell in
                        // ApplyColumn. An empty file gives a null first line, which throws into
                        // the stand-down below.
                        parsed.Header = reader.ReadLine().Split(',');
                        parsed.Rows = (List<List<string>>)M_split.Invoke(__instance, new object[] { reader });
                        s_rows[file] = parsed;
                    }
                    __result = ApplyColumn(__instance, file, language, parsed);
                    stop.Stop();
                    // The first read's time includes its split, while later reads only apply a
                    // column.
                    if (first) { s_splitMs += stop.Elapsed.TotalMilliseconds; }
                    else { s_reuseMs += stop.Elapsed.TotalMilliseconds; s_reused++; }
                    return false;
                }
                catch (Exception e)
                {
                    // Drops every kept row. CheckOthers then returns false on every later call, so
                    // the rest of the session runs vanilla.
                    s_standDown = true;
                    s_rows.Clear();
                    Plugin.Log.LogDebug("[Startup] language reuse stands down this session (vanilla runs): "
                        + e.Message);
                    return true; // vanilla reads the file again
                }
            }
        }
    }
}
