// Stand-in for BepInEx.Paths: the folders of the game and of BepInEx, set by the loader from the game's root.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string CachePath { get; private set; }

        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
