/*
 * Batches settings-file writes at startup. BeginOwn turns off save-on-set for this mod's file, and
 * EndOwn restores it and saves once. OpenWindow starts a window in which a Harmony prefix on
 * ConfigFile.Save records the file and skips the write. CloseWindow ends the window at the main
 * menu, world start, quit or after 120 s, then runs WriteIfChanged on each held file.
 * WriteIfChanged saves to a temporary path first and replaces the real file only when the bytes
 * differ. A Reload of a held file writes it first. s_lock guards the held set, the call count and
 * the holding flag between the prefix and CloseWindow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Two ways to write settings files once instead of once per setting:
    //   this mod's own (saving held while binding, plus one save when done, instead of one per Bind);
    //   every mod's saves between starting the game and reaching the main menu; each held file is
    //     written only if its text has changed, and any Reload while waiting still sees written data.
    //     The window closes at the menu, at world start, at game quit, or 120 s after it opened.
    internal static class StartupConfigSaves
    {
        /// <summary>
        /// Both switches are read only here; HoldDuringLoad is read through HoldOn.
        /// </summary>
        internal static ConfigEntry<bool> SaveOwnOnce;
        internal static ConfigEntry<bool> HoldDuringLoad;

        /// <summary>
        /// Guards s_held and s_heldCalls, and the check and change of s_holding, shared by
        /// SavePatch and CloseWindow.
        /// </summary>
        private static readonly object s_lock = new object();
        private static readonly HashSet<ConfigFile> s_held = new HashSet<ConfigFile>();

        /// <summary>
        /// Both settings are marked advanced through ConfigurationManagerAttributes.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            SaveOwnOnce = cfg.Bind("Startup", "Save Configs Once After Startup", true,
                new ConfigDescription(
                    "OblaLin writes its own settings file once at startup instead of once per setting. Same file.",
                    null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            HoldDuringLoad = cfg.Bind("Startup", "Hold Config Saves During Load", true,
                new ConfigDescription(
                    "While the game is starting, each mod's settings file is written once when the menu opens instead of once per setting. Same files.",
                    null, new ConfigurationManagerAttributes { IsAdvanced = true }));
        }

        // ---------------- own writes --------------------------------------------------------------
        private static Stopwatch s_ownTimer;
        private static int s_ownEntriesBefore;

        internal static void BeginOwn(ConfigFile cfg)
        {
            // With the switch off, nothing is set up, and EndOwn sees no timer and does nothing.
            if (!SaveOwnOnce.Value)
                return;
            // The entry count before binding lets EndOwn work out how many settings were bound
            // between the two calls.
            s_ownEntriesBefore = cfg.Count;
            cfg.SaveOnConfigSet = false;  // restored by EndOwn
            s_ownTimer = Stopwatch.StartNew();
        }

        internal static void EndOwn(ConfigFile cfg)
        {
            if (s_ownTimer == null)
                return;
            // Save-on-set is switched back on before the single save, so later changes are written
            // as usual.
            cfg.SaveOnConfigSet = true;
            // With 10 entries before and 50 after, 40 were bound; one write replaces 40, so 39 are
            // avoided.
            int writesAvoided = Math.Max(0, cfg.Count - s_ownEntriesBefore - 1);
            var w = Stopwatch.StartNew();
            try { cfg.Save(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Startup] could not write the OblaLin settings file: " + e.Message);
                return;
            }
            w.Stop();
            // The time of the one save stands in for each avoided save. At 2 ms with 39 avoided,
            // that gives about 0.078 s.
            double ms = w.Elapsed.TotalMilliseconds;
            Plugin.Log.LogDebug("[Startup] own settings: " + (cfg.Count - s_ownEntriesBefore)
                + " settings bound, 1 write instead of " + (writesAvoided + 1) + "; "
                + "one write took " + ms.ToString("F2") + " ms, so about "
                + (writesAvoided * ms / 1000.0).ToString("F3") + " s saved (bind phase " + s_ownTimer.Elapsed.TotalMilliseconds.ToString("F0") + " ms)");
            s_ownTimer = null;
        }

        // ---------------- the holding window ------------------------------------------------------
        private static bool HoldOn => HoldDuringLoad != null
                                      && HoldDuringLoad.Value
                                      && !ValPerfPatcher.StandDown("Hold Config Saves During Load", "Mod config saves: write each file once at startup");

        // Set once the window has closed, so it is never opened again in this run.
        private static bool s_closed;
        /// <summary>
        /// Counts every swallowed Save, including repeats for the same file, while s_held keeps
        /// each file once. Fifty saves to three files give 50 calls and 3 files.
        /// </summary>
        private static int s_heldCalls;
        private static float s_openedAt;

        /// <summary>
        /// Does nothing when the feature is off or the window has already closed, so it opens at
        /// most once per run.
        /// </summary>
        internal static void OpenWindow()
        {
            if (!HoldOn || s_closed)
                return;
            s_openedAt = Time.realtimeSinceStartup;
            s_holding = true;
            // Makes sure held files still get written when the game quits. If the window has
            // already closed, this handler returns at once.
            Application.quitting += () => CloseWindow("game closing");
            LogForeignOwners();
            Plugin.Log.LogDebug("[Startup] config saves held until the main menu (Hold Config Saves During Load)");
        }

        /// <summary>
        /// Only the first call does any work; any later call finds s_holding false and returns.
        /// </summary>
        internal static void CloseWindow(string why)
        {
            List<ConfigFile> files;
            int calls;
            lock (s_lock)
            {
                if (!s_holding)
                    return;
                s_holding = false;
                s_closed = true;
                // The held set is copied under the lock and then written outside it. Saves made
                // after this point find s_holding false and go straight through.
                files = new List<ConfigFile>(s_held);
                s_held.Clear();
                calls = s_heldCalls;
            }
            var w = Stopwatch.StartNew();
            int written = 0, skipped = 0;
            foreach (var f in files)
            {
                int r = WriteIfChanged(f);
                if (r == 1)
                    written++;
                else if (r == 0)
                    skipped++;
            }
            w.Stop();
            int attempted = written + skipped;
            // The average write time is multiplied by the saves avoided. For example, 3 files done
            // in 6 ms is 2 ms each; 50 calls with 2 written avoid 48, about 0.096 s.
            double perWrite = attempted > 0 ? w.Elapsed.TotalMilliseconds / attempted : 0;
            int avoided = Math.Max(0, calls - written);
            Plugin.Log.LogInfo("[Startup] config saves released (" + why + "): " + calls + " write(s) asked for "
                + files.Count + " file(s), " + written + " written, " + skipped + " skipped as unchanged "
                + "(same text already on disk, so other mods' file watchers see no change); "
                + w.Elapsed.TotalMilliseconds.ToString("F1") + " ms, so about " + (avoided * perWrite / 1000.0).ToString("F3") + " s saved");
        }

        /// <summary>
        /// Setting s_flushing lets this Save pass through SavePatch even while the window is still
        /// open.
        /// </summary>
        private static bool WriteNow(ConfigFile f)
        {
            try
            {
                s_flushing = true;
                f.Save();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Startup] could not write " + f.ConfigFilePath + ": " + e.Message);
                return false;
            }
            finally
            {
                s_flushing = false;
            }
        }

        private static bool s_holding;
        private static bool s_flushing;
        private static System.Reflection.FieldInfo s_pathField;
        private static bool s_pathFieldLooked;

        // 1 written, 0 unchanged (not written, so its file timestamp stays as it was),
        // -1 could not save.
        // Serializes the held content to a temporary file with the real Save logic (comments, ordering),
        // then compares it byte for byte with the file already there and writes only when different.
        private static int WriteIfChanged(ConfigFile f)
        {
            // The private path field is looked up once. If it is missing, every held file is saved
            // directly, without comparing.
            if (!s_pathFieldLooked)
            {
                s_pathFieldLooked = true;
                s_pathField = typeof(ConfigFile).GetField("<ConfigFilePath>k__BackingField",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (s_pathField == null)
                    Plugin.Log.LogDebug("[Startup] ConfigFile path field not found: held files are written as before (no unchanged check)");
            }
            if (s_pathField == null)
            {
                if (!WriteNow(f))
                    return -1;
                return 1;
            }
            string target = f.ConfigFilePath;
            // A unique name in the system temp folder, so concurrent writes cannot collide.
            string temp = Path.Combine(Path.GetTempPath(), "OblaLin_cfg_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // With the path pointed at the temp file, ConfigFile's own Save writes the full
                // text there. The finally block restores the real path even if Save throws.
                s_pathField.SetValue(f, temp);
                try
                {
                    s_flushing = true;
                    f.Save();
                }
                finally
                {
                    s_flushing = false;
                    s_pathField.SetValue(f, target);
                }
                byte[] fresh = File.ReadAllBytes(temp);
                if (File.Exists(target))
                {
                    byte[] existing = File.ReadAllBytes(target);
                    // Lengths are compared first, so SameBytes only needs to walk one array.
                    // Matching bytes leave the real file untouched.
                    if (existing.Length == fresh.Length && SameBytes(existing, fresh))
                        return 0;
                }
                File.WriteAllBytes(target, fresh);
                return 1;
            }
            catch (Exception e)
            {
                try
                {
                    // Puts the real path back in case the failure happened while the temp path was
                    // still set, and only then saves directly.
                    s_pathField.SetValue(f, target);
                }
                catch
                {
                }
                Plugin.Log.LogWarning("[Startup] unchanged-check failed for " + target + " (" + e.Message + "); writing it as before");
                return WriteNow(f) ? 1 : -1;
            }
            finally
            {
                // The temp file is removed on every path, and a failure to delete it is ignored.
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Requires both arrays to be the same length; WriteIfChanged checks this before calling.
        /// </summary>
        private static bool SameBytes(byte[] a, byte[] b)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        private static void LogForeignOwners()
        {
            try
            {
                // Looks up other Harmony owners of Save and Reload and notes them in the debug
                // log. Any exception is ignored, since this only produces a log note.
                foreach (var m in new[] { AccessTools.Method(typeof(ConfigFile), "Save"), AccessTools.Method(typeof(ConfigFile), "Reload") })
                {
                    var info = HarmonyLib.Harmony.GetPatchInfo(m);
                    if (info == null)
                        continue;
                    foreach (string owner in info.Owners)
                        if (owner != Plugin.PluginGuid)
                            Plugin.Log.LogDebug("[Startup] note: " + owner + " also patches ConfigFile." + m.Name
                                + "; held saves still reach it when written");
                }
            }
            catch (Exception)
            {
            }
        }

        // ---------------- patches -----------------------------------------------------------------
        [HarmonyPatch(typeof(ConfigFile), "Save")]
        private static class SavePatch
        {
            /// <summary>
            /// The patch is applied only if HoldOn is true when patching runs.
            /// </summary>
            static bool Prepare() => HoldOn;

            [HarmonyPriority(Priority.First)]
            static bool Prefix(ConfigFile __instance)
            {
                // Passes through outside the window and during this class's own writes.
                if (!s_holding || s_flushing)
                    return true;
                // The first Save after 120 s closes the window, writing all held files, and then
                // goes ahead itself.
                if (Time.realtimeSinceStartup - s_openedAt > 120f)
                {
                    CloseWindow("120 s cap");
                    return true;
                }
                lock (s_lock)
                {
                    // Checked again under the lock, since CloseWindow may have taken the held set
                    // in the meantime.
                    if (!s_holding)
                        return true;
                    s_held.Add(__instance);
                    s_heldCalls++;
                }
                // Returning false skips the original Save; the file is written when the window
                // closes.
                return false;
            }
        }

        // Any Reload while waiting still has to see what a held Save would have written, so the
        // held file is written first.
        [HarmonyPatch(typeof(ConfigFile), "Reload")]
        private static class ReloadPatch
        {
            static bool Prepare() => HoldOn;

            [HarmonyPriority(Priority.First)]
            static void Prefix(ConfigFile __instance)
            {
                // Outside the window, Reload runs untouched.
                if (!s_holding)
                    return;
                bool had;
                lock (s_lock)
                    had = s_held.Remove(__instance);
                // Only a file that had a held save is written, and it is written before Reload
                // reads it from disk.
                if (had)
                    WriteIfChanged(__instance);
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        private static class MenuOpens
        {
            /// <summary>
            /// The main menu appearing is the normal end of the window.
            /// </summary>
            static bool Prepare() => HoldOn;
            [HarmonyPriority(Priority.First)]
            static void Prefix() => CloseWindow("main menu");
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class WorldStarts
        {
            /// <summary>
            /// Reaching world start also ends the window, for a start that never passes through the
            /// menu.
            /// </summary>
            static bool Prepare() => HoldOn;
            [HarmonyPriority(Priority.First)]
            static void Prefix() => CloseWindow("world start");
        }
    }
}
