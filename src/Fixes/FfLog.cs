/*
 * Decides once whether any BepInEx log listener would keep Debug lines, so the periodic FF reports
 * can skip building their text when nothing would record it. The first read of DebugOn runs Probe,
 * caches the answer in two static flags and logs that answer with its reason at Info level. Later
 * reads only return the cached flag. A failure while inspecting the listeners counts as Debug
 * being kept.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Logger = BepInEx.Logging.Logger;

namespace OblaLin.Fixes
{
    /// <summary>
    /// One guard for every FF LogDebug call site. The BepInEx log listeners are read once: when none
    /// keeps Debug lines, the 30 s reports are not built. An unreadable listener state keeps the reports on.
    /// </summary>
    internal static class FfLog
    {
        /// <summary>
        /// Listener settings are sampled only on the first read, so later changes to the logging
        /// config are not seen by this property.
        /// </summary>
        internal static bool DebugOn
        {
            get
            {
                if (!s_known)
                {
                    // Marked known before probing, so the probe and its Info line run once per
                    // process.
                    s_known = true;
                    string why;
                    s_on = Probe(out why);
                    Plugin.Log.LogInfo("[OblaLin] Debug reports " + (s_on ? "on" : "off") + ": " + why);
                }
                return s_on;
            }
        }

        /// <summary>
        /// Covers public and non-public, static and instance fields, because the listener settings
        /// read below are looked up by name only.
        /// </summary>
        private const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static bool Probe(out string why)
        {
            try
            {
                // Returns true at the first listener that keeps Debug. The order of the checks
                // only decides which reason gets logged.
                foreach (ILogListener listener in Logger.Listeners)
                {
                    DiskLogListener disk = listener as DiskLogListener;
                    if (disk != null && (disk.DisplayedLogLevel & LogLevel.Debug) != 0)
                    {
                        why = "the disk log keeps Debug ([Logging.Disk] LogLevels)";
                        return true;
                    }

                    if (listener is ConsoleLogListener)
                    {
                        // Read by reflection from a static field, hence the null target. A missing
                        // field or a value of another type gives null, and this listener is passed
                        // over.
                        ConfigEntry<LogLevel> level = typeof(ConsoleLogListener).GetField("ConfigConsoleDisplayedLevel", AnyField)?.GetValue(null) as ConfigEntry<LogLevel>;
                        if (level != null && (level.Value & LogLevel.Debug) != 0)
                        {
                            why = "the console shows Debug ([Logging.Console] LogLevels)";
                            return true;
                        }
                    }

                    if (listener is UnityLogListener)
                    {
                        // Read from this listener instance. Only a true value counts.
                        ConfigEntry<bool> toUnity = typeof(UnityLogListener).GetField("LogConsoleToUnity", AnyField)?.GetValue(listener) as ConfigEntry<bool>;
                        if (toUnity != null && toUnity.Value)
                        {
                            why = "every line goes to Unity's log ([Logging] LogConsoleToUnityLog)";
                            return true;
                        }
                    }
                }

                why = "no log listener keeps Debug lines (BepInEx.cfg disk/console levels), so FF's 30 s reports build nothing";
                return false;
            }
            catch (Exception e)
            {
                // Keeping reports on when the check throws means Debug output is not dropped just
                // because reflection or enumeration failed.
                why = "could not read the BepInEx log listeners (" + e.GetType().Name + "), reports stay on";
                return true;
            }
        }

        private static bool s_known;
        private static bool s_on;
    }
}
