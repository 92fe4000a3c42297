// Stand-in for BepInEx's Paths: not the real BepInEx, only the members this project calls.
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// The folders of the game and of BepInEx under it. The host sets the game folder; until then it is game/ under the
    /// current directory.
    /// </summary>
    public static class Paths
    {
        static Paths()
        {
            SetGameRoot(Path.Combine(Directory.GetCurrentDirectory(), "game"));
        }

        public static string GameRootPath { get; private set; }

        /// <summary>The game's data folder with its assemblies (Game_Data/Managed).</summary>
        public static string ManagedPath { get; private set; }

        public static string BepInExRootPath { get; private set; }

        public static string ConfigPath { get; private set; }

        public static string PluginPath { get; private set; }

        public static string PatcherPluginPath { get; private set; }

        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            ManagedPath = Path.Combine(GameRootPath, "Game_Data", "Managed");
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
        }
    }
}
