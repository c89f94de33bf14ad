// Stand-in for BepInEx 6 (BepInEx.Unity.IL2CPP): BasePlugin, the chainloader's loading step, MonoBehaviourExtensions.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>
    /// Gives each plug-in a log and a config file named after its attribute's GUID, and loads a
    /// plug-in by creating its [BepInPlugin] class and calling Load.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
        public virtual bool Unload() => false;

        /// <summary>Puts T on the loader's kept GameObject, as BepInEx does for plug-in behaviours.</summary>
        public T AddComponent<T>() where T : Component => IL2CPPChainloader.Manager.AddComponent<T>();
    }

    public static class IL2CPPChainloader
    {
        private static GameObject _manager;

        internal static GameObject Manager
        {
            get
            {
                if (_manager == null)
                {
                    _manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
                    UnityEngine.Object.DontDestroyOnLoad(_manager);
                }
                return _manager;
            }
        }

        /// <summary>Stand-in only: finds the [BepInPlugin] class in asm, makes it (which gives it Log and
        /// Config = ConfigPath/&lt;GUID&gt;.cfg), calls Load() and returns it.</summary>
        public static BasePlugin LoadPlugin(Assembly asm)
        {
            Type type = asm.GetTypes().FirstOrDefault(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<BepInPlugin>() != null)
                ?? throw new InvalidOperationException("No [BepInPlugin] class in " + asm.GetName().Name);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            ManualLogSource.Loader.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        public static Coroutine StartCoroutine(this MonoBehaviour self, IEnumerator coroutine) => self.StartCoroutine(coroutine);
    }
}
