using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using Valve.VR;

namespace SonsVR;

/// <summary>
/// The SteamVR session: a scene application that reads the head and controller poses once per
/// frame, submits both eye textures and sends haptic pulses. Poses are in the seated tracking
/// space, converted to the engine's axes (x right, y up, z forward, metres).
/// Without SteamVR (the test harness's noheadset/background flags) the session is Simulated.
/// </summary>
public class VRSession
{
    public struct Controller
    {
        public bool Connected;
        public bool PoseValid;
        public uint Index;
        public Vector3 Position;
        public Quaternion Rotation;
        // One bit per EVRButtonId, as OpenVR's ulButtonPressed.
        public ulong Buttons;
        public Vector2 Stick;
        public float Trigger;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;

        public bool Pressed(EVRButtonId b) => (Buttons & (1ul << (int)b)) != 0ul;
    }

    // A simulated session has no SteamVR to ask, so it uses a fixed panel, eye spacing and field of view.
    private const uint SimWidth = 1440, SimHeight = 1600;
    private const float SimIpd = 0.064f, SimTanOuter = 1.39f, SimTanInner = 1.25f, SimTanUp = 1.47f, SimTanDown = 1.46f;
    private static readonly uint ControllerStateSize = (uint)Marshal.SizeOf<VRControllerState_t>();

    /// <summary>Milliseconds the last WaitGetPoses blocked for the compositor.</summary>
    public static double LastWaitMs { get; private set; }
    // Frames are submitted directly from the main thread; nothing goes through a render thread.
    public static string ThreadingMode => "direct";
    public static int RenderThreadSubmits => 0;
    public static int SubmitWaitTimeouts => 0;

    private CVRSystem _system;
    private CVRCompositor _compositor;
    private readonly TrackedDevicePose_t[] _poses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
    private readonly TrackedDevicePose_t[] _gamePoses = new TrackedDevicePose_t[0];
    private EVRCompositorError _lastSubmitError;

    public uint EyeWidth { get; private set; }
    public uint EyeHeight { get; private set; }
    public bool Simulated { get; private set; }
    public bool RenderThreaded => false;

    public bool HeadValid { get; private set; }
    public Vector3 HeadPosition { get; private set; }
    public Quaternion HeadRotation { get; private set; } = Quaternion.identity;
    /// <summary>Height of the seated tracking origin above the floor; NaN when unknown.</summary>
    public float SeatedOriginHeight { get; private set; } = float.NaN;

    public bool Init()
    {
        uint w = SimWidth, h = SimHeight;
        if (TestHarness.NoHeadsetRequested)
        {
            Simulated = true;
            VRLog.Msg("No headset requested: simulated session without SteamVR.");
        }
        else
        {
            EVRInitError err = EVRInitError.None;
            _system = OpenVR.Init(ref err, EVRApplicationType.VRApplication_Scene);
            if (err != EVRInitError.None || _system == null)
            {
                VRLog.Error($"OpenVR init failed: {err}. Is SteamVR running with the headset connected?");
                _system = null;
                return false;
            }
            _compositor = OpenVR.Compositor;
            if (_compositor == null)
            {
                VRLog.Error("SteamVR compositor is not available.");
                Shutdown();
                return false;
            }
            // Seated space keeps the head near the origin; SeatedOriginHeight relates it to the floor.
            _compositor.SetTrackingSpace(ETrackingUniverseOrigin.TrackingUniverseSeated);
            _system.GetRecommendedRenderTargetSize(ref w, ref h);
        }
        float scale = Settings.RenderScale;
        EyeWidth = (uint)Mathf.Max(16, Mathf.RoundToInt(w * scale));
        EyeHeight = (uint)Mathf.Max(16, Mathf.RoundToInt(h * scale));
        return true;
    }

    public void WaitGetPoses()
    {
        LastWaitMs = 0;
        if (_compositor != null)
        {
            long start = Stopwatch.GetTimestamp();
            EVRCompositorError err = _compositor.WaitGetPoses(_poses, _gamePoses);
            LastWaitMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            TrackedDevicePose_t hmd = _poses[OpenVR.k_unTrackedDeviceIndex_Hmd];
            HeadValid = err == EVRCompositorError.None && hmd.bPoseIsValid;
            if (HeadValid)
            {
                HeadPosition = ToPosition(hmd.mDeviceToAbsoluteTracking);
                HeadRotation = ToRotation(hmd.mDeviceToAbsoluteTracking);
            }
            HmdMatrix34_t zero = _system.GetSeatedZeroPoseToStandingAbsoluteTrackingPose();
            // An all-zero rotation means SteamVR knows no standing space to place the seated origin in.
            SeatedOriginHeight = zero.m0 == 0f && zero.m5 == 0f && zero.m10 == 0f ? float.NaN : zero.m7;
        }
        if (Simulated || TestHarness.ForceFakeHead)
        {
            // SimHeadY moves the head up or down from the origin; pitch and yaw are in degrees.
            HeadValid = true;
            HeadPosition = new Vector3(0f, TestHarness.SimHeadY, 0f);
            HeadRotation = Quaternion.Euler(TestHarness.SimHeadPitch, TestHarness.SimHeadYaw, 0f);
        }
    }

    /// <summary>The eye's position relative to the head, in head space.</summary>
    public Vector3 EyeOffset(EVREye eye)
    {
        if (_system == null) return new Vector3(eye == EVREye.Eye_Left ? -SimIpd / 2f : SimIpd / 2f, 0f, 0f);
        return ToPosition(_system.GetEyeToHeadTransform(eye));
    }

    /// <summary>The eye's projection as an engine camera matrix (OpenGL style, view looking down -z).</summary>
    public Matrix4x4 Projection(EVREye eye, float near, float far)
    {
        bool left = eye == EVREye.Eye_Left;
        float l = left ? -SimTanOuter : -SimTanInner, r = left ? SimTanInner : SimTanOuter, t = -SimTanUp, b = SimTanDown;
        _system?.GetProjectionRaw(eye, ref l, ref r, ref t, ref b);
        // OpenVR counts top and bottom downwards (top = -tan(up)); the view space has y up.
        float up = -t, down = -b;
        var m = new Matrix4x4();
        m.m00 = 2f / (r - l);
        m.m02 = (r + l) / (r - l);
        m.m11 = 2f / (up - down);
        m.m12 = (up + down) / (up - down);
        m.m22 = -(far + near) / (far - near);
        m.m23 = -2f * far * near / (far - near);
        m.m32 = -1f;
        return m;
    }

    public void SubmitEyes(RenderTexture left, RenderTexture right)
    {
        if (_compositor == null) return;
        // The engine's render textures are upside down for the compositor, so the bounds flip v.
        var bounds = Settings.FlipVertical
            ? new VRTextureBounds_t { uMin = 0f, vMin = 1f, uMax = 1f, vMax = 0f }
            : new VRTextureBounds_t { uMin = 0f, vMin = 0f, uMax = 1f, vMax = 1f };
        Submit(EVREye.Eye_Left, left, ref bounds);
        Submit(EVREye.Eye_Right, right, ref bounds);
    }

    private void Submit(EVREye eye, RenderTexture rt, ref VRTextureBounds_t bounds)
    {
        var tex = new Texture_t { handle = rt.GetNativeTexturePtr(), eType = ETextureType.DirectX, eColorSpace = EColorSpace.Auto };
        EVRCompositorError err = _compositor.Submit(eye, ref tex, ref bounds, EVRSubmitFlags.Submit_Default);
        // Logged when the result changes, not every frame.
        if (err != _lastSubmitError && err != EVRCompositorError.None) VRLog.Error($"Submit {eye} failed: {err}");
        _lastSubmitError = err;
    }

    public Controller GetController(ETrackedControllerRole role)
    {
        // The harness's fake hands are already the mod's hands, so left-handed mode does not swap them.
        if (TestHarness.TryGetFakeController(role, out Controller fake)) return fake;
        role = Physical(role);
        if (Simulated)
        {
            // Both controllers at rest in front of the hips.
            return new Controller
            {
                Connected = true, PoseValid = true, Index = OpenVR.k_unTrackedDeviceIndexInvalid,
                Position = new Vector3(role == ETrackedControllerRole.LeftHand ? -0.2f : 0.2f, -0.65f, 0.3f),
                Rotation = Quaternion.identity,
            };
        }
        if (_system == null) return new Controller { Index = OpenVR.k_unTrackedDeviceIndexInvalid, Rotation = Quaternion.identity };
        uint i = _system.GetTrackedDeviceIndexForControllerRole(role);
        if (i >= OpenVR.k_unMaxTrackedDeviceCount) return new Controller { Index = i, Rotation = Quaternion.identity };
        var state = new VRControllerState_t();
        _system.GetControllerState(i, ref state, ControllerStateSize);
        TrackedDevicePose_t pose = _poses[i];
        return new Controller
        {
            Connected = pose.bDeviceIsConnected,
            PoseValid = pose.bPoseIsValid,
            Index = i,
            Position = ToPosition(pose.mDeviceToAbsoluteTracking),
            Rotation = ToRotation(pose.mDeviceToAbsoluteTracking),
            Buttons = state.ulButtonPressed,
            Stick = new Vector2(state.rAxis0.x, state.rAxis0.y),
            Trigger = state.rAxis1.x,
            Velocity = new Vector3(pose.vVelocity.v0, pose.vVelocity.v1, -pose.vVelocity.v2),
            // An angular velocity is an axial vector: the z mirror negates x and y instead.
            AngularVelocity = new Vector3(-pose.vAngularVelocity.v0, -pose.vAngularVelocity.v1, pose.vAngularVelocity.v2),
        };
    }

    public void Haptic(ETrackedControllerRole role, ushort microseconds)
    {
        if (_system == null) return;
        uint i = _system.GetTrackedDeviceIndexForControllerRole(Physical(role));
        if (i < OpenVR.k_unMaxTrackedDeviceCount) _system.TriggerHapticPulse(i, 0, microseconds);
    }

    public void Shutdown()
    {
        if (_system == null) return;
        _system = null;
        _compositor = null;
        HeadValid = false;
        OpenVR.Shutdown();
    }

    // Left-handed mode swaps which physical controller serves each hand.
    private static ETrackedControllerRole Physical(ETrackedControllerRole role) =>
        !Settings.LeftHanded ? role
        : role == ETrackedControllerRole.LeftHand ? ETrackedControllerRole.RightHand
        : role == ETrackedControllerRole.RightHand ? ETrackedControllerRole.LeftHand : role;

    // OpenVR is right-handed with -z forward, the engine left-handed with +z forward. Mirroring z
    // turns a position (x, y, z) into (x, y, -z) and a rotation quaternion (x, y, z, w) into (-x, -y, z, w).
    private static Vector3 ToPosition(HmdMatrix34_t m) => new Vector3(m.m3, m.m7, -m.m11);

    private static Quaternion ToRotation(HmdMatrix34_t m)
    {
        float w = MathF.Sqrt(MathF.Max(0f, 1f + m.m0 + m.m5 + m.m10)) * 0.5f;
        float x = MathF.Sqrt(MathF.Max(0f, 1f + m.m0 - m.m5 - m.m10)) * 0.5f;
        float y = MathF.Sqrt(MathF.Max(0f, 1f - m.m0 + m.m5 - m.m10)) * 0.5f;
        float z = MathF.Sqrt(MathF.Max(0f, 1f - m.m0 - m.m5 + m.m10)) * 0.5f;
        x = MathF.CopySign(x, m.m9 - m.m6);
        y = MathF.CopySign(y, m.m2 - m.m8);
        z = MathF.CopySign(z, m.m4 - m.m1);
        return new Quaternion(-x, -y, z, w);
    }
}
