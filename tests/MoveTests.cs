using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Sons.Gui;
using TheForest.Utils;
using UnityEngine;
using Xunit;

namespace SonsVR.Tests
{
    // Locomotion and comfort and the keys and mouse sent through Win32Input.
    [Collection("game")]
    public class MoveTests
    {
        private const int W = 0x11, S = 0x1F, E = 0x12, R = 0x13, I = 0x17, Shift = 0x2A, C = 0x2E, Space = 0x39, Esc = 0x01;
        private readonly Game _g = Game.Instance;

        private static GameObject Player => GameObject.Find("LocalPlayer");
        private static FirstPersonCharacter FPC => UnityEngine.Object.FindObjectOfType<FirstPersonCharacter>();
        private static int Presses(int scan) => User32.Key(scan).presses;
        private static int Releases(int scan) => User32.Key(scan).releases;

        // The left stick drives W (with hysteresis), its click latches sprint, the buttons give
        // jump, crouch, interact, reload, pause and inventory, the right trigger the left mouse button.
        [Fact]
        public void StickAndButtonsBecomeGameKeys()
        {
            _g.Scene();
            _g.One("fake on");
            try
            {
                int w = Presses(W), wUp = Releases(W);
                _g.One("stick l 0 1");
                _g.Frames(9);
                Assert.True(User32.Key(W).down);
                Assert.Equal(w + 1, Presses(W));
                Assert.InRange(Player.transform.position.z, 0.2f, 2f);   // the game walks at 3 m/s

                // Stick click latches sprint until the stick comes back under 0.2.
                _g.One("press l stick 0.1");
                _g.Frames(20);
                Assert.True(User32.Key(Shift).down);
                _g.One("stick l 0 0.35");   // inside the hysteresis band: still held
                _g.Frames(3);
                Assert.True(User32.Key(W).down);
                _g.One("stick l 0 0");
                _g.Frames(2);
                Assert.False(User32.Key(W).down);
                Assert.Equal(wUp + 1, Releases(W));
                Assert.False(User32.Key(Shift).down);

                // A jump, the crouch button, interact and reload: one press and one release each.
                var before = new[] { Space, C, E, R }.Select(k => User32.Key(k)).ToArray();
                _g.Run("press r a 0.1", "press r stick 0.1", "press l trigger 0.1", "press l grip 0.1");
                _g.Frames(20);
                foreach (var (k, b) in new[] { Space, C, E, R }.Zip(before))
                    Assert.Equal((false, b.presses + 1, b.releases + 1), User32.Key(k));

                // The right trigger is the attack: a left-button press and release.
                var lmb = User32.Button(0);
                _g.One("press r trigger 0.1");
                _g.Frames(20);
                Assert.Equal((false, lmb.presses + 1, lmb.releases + 1), User32.Button(0));

                // Left B/Y taps Esc: the game pauses. Right B holds I: the inventory opens.
                int esc = Presses(Esc);
                _g.One("press l b 0.1");
                _g.Frames(5);
                Assert.Equal(esc + 1, Presses(Esc));
                Assert.True(PauseMenu.IsActive);
                UnityEngine.Object.FindObjectOfType<PauseMenu>().Close();
                int inv = Presses(I);
                _g.One("press r b 0.1");
                _g.Frames(5);
                Assert.Equal(inv + 1, Presses(I));
                Assert.True(LocalPlayer.IsInInventory);
                LocalPlayer.Inventory.Close(false);
            }
            finally { _g.Run("stick l 0 0", "fake off"); }
        }

        // Losing the window's focus lets go of held keys and buttons and sends nothing more until
        // focus is back; a misspelt button in the harness is an error line, not a press.
        [Fact]
        public void FocusLossReleasesKeysAndUnknownButtonIsAnError()
        {
            _g.Scene();
            try
            {
                _g.Run("fake on", "stick l 0 1", "hold r trigger on");
                _g.Frames(5);
                var (w, lmb) = (User32.Key(W), User32.Button(0));
                Assert.True(w.down && lmb.down);
                Application.StandInSetFocused(false);
                _g.Frames(30);
                Assert.Equal((false, w.presses, w.releases + 1), User32.Key(W));
                Assert.Equal((false, lmb.presses, lmb.releases + 1), User32.Button(0));
                Application.StandInSetFocused(true);
                _g.Frames(5);
                Assert.Equal((true, w.presses + 1), (User32.Key(W).down, Presses(W)));
                Assert.Equal("ERROR unknown button trigga", _g.One("press r trigga"));
            }
            finally { Application.StandInSetFocused(true); _g.Run("stick l 0 0", "hold r trigger off", "fake off"); }
        }

        // The harness's key and click go out through Win32Input to user32; the click puts the
        // cursor on the client point first. With Win32Input.Disabled (the background flag) nothing goes out.
        [Fact]
        public void KeysAndClicksReachUser32UnlessDisabled()
        {
            _g.Scene();
            var e = User32.Key(E);
            var lmb = User32.Button(0);
            Assert.StartsWith("tapped e", _g.One("key e"));
            Assert.Equal((false, e.presses + 1, e.releases + 1), User32.Key(E));
            Assert.StartsWith("clicked (300,200)", _g.One("click 300 200"));
            Assert.Equal((false, lmb.presses + 1, lmb.releases + 1), User32.Button(0));
            var m = User32.Mouse();
            Assert.Equal((300, 200), (m.x, m.y));

            Win32Input.Disabled = true;
            try
            {
                _g.Run("key e", "click 10 20", "mouse 50 0", "fake on", "stick l 0 1", "press r trigger 0.1");
                _g.Frames(20);
                Assert.Equal((false, e.presses + 1, e.releases + 1), User32.Key(E));
                Assert.False(User32.Key(W).down);
                Assert.Equal((false, lmb.presses + 1, lmb.releases + 1), User32.Button(0));
                Assert.Equal(m, User32.Mouse());
            }
            finally { Win32Input.Disabled = false; _g.Run("stick l 0 0", "fake off"); }
        }

        private static float Yaw => Camera.main.transform.eulerAngles.y;
        private static float Pitch => Mathf.DeltaAngle(0f, Camera.main.transform.eulerAngles.x);

        // The right stick turns the body by relative mouse motion (smooth at smooth_turn_speed,
        // or one snap per push), and the game camera's pitch follows the headset's.
        [Fact]
        public void RightStickTurnsAndCameraPitchFollowsHead()
        {
            _g.Scene();
            var m = User32.Mouse();
            _g.One("fake on");
            try
            {
                float yaw0 = Yaw;
                _g.One("stick r 0.6 0 0.5");   // past the 0.2 dead zone, half of 120 deg/s for half a second
                _g.Frames(90);
                Assert.True(User32.Mouse().dx > m.dx, "mouse motion sent");
                Assert.InRange(Mathf.DeltaAngle(yaw0, Yaw), 28f, 32f);

                using (_g.Setting("turn_mode", "Snap"))
                {
                    // One snap per push: held, or eased back only to 0.5, it does not snap again.
                    yaw0 = Yaw;
                    foreach (var x in new[] { "-1", "-0.5", "-1" })
                    {
                        _g.One($"stick r {x} 0");
                        _g.Frames(45);
                    }
                    Assert.InRange(Mathf.DeltaAngle(yaw0, Yaw), -46.5f, -43.5f);
                    _g.One("stick r 0 0");
                    _g.One("stick r -1 0");
                    _g.Frames(60);
                    Assert.InRange(Mathf.DeltaAngle(yaw0, Yaw), -91.5f, -88.5f);
                }

                _g.Run("fakehead on", "headpitch 20");
                _g.Frames(90);
                Assert.InRange(Pitch, 18.4f, 21.6f);
            }
            finally { _g.Run("stick r 0 0", "headpitch 0", "fakehead off", "fake off"); _g.Frames(60); }
        }

        // A game with inverted look moves the pitch the wrong way; after 4 such frames the mod
        // flips its sign, logs it and still reaches the head's pitch (and flips back for a normal game).
        [Fact]
        public void InvertedLookIsDetectedAndFollowed()
        {
            var gain = typeof(FirstPersonCharacter).GetField("_lookDegreesPerCount", BindingFlags.NonPublic | BindingFlags.Instance);
            _g.Scene();
            gain.SetValue(FPC, -0.1f);
            int mark = _g.Mark;
            try
            {
                _g.Run("fakehead on", "headpitch 20");
                _g.Frames(180);
                Assert.Single(_g.LogSince(mark), l => l.Contains("Detected inverted look; adjusting."));
                Assert.InRange(Pitch, 18.4f, 21.6f);

                _g.Scene();   // a normal game again
                _g.One("headpitch -20");
                _g.Frames(180);
                Assert.InRange(Pitch, -21.6f, -18.4f);
                Assert.Equal(2, _g.LogSince(mark).Count(l => l.Contains("Detected inverted look")));
            }
            finally { _g.Run("headpitch 0", "fakehead off"); _g.Frames(90); }
        }

        // Ducking 0.4 m taps C and the game crouches; standing up taps it again.
        [Fact]
        public void DuckingTapsCrouch()
        {
            _g.Scene();
            _g.Run("fakehead on", "headheight 0");
            try
            {
                _g.Frames(60);
                int c = Presses(C);
                _g.One("headheight -0.4");
                _g.Frames(30);
                Assert.Equal(c + 1, Presses(C));
                Assert.True(FPC.IsCrouchActive);
                Assert.StartsWith("crouch: ducked=True crouching=True", _g.One("crouch"));
                _g.One("headheight 0");
                _g.Frames(30);
                Assert.Equal((false, c + 2), (User32.Key(C).down, Presses(C)));
                Assert.False(FPC.IsCrouchActive);
            }
            finally { _g.Run("headheight 0", "fakehead off"); }
        }

        // A 0.3 m dip is no duck and a ducked head back up to 0.25 m stays ducked; seated play and
        // "Button only" send nothing; a game that stands up again after the tap while the player is
        // still down is hold-to-crouch, and C is then held for as long as the player stays down.
        [Fact]
        public void CrouchHysteresisModesAndHoldToCrouch()
        {
            _g.Scene();
            _g.Run("fakehead on", "headheight 0");
            try
            {
                _g.Frames(60);
                int c = Presses(C);
                foreach (var (dy, taps) in new[] { ("-0.3", 0), ("-0.4", 1), ("-0.25", 1), ("0", 2) })
                {
                    _g.One("headheight " + dy);
                    _g.Frames(60);
                    Assert.Equal(c + taps, Presses(C));
                }
                foreach (var (id, value) in new[] { ("seated", "true"), ("crouch_mode", "Button only") })
                    using (_g.Setting(id, value))
                    {
                        _g.One("headheight -0.4");
                        _g.Frames(60);
                        Assert.Equal(c + 2, Presses(C));
                        _g.One("headheight 0");
                        _g.Frames(60);
                    }

                int mark = _g.Mark;
                _g.One("headheight -0.4");
                _g.Frames(5);
                Assert.True(FPC.IsCrouchActive);
                FPC.IsCrouchActive = false;   // the game stands back up when the key is let go
                _g.Frames(30);
                Assert.True(_g.Logged(mark, "Crouch: the game uses hold-to-crouch."));
                Assert.True(User32.Key(C).down);
                _g.One("headheight 0");
                _g.Frames(10);
                Assert.False(User32.Key(C).down);
            }
            finally
            {
                typeof(Win32Input).Assembly.GetType("SonsVR.RealCrouch").GetField("_holdMode", BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, false);   // the game's crouch mode is learnt once per session
                _g.Run("headheight 0", "fakehead off");
            }
        }

        // A fresh game scene, with the player standing at x, z and time for the climb search to see it.
        private void SceneAt(float x, float z)
        {
            _g.Scene();
            _g.Run($"teleport {x} 0 {z}", "fake on");
            _g.Frames(120);
        }

        // A grip on the rope presses E and the game puts the player on it; then a gripping hand
        // pulled down holds W (the player climbs), pushed up holds S.
        [Fact]
        public void GrabRopeThenClimbHandOverHand()
        {
            SceneAt(-0.9f, 0.3f);   // the rope hangs at (-0.9, 1.1, 0.9); the eyes are 1.72 m up
            try
            {
                int e = Presses(E), w = Presses(W), s = Presses(S);
                _g.Run("hand l 0 -0.62 0.3", "press l grip 0.2");   // 0.3 m short of the rope
                _g.Frames(30);
                Assert.Equal(e + 1, Presses(E));
                Assert.True(Player.GetComponent<TheForest.Player.Actions.PlayerClimbRopeAction>()._isClimbing);

                float y = Player.transform.position.y;
                _g.Run("hold l grip on", "sweep l 0 -0.3 0.5 0 -0.8 0.5 0.5");
                _g.Frames(60);
                Assert.Equal((false, w + 1), (User32.Key(W).down, Presses(W)));
                Assert.InRange(Player.transform.position.y - y, 0.3f, 0.8f);
                Assert.Contains("state='rope'", _g.One("climb"));

                _g.One("sweep l 0 -0.8 0.5 0 -0.3 0.5 0.5");
                _g.Frames(60);
                Assert.Equal((false, s + 1), (User32.Key(S).down, Presses(S)));
                Assert.InRange(Player.transform.position.y - y, -0.1f, 0.2f);
            }
            finally { _g.Run("hold l grip off", "hand l -0.2 -0.35 0.35", "fake off"); }
        }

        // A grip within 0.21 m of a ladder holds W for 0.4 s and the game takes the player onto
        // it; not in "Button" mode nor from 0.3 m away. On the ladder only "Hand over hand" pulls, and
        // only with the grip held.
        [Fact]
        public void LadderGrabAndClimbModes()
        {
            SceneAt(0.9f, 0.4f);   // the ladder's rungs face the player 0.46 m ahead
            var ladder = Player.GetComponent<Construction.ClimbLadderAction>();
            try
            {
                int w = Presses(W);
                using (_g.Setting("climb_mode", "Button"))
                {
                    _g.Run("hand l 0 -0.72 0.4", "press l grip 0.1");
                    _g.Frames(60);
                }
                _g.Run("hand l 0 -0.72 0.15", "press l grip 0.1");
                _g.Frames(60);
                Assert.Equal(w, Presses(W));
                Assert.Null(ladder._activeLadder);

                _g.Run("hand l 0 -0.72 0.4", "press l grip 0.1");
                _g.Frames(60);
                Assert.Equal((false, w + 1), (User32.Key(W).down, Presses(W)));
                Assert.NotNull(ladder._activeLadder);
                Assert.Contains("state='ladder'", _g.One("climb"));

                using (_g.Setting("climb_mode", "Grab, then stick"))
                {
                    _g.Run("hold l grip on", "sweep l 0 -0.3 0.3 0 -0.8 0.3 0.5");
                    _g.Frames(60);
                }
                _g.Run("hold l grip off", "sweep l 0 -0.3 0.3 0 -0.8 0.3 0.5");
                _g.Frames(60);
                Assert.Equal(w + 1, Presses(W));
            }
            finally { _g.Run("hold l grip off", "hand l -0.2 -0.35 0.35", "fake off"); }
        }

        // In the pond the game swims, and a hand stroked backwards at 1.5 m/s (along the body, here
        // turned to -x) holds W and the player swims forward.
        [Fact]
        public void ArmStrokeSwimsForward()
        {
            SceneAt(-1.5f, 2f);
            Player.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
            try
            {
                int w = Presses(W);
                _g.One("sweep r 0.2 -0.35 0.5 0.2 -0.35 -0.1 0.4");
                _g.Frames(30);
                Assert.True(User32.Key(W).down);
                _g.Frames(60);
                Assert.Equal((false, w + 1), (User32.Key(W).down, Presses(W)));
                Assert.InRange(Player.transform.position.x, -4.5f, -2.5f);
                Assert.Matches("state='swimming'.*strokes=[1-9]", _g.One("climb"));
            }
            finally { _g.Run("hand r 0.2 -0.35 0.35", "fake off"); }
        }

        // No W for a slow stroke (0.6 m/s), a stroke forwards, a stroke in "Stick only" mode, or
        // a stroke on dry land, where the game does not swim.
        [Fact]
        public void StrokesThatDoNotSwim()
        {
            SceneAt(-1.5f, 2f);
            try
            {
                int w = Presses(W);
                _g.One("sweep r 0.2 -0.35 0.5 0.2 -0.35 0.2 0.5");
                _g.Frames(60);
                _g.One("sweep r 0.2 -0.35 -0.1 0.2 -0.35 0.5 0.4");
                _g.Frames(60);
                using (_g.Setting("swim_mode", "Stick only"))
                {
                    _g.One("sweep r 0.2 -0.35 0.5 0.2 -0.35 -0.1 0.4");
                    _g.Frames(60);
                }
                _g.Run("teleport 0 0 0");
                _g.One("sweep r 0.2 -0.35 0.5 0.2 -0.35 -0.1 0.4");
                _g.Frames(60);
                Assert.Equal(w, Presses(W));
                Assert.Contains("state=''", _g.One("climb"));
            }
            finally { _g.Run("hand r 0.2 -0.35 0.35", "fake off"); }
        }

        // A static field or property of one of the mod's internal classes.
        private static object ModStatic(string type, string member)
        {
            var t = typeof(Win32Input).Assembly.GetType("SonsVR." + type);
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            return t.GetField(member, any)?.GetValue(null) ?? t.GetProperty(member, any).GetValue(null);
        }

        // Calibrating with the eyes 1.55 m up and the character's 1.72 m sets the world scale to
        // 1.72 / 1.55, saves it, logs it and unticks the one-shot switch.
        [Fact]
        public void CalibrationScalesTheWorldToTheEyeHeight()
        {
            _g.Scene();
            using (_g.Setting("height_scale", "1"))
            {
                int mark = _g.Mark;
                try
                {
                    _g.Run("fakehead on", "headheight -0.1");
                    Assert.Equal("calibrate_height = True", _g.One("setting calibrate_height true"));
                    _g.Frames(5);
                    Assert.True(_g.Logged(mark, "Height calibrated: you 1.55 m, character 1.72 m -> scale 1.11"));
                    Assert.Equal(1.72f / 1.55f, VRConfig.HeightScale.Value, 3);
                    Assert.False(VRConfig.CalibrateHeight.Value);
                    Assert.Contains("scale=1.11", _g.One("setup"));
                    Assert.Contains("World scale = 1.109", System.IO.File.ReadAllText(VRConfig.FilePath));
                }
                finally { _g.Run("headheight 0", "fakehead off"); }
            }
        }

        // A result over 1.4 is clamped; implausible heights and an unknown floor are refused with a
        // message and leave the scale alone.
        [Fact]
        public void CalibrationClampsAndRefuses()
        {
            _g.Scene();
            var zero = Valve.VR.SimulatedHeadset.SeatedZeroPose;
            using (_g.Setting("height_scale", "1"))
                try
                {
                    int mark = _g.Mark;
                    _g.Run("fakehead on", "headheight -0.5", "setting calibrate_height true");
                    _g.Frames(5);
                    Assert.True(_g.Logged(mark, "you 1.15 m, character 1.72 m -> scale 1.40"));
                    Assert.Equal(1.4f, VRConfig.HeightScale.Value);

                    _g.Run("setting height_scale 1", "headheight -1", "setting calibrate_height true");
                    _g.Frames(5);
                    Assert.StartsWith("Odd heights (you 0.65 m, character 1.72 m)", (string)ModStatic("HeightCalibration", "Last"));
                    Valve.VR.SimulatedHeadset.SeatedZeroPose = default;
                    _g.Run("headheight 0", "setting calibrate_height true");
                    _g.Frames(5);
                    Assert.StartsWith("SteamVR doesn't know where your floor is", (string)ModStatic("HeightCalibration", "Last"));
                    Assert.Equal(1f, VRConfig.HeightScale.Value);
                }
                finally
                {
                    Valve.VR.SimulatedHeadset.SeatedZeroPose = zero;
                    _g.Run("headheight 0", "fakehead off");
                }
        }

        // The vignette's black slabs drawn into the eyes, caught at UiPanel.DrawRect.
        private static readonly List<(Vector3 c, Vector3 u)> Slabs = new();
        private static Harmony _drawHook;
        private static void OnDrawRect(Texture tex, Vector3 c, Vector3 u)
        {
            if (tex is Texture2D t && t.GetPixel(0, 0) == Color.black) Slabs.Add((c, u));
        }

        // Darkening of the last eye drawn in the last frame, from its top and bottom slabs (0 when
        // nothing is drawn): their centres are (inner + outer) / 2 from the middle, their half-heights (outer - inner) / 2,
        // and the aperture inner / (outer / 1.6) closes from 1 to 0.35 at full darkening.
        private static float Darkening()
        {
            if (Slabs.Count < 4) return 0f;
            var (top, bottom) = (Slabs[^4], Slabs[^3]);
            float mid = Vector3.Distance(top.c, bottom.c) / 2f, half = top.u.magnitude;
            return (1f - 1.6f * (mid - half) / (mid + half)) / 0.65f;
        }

        private void HookDraws()
        {
            _drawHook ??= new Harmony("sonsvr.tests.vignette");
            _drawHook.Patch(AccessTools.Method(typeof(UiPanel), nameof(UiPanel.DrawRect)), new HarmonyMethod(typeof(MoveTests), nameof(OnDrawRect)));
            _g.Scene();
        }

        private float DarkeningAfter(int frames, params string[] commands)
        {
            if (commands.Length > 0) _g.Run(commands);
            _g.Frames(frames - 1);
            Slabs.Clear();
            _g.Frames(1);
            return Darkening();
        }

        // With vignette 0.6 the left stick closes the view's rim to 0.6 within a fifth of a
        // second (four black slabs per eye); let go, it opens again and nothing is drawn.
        [Fact]
        public void VignetteDarkensWhileStickMoves()
        {
            HookDraws();
            try
            {
                using (_g.Setting("vignette", "0.6"))
                {
                    Assert.Equal(0.6f, DarkeningAfter(20, "fake on", "stick l 0 1"), 2);
                    Assert.Equal(8, Slabs.Count);   // four slabs in each eye
                    Assert.Equal(0f, DarkeningAfter(45, "stick l 0 0"));
                    Assert.Empty(Slabs);
                }
            }
            finally { _g.Run("stick l 0 0", "fake off"); _drawHook.UnpatchAll(_drawHook.Id); }
        }

        // Strength 0 draws nothing; a snap turn does not darken but a half smooth turn gives half
        // the strength; an open menu opens the view again.
        [Fact]
        public void VignetteStrengthTurnModesAndMenus()
        {
            HookDraws();
            try
            {
                Assert.Equal(0f, DarkeningAfter(20, "fake on", "stick l 0 1"));
                Assert.Empty(Slabs);
                _g.One("stick l 0 0");
                using (_g.Setting("vignette", "0.6"))
                {
                    using (_g.Setting("turn_mode", "Snap"))
                        Assert.Equal(0f, DarkeningAfter(20, "stick r 1 0"));
                    Assert.Equal(0.3f, DarkeningAfter(20, "stick r 0.5 0"), 2);
                    _g.Run("stick l 0 1", "pause");   // the menu panel replaces the overlays; the rim opens
                    _g.Frames(45);
                    Assert.Equal(0f, (float)ModStatic("Vignette", "Amount"));
                }
            }
            finally { _g.Run("stick l 0 0", "stick r 0 0", "pause off", "fake off"); _drawHook.UnpatchAll(_drawHook.Id); }
        }
    }
}
