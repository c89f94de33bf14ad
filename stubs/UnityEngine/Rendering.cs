// Stand-in for the Unity engine (UnityEngine): materials, shaders, GL, Graphics, renderers, meshes, Animator and frame timings (nothing is drawn).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        public Shader() { }
        public Shader(IntPtr ptr) : base(ptr) { }
        // The shaders this stand-in's "game build" contains.
        static readonly string[] known = { "Hidden/BlitCopy", "Unlit/Texture", "UI/Default", "Unlit/Color", "Hidden/Internal-Colored" };
        static readonly Dictionary<string, Shader> loaded = new();
        public static Shader Find(string name)
        {
            // Only the five names listed above resolve. Unity finds any shader that is in the
            // build or already loaded, so other names give null here where the game would find a
            // shader.
            if (name == null || Array.IndexOf(known, name) < 0) return null;
            if (!loaded.TryGetValue(name, out var s) || s == null) loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Material(IntPtr ptr) : base(ptr) { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
        }
        readonly Dictionary<string, object> props = new();
        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : new Color(1f, 1f, 1f, 1f);
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        /// <summary>
        /// No pass is set up for drawing. True comes only for pass 0 with a shader set, whereas
        /// Unity accepts any pass index the shader has.
        /// </summary>
        public bool SetPass(int pass) => shader != null && pass == 0;
    }

    // Immediate-mode drawing: the matrix state is kept, vertices go nowhere.
    public static class GL
    {
        public const int LINES = 1, LINE_STRIP = 2, TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7;
        static readonly Stack<(Matrix4x4, Matrix4x4)> stack = new();
        static Matrix4x4 projection = Matrix4x4.identity;
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static void PushMatrix() => stack.Push((projection, modelview));
        public static void PopMatrix() { if (stack.Count > 0) (projection, modelview) = stack.Pop(); }
        public static void LoadProjectionMatrix(Matrix4x4 mat) => projection = mat;
        public static void LoadIdentity() => modelview = Matrix4x4.identity;
        public static void LoadOrtho() { projection = Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 100f); modelview = Matrix4x4.identity; }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord2(float x, float y) { }
        public static void Color(Color c) { }
    }

    public static class Graphics
    {
        // Copies the pixels (scaled) and leaves dest active, as Unity does; null dest is the screen.
        public static void Blit(Texture source, RenderTexture dest)
        {
            (dest ?? RenderTexture.BackBuffer).CopyFrom(source);
            RenderTexture.active = dest;
        }
        /// <summary>
        /// The material and pass are ignored, so this is a plain scaled copy. Unity renders source
        /// through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) => Blit(source, dest);
    }

    public class Mesh : Object
    {
        public Mesh() { }
        public Mesh(IntPtr ptr) : base(ptr) { }
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public MeshFilter() { }
        public MeshFilter(IntPtr ptr) : base(ptr) { }
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh gives the shared mesh itself, so edits reach every user of it. Unity hands
        /// the filter its own copy on the first read.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public Renderer() { }
        public Renderer(IntPtr ptr) : base(ptr) { }
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length > 0) sharedMaterials[0] = value; else sharedMaterials = new[] { value }; }
        }
        // Like Unity, reading material gives this renderer its own copy.
        bool own;
        public Material material
        {
            get
            {
                if (!own && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; own = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; own = true; }
        }
        /// <summary>
        /// Only element 0 becomes this renderer's own copy. Unity's materials getter copies every
        /// shared material.
        /// </summary>
        public Material[] materials { get { _ = material; return sharedMaterials; } set => sharedMaterials = value; }
        internal virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
        // World axis-aligned box around the local bounds.
        public Bounds bounds
        {
            get
            {
                var b = LocalBounds;
                var t = transform;
                var s = t.lossyScale;
                return Shape.MakeBox(t.position + t.rotation * Vector3.Scale(b.center, s), t.rotation, Collider.Abs(Vector3.Scale(b.extents, s))).Bounds();
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr ptr) : base(ptr) { }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public SkinnedMeshRenderer() { }
        public SkinnedMeshRenderer(IntPtr ptr) : base(ptr) { }
        public Mesh sharedMesh { get; set; }
        Bounds? localBoundsSet;
        public Bounds localBounds { get => localBoundsSet ?? sharedMesh?.bounds ?? default; set => localBoundsSet = value; }
        internal override Bounds LocalBounds => localBounds;
    }

    public class Animator : Behaviour
    {
        public Animator() { }
        public Animator(IntPtr ptr) : base(ptr) { }
        public float speed { get; set; } = 1f;
    }

    public struct FrameTiming
    {
        public ulong cpuTimePresentCalled, cpuTimeFrameComplete, frameStartTimestamp, firstSubmitTimestamp;
        public double cpuFrameTime, cpuMainThreadFrameTime, cpuMainThreadPresentWaitTime, cpuRenderThreadFrameTime, gpuFrameTime;
        public float heightScale, widthScale;
        public uint syncInterval;
    }

    // Timings come from the frame loop: each captured frame's unscaled delta time is main-thread CPU time.
    public static class FrameTimingManager
    {
        static readonly List<FrameTiming> frames = new();
        static int lastFrame = -1;
        /// <summary>
        /// Always true here. In Unity the answer depends on the platform and the frame timing
        /// setting.
        /// </summary>
        public static bool IsFeatureEnabled() => true;
        public static void CaptureFrameTimings()
        {
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            double ms = Time.unscaledDeltaTime * 1000.0;
            frames.Insert(0, new FrameTiming
            {
                cpuFrameTime = ms, cpuMainThreadFrameTime = ms, frameStartTimestamp = (ulong)(Time.realtimeSinceStartup * 1e6),
                heightScale = 1f, widthScale = 1f, syncInterval = 1
            });
            if (frames.Count > 16) frames.RemoveAt(frames.Count - 1);
        }
        public static uint GetLatestTimings(uint numFrames, Il2CppStructArray<FrameTiming> timings)
        {
            int n = (int)Math.Min(Math.Min(numFrames, (uint)frames.Count), (uint)(timings?.Length ?? 0));
            for (int i = 0; i < n; i++) timings[i] = frames[i];
            return (uint)n;
        }
    }
}
