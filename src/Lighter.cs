using UnityEngine;
using Valve.VR;

namespace SonsVR;

// A flick of the left wrist toggles the lighter.
//
// When Settings.LighterMode is "Flick left wrist", a fast spin of the left controller (while the
// hand itself isn't moving much, and no other left-hand feature owns the hand) counts as a flick.
// A flick sets PressUntil, during which the lighter press is held, and starts a short cooldown.
internal static class Lighter
{
    private static VRSession _vr;
    private static float _cooldownUntil;
    public static float PressUntil;                   // hold the lighter press until this time
    public static int Toggles;
    public static string LastEvent = "";

    // Flick trigger knobs: a snap of the wrist like flicking a real lighter.
    private const float FlickSpin = 12f;              // rad/s peak spin
    private const float MaxHandSpeed = 1.5f;          // ignore while the hand is moving fast

    public static void Init(VRSession vr) { _vr = vr; }

    public static void Update()
    {
        // This is an exact string match against the setting value.
        if (Settings.LighterMode != "Flick left wrist") return;
        if (!SonsVRMod.VRActive || SonsVRMod.MenuCursor || UiPanel.InventoryOpen) return;

        VRSession.Controller c = _vr.GetController(ETrackedControllerRole.LeftHand);
        // Unscaled time, so pausing or a changed timeScale doesn't stretch the cooldown.
        if (!c.PoseValid || Time.unscaledTime < _cooldownUntil) return;
        if (GunAim.Supporting || GunAim.BowOut || BuildBook.Active || WorldGrab.LeftGripBusy) return;
        if (c.Pressed(EVRButtonId.k_EButton_Grip)) return;        // grip owns the hand here

        // The flick needs both at least 12 rad/s of spin and at most 1.5 m/s of hand speed; the
        // cooldown stops one flick from firing on several frames.
        if (c.AngularVelocity.magnitude < FlickSpin) return;
        if (c.Velocity.magnitude > MaxHandSpeed) return;          // a flick, not a shake while moving

        Toggle("wrist flick");
    }

    public static void Toggle(string why)
    {
        // Both windows start at the same instant, so the next toggle can come at least 0.68 s
        // after the press ends. Callers of Toggle also reset the cooldown.
        PressUntil = Time.unscaledTime + 0.12f;   // hold the press briefly
        _cooldownUntil = Time.unscaledTime + 0.8f;
        Toggles++; LastEvent = why;
        // A haptic failure is swallowed, so the toggle still counts.
        try { _vr.Haptic(ETrackedControllerRole.LeftHand, 1200); } catch { }   // so the player knows it fired
    }

    public static string Describe()
    {
        // This requires Init to have run first.
        var c = _vr.GetController(ETrackedControllerRole.LeftHand);
        return $"lighter: toggles={Toggles} spin={c.AngularVelocity.magnitude:0.0} rad/s handSpeed={c.Velocity.magnitude:0.0} mode={Settings.LighterMode} last='{LastEvent}'";
    }
}
