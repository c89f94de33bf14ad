// Stand-in for a SteamVR headset with two controllers (stand-in only: the state the Valve.VR binding stand-in answers from).
using System;
using System.Collections.Generic;

namespace Valve.VR
{
    /// <summary>
    /// Device state in OpenVR's axes (right-handed, y up, -z forward, metres). Poses are kept in the
    /// standing universe (origin on the floor); tests may change any field.
    /// </summary>
    public static class SimulatedHeadset
    {
        public const uint LeftController = 1, RightController = 2;

        // False: OpenVR.Init fails with Init_HmdNotFound, as with no headset attached.
        public static bool Present;
        public static uint RecommendedWidth, RecommendedHeight;
        public static float Ipd;
        // Raw projection tangents of the left eye; the right eye mirrors left and right.
        public static float TanLeft, TanRight, TanTop, TanBottom;
        // The seated origin in the standing universe; a pure translation here (no yaw).
        public static HmdMatrix34_t SeatedZeroPose;
        public static readonly TrackedDevicePose_t[] Poses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
        public static readonly VRControllerState_t[] States = new VRControllerState_t[OpenVR.k_unMaxTrackedDeviceCount];

        // Indexed by EVREye.
        public static readonly int[] FramesSubmitted = new int[2];
        public static readonly VRTextureBounds_t[] LastBounds = new VRTextureBounds_t[2];
        public static readonly IntPtr[] LastTexture = new IntPtr[2];
        public static readonly List<(ETrackedControllerRole Role, uint Device, ushort Microseconds)> Haptics = new();

        public static bool Initialized { get; internal set; }
        public static ETrackingUniverseOrigin TrackingSpace { get; internal set; }

        static SimulatedHeadset() => Reset();

        /// <summary>The resting headset: head standing 1.65 m up looking ahead, both controllers at rest
        /// in front of the hips, nothing pressed, nothing submitted.</summary>
        public static void Reset()
        {
            Present = true;
            Initialized = false;
            TrackingSpace = ETrackingUniverseOrigin.TrackingUniverseStanding;
            RecommendedWidth = 2016; RecommendedHeight = 2240;
            Ipd = 0.064f;
            TanLeft = -1.39f; TanRight = 1.25f; TanTop = -1.47f; TanBottom = 1.46f;
            Array.Clear(Poses); Array.Clear(States);
            Poses[OpenVR.k_unTrackedDeviceIndex_Hmd] = Pose(0f, 1.65f, 0f);
            Poses[LeftController] = Pose(-0.2f, 1.0f, -0.3f);
            Poses[RightController] = Pose(0.2f, 1.0f, -0.3f);
            SeatedZeroPose = Poses[OpenVR.k_unTrackedDeviceIndex_Hmd].mDeviceToAbsoluteTracking;
            Array.Clear(FramesSubmitted); Array.Clear(LastBounds); Array.Clear(LastTexture);
            Haptics.Clear();
        }

        /// <summary>A connected, tracked device at (x, y, z) with no rotation.</summary>
        public static TrackedDevicePose_t Pose(float x, float y, float z) => new TrackedDevicePose_t
        {
            mDeviceToAbsoluteTracking = new HmdMatrix34_t { m0 = 1f, m5 = 1f, m10 = 1f, m3 = x, m7 = y, m11 = z },
            eTrackingResult = ETrackingResult.Running_OK,
            bPoseIsValid = true,
            bDeviceIsConnected = true,
        };

        internal static TrackedDevicePose_t PoseInTrackingSpace(uint device)
        {
            if (device >= OpenVR.k_unMaxTrackedDeviceCount) return default;
            TrackedDevicePose_t p = Poses[device];
            if (TrackingSpace == ETrackingUniverseOrigin.TrackingUniverseSeated && p.bPoseIsValid)
            {
                p.mDeviceToAbsoluteTracking.m3 -= SeatedZeroPose.m3;
                p.mDeviceToAbsoluteTracking.m7 -= SeatedZeroPose.m7;
                p.mDeviceToAbsoluteTracking.m11 -= SeatedZeroPose.m11;
            }
            return p;
        }
    }
}
