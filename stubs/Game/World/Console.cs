// Stand-in for the host game's debug console: CommandConsole. Commands are added by name (the game's own from
// CL_GameManager.InitializeCommands, the plug-in's from its patches); Submit runs one typed line, either such a
// command or one of the few a player needs to move through the game here (scene, play, key, click, mouse, hold,
// release, wait, quit, help).
// Log prints to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class CommandConsole : MonoBehaviour
{
    class Command
    {
        public Action<string[]> action;
        public bool cheat;
    }

    public static CommandConsole instance;

    static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
    static readonly List<string> history = new List<string>();
    static bool visible;

    void Awake()
    {
        instance = this;
    }

    /// <summary>The console key (`) shows and hides the console.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
        if (Input.GetKeyDown(KeyCode.BackQuote))
        {
            if (visible) HideConsole();
            else ShowConsole();
        }
    }

    public static void AddCommand(string command, Action<string[]> action, bool cheat = true)
    {
        if (string.IsNullOrEmpty(command) || action == null) return;
        commands[command] = new Command { action = action, cheat = cheat };
    }

    public static bool HasCommand(string command) => commands.ContainsKey(command);

    public static IEnumerable<string> GetCommandNames() => commands.Keys.OrderBy(k => k, StringComparer.Ordinal);

    public static void Log(string message)
    {
        history.Add(message);
        Console.Out.WriteLine("[console] " + message);
        Console.Out.Flush();
    }

    public static bool IsConsoleVisible() => visible;

    public static void ShowConsole()
    {
        visible = true;
        CL_GameManager.showCursor = true;
    }

    public static void HideConsole()
    {
        visible = false;
    }

    /// <summary>
    /// Runs one typed line. Returns false once "quit" has been typed (the host's loop then ends).
    /// The game's own: scene &lt;name&gt;, play [gamemode], continue [gamemode] (its session save), key &lt;KeyCode&gt;,
    /// click &lt;x&gt; &lt;y&gt; and mouse &lt;x&gt; &lt;y&gt; (GUI pixels from the top left), hold/release &lt;KeyCode&gt;,
    /// wait &lt;frames&gt;, quit, help.
    /// </summary>
    public static bool Submit(string line)
    {
        if (line == null) return !GameHost.QuitRequested;
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return !GameHost.QuitRequested;
        Console.Out.WriteLine("> " + line);
        string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        string name = parts[0];
        string[] args = parts.Skip(1).ToArray();
        try
        {
            if (commands.TryGetValue(name, out Command c)) c.action(args);
            else if (!RunBuiltIn(name.ToLowerInvariant(), args)) Log("Unknown command: " + name);
        }
        catch (Exception e)
        {
            Log("Command " + name + " failed: " + e);
        }
        return !GameHost.QuitRequested;
    }

    static bool RunBuiltIn(string name, string[] args)
    {
        switch (name)
        {
            case "scene":
                if (args.Length == 0) { Log("scene <name>   now " + SceneManager.GetActiveScene().name); return true; }
                SceneManager.LoadScene(args[0]);
                EngineHost.Run(2);
                Log("Scene " + SceneManager.GetActiveScene().name);
                return true;
            case "play":
                GameHost.Play(args.Length > 0 ? string.Join(" ", args) : null);
                return true;
            case "continue":
                GameHost.Play(args.Length > 0 ? string.Join(" ", args) : null, true);
                return true;
            case "key":
                if (args.Length == 0 || !Enum.TryParse(args[0], true, out KeyCode key)) { Log("key <KeyCode>"); return true; }
                EngineHost.PressKey(key);
                EngineHost.Step();
                EngineHost.ReleaseKey(key);
                EngineHost.Step();
                return true;
            case "click":
            case "mouse":
                if (args.Length < 2 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                { Log(name + " <x> <y>   GUI pixels from the top left of the " + Screen.width + "x" + Screen.height + " screen"); return true; }
                // The engine's mouse position counts from the bottom left.
                EngineHost.MoveMouse(new Vector2(x, Screen.height - y));
                if (name == "mouse") return true;
                // The left button goes down for one frame and comes up in the next.
                EngineHost.Click(0);
                EngineHost.Step();
                EngineHost.Step();
                return true;
            case "hold":
            case "release":
                if (args.Length == 0 || !Enum.TryParse(args[0], true, out KeyCode k)) { Log(name + " <KeyCode>   e.g. W, Space, Mouse0, Mouse1"); return true; }
                if (name == "hold") EngineHost.PressKey(k);
                else EngineHost.ReleaseKey(k);
                return true;
            case "wait":
                int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 1;
                EngineHost.Run(Math.Max(0, frames));
                return true;
            case "quit":
            case "exit":
                GameHost.Quit();
                return true;
            case "help":
                Log("game: scene <name>, play [gamemode], continue [gamemode], key <KeyCode>, click <x> <y>, mouse <x> <y>, "
                    + "hold <KeyCode>, release <KeyCode>, wait <frames>, quit");
                Log("commands: " + string.Join(", ", GetCommandNames()));
                return true;
        }
        return false;
    }
}
