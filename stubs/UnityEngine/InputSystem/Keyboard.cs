// Stand-in for Unity's Input System (UnityEngine.InputSystem): Keyboard and Key, read from the user32 stand-in.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
        internal abstract void Snapshot();
    }

    // The keys the mod and its harness use, with their PC set-1 scan codes below.
    public enum Key
    {
        None, Space, Tab, A, B, C, D, E, F, I, L, M, Q, R, S, W, LeftShift, Escape,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard : InputDevice
    {
        private static readonly Dictionary<Key, int> ScanCodes = new()
        {
            [Key.Space] = 0x39, [Key.Tab] = 0x0F, [Key.A] = 0x1E, [Key.B] = 0x30, [Key.C] = 0x2E,
            [Key.D] = 0x20, [Key.E] = 0x12, [Key.F] = 0x21, [Key.I] = 0x17, [Key.L] = 0x26,
            [Key.M] = 0x32, [Key.Q] = 0x10, [Key.R] = 0x13, [Key.S] = 0x1F, [Key.W] = 0x11,
            [Key.LeftShift] = 0x2A, [Key.Escape] = 0x01,
            [Key.F1] = 0x3B, [Key.F2] = 0x3C, [Key.F3] = 0x3D, [Key.F4] = 0x3E, [Key.F5] = 0x3F,
            [Key.F6] = 0x40, [Key.F7] = 0x41, [Key.F8] = 0x42, [Key.F9] = 0x43, [Key.F10] = 0x44,
            [Key.F11] = 0x57, [Key.F12] = 0x58,
        };

        private readonly Dictionary<Key, KeyControl> _keys = new();

        public static Keyboard current { get; } = new Keyboard();

        private Keyboard()
        {
            foreach (var kv in ScanCodes) _keys[kv.Key] = new KeyControl(kv.Key, kv.Value);
        }

        public KeyControl this[Key key] => _keys[key];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];

        // Stand-in only: the player types a key on the physical keyboard (goes to the user32
        // stand-in, prints its event line, shows up at the next InputSystem.Update).
        public static void StandInKey(Key key, bool down) => User32State.user32_type_key(ScanCodes[key], down ? 1 : 0);

        internal override void Snapshot()
        {
            foreach (var k in _keys.Values)
            {
                bool down = User32State.user32_key(k.scanCode, out int presses, out int releases) != 0;
                k.Snapshot(down, presses, releases);
            }
        }
    }
}
