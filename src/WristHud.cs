using System;
using System.Text;
using TheForest.Utils;
using TMPro;
using UnityEngine;

namespace SonsVR;

/// <summary>
/// The stats watch on the left wrist: time, health, stamina, food, water and rest. It shows while
/// the left wrist is turned toward the face ("Wrist watch"), also puts a low stat at the bottom of
/// the view ("Wrist + low warnings"), or stays in view ("Floating"). The text is rendered through a
/// ScreenMirror and drawn into each eye through the panel's overlay hook, as GpsVR draws its screen.
/// </summary>
internal static class WristHud
{
    // A stat under a fifth of its range counts as low.
    private const float LowMark = 0.2f;
    private static readonly string[] Names = { "health", "stamina", "food", "water", "rest" };

    private static Vector3 _wrist;
    private static Quaternion _fist = Quaternion.identity;
    private static int _wristFrame = -10, _frame = -10;
    private static float _nextRead;
    private static string _low = "";
    private static Label _watch, _warning;
    private static Vector3 _center, _right, _up;

    public static string Last = "";
    public static bool WatchVisible { get; private set; }

    public static void Init()
    {
        _watch = new Label("SonsVR_WristHud", -500f);
        _warning = new Label("SonsVR_LowWarning", -510f);
        UiPanel.ExtraDraw += Draw;
    }

    public static void SetLeftWrist(Vector3 wrist, Quaternion fist) { _wrist = wrist; _fist = fist; _wristFrame = Time.frameCount; }

    private static void Draw(Camera eye)
    {
        if (UiPanel.Instance == null) return;
        Transform head = eye.transform;
        // Worked out once a frame, at the first eye, so both eyes see the same quad.
        if (_frame != Time.frameCount) { _frame = Time.frameCount; Refresh(head); }
        if (WatchVisible && _watch.Ok) UiPanel.Instance.DrawRect(_watch.Texture, _center, _right, _up);
        if (_warning.Ok && _low.Length > 0 && Settings.StatsDisplay == VRConfig.StatsWristWarn)
            UiPanel.Instance.DrawRect(_warning.Texture, head.position + head.rotation * new Vector3(0f, -0.28f, 0.8f),
                head.right * 0.16f, head.up * 0.04f);
    }

    private static void Refresh(Transform head)
    {
        if (Time.unscaledTime >= _nextRead) { _nextRead = Time.unscaledTime + 0.5f; ReadStats(); }
        if (Settings.StatsDisplay == VRConfig.StatsFloating)
        {
            // 20 cm left, 15 cm down and 45 cm ahead of the eye, facing it.
            WatchVisible = true;
            _center = head.position + head.rotation * new Vector3(-0.2f, -0.15f, 0.45f);
            _right = head.right * 0.08f;
            _up = head.up * 0.032f;
        }
        else
        {
            // The watch sits on the back of the left wrist, so its face looks out along the fist's
            // left; it shows while the wrist pose is fresh and that face turns toward the eye.
            Vector3 face = _fist * Vector3.left;
            bool fresh = Time.frameCount - _wristFrame <= 2;
            WatchVisible = fresh && Vector3.Dot(face, (head.position - _wrist).normalized) > 0.6f;
            Vector3 along = _fist * Vector3.forward;
            _center = _wrist + face * 0.03f;
            _up = along * 0.02f;
            _right = Vector3.Cross(face, along).normalized * 0.05f;
        }
        if (WatchVisible) _watch.Show(Last);
        if (_low.Length > 0 && Settings.StatsDisplay == VRConfig.StatsWristWarn) _warning.Show(_low);
    }

    private static void ReadStats()
    {
        try
        {
            Vitals v = LocalPlayer.Vitals;
            if (v == null) { Last = "no stats"; _low = ""; return; }
            float[] values = { v.GetHealthFactor(), v.GetStaminaFactor(), v.GetFullnessFactor(), v.GetHydrationFactor(), v.GetRestFactor() };
            var text = new StringBuilder(DateTime.Now.ToString("HH:mm"));
            var low = new StringBuilder();
            for (int i = 0; i < Names.Length; i++)
            {
                text.Append($"  {Names[i]} {values[i] * 100f:0}%");
                if (values[i] < LowMark) low.Append($"{Names[i]} low {values[i] * 100f:0}%  ");
            }
            Last = text.ToString();
            _low = low.ToString().Trim();
        }
        catch (Exception e) { Last = "stats failed: " + e.Message; _low = ""; }
    }

    /// <summary>A world-space canvas with one line of text, kept far below the world where its
    /// mirror camera sees nothing else.</summary>
    private sealed class Label
    {
        private readonly RectTransform _rect;
        private readonly TextMeshProUGUI _text;
        private readonly ScreenMirror _mirror = new ScreenMirror();
        public bool Ok;
        public Texture Texture => _mirror.Texture;

        public Label(string name, float y)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            _rect = go.AddComponent<RectTransform>();
            go.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            _rect.sizeDelta = new Vector2(500, 200);
            go.transform.position = new Vector3(0f, y, 0f);
            go.transform.localScale = Vector3.one * 0.001f;
            var textGo = new GameObject("Text");
            textGo.transform.SetParent(go.transform, false);
            var textRect = textGo.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;
            _text = textGo.AddComponent<TextMeshProUGUI>();
            _text.fontSize = 40;
            _text.color = Color.white;
            _text.enableWordWrapping = true;
            _text.alignment = TextAlignmentOptions.Center;
        }

        public void Show(string text) { _text.text = text; Ok = _mirror.Render(_rect, 256); }
    }
}
