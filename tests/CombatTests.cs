/*
 * Drives the running game through text commands on the shared Game instance: fake controller
 * poses, fists, grips, presses, swings and hand-part moves go in, and answers come back from debug
 * queries, the log, inventory counts, Unity transforms, the user32 button counters and
 * SimulatedHeadset's haptics list. Most tests call Fresh for a new scene with both hands at rest,
 * then End in a finally block, so a failed assertion does not leave the controllers faked or the
 * player moved for the next test. Settings are changed only inside using scopes, and calibration
 * tests write DefaultCalib back through the stick-click gesture.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Sons.Weapon;
using UnityEngine;
using UnityEngine.InputSystem;
using Valve.VR;
using Xunit;

namespace SonsVR.Tests
{
    // Hands, guns, bows, throwing and melee, driven through the fake controllers.
    [Collection("game")]
    public class CombatTests
    {
        /// <summary>
        /// One game instance for every test in the "game" collection; xUnit runs a collection's
        /// tests one at a time, but state left by one test is seen by the next.
        /// </summary>
        private readonly Game _g = Game.Instance;
        /// <summary>
        /// The right-hand calibration that SavedCalibrationIsLoadedAtStart expects from a new
        /// HandTracking when the R line fails to parse, and the value the calibration tests restore
        /// on the way out.
        /// </summary>
        private static readonly Quaternion DefaultCalib = new Quaternion(0.6967172f, 0.016518459f, 0.048778977f, 0.71549505f);

        // A fresh game scene with the fake controllers on and both hands at rest, fists ahead.
        private void Start(params string[] then) =>
            _g.Run(new[] { "fake on", "hand r 0.2 -0.35 0.35", "hand l -0.2 -0.35 0.35", "fist r 0 0", "fistl 0 0 0" }.Concat(then).ToArray());

        /// <summary>
        /// The scene loads before the fake controllers are set, and a test's own commands run after
        /// the default hand and fist poses, so a later "hand r" or "fist r" overrides the default;
        /// 50 frames then pass before the first check.
        /// </summary>
        private void Fresh(params string[] then) { _g.Scene(); Start(then); _g.Frames(50); }
        /// <summary>
        /// Also undoes the teleports made by the axe tests.
        /// </summary>
        private void End() => _g.Run("fake off", "teleport 0 0 0");

        /// <summary>
        /// Searches inactive children too; First throws when no part has that name.
        /// </summary>
        private static Transform Part(string name) =>
            GameObject.Find("LocalPlayer").GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// Takes the text between the quotes after last=; for "x last='pump back' y" it returns
        /// "pump back".
        /// </summary>
        private static string Last(string answer) => Regex.Match(answer, "last='([^']*)'").Groups[1].Value;
        // Runs the commands, lets 10 frames pass and answers the state's last event.
        private string State(string state, string[] cmds) { _g.Run(cmds); _g.Frames(10); return Last(_g.One(state)); }
        /// <summary>
        /// Each helper queries its own state command after the same 10 frames, so the answer is the
        /// event the given commands caused.
        /// </summary>
        private string Reload(params string[] cmds) => State("reloadstate", cmds);
        private string Archery(params string[] cmds) => State("archery", cmds);
        private string Throw(params string[] cmds) => State("throwstate", cmds);
        /// <summary>
        /// Invariant culture, so "0.01" parses the same on any machine locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Inventory counts are read before and after a step to show what the step took from, or
        /// returned to, the backpack.
        /// </summary>
        private static int Have(int id) => TheForest.Utils.LocalPlayer.Inventory.AmountOf(id, true, false);

        private static Vector3 Used(string shot)
        {
            // Matches "used=(0.00,-11.20,3.36)" and gives (0, -11.2, 3.36); passing the answer as
            // the message shows it on failure.
            var m = Regex.Match(shot, @"used=\(([-\d.]+),([-\d.]+),([-\d.]+)\)");
            Assert.True(m.Success, shot);
            return new Vector3(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value));
        }

        /// <summary>
        /// Two frames after the down and after the up: ButtonControl reports a press only when the
        /// user32 counter changed since the previous update, so the down must be seen before the
        /// release, and the release before the next Press.
        /// </summary>
        private void Press(Key key) { Keyboard.StandInKey(key, true); _g.Frames(2); Keyboard.StandInKey(key, false); _g.Frames(2); }

        // Sets the hands' calibration by the stick-click gesture, with each controller turned so that
        // the result is q, or right for the right hand (the body faces +z).
        private void Calibrate(Quaternion q, Quaternion? right = null)
        {
            // The controller is turned by the inverse of the wanted result, so calibrating from
            // that pose yields q; eulerAngles come out in degrees.
            var e = Quaternion.Inverse(q).eulerAngles;
            var r = Quaternion.Inverse(right ?? q).eulerAngles;
            // Invariant formatting keeps a dot as the decimal mark in the command text.
            _g.Run("fake on", FormattableString.Invariant($"rot l {e.x} {e.y} {e.z}"), FormattableString.Invariant($"rot r {r.x} {r.y} {r.z}"),
                "hold l stick on", "hold r stick on");
            // Both stick clicks stay held across 120 frames, so the gesture lasts long enough to
            // fire.
            _g.Frames(120);
            // Only the right controller's turn is reset; the left stays as set.
            _g.Run("hold l stick off", "hold r stick off", "rot r 0 0 0");
        }

        // A start in the game scene logs each hook as installed.
        [Fact]
        public void EveryHookIsLoggedAsInstalled()
        {
            // Each line may sit anywhere in the log collected since the game started.
            foreach (var hook in new[] { "Gun hooks installed", "Manual reload hooks installed", "Melee hooks installed",
                "Build aim hooks installed", "Late body hook installed" })
                Assert.Contains(_g.Log, l => l.Contains(hook));
        }

        // The in-game arms follow the controllers, still placed after the game's animator has run.
        [Fact]
        public void ArmsFollowTheControllers()
        {
            // Fresh puts the right hand at (0.2, -0.35, 0.35) and the left at (-0.2, -0.35, 0.35).
            Fresh();
            try
            {
                Vector3 r = Part("RightHand").position, l = Part("LeftHand").position;
                // The moves are (0.1, 0.05, 0) and (-0.1, 0, -0.1), and the in-game hands must
                // move the same amounts within 1 cm, read without waiting a frame.
                _g.Run("hand r 0.3 -0.3 0.35", "hand l -0.3 -0.35 0.25");
                Assert.True(Vector3.Distance(Part("RightHand").position - r, new Vector3(0.1f, 0.05f, 0f)) < 0.01f);
                Assert.True(Vector3.Distance(Part("LeftHand").position - l, new Vector3(-0.1f, 0f, -0.1f)) < 0.01f);
                // 130 frames pass so the placement diagnostic has been logged.
                _g.Frames(130);
                Assert.Contains(_g.Log, x => x.Contains("Hand tracking DIAG: arm placement held"));
            }
            finally { End(); }
        }

        // The right arm yields to a melee attack's animation for 0.8 s; F5 stops the tracking.
        [Fact]
        public void ArmYieldsToAttacksAndF5TurnsTrackingOff()
        {
            // Item 379 is the axe in the later tests.
            Fresh("equip 379");
            try
            {
                // The setting stays on until the try block ends.
                using var on = _g.Setting("hand_tracking", "true");
                Vector3 driven = Part("RightHand").position;
                _g.Run("press r trigger 0.1");
                // 36 frames into the attack the hand has left its driven spot by over 10 cm; after
                // 72 more it is back within 1 cm.
                _g.Frames(36);
                Assert.True(Vector3.Distance(Part("RightHand").position, driven) > 0.1f);
                _g.Frames(72);
                Assert.True(Vector3.Distance(Part("RightHand").position, driven) < 0.01f);

                // Logged(mark, text) looks only at lines logged after this mark.
                int mark = _g.Mark;
                Press(Key.F5);
                Vector3 l = Part("LeftHand").position;
                _g.Run("hand l -0.3 -0.2 0.3");
                Assert.True(_g.Logged(mark, "Hand tracking off"));
                // While tracking is off, moving the left controller leaves the hand exactly where
                // it was.
                Assert.Equal(l, Part("LeftHand").position);
                Press(Key.F5);
                Assert.True(_g.Logged(mark, "Hand tracking on"));
                // Three frames after tracking is back on, the hand follows the controller again.
                _g.Frames(3);
                Assert.NotEqual(l, Part("LeftHand").position);
            }
            finally { End(); }
        }

        // Both stick clicks held for a second calibrate and save the hands, each from its own controller.
        [Fact]
        public void StickClicksCalibrateAndSaveTheHands()
        {
            _g.Scene();
            // The file holds one line per hand, "L" or "R" and then four quaternion numbers.
            string file = Path.Combine(_g.DataDir, "hand_calibration.txt");
            // The finally block writes DefaultCalib back, so later tests start from the usual
            // hands.
            try
            {
                int mark = _g.Mark;
                // Opposite yaws for the two hands show each line comes from its own controller;
                // each is checked within 1 degree.
                Calibrate(Quaternion.Euler(0f, -90f, 0f), Quaternion.Euler(0f, 90f, 0f));
                Assert.True(_g.Logged(mark, "Hands calibrated."));
                var lines = File.ReadAllLines(file);
                Assert.Equal(2, lines.Length);
                foreach (var (line, tag, yaw) in lines.Zip(new[] { "L", "R" }, new[] { -90f, 90f }))
                {
                    var p = line.Split(' ');
                    Assert.Equal(tag, p[0]);
                    var q = new Quaternion(F(p[1]), F(p[2]), F(p[3]), F(p[4]));
                    Assert.True(Quaternion.Angle(q, Quaternion.Euler(0f, yaw, 0f)) < 1f, line);
                }
            }
            finally { Calibrate(DefaultCalib); End(); }
        }

        // F4 calibrates too, but not while a controller is untracked (nothing saved then).
        [Fact]
        public void F4NeedsBothControllersTracked()
        {
            _g.Scene();
            string file = Path.Combine(_g.DataDir, "hand_calibration.txt");
            try
            {
                // The test makes the left controller untracked by clearing its bPoseIsValid flag
                // in SimulatedHeadset.
                _g.Run("fake off");
                // Null when no file exists, so the later comparison also proves no file was
                // created.
                string before = File.Exists(file) ? File.ReadAllText(file) : null;
                int mark = _g.Mark;
                SimulatedHeadset.Poses[SimulatedHeadset.LeftController].bPoseIsValid = false;
                _g.Frames(2);
                Press(Key.F4);
                // Tracking is back for two frames before the second F4, which then calibrates.
                SimulatedHeadset.Poses[SimulatedHeadset.LeftController].bPoseIsValid = true;
                _g.Frames(2);
                Assert.True(_g.Logged(mark, "Calibration needs both controllers tracked."));
                Assert.False(_g.Logged(mark, "Hands calibrated."));
                Assert.Equal(before, File.Exists(file) ? File.ReadAllText(file) : null);
                Press(Key.F4);
                Assert.True(_g.Logged(mark, "Hands calibrated."));
            }
            finally { SimulatedHeadset.Poses[SimulatedHeadset.LeftController].bPoseIsValid = true; Calibrate(DefaultCalib); End(); }
        }
    
        // A saved calibration is loaded at start (unknown or short lines skipped); a bad number keeps
        // the values read so far.
        [Fact]
        public void SavedCalibrationIsLoadedAtStart()
        {
            string file = Path.Combine(_g.DataDir, "hand_calibration.txt");
            // The saved file is restored in finally, or deleted if there was none.
            string keep = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                int mark = _g.Mark;
                // The comment line is skipped and "L 1 2 3" has too few numbers; the R line is a
                // quarter turn about y, matching Euler(0, 90, 0) within 0.1 degree.
                File.WriteAllText(file, "# hands\nL 1 2 3\nR 0 0.70710677 0 0.70710677\n");
                // Constructing HandTracking reads the file at once; no scene is needed for this
                // test.
                Assert.True(Quaternion.Angle(new HandTracking(null, null).CalibrationRight, Quaternion.Euler(0f, 90f, 0f)) < 0.1f);
                Assert.True(_g.Logged(mark, "Loaded hand calibration."));
                // "x" is not a number, so the R calibration stays at DefaultCalib and the failure
                // is logged.
                File.WriteAllText(file, "R 0 x 0 1\n");
                Assert.Equal(DefaultCalib, new HandTracking(null, null).CalibrationRight);
                Assert.True(_g.Logged(mark, "Could not load hand calibration"));
            }
            finally { if (keep != null) File.WriteAllText(file, keep); else File.Delete(file); }
        }

        // The held gun is posed from the hand and the shot leaves along its barrel, not the camera; the
        // gun stays in the hand after a trigger pull.
        [Fact]
        public void ShotsLeaveAlongTheHandAimedBarrel()
        {
            // The fist turned by -30 degrees of yaw points the barrel toward (-0.5, 0, 0.866).
            Fresh("equip 355", "fist r 0 -30");
            try
            {
                var gun = Part("PistolModel").GetComponent<RangedWeapon>();
                // The shot direction must follow the hand within 2 degrees, not the camera's +z.
                var dir = Used(_g.One("fire"));
                Assert.True(Vector3.Angle(dir, Quaternion.Euler(0f, -30f, 0f) * Vector3.forward) < 2f, dir.ToString());
                _g.Run("press r trigger 0.1");
                _g.Frames(36);
                // After a trigger pull and 36 frames the projectile transform still points along
                // the hand's barrel.
                dir = gun._projectileTransform.forward;
                Assert.True(Vector3.Angle(dir, Quaternion.Euler(0f, -30f, 0f) * Vector3.forward) < 2f, dir.ToString());
                // Aimed off to the side, the shot hits nothing; straightened, the next shot hits
                // the creature ahead.
                Assert.Null(gun.LastHit);
                _g.Run("fist r 0 0");
                _g.One("fire");
                Assert.Equal("Caveman", gun.LastHit?.name);
            }
            finally { End(); }
        }

        // With head aiming the game's own constraint aims the gun where the camera looks.
        [Fact]
        public void HeadAimingLeavesTheShotToTheCamera()
        {
            // Same turned fist as the hand-aimed test, so only the setting differs.
            Fresh("equip 355", "fist r 0 -30");
            try
            {
                using (_g.Setting("gun_aiming", "Head"))
                {
                    _g.Frames(3);
                    var dir = Used(_g.One("fire"));
                    // The shot goes along +z within 2 degrees although the hand points 30 degrees
                    // away.
                    Assert.True(Vector3.Angle(dir, Vector3.forward) < 2f, dir.ToString());
                    Assert.Equal("Caveman", Part("PistolModel").GetComponent<RangedWeapon>().LastHit?.name);
                }
            }
            finally { End(); }
        }

        // The left grip near a long gun's foregrip supports it (latched while gripped) and holds aim (RMB).
        [Fact]
        public void ForegripSupportHoldsAim()
        {
            // The right hand sits closer in, and item 358 is the long gun shown later as
            // ShotgunModel.
            Fresh("hand r 0.1 -0.3 0.1", "equip 358");
            try
            {
                // User32.Button returns down, presses and releases; later checks compare against
                // these counts.
                var rmb = User32.Button(1);
                // At 0.25 m the grip is too far from the foregrip to count as near.
                _g.Run("reachforegrip 0 0 0.25", "hold l grip on");
                _g.Frames(10);
                Assert.Contains("supporting=False near=False", _g.One("foregripdbg"));
                _g.Run("hold l grip off");
                _g.Run("reachforegrip 0 0 0.1", "hold l grip on");
                _g.Frames(10);
                Assert.Contains("supporting=True", _g.One("foregripdbg"));
                // Support presses RMB once and does not release it.
                Assert.Equal((true, rmb.presses + 1, rmb.releases), User32.Button(1));
                var d = Regex.Match(_g.One("gun"), @"left hand to foregrip: ([\d.]+) m");
                // While supporting, the left hand is snapped to the foregrip within 1 cm.
                Assert.True(F(d.Groups[1].Value) < 0.01f, d.Value);
                // Moving out to 0.3 m keeps support while the grip is held, with no new press or
                // release.
                _g.Run("reachforegrip 0 0 0.3");
                _g.Frames(10);
                Assert.Equal((true, rmb.presses + 1, rmb.releases), User32.Button(1));
                _g.Run("hold l grip off");
                _g.Frames(5);
                // Letting go of the grip ends support and releases RMB.
                Assert.False(User32.Button(1).down);
            }
            finally { End(); }
        }

        // The laser runs along the barrel to what it hits; no laser while the menu cursor is up.
        [Fact]
        public void LaserEndsWhereTheBarrelHits()
        {
            Fresh("equip 355");
            try
            {
                using (_g.Setting("gun_laser", "true"))
                {
                    _g.Frames(3);
                    Assert.True(UiPanel.GunRayOn);
                    // With the gun straight ahead, the ray ends between 2.6 and 2.8 m along z.
                    Assert.InRange(UiPanel.GunRayTo.z, 2.6f, 2.8f);
                    _g.Run("fist r 0 -30");
                    _g.Frames(3);
                    // Turned 30 degrees, the ray runs 149 to 151 m.
                    Assert.InRange(Vector3.Distance(UiPanel.GunRayFrom, UiPanel.GunRayTo), 149f, 151f);
                    // The cursor shows for three frames and is hidden again just before the check,
                    // which reads the state those frames left.
                    Cursor.visible = true;
                    _g.Frames(3);
                    Cursor.visible = false;
                    Assert.False(UiPanel.GunRayOn);
                }
                // After the using scope the laser stays off.
                _g.Frames(3);
                Assert.False(UiPanel.GunRayOn);
            }
            finally { Cursor.visible = false; End(); }
        }

        // The pistol's magazine out with B, a new one from the hip into the Clip,
        // then the Slide racked.
        [Fact]
        public void PistolMagazineOutInAndSlideRacked()
        {
            Fresh("equip 355");
            try
            {
                // Item 362 is the pistol ammo counted in the backpack.
                int bag = Have(362);
                // B ejects the magazine, and its 11 rounds go back to the backpack.
                Assert.Equal("magazine out (11 rounds back to backpack)", Reload("press r b 0.1"));
                Assert.Equal(bag + 11, Have(362));
                _g.Frames(3);
                Assert.False(Part("Clip").GetComponent<Renderer>().enabled);
                // The left hand at the hip with the grip held takes a magazine, parented to
                // LeftHand with the Clip's mesh.
                Assert.Equal("took a magazine", Reload("lpart hip", "hold l grip on"));
                var held = Part("SonsVR_HeldMagazine");
                Assert.Equal("LeftHand", held.parent.name);
                Assert.Equal("Clip", held.GetComponent<MeshFilter>().sharedMesh.name);
                // Inserting takes the 11 rounds back out, so the backpack ends where it began and
                // the gun holds 12.
                Assert.Equal("magazine in (+11, 12/12)", Reload("lpart insert"));
                Assert.Equal(bag, Have(362));
                Assert.Equal(12, Part("PistolModel").GetComponent<RangedWeapon>().GetAmmo().GetRemainingAmmo());
                _g.Frames(3);
                Assert.True(Part("Clip").GetComponent<Renderer>().enabled);
                _g.Run("hold l grip off");
                // Run returns one answer per command; the first is the slide move's.
                Assert.Equal("left hand at slide", _g.Run("lpart slide", "hold l grip on")[0]);
                _g.Frames(3);
                // Pulling the slide 5 cm back racks it.
                Assert.Equal("slide racked, chambered", Reload("lpart slide -0.05"));
            }
            finally { End(); }
        }
    
        // The pump and the bolt must be worked by hand before the next shot; the trigger only clicks.
        [Fact]
        public void PumpAndBoltMustBeWorkedBeforeTheNextShot()
        {
            Fresh("hand r 0.1 -0.3 0.1", "equip 358");
            try
            {
                // The first shot fires; the second is refused until the pump is worked.
                _g.One("fire");
                Assert.StartsWith("FireWeapon ran but no shot", _g.One("fire"));
                Assert.Equal("click (not ready)", Reload());
                // Grip at the fore-end, wait, pull 7 cm back, then forward to 0 chambers a shell.
                Assert.Equal("pump back", Reload("lpart fore", "hold l grip on", "wait 0.2", "lpart fore -0.07"));
                Assert.Equal("pumped, chambered", Reload("lpart fore 0"));
                Assert.StartsWith("shot #", _g.One("fire"));

                // Item 361 is the bolt gun; the left hand goes back to rest before it is fired the
                // same way.
                _g.Run("hold l grip off", "equip 361", "hand l -0.2 -0.35 0.35");
                _g.Frames(50);
                _g.One("fire");
                Assert.StartsWith("FireWeapon ran but no shot", _g.One("fire"));
                Assert.Equal("bolt open", Reload("lpart bolt", "hold l grip on", "wait 0.2", "lpart bolt -0.07"));
                Assert.Equal("bolt closed, chambered", Reload("lpart bolt 0"));
                // The second answer belongs to "fire".
                Assert.StartsWith("shot #", _g.Run("hold l grip off", "fire")[1]);
            }
            finally { End(); }
        }

        // The revolver is loaded round by round with its cylinder out; the crossbow is cocked by
        // pulling it back, then takes one bolt.
        [Fact]
        public void RevolverAndCrossbowLoadRoundByRound()
        {
            Fresh("equip 386");
            try
            {
                // B on the revolver opens the cylinder, and it will not fire while open.
                Assert.Equal("cylinder open", Reload("press r b 0.1"));
                Assert.StartsWith("FireWeapon ran but no shot", _g.One("fire"));
                // A full cylinder takes no round.
                Assert.Equal("full", Reload("lpart hip", "hold l grip on", "wait 0.2", "lpart insert"));
                int bag = Have(362);
                // After emptying, one round from the hip loads as 1/6 and the backpack loses
                // exactly one.
                _g.Run("hold l grip off", "emptyammo");
                Assert.Equal("took a round", Reload("lpart hip", "hold l grip on"));
                Assert.Equal("loaded a round (+1, 1/6)", Reload("lpart insert"));
                Assert.Equal(bag - 1, Have(362));
                Assert.Equal("cylinder closed", Reload("hold l grip off", "press r b 0.1"));
                Assert.StartsWith("shot #", _g.One("fire"));

                // Item 365 is the crossbow; it fires once, then must be cocked by pulling the
                // string 7 cm back.
                _g.Run("equip 365");
                _g.Frames(50);
                _g.One("fire");
                Assert.StartsWith("FireWeapon ran but no shot", _g.One("fire"));
                Assert.Equal("crossbow cocked", Reload("lpart string", "hold l grip on", "wait 0.2", "lpart string -0.07"));
                _g.Run("hold l grip off");
                Assert.Equal("took a round", Reload("lpart hip", "hold l grip on"));
                // The crossbow holds one bolt, so one load fills it.
                Assert.Equal("loaded a round (+1, 1/1)", Reload("lpart insert"));
                Assert.StartsWith("shot #", _g.Run("hold l grip off", "fire")[1]);
            }
            finally { End(); }
        }

        // The game's own reload is blocked in manual mode and runs in button mode; an empty
        // backpack gives nothing at the hip.
        [Fact]
        public void GameReloadOnlyInButtonModeAndEmptyBackpack()
        {
            Fresh("equip 358");
            _g.Run("emptyammo");
            try
            {
                // Ammo was emptied, so a reload that runs shows as a count above zero.
                var ammo = Part("ShotgunModel").GetComponent<RangedWeapon>().GetAmmo();
                _g.One("reload");
                Assert.Equal(0, ammo.GetRemainingAmmo());
                // The setting is in force for two frames before the game's reload, which fills six
                // rounds.
                using (_g.Setting("reload_mode", "Button")) { _g.Frames(2); _g.One("reload"); }
                Assert.Equal(6, ammo.GetRemainingAmmo());
                // With all of item 364 removed, the hip gives nothing.
                TheForest.Utils.LocalPlayer.Inventory.RemoveItem(364, Have(364));
                Assert.Equal("no ammo in backpack", Reload("lpart hip", "hold l grip on"));
            }
            finally { End(); }
        }

        // An arrow from over the shoulder is nocked on the rest, drawn (LMB held), the bow pointing from
        // the drawing hand to the rest, and loosed at the release.
        [Fact]
        public void BowIsNockedDrawnAndLoosed()
        {
            Fresh("equip 360");
            _g.Run("emptyammo");
            try
            {
                // Item 507 counts the arrows in the backpack.
                int arrows = Have(507);
                // The right hand takes an arrow at the shoulder and nocks it at the rest, costing
                // one arrow.
                Assert.Equal("took an arrow", Archery("rpart shoulder", "hold r grip on"));
                Assert.Equal("arrow nocked", Archery("rpart rest"));
                Assert.Equal(arrows - 1, Have(507));
                _g.Run("hold r grip off");
                var lmb = User32.Button(0);
                var ammo = Part("CraftBowModel").GetComponent<RangedWeapon>().GetAmmo();
                // Gripping again with an arrow nocked starts the draw and holds LMB down.
                Assert.Equal("drawing", Archery("hold r grip on"));
                Assert.True(User32.Button(0).down);
                // Pointing from the hand to the rest gives a yaw of atan2(-0.2, 0.45), about -24
                // degrees, inside the checked -27 to -20.
                _g.Run("hand r 0 -0.31 -0.05");      // 0.45 m behind the rest and 0.2 m right of it
                _g.Frames(30);
                var aim = Part("CraftBowModel").GetComponent<RangedWeapon>()._projectileTransform.forward;
                Assert.InRange(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, -27f, -20f);
                // The nocked arrow is the one round loaded while drawing.
                Assert.Equal(1, ammo.GetRemainingAmmo());
                Assert.StartsWith("shot after", Archery("hold r grip off"));
                // The release makes LMB's one press and one release, and the round is spent.
                Assert.Equal((false, lmb.presses + 1, lmb.releases + 1), User32.Button(0));
                Assert.Equal(0, ammo.GetRemainingAmmo());
            }
            finally { End(); }
        }

        // No draw without an arrow, a gentle let-go shoots nothing, the slingshot takes rocks at the hip.
        [Fact]
        public void BowNeedsAnArrowAndAFullDrawAndSlingTakesRocks()
        {
            Fresh("equip 360");
            _g.Run("emptyammo");
            try
            {
                // A draw without an arrow must not press LMB.
                int presses = User32.Button(0).presses;
                Assert.Equal("nock an arrow first", Archery("rpart rest", "hold r grip on"));
                // Grip off, move to the shoulder, take an arrow, then move to the rest nocks it.
                Assert.Equal("arrow nocked", Archery("hold r grip off", "rpart shoulder", "wait 0.1", "hold r grip on", "wait 0.1", "rpart rest"));
                Assert.Equal(presses, User32.Button(0).presses);
                _g.Run("hold r grip off");
                // Releasing after only 0.2 s of holding still is a gentle let-go, not a shot.
                Assert.Equal("let the string go gently", Archery("hold r grip on", "wait 0.2", "hold r grip off"));

                using (_g.Setting("sling_mode", "Rocks from pouch"))
                {
                    // Item 459 is the slingshot and 393 the rocks; with this setting it loads one
                    // rock from the hip.
                    _g.Run("equip 459", "emptyammo");
                    _g.Frames(50);
                    int rocks = Have(393);
                    Assert.Equal("took a rock", Archery("rpart hip", "hold r grip on"));
                    Assert.Equal("rock loaded", Archery("rpart rest"));
                    Assert.Equal(rocks - 1, Have(393));
                }
            }
            finally { End(); }
        }

        // A rock let go during a fast swing leaves the hand and flies with the swing.
        [Fact]
        public void RockLetGoInASwingIsThrown()
        {
            // The rock is already gripped before the swing.
            Fresh("equip 393", "hold r grip on");
            try
            {
                int rocks = Have(393);
                // Bodies that existed before are kept, so exactly one new Rigidbody is the thrown
                // rock.
                var before = UnityEngine.Object.FindObjectsOfType<Rigidbody>().ToList();
                Assert.Equal("threw item 393 at 4.2 m/s", Throw("swing r 4", "hold r grip off"));
                Assert.Equal(rocks - 1, Have(393));
                var rb = UnityEngine.Object.FindObjectsOfType<Rigidbody>().Single(r => !before.Contains(r));
                // The rock flies at 6.6 to 6.8 m/s and within 2 degrees of the swing direction (0,
                // -4, 1.2).
                Assert.InRange(rb.velocity.magnitude, 6.6f, 6.8f);
                Assert.True(Vector3.Angle(rb.velocity, new Vector3(0f, -4f, 1.2f)) < 2f, rb.velocity.ToString());
            }
            finally { End(); }
        }

        // A grenade needs its pin pulled, then goes through the game's throw along the swing;
        // in button mode a swing throws nothing.
        [Fact]
        public void GrenadeNeedsItsPinAndButtonModeDoesNotThrow()
        {
            Fresh("equip 381", "hold r grip on");
            try
            {
                // Without the pin the release throws nothing and the grenade stays in the
                // inventory.
                Assert.Equal("pull the pin first", Throw("swing r 4", "hold r grip off"));
                Assert.Equal(1, Have(381));
                // The left hand reaches to the right hand, grips, and pulls back to rest to pull
                // the pin.
                Assert.Equal("pin pulled", Throw("hold r grip on", "hand l 0.15 -0.35 0.35", "wait 0.1", "hold l grip on", "wait 0.1", "hand l -0.2 -0.35 0.35"));
                var before = UnityEngine.Object.FindObjectsOfType<Rigidbody>().ToList();
                Assert.Equal("throwing item 381", Throw("swing r 4", "hold r grip off"));
                _g.Frames(20);
                // The force used is 2.8 times (0, -4, 1.2), along the swing.
                Assert.Contains("used=(0.00,-11.20,3.36)", _g.One("throwstate"));
                var rb = UnityEngine.Object.FindObjectsOfType<Rigidbody>().Single(r => !before.Contains(r));
                Assert.True(Vector3.Angle(rb.velocity, new Vector3(0f, -4f, 1.2f)) < 2f, rb.velocity.ToString());

                // In button mode the same swing and release with a rock leave the rock count
                // unchanged.
                using (_g.Setting("throw_mode", "Button"))
                {
                    _g.Run("hold l grip off", "equip 393", "hold r grip on");
                    _g.Frames(50);
                    int rocks = Have(393);
                    _g.Run("swing r 4", "hold r grip off");
                    _g.Frames(20);
                    Assert.Equal(rocks, Have(393));
                }
            }
            finally { End(); }
        }

        // A fast swing with the axe into the tree cuts it through the game's tree calls.
        [Fact]
        public void AxeSwungIntoTheTreeCutsIt()
        {
            // Teleported next to the tree, with the fist turned so the axe swings flat.
            Fresh("equip 379", "fist r 0 -90", "teleport 1.04 0 0.8");
            try
            {
                int mark = _g.Mark;
                // One sweep of the right hand across the tree, then 30 frames for the hit to land.
                _g.Run("sweep r 0 -0.6 0.1 0 -0.6 0.6 0.1");
                _g.Frames(30);
                // The trunk is hit but not broken, with 3 of its 4 wood chunks left.
                Assert.Contains("hasBeenHit=True broken=False", _g.One("treestate"));
                Assert.Contains("wood chunks 3/4 intact", _g.One("treestate"));
                Assert.True(_g.Logged(mark, "Physical swing start 5.0 m/s"));
                Assert.True(_g.Logged(mark, "Swing contact: TreeTrunk tag=Tree"));
                Assert.True(_g.Logged(mark, "Physical swing end"));
                // A flat sweep is passed to the game as a horizontal swing.
                Assert.Equal(weaponInfo.SwingType.HORIZONTAL, Part("Axe").GetComponent<weaponInfo>()._swingType);
            }
            finally { End(); }
        }

        // The hooks on the game's melee code report the axe's impact on the creature and buzz.
        [Fact]
        public void AxeImpactOnTheCreatureIsReported()
        {
            Fresh("equip 379", "fist r 0 -90", "teleport 0.44 0 1.8");
            try
            {
                // Haptics entries after this count belong to this swing.
                int mark = _g.Mark, buzz = SimulatedHeadset.Haptics.Count;
                _g.Run("sweep r 0 -0.6 0.1 0 -0.6 0.6 0.1");
                _g.Frames(30);
                Assert.True(_g.Logged(mark, "Weapon touched: Caveman"));
                Assert.True(_g.Logged(mark, "Weapon impact! Caveman (root Caveman)"));
                // A 3999-microsecond pulse on the right controller marks the creature hit.
                Assert.Contains(SimulatedHeadset.Haptics.Skip(buzz), h => h.Role == ETrackedControllerRole.RightHand && h.Microseconds == 3999);
                Assert.Equal("Creature", Part("Axe").GetComponent<weaponInfo>().ImpactType);
            }
            finally { End(); }
        }

        // A slow hand or a too-weak swing starts nothing; the assisted mode clicks the game's attack.
        [Fact]
        public void SwingSpeedGatesAndAssistedModeClicks()
        {
            Fresh("equip 379");
            try
            {
                int mark = _g.Mark;
                // A swing at 2 is too slow, and at 4 is under the raised swing_speed of 5, so
                // neither starts a swing.
                _g.Run("swing r 2");
                _g.Frames(30);
                using (_g.Setting("swing_speed", "5")) { _g.Run("swing r 4"); _g.Frames(30); }
                Assert.False(_g.Logged(mark, "Physical swing start"));
                var lmb = User32.Button(0);
                // In assisted mode the same swing at 4 is reported and clicks LMB once, press and
                // release.
                _g.Run("meleemode assist", "swing r 4");
                _g.Frames(30);
                Assert.True(_g.Logged(mark, "Swing (assisted) 4.2 m/s"));
                Assert.Equal((false, lmb.presses + 1, lmb.releases + 1), User32.Button(0));
            }
            finally { _g.Run("meleemode physical"); End(); }
        }

        // The axe held still across the body in front of the eyes blocks (RMB) until it leaves the pose.
        [Fact]
        public void WeaponHeldAcrossBlocks()
        {
            Fresh("equip 379");
            try
            {
                var rmb = User32.Button(1);
                // The hand in front of the eyes with the fist rolled 90 degrees holds the axe
                // across the body.
                _g.Run("hand r 0 -0.2 0.4", "fist r 0 0 90");
                _g.Frames(20);
                Assert.Contains("block: active=True", _g.One("blockstate"));
                Assert.Equal((true, rmb.presses + 1, rmb.releases), User32.Button(1));
                // Moving the hand 0.4 m further out leaves the pose and releases RMB.
                _g.Run("hand r 0 -0.2 0.8");
                _g.Frames(20);
                Assert.Equal((false, rmb.presses + 1, rmb.releases + 1), User32.Button(1));
            }
            finally { End(); }
        }

        // An upright or moving weapon is no guard and the grip does not aim; in button mode the grip blocks.
        [Fact]
        public void BlockNeedsTheWeaponStillAndAcrossOrTheButton()
        {
            // The weapon is held upright with the grip on, which is neither a guard nor an aim.
            Fresh("equip 379", "hand r 0 -0.2 0.4", "hold r grip on");
            try
            {
                int presses = User32.Button(1).presses;
                _g.Frames(20);
                // Rolled across but moving, the weapon still gives no block for 20 frames.
                _g.Run("fist r 0 0 90", "sweep r 0 -0.2 0.15 0 -0.2 0.6 0.3");
                _g.Frames(20);
                Assert.Equal(presses, User32.Button(1).presses);
                // Held still 30 more frames, it blocks with one RMB press.
                _g.Frames(30);
                Assert.Equal(presses + 1, User32.Button(1).presses);
                _g.Run("hold r grip off");
                using (_g.Setting("block_mode", "Button"))
                {
                    // In button mode the held-across pose leaves RMB up until the grip is pressed.
                    _g.Frames(20);
                    Assert.False(User32.Button(1).down);
                    _g.Run("hold r grip on");
                    _g.Frames(5);
                    Assert.True(User32.Button(1).down);
                    // The block then comes from the grip, and the pose's own block stays inactive.
                    Assert.Contains("block: active=False", _g.One("blockstate"));
                }
            }
            finally { End(); }
        }
    }
}
