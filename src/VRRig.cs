using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Valve.VR;

namespace SonsVR;

/// <summary>
/// Drives two extra cameras that mirror the game's own camera and render each eye
/// into its own RenderTexture.
/// </summary>
public class VRRig
{
    private readonly VRSession _vr;
    private readonly Eye _left;
    private readonly Eye _right;

    private Camera _gameCam;
    private bool _hasFrame;

    public bool Enabled { get; private set; } = true;

    public static float Scale = 1f;
    // Live world scale for anything currently driving the rig.
    public static float WorldScaleNow => Settings.WorldScale * Scale;

    // Where the game thinks the player's body is and which way it faces —
    // refreshed every frame the rig is active.
    public Vector3 BodyPosition { get; private set; }
    public Quaternion BodyRotation { get; private set; } = Quaternion.identity;
    // The head's pose relative to the body pose.
    public Vector3 HeadLocalPosition { get; private set; }
    public Quaternion HeadLocalRotation { get; private set; } = Quaternion.identity;

    public bool HasFrame => _hasFrame;
    public Quaternion HeadWorldRotation => BodyRotation * HeadLocalRotation;

    public Camera GameCamera => _gameCam;
    public Vector3 CenterPosition => _centerPos;
    public float CenterYaw => _centerYaw;

    private Vector3 _centerPos;
    private float _centerYaw;
    private bool _needsRecenter = true;

    public bool FreezeBody;
    private bool _frozen;
    private Camera _frozenCam;
    private Vector3 _frozenPos;
    private Quaternion _frozenRot;

    private bool _mainPassthrough;
    private Camera _passCam;

    public VRRig(VRSession vr)
    {
        _vr = vr;
        _left = new Eye(EVREye.Eye_Left, vr);
        _right = new Eye(EVREye.Eye_Right, vr);
    }

    /// <summary>
    /// Deferred: the center is taken on the next UpdateRig that has a valid head pose and a camera.
    /// </summary>
    public void Recenter() => _needsRecenter = true;

    /// <summary>Latches the given body pose for the current game camera.</summary>
    public void SetFrozenPose(Vector3 position, Quaternion yaw)
    {
        _frozen = true;
        _frozenCam = _gameCam;
        _frozenPos = position;
        _frozenRot = yaw;
    }

    public void Toggle()
    {
        Enabled = !Enabled;
        _left.SetActive(Enabled);
        _right.SetActive(Enabled);
        VRLog.Msg($"VR {(Enabled ? "on" : "off")}");
    }

    public void UpdateRig()
    {
        // Cleared first so SubmitFrame skips any frame where the eyes were not placed this update.
        _hasFrame = false;
        if (!Enabled || !_vr.HeadValid) return;
        if (!FindGameCamera())
        {
            _left.SetActive(false);
            _right.SetActive(false);
            return;
        }

        if (_needsRecenter)
        {
            _centerPos = _vr.HeadPosition;
            // Only the headset's yaw is stored as center. Pitch and roll stay in headRot, so
            // recentering never levels the view.
            _centerYaw = _vr.HeadRotation.eulerAngles.y;
            _needsRecenter = false;
            VRLog.Msg("Recentered.");
        }

        // Headset motion relative to that center, expressed in the player's yaw.
        Quaternion yawInv = Quaternion.Euler(0f, -_centerYaw, 0f);
        Quaternion headRot = yawInv * _vr.HeadRotation;                   // pure headset rotation delta
        // Head translation is capped at 0.35 tracking units before world scale, so leaning 0.5
        // forward moves the view only 0.35 and the eyes can't drift far from the body.
        Vector3 headDelta = Vector3.ClampMagnitude(
            yawInv * (_vr.HeadPosition - _centerPos), Settings.MaxHeadOffset);

        Transform cam = _gameCam.transform;
        Vector3 bodyPos = cam.position;
        Quaternion yaw = Quaternion.Euler(0f, cam.eulerAngles.y, 0f);

        // Over the main menu, stand the player on the title floor at their own height.
        if (!float.IsNaN(_titleFloorY))
        {
            float seated = _vr.SeatedOriginHeight;
            // NaN means no seated origin is known, so the standing default stands in.
            if (float.IsNaN(seated))
                seated = StandingEyeHeight - _centerPos.y;
            // The sum is the head's height above the floor in tracking units. With no seated
            // origin it is always StandingEyeHeight, e.g. floor 2.0, scale 1 gives a body height
            // of 3.65.
            bodyPos.y = _titleFloorY + (seated + _centerPos.y) * WorldScaleNow;
        }

        if (FreezeBody)
        {
            // Latch the first camera pose as the body pose, and treat any camera
            // change as a fresh latch.
            if (!_frozen || _frozenCam != _gameCam)
            {
                _frozenPos = bodyPos;
                _frozenRot = yaw;
                _frozenCam = _gameCam;
                _frozen = true;
            }
            (bodyPos, yaw) = (_frozenPos, _frozenRot);
        }
        else
        {
            // Dropping the latch here means a SetFrozenPose call made while FreezeBody is off is
            // discarded on the next update.
            _frozen = false;
        }
        Quaternion worldRot = yaw * headRot;
        // The head offset is scaled by world scale and then turned by the body yaw, matching
        // TrackingToWorld.
        Vector3 worldPos = bodyPos + yaw * (headDelta * WorldScaleNow);

        BodyPosition = bodyPos;
        BodyRotation = yaw;
        HeadLocalPosition = headDelta * WorldScaleNow;
        HeadLocalRotation = headRot;

        _left.Place(_gameCam, worldPos, worldRot);
        _right.Place(_gameCam, worldPos, worldRot);
        _hasFrame = true;
    }

    /// <summary>Maps a point from raw tracking coordinates into the game's world space.</summary>
    public Vector3 TrackingToWorld(Vector3 p) =>
        BodyPosition + BodyRotation * (Quaternion.Euler(0f, -_centerYaw, 0f) * (p - _centerPos) * WorldScaleNow);

    public bool MainCameraSkipped => _mainPassthrough;

    /// <summary>
    /// While in VR gameplay the flat camera can be switched to HDRP's fullscreen
    /// passthrough so it skips drawing the world, saving GPU time.
    /// </summary>
    public void SetMainCameraRendering(bool render)
    {
        if (_gameCam == null) return;
        bool passthrough = !render;
        // Returns early only when both the camera and the requested state are unchanged, so a
        // camera switch always re-applies.
        if (_passCam == _gameCam && passthrough == _mainPassthrough) return;
        try
        {
            // If the game switched to a new camera, clean up the old one.
            if (_passCam != null && _passCam != _gameCam && _mainPassthrough)
            {
                var old = _passCam.GetComponent<HDAdditionalCameraData>();
                if (old != null) old.fullscreenPassthrough = false;
            }
            _passCam = _gameCam;
            // Reset before the lookup, so a camera without HDRP data reads as not skipped.
            _mainPassthrough = false;

            var hd = _gameCam.GetComponent<HDAdditionalCameraData>();
            if (hd == null) return;
            hd.fullscreenPassthrough = passthrough;
            _mainPassthrough = passthrough;
            VRLog.Msg(passthrough
                ? "Desktop camera paused while in VR gameplay (saves GPU)."
                : "Desktop camera rendering.");
        }
        catch (Exception e)
        {
            VRLog.Error($"Desktop camera switch failed: {e.Message}");
        }
    }

    /// <summary>Diagnostic/benchmark lever: change individual HDRP frame-setting
    /// features (or lodBias/maxLod) on BOTH eye cameras at once. Returns a confirmation message.</summary>
    public string SetEyeFrameSetting(string name, string value)
    {
        // The left eye is changed before the right is checked, so a failure on the right returns
        // with the left already altered.
        foreach (var eye in new[] { _left, _right })
        {
            var hd = eye?.Camera != null ? eye.Camera.GetComponent<HDAdditionalCameraData>() : null;
            if (hd == null) return "no eye camera data";
            hd.customRenderingSettings = true;
            // The mask and frame settings are modified as copies and only take effect when written
            // back at the end of the loop.
            var overrideMask = hd.renderingPathCustomFrameSettingsOverrideMask;
            var bits = overrideMask.mask;
            var fs = hd.m_RenderingPathCustomFrameSettings;
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            if (name == "lodbias")
            {
                fs.lodBiasMode = LODBiasMode.OverrideQualitySettings;
                // Invariant culture makes "0.5" parse the same in every locale. Malformed text
                // throws out of this method.
                fs.lodBias = float.Parse(value, invariant);
                bits[(uint)FrameSettingsField.LODBiasMode] = true;
                bits[(uint)FrameSettingsField.LODBias] = true;
            }
            else if (name == "maxlod")
            {
                fs.maximumLODLevelMode = MaximumLODLevelMode.OverrideQualitySettings;
                fs.maximumLODLevel = int.Parse(value, invariant);
                bits[(uint)FrameSettingsField.MaximumLODLevelMode] = true;
                bits[(uint)FrameSettingsField.MaximumLODLevel] = true;
            }
            else if (Enum.TryParse(name, true, out FrameSettingsField field))
            {
                bits[(uint)field] = true;
                // Any value other than "on" turns the feature off.
                fs.SetEnabled(field, value == "on");
            }
            else return $"unknown frame setting {name}";
            overrideMask.mask = bits;
            hd.renderingPathCustomFrameSettingsOverrideMask = overrideMask;
            hd.m_RenderingPathCustomFrameSettings = fs;
        }
        return $"eyes: {name} = {value}";
    }

    public string DescribeEyeFrameSettings()
    {
        if (_left?.Camera == null) return "no eye camera";
        // Reads HDRP's resolved per-camera settings, which include the override mask applied
        // above.
        var eyeHdrp = HDCamera.GetOrCreate(_left.Camera);
        var fs = eyeHdrp.frameSettings;
        var enabled = new List<string>();
        foreach (FrameSettingsField field in Enum.GetValues(typeof(FrameSettingsField)))
        {
            // Negative enum values are skipped, and a field that throws is left out instead of
            // ending the listing.
            try { if ((int)field >= 0 && fs.IsEnabled(field)) enabled.Add(field.ToString()); } catch { }
        }
        var hd = _left.Camera.GetComponent<HDAdditionalCameraData>();
        string hdInfo = hd == null ? "no data"
            : $"custom={hd.customRenderingSettings} mask[SSR]={hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.SSR]} value[SSR]={hd.m_RenderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.SSR)} mask[Shadow]={hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.ShadowMaps]} value[Shadow]={hd.m_RenderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.ShadowMaps)}";
        return $"{hdInfo} | eye frame settings on ({enabled.Count}): {string.Join(" ", enabled)} | lodBias {fs.GetResolvedLODBias(HDRenderPipeline.currentAsset):0.00} maxLod {fs.GetResolvedMaximumLODLevel(HDRenderPipeline.currentAsset)} | quality lodBias {QualitySettings.lodBias:0.00} shadowDist {QualitySettings.shadowDistance:0} level {QualitySettings.GetQualityLevel()}";
    }

    /// <summary>Left eye RenderTexture.</summary>
    public RenderTexture LeftEyeTexture => _left?.Texture;

    /// <summary>The culling mask of the left eye camera.</summary>
    public int EyeCullingMask => _left?.Camera != null ? _left.Camera.cullingMask : 0;
    /// <summary>Sets both eye-camera depths at once.</summary>
    public void SetEyeDepth(float d)
    {
        if (_left?.Camera != null) _left.Camera.depth = d;
        if (_right?.Camera != null) _right.Camera.depth = d;
    }

    /// <summary>Maps a point from the game's world space into raw SteamVR tracking
    /// coordinates — the inverse of `TrackingToWorld(Vector3)`.</summary>
    public Vector3 WorldToTracking(Vector3 w) =>
        Quaternion.Euler(0f, _centerYaw, 0f) * (Quaternion.Inverse(BodyRotation) * (w - BodyPosition)) / WorldScaleNow
        + _centerPos;
    public Quaternion TrackingToWorld(Quaternion r) => BodyRotation * Quaternion.Euler(0f, -_centerYaw, 0f) * r;

    /// <summary>`drawOnEye` is invoked once per eye with that eye's rig camera and its RenderTexture
    /// before both eyes are submitted.</summary>
    public void SubmitFrame(Action<Camera, RenderTexture> drawOnEye = null)
    {
        if (!_hasFrame) return;
        if (drawOnEye != null)
        {
            drawOnEye(_left.Camera, _left.Texture);
            drawOnEye(_right.Camera, _right.Texture);
        }
        TestHarness.OnLeftEye(_left.Texture);
        _vr.SubmitEyes(_left.Texture, _right.Texture);
        _hasFrame = false;
    }

    public float TitleFloorY => _titleFloorY;

    // ---- internals -----------------------------------------------------------

    /// <summary>Follows Camera.main; whenever the camera changes, the title floor
    /// and the eye camera settings are refreshed.</summary>
    private bool FindGameCamera()
    {
        // The current camera is kept while it is active, so the title floor and eye settings are
        // refreshed only when it changes.
        if (_gameCam != null && _gameCam.isActiveAndEnabled) return true;

        _gameCam = Camera.main;
        if (_gameCam == null) return false;

        VRLog.Msg($"Following game camera: {_gameCam.name}");
        _titleFloorY = FindTitleFloor();
        _left.CopySettings(_gameCam);
        _right.CopySettings(_gameCam);
        _left.SetActive(Enabled);
        _right.SetActive(Enabled);
        return true;
    }

    private float _titleFloorY = float.NaN;

    // Player eye height used over the title-screen floor when no seated height is known.
    private const float StandingEyeHeight = 1.65f;

    private float FindTitleFloor()
    {
        try
        {
            // Outside the title scene NaN is returned, which turns off the title-floor branch in
            // UpdateRig.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "SonsTitleScene") return float.NaN;
            // Stand on the fake-water plane when present.
            var water = GameObject.Find("FakeWater");
            // With no water plane, the floor is placed 0.03 below the game camera.
            float y = water != null ? water.transform.position.y : _gameCam.transform.position.y - 0.03f;
            VRLog.Msg($"Title screen: standing you on the water (floor at {y:0.00}).");
            return y;
        }
        catch { return float.NaN; }
    }

    private class Eye
    {
        private readonly EVREye _eye;
        private readonly VRSession _vr;
        private readonly GameObject _go;
        private readonly Camera _cam;

        public RenderTexture Texture { get; }
        public Camera Camera => _cam;

        private float _lastNear = -1f, _lastFar = -1f;

        public Eye(EVREye eye, VRSession vr)
        {
            _eye = eye;
            _vr = vr;

            // The textures are sized once from the headset's eye size and have a 24-bit depth
            // buffer.
            Texture = new RenderTexture((int)vr.EyeWidth, (int)vr.EyeHeight, 24, RenderTextureFormat.ARGB32)
            {
                name = $"SonsVR_{eye}",
                // MSAA would eat VRAM fast; tune later if the image looks aliased.
                antiAliasing = 1,
            };
            Texture.Create();

            _go = new GameObject($"SonsVR_{eye}");
            // The eye objects outlive scene loads and stay out of the hierarchy and saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.hideFlags = HideFlags.HideAndDontSave;
            _cam = _go.AddComponent<Camera>();
            _cam.targetTexture = Texture;
            // Each eye renders as an ordinary mono camera into its own texture.
            _cam.stereoTargetEye = StereoTargetEyeMask.None;
            _cam.eventMask = 0;                          // never intercepts the game's own pointer events
            // Eyes stay off until the rig finds a game camera and enables them.
            _go.SetActive(false);
        }

        public void SetActive(bool on) => _go.SetActive(on);

        public void CopySettings(Camera src)
        {
            _cam.cullingMask = src.cullingMask;
            _cam.clearFlags = src.clearFlags;
            _cam.backgroundColor = src.backgroundColor;
            _cam.nearClipPlane = src.nearClipPlane;
            _cam.farClipPlane = src.farClipPlane;
            _cam.depth         = src.depth - 1;   // render before the game's camera
            _cam.allowHDR      = src.allowHDR;
            _cam.useOcclusionCulling = src.useOcclusionCulling;

            // Mirror the game's HDRP settings so the eyes get the same frame structure.
            try
            {
                var srcHd = src.GetComponent<HDAdditionalCameraData>();
                if (srcHd != null)
                {
                    var dstHd = _go.GetComponent<HDAdditionalCameraData>();
                    if (dstHd == null) dstHd = _go.AddComponent<HDAdditionalCameraData>();
                    srcHd.CopyTo(dstHd);
                    // CopyTo would carry over a passthrough flag that SetMainCameraRendering may
                    // have set on the game camera, which would blank the eyes.
                    dstHd.fullscreenPassthrough = false;
                    // Dynamic resolution / DLSS would resize the eye RenderTextures
                    // away from the fixed size the headset will sample.
                    dstHd.allowDynamicResolution = false;
                    dstHd.allowDeepLearningSuperSampling = false;
                    dstHd.antialiasing = HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                    DisableFlatScreenEffects(dstHd);
                }
            }
            catch (Exception e)
            {
                VRLog.Error($"Could not copy HDRP camera data: {e.Message}");
            }
            // force Place to rebuild the projection
            _lastNear = _lastFar = -1f;
        }

        /// <summary>Motion blur, depth of field, vignette and friends all render
        /// full-screen for the whole camera and end up on the headset image, so
        /// they are switched off on the eye cameras; lower eye quality also drops
        /// heavier passes.</summary>
        private static void DisableFlatScreenEffects(HDAdditionalCameraData hd)
        {
            try
            {
                var effects = new List<string>();
                if (Settings.VrPostFx)
                    effects.AddRange(new[] { "MotionBlur", "DepthOfField", "ChromaticAberration",
                        "FilmGrain", "LensDistortion", "Vignette", "PaniniProjection" });
                // "High" keeps SSR and contact shadows. "Fast" also drops the heavy lighting
                // passes. Any other value drops only SSR and contact shadows.
                if (Settings.EyeQuality != "High")
                    effects.AddRange(new[] { "SSR", "ContactShadows" });
                if (Settings.EyeQuality == "Fast")
                    effects.AddRange(new[] {
                    "Volumetrics", "VolumetricClouds", "SSAO", "SubsurfaceScattering", "Transmission"
                });
                var eff = effects.ToArray();
                // With nothing to disable, the copied settings are left exactly as the game camera
                // has them.
                if (eff.Length == 0) return;
                hd.customRenderingSettings = true;
                var mask = hd.renderingPathCustomFrameSettingsOverrideMask;
                var bits = mask.mask;
                var fs = hd.m_RenderingPathCustomFrameSettings;
                int n = 0;
                foreach (var name in eff)
                {
                    // Names that are not FrameSettingsField members are skipped. n counts only the
                    // ones applied, while the log lists every name requested.
                    if (!Enum.TryParse(name, out FrameSettingsField field)) continue;
                    bits[(uint)field] = true;
                    fs.SetEnabled(field, false);
                    n++;
                }
                mask.mask = bits;
                hd.renderingPathCustomFrameSettingsOverrideMask = mask;
                hd.m_RenderingPathCustomFrameSettings = fs;
                VRLog.Msg($"Eye cameras: {n} effects off ({string.Join(", ", eff)}), eye quality {Settings.EyeQuality}.");
            }
            catch (Exception e) { VRLog.Error($"Could not adjust eye effects: {e.Message}"); }
        }

        /// <summary>Pose the eye offset from the headset, perspective from the game.</summary>
        public void Place(Camera src, Vector3 headPos, Quaternion headRot)
        {
            Transform t = _go.transform;
            // The eye offset is multiplied by the world scale so eye separation grows and shrinks
            // with the world.
            t.position = headPos + headRot * (_vr.EyeOffset(_eye) * VRRig.WorldScaleNow);
            t.rotation = headRot;

            float near = src.nearClipPlane, far = src.farClipPlane;
            // Only rebuild the projection when near/far actually change.
            if (near != _lastNear || far != _lastFar)
            {
                _cam.nearClipPlane = near;
                _cam.farClipPlane = far;
                // The projection comes from the headset, so the game camera's field of view is not
                // used.
                _cam.projectionMatrix = _vr.Projection(_eye, near, far);
                _lastNear = near;
                _lastFar = far;
            }
        }
    }
}
