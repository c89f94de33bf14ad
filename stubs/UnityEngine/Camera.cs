// Stand-in for the Unity engine (UnityEngine): Camera (settings, matrices, screen/world conversions; Render draws nothing).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    [Flags] public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr ptr) : base(ptr) { }

        static Camera[] Enabled() => Object.FindObjectsOfType<Camera>()
            .Where(c => c != null && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy).ToArray();
        public static Camera main => Enabled().FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => Enabled();
        public static int allCamerasCount => Enabled().Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowHDR { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>
        /// This stub has no viewport rect, so the size is always the whole target texture or
        /// screen, while in Unity it is the pixel size of the camera's rect.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        float? aspectSet;
        public float aspect
        {
            get => aspectSet ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => aspectSet = value;
        }

        Matrix4x4? projectionSet, viewSet;
        public Matrix4x4 projectionMatrix
        {
            get => projectionSet ?? (orthographic ? Ortho() : Perspective());
            set => projectionSet = value;
        }
        public void ResetProjectionMatrix() => projectionSet = null;

        // OpenGL convention: the camera looks down -Z in camera space.
        public Matrix4x4 worldToCameraMatrix
        {
            get => viewSet ?? Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;
            set => viewSet = value;
        }

        Matrix4x4 Perspective()
        {
            float n = nearClipPlane, f = farClipPlane, t = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            var m = Matrix4x4.zero;
            m.m00 = t / aspect; m.m11 = t;
            m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n);
            m.m32 = -1f;
            return m;
        }

        Matrix4x4 Ortho()
        {
            float n = nearClipPlane, f = farClipPlane, s = orthographicSize;
            var m = Matrix4x4.zero;
            m.m00 = 1f / (s * aspect); m.m11 = 1f / s;
            m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n);
            m.m33 = 1f;
            return m;
        }

        static Vector3 Project(Matrix4x4 m, Vector3 p)
        {
            var v = m * new Vector4(p.x, p.y, p.z, 1f);
            float w = Math.Abs(v.w) < 1e-12f ? 1e-12f : v.w;
            return new Vector3(v.x / w, v.y / w, v.z / w);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var cam = worldToCameraMatrix.MultiplyPoint3x4(position);
            var ndc = Project(projectionMatrix, cam);
            return new Vector3((ndc.x + 1f) * 0.5f * pixelWidth, (ndc.y + 1f) * 0.5f * pixelHeight, -cam.z);
        }

        // Ray from the near plane through the pixel.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = pos.x / pixelWidth * 2f - 1f, y = pos.y / pixelHeight * 2f - 1f;
            var a = Project(inv, new Vector3(x, y, -1f));
            var b = Project(inv, new Vector3(x, y, 1f));
            return new Ray(a, (b - a).normalized);
        }

        // Nothing is drawn: a camera that clears to a solid colour leaves that colour in its target.
        public void Render()
        {
            if (clearFlags == CameraClearFlags.SolidColor && targetTexture != null) targetTexture.Fill(backgroundColor);
        }

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; cullingMask = other.cullingMask; eventMask = other.eventMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            targetTexture = other.targetTexture; stereoTargetEye = other.stereoTargetEye; cameraType = other.cameraType;
            allowHDR = other.allowHDR; useOcclusionCulling = other.useOcclusionCulling;
            aspectSet = other.aspectSet; projectionSet = other.projectionSet; viewSet = other.viewSet;
            gameObject.layer = other.gameObject.layer;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }
}
