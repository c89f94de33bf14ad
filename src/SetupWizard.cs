/*
 * Shows a full-screen setup overlay on the title scene while the setup option is on. The pages are
 * welcome, height, hands, one page per config section, and a done page. Update reads the active
 * scene name every half second and builds the canvas once the title scene has been active for two
 * seconds. It then shows or hides the canvas to match, and runs the hand calibration countdown.
 * Next, Back and the row buttons change the shared static state, then call Rebuild. Rebuild
 * deletes every panel child and draws the current page again. Finish clears the setup option and
 * saves, so Update keeps the screen hidden afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SonsVR {
    // First-time setup: a screen shown at the title menu while the setup option is on.
    // Walks through height, hands and the VR options.
    internal static class SetupWizard {
        /// <summary>
        /// Set by Init. Update does nothing until it is present.
        /// </summary>
        private static VRRig _rig;
        /// <summary>
        /// Null until Build succeeds, and null again if Build fails. The object survives scene
        /// loads and is hidden with SetActive rather than destroyed.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Every page is drawn as children of this panel. Rebuild empties it before each redraw.
        /// </summary>
        private static RectTransform _panel;
        /// <summary>
        /// Found once in Build. When null, labels and buttons keep the TextMeshPro default font.
        /// </summary>
        private static TMP_FontAsset _font;
        /// <summary>
        /// Next and Back clamp this to 0..PageCount-1. Indices from 3 up to the last-but-one read
        /// Sections[_page - 3].
        /// </summary>
        private static int _page;               // 0 welcome, 1 height, 2 hands, 3.. one per section, last done
        /// <summary>
        /// Null means SectionPage selects the first item of the section. Next and Back reset it so
        /// each section starts at its top row.
        /// </summary>
        private static string _selected;        // settings entry highlighted on an options page
        /// <summary>
        /// Text for the height and hands status labels. Next and Back clear it, so a new page
        /// starts blank.
        /// </summary>
        private static string _status = "";
        /// <summary>
        /// Any value at or below zero means no countdown is running. The value uses unscaled time,
        /// so the countdown keeps running while the game's time scale is changed.
        /// </summary>
        private static float _handsAt = -1f;    // when the hand calibration pose should be measured
        /// <summary>
        /// Next Time.unscaledTime at which the scene name is read again.
        /// </summary>
        private static float _nextSceneCheck;
        /// <summary>
        /// Result of the latest scene poll.
        /// </summary>
        private static bool _onTitle;
        /// <summary>
        /// Time the title scene was first seen after not being active. It feeds the two-second
        /// delay in Update.
        /// </summary>
        private static float _titleSince = -1f;

        // Hidden from the section pages: setup entries are re-runs.
        private static readonly string[] Hidden = ["run_setup", "calibrate_height"];
        /// <summary>
        /// Built lazily and never refreshed. Later changes to VRConfig.All do not add or remove
        /// section pages.
        /// </summary>
        private static List<string> _sections;

        /// <summary>
        /// False before Build and while the root is deactivated.
        /// </summary>
        public static bool Showing => _root != null && _root.activeSelf;
        public static int Page => _page;
        public static string Status => _status;

        public static void Init(VRRig rig) => _rig = rig;

        /// <summary>
        /// Example: with 4 sections there are 3 + 4 + 1 = 8 pages. Indices run 0..7, and index 7 is
        /// the done page.
        /// </summary>
        private static int PageCount => 3 + Sections.Count + 1; // welcome, height, hands, sections, done

        /// <summary>
        /// Section names of non-hidden items, in their first-seen order in VRConfig.All, with
        /// duplicates removed.
        /// </summary>
        private static List<string> Sections =>
            _sections ??= VRConfig.All.Where(i => !Hidden.Contains(i.Id)).Select(i => i.Section).Distinct().ToList();

        /// <summary>
        /// Called every frame from the mod's update. Nothing happens until Init has run and the
        /// setup option exists.
        /// </summary>
        public static void Update() {
            if (_rig == null || VRConfig.RunSetup == null) return;

            float now = Time.unscaledTime;
            // Throttles the scene-name lookup to twice a second.
            if (now >= _nextSceneCheck) {
                _nextSceneCheck = now + 0.5f;
                bool title = false;
                // An exception while reading the scene leaves title false, which hides the screen.
                try { title = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "SonsTitleScene"; }
                catch { }
                // Only the change from not-title to title records the time, so staying on the
                // title does not restart the delay.
                if (title && !_onTitle) _titleSince = now;
                _onTitle = title;
            }
            // Example: if the title is first seen at t=10, want becomes true once t passes 12. It
            // turns false again when the option is cleared, VR is disabled, or the scene changes.
            bool want = VRConfig.RunSetup.Value && _onTitle && _rig.Enabled && now - _titleSince > 2f;
            // Build runs only while the root is missing. A failed Build clears RunSetup, so want
            // stays false afterwards.
            if (want && _root == null) Build();
            if (_root != null && _root.activeSelf != want) _root.SetActive(want);

            // Example: pressing Calibrate hands at t=20 sets _handsAt=23. At t=21.2 the status
            // shows 2 (ceiling of 1.8). At t>=23 the timer is reset to -1 and Calibrate runs once.
            if (_handsAt > 0f) {
                    float left = _handsAt - now;
                    if (left > 0f) SetStatus($"Hold both fists out in front of you, thumbs up... {Mathf.CeilToInt(left)}");
                    else {
                        _handsAt = -1f;
                        SonsVRMod.Hands?.Calibrate();
                        SetStatus("Hands calibrated. If they still look wrong, try again or press F4 later.");
                    }
                }
        }

        /// <summary>
        /// Clamps at the done page. Selection and status are cleared before redrawing.
        /// </summary>
        public static void Next() { _page = Math.Min(_page + 1, PageCount - 1); _selected = null; _status = ""; Rebuild(); }
        /// <summary>
        /// Clamps at the welcome page, with the same resets as Next.
        /// </summary>
        public static void Back() { _page = Math.Max(_page - 1, 0); _selected = null; _status = ""; Rebuild(); }

        /// <summary>
        /// Clearing RunSetup makes Update's wanted state false on every later frame. Hiding the
        /// root directly makes the screen vanish at once.
        /// </summary>
        public static void Finish() {
            VRConfig.RunSetup.Value = false;
            VRConfig.Save();
            VRLog.Msg("First-time setup finished.");
            if (_root != null) _root.SetActive(false);
        }

        private static TextMeshProUGUI _statusText;
        /// <summary>
        /// Skips identical text so the per-frame countdown only touches the label when the shown
        /// second changes. On pages without a status label, only the field is updated.
        /// </summary>
        private static void SetStatus(string s) {
            if (_status == s) return;
            _status = s;
            if (_statusText != null) _statusText.text = s;
        }

        // ---------- building ----------

        private static void Build() {
            // Any exception while building falls into the catch, which removes the partial canvas
            // and disables setup.
            try {
                _font = FindGameFont();
                _root = new GameObject("SonsVR_Setup");
                // Keeps the canvas through scene loads. Update decides visibility instead.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A very high sorting order draws this canvas above the game's own overlay
                // canvases.
                canvas.sortingOrder = 32000;
                var scaler = _root.AddComponent<CanvasScaler>();
                // All positions and sizes used by the page code are in units of a 1920x1080
                // reference. A 0.5 match blends width and height scaling for other aspect ratios.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 0.5f;
                _root.AddComponent<GraphicRaycaster>();

                // Dim the whole title screen and block the game's UI behind the page.
                Stretch(Box(_root.transform, "Dim", new Color(0, 0, 0, 0.82f)));

                // Centred panel, 1560x940 reference units. Place positions page elements from its
                // top-left corner.
                _panel = Box(_root.transform, "Panel", new Color(0.07f, 0.075f, 0.07f, 0.97f));
                _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 0.5f);
                _panel.sizeDelta = new Vector2(1560, 940);
                _panel.anchoredPosition = Vector2.zero;

                // Every freshly built screen starts at the welcome page.
                _page = 0;
                Rebuild();
                VRLog.Msg("First-time setup shown.");
            } catch (Exception e) {
                VRLog.Error("Setup screen failed: " + e);
                // Destroys whatever was created before the failure, so the next Update sees no
                // root.
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
                VRConfig.RunSetup.Value = false; // don't keep trying
            }
        }

        /// <summary>
        /// Draws the current page from scratch. Every page element is rebuilt, including value text
        /// after a setting is stepped.
        /// </summary>
        private static void Rebuild() {
            if (_panel == null) return;
            // Walks children from the end so indices stay valid while they are removed.
            for (int i = _panel.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_panel.GetChild(i).gameObject);
            // The old status label is among the destroyed children. Only the height and hands
            // pages assign a new one.
            _statusText = null;

            int last = PageCount - 1;
            // Example: on page 0 with 8 pages, the header reads 1 / 8.
            Label(_panel, "Step", $"SONSVR SETUP   {_page + 1} / {PageCount}", 40, 26, 1480, 40, 24,
                new Color(0.85f, 0.15f, 0.12f));

            // The first three indices and the last index are fixed pages. Example: index 3 shows
            // Sections[0].
            if (_page == 0) WelcomePage();
            else if (_page == 1) HeightPage();
            else if (_page == 2) HandsPage();
            else if (_page == last) DonePage();
            else SectionPage(Sections[_page - 3]);

            // The welcome page has no Back button. The done page has Back but no Next, since its
            // Finish button sits where Next would be.
            if (_page > 0) Button(_panel, "SVRS_back", "Back", 40, 850, 260, 64, Back);
            if (_page > 0 && _page < last) Button(_panel, "SVRS_next", "Next", 1260, 850, 260, 64, Next);
        }

        private static void WelcomePage() {
            Label(_panel, "Title", "Welcome to SonsVR", 40, 90, 1480, 80, 60, Color.white);
            Label(_panel, "Body",
                "This one-time setup takes about a minute.\n\n" +
                "Point at a button with your right controller and pull the trigger to press it.\n\n" +
                "First you'll calibrate your height and hands, then go through every VR option. " +
                "The recommended choice is already selected everywhere, so you can just press Next.\n\n" +
                "You can change anything later in the game's mod settings, or run this setup again from there.",
                40, 200, 1480, 520, 34, new Color(0.88f, 0.88f, 0.85f));
            // Skipping calls Finish straight away, leaving every option at its current value.
            Button(_panel, "SVRS_skip", "Skip - use recommended settings", 40, 850, 640, 64, Finish);
            Button(_panel, "SVRS_start", "Start setup", 1160, 850, 360, 64, Next);
        }

        private static void HeightPage() {
            Label(_panel, "Title", "Your height", 40, 90, 1480, 80, 60, Color.white);
            Label(_panel, "Body",
                "Stand up straight on your play space floor and look straight ahead, then press Calibrate height.\n\n" +
                "This makes the world the right size for you, so your arms reach where you expect, and centres your view. " +
                "Playing seated? Turn on Seated mode on the Comfort page instead.",
                40, 200, 1480, 300, 34, new Color(0.88f, 0.88f, 0.85f));
            // The view is recentred before measuring. The string returned by the height
            // calibration becomes the status text.
            Button(_panel, "SVRS_calheight", "Calibrate height", 560, 540, 440, 72,
                () => { _rig.Recenter(); SetStatus(HeightCalibration.Calibrate()); });
            _statusText = Label(_panel, "Status", _status, 40, 650, 1480, 120, 32, new Color(0.55f, 0.85f, 0.55f), true);
        }

        private static void HandsPage() {
            Label(_panel, "Title", "Your hands", 40, 90, 1480, 80, 60, Color.white);
            Label(_panel, "Body",
                "Your in-game hands follow your controllers. They're already set up for Quest controllers.\n\n" +
                "If your hands look twisted in game: press Calibrate hands, then within 3 seconds hold both "
                + "controllers straight out in front of you like fists, knuckles forward and thumbs up.\n" +
                "(Later you can do the same by holding both thumbstick clicks for a second.)",
                40, 200, 1480, 320, 34, new Color(0.88f, 0.88f, 0.85f));
            // Only starts a three-second timer. Update does the measuring when it expires.
            Button(_panel, "SVRS_calhands", "Calibrate hands", 560, 560, 440, 72,
                () => _handsAt = Time.unscaledTime + 3f);
            _statusText = Label(_panel, "Status", _status, 40, 660, 1480, 120, 32, new Color(0.55f, 0.85f, 0.55f), true);
        }

        private static void DonePage() {
            Label(_panel, "Title", "All set", 40, 90, 1480, 80, 60, Color.white);
            Label(_panel, "Body",
                "Have fun in the forest.\n\n" +
                "Change any of this later in the game's mod settings: pause menu > Mods > SonsVR (RedLoader) " +
                "or Settings > Mods (BepInEx with Mod Config Menu). Settings marked (restart) apply the next time you start the game.\n\n" +
                "Keyboard: F8 recenters your view, F4 calibrates your hands.",
                40, 200, 1480, 520, 34, new Color(0.88f, 0.88f, 0.85f));
            Button(_panel, "SVRS_finish", "Finish", 1160, 850, 360, 64, Finish);
        }

        /// <summary>
        /// One row per non-hidden item in the section. Each row has a name button that selects it,
        /// step buttons, and a value label, with the selected item's description below.
        /// </summary>
        private static void SectionPage(string section) {
            Label(_panel, "Title", section, 40, 80, 1480, 70, 52, Color.white);
            var items = VRConfig.All.Where(i => i.Section == section && !Hidden.Contains(i.Id)).ToList();
            // Keeps an existing selection across rebuilds. This is why the step buttons also set
            // _selected before redrawing.
            _selected ??= items.FirstOrDefault()?.Id;

            float y = 165f;
            // Rows shrink from 74 to 64 when there are more than seven items. Example: 8 items end
            // at 165 + 8*64 = 677, so the description starts at max(687, 700) = 700.
            float rowH = items.Count > 7 ? 64f : 74f;
            foreach (var item in items) {
                bool picked = item.Id == _selected;
                // The row background is added before its buttons, so it sits behind them in
                // sibling order. The selected row is tinted red.
                Place(Box(_panel, "Row_" + item.Id,
                    picked ? new Color(0.20f, 0.09f, 0.08f, 1f) : new Color(1, 1, 1, 0.04f)),
                      30, y, 1500, rowH - 8);
                // The transparent, left-aligned name button only changes the selection.
                // Restart-only settings get a marker.
                Button(_panel, "SVRS_" + item.Id + "_name", item.Name + (item.Restart ? "  (restart)" : ""),
                    40, y, 760, rowH - 8, () => { _selected = item.Id; Rebuild(); }, flat: true, align: TextAlignmentOptions.Left);
                // Steps the value back by one and redraws, so the value label shows the new
                // ValueText.
                Button(_panel, "SVRS_" + item.Id + "_prev", "<", 820, y, 80, rowH - 8, () => { item.Step(-1); _selected = item.Id; Rebuild(); });
                // The 44-high label is centred in the row by offsetting it half the row height
                // minus 22. Example: with rowH 74, it sits at y + 33 - 22 = y + 11.
                Label(_panel, "Value_" + item.Id, item.ValueText, 905, y + (rowH - 8) / 2 - 22, 520, 44, 32, new Color(0.95f, 0.9f, 0.75f), true);
                Button(_panel, "SVRS_" + item.Id + "_next", ">", 1430, y, 80, rowH - 8, () => { item.Step(1); _selected = item.Id; Rebuild(); });
                y += rowH;
            }

            // The description is drawn only when the selection matches an item on this page.
            var sel = items.FirstOrDefault(r => r.Id == _selected);
            if (sel != null)
                Label(_panel, "Description", sel.Description, 40, Math.Max(y + 10, 700f), 1480, 140, 27,
                    new Color(0.75f, 0.75f, 0.72f));
        }

        /// <summary>
        /// Prefers the font of any text label currently in the scene, otherwise the first loaded
        /// font asset. Errors are swallowed and give null.
        /// </summary>
        private static TMP_FontAsset FindGameFont() {
            try {
                foreach (var t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
                    if (t != null && t.font != null) return t.font;
                Il2CppArrayBase<TMP_FontAsset> fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (fonts.Length > 0) return fonts[0];
            } catch { }
            return null;
        }

        /// <summary>
        /// Creates a child carrying an Image of the given colour. Passing false to SetParent keeps
        /// the local layout values instead of world position.
        /// </summary>
        private static RectTransform Box(Transform parent, string name, Color color) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            go.AddComponent<Image>().color = color;
            return rt;
        }

        /// <summary>
        /// Makes the rect fill its parent exactly, with no margins.
        /// </summary>
        private static void Stretch(RectTransform rt) {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left. x grows right and y grows downward, which
        /// is why y is negated.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h) {
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Text never takes raycasts, so labels drawn over rows do not block clicks on the buttons.
        /// </summary>
        private static TextMeshProUGUI Label(Transform parent, string name, string text, float x, float y, float w, float h,
                                             float size, Color color, bool center = false) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Place(go.AddComponent<RectTransform>(), x, y, w, h);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.enableWordWrapping = true;
            t.alignment = center ? TextAlignmentOptions.Center : TextAlignmentOptions.TopLeft;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// flat gives a transparent background that only shows on highlight. The click handler is
        /// wrapped so an exception in a page action is logged rather than thrown out of the UI
        /// event.
        /// </summary>
        private static void Button(Transform parent, string name, string text, float x, float y, float w, float h,
                                   Action onClick, bool flat = false, TextAlignmentOptions align = TextAlignmentOptions.Center) {
            var rt = Box(parent, name, flat ? new Color(1, 1, 1, 0f) : new Color(0.62f, 0.10f, 0.08f, 1f));
            Place(rt, x, y, w, h);
            var button = rt.gameObject.AddComponent<Button>();
            // The button tints the background image when it is highlighted or pressed.
            button.targetGraphic = rt.GetComponent<Image>();
            var colors = button.colors;
            colors.highlightedColor = flat ? new Color(1, 1, 1, 0.6f) : new Color(1f, 0.8f, 0.75f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            button.colors = colors;
            button.onClick.AddListener((Action)(() => {
                try { onClick(); } catch (Exception e) { VRLog.Error("Setup button: " + e.Message); }
            }));
            var go = new GameObject("Text");
            go.transform.SetParent(rt, false);
            var trt = go.AddComponent<RectTransform>();
            Stretch(trt);
            trt.offsetMin = new Vector2(flat ? 14f : 8f, 0f); // keep left-aligned text off the panel edge
            var t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            t.text = text;
            t.fontSize = flat ? 32 : 34;
            t.color = Color.white;
            // A requested Left alignment is turned into MidlineLeft, so left text is also centred
            // vertically in the button.
            t.alignment = align == TextAlignmentOptions.Left ? TextAlignmentOptions.MidlineLeft : align;
            t.raycastTarget = false;
        }
    }
}
