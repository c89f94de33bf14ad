using System.Collections.Generic;
using TheForest.Utils;
using UnityEngine;
using Valve.VR;

namespace SonsVR;

public class VRInput
{
    // Keyboard scan codes sent to the game.
    private const ushort KeyEscape = 1, KeyW = 17, KeyE = 18, KeyR = 19, KeyI = 23, KeyA = 30,
        KeyS = 31, KeyD = 32, KeyL = 38, KeyShift = 42, KeyC = 46, KeyB = 48, KeySpace = 57;

    private readonly VRSession _vr;
    private readonly VRRig _rig;
    private readonly UiPanel _ui;
    private readonly HashSet<ushort> _heldKeys = new();
    private bool _lmb, _rmb;
    private VRSession.Controller _l, _r, _lPrev, _rPrev;
    private float _xDownAt = -1f;
    private bool _sprintLatched, _snapReady = true;
    private float _bookTapUntil;
    private bool _xHeldLong;
    // A right B held since the inventory or a menu: no inventory key until it is let go.
    private bool _rBFromMenu;
    private float _nextScroll;

    // Learned degrees per mouse pixel, from what was sent versus how far the
    // camera actually turned, so it fits the player's sensitivity settings.
    private float _yawGain = 0.1f;
    private int _pitchMismatch;
    private float _pitchGain = 0.1f;
    private int _pitchSign = 1;
    private int _sentX, _sentY;
    private float _lastYaw, _lastPitch;
    private bool _haveLast;
    private float _turnRemaining;

    private int _buttonLogs;
    // Set once reading the inventory state has thrown.
    private bool _inventoryApiBroken;
    private bool _loggedInventory;
    private string _lastTouchHand;

    // Mat placed at the near side of the player, facing away from them.
    private bool _matPlaced;
    private readonly List<Renderer> _hiddenBody = new();

    // What the inventory laser is hovering, so a grab can be read in the log.
    private string _invHitName = "";

    // Last cursor position the menu laser set.
    private Vector2Int _lastCursor = new(-1, -1);

    // Whether each hand was in the backpack zone last frame.
    private bool _lInPack, _rInPack;

    // Joystick axes, with hysteresis: tapping forward should not flicker.
    private readonly Dictionary<ushort, bool> _axisState = new();

    private InventoryDrag _drag;

    public static float LastSwingTime = -10f;
    public static float LastAttackTime = -10f;
    private static float _tapAttackUntil = -1f;

    // What the inventory cursor last pointed at, for the log.
    public static string LastInventoryAim = "-";

    // The right hand's item, tracked while the inventory is closed, for a quick
    // draw when the game doesn't have a remembered item to restore.
    public static int LastRightHandItem = 0;
    public static int InventoryGrabs;
    private int _grabLogs;

    private static float _nextHeldCheck;

    // Presses the attack button briefly.
    public static void TapAttack() => _tapAttackUntil = Time.unscaledTime + 0.12f;

    public VRInput(VRSession vr, VRRig rig, UiPanel ui)
    {
        _vr = vr;
        _rig = rig;
        _ui = ui;
        _drag = new InventoryDrag(vr);
    }

    public void Update()
    {
        // Alt+Tab and menus: release everything and let the player alone.
        // Aim tests (Win32Input.Disabled) deliberately keep the loop running,
        // otherwise the test's own key presses would be dropped.
        if ((!Application.isFocused && !Win32Input.Disabled) || !_rig.Enabled || !_rig.HasFrame)
        {
            // Keys and buttons must be let go here, or the game keeps seeing them held while
            // unfocused.
            ReleaseAll();
            _ui?.SetLaser(false, Vector3.zero, Vector3.zero);
            // Stale camera angles would otherwise be read as a huge turn on the first frame back.
            _haveLast = false;
            return;
        }

        // The previous state is saved before the new read so Down() sees an edge across exactly
        // one frame.
        _lPrev = _l;
        _rPrev = _r;
        _l = _vr.GetController(ETrackedControllerRole.LeftHand);
        _r = _vr.GetController(ETrackedControllerRole.RightHand);
        LogButtonChanges();

        bool inventory = InInventory();
        // Tracks the right hand while the inventory is closed, so a quick-draw
        // after stowing the last item still has a remembered item to restore.
        if (!inventory) TrackRightHand();

        UiPanel.InventoryOpen = inventory; // tell the pause menu to stay away
        _rig.FreezeBody = inventory;       // the game stops driving and recentering
        // This must run before _matPlaced is cleared below, or the hidden body would never be
        // shown again.
        if (!inventory && _matPlaced) PlayerBodyVisible(true); // mat's gone: player is back

        if (!inventory)
        {
            _matPlaced = false;
            _drag?.Cancel();
            // Closing the inventory always brings back life size.
            VRRig.Scale = 1f;
        }
        _ui?.SetHandMarker(false, Vector3.zero);
        // A visible or unlocked cursor is taken as a menu. The inventory check above takes
        // precedence.
        bool menuOpen = Cursor.visible || Cursor.lockState != CursorLockMode.Locked;
        _rBFromMenu = (inventory || menuOpen || _rBFromMenu) && _r.Pressed(EVRButtonId.k_EButton_ApplicationMenu);

        if (inventory) InventoryControls();
        else if (menuOpen) MenuControls();
        else GameplayControls();
    }

    // While the inventory is open the player is frozen in place, and their body
    // would sit in the middle of the view. Hide the visible parts of the player
    // while the inventory mat is down, and show them again afterwards.
    private void PlayerBodyVisible(bool visible)
    {
        try
        {
            if (visible)
            {
                // Entries can be destroyed while hidden, so null ones are skipped rather than
                // re-enabled.
                foreach (var r in _hiddenBody) if (r != null) r.enabled = true;
                _hiddenBody.Clear();
                return;
            }

            var player = GameObject.Find("LocalPlayer")?.transform;
            if (player == null) return;
            string[] parts = { "PlayerAnimator", "ClothingSystem", "RaceSystem" };
            foreach (var name in parts)
            {
                var t = player.Find(name);
                if (t == null) continue;
                foreach (var r in t.GetComponentsInChildren<Renderer>(false))
                {
                    // Only renderers that were on get recorded, so restoring never turns on parts
                    // the game had hidden itself.
                    if (r != null && r.enabled) { r.enabled = false; _hiddenBody.Add(r); }
                }
            }
        }
        catch (System.Exception e) { VRLog.Error($"Body visibility: {e.Message}"); }
    }

    /// <summary>
    /// Expects v sorted and non-empty; an empty list throws. p is a fraction, so 20 values at p =
    /// 0.95 read index (int)(0.95 * 19) = 18.
    /// </summary>
    internal static float Percentile(List<float> v, float p)
        => v[Mathf.Clamp((int)(p * (v.Count - 1)), 0, v.Count - 1)];

    // Puts the inventory mat where its items' own bounds are (with half a metre
    // of slack around the crafting area), scaled down so that every one of them
    // is within arm's length.
    private void PlaceMatWithinReach(Camera cam)
    {
        static float Pct(List<float> values, float at)
            => values[Mathf.Clamp((int)(at * (values.Count - 1)), 0, values.Count - 1)];

        // Runs once per opening and only while the inventory camera is the game camera, so the mat
        // stays put while the player reaches over it.
        if (_matPlaced || cam == null || !cam.name.Contains("Inventory")) return;
        var cursor = InventoryCursor.Transform;
        if (cursor == null) return;
        var normal = cursor.parent != null ? cursor.parent.up : Vector3.up;
        var toCam = Vector3.ProjectOnPlane(cam.transform.forward, normal);
        // The camera is looking along the mat normal, so there is no facing to build from. Bail
        // out and try again next frame.
        if (toCam.sqrMagnitude < 1e-4f) return;
        toCam.Normalize();
        var right = Vector3.Cross(normal, toCam);

        // Keep only the yaw, so the player never faces up or down.
        var flatToCam = new Vector3(toCam.x, 0, toCam.z);
        var matRot = Quaternion.LookRotation(flatToCam.normalized);

        // Extent of the items along each axis, percentiles rather than outliers.
        var rs = new List<float>();
        var us = new List<float>();
        foreach (var item in UnityEngine.Object.FindObjectsOfType<Sons.Inventory.InventoryLayoutItem>())
        {
            if (item == null || !item.gameObject.activeInHierarchy) continue;
            var delta = item.transform.position - cursor.position;
            rs.Add(Vector3.Dot(delta, right));
            us.Add(Vector3.Dot(delta, toCam));
        }
        if (rs.Count == 0) return;
        rs.Sort(); us.Sort();
        // The 5th and 95th percentiles keep one stray item far away from blowing up the mat size.
        float r0 = Pct(rs, 0.05f), r1 = Pct(rs, 0.95f);
        float u0 = Pct(us, 0.05f), u1 = Pct(us, 0.95f);
        var craft = InventoryDrag.CraftingAreaCenter();
        if (craft.HasValue)
        {
            var cd = craft.Value - cursor.position;
            float cr = Vector3.Dot(cd, right);
            float cu = Vector3.Dot(cd, toCam);
            // The crafting area gets 0.5 m of slack to each side and 0.25 m in depth, so it is
            // always inside the reachable span even when no items lie near it.
            r0 = Mathf.Min(r0, cr - 0.5f); r1 = Mathf.Max(r1, cr + 0.5f);
            u0 = Mathf.Min(u0, cu - 0.25f); u1 = Mathf.Max(u1, cu + 0.25f);
        }
        float w = r1 - r0, d = u1 - u0;
        var center = cursor.position + right * ((r0 + r1) * 0.5f) + toCam * ((u0 + u1) * 0.5f);

        // The scale is clamped, so a very large mat is shown at most at 1/8 size.
        float scale = Mathf.Clamp(Mathf.Max(w / Settings.MatReachWidth, d / Settings.MatReachDepth), 1f, Settings.MatMaxScale);
        // The mat is fitted to a 1.2 m wide, 0.6 m deep reach. A 3.6 x 1.2 m span gives max(3, 2)
        // = 3, so it is shown at 1/3 size. Anything smaller stays at 1.
        VRRig.Scale = scale;
        // Position: stand at the near edge of the mat, looking across it.
        var stand = center - matRot * (new Vector3(0, -Settings.MatBelowHead, Settings.MatForward) * scale);
        // The yaw-only rotation keeps "up" vertical, so the pose sits 0.5 m above and 0.38 m back
        // from the centre, times scale. At scale 3 that is 1.5 m above and 1.14 m back.
        _rig.SetFrozenPose(stand, matRot);
        PlayerBodyVisible(false);
        _matPlaced = true;
        VRLog.Msg($"Inventory mat: items span {w:0.0} x {d:0.0} m; shown at 1/{scale:0.0} size so all of it is within reach.");
    }

    // The hand, if it's within a short stretch of the mat plane (either side, so
    // items can still be picked up and dragged). The hand closest to the plane wins.
    private (string, Vector3) TouchingHand()
    {
        var cursor = InventoryCursor.Transform;
        if (cursor == null) return (null, default);
        var normal = cursor.parent != null ? cursor.parent.up : Vector3.up;
        (string, Vector3, float)? best = null;
        foreach (var (name, c) in new[] { ("R", _r), ("L", _l) })
        {
            if (!c.PoseValid) continue;
            // A few centimetres past the grip, where items are actually held.
            var hand = _rig.TrackingToWorld(c.Position + c.Rotation * new Vector3(0, 0, 0.05f));
            float h = Vector3.Dot(hand - cursor.position, normal);
            // The band is scaled with the mat: 8 cm above and 20 cm below at scale 1, 24 cm and 60
            // cm at scale 3. More room is given below so a hand pressing through the mat still
            // counts.
            float reach = 0.08f * VRRig.Scale;
            if (h > reach || h < -0.2f * VRRig.Scale) continue;
            var onPlane = hand - normal * h;
            // Strictly closer wins, and the right hand is checked first, so a tie goes to the
            // right hand.
            if (best == null || Mathf.Abs(h) < Mathf.Abs(best.Value.Item3))
                best = (name, onPlane, h);
        }
        return best.HasValue ? (best.Value.Item1, best.Value.Item2) : (null, default);
    }

    // Logs the first grabs: where the mouse was and what the camera sees under
    // the cursor, so a grab that misses can be read in the log.
    private void LogGrab(Camera cam)
    {
        // The counter rises even when there is no camera, so at most 12 grabs are ever logged.
        if (_grabLogs++ >= 12 || cam == null) return;
        try
        {
            string mpos;
            // Reading the legacy mouse can throw when only the new input system is active. It is
            // caught on its own so the rest of the line still logs.
            try { var m = UnityEngine.Input.mousePosition; mpos = $"({m.x:0},{m.y:0})"; }
            catch { mpos = "n/a"; }
            var im = UnityEngine.InputSystem.Mouse.current;
            string impos = im != null ? $"({im.position.ReadValue().x:0},{im.position.ReadValue().y:0})" : "n/a";
            string hit = "(nothing)";
            bool item = false;
            if (Physics.Raycast(cam.ScreenPointToRay(new Vector3(_lastCursor.x, _lastCursor.y, 0f)),
                    out var h, 50f, ~0, QueryTriggerInteraction.Collide) && h.collider != null)
            {
                hit = $"{h.collider.name} (layer {h.collider.gameObject.layer}, trigger={h.collider.isTrigger})";
                item = h.collider.GetComponentInParent<Sons.Inventory.InventoryLayoutItem>() != null;
            }
            VRLog.Msg($"Grab: laser hit '{_invHitName}', cursor target {_lastCursor}, legacy mouse {mpos}, " +
                      $"input-system mouse {impos}, camera sees {hit}, inventory item={item}");
        }
        catch (System.Exception e) { VRLog.Error($"Grab log failed: {e.Message}"); }
    }

    private bool InInventory()
    {
        // After one failure, inventory mode stays off for the session rather than throwing every
        // frame.
        if (_inventoryApiBroken) return false;
        try { return LocalPlayer.IsInInventory; }
        catch (System.Exception e)
        {
            _inventoryApiBroken = true;
            VRLog.Error($"Can't read inventory state, VR inventory disabled: {e.Message}");
            return false;
        }
    }

    // The backpack: the controller behind the head and not far below it, as
    // when reaching over the shoulder.
    private bool InBackpackZone(VRSession.Controller c)
    {
        if (!c.PoseValid || !_vr.HeadValid) return false;
        // Undoing the rig's centre yaw makes z the player's facing direction, so z < 0 means
        // behind the head. Lower than 35 cm below it doesn't count.
        var local = Quaternion.Euler(0, -_rig.CenterYaw, 0) * (c.Position - _vr.HeadPosition);
        return local.z < Settings.BackpackBehind && local.y > Settings.BackpackBelow;
    }
    private bool BackpackHand(VRSession.Controller c, VRSession.Controller prev, ref bool wasIn, ETrackedControllerRole role)
    {
        bool inZone = InBackpackZone(c);
        // A light pulse on entering the zone tells the player they're there before they grip. The
        // stronger pulse confirms the grip.
        if (inZone && !wasIn) _vr.Haptic(role, 600);
        wasIn = inZone;
        if (inZone && Down(c, prev, EVRButtonId.k_EButton_Grip))
        {
            _vr.Haptic(role, 3000);
            ToggleInventory();
            VRLog.Msg("Backpack!");
        }
        // Callers use this to keep the hand's grip from also grabbing, aiming or reloading.
        return inZone;
    }

    // The right hand in the backpack zone draws or stows the held item instead
    // of opening the inventory.
    public static int QuickDraws;
    private bool QuickDrawHand(VRSession.Controller c, VRSession.Controller prev, ref bool wasIn)
    {
        bool zone = InBackpackZone(c);
        if (zone && !wasIn) _vr.Haptic(ETrackedControllerRole.RightHand, 600);
        wasIn = zone;
        if (zone && Down(c, prev, EVRButtonId.k_EButton_Grip))
        {
            string line = QuickDraw();
            _vr.Haptic(ETrackedControllerRole.RightHand, 3000);
            VRLog.Msg("Quick draw: " + line);
            QuickDraws++;
            LastQuickDraw = line;
        }
        return zone;
    }
    public static string LastQuickDraw = "-";

    public static void ToggleInventory()
    {
        try
        {
            var inv = LocalPlayer.Inventory;
            // With no inventory object, or on any exception below, this falls back to the game's
            // own inventory key.
            if (inv == null) { Tap(KeyI); return; }
            if (LocalPlayer.IsInInventory) inv.Close(false);
            else inv.Open();
        }
        catch { Tap(KeyI); }
    }

    // The game's RightHandItem read, every 0.5 s, while the inventory is closed.
    private static void TrackRightHand()
    {
        // The item is polled every 0.5 s at most. A null hand leaves the last known item in place.
        if (Time.unscaledTime < _nextHeldCheck) return;
        _nextHeldCheck = Time.unscaledTime + 0.5f;
        try { var held = LocalPlayer.Inventory?.RightHandItem; if (held != null) LastRightHandItem = held._itemID; }
        catch { }
    }

    // Stows the item in the right hand, or draws the last one held there, and
    // says what happened.
    public static string QuickDraw()
    {
        try
        {
            var inv = LocalPlayer.Inventory;
            if (inv == null) return "no inventory";
            var held = inv.RightHandItem;
            if (held != null)
            {
                int heldId = held._itemID;
                // The item is remembered before it is stowed, so the next quick draw brings this
                // same item back.
                LastRightHandItem = heldId;
                inv.ToggleRightHandItem(heldId);
                return $"stowed item {heldId}";
            }
            int id = LastRightHandItem;
            // 0 or less means nothing is remembered. The game's previous item is then the
            // fallback.
            if (id <= 0)
            {
                var back = inv.PreviousRightHandItem;
                if (back != null) id = back._itemID;
            }
            if (id <= 0) return "nothing to draw yet (equip something once from the inventory)";
            return inv.TryEquip(id, false, false, false) ? $"drew item {id}" : $"couldn't draw item {id} (not in your backpack?)";
        }
        catch (System.Exception e) { return "failed: " + e.Message; }
    }

    // Where a hand is, projected onto the mat plane: vertical offset from the
    // plane drops out, so a drag never lifts or drops the item.
    private Vector3 HandMatPoint(VRSession.Controller c, bool right,
                                             Transform cursor, Vector3 normal)
    {
        if (!c.PoseValid) return cursor.position;
        var hand = _rig.TrackingToWorld(c.Position + c.Rotation * new Vector3(0, 0, 0.05f));
        // The offset is height above the mat along its normal. From 0.35 m (times scale) up, the
        // right hand aims instead of touching.
        float offset = Vector3.Dot(hand - cursor.position, normal);
        // Right hand held high above the mat: cast a ray from the controller
        // along its pointing direction onto the plane instead.
        if (right && offset >= 0.35f * VRRig.Scale)
        {
            var origin = _rig.TrackingToWorld(c.Position);
            var dir = _rig.TrackingToWorld(c.Rotation * Quaternion.Euler(Settings.LaserPitch, 0, 0)) * Vector3.forward;
            var plane = new Plane(normal, cursor.position);
            // A ray parallel to the mat or pointing away from it falls through to the plain
            // projection.
            if (plane.Raycast(new Ray(origin, dir), out float dist)) return origin + dir * dist;
        }
        return hand - normal * offset;
    }

    void InventoryControls()
    {
        ReleaseGameplayKeys();
        _turnRemaining = 0f;
        _haveLast = false;
        _ui?.SetLaser(false, default, default);
        _ui?.SetHandMarker(false, default);

        if (!_loggedInventory) { _loggedInventory = true; VRLog.Msg("Inventory mode on (touch or laser, grip/trigger to grab)."); }

        var cam = _rig.GameCamera;
        PlaceMatWithinReach(cam);

        // The hand that is close to the mat moves the cursor; otherwise the
        // right hand's laser does.
        var (touch, onPlane) = TouchingHand();
        // The backpack is checked before the drag and the click so a hand in the zone is left out
        // of both.
        bool rInBackpack = BackpackHand(_r, _rPrev, ref _rInPack, ETrackedControllerRole.RightHand);
        bool lInBackpack = BackpackHand(_l, _lPrev, ref _lInPack, ETrackedControllerRole.LeftHand);
        var clicking = _r;
        var clickRole = ETrackedControllerRole.RightHand;
        if (touch != null)
        {
            InventoryCursor.MoveToPoint(onPlane);
            _ui?.SetHandMarker(true, onPlane);
            clicking = touch == "L" ? _l : _r;
            clickRole = touch == "L" ? ETrackedControllerRole.LeftHand : ETrackedControllerRole.RightHand;
            _invHitName = "touch(" + touch + "):" + InventoryCursor.Hovered();
            // The pulse fires only when the touching hand changes, not every frame it stays down.
            if (touch != _lastTouchHand) _vr.Haptic(clickRole, 400);
        }
        else if (cam != null && _r.PoseValid)
        {
            var origin = _rig.TrackingToWorld(_r.Position);
            var dir = _rig.TrackingToWorld(_r.Rotation * Quaternion.Euler(Settings.LaserPitch, 0, 0)) * Vector3.forward;
            Vector3 laserEnd;
            if (InventoryCursor.MoveToLaser(origin, dir, out laserEnd))
                _invHitName = "laser:" + InventoryCursor.Hovered();
            else { laserEnd = origin + dir * 3f; _invHitName = "(laser misses the mat)"; }
            _ui?.SetLaser(true, origin, laserEnd);
            _ui?.SetHandMarker(true, laserEnd);
        }
        _lastTouchHand = touch;
        LastInventoryAim = _invHitName;

        // Drag an item across the mat with either hand that isn't in the
        // backpack zone. Runs before this frame's click, which is skipped while
        // a drag holds an item.
        var t = InventoryCursor.Transform;
        if (t != null)
        {
            var normal = t.parent != null ? t.parent.up : Vector3.up;
            // Drag runs before the click so that an item picked up this frame suppresses the
            // left-button press below.
            if (!rInBackpack) _drag.Update(_r, _rPrev, HandMatPoint(_r, true, t, normal), normal, ETrackedControllerRole.RightHand);
            if (!lInBackpack) _drag.Update(_l, _lPrev, HandMatPoint(_l, false, t, normal), normal, ETrackedControllerRole.LeftHand);
        }

        // The backpack check follows the hand doing the clicking, not always the right.
        bool click = (clickRole == ETrackedControllerRole.LeftHand ? !lInBackpack : !rInBackpack) && !_drag.Holding &&
                     clicking.Pressed(EVRButtonId.k_EButton_Axis1);
        if (click && !_lmb) { _vr.Haptic(clickRole, 1500); LogGrab(cam); InventoryGrabs++; }
        SetMouse(Win32Input.Button.Left, ref _lmb, click);
        SetMouse(Win32Input.Button.Right, ref _rmb, false);
        if (Down(_r, _rPrev, EVRButtonId.k_EButton_ApplicationMenu)) ToggleInventory();
        if (Down(_l, _lPrev, EVRButtonId.k_EButton_ApplicationMenu)) Tap(KeyEscape);

        float scroll = _r.Stick.y;
        if (Mathf.Abs(scroll) > 0.5f && Time.unscaledTime >= _nextScroll)
        {
            Win32Input.Wheel(scroll > 0 ? 1 : -1);
            _nextScroll = Time.unscaledTime + 0.12f;
        }
    }

    void MenuControls()
    {
        ReleaseGameplayKeys();
        _turnRemaining = 0f;
        _haveLast = false;

        // Right hand becomes a laser pointer onto the menu panel.
        if (_ui != null && _ui.Visible && _r.PoseValid)
        {
            var origin = _rig.TrackingToWorld(_r.Position);
            var dir = _rig.TrackingToWorld(_r.Rotation * Quaternion.Euler(Settings.LaserPitch, 0, 0)) * Vector3.forward;
            if (_ui.Raycast(origin, dir, out var uv, out var end))
            {
                _ui.SetLaser(true, origin, end);
                // Panel UV maps straight to screen pixels: uv (0.5, 0.25) on 1920 x 1080 gives
                // (960, 270).
                var target = new Vector2Int((int)(uv.x * Screen.width),
                                                        (int)(uv.y * Screen.height));
                // Sensor noise moves the ray a pixel or two; don't spam the mouse.
                // Hold off right after a keypress warp, or the stale laser pull
                // fights the very button the player just pressed.
                if ((Mathf.Abs(target.x - _lastCursor.x) + Mathf.Abs(target.y - _lastCursor.y) > 2) &&
                    Time.unscaledTime >= TestHarness.SuppressLaserCursorUntil)
                {
                    Win32Input.SetCursorInGame(target.x, target.y, Screen.height);
                    _lastCursor = target;
                }
            }
            else _ui.SetLaser(true, origin, origin + dir * 3f);
        }
        else _ui?.SetLaser(false, default, default);

        bool click = _r.Pressed(EVRButtonId.k_EButton_Axis1) || _l.Pressed(EVRButtonId.k_EButton_Axis1);
        SetMouse(Win32Input.Button.Left, ref _lmb, click);
        SetMouse(Win32Input.Button.Right, ref _rmb, false);
        if (Down(_r, _rPrev, EVRButtonId.k_EButton_ApplicationMenu)) Tap(KeyEscape);

        float scroll = _r.Stick.y;
        if (Mathf.Abs(scroll) > 0.5f && Time.unscaledTime >= _nextScroll)
        {
            Win32Input.Wheel(scroll > 0 ? 1 : -1);
            _nextScroll = Time.unscaledTime + 0.12f;
        }
    }

    void GameplayControls()
    {
        _ui?.SetLaser(false, default, default); // laser is for menus and inventory only

        // Movement (+ climbing/swimming drive plain W/S)
        Vector2 stick = _l.Stick;
        Hold(KeyW, Axis(stick.y, KeyW) || ClimbMotion.Up || ClimbMotion.SwimForward);
        Hold(KeyS, Axis(-stick.y, KeyS) || ClimbMotion.Down);
        Hold(KeyD, Axis(stick.x, KeyD));
        Hold(KeyA, Axis(-stick.x, KeyA));
        // Sprint latches on a stick click and stays on without holding.
        if (Down(_l, _lPrev, EVRButtonId.k_EButton_Axis0)) _sprintLatched = true;
        // Letting the stick fall under 0.2 unlatches it.
        if (stick.magnitude < 0.2f) _sprintLatched = false; // stopping drops the run too
        Hold(KeyShift, _sprintLatched);

        // Left hand over the shoulder opens the backpack; the right hand there
        // quick-draws, unless the quiver owns it.
        bool lInPack = BackpackHand(_l, _lPrev, ref _lInPack, ETrackedControllerRole.LeftHand);
        bool rInPack = !Archery.QuiverActive && QuickDrawHand(_r, _rPrev, ref _rInPack);

        Hold(KeyE, _l.Pressed(EVRButtonId.k_EButton_Axis1) || WorldGrab.InteractHeld);
        Hold(KeyR, _l.Pressed(EVRButtonId.k_EButton_Grip) && !lInPack && !GunAim.Supporting && !GunAim.NearForegrip && !ManualReload.HandlesHeld && !WorldGrab.LeftGripBusy);

        // Book: quick X taps open and close the book; a held X toggles the
        // lighter instead.
        bool xNow = _l.Pressed(EVRButtonId.k_EButton_A);
        if (xNow && _xDownAt < 0) _xDownAt = Time.unscaledTime;
        // Past 0.5 s the lighter toggles once. _xHeldLong stops a repeat, and a B tap on release.
        if (xNow && _xDownAt >= 0 && !_xHeldLong && Time.unscaledTime - _xDownAt > 0.5f)
        {
            _xHeldLong = true;
            Lighter.Toggle("held X");
        }
        if (!xNow && _xDownAt >= 0)
        {
            // Only a release before 0.5 s opens the book. B is then held for 0.1 s rather than
            // tapped.
            if (!_xHeldLong) _bookTapUntil = Time.unscaledTime + 0.1f;
            _xDownAt = -1f;
            _xHeldLong = false;
        }
        Hold(KeyB, Time.unscaledTime < _bookTapUntil);
        // The lighter key is held for as long as Lighter asks for it.
        Hold(KeyL, Time.unscaledTime < Lighter.PressUntil);
        if (Down(_l, _lPrev, EVRButtonId.k_EButton_ApplicationMenu)) Tap(KeyEscape);

        // Right hand: jump, inventory, crouch
        Hold(KeySpace, _r.Pressed(EVRButtonId.k_EButton_A));
        Hold(KeyI, _r.Pressed(EVRButtonId.k_EButton_ApplicationMenu) && !_rBFromMenu && !ManualReload.UsesRightB);
        Hold(KeyC, _r.Pressed(EVRButtonId.k_EButton_Axis0) || RealCrouch.PressCrouch);

        // Attack (dig/chop/fight).
        bool attack = _r.Pressed(EVRButtonId.k_EButton_Axis1) || Time.unscaledTime < _tapAttackUntil ||
                      Archery.HoldAttack;
        // Only the rising edge is stamped, so holding attack doesn't keep moving the time.
        if (attack && !_lmb) LastAttackTime = Time.unscaledTime;
        SetMouse(Win32Input.Button.Left, ref _lmb, attack);
        // Right grip: aim or block with the right mouse button, unless the hand
        // is busy with the backpack, a grab, a throwable or a bow.
        SetMouse(Win32Input.Button.Right, ref _rmb,
                 (_r.Pressed(EVRButtonId.k_EButton_Grip) && !rInPack && !WorldGrab.RightGripBusy && !Throwing.HoldingThrowable && !GunAim.BowOut && !Blocking.PhysicalWithMelee) ||
                 GunAim.Supporting || Blocking.Active);

        // Turning
        float turn = _r.Stick.x;
        if (Settings.SmoothTurn)
        {
            // The 0.2 dead zone is remapped to 0..1. A stick at 0.6 turns at (0.6 - 0.2) / 0.8 =
            // half speed.
            if (Mathf.Abs(turn) > 0.2f)
                _turnRemaining += (turn - Mathf.Sign(turn) * 0.2f) / 0.8f * Settings.SmoothTurnSpeed * Time.unscaledDeltaTime;
        }
        else if (_snapReady && Mathf.Abs(turn) > 0.7f)
        {
            _turnRemaining += Mathf.Sign(turn) * Settings.SnapTurnDegrees;
            _snapReady = false;
        }
        // The gap between 0.7 and 0.3 means the stick has to come back near centre before another
        // snap.
        if (Mathf.Abs(turn) < 0.3f) _snapReady = true;

        DriveCamera();
    }

    // The mouse is relative, so the camera is turned by sending deltas and
    // reading back how far it actually moved. The degrees-per-pixel gain
    // depends on the player's settings, so it is learned from that feedback,
    // and a pitch that keeps moving the wrong way flips the sign (inverted look).
    private void DriveCamera()
    {
        var cam = _rig.GameCamera;
        if (cam == null) return;

        var angles = cam.transform.eulerAngles;
        float yaw = angles.y;
        // Pitch is kept signed so it can be compared and clamped around level.
        float pitch = Signed(angles.x);

        if (_haveLast)
        {
            float gotYaw = Mathf.DeltaAngle(_lastYaw, yaw);   // + = moved right
            float gotPitch = pitch - _lastPitch;              // + = moved down

            // Yaw is learned only from moves of at least 4 pixels that turned more than 0.05° the
            // same way. Smaller ones are mostly noise.
            if (Mathf.Abs(_sentX) >= 4 && Mathf.Abs(gotYaw) > 0.05f && Mathf.Sign(gotYaw) == Mathf.Sign(_sentX))
                _yawGain = Mathf.Clamp(Mathf.Lerp(_yawGain, gotYaw / _sentX, 0.25f), 0.002f, 2f);

            if (Mathf.Abs(_sentY) >= 4 && Mathf.Abs(gotPitch) > 0.05f)
            {
                float ratio = gotPitch / _sentY;
                if (Mathf.Sign(ratio) != _pitchSign)
                {
                    // The sign flips only after 4 mismatches in a row. A matching sample resets
                    // the count, so one stray frame can't invert the look.
                    if (++_pitchMismatch >= 4) { _pitchSign = -_pitchSign; _pitchMismatch = 0; VRLog.Msg("Detected inverted look; adjusting."); }
                }
                else
                {
                    _pitchMismatch = 0;
                    _pitchGain = Mathf.Clamp(Mathf.Lerp(_pitchGain, Mathf.Abs(ratio), 0.25f), 0.002f, 2f);
                }
            }
            // Only turns the mod asked for are paid off. Head movement with nothing sent leaves
            // the target alone.
            if (_sentX != 0) _turnRemaining -= gotYaw;
        }

        int sendX = 0;
        // Only 60% of the estimate is sent each frame, so a wrong gain undershoots instead of
        // overshooting. 30° left at 0.1°/px sends 180 px, capped at 400. Under 1° is kept, so a
        // slow smooth turn (under 1° a frame) adds up instead of being dropped.
        if (Mathf.Abs(_turnRemaining) > 1f)
            sendX = (int)Mathf.Clamp(_turnRemaining / _yawGain * 0.6f, -400f, 400f);

        // Pitch follows the headset, clamped short of straight up and down.
        int sendY = 0;
        float desiredPitch = Mathf.Clamp(Signed(_rig.HeadWorldRotation.eulerAngles.x), -80f, 80f);
        float pitchErr = desiredPitch - pitch;
        // A 1.5° dead band stops pitch hunting. A 20° error at 0.1°/px sends 100 px, capped at
        // 300.
        if (Mathf.Abs(pitchErr) > 1.5f)
            sendY = (int)Mathf.Clamp(pitchErr / _pitchGain * 0.5f * _pitchSign, -300f, 300f);

        Win32Input.MouseMove(sendX, sendY);

        _sentX = sendX;
        _sentY = sendY;
        _lastYaw = yaw;
        _lastPitch = pitch;
        _haveLast = true;
    }

    // Joystick directions become held keys with hysteresis so tapping forward
    // doesn't flicker the key.
    private bool Axis(float v, ushort key)
    {
        _axisState.TryGetValue(key, out bool on);
        // Hysteresis: the key turns on above 0.45 and stays on until the axis drops to 0.3.
        on = on ? v > 0.3f : v > 0.45f;
        _axisState[key] = on;
        return on;
    }

    private void Hold(ushort key, bool down)
    {
        // The set makes each key send exactly one down and one up, however many frames it is asked
        // for.
        if (down && _heldKeys.Add(key)) Win32Input.Key(key, true);
        else if (!down && _heldKeys.Remove(key)) Win32Input.Key(key, false);
    }

    private static void Tap(ushort key) { Win32Input.Key(key, true); Win32Input.Key(key, false); }

    private static void SetMouse(Win32Input.Button b, ref bool state, bool down)
    {
        // The Win32 button event is sent only on a change of state.
        if (down == state) return;
        state = down;
        Win32Input.MouseButton(b, down);
    }

    private static bool Down(VRSession.Controller now, VRSession.Controller prev, EVRButtonId b)
        => now.Pressed(b) && !prev.Pressed(b);

    /// <summary>
    /// Unity gives 0..360, so 350 becomes -10.
    /// </summary>
    private static float Signed(float angle) => angle > 180f ? angle - 360f : angle;

    private void ReleaseGameplayKeys()
    {
        foreach (var k in _heldKeys) Win32Input.Key(k, false);
        _heldKeys.Clear();
        // Hysteresis restarts from off, so a key doesn't come back held after a menu.
        _axisState.Clear();
        _sprintLatched = false;
    }

    private void ReleaseAll()
    {
        ReleaseGameplayKeys();
        SetMouse(Win32Input.Button.Left, ref _lmb, false);
        SetMouse(Win32Input.Button.Right, ref _rmb, false);
        _turnRemaining = 0f;
    }

    private void LogButtonChanges()
    {
        // At most 60 button-change lines are logged per session.
        if (_buttonLogs >= 60) return;
        if (_l.Buttons != _lPrev.Buttons || _r.Buttons != _rPrev.Buttons)
        {
            _buttonLogs++;
            VRLog.Msg($"Buttons L=0x{_l.Buttons:X} R=0x{_r.Buttons:X} (connected L={_l.Connected} R={_r.Connected})");
        }
    }
}
