// Host program: the entry point; starts the plug-in, runs frames and types standard input into the game's console.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

internal static class Program
{
    // Options: --root DIR (the game folder, default the current directory); -batchmode -nographics (the engine's own
    // switches: a dedicated server); --join (a client joined to a server); any other argument is another plug-in's .dll.
    private static int Main(string[] args)
    {
        string root = Directory.GetCurrentDirectory();
        int at = Array.IndexOf(args, "--root");
        if (at >= 0 && at + 1 < args.Length) root = args[at + 1];
        Application.isBatchMode = args.Contains("-batchmode");
        if (args.Contains("-nographics")) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        string[] switches = { "--root", "-batchmode", "-nographics", "--join" };
        var plugins = args.Where((a, i) => !switches.Contains(a) && (i == 0 || args[i - 1] != "--root")).ToList();
        GameHost.Start(root, plugins, true, args.Contains("--join"));
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        GameHost.Frames(3);
        while (true)
        {
            GameHost.Frames(1);
            if (!lines.TryTake(out string line, 15))
            {
                if (lines.IsCompleted) break;
                continue;
            }
            if (line.Trim() == "quit") break;
            string answer = GameHost.Type(line);
            if (answer.Length > 0) System.Console.WriteLine(answer);
        }
        GameHost.Quit();
        return 0;
    }
}
