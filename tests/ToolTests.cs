using System;
using System.IO;
using System.Linq;
using Sons.Crafting.Structures;
using Sons.Gameplay.GPS;
using Sons.Weapon;
using TheForest.Player.Actions;
using TheForest.Utils;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace SonsVR.Tests
{
    // Building: the blueprint book, the placing ghost and filling ghosts by hand.
    [Collection("game")]
    public class ToolBuildTests : IDisposable
    {
        private readonly Game _g = Game.Instance;

        public void Dispose() => ToolHands.Rest(_g);

        private static PlayerStructurePlaceAction Place => GameObject.Find("LocalPlayer").GetComponent<PlayerStructurePlaceAction>();

        // The ghost's sideways offset in the player's frame (+ = right).
        private static float GhostX() =>
            GameObject.Find("LocalPlayer").transform.InverseTransformPoint(Place._defaultPlaceOperation.PreviewStructureNode.transform.position).x;

        private static int Buzzes(ushort us) =>
            SimulatedHeadset.Haptics.Count(h => h.Role == ETrackedControllerRole.RightHand && h.Microseconds == us);

        // While a blueprint is being placed its ghost lands where the right hand points.
        [Fact]
        public void PlacingGhostFollowsTheRightHand()
        {
            _g.Scene();
            Assert.Contains(_g.Log, l => l.Contains("Build aim hooks installed (3)."));
            _g.Run("fake on", "equip 552");
            Assert.Equal("pressed Blueprint_Fire (Blueprint) on page 0", _g.One("bookpress Blueprint_Fire"));
            Assert.True(Place.InPlacementMode);

            _g.Run("fist r 20 45");
            _g.Frames(30);
            float right = GhostX();
            _g.Run("fist r 20 -45");
            _g.Frames(30);
            float left = GhostX();
            Assert.True(right > 0.5f && left < -0.5f, $"ghost x: pointing right {right}, left {left}");
            Assert.Contains("steering=True", _g.One("ghost"));

            // Head: the game's own ray from the camera, straight ahead, whatever the hand does.
            using (_g.Setting("build_aim", "Head"))
            {
                _g.Frames(30);
                Assert.InRange(GhostX(), -0.1f, 0.1f);
            }
            Assert.Equal("placement cancelled: placing=False", _g.One("cancelplace"));
        }

        // The right fingertip on a tab of the held book opens that tab's page, with a buzz.
        [Fact]
        public void FingertipOnTabTurnsTheBookPage()
        {
            _g.Scene();
            _g.Run("fake on", "equip 552");
            var book = UnityEngine.Object.FindObjectOfType<BlueprintBookController>();
            int buzz = Buzzes(900);

            _g.Run("booktouch Tab_Utility");
            _g.Frames(10);

            Assert.Equal(1, book._currentPageIndex);
            Assert.Equal(buzz + 1, Buzzes(900));
            Assert.EndsWith(" Tab_Utility@0", _g.One("bookstate"));
        }

        // Rules: one press per touch (lift the finger beyond the release distance to press again),
        // nothing in Button mode, nothing without the book in hand.
        [Fact]
        public void BookPressesOncePerTouchAndOnlyByFingerMode()
        {
            _g.Scene();
            _g.Run("fake on", "equip 552");
            _g.Run("booktouch Tab_Utility");
            var book = UnityEngine.Object.FindObjectOfType<BlueprintBookController>();
            _g.Frames(10);
            Assert.Equal(1, book._currentPageIndex);

            // Slid straight onto another part while still touching: no press.
            _g.Run("booktouch PreviousPage");
            _g.Frames(60);
            Assert.Equal(1, book._currentPageIndex);
            // Lifted away, then touched again: pressed.
            _g.Run("booktouch PreviousPage away");
            _g.Frames(5);
            _g.Run("booktouch PreviousPage");
            _g.Frames(5);
            Assert.Equal(0, book._currentPageIndex);

            _g.Run("booktouch Tab_Utility away");
            _g.Frames(5);
            using (_g.Setting("book_mode", "Button"))
            {
                _g.Run("booktouch Tab_Utility");
                _g.Frames(30);
                Assert.Equal(0, book._currentPageIndex);
                _g.Run("booktouch Tab_Utility away");
            }

            _g.Run("equip 413");
            _g.Frames(5);
            Assert.StartsWith("book: held=False active=False", _g.One("bookstate"));
        }

        // Grip with the hand inside a blueprint ghost puts the next piece it needs in from the backpack.
        [Fact]
        public void GripInsideGhostPutsInTheNextPiece()
        {
            _g.Scene();
            var ghost = GameObject.Find("LogWallGhost").GetComponent<StructureCraftingNode>();
            var inv = LocalPlayer.Inventory;
            _g.Run("fake on", "additem 78 1");
            int buzz = Buzzes(1500);

            Assert.StartsWith("right hand in LogWallGhost", _g.One("reachghost"));
            _g.Run("press r grip");
            _g.Frames(30);

            Assert.Equal(1, ghost.CountAddedIngredients());
            Assert.Equal(0, inv.AmountOf(78));
            Assert.Equal(buzz + 1, Buzzes(1500));
            Assert.EndsWith("last='put item 78 into LogWallGhost'", _g.One("fillstate"));
        }

        // Rules: a piece the backpack lacks is reported, not taken; Button mode leaves the ghost alone;
        // a hand out of reach does nothing.
        [Fact]
        public void GhostFillNeedsThePieceTheModeAndTheReach()
        {
            _g.Scene();
            var ghost = GameObject.Find("LogWallGhost").GetComponent<StructureCraftingNode>();
            _g.Run("fake on", "reachghost", "press r grip");
            _g.Frames(30);
            Assert.Equal(0, ghost.CountAddedIngredients());
            Assert.EndsWith("last='ghost needs item 78, you have none'", _g.One("fillstate"));

            _g.Run("additem 78 1");
            using (_g.Setting("fill_mode", "Button"))
            {
                _g.Run("press r grip");
                _g.Frames(30);
                Assert.Equal(0, ghost.CountAddedIngredients());
            }

            Assert.Contains("rightHandIn=LogWallGhost", _g.One("fillstate"));
            // Back at rest, about 2 m from the ghost.
            _g.Run("hand r 0.2 -0.35 0.35", "press r grip");
            _g.Frames(30);
            Assert.Contains("rightHandIn=-", _g.One("fillstate"));
            Assert.Equal(0, ghost.CountAddedIngredients());
        }
    }

    // Display helpers : the GPS and the stats watch.
    [Collection("game")]
    public class ToolDisplayTests : IDisposable
    {
        private readonly Game _g = Game.Instance;

        public void Dispose() => ToolHands.Rest(_g);

        // The GPS in hand has its screen on and mirrored, and zooms in as it comes to the face.
        [Fact]
        public void GpsInHandZoomsByDistanceToTheFace()
        {
            _g.Scene();
            _g.Run("fake on", "equip 529");
            _g.Frames(10);
            var gps = UnityEngine.Object.FindObjectOfType<GPSTrackerSystem>();
            Assert.True(gps._rootCanvas.enabled);
            Assert.Contains("mirror ok=True rendered 512x512", _g.One("gps"));
            Assert.Equal(0, gps._currentZoomLevel);

            _g.Run("hand r -0.05 -0.08 0.05");
            _g.Frames(10);
            Assert.Equal(3, gps._currentZoomLevel);
            _g.Run("hand r 0.2 -0.35 0.6");
            _g.Frames(10);
            Assert.Equal(0, gps._currentZoomLevel);
        }

        // Modes: floating puts the device ahead of the head, the wrist mode on the right wrist;
        // put away, nothing is mirrored.
        [Fact]
        public void GpsFloatsOrSitsOnTheWrist()
        {
            _g.Scene();
            _g.Run("fake on", "equip 529");
            var device = UnityEngine.Object.FindObjectOfType<GPSTrackerSystem>().transform.parent;
            var head = Camera.main.transform;
            using (_g.Setting("gps", "Floating"))
            {
                _g.Frames(10);
                Vector3 inHead = head.InverseTransformPoint(device.position);
                Assert.True(Vector3.Distance(inHead, new Vector3(-0.16f, -0.16f, 0.4f)) < 0.01f, "floating at " + inHead);
            }
            using (_g.Setting("gps", "Right wrist"))
            {
                _g.Run("hand r 0.3 -0.1 0.5");
                _g.Frames(10);
                var hand = GameObject.Find("RightHand").transform;
                Assert.True(Vector3.Distance(device.position, hand.position) < 0.06f, "device " + device.position + " hand " + hand.position);
                Assert.True(Vector3.Distance(device.position, head.position) > 0.4f);
            }
            _g.Run("equip 379");
            _g.Frames(60);
            Assert.Contains("mirror ok=False", _g.One("gps"));
        }

        // The left wrist turned toward the face shows the stats, which follow the vitals;
        // turned away it hides; Floating shows it without the turn.
        [Fact]
        public void WristWatchShowsStatsWhenTurnedToTheFace()
        {
            _g.Scene();
            _g.Run("fake on", "fistl 0 0 90");
            _g.Frames(5);
            Assert.EndsWith("visible=False", _g.One("hud"));
            _g.Run("fistl 0 0 -90");
            _g.Frames(60);
            Assert.Matches(@"^hud: \d\d:\d\d  health 100%  stamina 100%  food 50%  water 50%  rest 80% visible=True$", _g.One("hud"));

            var player = GameObject.Find("LocalPlayer");
            player.GetComponent<PlayerDrinkPondAction>().DrinkFrom(UnityEngine.Object.FindObjectOfType<InteractableWaterNode>());
            _g.Frames(60);
            Assert.Contains("water 60%  rest 80% visible=True", _g.One("hud"));

            _g.Run("fistl 0 0 90");
            _g.Frames(5);
            Assert.EndsWith("visible=False", _g.One("hud"));
            using (_g.Setting("stats_display", "Floating"))
            {
                _g.Frames(5);
                Assert.EndsWith("visible=True", _g.One("hud"));
            }
        }

        // Rules: "Wrist + low warnings" writes a low stat into the warning line; without hand
        // tracking the wrist pose goes stale and the watch hides.
        [Fact]
        public void LowStatWarnsAndStaleWristHides()
        {
            _g.Scene();
            var drink = Sons.Items.Core.ItemDatabaseManager.ItemById(439);
            var effects = drink.UsedStatEffect;
            drink.UsedStatEffect = new[] { new Sons.Items.Core.StatEffect { Type = Sons.StatSystem.StatType.Health, Amount = -85f } };
            try
            {
                GameObject.Find("LocalPlayer").GetComponent<PlayerConsumeItemAction>()
                    .ConsumeItem(new Sons.Inventory.ItemInstance(439), true, null);
            }
            finally { drink.UsedStatEffect = effects; }
            using (_g.Setting("stats_display", "Wrist + low warnings"))
            {
                _g.Frames(60);
                var warning = GameObject.Find("SonsVR_LowWarning").GetComponentInChildren<TMPro.TextMeshProUGUI>();
                Assert.Equal("health low 15%", warning.text);
            }

            _g.Run("fake on", "fistl 0 0 -90");
            _g.Frames(10);
            Assert.EndsWith("visible=True", _g.One("hud"));
            using (_g.Setting("hand_tracking", "false"))
            {
                _g.Frames(10);
                Assert.EndsWith("visible=False", _g.One("hud"));
            }
        }
    }

    // Settings, setup and diagnostics.
    [Collection("game")]
    public class ToolHarnessTests : IDisposable
    {
        private readonly Game _g = Game.Instance;

        public void Dispose() => ToolHands.Rest(_g);

        private static void Press(UnityEngine.InputSystem.Key key, Game g)
        {
            UnityEngine.InputSystem.Keyboard.StandInKey(key, true);
            g.Frames(1);
            UnityEngine.InputSystem.Keyboard.StandInKey(key, false);
            g.Frames(1);
        }

        // `setting` changes a live setting (the rest of the line is the value) and the config
        // file on disk follows, as `settingsfile` shows; an unknown id is named back.
        [Fact]
        public void SettingCommandSavesIntoTheConfigFile()
        {
            _g.Scene();
            using (_g.Setting("stats_display", "Wrist watch"))
            {
                var r = _g.Run("setting stats_display Wrist + low warnings", "settingsfile", "setting no_such_setting 1");
                Assert.Equal("stats_display = Wrist + low warnings", r[0]);
                Assert.Contains("\nStats display = Wrist + low warnings\n", r[1]);
                Assert.Contains("Stats display = Wrist + low warnings", File.ReadAllText(_g.Plugin.Config.ConfigFilePath));
                Assert.Equal("no setting no_such_setting", r[2]);
            }
        }

        // On the title screen, after 2 s, the setup shows on a screen canvas; Start and Back walk
        // its pages and Skip turns it off for good (saved).
        [Fact]
        public void SetupShowsOnTitleAndSkipSavesItOff()
        {
            _g.Scene(title: true);
            try
            {
                _g.One("setting run_setup true");
                _g.Frames(200);
                Assert.Contains(_g.Log, l => l.Contains("First-time setup shown."));
                Assert.StartsWith("setup: showing=True page=0", _g.One("setup"));
                Assert.Equal(RenderMode.ScreenSpaceOverlay, GameObject.Find("SonsVR_Setup").GetComponent<Canvas>().renderMode);
                Assert.Equal("pressed SVRS_start", _g.One("uiclickname SVRS_start"));
                Assert.StartsWith("setup: showing=True page=1", _g.One("setup"));
                _g.One("uiclickname SVRS_back");

                int mark = _g.Mark;
                Assert.Equal("pressed SVRS_skip", _g.One("uiclickname SVRS_skip"));
                Assert.True(_g.Logged(mark, "First-time setup finished."));
                Assert.StartsWith("setup: showing=False page=0 status='' run_setup=False", _g.One("setup"));
                Assert.Contains("Run first-time setup = false", File.ReadAllText(_g.Plugin.Config.ConfigFilePath));
            }
            finally { _g.One("setting run_setup true"); }
        }

        // Pages: 13 of them (welcome, height, hands, 9 sections, done); the first section page
        // lists its settings, the last has Finish and no Next; nothing shows in the game scene.
        [Fact]
        public void SetupWalksToFinishAndStaysOffTheGame()
        {
            _g.Scene(title: true);
            try
            {
                _g.One("setting run_setup true");
                _g.Frames(200);
                ToFirstPage();
                _g.One("uiclickname SVRS_start");
                _g.One("uiclickname SVRS_next");
                _g.One("uiclickname SVRS_next");
                var texts = GameObject.Find("SonsVR_Setup").GetComponentsInChildren<TMPro.TextMeshProUGUI>();
                Assert.Equal("SONSVR SETUP   4 / 13", texts.First(t => t.name == "Step").text);
                Assert.Equal("Comfort", texts.First(t => t.name == "Title").text);
                Assert.NotNull(GameObject.Find("SVRS_turn_mode_next"));
                for (int i = 0; i < 12; i++) _g.One("uiclickname SVRS_next");
                Assert.StartsWith("setup: showing=True page=12", _g.One("setup"));
                Assert.Equal("no active button named SVRS_next", _g.One("uiclickname SVRS_next"));

                _g.Scene();
                _g.Frames(60);
                Assert.StartsWith("setup: showing=False", _g.One("setup"));
                _g.Scene(title: true);
                _g.Frames(200);
                Assert.Equal("pressed SVRS_finish", _g.One("uiclickname SVRS_finish"));
                Assert.Contains("showing=False page=12 status='' run_setup=False", _g.One("setup"));
            }
            finally
            {
                _g.One("setting run_setup true");
                _g.Frames(5);
                ToFirstPage();
            }
        }

        private void ToFirstPage()
        {
            for (int i = 0; i < 15 && !_g.One("setup").Contains("page=0 "); i++) _g.One("uiclickname SVRS_back");
        }

        // F11 writes the rig dump: the camera's parent chain and the player's hierarchy.
        [Fact]
        public void F11WritesTheRigDump()
        {
            _g.Scene();
            string path = Path.Combine(_g.DataDir, "rig_dump.txt");
            File.Delete(path);
            int mark = _g.Mark;
            Press(UnityEngine.InputSystem.Key.F11, _g);

            Assert.True(_g.Logged(mark, "Rig dump written ("));
            string dump = File.ReadAllText(path);
            Assert.StartsWith("Camera parent chain:\n  PlayerCamera  pos=", dump.Replace("\r", ""));
            Assert.Contains("Hierarchy under root 'LocalPlayer':", dump);
            Assert.Contains("RightHandWeapon  d=", dump);
            Assert.Matches(@"\nLocalPlayer  d=[\d.]+  \{FirstPersonCharacter PlayerInventory ", dump);
        }

        // Commands.txt is read and deleted; `#` lines are skipped, words are case-blind, `wait`
        // holds back the rest; unknown words and failing commands answer ERROR.
        [Fact]
        public void HarnessRunsTheCommandFile()
        {
            _g.Scene();
            float start = Time.unscaledTime;
            int mark = _g.Mark;
            var r = _g.Run("# a comment line", "DONE first", "   ", "wait 0.5", "done second", "nosuch 1 2", "key zz", "tree");
            float waited = Time.unscaledTime - start;

            Assert.Equal(new[] { "DONE first", "waiting", "DONE second", "ERROR unknown command", "ERROR unknown key zz" }, r.Take(5));
            Assert.StartsWith("ERROR ", r[5]);
            Assert.InRange(waited, 0.5f, 1.1f);
            Assert.False(File.Exists(Path.Combine(_g.TestDir, "commands.txt")));
            Assert.True(_g.Logged(mark, "TEST ["));
            Assert.Matches(@"\n\[\d\d:\d\d:\d\d\.\d{3}\] done second -> DONE second\n", File.ReadAllText(Path.Combine(_g.TestDir, "results.txt")));
        }

        // The inspection commands (tree, components, fakedrop, gpslayers, slot, craftinfo) and key
        // answer without an error.
        [Fact]
        public void InspectionCommandsAnswer()
        {
            _g.Scene();
            var r = _g.Run("tree RightHand 1", "components LocalPlayer 1", "fakedrop StickPickup", "key i", "gpslayers", "slot ToolNative Fire");
            var more = _g.Run("craftinfo", "key i");
            Assert.DoesNotContain(r.Concat(more), a => a.StartsWith("ERROR"));
            Assert.Contains("\n  RightHandWeapon {}", r[0]);
            Assert.Contains("\n  PlayerCamera  {Camera HDAdditionalCameraData LocalPlayerAimRayProvider}", r[1]);
            Assert.StartsWith("DoFakeDrop=True before: pos=(-0.15, 0.05, 1.10) rb=kin", r[2]);
            Assert.StartsWith("tapped i", r[3]);
            Assert.Contains("canvasInEye=True", r[4]);
            Assert.StartsWith("origin(IngredientLayoutGroups)=", more[0]);
        }

        // Perf and bench report the frame rate (90 a second here), the mod's sections and
        // frame-time percentiles; a bench stopped at once has no frames.
        [Fact]
        public void PerfAndBenchReport()
        {
            _g.Scene();
            _g.Run("perf start", "bench start");
            _g.Frames(90);
            var r = _g.Run("perf", "perf parts", "bench walk");

            Assert.StartsWith("perf: 90.0 fps over ", r[0]);
            Assert.Contains("(11.1 ms/frame) mod=", r[0]);
            Assert.StartsWith("mod parts (ms/frame): ", r[1]);
            Assert.Contains("hands ", r[1]);
            Assert.Contains("BuildBook ", r[1]);
            Assert.StartsWith("walk: 90.0 fps avg, 1% low 90.0 fps | frame ms p50 11.1 p95 11.1 p99 11.1 max 11.1 | missed 90Hz 0% 45Hz 0% | ", r[2]);
            Assert.Equal("quick: no frames", _g.Run("bench start", "bench quick")[1]);
        }

        // Dumpfn, slot, symbols and raw read a method's native slot and code and write the files.
        [Fact]
        public void NativeDumpsWriteCodeAndSymbols()
        {
            _g.Scene();
            IntPtr code = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
            IntPtr info = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
            byte[] bytes = { 0x55, 0x48, 0x89, 0xE5, 0x90, 0xC3, 0x01, 0x02 };
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, code, bytes.Length);
            System.Runtime.InteropServices.Marshal.WriteIntPtr(info, code);
            ToolNative.NativeMethodInfoPtr_Fire_Public_Void_0 = info;
            try
            {
                var r = _g.Run("dumpfn ToolNative Fire 8", "slot ToolNative Fire", "symbols", $"raw {info.ToInt64():X}", "dumpfn ToolNative Reload", "slot NoType Fire");
                Assert.Equal($"dumped\n   fn_ToolNative_Fire_Public_Void_0 at 0x{code.ToInt64():X}", r[0]);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_g.TestDir, "fn_ToolNative_Fire_Public_Void_0.bin")));
                Assert.Equal($"0x{code.ToInt64():X}\n", File.ReadAllText(Path.Combine(_g.TestDir, "fn_ToolNative_Fire_Public_Void_0.txt")));
                Assert.Equal($"slot\n   Fire_Public_Void_0 info=0x{info.ToInt64():X} code=0x{code.ToInt64():X}", r[1]);
                Assert.StartsWith("symbols: ", r[2]);
                Assert.Contains($"M {code.ToInt64():X} SonsVR.Tests.ToolNative::Fire_Public_Void_0", File.ReadAllText(Path.Combine(_g.TestDir, "symbols.txt")));
                Assert.Equal($"raw\n   {info.ToInt64():X} = {code.ToInt64():X}", r[3]);
                Assert.Equal("no such method", r[4]);
                Assert.Equal("no such method", r[5]);
            }
            finally
            {
                ToolNative.NativeMethodInfoPtr_Fire_Public_Void_0 = IntPtr.Zero;
                System.Runtime.InteropServices.Marshal.FreeHGlobal(info);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(code);
            }
        }
    }

    // A generated-type shape for the native dumps: the method-info pointer field Il2CppInterop writes.
    public static class ToolNative
    {
        public static IntPtr NativeMethodInfoPtr_Fire_Public_Void_0;
    }

    internal static class ToolHands
    {
        // Puts the fake controllers back at rest and hands them back to the headset.
        public static void Rest(Game g) =>
            g.Run("hand l -0.2 -0.35 0.35", "hand r 0.2 -0.35 0.35", "rot l 0 0 0", "rot r 0 0 0", "fake off");
    }
}
