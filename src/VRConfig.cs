using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace SonsVR
{
    /// <summary>
    /// All the VR settings, kept in a BepInEx config file.
    ///
    /// Besides the file, every setting is kept in <see cref="All"/>, so
    /// the in-VR settings screen and the `SonsVR.cfg` text form (see
    /// <see cref="SetFromText"/>) can read and change them.
    ///
    /// Choices are stored as text (one of the constants below), which is
    /// also what the `SonsVR.cfg` text form and the settings screen use.
    /// </summary>
    public static class VRConfig
    {
        // ------------------------------------------------------------
        // Choices (stored as these words)
        // ------------------------------------------------------------
        public const string Smooth = "Smooth", Snap = "Snap";
        /// <summary>
        /// These words, like those on the line above, are what the config file stores and what the
        /// settings screen compares against. Changing one means a value already saved under the old
        /// word no longer matches any option. Several constants share a word ("Button", "Hand"), so
        /// an entry's options must come from one set.
        /// </summary>
        public const string AimHand = "Hand", AimHead = "Head";
        public const string ThrowReal = "Real throw", ThrowAssist = "Real throw + aim assist", ThrowButton = "Button";
        public const string BowNock = "Nock and draw", BowAuto = "Auto-nock", BowButton = "Button";
        public const string SlingBand = "Pull the band", SlingPouch = "Rocks from pouch", SlingButton = "Button";
        public const string CrossbowManualMode = "Manual load", CrossbowButtonMode = "Button reload";
        public const string ReloadManual = "Manual", ReloadButton = "Button";
        public const string PickupHoldMode = "Hold in hand", PickupBagMode = "Straight to backpack";
        public const string HeavyBoth = "Both hands", HeavyOne = "One hand";
        public const string CrouchDuck = "Real duck + button", CrouchButton = "Button only";
        public const string BuildHand = "Hand", BuildHead = "Head";
        public const string BookTouch = "Touch with finger", BookButton = "Button";
        public const string LighterFlick = "Flick left wrist", LighterHoldX = "Hold X";
        public const string BlockAcross = "Hold weapon across", BlockButton = "Button";
        public const string FillHand = "Put in by hand", FillButton = "Button";
        public const string ClimbHands = "Hand over hand", ClimbGrabStick = "Grab, then stick", ClimbButton = "Button";
        public const string SwimArms = "Arm strokes", SwimStick = "Stick only";
        public const string EatMouth = "Bring to mouth", EatKeepGoing = "Mouth, keep going", EatButton = "Button";
        public const string StatsWrist = "Wrist watch", StatsWristWarn = "Wrist + low warnings", StatsFloating = "Floating";
        public const string GpsInHand = "In hand", GpsWrist = "Right wrist", GpsFloating = "Floating";
        public const string QualityHigh = "High", QualityBalanced = "Balanced", QualityFast = "Fast";

        private static ConfigFile _file;

        // Comfort
        public static ConfigEntry<string> TurnMode { get; private set; }
        public static ConfigEntry<float> SmoothTurnSpeed { get; private set; }
        public static ConfigEntry<float> SnapTurnDegrees { get; private set; }
        public static ConfigEntry<float> Vignette { get; private set; }

        // Hands and combat
        public static ConfigEntry<bool> HandTracking { get; private set; }
        public static ConfigEntry<bool> PhysicalMelee { get; private set; }
        public static ConfigEntry<float> SwingSpeed { get; private set; }

        // Weapons
        public static ConfigEntry<string> GunAiming { get; private set; }
        public static ConfigEntry<string> ThrowMode { get; private set; }
        public static ConfigEntry<string> BowMode { get; private set; }
        public static ConfigEntry<string> SlingMode { get; private set; }
        public static ConfigEntry<string> CrossbowMode { get; private set; }
        /// <summary>Laser sight: a line that shows where your gun is pointing.
        /// Off by default - it's in the settings screen.</summary>
        public static ConfigEntry<bool> GunLaser { get; private set; }
        /// <summary>Gun tilt in degrees: 0 = the barrel points where your hand
        /// points, positive = rotated so the barrel drops.</summary>
        public static ConfigEntry<float> GunAngle { get; private set; }
        public static ConfigEntry<string> ReloadMode { get; private set; }

        // Grabbing - picking things up, carrying logs and stones
        public static ConfigEntry<string> PickupMode { get; private set; }
        public static ConfigEntry<string> HeavyCarry { get; private set; }

        // Moving
        public static ConfigEntry<string> CrouchMode { get; private set; }
        /// <summary>Seated mode: playing sitting down. Turns real ducking off.</summary>
        public static ConfigEntry<bool> Seated { get; private set; }

        // Building and tools
        public static ConfigEntry<string> BuildAim { get; private set; }
        public static ConfigEntry<string> BookMode { get; private set; }
        public static ConfigEntry<string> LighterMode { get; private set; }

        // Hands and combat (blocking)
        public static ConfigEntry<string> BlockMode { get; private set; }

        // Building and tools (filling) + moving (climbing)
        public static ConfigEntry<string> FillMode { get; private set; }
        public static ConfigEntry<string> ClimbMode { get; private set; }

        // Moving (swimming)
        public static ConfigEntry<string> SwimMode { get; private set; }
        /// <summary>Swap the hands and controllers: the tool hand and the
        /// other hand switch over, and so do the sticks and buttons.</summary>
        public static ConfigEntry<bool> LeftHanded { get; private set; }

        /// <summary>How big the world feels: your character, and everything
        /// you hold and reach for, is scaled with you. 1 = real size.</summary>
        public static ConfigEntry<float> HeightScale { get; private set; }
        /// <summary>One-shot: tick it while standing up and the world scale
        /// snaps so that the character's height in the game matches your
        /// real height (your arms then reach where the game expects), and
        /// it unticks itself.</summary>
        public static ConfigEntry<bool> CalibrateHeight { get; private set; }

        // Eating and drinking
        public static ConfigEntry<string> EatMode { get; private set; }

        // Display
        public static ConfigEntry<string> StatsDisplay { get; private set; }
        public static ConfigEntry<string> Gps { get; private set; }
        public static ConfigEntry<float> MenuDistance { get; private set; }
        public static ConfigEntry<float> MenuSize { get; private set; }

        // Performance
        public static ConfigEntry<float> RenderScale { get; private set; }

        /// <summary>Also render the game's own flat view onto the monitor.</summary>
        public static ConfigEntry<bool> DesktopView { get; private set; }

        /// <summary>VR-friendlier rendering: motion blur, depth of field,
        /// chromatic aberration, film grain, lens distortion and the screen
        /// vignette are turned off inside the headset (they make people feel
        /// sick and cost a lot of performance).</summary>
        public static ConfigEntry<bool> VrFriendlyEffects { get; private set; }

        // Headset image quality: which of the engine's extra effects may be
        // used, in order - each step drops fancier lighting / fog for speed.
        public static ConfigEntry<string> EyeQuality { get; private set; }

        /// <summary>First-time setup: when on, a guided run-through of the most
        /// important settings is shown on the title screen (it is switched off once
        /// it is finished or skipped). Kept in the config so it can be turned back on
        /// from the file / settings screen to run it again.</summary>
        public static ConfigEntry<bool> RunSetup { get; private set; }

        /// <summary>Add one setting to <see cref="All"/> (in the order the
        /// settings screen shows it).</summary>
        private static void Register(string id, object entry, string name, string desc,
            string[] options, float min, float max, bool restart)
        {
            // A repeated ID would replace the earlier entry for text lookups, while All would list
            // both.
            _byId[id] = entry;
            // All is never cleared, so the screen order is exactly the order of the calls in
            // Build.
            All.Add(new Info
            {
                Id = id,
                Section = _section,
                Name = name,
                Description = desc,
                Entry = entry,
                Options = options,
                Min = min,
                Max = max,
                Restart = restart
            });
        }

        /// <summary>Path of the BepInEx config file, for logging.</summary>
        public static string FilePath { get { return _file?.ConfigFilePath ?? ""; } }

        /// <summary>Remember the config file and build the list of settings.</summary>
        public static void Init(ConfigFile file)
        {
            _file = file;
            // Build binds every entry through _file, so the file must be stored first. Each call
            // adds a further full set of settings to All.
            Build();
        }

        /// <summary>
        /// A setting stored in the BepInEx config file. The entry's name is
        /// its label in the file; every setting is also remembered in
        /// <see cref="All"/> (with its ID, name and sentence) for the settings
        /// screen and the `SonsVR.cfg` text form.
        /// </summary>
        private static ConfigEntry<T> Make<T>(string id, T def, string name, string desc,
            AcceptableValueBase accept, bool restart, string[] options = null, float min = 0f, float max = 0f)
        {
            // The tag marks the file entry as needing a restart. Info.Restart carries the same
            // flag for the settings screen.
            var tags = restart ? new object[] { "RestartGame" } : new object[0];
            // Only number ranges get the advised range appended, and only in the file's
            // description. All keeps the plain sentence.
            string description = accept is AcceptableValueRange<float>
                ? desc + string.Format(CultureInfo.InvariantCulture, " Advised: {0} to {1}.", min, max)
                : desc;
            // BepInEx keys the file entry by section and name, not by ID. Renaming a setting or
            // moving it to another section makes a new entry, and the saved value stays under the
            // old key. When the file already holds a value, that value wins over def.
            var entry = _file.Bind(_section, name, def, new ConfigDescription(description, accept, tags));
            Register(id, entry, name, desc, options, min, max, restart);
            return entry;
        }

        /// <summary>
        /// A setting that must be one of a few words, in the order the
        /// settings screen cycles through them (first one is the default).
        /// </summary>
        private static ConfigEntry<string> Opt(string id, string def, string name, string desc, params string[] options)
        {
            // The default comes from def, not from the position in options; the options order is
            // only the stepping order.
            return Make(id, def, name, desc, new AcceptableValueList<string>(options), false, options);
        }

        /// <summary>
        /// Like <see cref="Opt"/>, but the change is only noticed when the
        /// game starts (so the entry is tagged as needing a restart).
        /// </summary>
        private static ConfigEntry<string> OptRestart(string id, string def, string name, string desc, params string[] options)
        {
            return Make(id, def, name, desc, new AcceptableValueList<string>(options), true, options);
        }

        /// <summary>A setting that must be a number between two values.</summary>
        private static ConfigEntry<float> Num(string id, float def, string name, string desc, float min, float max, bool restart = false)
        {
            // Min and max feed the range check, the advised text in the file and Info, which Step
            // uses for its 5% step.
            return Make(id, def, name, desc, new AcceptableValueRange<float>(min, max), restart, null, min, max);
        }

        /// <summary>A switch (in the file: true / false).</summary>
        private static ConfigEntry<bool> Flag(string id, bool def, string name, string desc, bool restart = false)
        {
            // Switches pass no acceptable values; Min and Max stay 0.
            return Make(id, def, name, desc, null, restart);
        }

        /// <summary>Write settings changed some other way (the in-VR settings
        /// screen) to the config file.</summary>
        public static void Save()
        {
            // Before Init there is no file, and nothing is written.
            if (_file != null) { _file.Save(); }
        }

        /// <summary>
        /// Apply one setting written the way the `SonsVR.cfg` text form
        /// writes it (`ask_turn = false`, `turn_speed = 120`, `mode = Snap`).
        /// Returns a short description of what was applied, or null when the
        /// ID was not recognised (the caller logs it).
        /// </summary>
        public static string SetFromText(string id, string text)
        {
            object entry;
            // The ID lookup is exact and case-sensitive, so "Turn_Mode" is not found and null is
            // returned.
            if (!_byId.TryGetValue(id, out entry)) { return null; }

            var b = entry as ConfigEntry<bool>;
            if (b != null)
            {
                // Matches only exact lower-case "true", "on" or "1". Any other text, including
                // "True" or "yes", turns the switch off.
                b.Value = text == "true" || text == "on" || text == "1";
                return id + " = " + b.Value;
            }
            var f = entry as ConfigEntry<float>;
            if (f != null)
            {
                // Needs '.' as the decimal point. Text that is not a number throws FormatException
                // to the caller, and the entry keeps its old value.
                f.Value = float.Parse(text, CultureInfo.InvariantCulture);
                // Reports the value read back from the entry, not the text that was passed in.
                return id + " = " + f.Value.ToString(CultureInfo.InvariantCulture);
            }
            var s = entry as ConfigEntry<string>;
            if (s != null)
            {
                // The text is handed to the entry as is; it is not checked against Options here.
                s.Value = text;
                return id + " = " + s.Value;
            }
            // Reached only for an entry type other than the three that Build registers.
            return null;
        }

        private static void Build()
        {
            // Register and Make read _section, so it must be set before each group of calls.
            _section = "General";
            // On by default, so the setup shows on first start. After that the value saved in the
            // file is used.
            RunSetup = Flag("run_setup", true, "Run first-time setup",
                "Shows the setup on the title screen (height calibration and every VR setting, page by page). It turns itself off when you finish or skip it; turn it on to see it again.");

            _section = "Comfort";
            TurnMode = Opt("turn_mode", Smooth, "Turning",
                "Smooth: turn continuously with the right stick. Snap: jump by a fixed angle.",
                Smooth, Snap);
            SmoothTurnSpeed = Num("smooth_turn_speed", 120f, "Smooth turn speed",
                "Degrees per second at full stick.", 30f, 360f);
            SnapTurnDegrees = Num("snap_turn_degrees", 45f, "Snap turn angle",
                "Degrees per snap turn.", 15f, 90f);
            Vignette = Num("vignette", 0f, "Comfort vignette",
                "Darkens the edges of your view while you move or smooth-turn, to reduce motion sickness. 0 = off.",
                0f, 1f);

            // This section name comes back later in Build. The file groups entries by name, but
            // the settings screen follows call order, so one section's settings are not all next
            // to each other.
            _section = "Hands and combat";
            HandTracking = Flag("hand_tracking", true, "Hand tracking", "Your in-game arms follow your controllers (F5 also toggles).");
            PhysicalMelee = Flag("physical_melee", true, "Physical melee",
                "Swing your arm to attack and chop. The trigger still does the normal attack.");
            SwingSpeed = Num("swing_speed", 2.2f, "Swing strength needed",
                "How fast (m/s) your hand must move to count as a swing. Lower = easier.", 1f, 5f);

            _section = "Weapons";
            GunAiming = Opt("gun_aiming", AimHand, "Gun aiming",
                "Hand: bullets go where the gun in your hand points. Head: bullets go where you look.",
                AimHand, AimHead);
            ThrowMode = Opt("throw_mode", ThrowReal, "Throwing",
                "Real throw: hold grip, swing and let go (rocks, spears, grenades, molotovs). Aim assist: also nudged toward where you look. Button: the trigger throws. Grenades: pull the pin with your left hand first; molotovs: touch them to the lighter first.",
                ThrowReal, ThrowAssist, ThrowButton);
            BowMode = Opt("bow_mode", BowNock, "Bows",
                "Nock and draw: the bow is in your left hand; take an arrow from over your right shoulder, touch it to the rest, grip the string and pull back, let go to shoot. Auto-nock: an arrow is always ready. Button: trigger.",
                BowNock, BowAuto, BowButton);
            SlingMode = Opt("sling_mode", SlingBand, "Slingshot",
                "Pull the band: slingshot in your left hand, grip the band and pull back, let go. Rocks from pouch: take a rock from your hip first and touch it to the band. Button: trigger.",
                SlingBand, SlingPouch, SlingButton);
            CrossbowMode = Opt("crossbow_mode", CrossbowManualMode, "Crossbow",
                "Manual load: after each shot pull the string back with your left hand, then take a bolt from your hip and touch it to the rest. Button reload: the game reloads it.",
                CrossbowManualMode, CrossbowButtonMode);
            GunAngle = Num("gun_angle", 0f, "Gun angle",
                "Tilts guns in your hand (degrees). 0 = barrel points where your fist points; positive = barrel lower.",
                -40f, 40f);
            ReloadMode = Opt("reload_mode", ReloadManual, "Gun reloading",
                "Manual: drop/insert magazines, load rounds from your hip, rack/pump/work the bolt by hand. Button: left grip does the game's normal reload.",
                ReloadManual, ReloadButton);
            GunLaser = Flag("gun_laser", false, "Gun laser sight",
                "Shows a laser line and dot where your gun is pointing.");

            _section = "Grabbing";
            PickupMode = Opt("pickup_mode", PickupHoldMode, "Picking things up",
                "Hold in hand: grip grabs an item and keeps it in your hand - let go over your shoulder to put it in your backpack, anywhere else to drop or throw it. Straight to backpack: grip puts it away immediately.",
                PickupHoldMode, PickupBagMode);
            HeavyCarry = Opt("heavy_carry", HeavyBoth, "Carrying logs and stones",
                "Both hands: grip a log / big stone with both hands to lift it; while carrying, squeeze both grips and let go to put it down (or swing and let go to throw). One hand: one grip lifts it.",
                HeavyBoth, HeavyOne);

            _section = "Moving";
            CrouchMode = Opt("crouch_mode", CrouchDuck, "Crouching",
                "Real duck + button: duck in real life to crouch (the right stick click still works). Button only: stick click.",
                CrouchDuck, CrouchButton);

            _section = "Building and tools";
            BuildAim = Opt("build_aim", AimHand, "Building aim",
                "Hand: blueprint ghosts and pieces you place follow where your right hand points. Head: where you look.",
                AimHand, AimHead);
            BookMode = Opt("book_mode", BookTouch, "Building book",
                "Touch with finger: the book sits in your left hand; poke a tab, a page corner or a blueprint with your right index finger to use it. Button: the game's cursor.",
                BookTouch, BookButton);
            FillMode = Opt("fill_mode", FillHand, "Filling blueprints",
                "Put in by hand: reach into a blueprint ghost and squeeze grip to put the next piece it needs in (sticks, stones... from your backpack); carrying a log or big stone, let go of it inside the ghost. Button: the game's way.",
                FillHand, FillButton);

            // Blocking is listed here, after filling, even though its section appeared earlier.
            _section = "Hands and combat";
            BlockMode = Opt("block_mode", BlockAcross, "Blocking",
                "Hold weapon across: hold your melee weapon level across in front of your face or chest and keep it still to block (grip no longer blocks with a melee weapon). Button: right grip blocks.",
                BlockAcross, BlockButton);

            _section = "Building and tools";
            LighterMode = Opt("lighter_mode", LighterFlick, "Lighter / flashlight",
                "Flick left wrist: a quick roll of your left wrist turns the lighter (or flashlight) on or off. Hold X: hold X for half a second (also works in the other mode; tapping X still opens the book).",
                LighterFlick, LighterHoldX);

            _section = "Moving";
            ClimbMode = Opt("climb_mode", ClimbHands, "Climbing (ropes, ladders, walls)",
                "Hand over hand: grip and pull your hand down to climb up, push up to climb down; grab a rope or ladder to get on. Grab, then stick: grabbing gets you on, the stick climbs. Button: the game's way.",
                ClimbHands, ClimbGrabStick, ClimbButton);
            SwimMode = Opt("swim_mode", SwimArms, "Swimming",
                "Arm strokes: sweep your hands backward to swim forward (the stick works too). Stick only.",
                SwimArms, SwimStick);

            _section = "Comfort";
            Seated = Flag("seated", false, "Seated mode",
                "Playing sitting down: real ducking is turned off.");
            LeftHanded = Flag("left_handed", false, "Left-handed mode",
                "Swaps your hands: weapons and tools go in your left hand, and the two controllers' sticks and buttons swap.");
            // Stepping moves this by 0.05 (0.7 range / 20).
            HeightScale = Num("height_scale", 1f, "World scale",
                "How big the world feels (1 = real size). Set automatically by 'Calibrate height now'.", 0.7f, 1.4f);
            CalibrateHeight = Flag("calibrate_height", false, "Calibrate height now",
                "Stand up straight and tick this: the world is scaled so the character's eye height matches yours (your arms then reach where you expect). It unticks itself when done.");

            _section = "Eating";
            EatMode = Opt("eat_mode", EatMouth, "Eating and drinking",
                "Bring to mouth: hold food or a drink up to your mouth to eat / drink it (one bite per trip). Mouth, keep going: keeps eating / drinking while you hold it there. Button: the game's way. Lakes: put a hand in the water, then bring it to your mouth.",
                EatMouth, EatKeepGoing, EatButton);

            _section = "Display";
            StatsDisplay = Opt("stats_display", StatsWrist, "Stats display",
                "Wrist watch: turn your left wrist toward your face to see time, health, stamina, food, water and rest. Wrist + low warnings: also shows a stat at the bottom of your view when it runs low. Floating: always in view.",
                StatsWrist, StatsWristWarn, StatsFloating);
            Gps = Opt("gps", GpsInHand, "GPS",
                "In hand: hold it up to read it, bring it closer to zoom in. Right wrist: strapped to your right wrist. Floating: a screen at the lower right of your view while the GPS is out.",
                GpsInHand, GpsWrist, GpsFloating);
            MenuDistance = Num("menu_distance", 2f, "Menu distance",
                "How far in front of you menus appear (metres).", 1f, 4f);
            MenuSize = Num("menu_size", 2.2f, "Menu size",
                "Width of the menu screen (metres).", 1f, 4f);

            _section = "Performance";
            // Passed as needing a restart, matching the sentence.
            RenderScale = Num("render_scale", 0.80f, "Render resolution",
                "Multiplier on SteamVR's resolution. Lower = faster. Applies after restarting the game.",
                0.5f, 1.5f, true);
            DesktopView = Flag("desktop_view", false, "Flat view on monitor",
                "Off (recommended): the monitor shows what your headset sees (free - it reuses the headset image). On: the game also renders its normal flat view on the monitor, at a big performance cost.");
            // The final true marks this as needing a restart.
            VrFriendlyEffects = Flag("vr_effects", true, "VR-friendly effects",
                "Turns off motion blur, depth of field, chromatic aberration, film grain, lens distortion and screen vignette in the headset (they cause discomfort in VR and cost performance). Applies after restart.", true);
            // The default, Fast, is the last word, so stepping forward from it wraps round to
            // High.
            EyeQuality = OptRestart("eye_quality", QualityFast, "Headset quality",
                "Fast (recommended): no screen-space reflections, contact shadows, volumetric fog / clouds, ambient occlusion or subsurface scattering - holds 45+ fps in heavy scenes (about 75-80 fps measured). Balanced: keeps fog, clouds and ambient occlusion (about 60-65 fps). High: every effect. Applies after restart.",
                QualityHigh, QualityBalanced, QualityFast);
        }

        // ------------------------------------------------------------
        // All settings, in the order the settings screen shows them
        // ------------------------------------------------------------

        /// <summary>One setting: its ID (the words in the `SonsVR.cfg` text
        /// form), where it belongs, its name and sentence, and how it works.</summary>
        public sealed class Info
        {
            public string Id;
            public string Section;
            public string Name;
            public string Description;
            /// <summary>
            /// Build only ever stores one of these three types here, and the type checks in Info
            /// and SetFromText depend on that.
            /// </summary>
            public object Entry;   // ConfigEntry<bool>, ConfigEntry<float> or ConfigEntry<string>
            /// <summary>For <c>ConfigEntry&lt;string&gt;</c> choices: allowed words, step order.</summary>
            public string[] Options;     // null for non-choices
            /// <summary>
            /// Both stay 0 for switches and choices.
            /// </summary>
            public float Min, Max;       // only for numbers (0 - 0 for non-numbers)
            public bool Restart;  // changes work only after a restart

            /// <summary>
            /// The type of Entry decides how the value is shown and stepped; there is no separate
            /// kind field.
            /// </summary>
            public bool IsBool { get { return Entry is ConfigEntry<bool>; } }
            public bool IsNumber { get { return Entry is ConfigEntry<float>; } }

            /// <summary>The current value as text (<c>On</c>/<c>Off</c> for switches, numbers rounded).</summary>
            public string ValueText
            {
                get
                {
                    object e = Entry;
                    var b = e as ConfigEntry<bool>;
                    if (b != null) { return b.Value ? "On" : "Off"; }
                    var f = e as ConfigEntry<float>;
                    // Shows whole numbers without decimals only when Max is above 20. Turn speed
                    // 120 shows "120". World scale (Max 1.4) at 1 shows "1.00". Gun angle (Max 40)
                    // shows -8 as "-8" but 4.5 as "4.50".
                    if (f != null) { return f.Value.ToString(f.Value % 1f == 0f && Max > 20f ? "0" : "0.00", CultureInfo.InvariantCulture); }
                    var s = e as ConfigEntry<string>;
                    if (s != null) { return s.Value; }
                    return "";
                }
            }

            /// <summary>Change by one step: direction is +1 or -1. Switches
            /// toggle; choices move to the next/previous word; numbers change
            /// by 5% of their range, rounded to friendly values.</summary>
            public void Step(int dir)
            {
                object e = Entry;
                var b = e as ConfigEntry<bool>;
                if (b != null) { b.Value = !b.Value; return; }

                var s = e as ConfigEntry<string>;
                if (s != null)
                {
                    // IndexOf returns -1 when the stored word is not one of the options, for
                    // example after SetFromText. That case is treated as the first word, so the
                    // step lands on the word next to it.
                    int i = Array.IndexOf(Options, s.Value);
                    // Adding Length keeps the remainder non-negative when stepping back from the
                    // first word. With 3 words, (0 - 1 + 3) % 3 = 2, the last word. This relies on
                    // dir being +1 or -1.
                    s.Value = Options[((i < 0 ? 0 : i) + dir + Options.Length) % Options.Length];
                    return;
                }

                var f = e as ConfigEntry<float>;
                if (f == null) { return; }
                float step = (Max - Min) / 20f;
                // Rounds the raw 5% to a friendly unit. Turn speed gives 330/20 = 16.5, which
                // becomes 15. Snap turn gives 75/20 = 3.75; 3.75/0.5 = 7.5 rounds to even 8, so
                // the step is 4. Gun angle gives 80/20 = 4, so 4. World scale gives 0.7/20 =
                // 0.035, so 0.05. Swing gives 4/20 = 0.2, so 0.2.
                step = step >= 5f ? RoundToUnit(step, 5f)
                     : step >= 0.5f ? RoundToUnit(step, 0.5f)
                     : RoundToUnit(step, 0.05f);
                // Snaps the result to a multiple of step counted from zero, not from Min. Snap
                // turn starts at 45 with a step of 4, so one step up gives 49 and then 48.
                float v = (float)Math.Round((f.Value + dir * step) / step) * step;
                // Clamps after snapping, so the range's own ends stay reachable.
                f.Value = Math.Clamp(v, Min, Max);
            }

            private static float RoundToUnit(float v, float unit)
            {
                // The floor of one unit keeps a very narrow range from rounding its step to 0. A
                // zero step would make the division in Step give NaN or infinity.
                return Math.Max(unit, (float)Math.Round(v / unit) * unit);
            }
        }

        /// <summary>Every setting, in the order the settings screen shows
        /// them (filled in <see cref="Build"/>).</summary>
        public static readonly List<Info> All = new List<Info>();
        /// <summary>
        /// Maps the same IDs as All to their entries, for SetFromText.
        /// </summary>
        private static readonly Dictionary<string, object> _byId = new Dictionary<string, object>();
        /// <summary>
        /// The starting section used until Build sets one.
        /// </summary>
        private static string _section = "General";
    }
}
