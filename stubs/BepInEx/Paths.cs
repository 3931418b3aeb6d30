// Stand-in for BepInEx 5 (BepInEx): the well-known folders; the host sets the game root with SetGameRoot.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths()
        {
            // Like BepInEx, the game root defaults to the folder of the running program; nothing is created until
            // the host calls SetGameRoot (or a config file is saved).
            Assign(AppContext.BaseDirectory);
        }

        public static string GameRootPath { get; private set; }

        public static string BepInExRootPath { get; private set; }

        public static string ConfigPath { get; private set; }

        public static string PluginPath { get; private set; }

        // Host part: puts BepInEx under gameRoot/BepInEx and creates its config and plugins folders.
        public static void SetGameRoot(string gameRoot)
        {
            if (gameRoot == null) throw new ArgumentNullException(nameof(gameRoot));
            Assign(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        private static void Assign(string gameRoot)
        {
            GameRootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
