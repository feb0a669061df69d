using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using OblaLin.Fixes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaLin.Tests
{
    // Starts the plug-in once per run the way the host does, in a fresh game folder whose disk log keeps Debug lines.
    public sealed class GameFixture : ILogListener
    {
        public static readonly LogLines Lines = new LogLines();
        // The lines of the start alone: Awake, the first frames and Start.
        public static string[] StartLines;
        public static ConfigFile Config => GameHost.Plugins[0].Config;

        public GameFixture()
        {
            string root = Path.Combine(Path.GetTempPath(), "oblalin-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "BepInEx.cfg"), "[Logging.Disk]\nLogLevels = All\n");
            // A settings file from an older version, with the two retired [Terrain] keys (J001), and the character tick
            // sampler turned on, as a user turns it on before a start (J185).
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.Fire.OblaLin.cfg"),
                "[Terrain]\n\nSmooth the 64 m terrain crease = false\n\nFast Border Tangents = false\n\n[Debugging]\n\nCharacter Tick Sampler = true\n");
            Logger.Listeners.Add(this);
            // One part of a feature group can't patch the game, as after a game update (J002).
            var fault = new Harmony("test.fault");
            fault.Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                new HarmonyMethod(typeof(GameFixture), nameof(FailOnePart)));
            // The stand-in mods whose compatibility jobs run from the start (not ValPerfPatcher or BetterZeeLog: fixes stand down for them).
            string[] mods = { "AzuExtendedPlayerInventory", "MultiUserChest", "Jotunn", "ServerDevcommands", "TargetPortal", "BrilaDor" };
            GameHost.Start(root, Array.ConvertAll(mods, m => Path.Combine(AppContext.BaseDirectory, m + ".dll")), false);
            GameHost.Frames(3);
            StartLines = Lines.ToArray();
            GroupPatchesAtStart = GroupPatches();
            // The group's parts are put back for the tests of its job.
            fault.UnpatchAll("test.fault");
            var plugin = new Harmony(Plugin.PluginGuid);
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
                if (FeatureGroupAttribute.Of(t) == FailedGroup && t.IsDefined(typeof(HarmonyAttribute), false))
                    plugin.CreateClassProcessor(t).Patch();
        }

        public const string FailedGroup = "Mist Checks From One Snapshot";
        public static int GroupPatchesAtStart;

        // The plug-in's patches on the game's methods that come from the failed group's parts.
        public static int GroupPatches() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Count(p => p.owner == Plugin.PluginGuid && FeatureGroupAttribute.Of(p.PatchMethod.DeclaringType) == FailedGroup);

        private static void FailOnePart(Type ___containerType)
        {
            if (___containerType.FullName == "OblaLin.Fixes.MistChecks+DemisterPatch")
                throw new MissingMethodException("ParticleMist", "IsInsideOtherDemister");
        }

        // True when a logged line contains the text.
        public static bool Logged(string text) => Lines.Any(l => l.Contains(text));

        public void LogEvent(object sender, LogEventArgs e)
        {
            Lines.Add(e.ToString());
        }

        public void Dispose()
        {
        }
    }

    // The log lines; worker threads log too, so every read takes a snapshot under the lock.
    public sealed class LogLines : IEnumerable<string>
    {
        private readonly List<string> m_lines = new List<string>();
        public int Count { get { lock (this) return m_lines.Count; } }
        public void Add(string line) { lock (this) m_lines.Add(line); }
        public bool Remove(string line) { lock (this) return m_lines.Remove(line); }
        public int RemoveAll(Predicate<string> match) { lock (this) return m_lines.RemoveAll(match); }
        public IEnumerator<string> GetEnumerator() { lock (this) return m_lines.ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
