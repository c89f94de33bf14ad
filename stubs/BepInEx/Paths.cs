// Stand-in for BepInEx 6 (BepInEx): the [BepInPlugin] attribute and Paths.
using System;
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// Holds plug-in metadata and derives the BepInEx and config folders from one game folder, by
    /// default the current directory.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        static Paths() { Point(Directory.GetCurrentDirectory(), false); }

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        /// <summary>Stand-in only: the game folder is gameDir; makes BepInEx/ and BepInEx/config/ in it.</summary>
        public static void SetRoot(string gameDir) => Point(gameDir, true);

        private static void Point(string gameDir, bool create)
        {
            GameRootPath = Path.GetFullPath(gameDir);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            if (create) Directory.CreateDirectory(ConfigPath);
        }
    }
}
