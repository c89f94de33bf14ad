using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Sons.Gameplay;
using Sons.Gui.Input;
using Sons.Items.Core;
using TheForest.Items.Special;
using TheForest.Utils;
using UnityEngine;
using Valve.VR;

namespace SonsVR;

/// <summary>
/// Grab, throw and pocket world items with the motion controllers: reach, hold grip,
/// release. A sphere at the palm finds what is in reach.
///
/// While held, the item is driven kinematically to its tracked pose each frame; on
/// release it becomes a rigid body again and takes the controller's velocity, so
/// throws carry. Releasing over the shoulder puts it into the backpack.
/// </summary>
internal static class WorldGrab
{
    public static int Grabbed, Collected, Dropped;
    public static float LastCarryError;
    public static float LastReleaseSpeed;
    public static Rigidbody LastReleased;
    /// <summary>
    /// Set when a press started a world grab and cleared once that grip opens; this keeps the whole
    /// press away from the game.
    /// </summary>
    static bool _lGrabbedThisPress, _rGrabbedThisPress;

    public static int Swings, Interactions;
    /// <summary>Lets every prompt be pulled, including the ones filtered by _notPullable.</summary>
    public static bool AllowAllPrompts;
    public static string LastEvent = "";
    public static float InteractUntil = -1f;

    static VRSession _vr;
    static VRRig _rig;

    static readonly Hand _l = new Hand { Role = ETrackedControllerRole.LeftHand };
    static readonly Hand _r = new Hand { Role = ETrackedControllerRole.RightHand };

    /// <summary>Prompts that must not be triggered by a pull.</summary>
    static readonly Regex _notPullable = new Regex("sleep|save|cooking|fire|dig", RegexOptions.IgnoreCase);

    /// <summary>Rigidbodies released from a hand and how many came to rest.</summary>
    public static int Landed;
    static readonly List<Falling> _falling = new();

    public static int Lifts, HeavyDrops, HeavyThrows;

    // Two-handed carry: armed once both grips close on the carried item.
    static bool _carryArmed;
    // After a lift, the grips that did it must open before a release counts.
    static bool _waitForOpenHands;
    /// <summary>
    /// -1 means neither hand has opened yet during an armed carry.
    /// </summary>
    static float _carryReleaseStart = -1f;

    /// <summary>Item ids that cannot be held in one hand; they are lifted into the
    /// game's hands-free carry instead.</summary>
    static readonly HashSet<int> _heavyIds = new()
    {
        78,
        406,
        408, 409, 395,
        576, 577, 578,
        640,
    };

    /// <summary>
    /// Any failure while reading item data counts as not heavy.
    /// </summary>
    static bool IsHeavy(PickUp p)
    {
        try
        {
            ItemData d = p.GetItemData();
            return d != null && _heavyIds.Contains(d.Id);
        }
        catch { return false; }
    }

    static HeldOnlyItemController HeldCtl
    {
        get
        {
            try { return LocalPlayer.Inventory?.HeldOnlyItemController?.TryCast<HeldOnlyItemController>(); }
            catch { return null; }
        }
    }

    /// <summary>What the player is carrying hands-free right now, 0 if nothing.</summary>
    public static int CarriedHeavy
    {
        get
        {
            try { var c = HeldCtl; return c != null && c.HasItem ? c._heldItemId : 0; }
            catch { return 0; }
        }
    }

    /// <summary>How many of it there are.</summary>
    public static int CarriedCount
    {
        get
        {
            try { var c = HeldCtl; return c != null && c.HasItem ? c._heldCount : 0; }
            catch { return 0; }
        }
    }

    public static bool CarryingHeavy => CarriedHeavy != 0;

    public static Rigidbody LastSwing => _l.Swing ?? _r.Swing;

    public static bool InteractHeld => Time.unscaledTime < InteractUntil;

    public static bool LeftHolding => _l.Held != null;
    public static bool RightHolding => _r.Held != null;

    /// <summary>True while the left grip belongs to a world grab and must not reach the game.</summary>
    public static bool LeftGripBusy =>
        LeftHolding || _l.Swing != null || (_l.PrevGrip && _lGrabbedThisPress) || (CarryingHeavy && Settings.HeavyTwoHands);

    /// <summary>True while the right grip belongs to a world grab and must not reach the game.</summary>
    public static bool RightGripBusy =>
        RightHolding || _r.Swing != null || (_r.PrevGrip && _rGrabbedThisPress) || (CarryingHeavy && Settings.HeavyTwoHands);

    public static void Init(VRSession vr, VRRig rig)
    {
        _vr = vr;
        _rig = rig;
    }

    // A dropped item slower than this for this long is done; stop having colliders.
    const float RestSpeed = 0.1f, RestHold = 0.5f;
    // Never simulate longer than this, whatever the surface does.
    const float MaxFlightTime = 8f;

    /// <summary>The velocity to give the next item that appears near the player.</summary>
    static Vector3 _throwVel;
    static int _throwId;
    /// <summary>
    /// -1 means no throw is waiting for its item.
    /// </summary>
    static float _throwUntil = -1f;


    /// <summary>Snapshot of rigidbodies near the player before a throw. The thrown item is
    /// the nearest one NOT in this snapshot.</summary>
    static readonly HashSet<IntPtr> _beforeThrow = new();
    public static string LastFlung = "";

    /// <summary>Start a throw: record what exists around the player NOW, so the next
    /// new rigidbody discovered is unambiguously the thrown one.</summary>
    public static void ThrowNext(int id, Vector3 velocity)
    {
        // The snapshot must be taken before the item is spawned. If it were taken after, the new
        // body would be in the set and FlingThrown could never pick it.
        SnapshotPickups(id);
        _throwVel = velocity;
        _throwId = id;
        _throwUntil = Time.unscaledTime + 3f;
    }

    static void SnapshotPickups(int id)
    {
        _beforeThrow.Clear();
        foreach (var rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
        {
            // Uses the same 6 m radius as FlingThrown's search, so anything it could choose was
            // either recorded here or is new.
            if (rb != null && Vector3.Distance(rb.position, _rig.BodyPosition) < 6f)
                _beforeThrow.Add(rb.Pointer);
        }
    }

    static void FlingThrown()
    {
        if (_throwUntil < 0f) return;
        if (Time.unscaledTime > _throwUntil) { _throwUntil = -1f; LastFlung = "nothing new appeared"; return; }
        Rigidbody target = null;
        float best = 6f;
        foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
        {
            if (rb == null || _beforeThrow.Contains(rb.Pointer)) continue;
            // The player's own rigidbodies are never the thrown item.
            if (rb.transform.root.name == "LocalPlayer") continue;
            float d = Vector3.Distance(rb.position, _rig.BodyPosition);
            if (d < best) { best = d; target = rb; }
        }
        // Nothing new has appeared yet, so this is retried every frame until the window closes.
        if (target == null) return;
        target.isKinematic = false;
        target.velocity = _throwVel;
        target.WakeUp();
        HeavyThrows++;
        LastFlung = $"flung '{target.name}' at {_throwVel.magnitude:0.0} m/s";
        LastEvent = LastFlung;
        // Each throw flings one body only.
        _throwUntil = -1f;
    }

    /// <summary>Take a heavy item into the game's hands-free carry.</summary>
    static void Lift(PickUp p, ETrackedControllerRole role)
    {
        // Clears both hands' requests so a later single grip cannot complete a stale pair.
        _l.HeavyWant = _r.HeavyWant = null;
        string name = Name(p);
        try
        {
            p.Collect();
            Lifts++;
            LastEvent = "lifted " + name;
            Buzz(ETrackedControllerRole.LeftHand, 3000);
            Buzz(ETrackedControllerRole.RightHand, 3000);
            _carryArmed = false;
            // The grips that did the lift are still closed. Without this wait they would arm the
            // carry at once, and the next opening would put the item down.
            _waitForOpenHands = true;
        }
        catch (Exception e) { VRLog.Error("Lift failed: " + e.Message); }
    }

    /// <summary>Put down or throw the carried heavy item: close both grips on it, then
    /// open both together. A fast release throws it, a slow one sets it down or fills
    /// a blueprint between the hands.</summary>
    static void CarryRelease()
    {
        int id = CarriedHeavy;
        if (id == 0) { _carryArmed = false; return; }

        var left = _vr.GetController(ETrackedControllerRole.LeftHand);
        var right = _vr.GetController(ETrackedControllerRole.RightHand);
        bool leftGrip = left.PoseValid && left.Pressed(EVRButtonId.k_EButton_Grip);
        bool rightGrip = right.PoseValid && right.Pressed(EVRButtonId.k_EButton_Grip);

        // After a lift, both grips must be open at the same moment before anything else counts.
        if (_waitForOpenHands)
        {
            if (!leftGrip && !rightGrip) _waitForOpenHands = false;
            return;
        }
        if (leftGrip && rightGrip) { _carryArmed = true; _carryReleaseStart = -1f; return; }
        if (!_carryArmed) return;

        // One hand open: the other has a moment to follow, else the carry disarms.
        if (leftGrip || rightGrip)
        {
            // The first frame with one hand open starts a 0.4 s grace period. Both hands open
            // within it means a release; still only one open after it disarms the carry.
            if (_carryReleaseStart < 0f) { _carryReleaseStart = Time.unscaledTime; return; }
            if (Time.unscaledTime - _carryReleaseStart > 0.4f) _carryArmed = false;
            return;
        }

        _carryArmed = false;
        // Averages both controllers in play space. Left (2,0,0) and right (0,0,0) give (1,0,0).
        Vector3 trackedVel = (left.Velocity + right.Velocity) * 0.5f;
        Vector3 vel = _rig.TrackingToWorld(Quaternion.identity) * trackedVel * VRRig.WorldScaleNow;
        try
        {
            var ctl = HeldCtl;
            if (ctl == null) return;
            bool toss = vel.magnitude > Settings.ThrowSpeed;
            Vector3 between = _rig.TrackingToWorld((left.Position + right.Position) * 0.5f);
            // Only a gentle release can fill a blueprint; a toss (over 2 m/s) always goes to
            // PutDown.
            if (!toss && GhostFill.TryFillCarried(between, id))
            {
                LastEvent = "put item " + id + " into a blueprint";
                return;
            }
            // The snapshot is taken before PutDown for the same reason as in ThrowNext: the body
            // PutDown creates must be absent from it.
            if (toss) SnapshotPickups(id);
            ctl.PutDown(false, true, false, null, id, 0f);
            if (toss)
            {
                // The thrown item gets 1.5 times the hands' averaged speed, so hands moving at 3
                // m/s throw at 4.5 m/s. It has only a 1 s window to appear, against 3 s in
                // ThrowNext.
                _throwVel = vel * Settings.HeavyThrowBoost;
                _throwId = id;
                _throwUntil = Time.unscaledTime + 1f;
                LastEvent = "throwing item " + id;
            }
            else
            {
                HeavyDrops++;
                LastEvent = "put down item " + id;
            }
            Buzz(ETrackedControllerRole.LeftHand, 2000);
            Buzz(ETrackedControllerRole.RightHand, 2000);
        }
        catch (Exception e) { VRLog.Error("Putting down failed: " + e.Message); }
    }

    private class Hand
    {
        public ETrackedControllerRole Role;
        public PickUp Held;
        public Rigidbody Body;
        public Vector3 RelPos, Vel, LastPos, LastTarget;
        public Quaternion RelRot;
        public bool PrevGrip, HadLast;
        public string Pulling;
        public Vector3 PullStart;
        public Rigidbody Swing;
        public Vector3 SwingLocal;
        public PickUp HeavyWant;
        /// <summary>
        /// These are the colliders this hand turned off at grab, turned back on at release.
        /// </summary>
        public readonly List<Collider> Disabled = new();
    }

    private class Falling
    {
        public PickUp Pickup; public Rigidbody Body;
        public readonly List<Collider> Enabled = new();
        /// <summary>
        /// SlowSince is -1 whenever the body is not below RestSpeed.
        /// </summary>
        public float Since, SlowSince = -1f;
    }

    static void Settle()
    {
        // Runs backwards because entries are removed in place.
        for (int i = _falling.Count - 1; i >= 0; i--)
        {
            var f = _falling[i];
            // A body that is gone or grabbed again stops being tracked without being frozen.
            if (f.Body == null || f.Pickup == null || f.Pickup.gameObject == null || f.Pickup == _l.Held || f.Pickup == _r.Held)
            { _falling.RemoveAt(i); continue; }

            // Squared speeds avoid a square root; 0.1 m/s compares as 0.01.
            bool slow = f.Body.velocity.sqrMagnitude < RestSpeed * RestSpeed;
            if (slow && f.SlowSince < 0f) f.SlowSince = Time.time;
            if (!slow) f.SlowSince = -1f;
            // A body is done when physics puts it to sleep, when it has been slow for more than
            // 0.5 s, or when 8 s have passed since release.
            if (f.Body.IsSleeping() || (f.SlowSince >= 0f && Time.time - f.SlowSince > RestHold) || Time.time - f.Since > MaxFlightTime)
            {
                f.Body.isKinematic = true;
                foreach (var c in f.Enabled) if (c != null) c.enabled = false;
                _falling.RemoveAt(i);
                Landed++;
            }
        }
    }

    public static void Update()
    {
        Settle();

        // Throws and tracked pickup must not fire while the mouse is driving the cursor.
        bool gameplay = !SonsVRMod.MenuCursor && _rig.HasFrame && !UiPanel.InventoryOpen;

        if (gameplay && Settings.HeavyTwoHands) CarryRelease();

        FlingThrown();
        Tick(_l, gameplay, ref _lGrabbedThisPress);
        Tick(_r, gameplay, ref _rGrabbedThisPress);
    }


    static void Tick(Hand h, bool gameplay, ref bool grabbedThisPress)
    {
        var c = _vr.GetController(h.Role);
        bool grip = c.PoseValid && c.Pressed(EVRButtonId.k_EButton_Grip);
        // Rising edge only. PrevGrip is updated before any early return, so a grip held through a
        // menu does not count as a new press afterwards.
        bool press = grip && !h.PrevGrip;
        h.PrevGrip = grip;
        // An open grip ends this press's claim on the grip button.
        if (!grip) grabbedThisPress = false;

        // Leaving gameplay or losing tracking drops the held item with zero velocity and never
        // stashes it.
        if (!gameplay || !c.PoseValid) { if (h.Held != null) Release(h, false, Vector3.zero); return; }

        Vector3 pos = _rig.TrackingToWorld(c.Position);
        Quaternion rot = _rig.TrackingToWorld(c.Rotation);

        if (h.Held == null)
        {
            // Open doors: grip next to a moving door part and the door follows the
            // hand. Nothing is parenting or latching; it is a spring towards the
            // grabbed point, applied with the door's own velocity in mind.
            if (h.Swing != null)
            {
                if (!grip || h.Swing == null || h.Swing.isKinematic) { h.Swing = null; return; }
                Vector3 attach = h.Swing.transform.TransformPoint(h.SwingLocal);
                Vector3 pull = pos - attach;
                // Too far from the grabbed point: the hand has lost the door.
                if (pull.magnitude > 0.5f) { h.Swing = null; LastEvent = "let go of the door"; Buzz(h.Role, 400); return; }
                // Spring towards the grabbed point: the target velocity closes the gap in 0.08 s,
                // capped at 4 m/s. A gap of 0.2 m wants 2.5 m/s; a gap of 0.4 m would want 5 m/s
                // and is capped to 4.
                Vector3 want = Vector3.ClampMagnitude(pull / 0.08f, 4f);
                Vector3 vel = h.Swing.GetPointVelocity(attach);
                // Each frame adds half the difference between the target and the door's own
                // velocity at that point. VelocityChange ignores mass, so light and heavy doors
                // respond alike.
                h.Swing.AddForceAtPosition((want - vel) * 0.5f, attach, ForceMode.VelocityChange);
                h.Swing.WakeUp();
                return;
            }

            // Pull-to-use: reach to a prompt, hold grip and move the hand away
            // from where it started to trigger it.
            if (h.Pulling != null)
            {
                if (!grip) { h.Pulling = null; return; }
                if (Vector3.Distance(pos, h.PullStart) >= PullTrigger)
                {
                    // The game sees the interaction as held for 0.15 s, through InteractHeld.
                    InteractUntil = Time.unscaledTime + 0.15f;
                    Interactions++;
                    LastEvent = "pulled " + h.Pulling;
                    Buzz(h.Role, 3000);
                    h.Pulling = null;
                }
                return;
            }

            // Opening a grip withdraws this hand's request to lift a heavy item.
            if (!grip) h.HeavyWant = null;
            // Blueprint filling takes priority over item grabs and is tried only on the press
            // frame.
            if (press && GhostFill.TryFill(pos, h.Role)) { grabbedThisPress = true; return; }
            if (!press || !CanGrab(h, c)) return;
            PickUp p = Nearest(pos);
            if (p != null)
            {
                // Set before the heavy branch, so the grip belongs to the mod even when one hand
                // alone reached a heavy item.
                grabbedThisPress = true;
                if (IsHeavy(p))
                {
                   // With two-handed carry on, heavy items need both grips on
                   // the same item before they are lifted.
                   if (!Settings.HeavyTwoHands) { Lift(p, h.Role); return; }
                   h.HeavyWant = p;
                   // The lift happens on whichever grip closes second, provided the other hand
                   // already wants the same item.
                   var other = (h == _l ? _r : _l);
                   if (other.HeavyWant == p) { Lift(p, h.Role); return; }
                   LastEvent = "needs both hands: " + Name(p);
                   Buzz(h.Role, 500);
                   return;
                }
                if (!Settings.PickupHold) { TryCollect(p, h.Role); return; }
                Grab(h, p, pos, rot); return;
            }

            // Doors and other jointed bodies in reach of the palm.
            var body = NearestSwing(pos, out var touch);
            if (body != null)
            {
                grabbedThisPress = true;
                h.Swing = body;
                // The touch point is kept in the door's local space so it moves with the door.
                h.SwingLocal = body.transform.InverseTransformPoint(touch);
                Swings++; LastEvent = "grabbed door " + body.name;
                Buzz(h.Role, 1500);
                return;
            }

            // Bench, console, puzzle etc: usable by pull.
            string name = NearestInteraction(pos);
            if (name != null)
            {
                grabbedThisPress = true;
                h.Pulling = name; h.PullStart = pos;
                LastEvent = "holding " + name;
                Buzz(h.Role, 1200);
            }
            return;
        }

        // Held: drive it to where the controller is now.
        if (h.Held == null || h.Held.gameObject == null) { h.Held = null; return; }
        Transform t = h.Held.transform;
        // The drift is how far the item was moved away from last frame's target. It is 0 on the
        // first frame after a grab.
        LastCarryError = h.HadLast ? Vector3.Distance(t.position, h.LastTarget) : 0f;
        // RelPos and RelRot are in controller space, so the item follows the controller's turns as
        // well as its moves.
        h.LastTarget = pos + rot * h.RelPos;
        t.SetPositionAndRotation(h.LastTarget, rot * h.RelRot);
        // Tracked velocity is sensed in play space; the item lives in world space.
        h.Vel = _rig.TrackingToWorld(Quaternion.identity) * c.Velocity * VRRig.WorldScaleNow;
        h.LastPos = pos; h.HadLast = true;

        // Releasing over the shoulder means "into the backpack".
        if (!grip)
        {
            Release(h, OverShoulder(c), h.Vel);
        }
    }

    /// <summary>Where to look for something to grab: a sphere of this radius at the palm.</summary>
    const float Reach = Settings.GrabReach;
    /// <summary>How far the hand must move with grip held to trigger a prompt.</summary>
    const float PullTrigger = Settings.PullDistance;

    static bool CanGrab(Hand h, VRSession.Controller c)
    {
        // Aiming over the shoulder is backpack intent; never grab behind you.
        if (OverShoulder(c)) return false;

        // The right hand cannot grab while the game has something in the active hand.
        if (h.Role == ETrackedControllerRole.RightHand)
        {
            try
            {
                var inv = LocalPlayer.Inventory;
                // A failed inventory lookup is treated as an empty hand.
                if (inv != null && inv.RightHandItem != null) return false;
            }
            catch { }
            return true;
        }

        // The left hand cannot grab while it supports a weapon or is near its foregrip.
        if (GunAim.Supporting || GunAim.NearForegrip) return false;

        // Nor while it is busy with a manual reload.
        return !ManualReload.LeftBusy;
    }

    static PickUp Nearest(Vector3 pos)
    {
        // Triggers are included here, so pickups whose only collider is a trigger can still be
        // found.
        var hits = Physics.OverlapSphere(pos, Reach, ~0, QueryTriggerInteraction.Collide);
        int count = hits == null ? 0 : hits.Length;
        PickUp best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            var col = hits[i];
            if (col == null) continue;
            var p = col.GetComponentInParent<PickUp>();
            if (p == null || p.Used || p == _l.Held || p == _r.Held) continue;
            try { if (p.IsBeingDestroyed()) continue; } catch { }
            // Measured to the collider's surface rather than the item's origin, and 0 when the
            // palm is inside it.
            float d = Vector3.Distance(col.ClosestPoint(pos), pos);
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    /// <summary>The nearest non-kinematic jointed body or door in reach that is not an
    /// item and not part of the player.</summary>
    static Rigidbody NearestSwing(Vector3 pos, out Vector3 touch)
    {
        touch = pos;
        Rigidbody best = null;
        float bestDist = Reach;
        // Triggers are ignored for doors, unlike in Nearest.
        foreach (Collider col in Physics.OverlapSphere(pos, Reach, ~0, QueryTriggerInteraction.Ignore))
        {
            Rigidbody rb = col != null ? col.attachedRigidbody : null;
            if (rb == null || rb.isKinematic) continue;
            if (col.GetComponentInParent<PickUp>() != null) continue;
            if (rb.transform.root.name == "LocalPlayer") continue;
            if (rb.GetComponent<Joint>() == null && rb.GetComponentInParent<Construction.DoorStructure>() == null) continue;
            Vector3 point = col.ClosestPoint(pos);
            float d = Vector3.Distance(point, pos);
            if (d < bestDist) { bestDist = d; best = rb; touch = point; }
        }
        return best;
    }

    /// <summary>The nearest active prompt within 35 cm that is not on an item.</summary>
    static string NearestInteraction(Vector3 pos)
    {
        string best = null;
        float bestDist = Settings.InteractReach;
        try
        {
            var prompts = LinkUiElement.LinkUiElements;
            if (prompts == null) return null;
            for (int i = 0; i < prompts.Count; i++)
            {
                var e = prompts[i];
                if (e == null || !e.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(e.transform.position, pos);
                if (d >= bestDist || e.GetComponentInParent<PickUp>() != null) continue;
                string name = InteractionName(e.transform);
                // A filtered prompt does not lower bestDist, so a farther allowed prompt can still
                // win.
                if (!AllowAllPrompts && _notPullable.IsMatch(name)) continue;
                bestDist = d;
                best = name;
            }
        }
        catch (Exception e) { VRLog.Error("Interaction search: " + e.Message); }
        return best;
    }

    static string InteractionName(Transform t)
    {
        Transform top = t;
        // Climbs at most three parents, so a deep prompt is named after its great-grandparent.
        for (int i = 0; i < 3 && top.parent != null; i++) top = top.parent;
        return top.name + "/" + t.name;
    }

    /// <summary>The prompts within a radius, for the diagnosis dump.</summary>
    public static string ListInteractions(Vector3 pos, float radius)
    {
        var sb = new StringBuilder();
        int count = 0;
        var prompts = LinkUiElement.LinkUiElements;
        for (int i = 0; prompts != null && i < prompts.Count; i++)
        {
            var e = prompts[i];
            if (e == null || !e.gameObject.activeInHierarchy) continue;
            float d = Vector3.Distance(e.transform.position, pos);
            if (d > radius) continue;
            bool item = e.GetComponentInParent<PickUp>() != null;
            // Lists at most 25 prompts, but the count covers all of them.
            if (count++ < 25)
                sb.Append($"\n   {InteractionName(e.transform)} d={d:0.00} active={e.IsActive} item={item} at={e.transform.position}");
        }
        return $"{count} prompts within {radius} m" + sb;
    }

    static void Grab(Hand h, PickUp p, Vector3 pos, Quaternion rot)
    {
        h.Held = p;
        Transform t = p.transform;
        // Cap the offset so the item sits in the hand rather than where it was touched.
        Vector3 rel = t.position - pos;
        // Clamps the offset to 5 cm in the same direction; an item touched 0.2 m away is pulled to
        // 0.05 m.
        if (rel.magnitude > 0.05f) rel = rel.normalized * 0.05f;
        h.RelPos = Quaternion.Inverse(rot) * rel;
        h.RelRot = Quaternion.Inverse(rot) * t.rotation;

        h.Body = p.GetComponent<Rigidbody>();
        // Kinematic while held, so physics does not fight the pose set each frame.
        if (h.Body != null) h.Body.isKinematic = true;

        // Held items must not shove the player or collide with things in passing.
        h.Disabled.Clear();
        foreach (var c in p.GetComponentsInChildren<Collider>(false))
        {
            // Only solid colliders that were on are turned off, and they are recorded so Release
            // restores exactly these.
            if (c != null && c.enabled && !c.isTrigger) { c.enabled = false; h.Disabled.Add(c); }
        }

        h.HadLast = false;
        h.Vel = Vector3.zero;
        Grabbed++; LastEvent = "grabbed " + Name(p);
        Buzz(h.Role, 1500);
    }

    static void Release(Hand h, bool intoBackpack, Vector3 velocity)
    {
        var p = h.Held;
        // Cleared first, so every early return below still leaves the hand empty.
        h.Held = null;
        if (p == null || p.gameObject == null) return;

        foreach (var c in h.Disabled) if (c != null) c.enabled = true;
        h.Disabled.Clear();

        // If the backpack refuses the item, it falls through to a normal drop.
        if (intoBackpack && TryCollect(p, h.Role)) return;

        var rb = h.Body;
        if (rb != null)
        {
            // Track which colliders get turned on here, so Settle turns off only those.
            var fall = new Falling { Pickup = p, Body = rb, Since = Time.time };
            // This includes inactive children. Each solid collider that is off gets turned on and
            // recorded, so Settle later turns off only these.
            foreach (var c in p.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger && !c.enabled) { c.enabled = true; fall.Enabled.Add(c); }
            rb.isKinematic = false;
            rb.useGravity = true;
            rb.velocity = velocity;
            rb.WakeUp();
            _falling.Add(fall);
        }
        // This is null when the released item has no rigidbody.
        LastReleased = rb;
        LastReleaseSpeed = velocity.magnitude;
        Dropped++;
        // The 1.5 m/s threshold only chooses the wording of the event.
        LastEvent = (velocity.magnitude > 1.5f ? "threw " : "dropped ") + Name(p);
    }

    /// <summary>Stash it in the backpack through the game's own PickUp.Collect().</summary>
    static bool TryCollect(PickUp p, ETrackedControllerRole role)
    {
        // Refuse past the item's stack limit up front, and with a buzz - the game's own
        // Collect() refuses silently.
        try
        {
            var d = p.GetItemData();
            var inv = LocalPlayer.Inventory;
            // A MaxAmount of 0 or less skips the stack-limit check.
            if (d != null && inv != null && d.MaxAmount > 0
                && inv.AmountOf(d.Id, false, false) >= d.MaxAmount)
            {
                Buzz(role, 300);
                LastEvent = "backpack full of " + d.Name;
                return false;
            }
            p.Collect();
            Collected++; LastEvent = "into backpack: " + Name(p);
            Buzz(role, 3000);
            return true;
        }
        catch (Exception e) { VRLog.Error("Pickup failed: " + e.Message); return false; }
    }


    static bool OverShoulder(VRSession.Controller c)
    {
        if (!c.PoseValid || !_vr.HeadValid) return false;
        // The offset from the head is turned by -CenterYaw, so z is forward of the body rather
        // than of the play space.
        Vector3 local = Quaternion.Euler(0f, -_rig.CenterYaw, 0f) * (c.Position - _vr.HeadPosition);
        // Behind the head and no more than 35 cm below it. A hand 0.1 m behind and 0.2 m below
        // counts.
        return local.z < Settings.BackpackBehind && local.y > Settings.BackpackBelow;
    }

    static string Name(PickUp p)
    {
        try { ItemData d = p.GetItemData(); return d != null ? d.Name : p.name; }
        catch { return "item"; }
    }

    static void Buzz(ETrackedControllerRole role, ushort us) { try { _vr.Haptic(role, us); } catch { } }

    /// <summary>Why an item will or will not be grabbed, for the diagnosis dump.</summary>
    public static string Probe(bool left)
    {
        Hand h = left ? _l : _r;
        var sb = new StringBuilder();
        // Records the last stage reached, so a failure names where it happened.
        string step = "start";
        try
        {
            step = "controller";
            var c = _vr.GetController(h.Role);
            Vector3 pos = _rig.TrackingToWorld(c.Position);
            sb.Append($"pose={c.PoseValid} grip={c.Pressed(EVRButtonId.k_EButton_Grip)} cursor={UnityEngine.Cursor.visible} hasFrame={_rig.HasFrame} inv={UiPanel.InventoryOpen} hand={pos}");

            step = "overlap";
            var hits = Physics.OverlapSphere(pos, Reach, ~0, QueryTriggerInteraction.Collide);
            int hitCount = hits == null ? 0 : hits.Length;
            sb.Append($" hits={hitCount}:");
            for (int k = 0; k < hitCount && k < 6; k++)
            {
                step = "hit " + k;
                var hit = hits[k];
                sb.Append($" {hit.name}(L{hit.gameObject.layer}{(hit.isTrigger ? ",T" : "")}{(hit.GetComponentInParent<PickUp>() != null ? ",pickup" : "")})");
            }

            step = "shoulder";
            sb.Append($" overShoulder={OverShoulder(c)}");
            step = "canGrab";
            sb.Append($" canGrab={CanGrab(h, c)}");
            step = "nearest";
            var nearest = Nearest(pos);
            sb.Append($" nearest={(nearest != null ? nearest.name : "-")}");
        }
        catch (Exception e) { sb.Append($" FAILED at {step}: {e.GetType().Name} {e.Message}"); }
        return "probe " + (left ? "L" : "R") + ": " + sb;
    }

    public static string Describe() =>
        $"grab: left={(_l.Held != null ? Name(_l.Held) : "-")} right={(_r.Held != null ? Name(_r.Held) : "-")} " +
        $"grabbed={Grabbed} collected={Collected} dropped={Dropped} pulls={Interactions} doors={Swings} lifts={Lifts} " +
        $"heavyDrops={HeavyDrops} heavyThrows={HeavyThrows} carrying={CarriedHeavy}x{CarriedCount} last='{LastEvent}' mode={(Settings.PickupHold ? "Hold" : "Bag")} " +
        $"carryDrift={LastCarryError:0.000}m releaseSpeed={LastReleaseSpeed:0.0} inFlight={_falling.Count} landed={Landed}" +
        (LastReleased != null ? $" released: kinematic={LastReleased.isKinematic} gravity={LastReleased.useGravity} sleeping={LastReleased.IsSleeping()} vel={LastReleased.velocity.magnitude:0.0} " +
                                $"constraints={LastReleased.constraints} y={LastReleased.position.y:0.00}" : "");
}
