/*
 * Tests the VR settings against a real BepInEx config file: Load gives VRConfig.Init a new
 * ConfigFile in a temporary folder, ReadFile parses what was written into (section, key) pairs,
 * and the tests change values by text, by Step, or by editing the file and loading again. Each
 * test calls Load before any Setting or Latest lookup, since those read the newest entries of the
 * static VRConfig.All.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using SonsVR;
using Xunit;

namespace SonsVR.Tests
{
    // The settings, kept in BepInEx's config file. VRConfig is static and every Init adds a
    // further set to All, so settings are looked up by ID among the latest entries.
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test has its own Guid-named folder,
        /// which Dispose deletes with its contents afterwards.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sonsvr-cfg-" + Guid.NewGuid().ToString("N"));
        private string CfgPath => Path.Combine(_dir, "BepInEx", "config", "synoro.sonsvr.cfg");

        public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

        /// <summary>
        /// The false argument keeps ConfigFile from saving when it is built, so the file comes from
        /// Init or from later sets; an existing file at the path is read in, which
        /// NextLoadReadsTheFile relies on.
        /// </summary>
        private void Load() => VRConfig.Init(new ConfigFile(CfgPath, false));

        /// <summary>
        /// Last throws if no entry has the ID, so a mistyped ID fails at the lookup.
        /// </summary>
        private static VRConfig.Info Setting(string id) => VRConfig.All.Last(i => i.Id == id);

        /// <summary>
        /// GroupBy keeps order within each group, so Last is the entry from the most recent Init.
        /// </summary>
        private static List<VRConfig.Info> Latest() =>
            VRConfig.All.GroupBy(i => i.Id).Select(g => g.Last()).ToList();

        // "[Section]" + "Key = value" lines of the file, as (section, key) -> value.
        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            // A key ends at the first " = ", so "Smooth turn speed = 120" under [Comfort] becomes
            // (Comfort, Smooth turn speed) -> "120"; blank lines and BepInEx's "#" comment lines
            // are skipped.
            foreach (string line in File.ReadAllLines(CfgPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains(" = "))
                    values[(section, line.Substring(0, line.IndexOf(" = ")))] = line.Substring(line.IndexOf(" = ") + 3);
            }
            return values;
        }

        [Fact]
        public void InitWritesEverySettingIntoTheFile()
        {
            Load();

            Assert.Equal(CfgPath, VRConfig.FilePath);
            var file = ReadFile();
            var settings = Latest();
            // Both 39s together mean each setting has exactly one line and the file holds nothing
            // else; adding a setting means raising both.
            Assert.Equal(39, settings.Count);
            foreach (var s in settings)
                Assert.True(file.ContainsKey((s.Section, s.Name)), $"{s.Id}: no '{s.Name}' under [{s.Section}]");
            Assert.Equal(39, file.Count);
            Assert.Equal("true", file[("General", "Run first-time setup")]);
            Assert.Equal("120", file[("Comfort", "Smooth turn speed")]);
            Assert.Equal("Fast", file[("Performance", "Headset quality")]);
            Assert.Equal("0.8", file[("Performance", "Render resolution")]);
            Assert.Equal("Hold weapon across", file[("Hands and combat", "Blocking")]);

            string text = File.ReadAllText(CfgPath);
            // The "##" line is the description; the "#" lines are BepInEx's notes for an
            // acceptable range and an acceptable word list.
            Assert.Contains("## Degrees per second at full stick. Advised: 30 to 360.", text);
            Assert.Contains("# Acceptable value range: From 30 to 360", text);
            Assert.Contains("# Acceptable values: High, Balanced, Fast", text);
        }

        [Fact]
        public void SetFromTextChangesChoiceNumberAndSwitch()
        {
            Load();

            Assert.Equal("turn_mode = Snap", VRConfig.SetFromText("turn_mode", "Snap"));
            Assert.False(Settings.SmoothTurn);
            Assert.Equal("smooth_turn_speed = 90.5", VRConfig.SetFromText("smooth_turn_speed", "90.5"));
            Assert.Equal(90.5f, Settings.SmoothTurnSpeed);
            Assert.Equal("hand_tracking = False", VRConfig.SetFromText("hand_tracking", "off"));
            Assert.False(Settings.HandTracking);
            Assert.Equal("hand_tracking = True", VRConfig.SetFromText("hand_tracking", "on"));
            // After "on", the text "True" gives False, so switch text is not read as a C# boolean.
            Assert.Equal("hand_tracking = False", VRConfig.SetFromText("hand_tracking", "True"));

            // Kept inside the range and the word list.
            Assert.Equal("smooth_turn_speed = 360", VRConfig.SetFromText("smooth_turn_speed", "1000"));
            // 0.1 lands on height_scale's minimum 0.7, as 1000 above did on the maximum 360; the
            // unknown word "Pocket" gives "In hand".
            Assert.Equal("height_scale = 0.7", VRConfig.SetFromText("height_scale", "0.1"));
            Assert.Equal("gps = Floating", VRConfig.SetFromText("gps", "Floating"));
            Assert.Equal("gps = In hand", VRConfig.SetFromText("gps", "Pocket"));

            Assert.Null(VRConfig.SetFromText("no_such_setting", "1"));
            // IDs match case-sensitively, and a rejected call leaves Snap in place.
            Assert.Null(VRConfig.SetFromText("Turn_Mode", "Snap"));
            Assert.Equal("Snap", VRConfig.TurnMode.Value);
        }

        [Fact]
        public void NextLoadReadsTheFile()
        {
            Load();
            VRConfig.SetFromText("eat_mode", "Button");   // saved as it is set

            // Each Replace needs the exact line as written, lower-case "true" included; if a label
            // or default changes, it silently does nothing and a later assertion fails.
            string text = File.ReadAllText(CfgPath)
                .Replace("Turning = Smooth", "Turning = Snap")
                .Replace("Snap turn angle = 45", "Snap turn angle = 30.5")
                .Replace("Hand tracking = true", "Hand tracking = false")
                .Replace("World scale = 1", "World scale = 9")
                .Replace("Headset quality = Fast", "Headset quality = Ultra");
            File.WriteAllText(CfgPath, text);
            Load();

            Assert.Equal("Snap", VRConfig.TurnMode.Value);
            Assert.Equal(30.5f, Settings.SnapTurnDegrees);
            Assert.False(Settings.HandTracking);
            Assert.Equal(1.4f, Settings.WorldScale);          // clamped into 0.7..1.4
            Assert.Equal("High", Settings.EyeQuality);        // not a choice: the first word
            Assert.Equal("Button", Settings.EatMode);
            Assert.Equal(120f, Settings.SmoothTurnSpeed);     // untouched lines keep their values
            Assert.Equal("Snap", ReadFile()[("Comfort", "Turning")]);
        }

        [Fact]
        public void StepWalksChoicesAndNumbers()
        {
            Load();

            // Switches toggle.
            Setting("hand_tracking").Step(1);
            Assert.False(VRConfig.HandTracking.Value);

            // Choices move to the next / previous word and wrap round.
            var turn = Setting("turn_mode");
            turn.Step(1);
            Assert.Equal("Snap", VRConfig.TurnMode.Value);
            turn.Step(1);
            Assert.Equal("Smooth", VRConfig.TurnMode.Value);
            turn.Step(-1);
            Assert.Equal("Snap", VRConfig.TurnMode.Value);
            // eye_quality starts at Fast, the last of High, Balanced, Fast, so a forward step
            // wraps to High.
            Setting("eye_quality").Step(1);
            Assert.Equal("High", VRConfig.EyeQuality.Value);
            Setting("climb_mode").Step(-1);
            Assert.Equal("Button", VRConfig.ClimbMode.Value);

            // Numbers move by 5% of their range, rounded to friendly steps, snapped to the step grid,
            // kept inside the range.
            Setting("smooth_turn_speed").Step(1);
            // Worked case: 30 to 360 spans 330, 5% of that is 16.5, and 120 becoming 135 shows it
            // was rounded to a step of 15.
            Assert.Equal(135f, VRConfig.SmoothTurnSpeed.Value);
            Setting("snap_turn_degrees").Step(1);
            Assert.Equal(48f, VRConfig.SnapTurnDegrees.Value);
            Setting("gun_angle").Step(-1);
            Assert.Equal(-4f, VRConfig.GunAngle.Value);
            var scale = Setting("height_scale");
            scale.Step(1);
            Assert.Equal(1.05f, VRConfig.HeightScale.Value, 4);
            // Twenty more steps would pass 1.4, so ending there shows the clamp; values are
            // compared to 4 decimals because 0.05 steps are inexact in float.
            for (int i = 0; i < 20; i++) scale.Step(1);
            Assert.Equal(1.4f, VRConfig.HeightScale.Value, 4);
            Setting("swing_speed").Step(1);
            Assert.Equal(2.4f, VRConfig.SwingSpeed.Value, 4);
        }
    }
}
