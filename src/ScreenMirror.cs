/*
 * Renders a UI canvas into a render texture by framing its world-space rectangle with an
 * orthographic camera. Render measures the canvas from its four world corners and sizes the
 * texture to match the canvas aspect ratio. On first use it creates a disabled camera with several
 * HDRP frame settings turned off. On every call it places that camera just in front of the canvas
 * and draws only the canvas's layer. The texture and camera are kept and reused across calls, and
 * Last holds a readable status for the most recent attempt. Quad is a separate static helper that
 * gives the canvas centre and half-extents for placing a display quad.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SonsVR
{
    /// <summary>
    /// Renders a menu's screen canvas to a render texture with an orthographic
    /// camera fitted to the canvas quad.
    /// </summary>
    internal class ScreenMirror
    {
        private Camera _cam;
        private RenderTexture _rt;
        public RenderTexture Texture => _rt;

        /// <summary>
        /// Status text for diagnostics, set to describe camera setup, the rendered size or the
        /// failure message.
        /// </summary>
        public string Last = "";

        /// <summary>Renders the canvas; returns false if it can't be applied (caller keeps old quad).</summary>
        public bool Render(RectTransform canvasRect, int width = 512)
        {
            if (canvasRect == null) return false;
            // Corner order is bottom-left, top-left, top-right, bottom-right in the rect's local
            // space, so index 3 minus 0 spans the width and 1 minus 0 spans the height.
            var corners = Corners(canvasRect);
            Vector3 right = corners[3] - corners[0], up = corners[1] - corners[0];
            float rw = right.magnitude, rh = up.magnitude;
            // Rejects a zero-size canvas before the size is divided by it below.
            if (rw < 0.0001f || rh < 0.0001f) return false;
            // Height follows the canvas aspect, e.g. width 512 for a 1.6 by 0.9 canvas gives
            // round(512 * 0.9 / 1.6) = 288, with a floor of 16.
            int height = Mathf.Max(16, Mathf.RoundToInt(width * rh / rw));
            // The texture is replaced only when its size changes, and the old one is released
            // and destroyed first.
            if (_rt == null || _rt.width != width || _rt.height != height)
            {
                if (_rt != null) { _rt.Release(); Object.Destroy(_rt); }
                _rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                _rt.name = "SonsVR_ScreenMirror";
                _rt.Create();
            }
            if (_cam == null)
            {
                var go = new GameObject("SonsVR_ScreenMirrorCam");
                Object.DontDestroyOnLoad(go);
                _cam = go.AddComponent<Camera>();
                // Kept disabled so it draws only through the explicit Render call below, not every
                // frame.
                _cam.enabled = false;
                _cam.orthographic = true;
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = Color.black;
                _cam.nearClipPlane = 0.001f;
                // The camera sits 0.02 in front of the canvas, so this thin 0.001 to 0.05 range
                // keeps the canvas plane while cutting out most geometry in front of or behind it.
                _cam.farClipPlane = 0.05f;
                try
                {
                    var data = go.AddComponent<HDAdditionalCameraData>();
                    data.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
                    data.backgroundColorHDR = Color.black;
                    data.volumeLayerMask = 0;
                    data.customRenderingSettings = true;
                    // Both the override-mask bit and the custom setting are written for each
                    // field, because HDRP applies a custom frame setting only where its mask bit
                    // is set; each value is read, changed and assigned back.
                    var m = data.renderingPathCustomFrameSettingsOverrideMask;
                    var bits = m.mask;
                    foreach (var f in _off) bits[(uint)f] = true;
                    m.mask = bits;
                    data.renderingPathCustomFrameSettingsOverrideMask = m;
                    var s = data.m_RenderingPathCustomFrameSettings;
                    foreach (var f in _off) s.SetEnabled(f, false);
                    data.m_RenderingPathCustomFrameSettings = s;
                    Last = "hdrp camera settings applied";
                }
                catch (System.Exception e) { Last = "hdrp settings failed: " + e.Message; }
            }
            var normal = Vector3.Cross(up, right).normalized;
            var center = (corners[0] + corners[2]) * 0.5f;
            // The camera looks back along the negative normal, with the canvas's up as its up, at
            // the centre of the diagonal from bottom-left to top-right.
            _cam.transform.SetPositionAndRotation(center + normal * 0.02f, Quaternion.LookRotation(-normal, up.normalized));
            // Orthographic size is half the view height, and the aspect is width over height, so
            // the view matches the canvas rectangle exactly.
            _cam.orthographicSize = rh * 0.5f;
            _cam.aspect = rw / rh;
            // Only objects on the canvas's own layer are drawn into the mirror.
            _cam.cullingMask = 1 << canvasRect.gameObject.layer;
            _cam.targetTexture = _rt;
            // Keeps an earlier HDRP setup failure in Last instead of overwriting it with the
            // success message.
            try { _cam.Render(); if (!Last.StartsWith("hdrp settings failed")) Last = $"rendered {width}x{height}"; return true; }
            catch (System.Exception e) { Last = "render failed: " + e.Message; return false; }
        }

        /// <summary>Frame settings switched off for the mirror camera.</summary>
        private static readonly FrameSettingsField[] _off = new[]
        {
            FrameSettingsField.Postprocess,
            FrameSettingsField.ExposureControl,
            FrameSettingsField.AtmosphericScattering,
            FrameSettingsField.Volumetrics,
            FrameSettingsField.CustomPass
        };

        private static Vector3[] Corners(RectTransform t)
        {
            var r = t.rect;
            return new[]
            {
                t.TransformPoint(new Vector3(r.xMin, r.yMin, 0)),
                t.TransformPoint(new Vector3(r.xMin, r.yMax, 0)),
                t.TransformPoint(new Vector3(r.xMax, r.yMax, 0)),
                t.TransformPoint(new Vector3(r.xMax, r.yMin, 0))
            };
        }

        /// <summary>
        /// Gives half-extents rather than full sizes, e.g. a 2 by 1 canvas gives a right vector of
        /// length 1 and an up vector of length 0.5; unlike Render it does not reject a zero-size
        /// rect.
        /// </summary>
        public static bool Quad(RectTransform canvasRect, out Vector3 center, out Vector3 right, out Vector3 up)
        {
            center = right = up = Vector3.zero;
            if (canvasRect == null) return false;
            var corners = Corners(canvasRect);
            center = (corners[0] + corners[2]) * 0.5f;
            right = (corners[3] - corners[0]) * 0.5f;
            up = (corners[1] - corners[0]) * 0.5f;
            return true;
        }
    }
}
