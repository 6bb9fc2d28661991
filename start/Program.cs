// The start: the host's part and no more. It lays out the game's folders with the plug-in in them, runs the
// BepInEx loader, starts the game (its main menu), runs frames, and hands each typed line to the game's console.
using System;
using System.IO;
using BepInEx;
using UnityEngine;

public static class Host
{
    /// <summary>The plug-in's build (the dll and its assets/ folder), copied beside this program.</summary>
    public static string PluginBuild => Path.Combine(AppContext.BaseDirectory, "plugin");

    /// <summary>Lays out the game folder: BepInEx/plugins/HerobrineNotRemoved/ holding the dll with its assets/
    /// beside it, BepInEx/config/, and save/ (the engine's persistent data folder, which always exists). The plug-in's
    /// files are laid over what is there; the rest (the saves, the config) is kept.</summary>
    public static void Lay(string root)
    {
        string plugin = Path.Combine(root, "BepInEx", "plugins", "HerobrineNotRemoved");
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        Directory.CreateDirectory(Path.Combine(root, "save"));
        foreach (string f in Directory.GetFiles(PluginBuild, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(plugin, Path.GetRelativePath(PluginBuild, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to, true);
        }
    }

    /// <summary>Loads the plug-ins, then starts the game on its main menu.</summary>
    public static void Boot(string root)
    {
        EngineHost.PersistentDataPath = Path.Combine(root, "save");
        EngineHost.DataPath = Path.Combine(root, "Game_Data");
        Loader.LoadPlugins(root);
        GameHost.Start();
    }

    public static int Main(string[] args)
    {
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        Lay(root);
        Boot(root);
        string line;
        while ((line = Console.ReadLine()) != null && CommandConsole.Submit(line))
            EngineHost.Run(1);
        return 0;
    }
}
