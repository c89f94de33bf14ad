// Stand-in for the Unity engine (UnityEngine): Application, Screen, Cursor, settings, Debug, LayerMask, scenes, constraints, joints.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Application
    {
        static bool focused = true;
        public static bool isFocused => focused;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Only stored; this stub paces no frames by it.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        // Stand-in only: the player window gains or loses focus.
        public static void StandInSetFocused(bool value) => focused = value;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// fullscreen is ignored and width and height change at once, while Unity applies a
        /// resolution switch only after the current frame has finished.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public static class QualitySettings
    {
                /// <summary>
                /// Only stored; nothing in this stub waits for a vertical blank.
                /// </summary>
                public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static int GetQualityLevel() => 3;  // the project's default level
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public static class Input
    {
        // The legacy input manager's mouse position, from the same state as InputSystem's Mouse.
        public static Vector3 mousePosition => InputSystem.Mouse.current?.position.ReadValue() ?? Vector2.zero;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output with a text prefix for the level, not to Unity's log and
        /// console with a log type.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        static readonly string[] table = names.Concat(Enumerable.Repeat("", 26)).ToArray();

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new() { m_Mask = i };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? table[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(table, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
        // Stand-in only: the game's project names its layers (Tags and Layers settings).
        public static void StandInSetLayerName(int layer, string name) => table[layer] = name ?? "";
    }

    // Joints exist as components; physics is not simulated.
    public class Joint : Component
    {
        public Joint() { }
        public Joint(IntPtr ptr) : base(ptr) { }
    }

    public class HingeJoint : Joint
    {
        public HingeJoint() { }
        public HingeJoint(IntPtr ptr) : base(ptr) { }
        public Vector3 axis { get; set; } = Vector3.right;

        // Twist of the body's local rotation about the hinge axis, in degrees (-180..180]; the rest
        // pose is the identity local rotation.
        public float angle
        {
            get
            {
                if (transform is null) return 0f;
                Quaternion q = transform.localRotation;
                Vector3 a = axis.normalized;
                float s = Vector3.Dot(new Vector3(q.x, q.y, q.z), a);
                float deg = 2f * MathF.Atan2(s, q.w) * Mathf.Rad2Deg;
                return deg > 180f ? deg - 360f : deg <= -180f ? deg + 360f : deg;
            }
        }
    }
}

namespace UnityEngine.Animations
{
    using System.Collections.Generic;

    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    // Places its object as if it were a child of its sources (weighted), each frame before LateUpdate.
    public class ParentConstraint : Behaviour
    {
        public ParentConstraint() { }
        public ParentConstraint(IntPtr ptr) : base(ptr) { }

        readonly List<ConstraintSource> sources = new();
        readonly List<Vector3> posOffsets = new(), rotOffsets = new();
        public bool constraintActive { get; set; }
        public bool locked { get; set; }
        public float weight { get; set; } = 1f;
        public int sourceCount => sources.Count;

        public int AddSource(ConstraintSource source) { sources.Add(source); posOffsets.Add(Vector3.zero); rotOffsets.Add(Vector3.zero); return sources.Count - 1; }
        public ConstraintSource GetSource(int index) => sources[index];
        public Vector3 GetTranslationOffset(int index) => posOffsets[index];
        public void SetTranslationOffset(int index, Vector3 value) => posOffsets[index] = value;
        public Vector3 GetRotationOffset(int index) => rotOffsets[index];
        public void SetRotationOffset(int index, Vector3 value) => rotOffsets[index] = value;

        internal static void EvaluateAll()
        {
            foreach (ParentConstraint pc in Object.Live<ParentConstraint>())
                if (pc.isActiveAndEnabled && pc.constraintActive && pc.weight > 0f) pc.Evaluate();
        }

        void Evaluate()
        {
            float total = 0f; Vector3 pos = Vector3.zero; Quaternion rot = Quaternion.identity;
            for (int i = 0; i < sources.Count; i++)
            {
                Transform s = sources[i].sourceTransform; float w = sources[i].weight;
                if (s == null || w <= 0f) continue;
                total += w;
                pos += (s.position + s.rotation * posOffsets[i]) * w;
                rot = Quaternion.Slerp(rot, s.rotation * Quaternion.Euler(rotOffsets[i]), w / total);  // the first source gets t = 1
            }
            if (total <= 0f) return;
            Transform t = transform;
            t.SetPositionAndRotation(Vector3.Lerp(t.position, pos / total, weight), Quaternion.Slerp(t.rotation, rot, weight));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    using System.Collections.Generic;

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public bool IsValid() => name != null;
        public Il2CppReferenceArray<GameObject> GetRootGameObjects() => Roots().ToArray();
        /// <summary>
        /// Every live root object that is not kept on load counts as a root of any Scene value, so
        /// scenes are not told apart here, unlike Unity, where each scene lists only its own roots.
        /// </summary>
        List<GameObject> Roots() => Object.Live<GameObject>().Where(g => g.transform.parentT is null && !g.keptOnLoad).ToList();
    }

    public static class SceneManager
    {
        static string active = "";
        public static Scene GetActiveScene() => new(active);

        // Stand-in only: a single-mode scene load. Root objects not kept (DontDestroyOnLoad or
        // HideFlags.DontSave) are destroyed and sceneName becomes the active scene.
        public static void StandInLoad(string sceneName)
        {
            foreach (GameObject g in Object.Live<GameObject>())
                if (!g.isDestroyed && g.transform.parentT is null && !g.keptOnLoad && (g.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                    Object.DestroyNow(g);
            active = sceneName ?? "";
        }
    }
}
