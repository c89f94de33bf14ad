using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Sons.Weapon;

namespace SonsVR
{
    /// <summary>
    /// Aim a held gun with your hand (Settings.HandAimGuns).
    ///
    /// The weapon's shot, throw and projectile constraint are hooked: with hand aim on, the constraint is
    /// skipped and the shot leaves along the barrel. The gun and its left grip are placed from the tracked
    /// hands each frame, bows rest on the left hand, and the gun laser follows the barrel.
    /// </summary>
    internal static class GunAim
    {
        public static int Shots;

        private static RangedWeaponController _held;
        private static float _nextFind;

        public static bool HandAim => Settings.HandAimGuns;
        public static bool SkipConstraint = true;
        public static string LastThrow = "";

        public static void Install()
        {
            try
            {
                var harmony = new Harmony("sonsvr.guns");
                // Each hook is optional: a method not found is skipped and reported in the log
                // line.
                MethodInfo shoot = AccessTools.Method(typeof(RangedWeapon), "ShootInternal");
                if (shoot != null) harmony.Patch(shoot, new HarmonyMethod(typeof(GunAim), nameof(ShootInternalPrefix)));
                MethodInfo shootDir = AccessTools.Method(typeof(RangedWeapon), "Shoot", new[] { typeof(Vector3), typeof(float), typeof(int) });
                if (shootDir != null) harmony.Patch(shootDir, new HarmonyMethod(typeof(GunAim), nameof(ShootDirPrefix)));
                MethodInfo throwMethod = AccessTools.Method(typeof(RangedWeapon), "Throw");
                if (throwMethod != null) harmony.Patch(throwMethod, new HarmonyMethod(typeof(GunAim), nameof(ThrowPrefix)));
                int constraints = 0;
                // Both methods get the same prefix, so the constraint is skipped whichever of them
                // exists.
                foreach (string name in new[] { "UpdateConstraint", "LastUpdate" })
                {
                    MethodInfo m = AccessTools.Method(typeof(ProjectileTransformConstraint), name);
                    if (m == null) continue;
                    harmony.Patch(m, new HarmonyMethod(typeof(GunAim), nameof(ConstraintPrefix)));
                    constraints++;
                }
                VRLog.Msg($"Gun hooks installed (shoot={shoot != null}, dir={shootDir != null}, constraint={constraints}).");
            }
            catch (Exception ex) { VRLog.Error("Gun hooks failed: " + ex.Message); }
        }

        /// <summary>
        /// The first active ranged weapon controller under the player, looked up twice a second or when
        /// the last one was switched off.
        /// </summary>
        public static RangedWeaponController Held
        {
            get
            {
                if (Time.unscaledTime >= _nextFind || (_held != null && !_held.isActiveAndEnabled))
                {
                    _nextFind = Time.unscaledTime + 0.5f;
                    _held = null;
                    var root = Player.Root;
                    if (root != null)
                        foreach (var c in root.GetComponentsInChildren<RangedWeaponController>(false))
                            if (c != null && c.isActiveAndEnabled) { _held = c; break; }
                }
                return _held;
            }
        }
        /// <summary>The barrel's forward at the END of the last frame.</summary>
        public static Vector3 EndOfFrameBarrel;

        public static void Update()
        {
            // Record where the barrel and the watched bones point at the end of this frame.
            try
            {
                RangedWeaponController c = Held;
                Transform src = c != null ? Barrel(c.GetRangedWeapon()) : null;
                // Without a barrel, the previous direction is kept.
                if (src != null) EndOfFrameBarrel = src.forward;
                // The array follows WatchedBones' length; a null bone keeps its last recorded
                // rotation.
                if (EndOfFrameBones.Length != WatchedBones.Length) EndOfFrameBones = new Quaternion[WatchedBones.Length];
                for (int i = 0; i < WatchedBones.Length; i++)
                    if (WatchedBones[i] != null) EndOfFrameBones[i] = WatchedBones[i].rotation;
            }
            catch { }

            // No laser while the menu cursor is shown; a null weapon turns the ray off below.
            bool laser = (Settings.GunLaser || ForceLaser) && !SonsVRMod.MenuCursor;
            RangedWeapon w = null;
            if (laser)
            {
                RangedWeaponController c = Held;
                if (c != null) w = c.GetRangedWeapon();
            }
            Transform b = Barrel(w);
            if (b == null) { UiPanel.GunRayOn = false; return; }
            Vector3 o = b.position, n = b.forward;
            // The weapon's own hit mask, or everything.
            int mask = -1;
            // A mask of -1 covers every layer and stays if the weapon can't give its own.
            try { mask = w.GetHitMask().value; } catch { }
            RaycastHit rh;
            // A miss draws the ray out to its full 150 m; trigger colliders are ignored.
            Vector3 end = Physics.Raycast(o, n, out rh, 150f, mask, QueryTriggerInteraction.Ignore) ? rh.point : o + n * 150f;
            UiPanel.GunRayFrom = o; UiPanel.GunRayTo = end; UiPanel.GunRayOn = true;
        }

        private static bool _bow;
        private static Vector3 _restLocalPos;
        private static Quaternion _restLocalRot;
        private static Vector3 _leftWrist;
        private static Quaternion _leftFist = Quaternion.identity;

        /// <summary>Where the bow rests on the left hand, in world space.</summary>
        public static Vector3 BowRestPos;
        /// <summary>The direction the bow was last aimed.</summary>
        public static Vector3 BowAim;
        /// <summary>Item ids that are placed as bows, resting on the left hand.</summary>
        public static readonly HashSet<int> BowIds = new HashSet<int>() { 443, 360, 459 };

        public static bool BowOut => _hasHold && _bow;
        public static void SetLeftHand(Vector3 wrist, Quaternion fist) { _leftWrist = wrist; _leftFist = fist; }

        /// <summary>A bow rests on the left hand and, while drawn, points from the right hand to that rest.</summary>
        private static void PlaceBow(Vector3 rightHand, Vector3 leftCtrlPos)
        {
            Supporting = NearForegrip = false;
            RightHandPos = rightHand;
            // The bow rests a little above the left controller.
            Vector3 rest = leftCtrlPos + (_leftFist * Vector3.up) * 0.04f;
            // The bow points from the right hand to the rest only while drawing and with the hands
            // more than 10 cm apart; otherwise it follows the left fist.
            Vector3 dir = Archery.Drawing && (rest - rightHand).sqrMagnitude > 0.01f
                ? (rest - rightHand).normalized : _leftFist * Vector3.forward;
            // The inverse rest rotation makes the barrel transform, not the weapon root, take the
            // look rotation; the next line then puts the rest point exactly on the rest.
            Quaternion rot = Quaternion.LookRotation(dir, _leftFist * Vector3.up) * Quaternion.Inverse(_restLocalRot);
            Vector3 pos = rest - rot * _restLocalPos;
            // The weapon's own local pose is saved once, when it is first moved, so RestoreMoved
            // can return it; a different weapon moved before is restored first.
            if (_movedW != _weapon) { RestoreMoved(); _movedW = _weapon; _wOrigLocalPos = _weapon.localPosition; _wOrigLocalRot = _weapon.localRotation; }
            _weapon.SetPositionAndRotation(pos, rot);
            BowRestPos = rest;
            BowAim = dir;
        }

        // What the barrel follows: 0 the projectile transform, 1 the aim transform, 2 the projectile visual.
        public static int BarrelSource;

        public static Transform Barrel(RangedWeapon w)
        {
            if (w == null) return null;
            // 0 and any unknown value use the projectile transform.
            Transform native = BarrelSource switch { 1 => w._aimTransform, 2 => w._projectileVisualTransform, _ => w._projectileTransform };
            if (native != null) return native;
            // Without one, a child named as a muzzle is searched once per weapon.
            if (w.Pointer == _muzzleOwner && _muzzle != null) return _muzzle;
            _muzzleOwner = w.Pointer; _muzzle = null;
            foreach (Transform t in w.transform.GetComponentsInChildren<Transform>(false))
                if (t.name == "MuzzleTransform" || t.name == "ProjectileTransform") { _muzzle = t; break; }
            return _muzzle;
        }
        private static nint _muzzleOwner;
        private static Transform _muzzle;

        private static bool IsLocal(RangedWeapon w)
        {
            // Shots by AI, and any lookup that throws, are treated as not the local player's.
            try { return w != null && !w._controlledByAI && (w._isLocalPlayer || w.transform.root.name == "LocalPlayer"); }
            catch { return false; }
        }

        /// <summary>
        /// Returning false skips the original constraint; it runs unless hand aim, SkipConstraint
        /// and VR are all on.
        /// </summary>
        private static bool ConstraintPrefix() => !HandAim || !SkipConstraint || !SonsVRMod.VRActive;

        private static void ShootInternalPrefix(RangedWeapon __instance, ref Quaternion lookRotation)
        {
            if (!IsLocal(__instance)) return;
            Shots++;
            try { ManualReload.OnShot(__instance); } catch { }
            Vector3 gameDir = lookRotation * Vector3.forward;
            Transform b = Barrel(__instance);
            // Priority is the current throw, then a pending throw that is only peeked and left for
            // ThrowPrefix to take, then the barrel under hand aim.
            if (Throwing.ThrowDirection.HasValue)
                lookRotation = Quaternion.LookRotation(Throwing.ThrowDirection.Value, Vector3.up);
            else if (Throwing.PeekPendingThrow(out Vector3 pending))
                lookRotation = Quaternion.LookRotation(pending, Vector3.up);
            else if (HandAim && SonsVRMod.VRActive && b != null)
                lookRotation = Quaternion.LookRotation(b.forward, b.up);
            Camera cam = Camera.main;
            LastShot = $"shot #{Shots}: game dir={Fmt(gameDir)} used={Fmt(lookRotation * Vector3.forward)} "
                + $"camera={(cam != null ? Fmt(cam.transform.forward) : "-")} barrel={(b != null ? b.name + " " + Fmt(b.forward) : "-")}";
            // Only the first 20 shots are logged.
            if (Shots <= 20) VRLog.Msg(LastShot);
        }

        private static void ThrowPrefix(RangedWeapon __instance, ref Vector3 direction)
        {
            if (!IsLocal(__instance)) return;
            GameThrows++;
            Vector3 gameDir = direction;
            if (Throwing.TakePendingThrow(out Vector3 dir, out float scale))
                direction = dir * Mathf.Max(0.01f, gameDir.magnitude) * scale;
            LastThrow = $"throw #{GameThrows}: game={Fmt(gameDir)} (|{gameDir.magnitude:0.0}|) used={Fmt(direction)}";
            VRLog.Msg(LastThrow);
        }

        private static void ShootDirPrefix(RangedWeapon __instance, Vector3 direction)
        {
            // Pellets are logged only for the first 20 shots.
            if (!IsLocal(__instance) || Shots > 20) return;
            VRLog.Msg("  pellet dir=" + Fmt(direction.normalized));
        }

        /// <summary>Positions the grip are taken from the bare hands and stored, so the gun places its
        /// grips from the bones actually measured rather than from where the game put things.</summary>
        public static void CaptureHold(Transform rHand, Transform lHand)
        {
            // Captured at most once per frame.
            if (Time.frameCount == _capFrame) return;
            _capFrame = Time.frameCount;
            _hasHold = false;
            RangedWeaponController controller = HandAim && SonsVRMod.VRActive ? Held : null;
            RangedWeapon w = controller != null ? controller.GetRangedWeapon() : null;
            Transform b = Barrel(w);
            // Without a gun or hands, the moved weapon is returned and the hold flags are cleared.
            if (b == null || rHand == null || lHand == null) { RestoreMoved(); NearForegrip = false; Supporting = false; return; }
            Transform weapon = w.transform;
            if (_movedW != null && _movedW != weapon) RestoreMoved();
            // Before measuring, a weapon moved last frame is put back at its own local pose, so
            // the relations come from the game's placement and not from this mod's override.
            if (_movedW == weapon) { weapon.localPosition = _wOrigLocalPos; weapon.localRotation = _wOrigLocalRot; }
            _weapon = weapon;
            // How the gun is being carried: foregrip gripped (long gun) or single gun.
            _wUnderHand = weapon.IsChildOf(rHand);
            // Long when the gun needs two hands to fire or is not parented under the right hand.
            _long = controller._requiresTwoHandsToFire || !_wUnderHand;
            // Stored relative to the hand and to the weapon, so PlaceGun can rebuild the pose from
            // the tracked hands alone.
            _relWRot = Quaternion.Inverse(rHand.rotation) * weapon.rotation;
            _relWPos = Quaternion.Inverse(rHand.rotation) * (weapon.position - rHand.position);
            Quaternion toWeapon = Quaternion.Inverse(weapon.rotation);
            _relLRot = toWeapon * lHand.rotation;
            _relLPos = toWeapon * (lHand.position - weapon.position);
            _barrelLocal = toWeapon * b.forward;
            _restLocalPos = toWeapon * (b.position - weapon.position);
            _restLocalRot = toWeapon * b.rotation;
            // The slingshot (459) follows SlingMode and the other bows follow BowMode.
            int itemId = 0;
            try { itemId = w._weaponItemId; } catch { }
            _bow = itemId == 459 ? Settings.SlingMode != "Button"
                 : BowIds.Contains(itemId) && Settings.BowMode != "Button";
            if (_bow) _long = false; // a bow never counts as a carried long gun
            _hasHold = true;
        }

        private static void RestoreMoved()
        {
            if (_movedW != null)
            {
                try { _movedW.localPosition = _wOrigLocalPos; _movedW.localRotation = _wOrigLocalRot; }
                catch { }
            }
            _movedW = null;
        }

        // ---- what the gun is for each hand ----
        /// <summary>Turns the hand so the barrel follows the fist, or, while a long gun is supported, so
        /// its foregrip points at the left controller; then gives the left grip's pose.</summary>
        public static void PlaceGun(Transform hand, Quaternion fist, Vector3 leftCtrlPos, bool leftGrip)
        {
            if (!_hasHold || hand == null || _weapon == null) return;
            if (_bow) { PlaceBow(hand.position, leftCtrlPos); return; }
            Quaternion wRot = hand.rotation * _relWRot;
            Vector3 wPos = hand.position + hand.rotation * _relWPos;
            Vector3 rHand = hand.position;
            Vector3 gripPos = wPos + wRot * _relLPos;
            // GunAngle pitches the aim, in degrees, about the fist's own x axis.
            Vector3 dir = fist * Quaternion.Euler(Settings.GunAngle, 0f, 0f) * Vector3.forward;
            if (_long)
            {
                // A foregrip is carried loosely: tilted up away from the wrist with a low sway, so it does
                // not ride the hand. Only this direction changes; the stock keeps its pose because the
                // relations are held.
                float t = Time.time;
                // Pitch is 8° ± 4° and yaw ± 4°, drifting slowly with Perlin noise.
                Quaternion carry = Quaternion.Euler(8f + (Mathf.PerlinNoise(t * 0.7f, 0.3f) - 0.5f) * 8f,
                    (Mathf.PerlinNoise(0.6f, t * 0.7f) - 0.5f) * 8f, 0f);
                dir = fist * Quaternion.Euler(Settings.GunAngle, 0f, 0f) * carry * Vector3.forward;
            }
            Quaternion q = Quaternion.FromToRotation(wRot * _barrelLocal, dir);
            // Where the left grip would land after turning by q about the right hand, measured to
            // the left controller.
            LastForeDist = Vector3.Distance(leftCtrlPos, rHand + q * (gripPos - rHand));
            // The foregrip counts as near within 18 cm.
            NearForegrip = _long && LastForeDist < Settings.ForegripReach;
            // A long gun is carried loosely and only becomes "supported" when the left grip is held and
            // the left controller comes near its foregrip. A single gun needs no foregrip.
            RightHandPos = rHand;
            // Supporting latches: once set, it holds while the long gun is gripped with the left
            // hand and the left hand is not busy reloading, even after the controller drifts past
            // 18 cm.
            if (!_long || !leftGrip || ManualReload.LeftBusy) Supporting = false;
            else if (!Supporting && NearForegrip) Supporting = true;
            // While supported, the hand-to-grip line is turned onto the left controller, unless it
            // is within 10 cm of the right hand.
            Quaternion turn = Supporting && (leftCtrlPos - rHand).sqrMagnitude > 0.01f
                ? Quaternion.FromToRotation(gripPos - rHand, leftCtrlPos - rHand) : q;
            // Applied on the left, so the turn is in world space about the hand's position.
            hand.rotation = turn * hand.rotation;
            wRot = hand.rotation * _relWRot;
            wPos = hand.position + hand.rotation * _relWPos;
            // A weapon parented under the hand already followed the turn above.
            if (!_wUnderHand) // the weapon is not under the hand: pose it directly
            {
                if (_movedW != _weapon) { _movedW = _weapon; _wOrigLocalPos = _weapon.localPosition; _wOrigLocalRot = _weapon.localRotation; }
                _weapon.SetPositionAndRotation(wPos, wRot);
            }
            // The left grip keeps its captured place on the weapon after the turn.
            LeftGripPos = wPos + wRot * _relLPos;
            LeftGripRot = wRot * _relLRot;
        }

        // ---- the held geometry, from the bare hands ----
        public static bool Supporting { get; private set; }
        public static bool NearForegrip { get; private set; }
        // True while a long gun is held; _long caches it at capture.
        public static bool IsLongGun => _hasHold && _long;
        private static bool _long;
        private static bool _wUnderHand;
        private static Transform _weapon, _movedW;
        private static Vector3 _wOrigLocalPos;
        private static Vector3 _relWPos, _relLPos, _barrelLocal;
        private static Quaternion _relWRot, _relLRot, _wOrigLocalRot;
        public static Vector3 LeftGripPos;
        public static Vector3 RightHandPos; // the gripping hand, for the reload
        public static float LastForeDist;
        public static Quaternion LeftGripRot;
        private static bool _hasHold;
        private static int _capFrame = -1;
        public static Quaternion[] EndOfFrameBones = new Quaternion[0];
        public static Transform[] WatchedBones = new Transform[0];
        public static string LastShot = "";
        public static string HoldInfo => _hasHold
            ? $"long={_long} underHand={_wUnderHand} supporting={Supporting} near={NearForegrip} ctrlToForegrip={LastForeDist:0.00}m relL={Fmt(_relLPos)}"
            : "no hold";

        internal static string Fmt(Vector3 v) => $"({v.x:0.00},{v.y:0.00},{v.z:0.00})";
        public static int GameThrows;
        public static bool ForceLaser;
    }
}
