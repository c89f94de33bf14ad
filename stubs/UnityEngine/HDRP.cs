// Stand-in for Unity's High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition): camera data and frame settings as plain state.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct BitArray128
    {
        ulong data1, data2;
        public BitArray128(ulong initValue1, ulong initValue2) { data1 = initValue1; data2 = initValue2; }
        public bool this[uint index]
        {
            get => index < 64 ? (data1 & (1ul << (int)index)) != 0 : (data2 & (1ul << (int)(index - 64))) != 0;
            set
            {
                if (index >= 128) throw new IndexOutOfRangeException();
                if (index < 64) data1 = value ? data1 | (1ul << (int)index) : data1 & ~(1ul << (int)index);
                else data2 = value ? data2 | (1ul << (int)(index - 64)) : data2 & ~(1ul << (int)(index - 64));
            }
        }
    }

    public class RenderPipelineAsset : Object
    {
        public RenderPipelineAsset() { }
        public RenderPipelineAsset(IntPtr ptr) : base(ptr) { }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField
    {
        None = -1, LitShaderMode = 0, DepthPrepassWithDeferredRendering = 1, OpaqueObjects = 2, TransparentObjects = 3, MSAAMode = 4,
        ClearGBuffers = 5, CustomPass = 6, TransparentPrepass = 8, TransparentPostpass = 9, MotionVectors = 10, ObjectMotionVectors = 11,
        Decals = 12, Refraction = 13, Distortion = 14, Postprocess = 15, TransparentsWriteMotionVector = 16, AfterPostprocess = 17,
        LowResTransparent = 18, ZTestAfterPostProcessTAA = 19, ShadowMaps = 20, ContactShadows = 21, Shadowmask = 22, SSR = 23, SSAO = 24,
        Transmission = 26, AtmosphericScattering = 27, Volumetrics = 28, ReprojectionForVolumetrics = 29, LightLayers = 30,
        ExposureControl = 32, ReflectionProbe = 33, ScreenSpaceShadows = 34, PlanarProbe = 35, ReplaceDiffuseForIndirect = 36,
        SkyReflection = 37, DirectSpecularLighting = 38, CustomPostProcess = 39, AsyncCompute = 40, LightListAsync = 41, SSRAsync = 42,
        SSAOAsync = 43, ContactShadowsAsync = 44, VolumeVoxelizationsAsync = 45, SubsurfaceScattering = 46, LODBiasMode = 60, LODBias = 61,
        MaximumLODLevelMode = 62, MaximumLODLevel = 63, LODBiasQualityLevel = 64, MaximumLODLevelQualityLevel = 65, MaterialQualityLevel = 66,
        RoughDistortion = 67, VirtualTexturing = 68, VolumetricClouds = 79, StopNaN = 80, DepthOfField = 81, MotionBlur = 82,
        PaniniProjection = 83, Bloom = 84, LensDistortion = 85, ChromaticAberration = 86, Vignette = 87, ColorGrading = 88, FilmGrain = 89,
        Dithering = 90, Antialiasing = 91, RayTracing = 92, Tonemapping = 93, TransparentSSR = 94, SSGI = 95, DecalLayers = 96, Water = 99,
        FPTLForForwardOpaque = 120, BigTilePrepass = 121, ComputeLightVariants = 124, ComputeMaterialVariants = 125,
    }

    public enum LODBiasMode { FromQualitySettings, ScaleQualitySettings, OverrideQualitySettings }
    public enum MaximumLODLevelMode { FromQualitySettings, OffsetQualitySettings, OverrideQualitySettings }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public struct FrameSettings
    {
        internal BitArray128 bitDatas;
        public float lodBias;
        public LODBiasMode lodBiasMode;
        public int lodBiasQualityLevel;
        public int maximumLODLevel;
        public MaximumLODLevelMode maximumLODLevelMode;
        public int maximumLODLevelQualityLevel;

        public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;

        // The "quality settings" values come from UnityEngine.QualitySettings.
        public float GetResolvedLODBias(HDRenderPipelineAsset hdrp) => lodBiasMode switch
        {
            LODBiasMode.OverrideQualitySettings => lodBias,
            LODBiasMode.ScaleQualitySettings => lodBias * QualitySettings.lodBias,
            _ => QualitySettings.lodBias,
        };
        /// <summary>
        /// Like GetResolvedLODBias, this ignores the hdrp argument and the quality-level field, and
        /// reads QualitySettings instead. HDRP reads the base value from the asset's per-platform
        /// settings, indexed by the quality level, for both the From and the Offset modes.
        /// </summary>
        public int GetResolvedMaximumLODLevel(HDRenderPipelineAsset hdrp) => maximumLODLevelMode switch
        {
            MaximumLODLevelMode.OverrideQualitySettings => maximumLODLevel,
            MaximumLODLevelMode.OffsetQualitySettings => QualitySettings.maximumLODLevel + maximumLODLevel,
            _ => QualitySettings.maximumLODLevel,
        };

        // A camera's defaults: every feature on except these.
        static readonly FrameSettingsField[] cameraOff =
        {
            FrameSettingsField.DepthPrepassWithDeferredRendering, FrameSettingsField.MSAAMode, FrameSettingsField.ClearGBuffers,
            FrameSettingsField.ReplaceDiffuseForIndirect, FrameSettingsField.LODBiasMode, FrameSettingsField.LODBias, FrameSettingsField.MaximumLODLevelMode,
            FrameSettingsField.MaximumLODLevel, FrameSettingsField.LODBiasQualityLevel, FrameSettingsField.MaximumLODLevelQualityLevel,
            FrameSettingsField.MaterialQualityLevel, FrameSettingsField.VirtualTexturing, FrameSettingsField.RayTracing, FrameSettingsField.TransparentSSR,
            FrameSettingsField.SSGI, FrameSettingsField.DecalLayers, FrameSettingsField.Water,
        };

        public static FrameSettings NewDefaultCamera()
        {
            var fs = new FrameSettings { lodBias = 1f };
            foreach (FrameSettingsField f in Enum.GetValues(typeof(FrameSettingsField)))
                if (f >= 0 && Array.IndexOf(cameraOff, f) < 0) fs.SetEnabled(f, true);
            return fs;
        }

        // Defaults with each field whose override bit is set taken from `custom`.
        internal static FrameSettings Aggregate(FrameSettings defaults, FrameSettingsOverrideMask mask, FrameSettings custom)
        {
            // The merged values are returned unchanged, unlike HDRP, which also sanitizes the
            // merged frame settings against the features the pipeline asset supports.
            var fs = defaults;
            for (uint i = 0; i < 128; i++) if (mask.mask[i]) fs.bitDatas[i] = custom.bitDatas[i];
            if (mask.mask[(uint)FrameSettingsField.LODBiasMode]) fs.lodBiasMode = custom.lodBiasMode;
            if (mask.mask[(uint)FrameSettingsField.LODBias]) fs.lodBias = custom.lodBias;
            if (mask.mask[(uint)FrameSettingsField.LODBiasQualityLevel]) fs.lodBiasQualityLevel = custom.lodBiasQualityLevel;
            if (mask.mask[(uint)FrameSettingsField.MaximumLODLevelMode]) fs.maximumLODLevelMode = custom.maximumLODLevelMode;
            if (mask.mask[(uint)FrameSettingsField.MaximumLODLevel]) fs.maximumLODLevel = custom.maximumLODLevel;
            if (mask.mask[(uint)FrameSettingsField.MaximumLODLevelQualityLevel]) fs.maximumLODLevelQualityLevel = custom.maximumLODLevelQualityLevel;
            return fs;
        }
    }

    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        public HDRenderPipelineAsset() { }
        public HDRenderPipelineAsset(IntPtr ptr) : base(ptr) { }
    }

    public class HDRenderPipeline
    {
        static HDRenderPipelineAsset asset;
        /// <summary>
        /// This always returns an asset, created on the first call. In HDRP it comes from the
        /// active render pipeline and is null when HDRP isn't the one in use.
        /// </summary>
        public static HDRenderPipelineAsset currentAsset => asset ??= new HDRenderPipelineAsset { name = "HDRenderPipelineAsset" };
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public HDAdditionalCameraData() { }
        public HDAdditionalCameraData(IntPtr ptr) : base(ptr) { }

        public enum ClearColorMode { Sky, Color, None }
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }

        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public LayerMask volumeLayerMask = 1;
        public bool customRenderingSettings;
        public AntialiasingMode antialiasing;
        public bool allowDynamicResolution;
        public bool allowDeepLearningSuperSampling;
        public bool fullscreenPassthrough;
        public FrameSettings m_RenderingPathCustomFrameSettings = FrameSettings.NewDefaultCamera();
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
        public ref FrameSettings renderingPathCustomFrameSettings => ref m_RenderingPathCustomFrameSettings;

        /// <summary>
        /// Only the fields listed here are copied. HDRP's CopyTo copies many more camera settings.
        /// </summary>
        public void CopyTo(HDAdditionalCameraData data)
        {
            data.clearColorMode = clearColorMode;
            data.backgroundColorHDR = backgroundColorHDR;
            data.volumeLayerMask = volumeLayerMask;
            data.customRenderingSettings = customRenderingSettings;
            data.antialiasing = antialiasing;
            data.allowDynamicResolution = allowDynamicResolution;
            data.allowDeepLearningSuperSampling = allowDeepLearningSuperSampling;
            data.fullscreenPassthrough = fullscreenPassthrough;
            data.m_RenderingPathCustomFrameSettings = m_RenderingPathCustomFrameSettings;
            data.renderingPathCustomFrameSettingsOverrideMask = renderingPathCustomFrameSettingsOverrideMask;
        }
    }

    // The pipeline's per-camera view; frameSettings are the defaults with the camera's overrides applied.
    public class HDCamera
    {
        static readonly Dictionary<Camera, HDCamera> cameras = new();
        public Camera camera { get; private set; }
        public FrameSettings frameSettings { get; private set; }

        /// <summary>
        /// The stub ignores xrMultipassId and keys cameras by Camera alone. It also recomputes
        /// frameSettings on every call, where HDRP keys by camera and id and updates frame settings
        /// while rendering.
        /// </summary>
        public static HDCamera GetOrCreate(Camera camera, int xrMultipassId = 0)
        {
            if (!cameras.TryGetValue(camera, out var hd)) cameras[camera] = hd = new HDCamera { camera = camera };
            var fs = FrameSettings.NewDefaultCamera();
            var data = camera.GetComponent<HDAdditionalCameraData>();
            if (data != null && data.customRenderingSettings)
                fs = FrameSettings.Aggregate(fs, data.renderingPathCustomFrameSettingsOverrideMask, data.m_RenderingPathCustomFrameSettings);
            hd.frameSettings = fs;
            return hd;
        }
    }

    public enum CustomPassInjectionPoint
    {
        BeforeRendering = 0, BeforeTransparent = 1, BeforePostProcess = 2, AfterPostProcess = 3, BeforePreRefraction = 4,
        AfterOpaqueDepthAndNormal = 5, AfterOpaqueAndSky = 6,
    }

    public abstract class CustomPass : Il2CppSystem.Object
    {
        public string name = "Custom Pass";
        public bool enabled = true;
    }

    public class FullScreenCustomPass : CustomPass { }

    public class CustomPassVolume : MonoBehaviour
    {
        public CustomPassVolume() { }
        public CustomPassVolume(IntPtr ptr) : base(ptr) { }
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        public Camera targetCamera;
        public List<CustomPass> customPasses = new();
    }
}
