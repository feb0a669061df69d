// Stand-in for the game's Terminal (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    // Cheat commands run only while this is on ("cheats" toggles it).
    public static bool s_cheats;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context, ConsoleCommand command = null)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ');
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];

        public int TryParameterInt(int parameterIndex, int defaultValue = 1)
        {
            return parameterIndex < Args.Length && int.TryParse(Args[parameterIndex], out int value) ? value : defaultValue;
        }

        public bool HasArgumentAnywhere(string value, int firstIndexToCheck = 0, bool toLower = true)
        {
            for (int i = firstIndexToCheck; i < Args.Length; i++)
            {
                if ((toLower ? Args[i].ToLowerInvariant() : Args[i]) == value) return true;
            }
            return false;
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            return !IsCheat || s_cheats || skipAllowedCheck;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            action(args);
        }
    }

    protected virtual void Awake()
    {
        InitTerminal();
    }

    // The game's own "spawn" command, which the Spawn Guard (TryRunCommand prefix) takes over or reruns.
    public static void InitTerminal()
    {
        // The game's toggle is devcommands; this stub names it cheats and asks no permission.
        new ConsoleCommand("cheats", "toggles cheat commands", args =>
        {
            s_cheats = !s_cheats;
            args.Context?.AddString("Cheats " + (s_cheats ? "on" : "off"));
        });
        new ConsoleCommand("spawn", "spawn <prefab> [count]", args =>
        {
            List<GameObject> prefabs = new List<GameObject>();
            string name = args.Length > 1 ? args[1] : "";
            if (ZNetScene.instance != null && name.Length >= 2 && name.EndsWith("*"))
            {
                // A wildcard names every prefab containing its stem, "fx" ones only when the stem has "fx" (as ConsoleSpawnGuard counts them).
                string stem = name.Substring(0, name.Length - 1).ToLower();
                foreach (string n in ZNetScene.instance.GetPrefabNames())
                {
                    if (n.ToLower().Contains(stem) && (stem.Contains("fx") || !n.ToLower().Contains("fx"))) prefabs.Add(ZNetScene.instance.GetPrefab(n));
                }
            }
            else if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null)
            {
                prefabs.Add(ZNetScene.instance.GetPrefab(name));
            }
            if (prefabs.Count == 0 || Player.m_localPlayer == null)
            {
                args.Context?.AddString("Missing object " + name);
                return;
            }
            int count = args.TryParameterInt(2, 1);
            foreach (GameObject prefab in prefabs)
            {
                for (int i = 0; i < count; i++)
                {
                    // The game places each copy two units ahead of the player, raised and
                    // scattered, and takes a level argument; the stub puts them all at the
                    // player's position.
                    Instantiate(prefab, Player.m_localPlayer.transform.position, Quaternion.identity);
                }
            }
        }, true);
    }

    // A typed line runs the command named by its first word.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.Trim().Split(' ');
        if (commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command) && command.IsValid(this, skipAllowedCheck))
        {
            command.RunAction(new ConsoleEventArgs(text.Trim(), this, command));
        }
        else if (command != null && !silentFail)
        {
            AddString("Cheats are off: cheats turns them on");
        }
        else if (!silentFail)
        {
            AddString("Unknown command " + words[0]);
        }
    }

    public void AddString(string text)
    {
        System.Console.WriteLine(text);
    }
}
