// Stand-in for BepInEx's logging (BepInEx.Logging): only what OblaLin uses, with working sources and listeners.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx.Configuration;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        /// <summary>
        /// BepInEx pads the level to seven characters and the source name to ten in this line; the
        /// stub joins them unpadded, as in "[Info:Console] text".
        /// </summary>
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;

        public string ToStringLine() => ToString() + Environment.NewLine;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            if (Logger.Sources.Contains(this))
            {
                Logger.Dispatch(this, args);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    // Unity's own log lines; listeners tell them apart by this type.
    public class UnityLogSource : ManualLogSource
    {
        public UnityLogSource() : base("Unity Log")
        {
            UnityEngine.Application.logMessageReceived += (text, stackTrace, type) =>
                Log(type == UnityEngine.LogType.Warning ? LogLevel.Warning : type == UnityEngine.LogType.Log ? LogLevel.Info : LogLevel.Error, text);
        }
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Sources)
            {
                Sources.Add(source);
            }
            return source;
        }

        // Every listener gets the event; each applies its own level filter.
        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Listeners)
            {
                listeners = Listeners.ToArray();
            }
            foreach (ILogListener listener in listeners)
            {
                listener.LogEvent(sender, args);
            }
        }

        // BepInEx.cfg in the config folder: the listeners' levels.
        private static ConfigFile s_core;

        internal static ConfigFile CoreConfig
        {
            get
            {
                lock (Listeners)
                {
                    return s_core ??= new ConfigFile(Path.Combine(Paths.ConfigPath, "BepInEx.cfg"), true);
                }
            }
        }

        internal const LogLevel DefaultLevels = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;
    }

    // Prints each line it keeps to standard output.
    public class ConsoleLogListener : ILogListener
    {
        private static ConfigEntry<LogLevel> ConfigConsoleDisplayedLevel;

        public ConsoleLogListener()
        {
            ConfigConsoleDisplayedLevel = Logger.CoreConfig.Bind("Logging.Console", "LogLevels", Logger.DefaultLevels,
                "Which log levels to show in the console output.");
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & ConfigConsoleDisplayedLevel.Value) != 0)
            {
                // BepInEx writes to its own console in a colour per level; here each line is
                // plain.
                Console.WriteLine(eventArgs.ToString());
            }
        }

        public void Dispose()
        {
        }
    }

    // Writes BepInEx/LogOutput.log, flushed every 2 s and at Dispose.
    public class DiskLogListener : ILogListener
    {
        public DiskLogListener()
        {
            ConfigFile core = Logger.CoreConfig;
            DisplayedLogLevel = core.Bind("Logging.Disk", "LogLevels", Logger.DefaultLevels,
                "Which log levels are saved to the disk log output.").Value;
            WriteFromUnityLog = core.Bind("Logging.Disk", "WriteUnityLog", false,
                "Include Unity's own log messages in the disk log output.").Value;
            Directory.CreateDirectory(Paths.BepInExRootPath);
            // FileMode.Create throws here when another process holds LogOutput.log open. BepInEx
            // instead tries LogOutput.log.1 and later numbers, and gives up with a warning after
            // several failures.
            var stream = new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Create, FileAccess.Write, FileShare.Read);
            LogWriter = TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)));
            FlushTimer = new Timer(_ => LogWriter?.Flush(), null, 2000, 2000);
        }

        public LogLevel DisplayedLogLevel { get; }
        public bool WriteFromUnityLog { get; }
        public TextWriter LogWriter { get; private set; }
        public Timer FlushTimer { get; private set; }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (!WriteFromUnityLog && eventArgs.Source is UnityLogSource || (eventArgs.Level & DisplayedLogLevel) == 0)
            {
                return;
            }
            LogWriter?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            FlushTimer?.Dispose();
            LogWriter?.Flush();
            LogWriter?.Dispose();
            FlushTimer = null;
            LogWriter = null;
        }
    }

    // The copy of each line into Unity's own log, which does not exist here.
    public class UnityLogListener : ILogListener
    {
        internal static readonly Action<string> WriteStringToUnityLog = _ => { };

        private readonly ConfigEntry<bool> LogConsoleToUnity;

        public UnityLogListener()
        {
            LogConsoleToUnity = Logger.CoreConfig.Bind("Logging", "LogConsoleToUnityLog", false,
                "Also send lines of the Console source to Unity's log.");
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Source is UnityLogSource || !LogConsoleToUnity.Value && eventArgs.Source.SourceName == "Console")
            {
                return;
            }
            WriteStringToUnityLog(eventArgs.ToStringLine());
        }

        public void Dispose()
        {
        }
    }
}
