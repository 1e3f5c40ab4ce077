// Stand-in for the game's console, input, localization, world keys and version (the game's own
// assembly, global namespace).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The in-game console: commands register themselves and a typed line runs through them.</summary>
public class Terminal : MonoBehaviour
{
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        public string FullLine;
        public string[] Args;
        public ConsoleEventArgs(string line) { FullLine = line; Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public ConsoleEventFailable Action;

        public ConsoleCommand(string command, string description, ConsoleEventFailable action)
        {
            Command = command;
            Description = description;
            Action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    /// <summary>Runs a typed line and gives back what the console prints.</summary>
    public static string RunLine(string line)
    {
        var args = new ConsoleEventArgs(line);
        if (args.Args.Length == 0) return "";
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out var cmd)) return "Unknown command " + args.Args[0];
        object result = cmd.Action(args);
        return result == null || result is bool ? "" : result.ToString();
    }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    /// <summary>The stand-in has no gamepad.</summary>
    public static bool IsGamepadActive() => false;
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>Each "$token" with a known word is replaced by it.</summary>
    public string Localize(string text)
    {
        return string.Join(" ", text.Split(' ').Select(w => w.StartsWith("$") && m_words.TryGetValue(w.Substring(1), out var t) ? t : w));
    }
}

public enum GlobalKeys { TeleportAll, NoMap, Preset }

public class ZoneSystem
{
    public static ZoneSystem instance = new ZoneSystem();
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public static class Version
{
    public static int m_major = 1, m_minor = 0, m_patch = 0;
    public static string GetVersionString(bool includeMercurialHash = false) => m_major + "." + m_minor + "." + m_patch;
}
