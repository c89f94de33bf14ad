using System;
using Il2CppInterop.Runtime;
using TheForest.Player.Actions;
using UnityEngine;
using Valve.VR;

namespace SonsVR
{
    /// <summary>
    /// Climbing (ropes, walls, cliffs, ladders) and swimming by hand, depending on the
    /// climb setting.
    ///
    ///   Button          — nothing is done here.
    ///   Hand over hand  — while a grip is held, pulling that hand down climbs up and
    ///                     pushing it up climbs down.
    ///
    /// Outside "Button", a grip pressed near a rope or a ladder while the player is on
    /// the ground gets him onto it.
    ///
    /// Swimming: a quick stroke of a hand backwards moves the player forward.
    /// </summary>
    internal static class ClimbMotion
    {
        private static VRSession _vr;
        private static VRRig _rig;

        private static PlayerClimbRopeAction _rope;
        private static PlayerClimbWallAction _wall;
        private static PlayerClimbCliffAction _cliff;
        private static Construction.ClimbLadderAction _ladder;
        private static FirstPersonCharacter _fpc;
        private static float _nextFind;
        private static float _nextRopeSearch;
        private static bool _lGripPrev, _rGripPrev;

        /// <summary>
        /// Up, Down and SwimForward are short time windows rather than flags, so one pull keeps Up
        /// true for a moment even though this frame's hand speed may already be below the
        /// threshold.
        /// </summary>
        public static bool Up => Time.unscaledTime < _upUntil;
        public static bool Down => Time.unscaledTime < _downUntil;
        public static bool SwimForward => Time.unscaledTime < _swimUntil;
        public static int Pulls, Strokes;

        /// <summary>
        /// Starting at -1 keeps every window closed at launch, because unscaledTime is never
        /// negative.
        /// </summary>
        private static float _upUntil = -1f, _downUntil = -1f, _swimUntil = -1f;
        /// <summary>
        /// Empty arrays let the loops in TryGetOn run before the first search has filled them.
        /// </summary>
        private static activateClimb[] _ropes = new activateClimb[0];
        private static Construction.ClimbableLadder[] _ladders = new Construction.ClimbableLadder[0];
        public static string Last = "";

        public static void Init(VRSession vr, VRRig rig) { _vr = vr; _rig = rig; }

        /// <summary>
        /// Looks up the player's climb, ladder and movement components, inactive ones included. It
        /// runs at most once every 2 seconds, and the old references are kept when the root is
        /// missing.
        /// </summary>
        private static void Find()
        {
            if (Time.unscaledTime < _nextFind) return;
            _nextFind = Time.unscaledTime + 2f;
            GameObject root = Player.Root;
            if (root == null) return;
            try
            {
                _rope = root.GetComponentInChildren<PlayerClimbRopeAction>(true);
                _wall = root.GetComponentInChildren<PlayerClimbWallAction>(true);
                _cliff = root.GetComponentInChildren<PlayerClimbCliffAction>(true);
                _ladder = root.GetComponentInChildren<Construction.ClimbLadderAction>(true);
                _fpc = root.GetComponentInChildren<FirstPersonCharacter>(true);
            }
            catch { }
        }

        /// <summary>Which climb the player is on, or "swimming". Empty when he is
        /// doing neither.</summary>
        public static string State()
        {
            // The order sets priority when several report active: rope, then wall, cliff, ladder,
            // swimming. Any exception from the game's fields gives "", which counts as standing on
            // the ground.
            try
            {
                if (_rope != null && _rope._isClimbing) return "rope";
                if (_wall != null && _wall.doingClimb) return "wall";
                if (_cliff != null && _cliff.doingClimb) return "cliff";
                // A ladder counts only while one is active and its state name is anything other
                // than "Idle".
                if (_ladder != null && _ladder._activeLadder != null && _ladder._state.ToString() != "Idle") return "ladder";
                if (_fpc != null && _fpc._isAnimControllerSwimming) return "swimming";
            }
            catch { }
            return "";
        }

        public static void Update()
        {
            if (!SonsVRMod.VRActive || SonsVRMod.MenuCursor) return;
            Find();
            string state = State();

            string climb = Settings.ClimbMode;
            VRSession.Controller l = _vr.GetController(ETrackedControllerRole.LeftHand);
            VRSession.Controller r = _vr.GetController(ETrackedControllerRole.RightHand);
            // A grip counts only while that controller's pose is valid.
            bool lGrip = l.PoseValid && l.Pressed(EVRButtonId.k_EButton_Grip);
            bool rGrip = r.PoseValid && r.Pressed(EVRButtonId.k_EButton_Grip);
            // True only on the frame the grip goes down, so one press tries to get on just once.
            bool lGripDown = lGrip && !_lGripPrev;
            bool rGripDown = rGrip && !_rGripPrev;
            _lGripPrev = lGrip; _rGripPrev = rGrip;
            // Velocities are turned into world axes and scaled by the world scale, so the 0.3 and
            // 0.9 thresholds are in world units per second.
            Quaternion toWorld = _rig.TrackingToWorld(Quaternion.identity);
            Vector3 lVel = toWorld * l.Velocity * VRRig.WorldScaleNow;
            Vector3 rVel = toWorld * r.Velocity * VRRig.WorldScaleNow;

            // Reaching for a rope or a ladder and grabbing it gets onto it.
            if (climb != "Button" && (lGripDown || rGripDown))
                TryGetOn(lGripDown ? _rig.TrackingToWorld(l.Position) : _rig.TrackingToWorld(r.Position), state);

            if (climb == "Hand over hand" && (state == "rope" || state == "wall" || state == "cliff" || state == "ladder"))
            {
                // A gripping hand pulled down brings you UP, pushed up lets you come DOWN.
                float up = Mathf.Max(lGrip ? -lVel.y : 0f, rGrip ? -rVel.y : 0f);
                // Only a gripping hand contributes; a free hand counts as 0. For example, a left
                // grip moving down at 0.5 gives up = 0.5, which is over 0.3, so Up opens for 0.15
                // s.
                float down = Mathf.Max(lGrip ? lVel.y : 0f, rGrip ? rVel.y : 0f);
                // Up is checked first, so Down is used only when no hand is pulling.
                if (up > Settings.ClimbPullSpeed) { _upUntil = Time.unscaledTime + 0.15f; Pulls++; }
                else if (down > Settings.ClimbPullSpeed)
                {
                    _downUntil = Time.unscaledTime + 0.15f;
                }
            }

            if (state == "swimming" && Settings.SwimStrokes)
            {
                // Strokes are measured against the body's facing, not the head's, so looking
                // around does not change which way counts as backwards.
                Vector3 fwd = _rig.BodyRotation * Vector3.forward;
                // A hand moving backwards at 1.2 along that facing gives forward = 1.2, enough for
                // a stroke. Slower sweeps under 0.9 are ignored.
                float forward = Mathf.Max(-Vector3.Dot(lVel, fwd), -Vector3.Dot(rVel, fwd));
                if (forward > Settings.SwimStrokeSpeed)
                {
                    _swimUntil = Time.unscaledTime + 0.45f;
                    Strokes++;
                }
            }

            Last = $"state='{state}' up={Up} down={Down} swim={SwimForward} pulls={Pulls} strokes={Strokes}";
        }

        /// <summary>
        /// A grab within reach of a rope or a ladder starts the motion toward it. Only
        /// from the ground — not while climbing or swimming.
        /// </summary>
        private static void TryGetOn(Vector3 hand, string state)
        {
            // Getting on is tried only when State() is empty, meaning neither climbing nor
            // swimming.
            if (state != "") return;
            if (Time.unscaledTime >= _nextRopeSearch)
            {
                // A fresh search of the scene is made at most every 2 seconds. A failed search
                // leaves an empty array, so nothing is grabbed.
                _nextRopeSearch = Time.unscaledTime + 2f;
                try { _ropes = UnityEngine.Object.FindObjectsOfType<activateClimb>(); } catch { _ropes = new activateClimb[0]; }
                try { _ladders = UnityEngine.Object.FindObjectsOfType<Construction.ClimbableLadder>(); } catch { _ladders = new Construction.ClimbableLadder[0]; }
            }

            foreach (activateClimb rope in _ropes)
            {
                if (rope == null || !rope.isActiveAndEnabled) continue;
                // Ropes are matched by their transform position within 0.35, and they are tried
                // before ladders.
                if (Vector3.Distance(rope.transform.position, hand) >= Settings.GrabOnReach) continue;
                // WorldGrab presses interact for a moment, which starts the rope climb.
                WorldGrab.InteractUntil = Time.unscaledTime + 0.15f;
                Last = "grabbed a rope";
                return;
            }

            foreach (Construction.ClimbableLadder ladder in _ladders)
            {
                if (ladder == null || !ladder.isActiveAndEnabled) continue;
                Collider c = ladder.GetComponent<Collider>();
                // A ladder is measured to the nearest point on its collider, or to its transform
                // when it has none.
                float d = Vector3.Distance(c != null ? c.ClosestPoint(hand) : ladder.transform.position, hand);
                if (d >= 0.21000001f) continue;
                // A grab reaching for a ladder is an up.
                _upUntil = Time.unscaledTime + 0.4f;
                // This window is 0.4 s, longer than a pull's 0.15 s, so a single grab carries the
                // player onto the ladder.
                Last = "grabbed a ladder";
                return;
            }
        }
    }
}
