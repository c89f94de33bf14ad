/*
 * Produces one-line text reports and synthetic motion for a developer command loop. AimAtScreen
 * turns a screen pixel into a world target and stores the matching tracking-space rotation on a
 * fake hand. The other reports cover the camera, cursor and inventory state, physics hit tests,
 * reflected method signatures, frame timing and the held gun's geometry. BenchFrame runs every
 * frame but only records frames between a Bench "start" call and the next Bench call, which stops
 * sampling and prints the summary. GunDiag reports bone motion only from its second call on,
 * because its first call picks the bones to watch.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using TheForest.Items.Inventory;
using TheForest.Utils;
using Sons.Inventory;
using Sons.Weapon;
using Valve.VR;

namespace SonsVR;

/// <summary>
/// On-demand diagnostics + synthetic input for the dev loop: aims the fake hands at screen points and
/// reads game state (camera, inventory, hands, hit tests, held weapon, frame timing) as text.
/// </summary>
internal static partial class TestHarness
{
    /// <summary>
    /// Finds a world target under the pixel, computes the direction from the hand's world position
    /// to it, then converts that direction back into the rig's tracking frame and writes it to
    /// h.Rot. The returned text names the collider that was hit and the distance from the hand.
    /// </summary>
    private static string AimAtScreen(FakeHand h, float px, float pyTop)
    {
        var cam = _rig.GameCamera;
        if (cam == null) return "ERROR no camera";
        // pyTop counts down from the top edge, while Unity screen y counts up from the bottom, so
        // y = Screen.height - pyTop; with a height of 1080, pyTop 100 becomes y 980.
        var ray = cam.ScreenPointToRay(new Vector3(px, Screen.height - pyTop, 0));
        Vector3 target;
        var hit = new RaycastHit();
        var cur = InventoryCursor.Transform;
        if (cur != null && LocalPlayer.IsInInventory)
        {
            // In the inventory the cursor sits ~0.4 m in front of the camera, so a physics hit lands
            // on scenery. Project onto the inventory plane instead: that's where the game's own
            // pointer is, and it's what cell hit testing and the cursor target both key off.
            var plane = new Plane(cur.parent != null ? cur.parent.up : Vector3.up, cur.position);
            // If the ray runs parallel to the plane or the plane is behind the camera, the target
            // falls back to a point 2 m along the ray.
            target = plane.Raycast(ray, out float d) ? ray.GetPoint(d) : ray.origin + ray.direction * 2f;
        }
        else
        {
            // Triggers are ignored and the range is 50 m; a miss also falls back to 2 m along the
            // ray. In the inventory branch hit stays default, so the report says "nothing".
            target = Physics.Raycast(ray, out hit, 50f, ~0, QueryTriggerInteraction.Ignore)
                ? hit.point : ray.origin + ray.direction * 2f;
        }
        var by = Quaternion.Euler(0f, _rig.CenterYaw, 0f);
        // h.Pos is relative to the rig centre, so it is rotated by the centre yaw and offset by
        // the centre position before TrackingToWorld.
        var originWorld = _rig.TrackingToWorld(_rig.CenterPosition + by * h.Pos);
        var wantWorld = (target - originWorld).normalized;
        var gameRot = Quaternion.LookRotation(wantWorld) * Quaternion.Inverse(Quaternion.identity);
        // game -> tracking -> drift-corrected forward
        var trackDelta = Quaternion.Inverse(_rig.BodyRotation * Quaternion.Euler(0f, -_rig.CenterYaw, 0f)) * gameRot;
        h.Rot = Quaternion.Inverse(by) * trackDelta;
        var hitAt = hit.collider != null ? hit.collider.name : "nothing";
        return $"aimed at {hitAt} dist={Vector3.Distance(originWorld, target):0.00}";
    }

    /// <summary>
    /// Each game query sits in its own try, so one failing lookup still leaves the rest of the
    /// line. A failed inventory read prints hands=? with the exception message.
    /// </summary>
    private static string State()
    {
        var sb = new StringBuilder();
        bool inInventory = false;
        try { inInventory = LocalPlayer.IsInInventory; } catch { }
        var cam = _rig.GameCamera;
        sb.Append($"inventory={inInventory} camera={(cam != null ? cam.name : "none")} cursorVisible={Cursor.visible} lock={Cursor.lockState} ");
        sb.Append($"focused={Application.isFocused} headValid={_vr.HeadValid} fake={FakeActive} vr={_rig.Enabled} ");
        try
        {
            var inventory = LocalPlayer.Inventory;
            if (inventory != null)
                sb.Append($"rightHand={Describe(inventory.RightHandItem)} leftHand={Describe(inventory.LeftHandItem)} ");
        }
        catch (Exception e) { sb.Append($"hands=? ({e.Message}) "); }
        try
        {
            var player = GameObject.Find("LocalPlayer");
            if (player != null) sb.Append($"playerPos={player.transform.position}");
        }
        catch { }
        return sb.ToString();
    }

    private static string ListItems(bool includeOffscreen = false)
    {
        // The list is rebuilt on every call, so the bracketed indices always match positions in
        // _items for later commands that refer to an item by number.
        _items.Clear();
        var cam = _rig.GameCamera;
        var all = UnityEngine.Object.FindObjectsOfType<InventoryLayoutItem>();
        var sb = new StringBuilder();
        foreach (var it in all)
        {
            if (it == null || !it.gameObject.activeInHierarchy) continue;
            // With no camera, sp is zero and its z of 0 fails the on-screen test, so items are
            // listed only when includeOffscreen is set.
            var sp = cam != null ? cam.WorldToScreenPoint(it.transform.position) : Vector3.zero;
            bool onScreen = sp.z > 0 && sp.x >= 0 && sp.x <= Screen.width && sp.y >= 0 && sp.y <= Screen.height;
            if (!includeOffscreen && !onScreen) continue;
            // y is flipped back to top-down so the printed coordinates can be passed straight to
            // AimAtScreen or Pick.
            sb.Append($"\n   [{_items.Count}] {it.name} screen=({sp.x:0},{Screen.height - sp.y:0})");
            _items.Add(it);
        }
        return $"{_items.Count} visible items" + sb;
    }

    /// <summary>
    /// Ground truth for hit testing at a screen point: what a physics raycast from the game camera
    /// along that pixel's ray actually touches.
    /// </summary>
    private static string Pick(float px, float pyTop)
    {
        var cam = _rig.GameCamera;
        if (cam == null) return "no camera";
        var ray = cam.ScreenPointToRay(new Vector3(px, Screen.height - pyTop, 0));
        // Unlike AimAtScreen, this cast uses Collide, so trigger colliders count as hits and the
        // report shows whether the hit was a trigger.
        if (!Physics.Raycast(ray, out var hit, 50f, ~0, QueryTriggerInteraction.Collide) || hit.collider == null)
            return "nothing";
        // GetComponentInParent checks the collider's own object and its ancestors, so a child
        // collider of an inventory item still reports true.
        bool isItem = hit.collider.GetComponentInParent<InventoryLayoutItem>() != null;
        return $"{hit.collider.name} layer={hit.collider.gameObject.layer} trigger={hit.collider.isTrigger} dist={hit.distance:0.00} inventoryItem={isItem}";
    }

    /// <summary>
    /// List every public method declared on types with the given name whose name matches the regex,
    /// so signatures can be read instead of guessed.
    /// </summary>
    private static string Reflect(string typeName, string pattern)
    {
        // The match is case-insensitive; a malformed pattern makes the Regex constructor throw
        // before any assembly is scanned.
        var rx = new Regex(pattern, RegexOptions.IgnoreCase);
        var sb = new StringBuilder();
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
            foreach (var t in types)
            {
                // Only the simple name is compared, so same-named types in different namespaces
                // are all listed, each under its own FullName header.
                if (t.Name != typeName) continue;
                sb.Append($"\n == {t.FullName} : {t.BaseType?.Name}");
                // DeclaredOnly leaves out inherited methods; the base type name in the header
                // shows where to look next.
                foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (!rx.IsMatch(m.Name)) continue;
                    var ps = string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
                    sb.Append($"\n    {(m.IsStatic ? "static " : "")}{m.ReturnType.Name} {m.Name}({ps})");
                }
            }
        }
        // A type that is found but has no matching method still writes its header, so "type not
        // found" appears only when no type has that name.
        return sb.Length > 0 ? sb.ToString() : "type not found";
    }

    /// <summary>Called once per frame: record this frame and drive sim motions.</summary>
    private static void BenchFrame(float now)
    {
        if (_benchOn)
        {
            // Unscaled delta time keeps the recorded frame times independent of the game's time
            // scale.
            _frameMs.Add(Time.unscaledDeltaTime * 1000f);
            if (_timingOk)
            {
                // Unity's own per-frame CPU/GPU split: tells whether frame time is going to
                // game work (mod, game update), to the render thread, or just to waiting out vsync.
                FrameTimingManager.CaptureFrameTimings();
                // A one-element array is filled by GetLatestTimings. The sums grow only when it
                // reports a timing, and _timingFrames counts those frames so the averages divide
                // by the right number.
                var latest = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<FrameTiming>(1);
                if (FrameTimingManager.GetLatestTimings(1, latest) > 0)
                {
                    var ft = latest[0];
                    _cpuMainMs += ft.cpuMainThreadFrameTime;
                    _cpuRenderMs += ft.cpuRenderThreadFrameTime;
                    _gpuMs += ft.gpuFrameTime;
                    _presentWaitMs += ft.cpuMainThreadPresentWaitTime;
                    _timingFrames++;
                }
            }
        }
        // Mathf.Repeat keeps the yaw within [0, 360); for example, 350 plus a 30 degree step wraps
        // to 20.
        if (now < _headTurnUntil) SimHeadYaw = Mathf.Repeat(SimHeadYaw + _headTurnSpeed * Time.unscaledDeltaTime, 360f);
        if (now < _glideUntil) Glide(Time.unscaledDeltaTime);
        if (now < _repeatUntil && now >= _repeatNext && _repeatCmd != null)
        {
            // The next run time is set from now, not from the previous schedule, so at most one
            // run happens per frame and slow frames stretch the interval.
            _repeatNext = now + _repeatEvery;
            // Exceptions from the repeated command are swallowed so they cannot break the
            // per-frame loop.
            try { Run(_repeatCmd); } catch { }
        }
    }

    /// <summary>
    /// Highest non-player surface under a point. Casts against every layer and ignores the player's
    /// own colliders.
    /// </summary>
    private static float GroundY(Vector3 p)
    {
        float best = float.NegativeInfinity;
        var self = Player.Root != null ? Player.Root.transform : null;
        // The ray starts 4 m above p and travels 10 m, so it covers surfaces from 4 m above the
        // point down to 6 m below it.
        var hits = Physics.RaycastAll(p + Vector3.up * 4f, Vector3.down, 10f, ~0, QueryTriggerInteraction.Ignore);
        foreach (var h in hits)
        {
            if (h.collider == null) continue;
            // IsChildOf is also true for the root itself, so every player collider is skipped.
            if (self != null && h.collider.transform.IsChildOf(self)) continue;
            if (h.point.y > best) best = h.point.y;
        }
        // With no hit, the result is p.y minus the lift, so the caller's added lift leaves the
        // height unchanged.
        return float.IsNegativeInfinity(best) ? p.y - _glideLift : best;
    }

    /// <summary>
    /// Walk the local player forward along its body yaw at a fixed speed, following the ground.
    /// </summary>
    private static void Glide(float dt)
    {
        var p = Player.Root;
        if (p == null) return;
        // The forward vector is flattened to the horizontal plane; if the body faces straight up
        // or down it becomes near zero and Normalize leaves no movement.
        var fwd = _rig.BodyRotation * Vector3.forward; fwd.y = 0; fwd.Normalize();
        var next = p.transform.position + fwd * _glideSpeed * dt;
        next.y = GroundY(next) + _glideLift;
        p.transform.position = next;
        var rb = p.GetComponent<Rigidbody>();
        // The rigidbody's position is set to match the transform and its velocity is cleared, so
        // no momentum carries over between glide steps.
        if (rb != null) { rb.position = next; rb.velocity = Vector3.zero; }
    }

    private static string Bench(string[] args)
    {
        // "start" resets every counter and begins sampling. Any other argument, or none, stops
        // sampling and uses args[1] as the report label.
        if (args.Length > 1 && args[1] == "start")
        {
            _frameMs.Clear();
            _presentWaitMs = _gpuMs = _cpuRenderMs = _cpuMainMs = 0; _timingFrames = 0;
            // The feature check runs once per session; an exception counts as unavailable.
            if (!_timingChecked) { _timingChecked = true; try { _timingOk = FrameTimingManager.IsFeatureEnabled(); } catch { _timingOk = false; } }
            _benchOn = true;
            SonsVRMod.ResetModTiming();
            return "bench sampling (frame timing stats " + (_timingOk ? "on" : "unavailable") + ")";
        }
        _benchOn = false;
        string label = args.Length > 1 ? args[1] : "bench";
        // At least two frames are needed because the first one is dropped below.
        if (_frameMs.Count < 2) return $"{label}: no frames";
        var sorted = _frameMs.Skip(1).OrderBy(x => x).ToList(); // drop the first frame (scene churn)
        // The percentile index is floor(q * (n - 1)), clamped to the list; with 101 frames, p95
        // reads index 95.
        float P(float q) => sorted[Mathf.Clamp((int)(q * (sorted.Count - 1)), 0, sorted.Count - 1)];
        float avg = sorted.Sum() / sorted.Count;
        int over90 = sorted.Count(x => x > 11.3f); // missed a 90 Hz display
        int over45 = sorted.Count(x => x > 22.4f); // missed 45 Hz reprojection: hard juddering
        // The 1% low is the fps of the mean of the slowest n/100 frames, with at least one; with
        // 500 frames the slowest 5 are averaged.
        int top1 = Mathf.Max(1, sorted.Count / 100);
        float lows = 1000f / sorted.Skip(sorted.Count - top1).Average();
        var sb = new StringBuilder();
        sb.Append($"{label}: {1000f / avg:0.0} fps avg, 1% low {lows:0.0} fps | frame ms p50 {P(.5f):0.0} p95 {P(.95f):0.0} p99 {P(.99f):0.0} max {sorted[^1]:0.0}");
        sb.Append($" | missed 90Hz {100f * over90 / sorted.Count:0}% 45Hz {100f * over45 / sorted.Count:0}%");
        // Mathf.Max(1, ...) keeps the per-frame averages from dividing by zero when the mod
        // recorded no frames.
        sb.Append($" | {sorted.Count} frames, mod {SonsVRMod.ModMs / Mathf.Max(1, SonsVRMod.ModFrames):0.00} ms (worst {SonsVRMod.WorstModMs:0.0}), render-thread wait {SonsVRMod.SyncWaitMs / Mathf.Max(1, SonsVRMod.ModFrames):0.0} ms");
        if (_timingFrames > 0)
            sb.Append($" | cpu main {_cpuMainMs / _timingFrames:0.0} (waiting {_presentWaitMs / _timingFrames:0.0}) render {_cpuRenderMs / _timingFrames:0.0} gpu {_gpuMs / _timingFrames:0.0} ms");
        sb.Append($" | eyes {_vr.EyeWidth}x{_vr.EyeHeight} mode {VRSession.ThreadingMode}, submit {(_vr.RenderThreaded ? "via render event" : "direct")} ({VRSession.RenderThreadSubmits} total, {VRSession.SubmitWaitTimeouts} slow)");
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first active and enabled controller under the active children of LocalPlayer, or
    /// null if there is no player or no such controller.
    /// </summary>
    private static RangedWeaponController HeldGunController()
    {
        var player = GameObject.Find("LocalPlayer");
        if (player == null) return null;
        foreach (var c in player.GetComponentsInChildren<RangedWeaponController>(false))
            if (c != null && c.isActiveAndEnabled) return c;
        return null;
    }

    private static string GunDiag()
    {
        var ctrl = HeldGunController();
        if (ctrl == null) return "no gun held";
        var gun = ctrl.GetRangedWeapon();
        var cam = _rig.GameCamera;
        var sb = new StringBuilder($"gun ctrl='{ctrl.name}'");
        // Prints a transform's axes and its position in camera space, or in world space if there
        // is no camera; a null transform prints a dash.
        void AppendTransform(string label, Transform tr)
        {
            if (tr == null) { sb.Append($"\n   {label}: -"); return; }
            Vector3 inCam = cam != null ? cam.transform.InverseTransformPoint(tr.position) : tr.position;
            sb.Append($"\n   {label} '{tr.name}': fwd={GunAim.Fmt(tr.forward)} up={GunAim.Fmt(tr.up)} right={GunAim.Fmt(tr.right)} posInCam={GunAim.Fmt(inCam)} parent={(tr.parent != null ? tr.parent.name : "-")}");
        }
        if (gun == null) return sb + " (no RangedWeapon)";
        var ammo = gun.GetAmmo();
        sb.Append($" weapon='{gun.name}' ammo={(ammo != null ? "" + ammo.GetRemainingAmmo() + "/" + ammo.GetCapacity() : "-")} mustAim={ctrl._mustAimToFire} twoHandsFire={ctrl._requiresTwoHandsToFire} singleRound={ctrl._reloadSingleRound} aiming={ctrl.IsAiming}");
        var rHand = _vr.GetController(ETrackedControllerRole.RightHand);
        // The controller rotation is taken through TrackingToWorld so it can be compared with the
        // world-space barrel and camera vectors.
        if (rHand.PoseValid) sb.Append($"\n   right controller fwd={GunAim.Fmt(_rig.TrackingToWorld(rHand.Rotation) * Vector3.forward)}");
        if (cam != null) sb.Append($"\n   camera fwd={GunAim.Fmt(cam.transform.forward)} pos={cam.transform.position}");
        AppendTransform("projectile", gun._projectileTransform);
        AppendTransform("projVisual", gun._projectileVisualTransform);
        AppendTransform("aim", gun._aimTransform);
        AppendTransform("physSpawn", gun._projectilePhysicalSpawnPoint);
        AppendTransform("renderable", ctrl._renderableTransform);
        AppendTransform("weaponObj", gun.transform);
        var barrel = GunAim.Barrel(gun);
        if (barrel != null)
        {
            var path = barrel.name; var up = barrel.parent;
            // The path climbs up to, but not including, LocalPlayer; a barrel that is not under it
            // gets a path up to the scene root.
            while (up != null && up.name != "LocalPlayer") { path = up.name + "/" + path; up = up.parent; }
            sb.Append($"\n   barrel path: {path}");
            // The game fires where the barrel points: express the barrel in body space.
            var rel = Quaternion.Inverse(_rig.BodyRotation) * barrel.forward;
            // Yaw is atan2(x, z) in body space; a barrel direction of (1, 0, 1) gives 45, meaning
            // 45 degrees to the right.
            float ryaw = Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg;
            // The clamp keeps rounding past ±1 from making Asin return NaN; the minus sign makes a
            // downward barrel read as positive pitch.
            float rpitch = -Mathf.Asin(Mathf.Clamp(rel.y, -1f, 1f)) * Mathf.Rad2Deg;
            sb.Append($"\n   BARREL vs body: yaw={ryaw:0} pitch={rpitch:0} (0,0 = straight ahead; pitch>0 = down)");
            sb.Append($"\n   late body reapplies so far: {SonsVRMod.LateBodyReapplies}; hold: {GunAim.HoldInfo}");
            if (GunAim.IsLongGun)
            {
                // This includes inactive children, so the bone is found even when its object is
                // switched off.
                var leftHand = GameObject.Find("LocalPlayer").GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "LeftHand");
                if (leftHand != null) sb.Append($"\n   left hand to foregrip: {Vector3.Distance(leftHand.position, GunAim.LeftGripPos):0.000} m; foregrip in body space {GunAim.Fmt(Quaternion.Inverse(_rig.BodyRotation) * (GunAim.LeftGripPos - _rig.BodyPosition))}");
            }
            // The barrel direction as recorded at the end of our LateUpdate, in body space.
            var atEnd = Quaternion.Inverse(_rig.BodyRotation) * GunAim.EndOfFrameBarrel;
            sb.Append($"\n   barrel at end of our LateUpdate: yaw={Mathf.Atan2(atEnd.x, atEnd.z) * Mathf.Rad2Deg:0} pitch={-Mathf.Asin(Mathf.Clamp(atEnd.y, -1f, 1f)) * Mathf.Rad2Deg:0}");
            // Which bone moved after us, looked up by name.
            if (GunAim.WatchedBones.Length == 0)
            {
                // The first call resolves these names once; a name with no match stays null and is
                // skipped in later reports.
                var names = new[] { "Hips", "Spine", "Spine1", "Spine2", "RightShoulder", "RightArm", "RightForeArm", "RightHand", "RightHandWeapon", "NEWITEMS" };
                var all = GameObject.Find("LocalPlayer").GetComponentsInChildren<Transform>(true);
                GunAim.WatchedBones = names.Select(n => all.FirstOrDefault(x => x.name == n)).ToArray();
                sb.Append("\n   (watching bones; run 'gun' again to see which moved after us)");
            }
            else
            {
                // The loop is bounded by both arrays, so an end-of-frame snapshot shorter than the
                // watched list limits how many bones are compared.
                for (int i = 0; i < GunAim.WatchedBones.Length && i < GunAim.EndOfFrameBones.Length; i++)
                {
                    var t = GunAim.WatchedBones[i];
                    if (t == null) continue;
                    sb.Append($"\n   {t.name}: moved {Quaternion.Angle(GunAim.EndOfFrameBones[i], t.rotation):0.0} deg since our LateUpdate");
                }
            }
        }
        var cons = ctrl._projectileTransformConstraint;
        if (cons != null)
        {
            sb.Append($"\n   constraint active={cons._isActive} target={(cons._target != null ? cons._target.name : "-")}");
            AppendTransform("constraintObj", cons.transform);
            AppendTransform("constraintTarget", cons._target);
        }
        var rx = new Regex(_gunRx, RegexOptions.IgnoreCase);
        foreach (var t in gun.transform.GetComponentsInChildren<Transform>(true))
            if (rx.IsMatch(t.name)) AppendTransform("child", t);
        // Controller children that sit under the gun were already printed by the previous loop, so
        // they are skipped here to avoid duplicates.
        foreach (var t in ctrl.transform.GetComponentsInChildren<Transform>(true))
            if (rx.IsMatch(t.name) && !t.IsChildOf(gun.transform)) AppendTransform("ctrlChild", t);
        return sb.ToString();
    }

    private static string WeaponDiag()
    {
        var sb = new StringBuilder();
        var all = UnityEngine.Object.FindObjectsOfType<weaponInfo>();
        foreach (var wi in all)
        {
            if (wi == null) continue;
            sb.Append($"\n   weaponInfo on '{wi.name}' active={wi.gameObject.activeInHierarchy} enabled={wi.enabled} parent={(wi.transform.parent != null ? wi.transform.parent.name : "-")}");
            try
            {
                var cols = wi.WeaponColliders;
                // This continue moves on to the next weaponInfo, leaving only its header line.
                if (cols == null) continue;
                foreach (var c in cols)
                {
                    if (c == null) continue;
                    // The collider's position relative to the game camera, or zero when there is
                    // no camera.
                    var local = _rig.GameCamera != null
                        ? _rig.GameCamera.transform.InverseTransformPoint(c.transform.position) : Vector3.zero;
                    // how far above the ground the collider sits
                    string ground = Physics.Raycast(c.transform.position + Vector3.up * 3f, Vector3.down, out var groundHit, 10f, ~0, QueryTriggerInteraction.Ignore)
                        ? $"{c.transform.position.y - groundHit.point.y:0.00}m above '{groundHit.collider.name}'" : "no ground";
                    // GetIl2CppType gives the game-side collider type, such as the box or capsule
                    // class, rather than the managed wrapper's type.
                    sb.Append($"\n      collider '{c.name}' ({c.GetIl2CppType().Name}) enabled={c.enabled} trigger={c.isTrigger} layer={c.gameObject.layer} " +
                        $"size={c.bounds.size} posFromCam={local} {ground}");
                }
            }
            catch (Exception e) { sb.Append(" colliders? " + e.Message); }
        }
        // The count includes every object found, even null entries that were skipped above.
        return $"{all.Length} weaponInfo" + sb;
    }
}
