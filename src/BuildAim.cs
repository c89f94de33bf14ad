using HarmonyLib;
using UnityEngine;

namespace SonsVR;

/// <summary>
/// Where block building points. The game's ray comes from the camera transform, which VR moves
/// with the head; this swaps in a ray from the right hand mount.
/// </summary>
internal static class BuildAim
{
    private static Vector3 _handPos;
    private static Quaternion _fist = Quaternion.identity;
    /// <summary>
    /// Starting at -10 makes RightFist and HandRay fail until the first report.
    /// </summary>
    private static int _handFrame = -10;

    public static void SetRightHand(Vector3 pos, Quaternion fist)
    {
        _handPos = pos;
        _fist = fist;
        _handFrame = Time.frameCount;
    }

    /// <summary>
    /// The right hand's position and fist rotation, valid if reported within the last three frames.
    /// </summary>
    public static bool RightFist(out Vector3 pos, out Quaternion fist)
    {
        pos = _handPos;
        fist = _fist;
        return Time.frameCount - _handFrame <= 3;
    }

    public static int Calls, PlaceCalls;
    public static Ray LastRay;
    // ---- Location ------------------------------------------------------------------
    // The outline goes where the hand points, within the placing distance.

    public static bool Steering;
    private const float MinPlaceDistance = 1f;
    private const float MaxPlaceDistance = 12f;

    private static Transform _moved;
    private static Vector3 _movedPos;
    private static Quaternion _movedRot;
    private static bool _syncWas;

    private static Vector3 _handPoint, _offsetWorld, _lastStandIn;
    private static Vector3 _offsetLocal = Vector3.zero;
    private static int _learnFrames;
    private static int _steeredFrame = -10;

    private static int _ghostId;
    private const int LearnFrames = 4;


    public static void Install()
    {
        try
        {
            var h = new Harmony("sonsvr.build");
            int n = 0;
            foreach (var type in new[] { typeof(Sons.Construction.Branching.LocalPlayerAimRayProvider), typeof(Construction.PhysicsCaster) })
            {
                var get = AccessTools.PropertyGetter(type, "AimRay");
                if (get == null) continue;
                // The game's ray stays whenever HandRay declines.
                h.Patch(get, postfix: new HarmonyMethod(typeof(BuildAim), nameof(AimRayPostfix)));
                n++;
            }
            var place = AccessTools.Method(typeof(TheForest.Player.Actions.PlayerStructurePlaceAction), "LateUpdate");
            if (place != null)
            {
                h.Patch(place, prefix: new HarmonyMethod(typeof(BuildAim), nameof(PlacePrefix)),
                               postfix: new HarmonyMethod(typeof(BuildAim), nameof(PlacePostfix)));
                n++;
            }
            VRLog.Msg($"Build aim hooks installed ({n}).");
        }
        catch (System.Exception ex) { VRLog.Error("Build aim hooks failed: " + ex.Message); }
    }

    private static bool HandRay(out Ray ray)
    {
        ray = default;
        if (!Settings.BuildHandAim || !SonsVRMod.VRActive || Time.frameCount - _handFrame > 3)
            return false;
        // Tilted 15 degrees about the fist's side axis.
        var dir = _fist * Quaternion.Euler(Settings.BuildAimPitch, 0, 0) * Vector3.forward;
        ray = new Ray(_handPos, dir);
        LastRay = ray;
        return true;
    }

    private static void AimRayPostfix(ref Ray __result)
    {
        Calls++;
        if (HandRay(out var r)) __result = r;
    }

    private static void PlacePrefix(TheForest.Player.Actions.PlayerStructurePlaceAction __instance)
    {
        // These are cleared first so the postfix does nothing when this prefix exits early.
        Steering = false;
        _moved = null;
        // The preview node of the default place operation, while placing.
        var op = __instance != null && __instance.InPlacementMode ? __instance._defaultPlaceOperation : null;
        var node = op != null ? op.PreviewStructureNode : null;
        if (node == null) { _learnFrames = 0; return; }
        // Learn the offset again for a new ghost.
        if (node.GetInstanceID() != _ghostId)
        {
            _ghostId = node.GetInstanceID();
            _learnFrames = 0;
        }
        var root = Player.Root != null ? Player.Root.transform : null;
        if (root == null || !HandRay(out var r)) return;

        // ---- Offset -----------------------------------------------------------
        // The ghost's offset in the character's frame, learned once it has held still for a few frames.
        if (_learnFrames < LearnFrames)
        {
            // The offset is learned in the root's local frame. A sample over 20 away, or one more
            // than 0.05 from the last sample, restarts the count. Four steady frames in a row
            // finish the learning.
            var sample = root.InverseTransformPoint(node.transform.position);
            if (sample.magnitude > 20f
                || (_learnFrames > 0 && (sample - _offsetLocal).magnitude > 0.05f))
                _learnFrames = 0; // the ghost kept moving: measure again from here
            else
                _learnFrames++;
            _offsetLocal = sample;
            // The character is not moved while the offset is still being learned.
            return;
        }
        // If the character was moved last frame, follow the ghost's own step from that position when its
        // length matches the learned offset; otherwise use the learned offset.
        if (_steeredFrame == Time.frameCount - 1)
        {
            var step = node.transform.position - _lastStandIn;
            step.y = 0;
            float baseDist = new Vector2(_offsetLocal.x, _offsetLocal.z).magnitude;
            if (Mathf.Abs(step.magnitude - baseDist) < 0.3f)
                _offsetWorld = step.normalized * baseDist;
        }
        else
            _offsetWorld = root.rotation * new Vector3(_offsetLocal.x, 0f, _offsetLocal.z);
        _handPoint = PointedGround(r, root.position, node.transform);
        // The root is put so the ghost lands on the pointed point, at that point's height.
        var want = _handPoint - _offsetWorld;
        want.y = _handPoint.y;
        // The saved pose is what PlacePostfix restores after the game's LateUpdate.
        _moved = root;
        _movedPos = root.position;
        _movedRot = root.rotation;
        _syncWas = Physics.autoSyncTransforms;
        // With auto sync off, moving the root does not push its colliders into the physics scene
        // before the postfix puts it back.
        Physics.autoSyncTransforms = false;
        root.position = want;
        _lastStandIn = want;
        _steeredFrame = Time.frameCount;
        Steering = true;
        PlaceCalls++;
    }

    // Restored after the game's LateUpdate returns.
    private static void PlacePostfix()
    {
        if (_moved == null) return;
        _moved.SetPositionAndRotation(_movedPos, _movedRot);
        Physics.autoSyncTransforms = _syncWas;
        _moved = null;
    }

    /// <summary>Where the pointing ray hits, clamped to the placing distance from the actor.</summary>
    private static Vector3 PointedGround(Ray r, Vector3 actor, Transform ghost)
    {
        Vector3 point = default;
        bool found = false;
        float best = float.MaxValue;
        var self = Player.Root != null ? Player.Root.transform : null;
        // RaycastAll returns hits unordered, so the nearest hit is searched for. Hits on the ghost
        // or the player are skipped, and triggers are ignored.
        foreach (var hit in Physics.RaycastAll(r.origin, r.direction, 40f, -1, QueryTriggerInteraction.Ignore))
        {
            var t = hit.collider != null ? hit.collider.transform : null;
            if (t == null || (ghost != null && t.IsChildOf(ghost)) || (self != null && t.IsChildOf(self)))
                continue;
            if (hit.distance < best) { best = hit.distance; point = hit.point; found = true; }
        }
        if (!found)
        {
            // Nothing hit: the full placing distance along the flat pointing direction.
            var flat = new Vector3(r.direction.x, 0, r.direction.z);
            // A straight-down ray has no flat direction, so world forward is used instead.
            point = actor + (flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.forward) * MaxPlaceDistance;
        }

        var rel = point - actor;
        rel.y = 0;
        float dist = rel.magnitude;
        // A hit directly under the actor takes the ray's flat direction, and dist 0 then clamps to
        // the minimum.
        if (dist < 0.001f)
        {
            rel = new Vector3(r.direction.x, 0, r.direction.z).normalized;
            dist = 0f;
        }
        else rel /= dist;
        // The point keeps its height and flat direction from the actor. For example, 0.4 away is
        // pushed out to 1, and 15 away is pulled in to 12.
        float use = Mathf.Clamp(dist, MinPlaceDistance, MaxPlaceDistance);
        if (use != dist)
            point = actor + rel * use + Vector3.up * (point.y - actor.y);
        return point;
    }

    /// <summary>The steering state, for the debug line.</summary>
    public static string Describe() =>
        $"steering={Steering} calls={PlaceCalls} offset={_offsetWorld} " +
        $"handPoint(player frame)={(Player.Root != null ? Player.Root.transform.InverseTransformPoint(_handPoint) : _handPoint)}";
}
