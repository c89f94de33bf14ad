using Sons.Gui;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SonsVR;

// The game's own UI shown on a world-pinned panel: the screen is captured into a render
// texture at the end of each frame while the panel is visible, and drawn as a textured
// quad into each eye with that eye's projection.
public class UiPanel
{
    public enum Mode { Auto, AlwaysOn, Off }
    public Mode CurrentMode { get; private set; }

    private readonly VRRig _rig;
    private readonly Material _mat;
    private readonly Texture2D _cursorTex;
    private readonly Texture2D _frameTex;
    private RenderTexture _capture;
    private bool _captured;
    private bool _visible;
    private bool _needsPlacement = true;

    // Placement pose relative to the body (head-local offset + yaw locked at spawn)
    private Vector3 _localCenter;
    private float _localYaw;
    // World pose set in Update from the latest tracked head pose; DrawInto reads this
    private Vector3 _center, _right, _up;

    // Generic overlay hook for other features: called from DrawInto for each eye
    // while the panel is not drawn, given that eye's camera.
    public static System.Action<Camera> ExtraDraw;

    // Debug overlay: a line along the held weapon's aim with a dot at its end,
    // drawn while the panel is hidden.
    public static bool GunRayOn;
    public static Vector3 GunRayFrom, GunRayTo;
    private bool _laserOn;
    private Vector3 _laserFrom, _laserTo;

    // Set while the inventory is open: the panel stays hidden in Auto mode.
    public static bool InventoryOpen;

    // Hand marker: a dot drawn at a world point in every eye.
    private bool _markerOn;
    private Vector3 _marker;

    public UiPanel(VRRig rig)
    {
        _rig = rig;
        // Hidden/BlitCopy samples the texture and outputs it; "Unlit/Texture" and "UI/Default" are fallbacks
        var shader = Shader.Find("Hidden/BlitCopy") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("UI/Default");
        // The constructor fails outright rather than building a panel that cannot draw.
        if (shader == null) throw new System.Exception("no usable unlit shader found in the game build");
        VRLog.Msg("Menu panel shader: " + shader.name);

        _mat = new Material(shader) { name = "SonsVR_Panel" };
        _mat.hideFlags = HideFlags.HideAndDontSave;
        _cursorTex = MakeSolidTexture(Color.white);
        _frameTex = MakeSolidTexture(new Color(0.02f, 0.02f, 0.02f, 1f));

        // The capture loop starts here and runs for the panel's lifetime.
        ModCoroutines.Start(CaptureLoop());
        Instance = this;
    }

    public void CycleMode()
    {
        // Cycles Auto, AlwaysOn, Off, then back to Auto. Every change asks for a repin.
        CurrentMode = (Mode)(((int)CurrentMode + 1) % 3);
        _needsPlacement = true;
        VRLog.Msg("Menu panel: " + CurrentMode);
    }

    // Repin to the current head pose (VR main menu button).
    public void Recenter() => _needsPlacement = true;

    // Called each VR frame from VRRig.LateUpdate, after the (stabilized) head pose is updated.
    public void Update()
    {
        // Auto shows the panel while the game frees or shows the mouse, except with the inventory
        // open. The background test uses the pause menu or a forced flag instead.
        bool want = CurrentMode switch
        {
            Mode.AlwaysOn => true,
            Mode.Off => false,
            _ => !InventoryOpen && (SonsVRMod.BackgroundTest
                ? PauseMenu.IsActive || TestHarness.PanelForced
                : Cursor.visible || Cursor.lockState != CursorLockMode.Locked), // Auto
        };
        // A repin happens only on the hidden-to-visible change, so a shown panel stays put.
        if (want && !_visible) _needsPlacement = true;
        _visible = want;
        // Before the first tracked frame, placement stays pending, so the first real frame places
        // the panel.
        if (!_visible || !_rig.HasFrame) return;

        if (_needsPlacement)
        {
            // Only head yaw is kept, so the panel stays upright whatever the head's pitch or roll
            // at spawn.
            _localYaw = _rig.HeadLocalRotation.eulerAngles.y;
            var yaw = Quaternion.Euler(0f, _localYaw, 0f);
            // The panel sits 0.15 below the head, UiDistanceMeters ahead along that yaw.
            _localCenter = _rig.HeadLocalPosition + yaw * new Vector3(0f, Settings.UiHeightOffset, Settings.UiDistanceMeters);
            _needsPlacement = false;
        }

        // Derive world pose each frame from the body pose, keeping local yaw
        var panelRot = _rig.BodyRotation * Quaternion.Euler(0f, _localYaw, 0f);
        // Height over width, with 16:9 when the screen width is 0. Example: 1920x1080 at 1.0 m
        // width gives half-axes of 0.5 by 0.28125.
        float aspect = Screen.width > 0 ? (float)Screen.height / Screen.width : 0.5625f;
        // Being body-relative, the panel follows locomotion and body turns but not head motion.
        _center = _rig.BodyPosition + _rig.BodyRotation * _localCenter;
        _right = panelRot * Vector3.right * (Settings.UiWidthMeters * 0.5f);
        _up = panelRot * Vector3.up * (Settings.UiWidthMeters * 0.5f * aspect);
    }

    // Eye's render target + that eye's camera: draw the panel quad in stereo.
    public void DrawInto(Camera eyeCam, RenderTexture eyeTex)
    {
        // The panel is drawn only once a capture exists.
        bool panel = _visible && _captured && _capture != null;
        // With nothing to draw, the eye target and GL state are left untouched.
        if (!panel && !_markerOn && !_laserOn && !GunRayOn && ExtraDraw == null) return;

        // The active target and the matrix stack are restored at the end, in reverse order.
        var prev = RenderTexture.active;
        RenderTexture.active = eyeTex;
        GL.PushMatrix();
        // The eye's projection and view let the world-space vertices land where that eye sees
        // them.
        GL.LoadProjectionMatrix(eyeCam.projectionMatrix);
        GL.modelview = eyeCam.worldToCameraMatrix;
        if (panel)
        {
            // dark frame 5 mm behind the panel
            DrawQuad(_frameTex, _center + Forward() * 0.005f, _right * 1.02f, _up * 1.03f, false);
            DrawQuad(_capture, _center, _right, _up, Settings.UiFlip);
            // The laser and cursor are drawn after the capture so they lie over it.
            DrawLaser();
            DrawCursor();
        }
        else DrawLaser();
        if (_markerOn)
        {
            var eye = eyeCam.transform;
            DrawDisc(_frameTex, _marker, 0.016f, eye.right, eye.up);
            DrawDisc(_cursorTex, _marker - eye.forward * 0.001f, 0.011f, eye.right, eye.up);
        }
        // The gun ray and the extra overlays are drawn only while the panel is not.
        if (GunRayOn && !panel)
        {
            var eye = eyeCam.transform;
            _mat.mainTexture = _cursorTex;
            _mat.SetPass(0);
            GL.Begin(GL.LINES);
            GL.TexCoord2(0.5f, 0.5f); GL.Vertex(GunRayFrom);
            GL.TexCoord2(0.5f, 0.5f); GL.Vertex(GunRayTo);
            GL.End();
            // Dot size grows with distance, 0.006 per unit, clamped to 0.005..0.3. Example: at 10
            // m it is 0.06.
            float dotSize = Mathf.Clamp(Vector3.Distance(eye.position, GunRayTo) * 0.006f, 0.005f, 0.3f);
            // The dot is pulled 2 cm from the ray end toward the eye.
            DrawDisc(_cursorTex, GunRayTo - (GunRayTo - eye.position).normalized * 0.02f, dotSize, eye.right, eye.up);
        }
        if (ExtraDraw != null && !panel)
        {
            // One failing handler nulls the whole hook, which removes every subscriber, the
            // vignette included.
            try { ExtraDraw(eyeCam); }
            catch (System.Exception e) { VRLog.Error("Overlay draw failed, turned off: " + e.Message); ExtraDraw = null; }
        }
        GL.PopMatrix();
        RenderTexture.active = prev;
    }

    /// <summary>
    /// Set by the most recently constructed panel.
    /// </summary>
    public static UiPanel Instance { get; private set; }

    // Generic slab draw for other overlay features (vignette): any texture as a quad
    // at a world point with the given half-axes on the current eye.
    public void DrawRect(Texture tex, Vector3 c, Vector3 r, Vector3 u) => DrawQuad(tex, c, r, u, false);
    public void DrawDot(Texture tex, Vector3 c, float radius, Vector3 r, Vector3 u) => DrawDisc(tex, c, radius, r, u);
    /// <summary>
    /// Right cross up points behind the slab, away from a viewer facing it.
    /// </summary>
    private Vector3 Forward() => Vector3.Cross(_right, _up).normalized;
    public bool Visible => _visible;

    public void SetLaser(bool on, Vector3 from = default, Vector3 to = default)
    { _laserOn = on; _laserFrom = from; _laserTo = to; }

    // Exact ray-vs-quad hit for the aim laser. uv in [0,1], origin bottom-left.
    public bool Raycast(Vector3 origin, Vector3 dir, out Vector2 uv, out Vector3 hit)
    {
        uv = default; hit = default;
        if (!_visible) return false;
        var n = Forward();
        float denom = Vector3.Dot(dir, n);
        if (Mathf.Abs(denom) < 1e-5f) return false;
        float t = Vector3.Dot(_center - origin, n) / denom;
        if (t <= 0f) return false;
        hit = origin + dir * t;
        var local = hit - _center;
        // Dividing by the squared length turns the offset into half-axis units, so -1..1 spans the
        // panel.
        float u = Vector3.Dot(local, _right) / _right.sqrMagnitude;
        float v = Vector3.Dot(local, _up) / _up.sqrMagnitude;
        // On a miss outside the panel, hit still holds the plane point.
        if (u < -1f || u > 1f || v < -1f || v > 1f) return false;
        // Example: u = 0.5 (halfway to the right edge) gives uv.x = 0.75.
        uv = new Vector2((u + 1f) * 0.5f, (v + 1f) * 0.5f);
        return true;
    }

    private void DrawLaser()
    {
        if (!_laserOn) return;
        _mat.mainTexture = _cursorTex;
        _mat.SetPass(0);
        GL.Begin(GL.LINES);
        GL.TexCoord2(0.5f, 0.5f); GL.Vertex(_laserFrom);
        GL.TexCoord2(0.5f, 0.5f); GL.Vertex(_laserTo);
        GL.End();
    }

    // Mouse cursor on the panel: a white disc over a dark backing at the mouse position,
    // slightly in front of the panel. In Auto mode it is only shown while the game shows the cursor.
    private void DrawCursor()
    {
        var mouse = Mouse.current;
        if (mouse == null || Screen.width == 0 || Screen.height == 0) return;
        // AlwaysOn shows the cursor even when the game hides it.
        if (!Cursor.visible && CurrentMode == Mode.Auto) return; // game not using the cursor
        var px = mouse.position.ReadValue();
        // Mouse pixels map to -1..1. Example: x = 960 of 1920 gives 0, the panel centre.
        float u = Mathf.Clamp01(px.x / Screen.width) * 2f - 1f;
        float v = Mathf.Clamp01(px.y / Screen.height) * 2f - 1f;
        var p = _center + _right * u + _up * v - Forward() * 0.01f; // 1cm in front of the slab
        // The radius is 0.7% of panel width. Example: a 1.0 m panel gives 7 mm, with a 9.8 mm
        // backing.
        float r = Settings.UiWidthMeters * 0.007f;
        DrawDisc(_frameTex, p, r * 1.4f, _right.normalized, _up.normalized);
        DrawDisc(_cursorTex, p - Forward() * 0.001f, r, _right.normalized, _up.normalized);
    }

    public void SetHandMarker(bool on, Vector3 at = default) { _markerOn = on; _marker = at; }

    // Flat disc in the given texture's colour.
    private void DrawDisc(Texture tex, Vector3 c, float radius, Vector3 rightDir, Vector3 upDir)
    {
        _mat.mainTexture = tex;
        _mat.SetPass(0);
        var r = rightDir * radius;
        var u = upDir * radius;
        GL.Begin(GL.TRIANGLES);
        // A 20-segment fan. Every vertex samples the texture centre, so a solid texture gives a
        // flat colour.
        const int n = 20;
        for (int i = 0; i < n; i++)
        {
            float a0 = i * Mathf.PI * 2f / n;
            float a1 = (i + 1) * Mathf.PI * 2f / n;
            GL.TexCoord2(0.5f, 0.5f); GL.Vertex(c);
            GL.TexCoord2(0.5f, 0.5f); GL.Vertex(c + r * Mathf.Cos(a0) + u * Mathf.Sin(a0));
            GL.TexCoord2(0.5f, 0.5f); GL.Vertex(c + r * Mathf.Cos(a1) + u * Mathf.Sin(a1));
        }
        GL.End();
    }

    // Quad centred at `c` with half-axes `r` and `u`, UV-mapped 0->1 (bottom-left to top-right),
    // tinted white (multiplying by white is a no-op, so the capture shows true colours).
    private void DrawQuad(Texture tex, Vector3 c, Vector3 r, Vector3 u, bool flipV)
    {
        _mat.mainTexture = tex;
        _mat.SetPass(0);
        // Flipping swaps v0 and v1, showing the capture upside down relative to the default
        // mapping.
        float v0 = flipV ? 1f : 0f, v1 = flipV ? 0f : 1f;
        GL.Begin(GL.QUADS);
        GL.Color(Color.white);
        // CCW as seen from the eye: bottom-left, top-left, top-right, bottom-right
        GL.TexCoord2(0f, v0); GL.Vertex(c - r - u);
        GL.TexCoord2(0f, v1); GL.Vertex(c - r + u);
        GL.TexCoord2(1f, v1); GL.Vertex(c + r + u);
        GL.TexCoord2(1f, v0); GL.Vertex(c + r - u);
        GL.End();
    }

    // Copies the screen into the capture texture while the panel is visible.
    private void Capture()
    {
        // Nothing is copied while hidden, so a stale capture may show for a frame after
        // reappearing.
        if (!_visible) return;
        // Match the screen resolution exactly: the screenshot blit is a 1:1 copy.
        int w = Screen.width, h = Screen.height;
        // The texture is recreated at any resolution change, releasing and destroying the old one
        // first.
        if (_capture == null || _capture.width != w || _capture.height != h)
        {
            if (_capture != null) { _capture.Release(); Object.Destroy(_capture); }
            _capture = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "SonsVR_UI" };
            _capture.Create();
            VRLog.Msg($"Menu panel capture {w}x{h}");
        }
        ScreenCapture.CaptureScreenshotIntoRenderTexture(_capture);
        if (!_captured) { _captured = true; VRLog.Msg("Menu panel first frame captured."); }
    }

    public static Texture2D MakeSolidTexture(Color c)
    {
        // A 2x2 texture with no mipmaps is enough for one flat colour.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "SonsVR_Solid" };
        for (int y = 0; y < 2; y++) for (int x = 0; x < 2; x++) t.SetPixel(x, y, c);
        t.Apply(false, false);
        // Hide-and-don't-save keeps the texture out of scene saves and unused-asset unloads.
        t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }

    private System.Collections.IEnumerator CaptureLoop()
    {
        while (true)
        {
            // End of frame comes after rendering, so the game's UI is already on screen.
            yield return new WaitForEndOfFrame();
            try { Capture(); }
            catch (System.Exception e)
            { VRLog.Error("UI capture failed, menu panel disabled: " + e.Message); _visible = false; CurrentMode = Mode.Off; }
        }
    }
}
