using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;

namespace SonsVR;

[BepInPlugin(Guid, "SonsVR", Version)]
public class SonsVRPlugin : BasePlugin
{
    public const string Guid = "synoro.sonsvr", Version = "0.9.0";

    internal static ManualLogSource LogSource;
    internal static SonsVRMod Mod;
    internal static SonsVRDriver Driver;

    public override void Load()
    {
        // The log is assigned first so the rest of the setup can log.
        LogSource = Log;
        VRConfig.Init(Config);
        Mod = new SonsVRMod();
        Mod.InitializeMod();

        // The driver stored here is the host for ModCoroutines, so coroutines can't start before
        // Load returns.
        Driver = AddComponent<SonsVRDriver>();
    }
}

/// <summary>The mod's per-frame driver — a MonoBehaviour, because a plain C# class's Update() is
/// never invoked by the game. Start is delayed until at least 3 s and 30 frames have passed.</summary>
public class SonsVRDriver : MonoBehaviour
{
    private bool _started;

    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap the native object.
    /// </summary>
    public SonsVRDriver(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        SonsVRMod mod = SonsVRPlugin.Mod;
        if (mod == null) return;
        if (!_started)
        {
            // Both thresholds must pass, counted in real time unaffected by timeScale.
            if (Time.realtimeSinceStartup < 3f || Time.frameCount < 30) return;
            // Set before the call, so a throwing start is not retried; OnUpdate still runs from
            // the next frame on.
            _started = true;
            try { mod.SdkInitialized(); } catch (Exception ex) { VRLog.Error("Start failed: " + ex); }
            return;
        }
        mod.OnUpdate();
    }

    private void LateUpdate()
    {
        // OnBeforeRender never runs before the start has been attempted.
        if (_started) SonsVRPlugin.Mod?.OnBeforeRender();
    }

    private void OnApplicationQuit()
    {
        SonsVRPlugin.Mod?.ApplicationQuit();
    }
}

/// <summary>Starts Unity coroutines from the mod on the driver MonoBehaviour.</summary>
internal static class ModCoroutines
{
    public static void Start(System.Collections.IEnumerator routine) => MonoBehaviourExtensions.StartCoroutine(SonsVRPlugin.Driver, routine);
}

internal static class ModPaths
{
    public const string LoaderName = "BepInEx";   // for log/manifest lines

    public static string DataDir => System.IO.Path.Combine(Paths.ConfigPath, "SonsVR");
    public static string LogFile => System.IO.Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
    public static string TestDir => System.IO.Path.Combine(DataDir, "test");   // one-shot test flags
    /// <summary>
    /// Only the file's presence matters, not its contents.
    /// </summary>
    public static bool TestFlag(string name) => System.IO.File.Exists(System.IO.Path.Combine(TestDir, name));
}
