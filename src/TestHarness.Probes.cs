using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Valve.VR;
using UnityEngine;
using Sons.Ai.Vail;
using Sons.Gameplay.TreeCutting;
using Sons.Inventory;
using Sons.StatSystem;

namespace SonsVR;

/// <summary>
/// Runtime test-probe. Each probe writes one result line to the results file and to the log.
/// </summary>
internal static partial class TestHarness
{
    // ---- fake devices ----
    private static readonly Queue<string> _queue = [];
    private class FakeHand
    {
        public Vector3 Pos;
        public Quaternion Rot = Quaternion.identity;
        public ulong Held;
        public Vector2 Stick;
        // Hold / swing state.
        public readonly Dictionary<EVRButtonId, float> Timed = [];
        public float StickUntil = -1, SwingUntil = -1, SwingSpeed;
        public Vector3 SweepFrom, SweepTo;
        public float SweepStart = -1, SweepDur;
        public float SpinUntil = -1;
        public Vector3 Spin;
    }
    private static readonly FakeHand _left = new() { Pos = new Vector3(-0.2f, -0.35f, 0.35f) };
    private static readonly FakeHand _right = new() { Pos = new Vector3(0.2f, -0.35f, 0.35f) };
    public static float SuppressLaserCursorUntil = -1f;
    private static float _headTurnUntil = -1f, _glideUntil = -1f, _repeatUntil = -1f;
    private static string _gunRx = "muzzle|grip|left|hand|ik|target|mag|clip|slide|pump|bolt";
    private static readonly List<InventoryLayoutItem> _items = [];
    private static readonly List<float> _frameMs = [];
    private static readonly List<Collider> _trees = [];
    private static readonly List<VailActor> _actors = [];


    private static string BodyInfo(ref ObjectScope scope)
    {
        var rb = scope.go.GetComponent<Rigidbody>();
        var cols = scope.go.GetComponentsInChildren<Collider>(false);
        return $"pos={scope.go.transform.position} rb={(rb == null ? "-" : (rb.isKinematic ? "kin" : "dyn v=" + rb.velocity.magnitude.ToString("0.0")))} " +
               $"colLayers={string.Join(",", cols.Select(c => c.gameObject.layer.ToString() + (c.enabled ? "" : "x")).Distinct())} rootLayer={scope.go.layer}";
    }

    /// <summary>
    /// Offset of a point from the frame's origin along its right and forward axes, in centimetres.
    /// </summary>
    private static string Relative(Vector3 p, ref PlayerFrame frame)
    {
        // For d = (0.3, 0, 0.5) with right along x and fwd along z, this gives "(30,50)".
        var d = p - frame.origin;
        return $"({Vector3.Dot(d, frame.right) * 100f:0},{Vector3.Dot(d, frame.fwd) * 100f:0})";
    }

    private static void DumpTree(Transform t, int depth, ref DumpState state)
    {
        // The root is depth 0, so max = 2 prints three levels.
        if (depth > state.max) return;
        // Skip(1) drops the first component, which Unity always returns as the Transform.
        var comps = string.Join(",", t.GetComponents<UnityEngine.Component>().Skip(1).Select(c =>
        {
            var n = c.GetIl2CppType().Name;
            var cv = c.TryCast<Canvas>();
            if (cv != null) n += $"({cv.renderMode},cam={(cv.worldCamera != null ? cv.worldCamera.name : "-")},on={cv.enabled})";
            var cam = c.TryCast<Camera>();
            if (cam != null) n += $"(on={cam.enabled},rt={(cam.targetTexture != null ? cam.targetTexture.name : "-")})";
            var rd = c.TryCast<Renderer>();
            if (rd != null) n += $"(on={rd.enabled},mat={(rd.sharedMaterial != null ? rd.sharedMaterial.name : "-")})";
            return n;
        }));
        state.sb.Append($"\n{new string(' ', depth * 2)}{t.name}{(t.gameObject.activeSelf ? "" : " [off]")} {{{comps}}}");
        for (var i = 0; i < t.childCount; i++) DumpTree(t.GetChild(i), depth + 1, ref state);
    }

    internal static string LayerOf(Transform t) => t == null ? "-" : $"{t.gameObject.layer}({LayerMask.LayerToName(t.gameObject.layer)})";

    internal static string Safe(Func<object> f)
    {
        // A throwing getter turns into "?" plus the exception type name rather than aborting the
        // whole dump.
        try { return f()?.ToString() ?? "null"; }
        catch (Exception e) { return "?" + e.GetType().Name; }
    }

    private static void DumpComponents(Transform t, int depth, int max, ref DumpState state)
    {
        var comps = t.GetComponents<UnityEngine.Component>().Where(c => c != null).Select(c => c.GetIl2CppType().Name).Where(n => n != "Transform");
        state.sb.Append($"\n{new string(' ', depth * 2)}{t.name}{(t.gameObject.activeSelf ? "" : " [inactive]")}  {{{string.Join(" ", comps)}}}");
        // Each node lists at most 40 children, and nothing goes deeper than max.
        if (depth < max) for (var i = 0; i < t.childCount && i < 40; i++) DumpComponents(t.GetChild(i), depth + 1, max, ref state);
    }

    private struct ObjectScope { public GameObject go; }
    private struct PlayerFrame { public Vector3 origin, right, fwd; }
    private struct DumpState { public int max; public System.Text.StringBuilder sb; }

    // The basis `craftinfo` measures against: origin, forward and right on the inventory plane.
    private static (Vector3 origin, Vector3 fwd, Vector3 right) UiBasis;
    private static string RelativeToUi(Vector3 p)
    {
        var frame = new PlayerFrame { origin = UiBasis.origin, right = UiBasis.right, fwd = UiBasis.fwd };
        return Relative(p, ref frame);
    }

    private static string Near(float radius)
    {
        var cam = _rig.GameCamera;
        if (cam == null) return "no camera";
        // The sphere's centre is half a radius ahead of the camera. With radius 4 it covers 6 m in
        // front and 2 m behind.
        var p = cam.transform.position + cam.transform.forward * (radius * 0.5f);
        var cols = Physics.OverlapSphere(p, radius, -1, QueryTriggerInteraction.Ignore);
        var sb = new System.Text.StringBuilder();
        // Nearest first, capped, so a trigger-saturated spot doesn't drown the answer.
        foreach (var c in cols.OrderBy(c => Vector3.Distance(c.ClosestPoint(cam.transform.position), cam.transform.position)).Take(25))
        {
            var screenPos = cam.WorldToScreenPoint(c.bounds.center);
            // Unity's screen y counts up from the bottom, so it is flipped to count from the top.
            // A negative z means the collider's centre is behind the camera.
            sb.Append($"\n   '{c.name}' root='{c.transform.root.name}' layer={c.gameObject.layer} dist={Vector3.Distance(c.ClosestPoint(cam.transform.position), cam.transform.position):0.0} screen=({screenPos.x:0},{Screen.height - screenPos.y:0}) z={screenPos.z:0.0}");
        }
        return $"{cols.Length} colliders" + sb;
    }

    /// <summary>
    /// The stat's value member isn't uniformly named, so walk the common shapes rather than
    /// hard-coding one.
    /// </summary>
    private static string Health(VailActor actor)
    {
        try
        {
            var stat = actor.GetStat("Health");
            if (stat == null) return "n/a";
            // The first listed property with a non-null value wins. If none match, the stat's type
            // name is returned instead.
            foreach (var prop in new[] { "CurrentValue", "Value", "_currentValue", "_value", "Current" })
            {
                var pi = stat.GetType().GetProperty(prop);
                if (pi != null)
                {
                    var v = pi.GetValue(stat);
                    if (v != null) return $"{v}";
                }
            }
            return stat.GetType().Name;
        }
        catch (Exception e) { return "?" + e.GetType().Name; }
    }

    /// <summary>
    /// Lists the nearest non-trigger Tree* colliders within the radius, on any layer, with their
    /// root, distance and size, and remembers them for totree.
    /// </summary>
    private static string FindTrees(float radius)
    {
        // Cleared before the player check so that a failed run leaves no stale indices for totree.
        _trees.Clear();
        var player = GameObject.Find("LocalPlayer");
        if (player == null) return "no player";
        var pos = player.transform.position;
        var raw = Physics.OverlapSphere(pos, radius, -1, QueryTriggerInteraction.Ignore);  // all layers, triggers ignored
        // Only the ten nearest by bounds centre are kept. Their order here is the index that
        // totree takes.
        foreach (var c in raw.Where(c => c != null && c.name.Contains("Tree") && !c.isTrigger)
                     .OrderBy(c => Vector3.Distance(c.bounds.center, pos)).Take(10))
            _trees.Add(c);
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < _trees.Count; i++)
            sb.Append($"\n   [{i}] {_trees[i].name} root={_trees[i].transform.root.name} dist={Vector3.Distance(_trees[i].bounds.center, pos):0.0} size={_trees[i].bounds.size}");
        return $"{_trees.Count} trees (of {raw.Length} colliders)" + sb;
    }

    /// <summary>
    /// Relocate the player onto the nth tree found by findtrees and point them at it, so the cut
    /// pipeline can be checked without hunting the world for a chopping spot. The rigidbody's
    /// velocity is zeroed and its position set too, so physics doesn't push the character back.
    /// </summary>
    private static string ToTree(int i, float distance)
    {
        // The null check also catches a tree whose object was destroyed after findtrees stored it.
        if (i < 0 || i >= _trees.Count || _trees[i] == null) return "ERROR run findtrees first";
        var player = GameObject.Find("LocalPlayer");
        var cam = _rig.GameCamera;
        if (player == null || cam == null) return "no player";

        var tree = _trees[i];
        var center = tree.bounds.center;
        // Stand on the camera's side of the trunk, `distance` metres back from its near face, on
        // the horizontal plane from the *camera* (so the view faces the tree), then ride the ray
        // down to the ground so the feet land on it.
        var fwd = cam.transform.forward; fwd.y = 0;
        fwd.Normalize();
        // Backs off from the trunk's centre by the gap plus the smaller horizontal half-extent.
        // With distance 1.5 and extents x 0.4, z 0.5, the spot is 1.9 m from the centre, against
        // the camera's flattened forward.
        var face = new Vector3(center.x, 0f, center.z) - fwd * (distance + Mathf.Min(tree.bounds.extents.x, tree.bounds.extents.z));
        // Used only when the ray hits nothing; it puts the feet 1 m above the bottom of the
        // collider's bounds.
        var groundY = tree.bounds.min.y + 1f;
        // The ray starts 5 m above the top of the tree's bounds so it begins above the terrain,
        // and it reaches up to 200 m down.
        if (Physics.Raycast(new Vector3(face.x, tree.bounds.max.y + 5f, face.z), Vector3.down, out var hit, 200f, -1, QueryTriggerInteraction.Ignore))
            groundY = hit.point.y + 0.1f;
        face.y = groundY;

        var rb = player.GetComponent<Rigidbody>();
        if (rb != null) { rb.velocity = Vector3.zero; rb.position = face; }
        player.transform.position = face;
        return $"moved player to {face}, {tree.name} ahead";
    }

    /// <summary>Pull a readable label off an inventory item, whatever shape it is.</summary>
    private static string Describe(object o)
    {
        if (o == null) return "empty";
        foreach (var n in new[] { "name", "Name", "_itemID", "ItemId", "Id", "_name" })
        {
            // Each name gets its own try so that one throwing getter doesn't end the search.
            try
            {
                var v = o.GetType().GetProperty(n)?.GetValue(o);
                if (v != null) return $"{n}={v}";
            }
            catch { }
        }
        return o.GetType().Name;
    }

    private static EVRButtonId Button(string s) => s.ToLowerInvariant() switch
    {
        "trigger" => EVRButtonId.k_EButton_Axis1,
        "grip" => EVRButtonId.k_EButton_Grip,
        "a" or "x" => EVRButtonId.k_EButton_A,
        "b" or "y" or "menu" => EVRButtonId.k_EButton_ApplicationMenu,
        "stick" => EVRButtonId.k_EButton_Axis0,
        _ => throw new Exception("unknown button " + s),
    };

    // PC scancodes, for keyboard-driving the native input path.
    private static ushort Key(string s) => s.ToLowerInvariant() switch
    {
        "i" => 0x17,
        "e" => 0x12,
        "esc" => 0x01,
        "space" => 0x39,
        "c" => 0x2E,
        "r" => 0x13,
        "b" => 0x30,
        "tab" => 0x0F,
        "w" => 0x11, "a" => 0x1E, "s" => 0x1F, "d" => 0x20, "q" => 0x10, "f" => 0x21, "m" => 0x32,
        "shift" => 0x2A,
        _ => throw new Exception("unknown key " + s),
    };

    /// <summary>
    /// Saves a pending snapshot from the left eye's render texture, at half size, as a PNG.
    /// </summary>
    public static void OnLeftEye(RenderTexture eye)
    {
        // Clearing the request before the try means a capture that throws is reported once and not
        // retried on every later frame.
        if (_pendingSnapshot == null) return;
        var path = _pendingSnapshot;
        _pendingSnapshot = null;
        try
        {
            // Half size in each axis, so a 2000x2200 eye texture gives a 1000x1100 PNG with a
            // quarter of the pixels.
            var w = eye.width / 2;
            var h = eye.height / 2;
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(eye, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            // ReadPixels copies from whatever RenderTexture is active, which is why rt is made
            // active just above and the previous target is put back straight after.
            tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var png = ImageConversion.EncodeToPNG(tex);
            UnityEngine.Object.Destroy(tex);
            File.WriteAllBytes(path, png.ToArray());
            Result("snapshot", "saved " + path);
        }
        catch (Exception e) { Result("snapshot", "ERROR " + e.Message); }
    }

    private static void Result(string cmd, string result)
    {
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] {cmd} -> {result}";
        VRLog.Msg("TEST " + line);
        // A failed file write is ignored, so the log line above still stands as the record.
        try { File.AppendAllText(ResultsPath, line + "\n"); } catch { }
    }
}
