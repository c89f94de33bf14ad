/*
 * Polls a test directory for command lines, queues them, and runs them in order, writing one
 * result per command, while also building controller state for fake hands so tests can drive input
 * without hardware. Init must run first: until it stores a rig, Update and TryGetFakeController do
 * nothing, and if the test directory is missing Init returns early, so the harness stays off. Each
 * Update polls for commands, advances the bench step, then drains the queue until a command sets a
 * wait that has not yet passed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Sons.Crafting.Structures;
using Valve.VR;

namespace SonsVR
{
    // File-driven automated test plane. All I/O is via ModPaths.TestDir:
    //   commands.txt - polled, read & deleted; '#' lines skipped.
    //   results.txt  - reset on init; one result line per command.
    internal static partial class TestHarness
    {
        /// <summary>
        /// Unscaled time before which no further queued command runs; a command that pushes it past
        /// the current time pauses the queue.
        /// </summary>
        private static float _waitUntil;
        /// <summary>
        /// Unscaled time of the next check for commands.txt, spaced 0.25 s apart.
        /// </summary>
        private static float _nextPoll;
        private static VRRig _rig;
        private static VRSession _vr;
        public static bool ForceFakeHead;
        public static float SimHeadPitch;
        private static Vector3 _foregripTarget;
        public static bool PanelForced;
        public static float SimHeadY;
        public static float SimHeadYaw;
        private static bool _benchOn;
        private static double _cpuMainMs;
        private static double _cpuRenderMs;
        private static double _gpuMs;
        private static double _presentWaitMs;
        private static int _timingFrames;
        private static bool _timingChecked;
        private static bool _timingOk;
        private static float _headTurnSpeed;
        private static float _glideSpeed;
        private static float _glideLift;
        private static float _repeatEvery;
        private static float _repeatNext;
        private static string _repeatCmd;
        private static float _perfStart;
        private static int _perfFrame;
        private static string _pendingSnapshot;

        private static string Dir => ModPaths.TestDir;

        private static string CommandsPath => Path.Combine(Dir, "commands.txt");

        private static string ResultsPath => Path.Combine(Dir, "results.txt");

        public static bool FakeActive { get; private set; }

        /// <summary>
        /// Either marker file in the test directory counts as a request to run without a headset.
        /// </summary>
        public static bool NoHeadsetRequested =>
            File.Exists(Path.Combine(Dir, "noheadset")) || File.Exists(Path.Combine(Dir, "background"));

        /// <summary>
        /// Distances are measured in the player root's local space, so the 20 m filter and the
        /// printed offset are relative to the player, not world axes.
        /// </summary>
        private static string ListNodes()
        {
            var sb = new StringBuilder("blueprint nodes within 20 m:");
            Transform root = Player.Root.transform;
            var nodes = StructureCraftingNode.StructureNodes;
            // A null node list yields the header followed by " none".
            if (nodes == null)
            {
                return sb.Append(" none").ToString();
            }
            foreach (StructureCraftingNode node in nodes)
            {
                if (node == null)
                {
                    continue;
                }
                Vector3 local = root.InverseTransformPoint(node.transform.position);
                if (local.magnitude < 20f)
                {
                    sb.Append($" {node.gameObject.name}@{local} added={node.CountAddedIngredients()}");
                }
            }
            return sb.ToString();
        }

        public static void Init(VRSession vr, VRRig rig)
        {
            if (!Directory.Exists(Dir))
            {
                return;
            }
            _vr = vr;
            _rig = rig;
            try
            {
                File.WriteAllText(ResultsPath, $"SonsVR test harness ready {DateTime.Now:HH:mm:ss}\n");
            }
            catch (Exception e)
            {
                VRLog.Error("Test harness init failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false without touching the output beyond its default when fake input is inactive
        /// or no rig is set.
        /// </summary>
        public static bool TryGetFakeController(ETrackedControllerRole role, out VRSession.Controller c)
        {
            c = default(VRSession.Controller);
            if (!FakeActive || _rig == null)
            {
                return false;
            }
            FakeHand hand = role == ETrackedControllerRole.LeftHand ? _left : _right;
            float now = Time.unscaledTime;
            // Timed presses set their bit only while their expiry is still ahead, using the button
            // id as the bit index.
            ulong buttons = hand.Held;
            foreach (KeyValuePair<EVRButtonId, float> timed in hand.Timed)
            {
                if (now < timed.Value)
                {
                    buttons |= 1ul << (int)timed.Key;
                }
            }
            // Hand poses are stored relative to the rig and turned only about the vertical axis by
            // the rig's centre yaw.
            Quaternion yaw = Quaternion.Euler(0f, _rig.CenterYaw, 0f);
            Vector3 sweepVelocity = Vector3.zero;
            if (hand.SweepStart >= 0f)
            {
                // Sweep progress is linear: with a 0.5 s duration and 0.25 s elapsed, t is 0.5 and
                // the hand sits midway, moving at a constant (to - from) / duration; the Max
                // guards against a start time still in the future.
                float t = (now - hand.SweepStart) / hand.SweepDur;
                if (t >= 1f)
                {
                    // When the sweep completes, the hand snaps to its end pose and the sweep is
                    // cleared, so velocity drops to zero.
                    hand.Pos = hand.SweepTo;
                    hand.SweepStart = -1f;
                }
                else
                {
                    hand.Pos = Vector3.Lerp(hand.SweepFrom, hand.SweepTo, Mathf.Max(0f, t));
                    sweepVelocity = yaw * ((hand.SweepTo - hand.SweepFrom) / hand.SweepDur);
                }
            }
            // The stick applies until its expiry, or indefinitely when the expiry is negative and
            // the stick is non-zero. The trigger is all or nothing, following the trigger button
            // bit. Sweep velocity takes priority over a swing, which moves down and slightly
            // forward at 0.3 of the swing speed.
            c = new VRSession.Controller
            {
                Connected = true,
                PoseValid = true,
                Index = uint.MaxValue,
                Position = _rig.CenterPosition + yaw * hand.Pos,
                Rotation = yaw * hand.Rot,
                Buttons = buttons,
                Stick = now < hand.StickUntil || (hand.StickUntil < 0f && hand.Stick != Vector2.zero) ? hand.Stick : Vector2.zero,
                Trigger = (buttons & (1ul << (int)EVRButtonId.k_EButton_SteamVR_Trigger)) != 0ul ? 1f : 0f,
                Velocity = sweepVelocity != Vector3.zero
                    ? sweepVelocity
                    : now < hand.SwingUntil ? yaw * new Vector3(0f, -hand.SwingSpeed, hand.SwingSpeed * 0.3f) : Vector3.zero,
                AngularVelocity = now < hand.SpinUntil ? yaw * hand.Spin : Vector3.zero
            };
            return true;
        }

        public static void Update()
        {
            if (_rig == null)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (now >= _nextPoll)
            {
                _nextPoll = now + 0.25f;
                try
                {
                    if (File.Exists(CommandsPath))
                    {
                        string[] lines = File.ReadAllLines(CommandsPath);
                        // The file is deleted right after reading, so each batch runs only once;
                        // I/O errors are ignored and retried at the next poll.
                        File.Delete(CommandsPath);
                        foreach (string line in lines)
                        {
                            if (!string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"))
                            {
                                _queue.Enqueue(line.Trim());
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            try
            {
                BenchFrame(now);
            }
            catch (Exception e)
            {
                VRLog.Error("Bench frame: " + e.Message);
                // A failing bench step also cancels any glide in progress.
                _glideUntil = -1f;
            }
            while (_queue.Count > 0 && now >= _waitUntil)
            {
                string cmd = _queue.Dequeue();
                try
                {
                    // Each command's result, or "ERROR" with the exception message, is recorded
                    // under the command text.
                    Result(cmd, Run(cmd));
                }
                catch (Exception e)
                {
                    Result(cmd, "ERROR " + e.Message);
                }
            }
        }
    }
}
