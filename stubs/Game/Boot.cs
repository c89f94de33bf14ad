// Stand-in for the game's start-up under BepInEx: the game folder, the chainloader and the first scene.
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace Sons.StandIn
{
    public static class GameBoot
    {
        /// <summary>Makes the game folder (BepInEx/config in it), loads the plug-in as BepInEx's chainloader
        /// does, then builds the title or the game scene. The plug-in comes first, as in the game, where
        /// BepInEx loads it before any scene.</summary>
        public static BasePlugin Start(string gameDir, bool title, Assembly plugin)
        {
            Directory.CreateDirectory(gameDir);
            Paths.SetRoot(gameDir);
            BasePlugin loaded = IL2CPPChainloader.LoadPlugin(plugin);
            if (title) GameScenes.BuildTitleScene();
            else GameScenes.BuildGameScene();
            return loaded;
        }
    }
}
