/*
 * Top-level mod object. SdkInitialized starts the SteamVR session. Only if that succeeds does it
 * create the rig, menu panel, controller input, hand tracking and every feature module, set
 * VRActive last, and log the hotkeys. OnUpdate runs the test harness, hotkeys and setup screen,
 * then submits the VR frame. OnBeforeRender waits for poses, updates the rig and UI, and runs each
 * feature in a fixed order, each in its own try block followed by a timing lap. A Harmony postfix
 * on the body animator's LateUpdate repeats hand, gun and GPS placement and takes over deferred
 * manual reloads. Static counters accumulate the mod's CPU time per frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Sons.Ai.Vail;
using Sons.Gameplay.GameSetup;
using Sons.Weapon;
using UnityEngine;

namespace SonsVR {
    public class SonsVRMod {
        private VRSession _session;
        private VRRig _rig;
        private UiPanel _ui;
        private Action<Camera, RenderTexture> _drawUi;
        private VRInput _input;
        /// <summary>
        /// Static so the Harmony postfix can reach it. Set to null after its first exception, which
        /// also stops the postfix.
        /// </summary>
        internal static HandTracking Hands;
        /// <summary>
        /// Static copy of the rig for the static postfix, which has no instance.
        /// </summary>
        private static VRRig _staticRig;
        private PhysicalMelee _melee;

        internal static bool VRActive { get; private set; }
        internal static bool BackgroundTest { get; private set; }

        // True when the mouse cursor is wanted: the game's menus unlock or show it.
        // Gameplay is Locked + hidden.
        internal static bool MenuCursor =>
            !BackgroundTest && (Cursor.visible || Cursor.lockState != CursorLockMode.Locked);

        internal void InitializeMod() =>
            VRLog.Msg("SonsVR loading (BepInEx). Start SteamVR (Quest: Link / Air Link first) before launching the game.");

        internal void SdkInitialized() {
            _session = new VRSession();
            // On failure _session stays null, which makes OnUpdate and OnBeforeRender return
            // immediately for the rest of the run.
            if (!_session.Init()) {
                VRLog.Error("SteamVR could not start, VR is disabled for this session.");
                _session = null;
                return;
            }

            _rig = new VRRig(_session);
            _staticRig = _rig;
            // A panel failure is logged and leaves _ui null. Input still starts, but the wrist
            // HUD, GPS and vignette are skipped, and the main camera keeps rendering.
            try { _ui = new UiPanel(_rig); _drawUi = _ui.DrawInto; }
            catch (Exception e) { VRLog.Error("Menu panel failed to start: " + e); _ui = null; }
            _input = new VRInput(_session, _rig, _ui);
            Hands = new HandTracking(_session, _rig);
            TestHarness.Init(_session, _rig);

            // Test mode runs the game while unfocused and muted.
            if (ModPaths.TestFlag("background")) {
                // Test mode: run while unfocused and muted.
                Application.runInBackground = true;
                AudioListener.volume = 0f;
                Win32Input.Disabled = true;
                BackgroundTest = true;
                VRLog.Msg("Background test mode: running unfocused, muted.");
            }

            // Only the hooks are skipped. Physical melee is still created.
            if (!ModPaths.TestFlag("nohooks")) MeleeHooks.Install(_session);
            else VRLog.Msg("Melee hooks skipped (nohooks).");
            _melee = new PhysicalMelee(_session, _rig);
            GunAim.Install();
            ManualReload.Init(_session, _rig);
            WorldGrab.Init(_session, _rig);
            Throwing.Init(_session, _rig);
            Archery.Init(_session, _rig);
            Eating.Init(_session, _rig);
            RealCrouch.Init(_session);
                HeightCalibration.Init(_session);
                ClimbMotion.Init(_session, _rig);
            BuildAim.Install();
            BuildBook.Init(_session, _rig);
            GhostFill.Init(_session, _rig);
            Blocking.Init(_session, _rig);

                Lighter.Init(_session);
            SetupWizard.Init(_rig);
            if (_ui != null) { WristHud.Init(); GpsVR.Init(); Vignette.Init(_session); }
            InstallLateBodyHook();

            // Set only after every module above has been created.
            VRActive = true;
            VRLog.Msg($"SonsVR ready. Eye resolution {_session.EyeWidth}x{_session.EyeHeight}. " +
                      "F6 = flip menu, F7 = menu auto/on/off, F8 = recenter, F9 = flip view, F10 = toggle VR.");
        }

        internal void OnUpdate() {
            if (_session == null) return;
            try { TestHarness.Update(); } catch (Exception e) { VRLog.Error("Test harness: " + e.Message); }
            Hotkeys.Poll(_rig, _ui);
            try { SetupWizard.Update(); } catch (Exception e) { VRLog.Error("Setup: " + e.Message); }
            // Failures here are ignored without logging.
            try { Hands?.CheckLastFrame(); } catch { }
            try {
                // On a draw failure the menu callback is dropped, so later frames submit without
                // the panel. The failing frame is resubmitted at once without it; a second failure
                // propagates out.
                _rig.SubmitFrame(_drawUi);
            } catch (Exception e) {
                VRLog.Error("Menu panel draw failed, panel disabled: " + e);
                _drawUi = null;
                _rig.SubmitFrame(null);
            }
        }

                    // Self audit: the mod's own CPU time per rendered frame, split into named
                    // sections, with the SteamVR pose wait counted separately.
                    public static double ModMs;
                    /// <summary>
                    /// Counts OnBeforeRender calls. ModMs / ModFrames is the mean. Example: 120 ms
                    /// over 60 frames is 2 ms per frame, which includes any postfix time.
                    /// </summary>
                    public static int ModFrames;
                    /// <summary>
                    /// Longest frame seen, from Time.unscaledDeltaTime in milliseconds.
                    /// </summary>
                    public static double WorstFrameMs;
                    public static double WorstModMs;
                    /// <summary>
                    /// Pose wait time is summed here and subtracted from ModMs.
                    /// </summary>
                    public static double SyncWaitMs;

                    /// <summary>
                    /// Zeroes every counter and the per-section totals together.
                    /// </summary>
                    public static void ResetModTiming() {
                        ModMs = 0; ModFrames = 0; Sections.Clear();
                        WorstFrameMs = 0; WorstModMs = 0; SyncWaitMs = 0;
                    }
                    private static readonly Stopwatch _sw = new Stopwatch();
                    /// <summary>
                    /// Milliseconds per named section, summed over frames until reset.
                    /// </summary>
                    public static readonly Dictionary<string, double> Sections = new Dictionary<string, double>();
                    /// <summary>
                    /// Stopwatch reading at the previous lap. OnBeforeRender resets it to zero with
                    /// the stopwatch.
                    /// </summary>
                    private static double _lapAt;

                    /// <summary>
                    /// Adds the time since the previous lap to this section. Example: laps at 1.5
                    /// ms and 2.0 ms give the second section 0.5 ms. A new name starts from 0.
                    /// </summary>
                    private static void Lap(string name) {
                        double now = _sw.Elapsed.TotalMilliseconds;
                        double cur; Sections.TryGetValue(name, out cur);
                        Sections[name] = cur + (now - _lapAt);
                        _lapAt = now;
                    }
        // The body animator poses the character in its own LateUpdate, overwriting the
        // hands placed earlier in the frame, so a Harmony postfix re-places the hands
        // right after the game's LateUpdate returns.
        public static int LateBodyReapplies;
        /// <summary>
        /// Frame of the postfix's last run. The initial -10 is below any frameCount - 1, so reloads
        /// are not deferred before the hook has run.
        /// </summary>
        private static int _lateHookFrame = -10;

        /// <summary>
        /// If the method is missing or patching throws, the mod logs it and carries on without the
        /// postfix.
        /// </summary>
        private static void InstallLateBodyHook() {
            try {
                var target = AccessTools.Method(typeof(PlayerAnimatorControl), "LateUpdate");
                if (target == null) { VRLog.Msg("Late body hook: PlayerAnimatorControl.LateUpdate not found."); return; }
                new Harmony("sonsvr.body").Patch(target,
                    postfix: new HarmonyMethod(typeof(SonsVRMod), nameof(AfterGameBodyLateUpdate)));
                VRLog.Msg("Late body hook installed.");
            } catch (Exception e) {
                VRLog.Error("Late body hook failed: " + e.Message);
            }
        }

        private static void AfterGameBodyLateUpdate() {
            // Skipped unless OnBeforeRender has already recorded this frame, or when hand tracking
            // has been disabled.
            if (Time.frameCount != _lastBeforeRenderFrame || Hands == null) return; // only the in-game body
            // Restarts the stopwatch shared with OnBeforeRender. Only the time from here is added
            // to ModMs.
            _sw.Restart();
            try {
                Hands.Update();
                GunAim.Update();
                GpsVR.Update(_staticRig);
                LateBodyReapplies++;
            } catch (Exception e) {
                VRLog.Error("Late body reapply: " + e.Message);
            }
            ModMs += _sw.Elapsed.TotalMilliseconds;
            _lateHookFrame = Time.frameCount;
            // A reload deferred by OnBeforeRender runs here, after the hands have been placed
            // again.
            if (_reloadDeferred) { _reloadDeferred = false; RunManualReload(); }
        }
        // Manual reloads run after the late body hook when it is running, otherwise
        // straight from OnBeforeRender.
        private static bool _reloadDeferred;
        private static void RunManualReload() {
            try { ManualReload.Update(); } catch (Exception e) { VRLog.Error("Manual reload: " + e.Message); }
        }

        /// <summary>
        /// Measures the whole feature pass. The pose wait is excluded from ModMs and summed into
        /// SyncWaitMs.
        /// </summary>
        internal void OnBeforeRender() {
            if (_session == null) return;
            _lapAt = 0; _sw.Restart();
            try { BeforeRenderInner(); }
            finally {
                // Example: 5.2 ms total with 3.0 ms pose wait adds 2.2 ms to ModMs and 3.0 ms to
                // SyncWaitMs. The first lap still includes the wait.
                double ms = _sw.Elapsed.TotalMilliseconds - VRSession.LastWaitMs;
                SyncWaitMs += VRSession.LastWaitMs;
                ModMs += ms; ModFrames++;
                if (ms > WorstModMs) WorstModMs = ms;
                if (Time.unscaledDeltaTime * 1000f > WorstFrameMs) WorstFrameMs = Time.unscaledDeltaTime * 1000f;
            }
        }

        private static int _lastBeforeRenderFrame = -1;

                        private void BeforeRenderInner() {
                        // Recorded before anything that can throw, so the postfix check sees this
                        // frame.
                        _lastBeforeRenderFrame = Time.frameCount;
            // A failure in this block is logged, and the feature updates below still run this
            // frame.
            try {
                _session.WaitGetPoses();
                _rig.UpdateRig();
                _ui?.Update();
                // The main camera renders when VR is off, the desktop view is on, there is no panel,
                // or the panel is visible.
                _rig.SetMainCameraRendering(!_rig.Enabled || Settings.DesktopView || _ui == null || _ui.Visible);
                DesktopMirror.Update(_rig, _rig.LeftEyeTexture);
                Lap("poses+rig+ui");
            } catch (Exception e) {
                VRLog.Error("SonsVR frame error: " + e);
            }

            if (Hands != null) {
                // Hand tracking is disabled permanently after its first failure.
                try { Hands.Update(); } catch (Exception e) { VRLog.Error("Hand tracking failed, disabled: " + e); Hands = null; }
            }
            Lap("hands");
            if (_melee != null) {
                // Melee is likewise dropped after its first failure.
                try { _melee.Update(); } catch (Exception e) { VRLog.Error("Physical melee failed, disabled: " + e); _melee = null; }
            }
            Lap("PhysicalMelee");
                // From here on, each module's failure is logged every frame it occurs and the
                // remaining modules still run.
                try { GunAim.Update(); } catch (Exception e) { VRLog.Error("Gun aim: " + e.Message); }
                Lap("GunAim");
                try { GpsVR.Update(_rig); } catch (Exception e) { VRLog.Error("GPS: " + e.Message); }
                Lap("GpsVR");
try { WorldGrab.Update(); } catch (Exception e) { VRLog.Error("World grab: " + e.Message); }
Lap("WorldGrab");
try { Throwing.Update(); } catch (Exception e) { VRLog.Error("Throwing: " + e.Message); }
Lap("Throwing");
try { Archery.Update(); } catch (Exception e) { VRLog.Error("Archery: " + e.Message); }
Lap("Archery");
try { Eating.Update(); } catch (Exception e) { VRLog.Error("Eating: " + e.Message); }
Lap("Eating");
try { RealCrouch.Update(); } catch (Exception e) { VRLog.Error("Crouch: " + e.Message); }
Lap("RealCrouch");
try { Vignette.Update(); } catch (Exception e) { VRLog.Error("Vignette: " + e.Message); }
Lap("Vignette");
try { HeightCalibration.Update(); } catch (Exception e) { VRLog.Error("Height: " + e.Message); }
Lap("HeightCalibration");
try { ClimbMotion.Update(); } catch (Exception e) { VRLog.Error("Climb: " + e.Message); }
Lap("ClimbMotion");
try { BuildBook.Update(); } catch (Exception e) { VRLog.Error("Book: " + e.Message); }
Lap("BuildBook");
try { Blocking.Update(); } catch (Exception e) { VRLog.Error("Blocking: " + e.Message); }
Lap("Blocking");

                try { Lighter.Update(); } catch (Exception e) { VRLog.Error("Lighter: " + e.Message); }
                Lap("Lighter");
                Lap("melee");
                // Catches a reload that was deferred but never run by the postfix, so it is not
                // lost.
                if (_reloadDeferred) { _reloadDeferred = false; RunManualReload(); } // a frame whose LateUpdate never ran
                // Example: on frame 100, with the hook last run on frame 99, the reload waits for
                // this frame's postfix. Otherwise it runs now.
                if (_lateHookFrame >= Time.frameCount - 1) _reloadDeferred = true;
                else RunManualReload();
                Lap("reload");
            // Input runs last. A null input after a failure skips it and its lap.
            if (_input == null) return;
            try { _input.Update(); Lap("input"); } catch (Exception e) { VRLog.Error("Controller input failed, controllers disabled: " + e); _input = null; }
        }
        /// <summary>
        /// Does nothing when SteamVR never started.
        /// </summary>
        internal void ApplicationQuit() => _session?.Shutdown();
    }

}
