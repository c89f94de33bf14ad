using HarmonyLib;
using TheForest.Utils;
using UnityEngine;
using Valve.VR;

namespace SonsVR;

// Gesture throwing: releasing the right grip with a fast hand swing throws the held item.
// Ranged throwables get a pending aim direction and a tapped attack; hand-thrown items are
// passed to WorldGrab with the swing velocity. Grenades must be armed first by pulling the pin
// with the left hand; the molotov is lit by bringing both hands together.
internal static class Throwing
{
    private static VRSession _vr;
    private static VRRig _rig;
    private static bool _rGripPrev;
    private static bool _lGripPrev;

    // Items thrown straight from the hand rather than through a ranged controller.
    private static readonly System.Collections.Generic.HashSet<int> _handThrown =
        new() { 393, 474, 476 };

    private static int _armedItem;
    private static Vector3 _pinGrab;
    private static bool _pinPulling;

    public static int Throws;

    private const int Grenade = 381;
    private const int GrenadeAmmo = 382;
    private const int Molotov = 388;
    private const int Lighter = 413;

    public static bool HoldingThrowable { get; private set; }
    private static float _pendingUntil = -1f;

    public static Vector3? ThrowDirection;
    // One-shot aim for the next ranged throw.
    private static Vector3 _pendingDir;
    private static float _pendingStrength;

    /// <summary>
    /// The out values are filled even when the throw has expired. A true result clears the
    /// deadline, so each throw is consumed at most once.
    /// </summary>
    public static bool TakePendingThrow(out Vector3 dir, out float strength)
    {
        dir = _pendingDir;
        strength = _pendingStrength;
        if (Time.unscaledTime > _pendingUntil) return false;
        _pendingUntil = -1f;
        return true;
    }

    // Peek without consuming; the pending throw expires on its own.
    public static bool PeekPendingThrow(out Vector3 dir)
    {
        dir = _pendingDir;
        return Time.unscaledTime <= _pendingUntil;
    }

    public static void Init(VRSession vr, VRRig rig)
    {
        _vr = vr;
        _rig = rig;
    }

    /// <summary>
    /// Returns 0 for an empty hand. Any exception while reading the inventory also counts as an
    /// empty hand.
    /// </summary>
    private static int RightItem()
    {
        try { var ri = LocalPlayer.Inventory?.RightHandItem; return ri != null ? ri._itemID : 0; }
        catch { return 0; }
    }

    public static string LastEvent = "";

    /// <summary>
    /// A null or unreadable controller is not throwable. Any ranged weapon id missing from the list
    /// below counts as throwable.
    /// </summary>
    private static bool IsRangedThrowable(Sons.Weapon.RangedWeaponController c)
    {
        if (c == null) return false;
        int id;
        try { id = c.GetRangedWeapon()._weaponItemId; } catch { return false; }
        // Firearms and bows are fired, not thrown.
        return id is not (355 or 386 // pistol, sniper
            or 358 or 361 or 365 // shotgun family
            or 360 or 443 // slingshot, crossbow
            or 459); // blowing gun
    }

    public static void Update()
    {
        HoldingThrowable = false;
        var mode = Settings.ThrowMode;
        // Gesture throwing is off in Button mode, outside VR, or while the menu cursor is up.
        // Arming is dropped in each case.
        if (mode == "Button" || !SonsVRMod.VRActive || SonsVRMod.MenuCursor) { _armedItem = 0; return; }
        int item = RightItem();
        var gun = GunAim.Held;
        bool held = gun != null && IsRangedThrowable(gun);
        bool thrownByHand = _handThrown.Contains(item);
        // Nothing throwable held: reset arming and edge state.
        if (!held && !thrownByHand) { _armedItem = 0; _rGripPrev = false; return; }
        HoldingThrowable = true;

        // Switching thrown items cancels the other one's armed state.
        if (_armedItem != 0 && _armedItem != item) _armedItem = 0;

        var rc = _vr.GetController(ETrackedControllerRole.RightHand);
        var lc = _vr.GetController(ETrackedControllerRole.LeftHand);
        // A controller without a valid pose reads as not gripping.
        bool rGrip = rc.PoseValid && rc.Pressed(EVRButtonId.k_EButton_Grip);
        bool lGrip = lc.PoseValid && lc.Pressed(EVRButtonId.k_EButton_Grip);
        Vector3 rightHand = _rig.TrackingToWorld(rc.Position);
        Vector3 leftHand = _rig.TrackingToWorld(lc.Position);

        // The grenade-ammo item needs arming just like the grenade.
        bool grenade = item is Grenade or GrenadeAmmo or Molotov;
        // Pull-pin: gripping with the left hand close to the right takes hold of the pin,
        // pulling the left hand away arms the grenade. Molotov: bringing the hands together lights it.
        if (grenade && _armedItem != item)
        {
            float gap = Vector3.Distance(leftHand, rightHand);
            if (item == Molotov)
            {
                // The molotov lights on hand proximity alone (under 0.12 world units), with no
                // grip needed.
                if (gap < Settings.ArmReach) Arm(item, "molotov lit");
            }
            else
            {
                // Only a fresh left-grip press counts. A grip already held when the hands come
                // together does not start a pin pull.
                if (lGrip && !_lGripPrev && gap < Settings.ArmReach)
                { _pinPulling = true; _pinGrab = leftHand; Buzz(ETrackedControllerRole.LeftHand, 800); }
                if (_pinPulling && !lGrip) _pinPulling = false; // let go: put it back
                // Grabbing needs a gap under 0.12 and arming needs one over about 0.2. The band
                // between keeps a single grab from arming on the spot.
                if (_pinPulling && Vector3.Distance(leftHand, rightHand) > 0.19999999f)
                { _pinPulling = false; Arm(item, "pin pulled"); }
            }
        }
        // This is updated every frame, even when not arming, so the press edge above stays
        // accurate.
        _lGripPrev = lGrip;

        // Release edge: real hand speed in world units per second,
        // tracking velocity times the device's rotation times world scale.
        if (_rGripPrev && !rGrip)
        {
            // Example: 3 m/s of tracked hand speed at world scale 1 gives 3, which passes the 2
            // threshold.
            Vector3 vel = _rig.TrackingToWorld(Quaternion.identity) * rc.Velocity * VRRig.WorldScaleNow;
            // A slower release is ignored, so letting go gently never throws.
            if (vel.magnitude >= Settings.ThrowSpeed)
            {
                // An unarmed grenade or molotov only gets a buzz and a message. The item stays in
                // hand.
                if (grenade && _armedItem != item)
                {
                    LastEvent = item == Molotov ? "light it first" : "pull the pin first";
                    Buzz(ETrackedControllerRole.RightHand, 400);
                }
                else Throw(item, gun, held, vel, mode == "Real throw + aim assist");
            }
        }
        _rGripPrev = rGrip;
    }

    private static void Arm(int item, string what)
    {
        _armedItem = item;
        LastEvent = what;
        Buzz(ETrackedControllerRole.LeftHand, 2500);
        Buzz(ETrackedControllerRole.RightHand, 2500);
    }

    private static void Throw(int item, Sons.Weapon.RangedWeaponController ctrl, bool ranged, Vector3 vel, bool assist)
    {
        // aim assist: blend the hand direction halfway toward the gaze
        Vector3 dir = vel.normalized;
        if (assist)
        {
            var gaze = _rig.HeadWorldRotation * Vector3.forward;
            dir = Vector3.Slerp(dir, gaze, 0.5f).normalized;
        }
        try
        {
            if (ranged)
            {
                _pendingDir = dir;
                // Speed divided by 5, clamped to 0.5..1.6. Example: 5 gives 1.0, 2 gives 0.4
                // (clamped to 0.5), and 10 gives 2 (clamped to 1.6).
                _pendingStrength = Mathf.Clamp(vel.magnitude / 5f, 0.5f, 1.6f);
                // The aim stays available for 3 s for the fire path to take.
                _pendingUntil = Time.unscaledTime + 3f; // consumed on fire
                // An attack tap through VRInput, the same path the mouse takes.
                VRInput.TapAttack();
                LastEvent = $"throwing item {item}";
            }
            else
            {
                // hand the swing velocity to WorldGrab, then throw the item from the hand
                WorldGrab.ThrowNext(item, dir * vel.magnitude * Settings.ThrowBoost);
                LocalPlayer.Inventory.ThrowRightHandItem(item);
                LastEvent = $"threw item {item} at {vel.magnitude:0.0} m/s";
            }
            // The count and disarm happen only if the throw did not raise. After a failure the
            // item stays armed.
            Throws++;
            _armedItem = 0;
            Buzz(ETrackedControllerRole.RightHand, 2000);
        }
        catch (System.Exception e) { ThrowDirection = null; VRLog.Error("Throw failed: " + e.Message); }
    }

    private static void Buzz(ETrackedControllerRole role, ushort us)
    {
        // Haptic failures are swallowed so they can never abort a throw or arming.
        try { _vr.Haptic(role, us); } catch { }
    }

    public static string Describe() =>
        $"throw: holding={HoldingThrowable} item={RightItem()} armed={_armedItem} throws={Throws} mode={Settings.ThrowMode} last='{LastEvent}'";
}
