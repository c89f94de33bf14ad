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

        // J1: the start runs after 3 s and 30 frames, the eyes follow the game camera and frames reach SteamVR.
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
        }
    }
}
