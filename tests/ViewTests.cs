using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Sons.Gui;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Valve.VR;
using Xunit;

namespace SonsVR.Tests
{
    // The stereo view, the title floor, recentre, VR on/off, flip, desktop mirror, eye effects,
    // render size, the menu panel and its laser; and the SteamVR session.
    [Collection("game")]
    public class ViewTests
    {
        private readonly Game _g = Game.Instance;

        private static Transform Eye(string side) =>
            Resources.FindObjectsOfTypeAll<Camera>().First(c => c.name == "SonsVR_Eye_" + side).transform;

        // The head between the eyes.
        private static Vector3 Head => (Eye("Left").position + Eye("Right").position) * 0.5f;

        // Types a key on the desktop keyboard as the host does: down for a frame, then up.
        private void Type(Key key)
        {
            Keyboard.StandInKey(key, true);
            _g.Frames(1);
            Keyboard.StandInKey(key, false);
            _g.Frames(1);
        }

        // The headset at rest (1.65 m up, looking ahead) and the view recentred on it.
        private void Rest()
        {
            SimulatedHeadset.Poses[OpenVR.k_unTrackedDeviceIndex_Hmd] = SimulatedHeadset.Pose(0f, 1.65f, 0f);
            Type(Key.F8);
        }

        private static void Near(Vector3 want, Vector3 got, float tol = 0.002f) =>
            Assert.True(Vector3.Distance(want, got) < tol, $"want {want}, got {got}");

        // The eye cameras follow the headset's pose, converted from OpenVR's axes.
        [Fact]
        public void EyesFollowTheHeadset()
        {
            _g.Scene();
            Rest();
            Vector3 cam = Camera.main.transform.position;
            float s = VRRig.WorldScaleNow;
            Near(cam + new Vector3(-0.032f * s, 0f, 0f), Eye("Left").position);
            try
            {
                // 10 cm right and 10 cm ahead (OpenVR looks down -z), turned 30 degrees to the left.
                var pose = SimulatedHeadset.Pose(0.1f, 1.65f, -0.1f);
                float a = 30f * Mathf.Deg2Rad;
                pose.mDeviceToAbsoluteTracking.m0 = pose.mDeviceToAbsoluteTracking.m10 = Mathf.Cos(a);
                pose.mDeviceToAbsoluteTracking.m2 = Mathf.Sin(a);
                pose.mDeviceToAbsoluteTracking.m8 = -Mathf.Sin(a);
                SimulatedHeadset.Poses[OpenVR.k_unTrackedDeviceIndex_Hmd] = pose;
                _g.Frames(2);
                Assert.Equal(330f, Eye("Left").eulerAngles.y, 1);
                Near(cam + new Vector3(0.1f, 0f, 0.1f) * s, Head);
                Near(Head + Quaternion.Euler(0f, -30f, 0f) * new Vector3(-0.032f * s, 0f, 0f), Eye("Left").position);
            }
            finally { Rest(); }
        }

        // On the title screen the eyes stand the player's real height above the water.
        [Fact]
        public void TitleScreenStandsYouOnTheWater()
        {
            int mark = _g.Mark;
            _g.Scene(title: true);
            Assert.True(_g.Logged(mark, "Title screen: standing you on the water (floor at 0.00)."));
            // The title camera is 1.1 m up; the seated origin is the headset's 1.65 m.
            Assert.Equal(1.65f * VRRig.WorldScaleNow, Head.y, 2);
            _g.Scene();
        }

        // Rules: without a water plane the floor is just under the camera; outside the title scene there is none.
        [Fact]
        public void TitleFloorFallsBackToTheCameraAndStaysOnTheTitleScreen()
        {
            int mark = _g.Mark;
            Sons.StandIn.GameScenes.BuildTitleScene();
            UnityEngine.Object.DestroyImmediate(GameObject.Find("FakeWater"));
            _g.Frames(100);
            Assert.True(_g.Logged(mark, "floor at 1.07)."));
            Assert.Equal(1.07f + 1.65f * VRRig.WorldScaleNow, Head.y, 2);
            mark = _g.Mark;
            _g.Scene();
            Assert.False(_g.Logged(mark, "Title screen"));
            Assert.Equal(Camera.main.transform.position.y, Head.y, 2);
        }

        // Head motion moves the view, capped at 0.35 m from the centre; F8 makes the head's place the centre.
        [Fact]
        public void F8RecentresTheView()
        {
            _g.Scene();
            Rest();
            Vector3 cam = Camera.main.transform.position;
            try
            {
                SimulatedHeadset.Poses[OpenVR.k_unTrackedDeviceIndex_Hmd] = SimulatedHeadset.Pose(0.5f, 1.65f, 0f);
                _g.Frames(2);
                Near(cam + new Vector3(0.35f * VRRig.WorldScaleNow, 0f, 0f), Head);
                int mark = _g.Mark;
                Type(Key.F8);
                Assert.True(_g.Logged(mark, "Recentered."));
                Near(cam, Head);
            }
            finally { Rest(); }
        }

        // F10 turns VR off (eyes off, nothing submitted, held input let go, the paused desktop camera
        // renders again); the harness's `eyes on` turns it back on and pauses the desktop camera.
        [Fact]
        public void F10TurnsVrOffAndOn()
        {
            _g.Scene();
            var desktop = Camera.main.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            Assert.True(desktop.fullscreenPassthrough);
            try
            {
                _g.Run("fake on", "stick l 0 1");
                _g.Frames(3);
                Assert.True(User32.Key(17).down);
                int mark = _g.Mark, sent = SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Left];
                Type(Key.F10);
                _g.Frames(5);
                Assert.True(_g.Logged(mark, "VR off"));
                Assert.False(Eye("Left").gameObject.activeSelf);
                Assert.False(User32.Key(17).down);
                Assert.InRange(SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Left], sent, sent + 1);
                Assert.True(_g.Logged(mark, "Desktop camera rendering."));
                Assert.False(desktop.fullscreenPassthrough);
            }
            finally { _g.Run("stick l 0 0", "fake off"); }
            Assert.Equal("eyes on", _g.One("eyes on"));
            int on = SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Left];
            _g.Frames(5);
            Assert.True(Eye("Left").gameObject.activeSelf);
            Assert.True(desktop.fullscreenPassthrough);
            Assert.Equal(on + 5, SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Left]);
        }

        // Frames reach Submit flipped vertically while FlipVertical is on; F9 toggles it.
        [Fact]
        public void F9FlipsTheSubmittedImage()
        {
            _g.Scene();
            var bounds = SimulatedHeadset.LastBounds;
            Assert.Equal((1f, 0f, 1f, 0f), (bounds[0].vMin, bounds[0].vMax, bounds[1].vMin, bounds[1].vMax));
            int mark = _g.Mark;
            Type(Key.F9);
            try
            {
                Assert.True(_g.Logged(mark, "Flip vertical: False"));
                Assert.Equal((0f, 1f, 0f, 1f), (bounds[0].vMin, bounds[0].vMax, bounds[1].vMin, bounds[1].vMax));
            }
            finally { Type(Key.F9); }
            Assert.True(Settings.FlipVertical);
        }

        // In VR gameplay the flat camera skips the world and the desktop shows the left eye, cropped to the window.
        [Fact]
        public void DesktopShowsTheLeftEye()
        {
            _g.Scene();
            var hd = Camera.main.GetComponent<HDAdditionalCameraData>();
            var mirror = Resources.FindObjectsOfTypeAll<GameObject>().First(o => o.name == "SonsVR_DesktopMirror");
            var image = mirror.GetComponentInChildren<RawImage>(true);
            Assert.True(hd.fullscreenPassthrough);
            Assert.True(mirror.activeSelf);
            Assert.Same(Eye("Left").GetComponent<Camera>().targetTexture, image.texture);
            float keep = (1613f / 1792f) / (Screen.width / (float)Screen.height);
            Assert.Equal(keep, image.uvRect.height, 3);
            Assert.Equal((1f - keep) / 2f, image.uvRect.y, 3);
            int mark = _g.Mark;
            using (_g.Setting("desktop_view", "true"))
            {
                _g.Frames(2);
                Assert.True(_g.Logged(mark, "Desktop camera rendering."));
                Assert.False(hd.fullscreenPassthrough);
                Assert.False(mirror.activeSelf);
            }
            _g.Frames(2);
            Assert.True(hd.fullscreenPassthrough);
        }

        // Rules: a camera without HDRP data is never skipped; a visible menu panel needs the flat camera.
        [Fact]
        public void DesktopCameraRendersForPlainCamerasAndMenus()
        {
            Sons.StandIn.GameScenes.BuildGameScene();
            UnityEngine.Object.DestroyImmediate(Camera.main.GetComponent<HDAdditionalCameraData>());
            _g.Frames(100);
            Assert.Contains("desktopSkipped=False", _g.One("perf"));
            Assert.False(Resources.FindObjectsOfTypeAll<GameObject>().First(o => o.name == "SonsVR_DesktopMirror").activeSelf);

            _g.Scene();
            var hd = Camera.main.GetComponent<HDAdditionalCameraData>();
            _g.One("pause");
            _g.Frames(2);
            Assert.False(hd.fullscreenPassthrough);
            _g.One("pause off");
            _g.Frames(2);
            Assert.True(hd.fullscreenPassthrough);
        }

        // The eye cameras drop the flat-screen effects and, at eye quality Fast, the heavy passes too.
        [Fact]
        public void EyeCamerasDropFlatScreenEffects()
        {
            int mark = _g.Mark;
            _g.Scene();
            Assert.True(_g.Logged(mark, "Eye cameras: 14 effects off (MotionBlur, DepthOfField, ChromaticAberration, FilmGrain, LensDistortion, Vignette, PaniniProjection, SSR, ContactShadows, Volumetrics, VolumetricClouds, SSAO, SubsurfaceScattering, Transmission), eye quality Fast."));
            string on = _g.One("fs").Split('|')[1] + " ";
            foreach (string off in new[] { "MotionBlur", "DepthOfField", "Vignette", "SSR", "ContactShadows", "Volumetrics", "SSAO", "Transmission" })
                Assert.DoesNotContain(" " + off + " ", on);
            Assert.Contains(" Bloom ", on);
            Assert.Contains(" ShadowMaps ", on);
        }

        // Rules: Balanced keeps the heavy passes, High with VR effects off leaves the game's settings alone;
        // the harness's `fs` sets one feature on both eyes and names an unknown one.
        [Fact]
        public void EyeQualityAndFrameSettingCommands()
        {
            try
            {
                int mark = _g.Mark;
                using (_g.Setting("eye_quality", "Balanced"))
                {
                    _g.Scene();
                    Assert.True(_g.Logged(mark, "Eye cameras: 9 effects off"));
                    string on = _g.One("fs").Split('|')[1] + " ";
                    Assert.DoesNotContain(" SSR ", on);
                    Assert.Contains(" Volumetrics ", on);
                }
                mark = _g.Mark;
                using (_g.Setting("eye_quality", "High"))
                using (_g.Setting("vr_effects", "false"))
                {
                    _g.Scene();
                    Assert.False(_g.Logged(mark, "Eye cameras:"));
                    Assert.StartsWith("custom=False", _g.One("fs"));
                }
                _g.Scene();
                Assert.Equal("unknown frame setting bogus", _g.One("fs bogus on"));
                Assert.Equal("eyes: SSR = on", _g.One("fs SSR on"));
                Assert.Contains("custom=True mask[SSR]=True value[SSR]=True", _g.One("fs"));
                Assert.Equal(new[] { "True", "True" }, Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.name.StartsWith("SonsVR_Eye_"))
                    .Select(c => c.GetComponent<HDAdditionalCameraData>().m_RenderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.SSR).ToString()));
            }
            finally { _g.Scene(); }
        }

        // The eye size is the headset's recommended size times render_scale.
        [Fact]
        public void RenderScaleSizesTheEyes()
        {
            using (_g.Setting("render_scale", "0.5"))
            {
                var session = new VRSession();
                Assert.True(session.Init());
                Assert.Equal((1008u, 1120u), (session.EyeWidth, session.EyeHeight));
            }
        }

        // Error path: with no headset the session fails and says why, and the mod starts without VR;
        // with the harness's `noheadset` flag the session runs simulated, sending nothing to SteamVR.
        [Fact]
        public void SessionWithoutAHeadset()
        {
            int mark = _g.Mark;
            SimulatedHeadset.Present = false;
            try
            {
                Assert.False(new VRSession().Init());
                Assert.True(_g.Logged(mark, "OpenVR init failed: Init_HmdNotFound. Is SteamVR running with the headset connected?"));
                typeof(SonsVRMod).GetMethod("SdkInitialized", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new SonsVRMod(), null);
                Assert.True(_g.Logged(mark, "SteamVR could not start, VR is disabled for this session."));
            }
            finally { SimulatedHeadset.Present = true; }

            string flag = Path.Combine(_g.TestDir, "noheadset");
            File.WriteAllText(flag, "");
            try
            {
                var session = new VRSession();
                Assert.True(session.Init());
                Assert.True(session.Simulated);
                Assert.True(_g.Logged(mark, "No headset requested: simulated session without SteamVR."));
                Assert.Equal((uint)Mathf.RoundToInt(1440 * Settings.RenderScale), session.EyeWidth);
                session.WaitGetPoses();
                Assert.True(session.HeadValid);
                Assert.True(session.GetController(ETrackedControllerRole.LeftHand).PoseValid);
                int sent = SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Left];
                var tex = Eye("Left").GetComponent<Camera>().targetTexture;
                session.SubmitEyes(tex, tex);
                Assert.Equal(sent, SimulatedHeadset.FramesSubmitted[(int)EVREye.Eye_Left]);
            }
            finally { File.Delete(flag); }
        }

        // The game's menu shows on a panel pinned menu_distance ahead of the head, 0.15 m below the eyes.
        [Fact]
        public void MenuPanelShowsAheadOfTheHead()
        {
            _g.Scene();
            Rest();
            var ui = UiPanel.Instance;
            Assert.False(ui.Visible);
            using (_g.Setting("menu_distance", "3"))
            {
                try
                {
                    _g.One("pause");
                    _g.Frames(2);
                    Assert.True(ui.Visible);
                    Vector3 head = Head;
                    Assert.True(ui.Raycast(head, Vector3.forward, out Vector2 uv, out Vector3 hit));
                    Assert.Equal(3f * VRRig.WorldScaleNow, hit.z - head.z, 2);
                    Assert.Equal(0.5f, uv.x, 2);
                    Assert.Equal(0.5f + 0.15f / 2f / (Settings.UiWidthMeters * 0.5f * Screen.height / Screen.width), uv.y, 2);
                }
                finally { _g.One("pause off"); }
            }
            _g.Frames(2);
            Assert.False(ui.Visible);
        }

        // Rules: F7 cycles Auto -> AlwaysOn (shown in gameplay) -> Off (hidden over a menu) -> Auto; F6 flips the capture.
        [Fact]
        public void F7CyclesThePanelModeAndF6FlipsIt()
        {
            _g.Scene();
            var ui = UiPanel.Instance;
            int mark = _g.Mark;
            Type(Key.F7);
            Assert.True(_g.Logged(mark, "Menu panel: AlwaysOn"));
            Assert.True(ui.Visible);
            Type(Key.F7);
            _g.One("pause");
            _g.Frames(2);
            Assert.True(_g.Logged(mark, "Menu panel: Off"));
            Assert.False(ui.Visible);
            Type(Key.F7);
            Assert.True(_g.Logged(mark, "Menu panel: Auto"));
            Assert.True(ui.Visible);
            _g.One("pause off");
            Type(Key.F6);
            Assert.True(_g.Logged(mark, "Menu panel flip: False"));
            Type(Key.F6);
            Assert.True(Settings.UiFlip);
        }

        // The right controller's ray moves the cursor onto the panel point, the trigger clicks,
        // the stick scrolls and B taps Esc, which closes the game's pause menu; GetController returns the fake hand.
        [Fact]
        public void MenuLaserPointsAndClicks()
        {
            _g.Scene();
            Rest();
            try
            {
                _g.Run("fake on", "hand r 0.2 -0.35 0.35", "rot r 0 0 0", "pause");
                _g.Frames(3);
                // The ray runs straight ahead from the hand at rest to the panel's plane.
                float s = VRRig.WorldScaleNow, half = Settings.UiWidthMeters * 0.5f;
                float u = (0.2f * s / half + 1f) / 2f, v = ((0.15f - 0.35f * s) / (half * Screen.height / Screen.width) + 1f) / 2f;
                var mouse = User32.Mouse();
                Assert.InRange(mouse.x, (int)(u * Screen.width) - 2, (int)(u * Screen.width) + 2);
                Assert.InRange(mouse.y, Screen.height - 1 - (int)(v * Screen.height) - 2, Screen.height - 1 - (int)(v * Screen.height) + 2);

                var left = User32.Button(0);
                _g.One("press r trigger 0.3");
                var right = new VRSession().GetController(ETrackedControllerRole.RightHand);
                Assert.True(right.Pressed(EVRButtonId.k_EButton_Axis1));
                Assert.Equal(1f, right.Trigger);
                Near(new Vector3(0.2f, -0.35f, 0.35f), right.Position);
                _g.Frames(40);
                Assert.Equal((left.presses + 1, left.releases + 1), (User32.Button(0).presses, User32.Button(0).releases));

                int wheel = User32.Mouse().wheel;
                _g.One("stick r 0 1 0.3");
                _g.Frames(30);
                Assert.InRange(User32.Mouse().wheel - wheel, 2 * 120, 4 * 120);

                var esc = User32.Key(1);
                _g.One("press r b 0.1");
                _g.Frames(5);
                Assert.Equal(esc.presses + 1, User32.Key(1).presses);
                Assert.False(PauseMenu.IsActive);
            }
            finally { _g.Run("fake off", "pause off"); }
        }

        // Harness: `buttons` lists the clickable UI, `uiclick2`/`uiclick` press a button by its label,
        // `click` clicks a screen point; a label that is not there is reported.
        [Fact]
        public void HarnessClicksTheGameUi()
        {
            _g.Scene();
            Assert.Equal("0 clickable", _g.One("buttons"));
            _g.One("pause");
            Assert.Equal("1 clickable\n   [Button] 'ResumeButton' label='Resume'", _g.One("buttons"));
            Assert.Equal("nothing matching 'quit'", _g.One("uiclick2 quit"));
            Assert.Equal("clicked 'ResumeButton' (Button) label='resume'", _g.One("uiclick2 resume"));
            Assert.False(PauseMenu.IsActive);
            _g.One("pause");
            Assert.Equal("pressed 'Resume' (ResumeButton)", _g.One("uiclick Resume"));
            Assert.False(PauseMenu.IsActive);
            Assert.Equal("no active button 'resume'", _g.One("uiclick resume"));

            var b = User32.Button(0);
            Assert.StartsWith("clicked (100,200)", _g.One("click 100 200"));
            Assert.Equal((100, 200), (User32.Mouse().x, User32.Mouse().y));
            Assert.Equal(b.presses + 1, User32.Button(0).presses);
        }
    }
}
