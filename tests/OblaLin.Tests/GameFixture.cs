using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaLin.Tests
{
    // Starts the plug-in once per run the way the host does, in a fresh game folder whose disk log keeps Debug lines.
    public sealed class GameFixture : ILogListener
    {
        public static readonly List<string> Lines = new List<string>();
        // The lines of the start alone: Awake, the first frames and Start.
        public static string[] StartLines;
        public static ConfigFile Config => GameHost.Plugins[0].Config;

        public GameFixture()
        {
            string root = Path.Combine(Path.GetTempPath(), "oblalin-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "BepInEx.cfg"), "[Logging.Disk]\nLogLevels = All\n");
            Logger.Listeners.Add(this);
            // The stand-in mods whose compatibility jobs run from the start (not ValPerfPatcher or BetterZeeLog: fixes stand down for them).
            string[] mods = { "AzuExtendedPlayerInventory", "MultiUserChest", "Jotunn", "ServerDevcommands", "TargetPortal", "BrilaDor" };
            GameHost.Start(root, Array.ConvertAll(mods, m => Path.Combine(AppContext.BaseDirectory, m + ".dll")), false);
            GameHost.Frames(3);
            lock (Lines) StartLines = Lines.ToArray();
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            lock (Lines) Lines.Add(e.ToString());
        }

        public void Dispose()
        {
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
