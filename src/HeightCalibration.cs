using System;
using UnityEngine;

namespace SonsVR
{
    /// <summary>
    /// Derives the world-to-real-metres scale from the player's real eye height instead of
    /// a slider: the character's eye height divided by the real eye height is the scale
    /// that makes the in-game character match the player's body.
    /// </summary>
    internal static class HeightCalibration
    {
        /// <summary>Fallback character eye height when the camera or player isn't available.</summary>
        public const float CharacterEyeHeight = 1.72f;

        /// <summary>"Your eye height: 1.74m. World scale set to 1.00."</summary>
        public static string Last = "";

        private static VRSession _vr;

        public static void Init(VRSession vr) { _vr = vr; }

        /// <summary>Runs a calibration when the config toggle is set, then clears it.</summary>
        public static void Update()
        {
            var toggle = VRConfig.CalibrateHeight;
            if (toggle == null || !toggle.Value) return;
            // Cleared before running, so one toggle gives exactly one calibration.
            toggle.Value = false;
            Calibrate();
        }

        /// <summary>
        /// Real eye height above the floor: the head's tracked height plus the origin's
        /// height; NaN when the floor is unknown.
        /// </summary>
        public static float RealEyeHeight()
        {
            if (_vr == null || !_vr.HeadValid) return float.NaN;
            // Simulated headsets use a fixed 1.65 m base plus the simulated head offset.
            if (_vr.Simulated) return 1.65f + TestHarness.SimHeadY;
            float origin = _vr.SeatedOriginHeight;
            // An unknown origin height passes through as NaN, and Calibrate turns that into the
            // room-setup message.
            return float.IsNaN(origin) ? float.NaN : _vr.HeadPosition.y + origin;
        }

        /// <summary>
        /// character eye height / real eye height, clamped to 0.7..1.4. Writes the
        /// <see cref="VRConfig.HeightScale"/> entry and persists. Returns what it did; the
        /// message lands in <see cref="Last"/>.
        /// </summary>
        public static string Calibrate()
        {
            try
            {
                float eye = RealEyeHeight();
                if (float.IsNaN(eye))
                    return Last = "SteamVR doesn't know where your floor is: run Room Setup in SteamVR / your headset first.";

                // the live character's eyes above its feet
                var cam = Camera.main;
                var player = Player.Root;
                // Measured as the camera's height above the player root, falling back to the
                // constant when either is missing.
                float character = cam != null && player != null
                    ? cam.transform.position.y - player.transform.position.y
                    : CharacterEyeHeight;

                // implausibly low heights - refuse rather than persist nonsense
                if (eye < 0.8f || character < 0.8f)
                    return Last = $"Odd heights (you {eye:0.00} m, character {character:0.00} m) - stand up straight and try again.";

                // Example: character 1.72 m, you 1.60 m gives scale 1.075. You 1.20 m gives 1.43,
                // which clamps to 1.4.
                float scale = Mathf.Clamp(character / eye, 0.7f, 1.4f);
                VRConfig.HeightScale.Value  = scale;
                VRConfig.Save();
                Last = $"Your eye height: {eye:0.00} m. World scale set to {scale:0.00}.";
                VRLog.Msg("Height calibrated: you " + eye.ToString("0.00") + " m, character " +
                    character.ToString("0.00") + " m -> scale " + scale.ToString("0.00"));
                return Last;
            }
            catch (Exception e)
            {
                return Last = "Height calibration failed: " + e.Message;
            }
        }
    }
}
