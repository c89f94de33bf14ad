/*
 * Checks the VR start on the shared Game harness: the ready log line, one submitted frame per eye
 * per rendered frame, and a half-size PNG of the left eye. The "game" collection runs tests one at
 * a time on the single Game.Instance, so frame counts are compared as differences.
 */
using System.Linq;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace SonsVR.Tests
{
    [Collection("game")]
    public class StartTests
    {
        private readonly Game _g = Game.Instance;

        // The start runs after 3 s and 30 frames, the eyes follow the game camera and frames reach SteamVR.
        [Fact]
        public void StartsVrAndSubmitsBothEyes()
        {
            Assert.Contains(_g.Log, l => l.Contains("SonsVR loading (BepInEx)"));
            Assert.Contains(_g.Log, l => l.Contains("SonsVR ready. Eye resolution 1613x1792"));
            _g.Scene();
            int left = SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Left], right = SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Right];
            _g.Frames(10);
            Assert.Equal(left + 10, SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Left]);
            Assert.Equal(right + 10, SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Right]);
            var eye = Resources.FindObjectsOfTypeAll<Camera>().First(c => c.name == "SonsVR_Eye_Left");
            Assert.Equal(1613, eye.targetTexture.width);
            Assert.Equal(Camera.main.depth - 1, eye.depth);
            // The harness's snapshot saves the left eye as a PNG, half size.
            Assert.StartsWith("will save", _g.One("snapshot start"));
            _g.Frames(3);
            byte[] png = System.IO.File.ReadAllBytes(System.IO.Path.Combine(_g.TestDir, "start_eye.png"));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
            // The PNG width sits big-endian in bytes 16 to 19, after the 8-byte signature and the
            // IHDR length and type; half of 1613 is 806.5, stored as 806.
            Assert.Equal(806, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
        }
    }
}
