using System;
using BepInEx.Configuration;
using UnityEngine;
using Valve.VR;
using RootMotion.FinalIK;

namespace SonsVR
{
    /// <summary>
    /// Routes the player's real arms/hands into the game's own character arms.
    ///
    /// We steer the upper-arm/lower-arm/hand bones with a two-bone solve toward the
    /// tracked hand target, and zero the hand goals of the game's BipedIK so it does not
    /// pull the hands back to its own targets.
    /// </summary>
    public class HandTracking
    {
        /// <summary>
        /// The session supplies controller poses and buttons; the rig converts tracking space to
        /// world space and gives the body facing.
        /// </summary>
        private readonly VRSession _vr;
        private readonly VRRig _rig;

        public bool Enabled { get => Settings.HandTracking; private set => Settings.HandTracking = value; }

        // The hand calibration is kept on disk so it persists across game runs.
        private static string CalibPath => System.IO.Path.Combine(ModPaths.DataDir, "hand_calibration.txt");
        /// <summary>
        /// Both hands start from the built-in calibration; LoadCalibration in the constructor
        /// overwrites either one found on disk.
        /// </summary>
        private Quaternion _calibL = DefaultCalib;
        private Quaternion _calibR = DefaultCalib;

        /// <remarks>Hand calibration used until the player calibrates.</remarks>
        private static readonly Quaternion DefaultCalib =
            new(0.6967172f, 0.016518459f, 0.048778977f, 0.71549505f);
        private Arm _left, _right;
        private GameObject _player;
        private BipedIK _gameIk;                      // the game IK that fights our hand targets
        private float _nextSearch;
        private int _checks, _overwritten;
        private bool _reported;

        public HandTracking(VRSession vr, VRRig rig) { _vr = vr; _rig = rig; LoadCalibration(); }

        /// <summary>Capture the current hand orientations as "natural" = identity.</summary>
        public void Calibrate()
        {
            // Calibration needs both controllers tracked; each hand is calibrated from its own pose.
            var l = _vr.GetController(ETrackedControllerRole.LeftHand);
            var r = _vr.GetController(ETrackedControllerRole.RightHand);
            if (!l.PoseValid || !r.PoseValid) { VRLog.Msg("Calibration needs both controllers tracked."); return; }
            // Aim the wrist along the body's forward with a defined roll:
            // target = body-forward + world-up.
            var target = Quaternion.LookRotation(_rig.BodyRotation * Vector3.forward, Vector3.up);
            // Chosen so that controller world rotation times calib equals target in this pose.
            // Drive then turns the same hand pose into a wrist aimed along body-forward with
            // world-up roll.
            _calibL = Quaternion.Inverse(_rig.TrackingToWorld(l.Rotation)) * target;
            _calibR = Quaternion.Inverse(_rig.TrackingToWorld(r.Rotation)) * target;
            SaveCalibration();
            VRLog.Msg($"Hands calibrated. L={_calibL.eulerAngles} R={_calibR.eulerAngles}");
        }

        private void SaveCalibration()
        {
            try
            {
                // Invariant culture keeps '.' as the decimal separator, so LoadCalibration's
                // invariant parse reads the file back on any system locale.
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                string Q(Quaternion q) => string.Format(
                    ci,
                    "{0} {1} {2} {3}", q.x, q.y, q.z, q.w);
                System.IO.Directory.CreateDirectory(ModPaths.DataDir);
                // File format: one line per hand, "L x y z w" and "R x y z w".
                System.IO.File.WriteAllText(CalibPath, $"L {Q(_calibL)}\nR {Q(_calibR)}\n");
            }
            catch (Exception e) { VRLog.Error("Could not save hand calibration: " + e.Message); }
        }

        private void LoadCalibration()
        {
            try
            {
                // With no file, the defaults stay in place.
                if (!System.IO.File.Exists(CalibPath)) return;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                foreach (var line in System.IO.File.ReadAllLines(CalibPath))
                {
                    // Lines without exactly a tag and four numbers are skipped, and unknown tags
                    // are ignored. A number that fails to parse ends the loop in the catch,
                    // keeping the values already read.
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 5) continue;
                    var q = new Quaternion(float.Parse(parts[1], ci), float.Parse(parts[2], ci),
                        float.Parse(parts[3], ci), float.Parse(parts[4], ci));
                    if (parts[0] == "L") _calibL = q; else if (parts[0] == "R") _calibR = q;
                }
                VRLog.Msg("Loaded hand calibration.");
            }
            catch (Exception e) { VRLog.Error("Could not load hand calibration: " + e.Message); }
        }

        /// <summary>
        /// -1 means not held. float.MaxValue means calibration already ran during this hold.
        /// </summary>
        private float _bothClicksSince = -1f;

        /// <summary>While in VR, hold both stick/pad clicks for a second to calibrate.</summary>
        private void CheckCalibrationGesture()
        {
            var l = _vr.GetController(ETrackedControllerRole.LeftHand);
            var r = _vr.GetController(ETrackedControllerRole.RightHand);
            bool both = l.Pressed(EVRButtonId.k_EButton_Axis0) && r.Pressed(EVRButtonId.k_EButton_Axis0);
            if (!both) { _bothClicksSince = -1f; return; }
            // The first frame with both held only records the start time.
            if (_bothClicksSince < 0f) { _bothClicksSince = Time.unscaledTime; return; }
            // Parking the start at float.MaxValue makes the elapsed time negative, so holding on
            // does not calibrate again every frame. Releasing either click resets it to -1.
            if (Time.unscaledTime - _bothClicksSince > 1f) { Calibrate(); _bothClicksSince = float.MaxValue; }
        }

        public void Toggle() { Enabled = !Enabled; VRLog.Msg("Hand tracking " + (Enabled ? "on" : "off")); }
        public Quaternion CalibrationRight => _calibR;

        /// <summary>
        /// One-shot diagnostic a couple of seconds after tracking starts: are our bone rotations
        /// still in place at LateUpdate, or do they get overwritten between our pass and the
        /// end of the frame (i.e. something else wins)?
        /// </summary>
        public void CheckLastFrame()
        {
            // Counts only frames where Drive or DriveTo placed the right arm this frame, since
            // Update clears HasTarget first.
            if (_reported || _right == null || !_right.HasTarget) return;
            _checks++;
            // A hand more than 3 cm from where it was placed counts as overwritten.
            if (Vector3.Distance(_right.Hand.position, _right.LastTarget) > 0.03f) _overwritten++;
            if (_checks >= 120)
            {
                _reported = true;
                // Integer half: with 120 checks, 61 or more overwritten frames gives the
                // "overwritten" report.
                VRLog.Msg(_overwritten > _checks / 2
                    ? $"Hand tracking DIAG: arms were overwritten after placement in {_overwritten}/{_checks} frames."
                    : $"Hand tracking DIAG: arm placement held ({_overwritten}/{_checks} frames moved).");
            }
        }

        public void Update()
        {
            // Cleared every frame, so an early return leaves the arms marked as not driven.
            if (_right != null) _right.HasTarget = false;
            if (_left != null) _left.HasTarget = false;
            if (!Enabled || !_rig.HasFrame || !InGameplay()) return;

            // Everything below assumes both arms were found.
            if (!FindPlayer()) return;

            CheckCalibrationGesture();

            // Stop the game's IK pulling the hands back to its own targets.
            if (_gameIk != null)
            {
                _gameIk.SetIKPositionWeight(AvatarIKGoal.LeftHand, 0f);
                _gameIk.SetIKRotationWeight(AvatarIKGoal.LeftHand, 0f);
                _gameIk.SetIKPositionWeight(AvatarIKGoal.RightHand, 0f);
                _gameIk.SetIKRotationWeight(AvatarIKGoal.RightHand, 0f);
            }

            // Runs before this frame's Drive, so it sees the hand bones as the game left them.
            GunAim.CaptureHold(_right.Hand, _left.Hand);
            Drive(_right, _vr.GetController(ETrackedControllerRole.RightHand), 1f, _calibR, AttackBlend());
            if (GunAim.Supporting)
            {
                // While the left hand supports the gun, it goes to the gun's grip instead of
                // following its controller.
                DriveTo(_left, GunAim.LeftGripPos, GunAim.LeftGripRot, -1f);
                return;
            }
            Drive(_left, _vr.GetController(ETrackedControllerRole.LeftHand), -1f, _calibL, 1f);
        }

        /// <summary>
        /// Weight of the tracked pose on the right arm around a melee attack: fades out over 80ms
        /// so the game's swing plays, stays off until 0.8s, then fades back in over 0.2s. A gun or
        /// bow stays in the tracked hand.
        /// </summary>
        private static float AttackBlend()
        {
            if (!PhysicalMelee.HoldingMelee) return 1f;
            // A LastAttackTime in the future gives t < 0, which counts as no attack. Example: t =
            // 0.04 gives 0.5 and t = 0.9 gives 0.5.
            float t = Time.unscaledTime - VRInput.LastAttackTime;
            const float hold = 0.8f;

            if (t < 0f || t > hold + 0.2f) return 1f;
            if (t < 0.08f) return 1f - t / 0.08f;                    // fade out
            if (t < hold)  return 0f;                                // animation owns the arm
            return (t - hold) / 0.2f;                                // fade back in
        }

        /// <summary>
        /// Drive one arm to the tracked hand: a two-bone solve toward the wrist (8cm behind
        /// the controller along its forward), then the hand bone takes the controller's
        /// calibrated orientation. Below full weight the result is blended with the animated pose.
        /// </summary>
        private void Drive(Arm arm, VRSession.Controller c, float side, Quaternion calib, float weight)
        {
            // At zero weight the arm keeps the animated pose and stays marked as not driven.
            if (!c.PoseValid || weight <= 0f) return;

            // Save original transforms
            var animUpper = arm.Upper.rotation;
            // The animated rotations are kept so a partial weight can blend from them.
            var animLower = arm.Lower.rotation;
            var animHand = arm.Hand.rotation;

            var target = _rig.TrackingToWorld(c.Rotation) * calib * Quaternion.Euler(Settings.HandPitchOffset, 0f, 0f);

            // Wrist target in world space.
            var wristW = _rig.TrackingToWorld(c.Position);
            // Converts the calibrated grip orientation into the hand bone's own rotation through
            // the arm's bone-to-grip offset.
            var gripRot = Quaternion.LookRotation(target * Vector3.forward, target * Vector3.up) * arm.BoneToGrip;
            // The wrist is 8 cm back from the controller along its calibrated forward.
            var wrist = wristW - target * new Vector3(0f, 0f, Settings.WristBackOffset);

            // Pole (elbow hint): elbow rests below, a little out and behind the shoulder.
            var pole = arm.Upper.position + _rig.BodyRotation * new Vector3(side * 0.6f, -1f, -0.4f);

            // Side is +1 for the right arm and -1 for the left. It mirrors the pole's sideways
            // offset: 0.6 out, 1 down, 0.4 back in body space.
            SolveTwoBone(arm, wrist, pole);
            arm.Hand.rotation = gripRot;

            if (side < 0f)
            {
                WristHud.SetLeftWrist(wrist, target);
                GunAim.SetLeftHand(wrist, target);
            }
            else
            {
                GpsVR.SetRightWrist(wrist, target);
                BuildAim.SetRightHand(wristW, target);
            }

            // The right hand holds the gun; gripping with the left hand steadies it.
            if (side > 0f)
            {
                // Without a tracked left controller, the off-hand point falls one unit below the
                // hand and the grip counts as released.
                var off = _vr.GetController(ETrackedControllerRole.LeftHand);
                GunAim.PlaceGun(arm.Hand, target,
                    off.PoseValid ? _rig.TrackingToWorld(off.Position)
                                  : arm.Hand.position + Vector3.down,
                    off.PoseValid && off.Pressed(EVRButtonId.k_EButton_Grip));
            }

            if (weight < 1f)
            {
                // Blends each bone from its saved animated rotation toward the solved one by
                // weight.
                var solvedLower = arm.Lower.rotation;
                var solvedHand = arm.Hand.rotation;
                arm.Upper.rotation = Quaternion.Slerp(animUpper, arm.Upper.rotation, weight);
                arm.Lower.rotation = Quaternion.Slerp(animLower, solvedLower, weight);
                arm.Hand.rotation = Quaternion.Slerp(animHand, solvedHand, weight);
            }
            // Taken after any blending, so CheckLastFrame compares against the final placed
            // position.
            arm.LastTarget = arm.Hand.position;
            arm.HasTarget = true;
        }

        /// <remarks>
        /// Drive an arm straight to a world-space wrist position and hand rotation.
        /// </remarks>
        private void DriveTo(Arm arm, Vector3 wrist, Quaternion handRot, float side)
        {
            // Uses the same pole as Drive, so the elbow bends the same way whether the arm follows
            // a controller or the gun grip.
            var pole = arm.Upper.position + _rig.BodyRotation * new Vector3(side * 0.6f, -1f, -0.4f);
            SolveTwoBone(arm, wrist, pole);
            arm.Hand.rotation = handRot;
            arm.LastTarget = arm.Hand.position;
            arm.HasTarget = true;
        }

        /// <summary>
        /// Two-bone IK in the arm's own plane: solve where the elbow must be, then
        /// re-point upper and lower arm at the joints. Reach is clamped to just short
        /// of full extension.
        /// </summary>
        private static void SolveTwoBone(Arm arm, Vector3 target, Vector3 pole)
        {
            var shoulder = arm.Upper.position;
            float l1 = arm.UpperLength, l2 = arm.LowerLength;
            var to = target - shoulder;
            // Reach is at least 1 cm, which avoids dividing by zero below. It stops 1 mm short of
            // l1 + l2, so the elbow never locks straight.
            float d = Mathf.Clamp(to.magnitude, 0.01f, l1 + l2 - 0.001f);
            var axis = to.normalized;

            // the pole (elbow hint) must be perpendicular to the axis
            var pv = pole - shoulder;
            // Removes the pole's component along the shoulder-to-target axis, leaving only the
            // bend direction.
            var bend = pv - Vector3.Dot(pv, axis) * axis;
            // A pole lying on the axis gives no bend direction, so the elbow falls back to bending
            // downward.
            bend = bend.sqrMagnitude > 1e-6f ? bend.normalized : Vector3.down;

            // Law of cosines: along is the elbow's distance along the axis and height its offset.
            // Example: l1 = 0.30, l2 = 0.25, d = 0.5 gives along 0.2775 and height 0.114.
            float along = (l1 * l1 - l2 * l2 + d * d) / (2f * d);
            // Max(0) absorbs rounding near full reach, and targets closer than |l1 - l2|.
            float height = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));
            var elbow = shoulder + axis * along + bend * height;

            arm.Upper.rotation = Quaternion.FromToRotation(
                arm.Lower.position - shoulder, elbow - shoulder) * arm.Upper.rotation;
            // Read after the upper arm turns, because that rotation moved the elbow joint.
            var lower = arm.Lower.position;
            var wrist = shoulder + axis * d;
            arm.Lower.rotation = Quaternion.FromToRotation(arm.Hand.position - lower, wrist - lower) * arm.Lower.rotation;
        }

        /// <summary>Only act inside gameplay: not during loading, menus or pause screens.</summary>
        private bool InGameplay()
        {
            if (SonsVRMod.MenuCursor) return false;
            var cam = _rig.GameCamera;
            if (cam == null) return false;
            // Before the player is found, a camera is enough. After that, the camera must sit
            // under the player.
            return _player == null || cam.transform.IsChildOf(_player.transform);
        }

        private bool FindPlayer()
        {
            // A destroyed player compares equal to null in Unity, which triggers a new search.
            if (_right != null && _player != null) return true;
            // Searches at most once a second.
            if (Time.unscaledTime < _nextSearch) return false;
            _nextSearch = Time.unscaledTime + 1f;

            _player = GameObject.Find("LocalPlayer");
            if (_player == null) return false;
            if (!_rig.GameCamera.transform.IsChildOf(_player.transform)) return false;   // loading/menu

            Transform anim = _player.transform.Find("PlayerAnimator");
            if (anim == null) { VRLog.Error("Hand tracking: PlayerAnimator not found."); return false; }
            _gameIk = anim.GetComponent<BipedIK>();

            // Arm throws when a bone is missing; both arms are then cleared so neither is half
            // set.
            try { _left = new Arm(anim, "Left"); _right = new Arm(anim, "Right"); }
            catch (Exception e) { VRLog.Error("Hand tracking: " + e.Message); _left = _right = null; return false; }

            VRLog.Msg($"Hand tracking attached (arm {_right.UpperLength:0.00}m + {_right.LowerLength:0.00}m, " +
                      $"game IK {(_gameIk != null ? (_gameIk.enabled ? "enabled" : "disabled") : "none")}).");
            return true;
        }

        private class Arm
        {
            public readonly Transform Upper, Lower, Hand;
            public readonly float UpperLength, LowerLength;
            public Vector3 LastTarget;
            public bool HasTarget;
            public readonly Quaternion BoneToGrip;   // hand rotation that aims the fingers along aim-forward

            public Arm(Transform root, string side)
            {
                // Each bone is searched under the previous one, so a same-named bone elsewhere
                // under the animator is not picked up.
                Upper = Find(root, side + "Arm");
                Lower = Find(Upper, side + "ForeArm");
                Hand = Find(Lower, side + "Hand");
                var knuckles = Find(Hand, side + "HandMiddle1");
                var thumb = Find(Hand, side + "HandThumb1");
                UpperLength = Vector3.Distance(Upper.position, Lower.position);
                LowerLength = Vector3.Distance(Lower.position, Hand.position);

                // grip space: forward towards the middle knuckle, up towards the thumb
                var fingers = Hand.InverseTransformDirection(knuckles.position - Hand.position).normalized;
                var up = Vector3.ProjectOnPlane(Hand.InverseTransformDirection(thumb.position - Hand.position), fingers).normalized;
                // The inverse of the grip frame in hand-bone space. A grip rotation times this
                // gives the bone rotation.
                BoneToGrip = Quaternion.Inverse(Quaternion.LookRotation(fingers, up));
            }

            private static Transform Find(Transform t, string name)
                => FindActive(t, name) ?? throw new Exception($"bone '{name}' not found under '{t.name}'");
        }

        private static Transform FindActive(Transform t, string name)
        {
            // Depth-first, skipping inactive objects. The first active match in child order wins.
            if (t.name == name && t.gameObject.activeInHierarchy) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = FindActive(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
