// Stand-in for Unity's Input System (UnityEngine.InputSystem): InputSystem.Update, actions and bindings.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly List<InputAction> Enabled = new();
        private static bool _noNative;

        // The engine loop calls this first each frame: Keyboard.current and Mouse.current take a
        // snapshot of the user32 stand-in's state.
        public static void Update()
        {
            if (_noNative) return;
            try
            {
                User32State.user32_screen(Screen.width, Screen.height);
                Keyboard.current.Snapshot();
                Mouse.current.Snapshot();
            }
            catch (DllNotFoundException e)
            {
                // After one missing-library failure, Update returns at once for the rest of the
                // run and never retries the load.
                _noNative = true;
                Console.WriteLine("InputSystem: user32 stand-in not found, devices stay idle: " + e.Message);
            }
        }

        public static List<InputAction> ListEnabledActions() => new(Enabled);

        internal static void SetEnabled(InputAction a, bool on)
        {
            Enabled.Remove(a);
            if (on) Enabled.Add(a);
        }
    }

    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new();
        public string name { get; }
        public InputActionMap(string name = null) { this.name = name; }

        public InputAction AddAction(string name, string binding = null)
        {
            // Null, empty and duplicate names are accepted here, and so is adding to an enabled
            // map. The Input System's AddAction throws in those cases.
            var a = new InputAction(name, binding) { actionMap = this };
            _actions.Add(a);
            return a;
        }

        public void Enable() { foreach (var a in _actions) a.Enable(); }
    }

    public class InputAction
    {
        private readonly List<InputBinding> _bindings = new();
        public string name { get; }
        public InputActionMap actionMap { get; internal set; }
        public InputBinding[] bindings => _bindings.ToArray();
        public bool enabled { get; private set; }

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) AddBinding(binding);
        }

        public void AddBinding(string path) => _bindings.Add(new InputBinding(path));
        public void Enable() { enabled = true; InputSystem.SetEnabled(this, true); }
        public void Disable() { enabled = false; InputSystem.SetEnabled(this, false); }

        // What an action callback receives; the game's handlers take it and ignore its contents.
        public struct CallbackContext { }
    }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
        public InputBinding(string path) { this.path = path; overridePath = null; }
    }

    // The user32 stand-in's readers (stubs/user32/user32.c), loaded as "user32.dll" like Win32Input does.
    internal static class User32State
    {
        private const string Lib = "user32.dll";
        [DllImport(Lib)] internal static extern int user32_key(int scan, out int presses, out int releases);
        [DllImport(Lib)] internal static extern int user32_button(int button, out int presses, out int releases);
        [DllImport(Lib)] internal static extern void user32_mouse(out int x, out int y, out int dx, out int dy, out int wheel);
        [DllImport(Lib)] internal static extern void user32_screen(int width, int height);
        [DllImport(Lib)] internal static extern void user32_type_key(int scan, int down);
    }
}
