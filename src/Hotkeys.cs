using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SonsVR
{
    /// <summary>
    /// Desktop keyboard shortcuts: F4 calibrate hands, F5 hand tracking on/off, F6 flip the
    /// menu panel, F7 cycle the UI mode, F8 recentre, F9 flip vertical, F10 VR on/off,
    /// F11 rig dump.
    /// </summary>
    internal static class Hotkeys
    {
        public static void Poll(VRRig rig, UiPanel ui)
        {
            var kb = Keyboard.current;
            // Without a keyboard device, no shortcut runs.
            if (kb == null) return;

            // wasPressedThisFrame fires once per press. The hand tracker may not exist yet, and
            // then F4 and F5 do nothing.
            if (kb.f4Key.wasPressedThisFrame) SonsVRMod.Hands?.Calibrate();
            if (kb.f5Key.wasPressedThisFrame) SonsVRMod.Hands?.Toggle();
            if (kb.f6Key.wasPressedThisFrame)
            {
                Settings.UiFlip = !Settings.UiFlip;
                VRLog.Msg("Menu panel flip: " + Settings.UiFlip);
            }
            if (kb.f7Key.wasPressedThisFrame) ui?.CycleMode();
            // The rig and the panel recentre in the same frame.
            if (kb.f8Key.wasPressedThisFrame) { rig.Recenter(); ui?.Recenter(); }
            if (kb.f9Key.wasPressedThisFrame)
            {
                Settings.FlipVertical = !Settings.FlipVertical;
                VRLog.Msg("Flip vertical: " + Settings.FlipVertical);
            }
            if (kb.f10Key.wasPressedThisFrame) rig.Toggle();
            if (kb.f11Key.wasPressedThisFrame) RigDump.Dump(rig);
        }
    }
}
