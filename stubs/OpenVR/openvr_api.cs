// Stand-in for the SteamVR C# binding (Valve.VR, openvr_api.cs): the members SonsVR calls, answered by SimulatedHeadset.
using System;

namespace Valve.VR
{
    public enum EVREye { Eye_Left = 0, Eye_Right = 1 }
    public enum ETrackedControllerRole { Invalid = 0, LeftHand = 1, RightHand = 2, OptOut = 3, Treadmill = 4, Stylus = 5, Max = 5 }
    public enum ETrackingUniverseOrigin { TrackingUniverseSeated = 0, TrackingUniverseStanding = 1, TrackingUniverseRawAndUncalibrated = 2 }
    public enum ETrackingResult { Uninitialized = 1, Calibrating_InProgress = 100, Calibrating_OutOfRange = 101, Running_OK = 200, Running_OutOfRange = 201, Fallback_RotationOnly = 300 }
    public enum EVRApplicationType { VRApplication_Other = 0, VRApplication_Scene = 1, VRApplication_Overlay = 2, VRApplication_Background = 3, VRApplication_Utility = 4 }
    public enum EVRInitError { None = 0, Unknown = 1, Init_InstallationNotFound = 100, Init_HmdNotFound = 108, Init_NotInitialized = 109, Init_HmdNotFoundPresenceFailed = 126 }
    public enum EVRCompositorError { None = 0, RequestFailed = 1, IncompatibleVersion = 100, DoNotHaveFocus = 101, InvalidTexture = 102, IsNotSceneApplication = 103, IndexOutOfRange = 107, AlreadySubmitted = 108, InvalidBounds = 109 }
    public enum ETextureType { Invalid = -1, DirectX = 0, OpenGL = 1, Vulkan = 2, IOSurface = 3, DirectX12 = 4, DXGISharedHandle = 5, Metal = 6 }
    public enum EColorSpace { Auto = 0, Gamma = 1, Linear = 2 }
    [Flags] public enum EVRSubmitFlags { Submit_Default = 0, Submit_LensDistortionAlreadyApplied = 1, Submit_GlRenderBuffer = 2, Submit_Reserved = 4, Submit_TextureWithPose = 8, Submit_TextureWithDepth = 16 }
    public enum EVRButtonId
    {
        k_EButton_System = 0, k_EButton_ApplicationMenu = 1, k_EButton_Grip = 2, k_EButton_DPad_Left = 3, k_EButton_DPad_Up = 4,
        k_EButton_DPad_Right = 5, k_EButton_DPad_Down = 6, k_EButton_A = 7, k_EButton_ProximitySensor = 31,
        k_EButton_Axis0 = 32, k_EButton_Axis1 = 33, k_EButton_Axis2 = 34, k_EButton_Axis3 = 35, k_EButton_Axis4 = 36,
        k_EButton_SteamVR_Touchpad = 32, k_EButton_SteamVR_Trigger = 33, k_EButton_Dashboard_Back = 2,
        k_EButton_IndexController_A = 2, k_EButton_IndexController_B = 1, k_EButton_IndexController_JoyStick = 35, k_EButton_Max = 64,
    }

    // Row-major 3x4: m0 m1 m2 m3 / m4 m5 m6 m7 / m8 m9 m10 m11 (translation in m3, m7, m11).
    public struct HmdMatrix34_t { public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11; }
    public struct HmdMatrix44_t { public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11, m12, m13, m14, m15; }
    public struct HmdVector3_t { public float v0, v1, v2; }
    public struct TrackedDevicePose_t
    {
        public HmdMatrix34_t mDeviceToAbsoluteTracking;
        public HmdVector3_t vVelocity;
        public HmdVector3_t vAngularVelocity;
        public ETrackingResult eTrackingResult;
        public bool bPoseIsValid;
        public bool bDeviceIsConnected;
    }
    public struct VRControllerAxis_t { public float x, y; }
    public struct VRControllerState_t
    {
        public uint unPacketNum;
        public ulong ulButtonPressed, ulButtonTouched;
        public VRControllerAxis_t rAxis0, rAxis1, rAxis2, rAxis3, rAxis4;
    }
    public struct Texture_t { public IntPtr handle; public ETextureType eType; public EColorSpace eColorSpace; }
    public struct VRTextureBounds_t { public float uMin, vMin, uMax, vMax; }

    public class OpenVR
    {
        public const uint k_unMaxTrackedDeviceCount = 64;
        public const uint k_unTrackedDeviceIndex_Hmd = 0;
        public const uint k_unTrackedDeviceIndexInvalid = 4294967295;

        private static readonly CVRSystem _system = new CVRSystem();
        private static readonly CVRCompositor _compositor = new CVRCompositor();

        public static CVRSystem System => SimulatedHeadset.Initialized ? _system : null;
        public static CVRCompositor Compositor => SimulatedHeadset.Initialized ? _compositor : null;

        /// <summary>
        /// Only whether a headset is present decides the result here: eApplicationType and
        /// pchStartupInfo are ignored, and every successful call resets the tracking space to
        /// standing, whereas the SteamVR binding hands both arguments on to the runtime.
        /// </summary>
        public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType = EVRApplicationType.VRApplication_Scene, string pchStartupInfo = "")
        {
            if (!SimulatedHeadset.Present) { peError = EVRInitError.Init_HmdNotFound; return null; }
            peError = EVRInitError.None;
            SimulatedHeadset.Initialized = true;
            SimulatedHeadset.TrackingSpace = ETrackingUniverseOrigin.TrackingUniverseStanding;
            return _system;
        }

        public static void Shutdown() => SimulatedHeadset.Initialized = false;
    }

    public class CVRSystem
    {
        internal CVRSystem() { }

        public void GetRecommendedRenderTargetSize(ref uint pnWidth, ref uint pnHeight)
        {
            pnWidth = SimulatedHeadset.RecommendedWidth;
            pnHeight = SimulatedHeadset.RecommendedHeight;
        }

        // Each eye sits half the IPD to its side of the head, looking the head's way.
        public HmdMatrix34_t GetEyeToHeadTransform(EVREye eEye) =>
            new HmdMatrix34_t { m0 = 1f, m5 = 1f, m10 = 1f, m3 = (eEye == EVREye.Eye_Left ? -0.5f : 0.5f) * SimulatedHeadset.Ipd };

        // Tangents of the half-angles; the right eye mirrors the left one horizontally.
        public void GetProjectionRaw(EVREye eEye, ref float pfLeft, ref float pfRight, ref float pfTop, ref float pfBottom)
        {
            bool left = eEye == EVREye.Eye_Left;
            pfLeft = left ? SimulatedHeadset.TanLeft : -SimulatedHeadset.TanRight;
            pfRight = left ? SimulatedHeadset.TanRight : -SimulatedHeadset.TanLeft;
            pfTop = SimulatedHeadset.TanTop;
            pfBottom = SimulatedHeadset.TanBottom;
        }

        public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole unDeviceType)
        {
            uint i = unDeviceType switch
            {
                ETrackedControllerRole.LeftHand => SimulatedHeadset.LeftController,
                ETrackedControllerRole.RightHand => SimulatedHeadset.RightController,
                _ => OpenVR.k_unTrackedDeviceIndexInvalid,
            };
            return i != OpenVR.k_unTrackedDeviceIndexInvalid && SimulatedHeadset.Poses[i].bDeviceIsConnected ? i : OpenVR.k_unTrackedDeviceIndexInvalid;
        }

        /// <summary>
        /// unControllerStateSize is never checked here; a connected device below the device count
        /// gets a copy of its SimulatedHeadset.States entry, and any other index gives false.
        /// </summary>
        public bool GetControllerState(uint unControllerDeviceIndex, ref VRControllerState_t pControllerState, uint unControllerStateSize)
        {
            if (unControllerDeviceIndex >= OpenVR.k_unMaxTrackedDeviceCount || !SimulatedHeadset.Poses[unControllerDeviceIndex].bDeviceIsConnected)
                return false;
            pControllerState = SimulatedHeadset.States[unControllerDeviceIndex];
            return true;
        }

        /// <summary>
        /// No device vibrates in this stub: the pulse is only appended to SimulatedHeadset.Haptics,
        /// with the role found by matching the index against the two simulated controllers, and
        /// unAxisId is dropped.
        /// </summary>
        public void TriggerHapticPulse(uint unControllerDeviceIndex, uint unAxisId, ushort usDurationMicroSec)
        {
            ETrackedControllerRole role = unControllerDeviceIndex == SimulatedHeadset.LeftController ? ETrackedControllerRole.LeftHand
                : unControllerDeviceIndex == SimulatedHeadset.RightController ? ETrackedControllerRole.RightHand : ETrackedControllerRole.Invalid;
            SimulatedHeadset.Haptics.Add((role, unControllerDeviceIndex, usDurationMicroSec));
        }

        public HmdMatrix34_t GetSeatedZeroPoseToStandingAbsoluteTrackingPose() => SimulatedHeadset.SeatedZeroPose;
    }

    public class CVRCompositor
    {
        internal CVRCompositor() { }

        public void SetTrackingSpace(ETrackingUniverseOrigin eOrigin) => SimulatedHeadset.TrackingSpace = eOrigin;
        public ETrackingUniverseOrigin GetTrackingSpace() => SimulatedHeadset.TrackingSpace;

        // Does not block: the simulated display has no vsync to wait for.
        public EVRCompositorError WaitGetPoses(TrackedDevicePose_t[] pRenderPoseArray, TrackedDevicePose_t[] pGamePoseArray)
        {
            if (!SimulatedHeadset.Initialized) return EVRCompositorError.RequestFailed;
            for (uint i = 0; i < pRenderPoseArray.Length; i++) pRenderPoseArray[i] = SimulatedHeadset.PoseInTrackingSpace(i);
            for (uint i = 0; i < pGamePoseArray.Length; i++) pGamePoseArray[i] = SimulatedHeadset.PoseInTrackingSpace(i);
            return EVRCompositorError.None;
        }

        /// <summary>
        /// Nothing reaches a display: apart from the zero-handle check, nSubmitFlags, the texture
        /// type and the colour space are ignored, and each eye only keeps a submit count, its last
        /// bounds and its last handle.
        /// </summary>
        public EVRCompositorError Submit(EVREye eEye, ref Texture_t pTexture, ref VRTextureBounds_t pBounds, EVRSubmitFlags nSubmitFlags)
        {
            if (!SimulatedHeadset.Initialized) return EVRCompositorError.RequestFailed;
            if (pTexture.handle == IntPtr.Zero) return EVRCompositorError.InvalidTexture;
            int e = (int)eEye;
            SimulatedHeadset.FramesSubmitted[e]++;
            SimulatedHeadset.LastBounds[e] = pBounds;
            SimulatedHeadset.LastTexture[e] = pTexture.handle;
            return EVRCompositorError.None;
        }
    }
}
