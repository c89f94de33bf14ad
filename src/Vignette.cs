using HarmonyLib;
using UnityEngine;
using Valve.VR;
namespace SonsVR;

// Comfort vignette: four black slabs in a tunnel around each eye's view rim,
// drawn through the panel's overlay hook (UiPanel.ExtraDraw). Open centre,
// darkening periphery while the player moves or smooth-turns with the sticks.
//
// It closes at 4 units per second and opens again at 1.5 per second; the
// maximum darkening follows the vignette strength setting.
internal static class Vignette
{
    private static VRSession _vr;
    private static Texture2D _black;
    private static float _amount; // current eye-rim darkening, 0..1

    // Current strength for other overlays.
    public static float Amount => _amount;

    public static void Init(VRSession vr)
    {
        _vr = vr;
        _black = UiPanel.MakeSolidTexture(Color.black);
        // The draw is lost for the session if the panel clears the hook after an overlay error.
        UiPanel.ExtraDraw += Draw;
    }

    public static void Update()
    {
        float strength = Settings.VignetteStrength;
        float target = 0f;
        // With strength near 0, or menus or inventory open, the target is 0 and the tunnel fades
        // out.
        if (strength > 0.01f && !SonsVRMod.MenuCursor && !UiPanel.InventoryOpen)
        {
            var left = _vr.GetController(ETrackedControllerRole.LeftHand);
            var right = _vr.GetController(ETrackedControllerRole.RightHand);
            // locomotion and smooth turn move the world while the physical head
            // hasn't: that's exactly what needs the tunnel
            float move = left.PoseValid ? Mathf.Clamp01(left.Stick.magnitude) : 0f;
            float turn = right.PoseValid && Settings.SmoothTurn ? Mathf.Clamp01(Mathf.Abs(right.Stick.x)) : 0f;
            // Example: strength 0.6 with the stick half pushed gives a target of 0.3.
            target = Mathf.Max(move, turn) * strength;
        }

        // linear ramp: closes at 4/s, opens at 1.5/s
        _amount = Mathf.MoveTowards(_amount, target, Time.unscaledDeltaTime * (target > _amount ? 4f : 1.5f));
    }

    private static void Draw(Camera eye)
    {
        // Below 0.02 nothing is drawn, so the resting state costs no draws.
        if (_amount < 0.02f) return;
        if (UiPanel.Instance == null) return;

        // Slab sizes follow each eye's real frustum at 1.6x the natural
        // half-size so no corner peeks past; the aperture shrinks to 0.35
        // of the view at full strength.
        var p = eye.projectionMatrix;
        // 1/m00 and 1/m11 give the view's half-width and half-height per unit of depth. The clamp
        // avoids dividing by near zero.
        float sx = 1f / Mathf.Max(0.01f, p.m00), sy = 1f / Mathf.Max(0.01f, p.m11);
        var t = eye.transform;
        var c = t.position + t.forward * 0.3f;
        float hw = 0.3f * sx * 1.6f, hh = 0.3f * sy * 1.6f;
        // Example: amount 0.5 leaves an aperture of 0.675 of the view.
        float aperture = Mathf.Lerp(1f, 0.35f, _amount);
        float iw = 0.3f * sx * aperture, ih = 0.3f * sy * aperture;
        var r = t.right;
        var u = t.up;
        var panel = UiPanel.Instance;
        // Top/bottom bands span the full width (corners covered), side bands fill the gaps.
        panel.DrawRect(_black, c + u * ((ih + hh) * 0.5f), r * hw, u * ((hh - ih) * 0.5f));
        panel.DrawRect(_black, c - u * ((ih + hh) * 0.5f), r * hw, u * ((hh - ih) * 0.5f));
        // Side bands use half-height ih, so they meet the top and bottom bands without
        // overlapping.
        panel.DrawRect(_black, c + r * ((iw + hw) * 0.5f), r * ((hw - iw) * 0.5f), u * ih);
        panel.DrawRect(_black, c - r * ((iw + hw) * 0.5f), r * ((hw - iw) * 0.5f), u * ih);
    }
}
