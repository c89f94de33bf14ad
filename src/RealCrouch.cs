using UnityEngine;

namespace SonsVR;

/// Maps physically crouching to the game's crouch key. The head height is compared against a
/// slowly decaying standing maximum, with hysteresis so head bob doesn't flap the state; whether
/// the game's crouch toggles or must be held is detected at runtime.
internal static class RealCrouch
{
    private static VRSession _vr;
    /// <summary>
    /// NaN until the first valid head sample, which becomes the standing height.
    /// </summary>
    private static float _standing = float.NaN;
    private static bool _ducked;
    private static float _pressUntil = -1f;
    private static float _nextPress;
    private static float _lastTapTime = -10f;
    private static bool _holdMode;
    private static bool _wasCrouchAfterTap;
    public static string Last = "";
    private static FirstPersonCharacter _fpc;

    public static void Init(VRSession vr) => _vr = vr;

    /// True while the game's crouch key should be pressed: during a short tap, or continuously
    /// while ducked once hold mode has been detected.
    public static bool PressCrouch =>
        Time.unscaledTime < _pressUntil
        || (_holdMode && _ducked && Active);

    public static void Update()
    {
        // Clearing ducked stops PressCrouch from holding the key.
        if (!Active || SonsVRMod.MenuCursor) { _ducked = false; return; }
        // Without head tracking, all state stays frozen.
        if (!_vr.HeadValid) return;

        float head = _vr.HeadPosition.y;
        // Rises at once to any higher head position, otherwise sinks 1 cm per second to follow
        // slow drift.
        if (float.IsNaN(_standing) || head > _standing) _standing = head;
        else _standing -= 0.010f * Time.unscaledDeltaTime;

        float drop = _standing - head;
        // Ducks past a 0.35 m drop and stands again below 0.21 m.
        if (!_ducked && drop > Settings.DuckDepth) _ducked = true;
        else if (_ducked && drop < Settings.DuckDepth * 0.6f) _ducked = false;

        bool crouching = IsCrouching();
        // Hold mode lasts for the session; no more taps are sent, and PressCrouch holds the key
        // while ducked.
        if (_holdMode)
        {
            Last = $"hold mode, ducked={_ducked} crouching={crouching} depth={drop:0.00}";
            return;
        }
        // Detect the toggle vs hold mode: after one tap, if the game crouched and then popped back
        // to standing while still ducked, it's hold mode.
        if (Time.unscaledTime - _lastTapTime < 0.6f)
        {
            if (crouching) _wasCrouchAfterTap = true;
            else if (_wasCrouchAfterTap && _ducked)
            {
                _holdMode = true;
                VRLog.Msg("Crouch: the game uses hold-to-crouch.");
            }
        }
        // Taps for 0.1 s whenever the body and the game disagree, at most once per 0.6 s.
        if (_ducked != crouching && Time.unscaledTime >= _nextPress)
        {
            _pressUntil = Time.unscaledTime + 0.1f;
            _nextPress = Time.unscaledTime + 0.6f;
            _lastTapTime = Time.unscaledTime;
            // Reset so detection only looks at the state after this tap.
            _wasCrouchAfterTap = false;
        }
        Last = $"ducked={_ducked} crouching={crouching} depth={drop:0.00} standing={_standing:0.00}";
    }

    private static bool IsCrouching()
    {
        try
        {
            if (_fpc == null) _fpc = Object.FindObjectOfType<FirstPersonCharacter>();
            // A failed check counts as not crouching.
            return _fpc != null && _fpc.IsCrouchActive;
        }
        catch { return false; }
    }

    private static bool Active => Settings.RealCrouch && SonsVRMod.VRActive && !Settings.Seated;
}
