using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Sons.StandIn;
using UnityEngine;
using Xunit;

namespace SonsVR.Tests
{
    // The plug-in loaded once per test run by the host's own start-up (GameBoot), with the test harness
    // folder in place and the simulated SteamVR headset attached; tests drive it frame by frame.
    public sealed class Game
    {
        private static Game _instance;
        public static Game Instance => _instance ??= new Game();

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sonsvr-game-" + Guid.NewGuid().ToString("N"));
        public string TestDir => Path.Combine(Dir, "BepInEx", "config", "SonsVR", "test");
        public string DataDir => Path.Combine(Dir, "BepInEx", "config", "SonsVR");
        public readonly List<string> Log = new List<string>();
        public readonly BasePlugin Plugin;
        private int _results;

        private Game()
        {
            ManualLogSource.LineLogged += l => { lock (Log) Log.Add(l); };
            Directory.CreateDirectory(TestDir);
            Plugin = GameBoot.Start(Dir, false, typeof(SonsVRPlugin).Assembly);
            // The start waits for 3 s and 30 frames.
            for (int i = 0; i < 400 && !Log.Any(l => l.Contains("SonsVR ready")); i++) EngineLoop.Frame();
            Frames(60);
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Frame(); }

        public int Mark => Log.Count;
        public IEnumerable<string> LogSince(int mark) => Log.Skip(mark);
        public bool Logged(int mark, string text) => LogSince(mark).Any(l => l.Contains(text));

        /// <summary>A fresh scene (the game's, or the title screen), with a second for the mod to find it.</summary>
        public void Scene(bool title = false)
        {
            // Other tests bind the settings to their own files; the plug-in's own file comes back here.
            if (VRConfig.FilePath != Plugin.Config.ConfigFilePath) VRConfig.Init(Plugin.Config);
            if (title) GameScenes.BuildTitleScene(); else GameScenes.BuildGameScene();
            Frames(100);
        }

        /// <summary>Runs harness commands through commands.txt and returns their results, in order.</summary>
        public string[] Run(params string[] commands)
        {
            File.WriteAllLines(Path.Combine(TestDir, "commands.txt"), commands);
            string results = Path.Combine(TestDir, "results.txt");
            var wanted = commands.Select(c => c.Trim()).Where(c => c != "" && !c.StartsWith("#")).ToList();
            for (int i = 0; i < 2000; i++)
            {
                EngineLoop.Frame();
                // One entry per "[HH:mm:ss.fff] cmd -> result" line; a result's further lines belong to it.
                var lines = new List<(string cmd, string result)>();
                foreach (string l in File.Exists(results) ? File.ReadAllLines(results) : new string[0])
                    if (l.Length > 14 && l[0] == '[' && l[13] == ']' && l.Contains(" -> "))
                        lines.Add((l.Substring(15, l.IndexOf(" -> ") - 15), l.Substring(l.IndexOf(" -> ") + 4)));
                    else if (lines.Count > 0) lines[lines.Count - 1] = (lines[^1].cmd, lines[^1].result + "\n" + l);
                if (lines.Count < _results) _results = 0;
                // Lines of other commands (a snapshot saved a frame later) are passed over.
                var got = lines.Skip(_results).Where(e => wanted.Contains(e.cmd)).Select(e => e.result).ToArray();
                if (got.Length >= wanted.Count)
                {
                    _results = lines.Count;
                    return got;
                }
            }
            throw new TimeoutException("no result for " + string.Join("; ", commands));
        }

        public string One(string command) => Run(command)[0];

        /// <summary>Sets a setting for one test and puts the old value back after it.</summary>
        public IDisposable Setting(string id, string value)
        {
            var info = VRConfig.All.Last(i => i.Id == id);
            string old = Convert.ToString(info.Entry.GetType().GetProperty("Value").GetValue(info.Entry), System.Globalization.CultureInfo.InvariantCulture);
            VRConfig.SetFromText(id, value);
            // A switch reads back as "True"/"False"; SetFromText takes it in lower case.
            return new Undo(() => VRConfig.SetFromText(id, old is "True" or "False" ? old.ToLowerInvariant() : old));
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _a;
            public Undo(Action a) { _a = a; }
            public void Dispose() => _a();
        }
    }

    // What the user32 stand-in has received: keys by scan code, mouse buttons, cursor and motion.
    public static class User32
    {
        [DllImport("user32.dll")] private static extern int user32_key(int scan, out int presses, out int releases);
        [DllImport("user32.dll")] private static extern int user32_button(int b, out int presses, out int releases);
        [DllImport("user32.dll")] private static extern void user32_mouse(out int x, out int y, out int dx, out int dy, out int wheel);

        public static (bool down, int presses, int releases) Key(int scan) { int d = user32_key(scan, out int p, out int r); return (d != 0, p, r); }
        public static (bool down, int presses, int releases) Button(int b) { int d = user32_button(b, out int p, out int r); return (d != 0, p, r); }
        public static (int x, int y, int dx, int dy, int wheel) Mouse() { user32_mouse(out int x, out int y, out int dx, out int dy, out int w); return (x, y, dx, dy, w); }
    }

    [CollectionDefinition("game")]
    public class GameCollection { }
}
