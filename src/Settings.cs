/*
 * Collects the mod's tuning values in one static class. Configurable options are properties that
 * read their VRConfig entry on every access, so changes to the config take effect at once. When an
 * entry is null, the property falls back to the default after "??". Fixed tuning values are
 * constants, and two flags are plain mutable fields. Options stored as text either come back as
 * the raw string for callers to compare, or are turned into a bool by comparing against one
 * option's text.
 */
namespace SonsVR
{
    /// <summary>Tunable options; configurable values are read from VRConfig.</summary>
    public static class Settings
    {
        /// <summary>Render scale for VR eye textures.</summary>
        public static float RenderScale => VRConfig.RenderScale?.Value ?? 0.8f;
        /// <summary>
        /// Backed by the HeightScale config entry, despite the property's name.
        /// </summary>
        public static float WorldScale => VRConfig.HeightScale?.Value ?? 1.0f;

        /// <summary>Left-handed play.</summary>
        public static bool LeftHanded => VRConfig.LeftHanded?.Value ?? false;

        /// <summary>VR menu panel width and distance in metres.</summary>
        public static float UiWidthMeters => VRConfig.MenuSize?.Value ?? 2.2f;
        public static float UiDistanceMeters => VRConfig.MenuDistance?.Value ?? 2.0f;

        /// <summary>Hand tracking on or off.</summary>
        public static bool HandTracking
        {
            // Without a config entry the getter reports true, and the setter does nothing.
            get => VRConfig.HandTracking?.Value ?? true;
            set { if (VRConfig.HandTracking != null) VRConfig.HandTracking.Value = value; }
        }

        public const float MaxHeadOffset = 0.35f;
        /// <summary>
        /// These two are ordinary static fields, not config-backed, so a change made at runtime is
        /// kept only in memory.
        /// </summary>
        public static bool UiFlip = true;
        public static bool FlipVertical = true;
        public const float UiHeightOffset = -0.15f;
        public const bool ShareHandCalibration = true;
        public const float HandPitchOffset = 0f;
        public const float WristBackOffset = 0.08f;

        // ---- Physical melee ----
        public static bool PhysicalMelee => VRConfig.PhysicalMelee?.Value ?? true;
        public static float SwingSpeed => VRConfig.SwingSpeed?.Value ?? 2.2f;
        public const float SwingCooldown = 0.6f;

        // ---- Ranged weapons ----
        public static bool HandAimGuns => (VRConfig.GunAiming?.Value ?? "Hand") != "Head";
        /// <summary>
        /// Unlike the derived bools, GunLaser and GunAngle are read directly as typed config
        /// values.
        /// </summary>
        public static bool GunLaser => VRConfig.GunLaser?.Value ?? false;
        public static float GunAngle => VRConfig.GunAngle?.Value ?? 0f;
        public const bool AnimatedAttacks = true;
        /// <summary>Hand-speed to weapon tip-speed multiplier.</summary>
        public const float WeaponHeadSpeedFactor = 2.5f;
        public const float AttackAnimSpeedup = 1f;
        public const float AttackAnimSeconds = 0.8f;

        // ---- Backpack ----
        public const float BackpackBehind = 0.0f;
        public const float BackpackBelow = -0.35f;

        // ---- Crafting mat ----
        public const float MatBelowHead = 0.5f;
        public const float MatForward = 0.38f;
        public const float MatReachWidth = 1.2f;
        public const float MatReachDepth = 0.6f;
        public const float MatMaxScale = 8f;

        // ---- Item pickup ----
        public const float GrabRadius = 0.06f;
        /// <summary>
        /// Uses "!=", so any text other than "Straight to backpack", including unexpected text,
        /// selects holding in hand; HandAimGuns and HeavyTwoHands follow the same pattern.
        /// </summary>
        public static bool PickupHold => (VRConfig.PickupMode?.Value ?? "Hold in hand") != "Straight to backpack";
        public const float CarryHeight = 0.05f;

        // ---- Heavy objects ----
        public static bool HeavyTwoHands => (VRConfig.HeavyCarry?.Value ?? "Both hands") != "One hand";

        // ---- Crafting-area awareness ----
        public const float CraftingAreaNear = 0.08f;
        public const float CraftingAreaFar = 0.58f;
        public const float CraftingAreaHalfWidth = 0.5f;
        public const float TouchRange = 0.08f;
        public const float FingertipReach = 0.05f;
        public const float ForegripReach = 0.18f;
        public const float GrabReach = 0.15f;
        /// <summary>
        /// Returned as raw text; callers must match the exact option strings.
        /// </summary>
        public static string StatsDisplay => VRConfig.StatsDisplay?.Value ?? "Wrist watch";
        public const float ThrowSpeed = 2.0f;
        public static string ThrowMode => VRConfig.ThrowMode?.Value ?? "Real throw";
        public const float HeavyThrowBoost = 1.5f;

        // ---- Interaction ----
        public const float InteractReach = 0.35f;

        public const float PullDistance = 0.08f;
        public const float ThrowBoost = 1.6f;

        public const float ArmReach = 0.12f;
        /// <summary>
        /// Uses "==", so only the exact text "Hand" enables hand aiming, and any other value falls
        /// back to the other aim mode.
        /// </summary>
        public static bool BuildHandAim => (VRConfig.BuildAim?.Value ?? "Hand") == "Hand";
        public const float BuildAimPitch = 15f;      // extra downward tilt of hand aim while building
        public static string ClimbMode => VRConfig.ClimbMode?.Value ?? "Hand over hand";
        public const float ClimbPullSpeed = 0.3f;
        /// <summary>
        /// Exact match again: only "Arm strokes" enables stroke swimming.
        /// </summary>
        public static bool SwimStrokes => (VRConfig.SwimMode?.Value ?? "Arm strokes") == "Arm strokes";
        public const float SwimStrokeSpeed = 0.9f;

        // ---- Other one-off interactions ----
        public const float GrabOnReach = 0.35f;
        /// <summary>
        /// True only for the exact text "Real duck + button", which is also the default when the
        /// entry is missing.
        /// </summary>
        public static bool RealCrouch => (VRConfig.CrouchMode?.Value ?? "Real duck + button") == "Real duck + button";
        public const float DuckDepth = 0.35f;        // metres below standing head = ducking
        public const float BookTouchReach = 0.015f;  // "Touch with finger" page turning
        public static bool Seated => VRConfig.Seated?.Value ?? false;
        public static string EatMode => VRConfig.EatMode?.Value ?? "Bring to mouth";
        public const float MouthReach = 0.13f;       // hand this close to head = eating gesture
        public static string BookMode => VRConfig.BookMode?.Value ?? "Touch with finger";
        public const float WaterReach = 1.2f;
        public static string FillMode => VRConfig.FillMode?.Value ?? "Put in by hand";
        public const float DrawReach = 0.2f;
        public static string BlockMode => VRConfig.BlockMode?.Value ?? "Hold weapon across";
        public static string LighterMode => VRConfig.LighterMode?.Value ?? "Flick left wrist";
        public static string BowMode => VRConfig.BowMode?.Value ?? "Nock and draw";
        public static string SlingMode => VRConfig.SlingMode?.Value ?? "Pull the band";
        /// <summary>
        /// True only for the exact text "Manual load".
        /// </summary>
        public static bool CrossbowManual => (VRConfig.CrossbowMode?.Value ?? "Manual load") == "Manual load";
        public const float InsertReach = 0.1f;
        public static string GpsMode => VRConfig.Gps?.Value ?? "In hand";

        // ---- Crouch / cover zone (hips) ----
        public const float HipBelowHead = 0.45f;
        public const float HipRadius = 0.35f;

        // ---- Aiming source ----
        public const bool HeadAimPitch = true;
        public const float LaserPitch = 0f;

        /// <summary>Reload and turning options.</summary>
        public static bool ManualReload => (VRConfig.ReloadMode?.Value ?? "Manual") != "Button";
        /// <summary>
        /// Any value other than "Snap" gives smooth turning; SmoothTurnSpeed and SnapTurnDegrees
        /// below supply the amount for each mode.
        /// </summary>
        public static bool SmoothTurn => (VRConfig.TurnMode?.Value ?? "Smooth") != "Snap";
        public static float SmoothTurnSpeed => VRConfig.SmoothTurnSpeed?.Value ?? 120f;
        public static float SnapTurnDegrees => VRConfig.SnapTurnDegrees?.Value ?? 45f;

        // ---- View comfort ----
        public static bool DesktopView => VRConfig.DesktopView?.Value ?? false;
        /// <summary>
        /// Backed by the VrFriendlyEffects entry and on by default.
        /// </summary>
        public static bool VrPostFx => VRConfig.VrFriendlyEffects?.Value ?? true;
        public static string EyeQuality => VRConfig.EyeQuality?.Value ?? "Fast";
        /// <summary>
        /// Defaults to 0 when the Vignette entry is missing.
        /// </summary>
        public static float VignetteStrength => VRConfig.Vignette?.Value ?? 0f;
    }
}
