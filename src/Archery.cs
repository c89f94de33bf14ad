using HarmonyLib;
using TheForest.Utils;
using UnityEngine;

namespace SonsVR;

/// <summary>
/// Drawing the bow with the right hand: grip next to the bow, pull back, let go to shoot.
/// </summary>
internal static class Archery
{
    /// <summary>
    /// The hand position here is in world space, but OverRightShoulder reads the raw tracking-space
    /// pose.
    /// </summary>
    private static VRSession _vr;
    private static VRRig _rig;
    private static bool _rGripPrev;

    /// <summary>Have taken an arrow or rock and hold it in the hand.</summary>
    private static bool _holdingAmmo;

    private static float _drawStart;
    public static float DrawDistance;

    public static void Init(VRSession vr, VRRig rig)
    {
        _vr = vr;
        _rig = rig;
    }

    /// <summary>Weapon id 459 is the slingshot.</summary>
    private static bool IsSling(int id) => id == 459;

    /// <summary>On while a bow is out and bow mode is <c>"Nock and draw"</c>.</summary>
    public static bool QuiverActive { get; private set; }

    public static bool Drawing { get; private set; }

    /// <summary>Hold the primary attack while the draw is on.</summary>
    public static bool HoldAttack => Drawing;

    public static string LastEvent = "";

    public static void Update()
    {
        // This is cleared every frame and set again only once the weapon id has been read.
        QuiverActive = false;
        var held = GunAim.BowOut ? GunAim.Held : null;
        var ranged = held != null ? held.GetRangedWeapon() : null;
        if (ranged == null || SonsVRMod.MenuCursor)
        {
            // The bow went away with a shot in it: the string is down.
            if (Drawing) StopDraw("put away");
            _holdingAmmo = false;
            return;
        }

        int weaponId;
        try { weaponId = ranged._weaponItemId; } catch { return; }
        bool sling = IsSling(weaponId);
        // The modes are compared as literal setting strings, so renaming a choice in Settings must
        // match here.
        bool nock = sling ? Settings.SlingMode == "Rocks from pouch" : Settings.BowMode == "Nock and draw";
        // The slingshot never counts as a quiver.
        QuiverActive = nock && !sling;

        var c = _vr.GetController(Valve.VR.ETrackedControllerRole.RightHand);
        bool grip = c.PoseValid && c.Pressed(Valve.VR.EVRButtonId.k_EButton_Grip);
        // gripDown and gripUp are true only on the frame the grip goes down or up. _rGripPrev is not
        // updated while the early return below is taken, so a grip changed during that gap shows as
        // an edge on the first frame back.
        bool gripDown = grip && !_rGripPrev, gripUp = !grip && _rGripPrev;
        _rGripPrev = grip;
        Vector3 hand = _rig.TrackingToWorld(c.Position);
        var ammo = ranged.GetAmmo();
        // This counts ammo loaded in the weapon, not the backpack stock that is checked before
        // taking ammo.
        bool haveArrow = ammo != null && ammo.GetRemainingAmmo() > 0;
        float restDist = Vector3.Distance(hand, GunAim.BowRestPos);

        // Reach over the shoulder for an arrow (or to the hip for a rock), bring it to the bow and it
        // is loaded through ManualReload.LoadOne.
        if (nock && !haveArrow && !_holdingAmmo && gripDown)
        {
            if (sling ? ManualReload.AtHipPublic(hand) : OverRightShoulder(c))
            {
                if (ManualReload.AmmoInBackpackPublic(ammo) <= 0) { Buzz(400); LastEvent = sling ? "no rocks" : "no arrows"; return; }
                else { _holdingAmmo = true; Buzz(1200); LastEvent = sling ? "took a rock" : "took an arrow"; return; }
            }
        }
        // While ammo is in the hand this block always returns, so no draw can start until it is
        // loaded or dropped.
        if (_holdingAmmo)
        {
            if (!grip) { _holdingAmmo = false; LastEvent = "dropped it"; }
            else if (restDist < 0.10f)
            {
                int loaded = ManualReload.LoadOne(ranged);
                _holdingAmmo = false;
                Buzz(2500);
                LastEvent = loaded > 0 ? sling ? "rock loaded" : "arrow nocked" : "couldn't load";
            }
            return;
        }
        // From the rest, grip to pull.
        if (!Drawing && gripDown && restDist < Settings.DrawReach)
        {
            if (!haveArrow) { Buzz(400); LastEvent = sling ? "load a rock first" : "nock an arrow first"; }
            else
            {
                Drawing = true;
                // Unscaled time keeps the reported draw time independent of the game's time scale.
                _drawStart = Time.unscaledTime;
                LastEvent = "drawing";
                Buzz(800);
            }
        }
        if (Drawing)
        {
            DrawDistance = restDist;
            if (gripUp)
            {
                // A gentle let-go puts the string down without a shot.
                if (DrawDistance < 0.12f) { StopDraw("let the string go gently"); return; }
                StopDraw($"shot after {Time.unscaledTime - _drawStart:0.0}s, drawn {DrawDistance:0.00} m");
                Buzz(2500);
            }
            else if (Time.frameCount % 10 == 0) Buzz((ushort)Mathf.Clamp(DrawDistance * 3000f, 200f, 2500f));
        }
    }

    /// <summary>Put the string down.</summary>
    private static void StopDraw(string why)
    {
        Drawing = false;
        LastEvent = why;
    }

    /// <summary>Is the hand behind the head and not far below it? The rig's yaw is taken out so a
    /// turned body does not move "behind".</summary>
    private static bool OverRightShoulder(VRSession.Controller c)
    {
        if (!c.PoseValid || !_vr.HeadValid) return false;
        // This is the head-relative offset with the rig's yaw removed, so z < 0 means behind the
        // head. y > -0.35 rejects hands low at the back.
        Vector3 local = Quaternion.Euler(0f, -_rig.CenterYaw, 0f) * (c.Position - _vr.HeadPosition);
        return local.z < Settings.BackpackBehind && local.y > Settings.BackpackBelow;
    }

    private static void Buzz(ushort us)
    {
        // Haptic failures are swallowed so they cannot break the per-frame update.
        try { _vr.Haptic(Valve.VR.ETrackedControllerRole.RightHand, us); } catch { }
    }

    public static string Describe()
    {
        var held = GunAim.Held;
        var ranged = held != null ? held.GetRangedWeapon() : null;
        var ammo = ranged != null ? ranged.GetAmmo() : null;
        return $"archery: bowOut={GunAim.BowOut} quiver={QuiverActive} holdingAmmo={_holdingAmmo} " +
               $"drawing={Drawing} draw={DrawDistance:0.00} " +
               $"ammo={ammo?.GetRemainingAmmo()}/{ammo?.GetCapacity()} " +
               $"restToRight={Vector3.Distance(GunAim.BowRestPos, GunAim.RightHandPos):0.00} " +
               $"last='{LastEvent}'";
    }
}
