// Stand-in host: the game process that BepInEx runs in. It starts the game with the plug-in and runs the
// engine's frame loop at 90 frames a second. Usage: [gameDir] [--title] [--seconds N]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Sons.StandIn;
using UnityEngine;
using UnityEngine.InputSystem;

bool title = false;
double seconds = 0;
string dir = Directory.GetCurrentDirectory();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--title") title = true;
    else if (args[i] == "--seconds") seconds = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
    else dir = Path.GetFullPath(args[i]);
}

GameBoot.Start(dir, title, Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SonsVR.dll")));

// Lines typed at the console: a key name (F4 ... F11) is pressed for one frame, "quit" ends the run.
var typed = new ConcurrentQueue<string>();
bool inputEnded = false;
new Thread(() => { string l; while ((l = Console.ReadLine()) != null) typed.Enqueue(l.Trim()); inputEnded = true; }) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
for (long frame = 0; seconds <= 0 || frame < seconds * 90; frame++)
{
    Key? pressed = null;
    if (typed.TryDequeue(out string line))
    {
        if (line == "quit") break;
        if (Enum.TryParse(line, true, out Key k)) { pressed = k; Keyboard.StandInKey(k, true); }
    }
    else if (inputEnded && seconds <= 0) break;
    EngineLoop.Frame();
    if (pressed != null) Keyboard.StandInKey(pressed.Value, false);
    // Paced to the clock, so files dropped into the test folder are picked up while it runs.
    double ahead = (frame + 1) * EngineLoop.FrameSeconds - clock.Elapsed.TotalSeconds;
    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
EngineLoop.Quit();
