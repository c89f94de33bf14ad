using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

namespace SonsVR;

/// Replaces the game's mouse-driven melee with the real thing: a swing is detected from the VR
/// controller's velocity and drives the game's own weaponInfo (OnNewMeleeAttack, OnTriggerEnter,
/// CheckTreeImpact), or in assisted mode presses the game's own attack button.
public class PhysicalMelee
{
    public static int TreeChunksRemoved;
    public static int HitsLanded;      // swings that connected with something
    public static int TreeHits;        // swings that connected with a tree specifically
    public static bool Assisted;       // true = fire the game's own LMB instead of self-driving
    private static PhysicalMelee _instance;
    public static bool HoldingMelee { get; private set; }

    /// <summary>
    /// False while no instance has been created.
    /// </summary>
    public static bool Swinging => _instance != null && _instance._swinging;

    private readonly VRSession _vr;
    private readonly VRRig _rig;
    private weaponInfo _weapon;
    private float _nextSearch;
    private int _searchedItem = -1;
    private bool _swinging;
    private float _slowSince = -1f;
    private int _logs;
    private GameObject _watched;        // object to check for self-destruction after a hit
    private float _watchUntil;

    /// <summary>
    /// Watches for 1.5 s; a later call replaces any object still being watched.
    /// </summary>
    private void WatchFragment(GameObject go) { _watched = go; _watchUntil = Time.unscaledTime + 1.5f; }

    private void CheckWatched()
    {
        if (_watched == null) return;
        bool gone;
        // A throw while reading the object counts as the object being gone.
        try { gone = _watched == null || !_watched.activeInHierarchy; }
        catch { gone = true; }
        if (gone)
        {
            // Counted once, because _watched is cleared below.
            TreeChunksRemoved++;
            VRLog.Msg("Tree damaged: bark chunk removed!");
            _vr.Haptic(ETrackedControllerRole.RightHand, 3999);
            _watched = null;
        }
        else if (Time.unscaledTime > _watchUntil) _watched = null;
    }
    /// <summary>
    /// Instance IDs of colliders already handled this swing, so each is fed to the game at most
    /// once per swing.
    /// </summary>
    private readonly HashSet<int> _hitThisSwing = new HashSet<int>();
    /// <summary>
    /// Cut managers already hit this swing.
    /// </summary>
    private readonly HashSet<int> _cutThisSwing = new HashSet<int>();
    /// <summary>
    /// Each weapon collider's centre from the previous frame, the start of this frame's sweep.
    /// </summary>
    private readonly Dictionary<int, Vector3> _lastCenter = new Dictionary<int, Vector3>();

    public PhysicalMelee(VRSession vr, VRRig rig)
    {
        // The latest instance is the one Swinging reports on.
        _instance = this;
        _vr = vr;
        _rig = rig;
    }

    public void Update()
    {
        // Runs before the ready check, so a pending LMB release or animator restore still happens
        // in menus.
        CheckWatched();
        TickAssisted();
        bool ready = !SonsVRMod.MenuCursor && _rig.HasFrame;
        var pose = _vr.GetController(ETrackedControllerRole.RightHand);
        HoldingMelee = ready && pose.PoseValid && FindWeapon();
        // Losing tracking, opening the menu or turning the setting off ends any swing in progress.
        if (!ready || !pose.PoseValid || !Settings.PhysicalMelee) { EndSwing(); return; }

        if (!HoldingMelee)
        {
            _swinging = false;
            return;
        }

        float speed = pose.Velocity.magnitude;
        // A swing starts only at SwingSpeed or faster and more than 0.8 s after the last attack.
        if (!_swinging && speed >= Settings.SwingSpeed && Time.unscaledTime - VRInput.LastAttackTime > 0.8f)
        {
            StartSwing(speed);
            // The start frame does no sweep; hit detection begins on the next frame.
            return;
        }
        if (_swinging)
        {
            // Ends only after speed stays below half of SwingSpeed for over 0.12 s. With a
            // SwingSpeed of 3 m/s that means under 1.5 m/s. Any faster frame restarts the timer.
            if (speed < Settings.SwingSpeed * 0.5f)
            {
                if (_slowSince < 0f) _slowSince = Time.unscaledTime;
                else if (Time.unscaledTime - _slowSince > 0.12f) EndSwing();
            }
            else _slowSince = -1f;
            // Checked again because EndSwing may have just run.
            if (_swinging && !Assisted)
            {
                // Colliders and activeBool are set live again on every frame of the swing.
                SetLive(true);
                ApplySwingVelocity();
                SweepForHits();
            }
        }
    }

    private Collider TreeCutCollider()
    {
        var colliders = _weapon?.WeaponColliders;
        if (colliders == null) return null;
        foreach (var c in colliders)
            if (c != null && c.name == "TreeCut") return c;
        return null;
    }

    /// Manual hit detection: each weapon collider is tested against what it overlaps now and
    /// what it swept through since the last frame, and every new contact is fed to the game.
    private void SweepForHits()
    {
        var colliders = _weapon.WeaponColliders;
        if (colliders == null) return;
        foreach (var col in colliders)
        {
            if (col == null) continue;
            int key = col.GetInstanceID();
            var bounds = col.bounds;
            var center = bounds.center;
            // OverlapBox for box colliders, a sphere for all others.
            float r = Mathf.Clamp(Mathf.Min(bounds.extents.x, Mathf.Min(bounds.extents.y, bounds.extents.z)), 0.03f, 0.25f);
            // On a collider's first frame the capsule has equal ends, so it acts as a sphere.
            if (!_lastCenter.TryGetValue(key, out var prev)) prev = center;
            _lastCenter[key] = center;
            Collider[] blunt;
            var box = col.TryCast<BoxCollider>();
            if (box != null)
            {
                var t = box.transform;
                var half = Vector3.Scale(box.size * 0.5f, t.lossyScale);
                // A negative lossyScale would flip signs; half extents must be positive.
                half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
                // Mask -1 covers all layers, and triggers are included.
                blunt = Physics.OverlapBox(t.TransformPoint(box.center), half, t.rotation, -1, QueryTriggerInteraction.Collide);
            }
            else
            {
                blunt = Physics.OverlapSphere(center, r, -1, QueryTriggerInteraction.Collide);
            }
            var swept = Physics.OverlapCapsule(prev, center, r, -1, QueryTriggerInteraction.Collide);
            foreach (var other in System.Linq.Enumerable.Concat(blunt, swept))
            {
                // Everything under the LocalPlayer root is ignored, the weapon itself included.
                if (other == null || other.transform.root.name == "LocalPlayer") continue;
                // Marked before the trigger filter below, so a skipped trigger isn't tried again
                // this swing.
                if (!_hitThisSwing.Add(other.GetInstanceID())) continue;
                // These snapshots are compared after the call to see whether the game registered
                // an impact.
                int before = MeleeHooks.ImpactCount;
                float lastBefore = SafeLastImpact();
                var cutCol = TreeCutCollider();
                var bark = other.GetComponent<Sons.Gameplay.TreeCutting.TreeCutBark>();
                var cutMgr = FindCutManager(other);
                // Trees are cut through TreeCutBark triggers or the cut manager (once per swing);
                // anything else tagged as a tree goes through the weapon's own tree check.
                bool treeHit = other.CompareTag("Tree") || other.CompareTag("MidTree")
                    || other.CompareTag("BuildingBlock") || bark != null || cutMgr != null;
                if (treeHit)
                {
                    try
                    {
                        if (bark != null && cutCol != null) bark.OnTriggerEnter(cutCol);
                        // Each cut manager gets OnHitFrom at most once per swing, however many
                        // colliders touch it.
                        if (cutMgr != null && cutCol != null && _cutThisSwing.Add(cutMgr.GetInstanceID()))
                            cutMgr.OnHitFrom(cutCol);
                        // The weapon's own tree check is used only when neither cut path applies.
                        if (bark == null && cutMgr == null) _weapon.CheckTreeImpact(other);
                        // Counts every tree contact, whether or not a cut call ran.
                        TreeHits++;
                    }
                    catch (System.Exception e)
                    {
                        VRLog.Error("Tree hit: " + e.Message);
                    }
                }
                else
                {
                    // Trigger colliders are skipped unless they carry a DamageNode.
                    if (other.isTrigger && other.GetComponent<Sons.Weapon.DamageNode>() == null) continue;
                    // Non-tree hits always use the overhead swing type.
                    SetSwingType(weaponInfo.SwingType.OVERHEAD);
                    // Slam speed feeds the impact's knockback force.
                    ApplySwingVelocity();
                    try
                    {
                        _weapon.OnTriggerEnter(other);
                    }
                    catch (System.Exception e)
                    {
                        VRLog.Error("Melee hit: " + e.Message);
                    }
                }
                bool directNode = other.GetComponent<Sons.Weapon.DamageNode>() != null;
                // A contact lands if it hit a tree or a DamageNode, or if the last impact time or
                // the DoImpact counter changed.
                bool landed = treeHit || directNode || SafeLastImpact() != lastBefore || MeleeHooks.ImpactCount > before;
                if (landed)
                {
                    HitsLanded++;
                    _vr.Haptic(ETrackedControllerRole.RightHand, 3999);
                }
                // Log lines are capped at 300, a cap shared with the swing start and end messages.
                if (_logs++ < 300)
                    VRLog.Msg($"Swing contact: {other.name} tag={other.tag} (root {other.transform.root.name}, layer {other.gameObject.layer}, trigger={other.isTrigger}) " +
                              $"via {col.name}, {(treeHit ? "tree hit" : landed ? "hit landed" : "no hit")}");
            }
        }
    }

    private float SafeLastImpact()
    {
        // Returns -1 with no weapon or on a failed read, so the before and after values then
        // match.
        try { return _weapon != null ? _weapon._lastImpactTime : -1f; } catch { return -1f; }
    }

    /// Uses the game's setter; falls back to the raw field if the setter fails.
    private void SetSwingType(weaponInfo.SwingType type)
    {
        try { _weapon.SetMeleeSwingType(type); }
        catch
        {
            try { _weapon._swingType = type; }
            catch (System.Exception e) { VRLog.Error("Swing type: " + e.Message); }
        }
    }

    /// A tree-cut collider (or its tree swapper) within arm's reach of the controller - only then
    /// does the weapon swing horizontally.
    private bool TreeNearby()
    {
        try
        {
            var pose = _vr.GetController(ETrackedControllerRole.RightHand);
            // Searches 1.8 m around the controller in world space, ignoring triggers.
            var nearby = Physics.OverlapSphere(_rig.TrackingToWorld(pose.Position), 1.8f, -1, QueryTriggerInteraction.Ignore);
            foreach (var c in nearby)
            {
                if (c == null) continue;
                if (FindCutManager(c) != null || c.GetComponentInParent<Sons.Gameplay.TreeCutting.TreeSwapper>() != null)
                    return true;
            }
        }
        catch { }
        return false;
    }

    /// The cut manager above the collider, or, for roots whose name contains "Cut", the one
    /// below that root.
    private static Sons.Gameplay.TreeCutting.TreeCutManager FindCutManager(Collider collider)
    {
        var mgr = collider.GetComponentInParent<Sons.Gameplay.TreeCutting.TreeCutManager>();
        if (mgr != null) return mgr;
        var root = collider.transform.root;
        // The downward search is made only under roots whose name contains "Cut".
        if (!root.name.Contains("Cut")) return null;
        return root.GetComponentInChildren<Sons.Gameplay.TreeCutting.TreeCutManager>();
    }

    /// Feeds the controller's real swing velocity, turned into world space, into the weapon.
    private void ApplySwingVelocity()
    {
        try
        {
            var pose = _vr.GetController(ETrackedControllerRole.RightHand);
            // The pose velocity is in tracking space. First the CenterYaw recentering is undone,
            // then the body rotation is applied; e.g. 4 m/s becomes 10 m/s below.
            var world = _rig.BodyRotation * (Quaternion.Euler(0f, -_rig.CenterYaw, 0f) * pose.Velocity);
            _weapon._velocity = world * Settings.WeaponHeadSpeedFactor;   // controller speed is a decent slam estimate
        }
        catch (System.Exception e)
        {
            VRLog.Error("Swing velocity: " + e.Message);
        }
    }

    /// Assisted-swing attack: presses the game's own LMB briefly and schedules the player
    /// animator's speed restore.
    private void FireGameAttack()
    {
        Win32Input.MouseButton(Win32Input.Button.Left, true);
        // Held for 0.05 s; TickAssisted releases it, so Update has to keep running.
        _lmbUpAt = Time.unscaledTime + 0.05f;
        try
        {
            if (_playerAnim == null)
            {
                // Looked up once, then cached.
                var root = Player.Root;
                var animatorTransform = root != null ? root.transform.Find("PlayerAnimator") : null;
                _playerAnim = animatorTransform != null ? animatorTransform.GetComponent<Animator>() : null;
            }
            if (_playerAnim != null)
            {
                _playerAnim.speed = Settings.AttackAnimSpeedup;
                _animRestoreAt = Time.unscaledTime + Settings.AttackAnimSeconds;
            }
        }
        catch (System.Exception e)
        {
            VRLog.Error("Attack speedup: " + e.Message);
        }
    }

    /// Releases LMB and restores the player animator's speed once their times are up.
    private float _lmbUpAt = -1f;
    private float _animRestoreAt = -1f;
    private Animator _playerAnim;

    private void TickAssisted()
    {
        // -1 means nothing is pending.
        if (_lmbUpAt > 0 && Time.unscaledTime >= _lmbUpAt)
        {
            Win32Input.MouseButton(Win32Input.Button.Left, false);
            _lmbUpAt = -1f;
        }
        if (_animRestoreAt > 0 && Time.unscaledTime >= _animRestoreAt)
        {
            try { if (_playerAnim != null) _playerAnim.speed = 1f; } catch { }
            _animRestoreAt = -1f;
        }
    }

    private void StartSwing(float speed)
    {
        _swinging = true;
        _slowSince = -1f;
        // Set on both paths; MeleeHooks uses it to gate the touch buzz.
        VRInput.LastSwingTime = Time.unscaledTime;
        if (Assisted)
        {
            // Assisted path: drive the attack through the game's own attack system by
            // synthesizing a LMB press.
            FireGameAttack();
            // Delays the next swing start by 0.8 s.
            VRInput.LastAttackTime = Time.unscaledTime;
            _vr.Haptic(ETrackedControllerRole.RightHand, 1500);
            if (_logs++ < 300) VRLog.Msg($"Swing (assisted) {speed:0.0} m/s");
            // Assisted swings skip the collider, velocity and sweep work.
            return;
        }
        try { _weapon.OnNewMeleeAttack(); } catch (System.Exception e) { VRLog.Error("OnNewMeleeAttack: " + e.Message); }
        // Horizontal only when a tree is within reach at the start; non-tree hits switch the swing
        // to overhead.
        SetSwingType(TreeNearby() ? weaponInfo.SwingType.HORIZONTAL : weaponInfo.SwingType.OVERHEAD);
        _hitThisSwing.Clear();
        _cutThisSwing.Clear();
        // Cleared so the first sweep doesn't run from where the last swing ended.
        _lastCenter.Clear();
        SetLive(true);
        MeleeHooks.PhysicalSwingActive = true;
        _vr.Haptic(ETrackedControllerRole.RightHand, 1500);
        if (_logs++ < 300) VRLog.Msg($"Physical swing start {speed:0.0} m/s");
    }

    private void EndSwing()
    {
        // Called every frame while not ready, so it must do nothing when no swing is active.
        if (!_swinging) return;
        _swinging = false;
        _slowSince = -1f;
        // Assisted swings never enabled the colliders, so they are left alone.
        if (!Assisted) SetLive(false);
        MeleeHooks.PhysicalSwingActive = false;
        if (_logs++ < 300) VRLog.Msg("Physical swing end");
    }

    private void SetLive(bool on)
    {
        if (_weapon == null) return;
        try
        {
            _weapon.activeBool = on;
            var colliders = _weapon.WeaponColliders;
            if (colliders != null)
                foreach (var c in colliders)
                    if (c != null) c.enabled = on;
        }
        catch (System.Exception e)
        {
            VRLog.Error("Melee colliders: " + e.Message);
        }
    }

    /// Finds the active weaponInfo under the player. Re-searches only when the equipped item
    /// changes (or every few seconds) since GetComponentsInChildren every frame is wasteful.
    private bool FindWeapon()
    {
        // A cached weapon is kept while its object stays active.
        if (_weapon != null && _weapon.gameObject != null && _weapon.gameObject.activeInHierarchy) return true;
        // A swing in progress ends with the weapon it was made with.
        EndSwing();
        _weapon = null;

        int itemId = 0;
        try
        {
            var holder = TheForest.Utils.LocalPlayer.Inventory?.RightHandItem;
            // 0 when nothing is held or the lookup fails.
            itemId = holder != null ? holder._itemID : 0;
        }
        catch { }

        // The search is skipped for the same item within 3 s of the last one; a new item ID
        // searches at once.
        if (itemId == _searchedItem && Time.unscaledTime < _nextSearch) return false;
        _searchedItem = itemId;
        _nextSearch = Time.unscaledTime + 3f;

        var player = Player.Root;
        if (player == null) return false;
        // false excludes inactive children; the first active match wins.
        var all = player.GetComponentsInChildren<weaponInfo>(false);
        foreach (var w in all)
        {
            if (w == null || !w.gameObject.activeInHierarchy) continue;
            _weapon = w;
            VRLog.Msg("Physical melee: holding '" + (w.transform.parent != null ? w.transform.parent.name : w.name) + "'");
            return true;
        }
        return false;
    }
}
