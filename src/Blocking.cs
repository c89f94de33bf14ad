/*
 * Turns a still, level right-hand hold of a melee weapon into a debounced guard flag. Update runs
 * each frame: it needs block mode on, a melee weapon held, no menu cursor and InPose true. InPose
 * takes the fist from BuildAim.RightFist and tests the handle's angle against the flattened view
 * and the hand's place in an eye frame. Init must run first, since both methods use the stored
 * session and rig.
 */
using UnityEngine;

namespace SonsVR;

/// <summary>
/// Guarding by holding the melee weapon across the body. Only works with a melee weapon out.
/// </summary>
internal static class Blocking
{
    private static VRSession _vr;
    private static VRRig _rig;

    public static bool Active { get; private set; }

    /// <summary>
    /// Both limits bound a component of the handle's unit up axis, so 0.45 keeps it within about 27
    /// degrees of level.
    /// </summary>
    private const float MaxHandleTilt = 0.45f;
    private const float MaxAlongView = 0.5f;
    private const float MaxSpeed = 1.2f;

    public static void Init(VRSession vr, VRRig rig)
    {
        _vr = vr;
        _rig = rig;
    }

    public static bool PhysicalWithMelee =>
        Settings.BlockMode == "Hold weapon across" && PhysicalMelee.HoldingMelee;

    /// <summary>
    /// A value of -1 means no timer is running.
    /// </summary>
    private static float _inPoseSince = -1f, _outSince = -1f;

    public static void Update()
    {
        bool want = PhysicalWithMelee && !SonsVRMod.MenuCursor && InPose();
        float now = Time.unscaledTime;
        if (want)
        {
            _outSince = -1f;
            if (_inPoseSince < 0f) _inPoseSince = now;
            // Entering the pose at 2.00 s sets Active on the first frame after 2.10 s.
            if (!Active && now - _inPoseSince > 0.1f)
            {
                Active = true;
                Buzz(500);
            }
        }
        else
        {
            _inPoseSince = -1f;
            if (Active)
            {
                if (_outSince < 0f) _outSince = now;
                // A drop from the pose shorter than 0.15 s keeps the guard up.
                if (now - _outSince > 0.15f) Active = false;
            }
        }
    }

    /// <summary>The last pose reading, for the debug line.</summary>
    public static string Pose = "-";

    // Handle across the body, held still, roughly between the chest and the face in front of the eyes.
    private static bool InPose()
    {
        var c = _vr.GetController(Valve.VR.ETrackedControllerRole.RightHand);
        // A swing passing through the pose is not a guard.
        if (!c.PoseValid || PhysicalMelee.Swinging || !BuildAim.RightFist(out var hand, out var fist))
        {
            Pose = "no hand";
            return false;
        }
        if (c.Velocity.magnitude > MaxSpeed) { Pose = "moving"; return false; }

        var headRot = _rig.HeadWorldRotation;
        var eye = _rig.BodyPosition + _rig.BodyRotation * _rig.HeadLocalPosition;
        var handleUp = fist * Vector3.up;
        var forward = headRot * Vector3.forward;
        // The view is flattened, so looking up or down does not tilt the eye frame.
        forward.y = 0; forward.Normalize();
        var toEyeFrame = Quaternion.Inverse(Quaternion.LookRotation(forward, Vector3.up));
        // Dividing by the world scale lets the fixed distance limits below hold at any scale.
        Vector3 local = toEyeFrame * (hand - eye) / VRRig.WorldScaleNow;

        float tilt = Mathf.Abs(handleUp.y);
        float along = Mathf.Abs(Vector3.Dot(handleUp, forward));
        Pose = $"tilt={tilt:0.00} along={along:0.00} hand(eye frame)={local}";
        return tilt < MaxHandleTilt
            && along < MaxAlongView
            && local.z > 0.1f && local.z < 0.65f
            && local.y > -0.45f && local.y < 0.25f;
    }

    private static void Buzz(ushort us)
    {
        try { _vr.Haptic(Valve.VR.ETrackedControllerRole.RightHand, us); } catch { }
    }

    public static string Describe() =>
        $"block: active={Active} melee={PhysicalMelee.HoldingMelee} mode={Settings.BlockMode} pose {Pose}";
}
