using System;
using UnityEngine;
using Sons.Gameplay.GPS;

namespace SonsVR
{
    /// <summary>
    /// The handheld GPS.
    ///
    /// Its screen is drawn, mirrored, into each eye through UiPanel. The device can be kept in the hand,
    /// mounted on the right wrist or left floating in front of the head (Settings.GpsMode). In the hand,
    /// the map zoom follows how close the screen is held to the head.
    /// </summary>
    internal static class GpsVR
    {
        private static bool _screenOn;
        private static RectTransform _canvasRect;
        // Set while the screen's canvas was captured into the mirror texture (see ScreenMirror).
        private static bool _mirrorOk;
        private static float _nextFind;
        private static GPSTrackerSystem _gps;
        private static Vector3 _rWrist;
        private static Quaternion _rFist;
        private static int _lastZoom = -1;
        private static readonly ScreenMirror _mirror = new ScreenMirror();
        private static int _mirrorFrame = -10;
        public static bool FlipMirror;

        public static void Init()
        {
            UiPanel.ExtraDraw += Draw;
        }

        private static void Draw(Camera eye)
        {
            // A texture not rendered within the last 2 frames is stale and is not shown.
            if (!_mirrorOk || _canvasRect == null || Time.frameCount - _mirrorFrame > 2 || UiPanel.Instance == null) return;
            Vector3 center, right, up;
            if (!ScreenMirror.Quad(_canvasRect, out center, out right, out up)) return;
            Vector3 normal = Vector3.Cross(up, right).normalized;
            if (Vector3.Dot(normal, eye.transform.position - center) < 0f) return; // back face: behind the screen
            if (FlipMirror) up = -up;
            // Lifted 2 mm along the normal so the copy sits just in front of the device's screen.
            UiPanel.Instance.DrawRect(_mirror.Texture, center + normal * 0.002f, right, up);
        }

        public static string MirrorInfo => $"mirror ok={_mirrorOk} {_mirror.Last}";

        public static string DevicePath = "-";
        public static string Last = "";

        // ---- poses ----

        private static string Fmt(Vector3 v) => $"({v.x:0.00},{v.y:0.00},{v.z:0.00})";

        private static string Path(Transform t)
        {
            string s = t.name;
            // The path is relative to the player root, or to the scene root when there is none.
            for (Transform p = t.parent; p != null && p.name != "LocalPlayer"; p = p.parent)
                s = p.name + "/" + s;
            return s;
        }

        private static int _rFrame = -10;
        public static void SetRightWrist(Vector3 wrist, Quaternion fist) { _rWrist = wrist; _rFrame = Time.frameCount; _rFist = fist; }

        // ---- the handheld GPS ----

        private static GPSTrackerSystem Held()
        {
            // The found tracker is reused for half a second while it stays active.
            if (_gps != null && _gps.isActiveAndEnabled && Time.unscaledTime < _nextFind) return _gps;
            _nextFind = Time.unscaledTime + 0.5f;
            _gps = null;
            // A failure while reading the list leaves no device until the next search.
            try
            {
                var all = GPSTrackerSystem.GpsTrackers;
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    var g = all[i];
                    if (g == null || !g.isActiveAndEnabled) continue;
                    // Only trackers carried by the local player.
                    if (g.transform.root.name != "LocalPlayer") continue;
                    _gps = g;
                    break;
                }
            }
            catch { }
            return _gps;
        }

        public static void Update(VRRig rig)
        {
            GPSTrackerSystem g = Held();
            bool have = g != null && SonsVRMod.VRActive;
            if (!have)
            {
                // Cleared so a device found again gets its screen switched on and its zoom set
                // without the hold-back.
                _lastZoom = -1;
                _screenOn = false;
                _mirrorOk = false;
                return;
            }

            string mode = Settings.GpsMode;
            Transform dev = DeviceRoot(g);
            if (!_screenOn)
            {
                // The screen is switched on once for each time the device is found.
                try { g.ShowScreen(true); _screenOn = true; } catch { }
            }
            DevicePath = dev != null ? Path(dev) : "-";

            // Where it sits follows the hand (or floats), so you can look at its screen.
            if (mode != "In hand" && dev != null)
            {
                Quaternion head = rig.HeadWorldRotation;
                Vector3 headPos = rig.BodyPosition + rig.BodyRotation * rig.HeadLocalPosition;
                // The wrist pose is used only if set within the last 2 frames; otherwise the
                // device is left where it is.
                if (mode == "Right wrist" && Time.frameCount - _rFrame <= 2)
                {
                    Vector3 outv = _rFist * Vector3.right;
                    // 3 cm out from the wrist along the fist's right, 4 cm back along its forward.
                    Vector3 p = _rWrist + outv * 0.03f - (_rFist * Vector3.forward) * 0.04f;
                    dev.SetPositionAndRotation(p, Quaternion.LookRotation(-outv, _rFist * Vector3.forward));
                }
                else if (mode == "Floating")
                {
                    // 16 cm left, 16 cm down and 40 cm ahead in head space, turned to face the
                    // head.
                    Vector3 p = headPos + head * new Vector3(-0.16f, -0.16f, 0.4f);
                    dev.SetPositionAndRotation(p, Quaternion.LookRotation(headPos - p, head * Vector3.up));
                }
                Last = "gps mode=" + mode + " deviceInHead=" + Fmt(Quaternion.Inverse(head) * (dev.position - headPos));
            }

            // Its screen, captured into the mirror texture that Draw shows.
            try
            {
                Canvas canvas = g._rootCanvas;
                // Falls back to the first canvas among the children, including inactive ones.
                if (canvas == null) canvas = g.GetComponentInChildren<Canvas>(true);
                _canvasRect = canvas != null ? canvas.GetComponent<RectTransform>() : null;
                if (_canvasRect == null) _mirror.Last = "no GPS canvas";
                _mirrorOk = _canvasRect != null && _mirror.Render(_canvasRect, 512);
                _mirrorFrame = Time.frameCount;
            }
            catch (Exception ex) { _mirrorOk = false; Last = "gps mirror failed: " + ex.Message; }

            if (mode != "In hand") return;

            // Zoom : each level takes its own distance from the screen, and only changes while that still
            // holds, so nothing flips on its own.
            try
            {
                var levels = g._mapZoomLevels;
                int n = levels != null ? levels.Count : 0;
                // Fewer than two levels leaves nothing to map, and the slice below would divide by
                // zero.
                if (n < 2) return;
                Vector3 screen = g._screenBoxCollider != null
                    ? g._screenBoxCollider.bounds.center : g.transform.position;
                Vector3 headPos = rig.BodyPosition + rig.BodyRotation * rig.HeadLocalPosition;
                // The step rises as the screen comes in from 0.5 m to 0.2 m, read through the table's
                // direction so it works either way round.
                float dist = Vector3.Distance(screen, headPos);
                // t is 0 at 0.5 m or farther and 1 at 0.2 m or nearer; with 5 levels, 0.35 m gives
                // t 0.5 and step 2.
                float t = Mathf.InverseLerp(0.5f, 0.2f, dist);
                int step = Mathf.Clamp(Mathf.RoundToInt(t * (n - 1)), 0, n - 1);
                bool ascending = levels[n - 1] > levels[0];
                int level = ascending ? step : (n - 1) - step;
                // A step only lands once the hand has clearly left the middle ground, or it flickers on
                // every movement.
                if (_lastZoom >= 0 && level != _lastZoom)
                {
                    // A new level is taken only while t is within 35% of a slice of its centre:
                    // with 5 levels the slice is 0.25, so t 0.6 (0.1 from step 2's centre of 0.5)
                    // keeps the old level.
                    float slice = 1f / (n - 1);
                    float centre = (ascending ? level : (n - 1) - level) * slice;
                    if (Mathf.Abs(t - centre) > slice * 0.35f) return;
                }
                // The game is told only when the chosen level changes, so a zoom changed some
                // other way stays until the hand picks a new level.
                if (level != _lastZoom && level != g._currentZoomLevel) g.SetZoomLevel(level, true);
                _lastZoom = level;
                Last = $"gps distance={dist:0.00} level={level}/{n - 1} game={g._currentZoomLevel}";
            }
            catch (Exception ex) { Last = "gps zoom failed: " + ex.Message; }
        }

        // The device's parent when it has one, so the whole device is moved together.
        private static Transform DeviceRoot(GPSTrackerSystem g)
            => g.transform.parent != null ? g.transform.parent : g.transform;
    }
}
