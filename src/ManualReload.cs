using System;
using System.Collections.Generic;
using HarmonyLib;
using Sons.Inventory;
using Sons.Weapon;
using TheForest.Utils;
using UnityEngine;
using Valve.VR;

namespace SonsVR;

// Physical reloading of held ranged weapons. With this on, the game's own reload is blocked
// and you do it with the hands: take a magazine or a round from the backpack at the hip and
// put it into the gun, rack the slide, pump the tube, work the bolt or cock the crossbow.
// State lives entirely mod-side (per-gun dictionary keyed by the weapon item id).
internal static partial class ManualReload
{
    private static VRSession _vr;
    private static VRRig _rig;

    public static bool Enabled => Settings.ManualReload && SonsVRMod.VRActive;

    private enum Kind { None, Magazine, Cylinder, Tube, Bolt, Crossbow, Bow, Sling }

    // What's in the left hand.
    private enum LeftHolding { Nothing, Magazine, Round }
    private static LeftHolding _holding = LeftHolding.Nothing;
    private static GameObject _magVisual;   // the mag copy held in the left hand

    private class GunState
    {
        public bool Chambered;  // a round is in the chamber, ready to fire
        public bool Open;       // cylinder out / bolt open for loading
        public bool Initialised;
        public bool MagIn = true;   // magazine in the gun (pistols)
    }
    /// <summary>
    /// Keyed by weapon item id, so two guns with the same id share one state.
    /// </summary>
    private static readonly Dictionary<int, GunState> _states = new Dictionary<int, GunState>();

    private static bool _lGripPrev, _rBPrev;
    private static bool _working;
    private static float _workStart, _workMin, _workMax;
    private static bool _workPulled;
    public static bool Internal; // set while we replay the game's own reload
    private static Kind _workKind;

    private static Vector3 _dbgLeft;
    private static float _dbgInsert;
    private static int _dbgFrame;

    /// <summary>
    /// Holding an item or working a slide, bolt or crossbow keeps the left hand off the gun.
    /// </summary>
    public static bool LeftBusy => Enabled &&
                                   (_holding != LeftHolding.Nothing ||
                                    // A tube pump is worked by the left hand while it keeps
                                    // supporting the gun, so it doesn't count as busy.
                                    (_working && _workKind != Kind.Tube));

    public static bool UsesRightB { get; private set; }
    // Whether the held gun is one this class handles.
    public static bool HandlesHeld { get; private set; }

    public static void Init(VRSession vr, VRRig rig)
    {
        _vr = vr;
        _rig = rig;
        try
        {
            var harmony = new Harmony("sonsvr.reload");
            // FireWeapon is the gate: a gun that isn't ready doesn't shoot.
	        var fire = AccessTools.Method(typeof(RangedWeaponController), nameof(RangedWeaponController.FireWeapon));
            // Without FireWeapon found, nothing gates firing.
            if (fire != null)
                harmony.Patch(fire, prefix: new HarmonyMethod(typeof(ManualReload), nameof(FirePrefix)));

            // The game's own reload is blocked for the kinds handled here.
            int n = 0;
            foreach (var name in new[] { nameof(RangedWeaponController.Reload),
                                         nameof(RangedWeaponController.OnReloadAction) })
            {
                var method = AccessTools.Method(typeof(RangedWeaponController), name);
                // A method that isn't found is skipped; n counts the hooks installed.
                if (method == null) continue;
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(ManualReload), nameof(GameReloadPrefix)));
                n++;
            }
            VRLog.Msg($"Manual reload hooks installed (fire={fire != null}, reload={n}).");
        }
        catch (Exception e) { VRLog.Error("Manual reload hooks failed: " + e.Message); }
    }

    // Which gear the weapon you're holding uses.
    private static Kind KindOf(RangedWeapon w)
    {
        if (w == null) return Kind.None;
        int id;
        // A failed id read is treated as unsupported.
        try { id = w._weaponItemId; }
        catch { return Kind.None; }
        return id switch
        {
            355 => Kind.Magazine,
            386 => Kind.Cylinder,
            358 => Kind.Tube,
            361 => Kind.Bolt,
            365 => Settings.CrossbowManual ? Kind.Crossbow : Kind.None,
            360 or 443 => Settings.BowMode == "Nock and draw" ? Kind.Bow : Kind.None,
            459 => Settings.SlingMode == "Rocks from pouch" ? Kind.Sling : Kind.None,
            _ => Kind.None,
        };
    }

    // State is per gun type, keyed by its weapon item id; a new one starts chambered if the
    // gun has rounds in it.
    private static GunState StateOf(RangedWeapon w)
    {
        int id = w._weaponItemId;
        if (!_states.TryGetValue(id, out var s))
            _states[id] = s = new GunState();
        // Ammo is read only on first use; later shots and racks set Chambered.
        if (!s.Initialised)
        {
            s.Initialised = true;
            var ammo = w.GetAmmo();
            s.Chambered = ammo != null && ammo.GetRemainingAmmo() > 0;
        }
        return s;
    }

    private static int _pendingShotGun = -1; // the gun a magazine shot came from, settled in SettleShot

    public static void OnShot(RangedWeapon w)
    {
        if (!Enabled) return;
        var kind = KindOf(w);
        if (kind == Kind.None) return;
        var s = StateOf(w);
        switch (kind)
        {
            // Pistols settle from the remaining count; the other three wait for the hand.
            case Kind.Magazine: _pendingShotGun = w._weaponItemId; break; // settled on the next Update
            case Kind.Tube: case Kind.Bolt: case Kind.Crossbow: s.Chambered = false; break; // pump/bolt/cock are the hand's
        }
    }

    private static void SettleShot(RangedWeapon w, GunState s, RangedWeapon.Ammo ammo)
    {
        // The shot is settled a frame later, not inside OnShot, so the count read here is the one
        // after the shot; if 0 rounds remain, Chambered goes false and the slide reads as locked
        // back.
        if (_pendingShotGun != w._weaponItemId) return;
        // -1 marks no shot pending, so each shot settles once.
        _pendingShotGun = -1;
        s.Chambered = ammo != null && ammo.GetRemainingAmmo() > 0;
        if (!s.Chambered) LastEvent = "empty - slide locked back";
    }

    public static void Update()
    {
        UsesRightB = false;
        var w = Enabled ? GunAim.Held : null;
        var weapon = w != null ? w.GetRangedWeapon() : null;
        var kind = KindOf(weapon);
        HandlesHeld = kind != Kind.None;

        var L = _vr.GetController(ETrackedControllerRole.LeftHand);
        var R = _vr.GetController(ETrackedControllerRole.RightHand);
        bool lGrip = L.PoseValid && L.Pressed(EVRButtonId.k_EButton_Grip);
        bool rB = R.PoseValid && R.Pressed(EVRButtonId.k_EButton_ApplicationMenu);
        // Edges hold only on the frame the button changes state.
        bool lDown = lGrip && !_lGripPrev, lUp = !lGrip && _lGripPrev, rDown = rB && !_rBPrev;
        // Stored after the edges are computed, so they compare with the previous frame.
        _lGripPrev = lGrip; _rBPrev = rB;

        // Bows and slings aren't worked here, and nothing is while the menu cursor is up.
        if (kind == Kind.None || kind == Kind.Bow || kind == Kind.Sling || SonsVRMod.MenuCursor)
        { DropHeld(); _working = false; return; }

        // Weapon is non-null here, since KindOf gives None for null.
        var s = StateOf(weapon);
        var ammo = weapon.GetAmmo();
        // Settled before anything below reads Chambered this frame.
        SettleShot(weapon, s, ammo);
        var lp = _rig.TrackingToWorld(L.Position);
        _dbgLeft = lp;
        var ip = InsertPoint(kind, weapon, s);
        // -1 means no insert point this frame.
        _dbgInsert = ip.HasValue ? Vector3.Distance(lp, ip.Value) : -1f;
        _dbgFrame = Time.frameCount;
        var barrel = GunAim.Barrel(weapon);
        var dir = barrel != null ? barrel.forward : weapon.transform.forward;
        // Tells other code right B is taken this frame.
        UsesRightB = kind == Kind.Magazine || kind == Kind.Cylinder;

        // Pistol: right B drops the mag out.
        if (rDown && kind == Kind.Magazine && s.MagIn) EjectMagazine(weapon, s, ammo);
        // Revolver: right B flips the cylinder.
        else if (rDown && kind == Kind.Cylinder)
        {
            s.Open = !s.Open;
            Buzz(ETrackedControllerRole.RightHand, 2500);
            LastEvent = s.Open ? "cylinder open" : "cylinder closed";
        }

        // Grab out of the backpack: near the hip.
        if (lDown && _holding == LeftHolding.Nothing && AtHip(lp))
        {
            // Gives 0 for null ammo or a failed lookup, which buzzes "no ammo". A pistol whose
            // magazine is still in takes nothing.
            int possessions = AmmoInBackpack(ammo);
            if (possessions <= 0)
            {
                Buzz(ETrackedControllerRole.LeftHand, 400);
                LastEvent = "no ammo in backpack";
            }
            else if (kind == Kind.Magazine && !s.MagIn)
            {
                _holding = LeftHolding.Magazine;
                ShowMagInHand(weapon.transform);
                Buzz(ETrackedControllerRole.LeftHand, 1500);
                LastEvent = "took a magazine";
            }
            else if (kind != Kind.Magazine)
            {
                _holding = LeftHolding.Round;
                Buzz(ETrackedControllerRole.LeftHand, 1000);
                LastEvent = "took a round";
            }
        }

        if (_holding != LeftHolding.Nothing)
        {
            // Rounds leave the backpack only in TakeRounds, so dropping a held item costs nothing.
            if (!lGrip) { DropHeld(); LastEvent = "dropped it"; }
            else if (InsertPoint(kind, weapon, s) is { } at && Vector3.Distance(lp, at) < Settings.InsertReach)
                Insert(kind, weapon, s, ammo);
        }

        WorkAction(kind, weapon, s, ammo, lp, dir, lGrip, lDown, lUp);

        // The clip is hidden only for a magazine gun whose magazine is out.
        ShowMagazine(weapon.transform, s.MagIn || kind != Kind.Magazine);
    }

    private static void WorkAction(Kind k, RangedWeapon w, GunState s, RangedWeapon.Ammo ammo,
                                   Vector3 lp,
                                   Vector3 dir, bool lGrip, bool lDown, bool lUp)
    {
        // Holding a round or magazine cancels any rack in progress.
        if (_holding != LeftHolding.Nothing) { _working = false; return; } // hands are full
        var moving = k == Kind.Magazine ? FindPart(w.transform, "Slide")
                   : k == Kind.Bolt ? FindPart(w.transform, "RifleBolt")
                   : k == Kind.Crossbow ? GunAim.Barrel(w) : null;   // the whole body, not the (invisible) string
        // Signed distance of the left hand from the gun origin along the barrel; pulling toward
        // the body lowers it. Example: grabbed at 0.30, pulled to 0.26, up is 0.04, enough for a
        // pistol slide (0.035) but not the rest (0.05).
        var amount = Vector3.Dot(lp - w.transform.position, dir);
        // A pump is grabbed where the left hand supports the gun; the slide, bolt or crossbow
        // where the part is.
        if (!_working && lDown && (k == Kind.Tube
            ? GunAim.Supporting || GunAim.NearForegrip
            : moving != null && Vector3.Distance(lp, moving.position) < 0.10f))
        {
            _working = true;
            _workKind = k;
            _workMax = _workMin = _workStart = amount;
            _workPulled = false;
            // An open bolt is already pulled back: only the forward push from here is left.
            if (k == Kind.Bolt && s.Open) _workPulled = true;
        }
        if (!_working) return;
        // On release a bolt still runs the checks below this frame; the other kinds stop at once.
        if (!lGrip || lUp)
        {
            _working = false;
            if (k != Kind.Bolt) return;
        }
        // `amount` drops as the hand comes back toward the body.
        _workMin = Mathf.Min(_workMin, amount);
        // Measured to the furthest point back since the grab, so a wobble forward doesn't undo the
        // pull.
        float up = _workStart - _workMin;
        // The pull must be long enough that a hand just holding the gun doesn't count as a rack.
        float bigRack = k == Kind.Magazine ? 0.035f : 0.05f;
        if (!_workPulled && up >= bigRack)
        {
            _workPulled = true;
            Buzz(ETrackedControllerRole.LeftHand, 2500);
            if (k == Kind.Magazine)
            {
                s.Chambered = ammo != null && ammo.GetRemainingAmmo() > 0;
                LastEvent = s.Chambered ? "slide racked, chambered" : "slide racked, empty";
            }
            else if (k == Kind.Bolt)
            {
                s.Open = true; s.Chambered = false;
                LastEvent = "bolt open";
            }
            else
            {
                // The crossbow cocks on the pull alone and stops working there.
                if (k == Kind.Crossbow) // all the way back is the string catching: cocked
                {
                    s.Chambered = true; LastEvent = "crossbow cocked"; _working = false; return;
                }
                LastEvent = "pump back";
            }
        }
        // Pump and bolt need the forward return; the pistol slide is done on the pull alone.
        // Example: pulled to a minimum of 0.24, forward needs 0.05 * 0.8 = 0.04, so it chambers
        // once amount reaches 0.28.
        if (_workPulled && k != Kind.Magazine && amount >= _workMin + bigRack * 0.8f)
        {
            // Pump/bolt: chambered once the hand comes back forward by most of the pull.
            Buzz(ETrackedControllerRole.LeftHand, 2500);
            s.Chambered = ammo != null && ammo.GetRemainingAmmo() > 0;
            if (k == Kind.Bolt) s.Open = false;
            LastEvent = (k == Kind.Bolt ? "bolt closed" : "pumped") +
                        (s.Chambered ? ", chambered" : ", empty");
            // Rebased here so the next cycle is measured from this point.
            _workPulled = false; _workStart = _workMin = amount;
            // A bolt keeps working only while the grip is held.
            if (k == Kind.Bolt) _working = lGrip;
        }
        // Ends the bolt's pass on the release frame.
        if (!lGrip) _working = false;
    }

    // World position a held item must reach to go in, or null if nothing can go here.
    private static Vector3? InsertPoint(Kind k, RangedWeapon w, GunState s)
    {
        var t = w.transform;
        var barrel = GunAim.Barrel(w);
        switch (k)
        {
            case Kind.Magazine:
            {
                var clip = FindPart(t, "Clip");
                // Falls back to the gun origin when there is no "Clip" part.
                return clip != null ? clip.position : t.position;
            }
            case Kind.Cylinder:
            {
                // Nothing goes in while the cylinder is shut.
                if (!s.Open) return null;
                var cylinder = FindPart(t, "Cylinder");
                if (cylinder != null) return cylinder.position;
                // Without a "Cylinder" part, 12 cm behind the barrel point along its axis.
                return barrel != null ? barrel.position - barrel.forward * 0.12f : t.position;
            }
            case Kind.Tube:
                // Midway between the two hands, 4 cm below along the barrel's up.
                return Vector3.Lerp(GunAim.RightHandPos, GunAim.LeftGripPos, 0.5f)
                       - (barrel != null ? barrel.up : Vector3.up) * 0.04f;
            case Kind.Bolt:
            {
                if (!s.Open) return null;
                var bolt = FindPart(t, "RifleBolt");
                return bolt != null ? bolt.position : t.position;
            }
            case Kind.Crossbow:
                // A crossbow takes a bolt only when cocked and empty.
                if (!s.Chambered || LoadedAmmo(w) != 0 || barrel == null) return null;
                return barrel.position;
            default:
                return null;
        }
    }

    private static void Insert(Kind k, RangedWeapon w, GunState s, RangedWeapon.Ammo ammo)
    {
        if (ammo == null) return;
        if (k == Kind.Magazine)
        {
            // The magazine fills up to its free space; Chambered is untouched, so an empty chamber
            // still needs a rack.
            int got = TakeRounds(ammo, ammo.GetRemainingSpace());
            s.MagIn = true;
            DropHeld();
            Buzz(ETrackedControllerRole.LeftHand, 3500);
            Buzz(ETrackedControllerRole.RightHand, 3500);
            LastEvent = $"magazine in (+{got}, {ammo.GetRemainingAmmo()}/{ammo.GetCapacity()})" +
                        (s.Chambered ? "" : " - rack the slide");
            return;
        }
        // When full, the held round is dropped and nothing leaves the backpack.
        if (ammo.GetRemainingSpace() <= 0)
        {
            Buzz(ETrackedControllerRole.LeftHand, 300);
            LastEvent = "full";
            DropHeld();
            return;
        }
        int n = TakeRounds(ammo, 1);
        DropHeld();
        Buzz(ETrackedControllerRole.LeftHand, 2000);
        LastEvent = $"loaded a round (+{n}, {ammo.GetRemainingAmmo()}/{ammo.GetCapacity()})";
    }

    // The rounds in the magazine go back to the backpack; a chambered one stays in the gun.
    private static void EjectMagazine(RangedWeapon w, GunState s, RangedWeapon.Ammo ammo)
    {
        s.MagIn = false;
        int back = 0;
        if (ammo != null)
        {
            int chambered = s.Chambered ? 1 : 0;
            // A chambered round stays in the gun. Example: 8 loaded with one chambered sends 7
            // back.
            back = Mathf.Max(0, ammo.GetRemainingAmmo() - chambered);
            if (back > 0)
            {
                ammo.Remove(back);
                try { LocalPlayer.Inventory.AddItem(ammo.GetItemType(), back, true, false, null); }
                catch { }
            }
        }
        Buzz(ETrackedControllerRole.RightHand, 2500);
        LastEvent = $"magazine out ({back} rounds back to backpack)";
    }

    // Moves up to n rounds from the backpack into the gun; returns how many went in.
    private static int TakeRounds(RangedWeapon.Ammo ammo, int n)
    {
        // Capped by the request, the backpack and the free space. Example: asking 12 with 5 in the
        // backpack and 9 free gives 5.
        n = Mathf.Min(n, AmmoInBackpack(ammo), ammo.GetRemainingSpace());
        if (n <= 0) return 0;
        try
        {
            // The backpack is debited first and the gun is filled only if that succeeds, so a
            // failed removal adds nothing.
            if (!LocalPlayer.Inventory.RemoveItem(ammo.GetItemType(), n, false, false, false, null, true))
                return 0;
            ammo.AddAmmo(n);
            return n;
        }
        catch (Exception e)
        {
            VRLog.Error("Taking rounds failed: " + e.Message);
            return 0;
        }
    }

    private static int LoadedAmmo(RangedWeapon w)
    {
        try
        {
            var ammo = w.GetAmmo();
            return ammo != null ? ammo.GetRemainingAmmo() : 0;
        }
        catch { return 0; }
    }

    public static bool AtHipPublic(Vector3 handWorld) => AtHip(handWorld);

    public static int AmmoInBackpackPublic(RangedWeapon.Ammo ammo) => AmmoInBackpack(ammo);

    public static int LoadOne(RangedWeapon w)
    {
        var ammo = w.GetAmmo();
        return ammo != null ? TakeRounds(ammo, 1) : 0;
    }

    private static int AmmoInBackpack(RangedWeapon.Ammo ammo)
    {
        try { return ammo == null ? 0 : LocalPlayer.Inventory.AmountOf(ammo.GetItemType(), false, false); }
        catch { return 0; }
    }

    // Well below the head and close to it horizontally.
    private static bool AtHip(Vector3 handWorld)
    {
        // Head world position from the body pose.
        var head = _rig.BodyPosition + _rig.BodyRotation * _rig.HeadLocalPosition;
        var d = handWorld - head;
        float below = -d.y;
        var flat = new Vector3(d.x, 0f, d.z);
        // Example: a hand 0.6 m below the head and 0.2 m off to the side counts; 0.4 m below does
        // not.
        return below > Settings.HipBelowHead && flat.magnitude < Settings.HipRadius;
    }

    private static void ShowMagazine(Transform gun, bool show)
    {
        // Renderers are touched only when the gun instance or the wanted state changes.
        if (_clipShownOwner == gun.Pointer && _clipShownState == show) return;
        var clip = FindPart(gun, "Clip");
        _clipShownOwner = gun.Pointer;
        _clipShownState = show;
        if (clip == null) return;
        foreach (var r in clip.GetComponentsInChildren<Renderer>(true))
            if (r != null && r.enabled != show) r.enabled = show;
    }

    private static void ShowMagInHand(Transform gun)
    {
        DestroyMagVisual();
        var clip = FindPart(gun, "Clip");
        var hand = LeftHandBone();
        if (clip == null || hand == null) return;
        // Parented to the hand bone with a local offset; the gun's own clip is not moved.
        _magVisual = UnityEngine.Object.Instantiate(clip.gameObject, hand, false);
        _magVisual.name = "SonsVR_HeldMagazine";
        _magVisual.transform.localPosition = new Vector3(0f, 0.03f, 0.06f);
        _magVisual.transform.localRotation = Quaternion.identity;
        // The copy comes from the gun's clip, whose renderers ShowMagazine has hidden while the
        // magazine is out, so they are switched back on.
        foreach (var r in _magVisual.GetComponentsInChildren<Renderer>(true))
            r.enabled = true;
    }

    private static void DropHeld()
    {
        _holding = LeftHolding.Nothing;
        DestroyMagVisual();
    }

    private static void DestroyMagVisual()
    {
        if (_magVisual != null)
        {
            UnityEngine.Object.Destroy(_magVisual);
            _magVisual = null;
        }
    }

    private static Transform LeftHandBone()
    {
        // The first match is cached; the search includes inactive objects.
        if (_leftHand != null) return _leftHand;
        var root = Player.Root;
        if (root == null) return null;
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == "LeftHand") return _leftHand = t;
        return null;
    }

    private static void Buzz(ETrackedControllerRole role, ushort us)
    {
        try { _vr?.Haptic(role, us); }
        catch { }
    }

    // "why nothing happens": everything the manual-reload interaction depends on,
    // live — the hand's distance to the insert point is the part that fails quietly otherwise
    public static string Describe()
    {
        var hw = GunAim.Held; var weapon = hw != null ? hw.GetRangedWeapon() : null; var kind = KindOf(weapon);
        if (kind == Kind.None)
            return $"manual reload: no supported gun (enabled={Enabled})";
        var s = StateOf(weapon); var ammo = weapon.GetAmmo();
        var ip = InsertPoint(kind, weapon, s);
        string insertBody = ip is { } q ? GunAim.Fmt(Quaternion.Inverse(_rig.BodyRotation) * (q - _rig.BodyPosition)) : "-";
        string upd = ip is null ? "" : $" [update f{_dbgFrame}: left(body)={GunAim.Fmt(Quaternion.Inverse(_rig.BodyRotation) * (_dbgLeft - _rig.BodyPosition))} distToInsert={_dbgInsert:0.000}; now(f{Time.frameCount}) insert(body)={insertBody}]";
        string rest = $" manual reload: {kind} ammo={ammo?.GetRemainingAmmo()}/{ammo?.GetCapacity()} backpack={AmmoInBackpack(ammo)} magIn={s.MagIn} ";
        return upd + rest + $"chambered={s.Chambered} open={s.Open} holding={_holding} working={_working} insertPoint(body)={insertBody} last='{LastEvent}'";
    }

    // World position of a named part of the held gun, or null.
    public static Vector3? PartPosition(string what)
    {
        var hw = GunAim.Held;
        var weapon = hw != null ? hw.GetRangedWeapon() : null;
        var kind = KindOf(weapon);
        if (kind == Kind.None) return null;
        var s = StateOf(weapon);
        switch (what)
        {
            case "insert":
                return InsertPoint(kind, weapon, s);
            case "slide":
                return FindPart(weapon.transform, "Slide") is { } slide ? slide.position : null;
            case "bolt":
                return FindPart(weapon.transform, "RifleBolt") is { } bolt ? bolt.position : null;
            case "string":
                return GunAim.Barrel(weapon) is { } barrel ? barrel.position : null;
            case "hip":
                // A marker point only; AtHip tests a region and doesn't use this offset.
                return _rig.BodyPosition + _rig.BodyRotation *
                       (_rig.HeadLocalPosition + new Vector3(-0.15f, -0.55f, 0.05f));
            default:
                return null;
        }
    }

    // The last thing that happened, for Describe.
    public static string LastEvent = "";

    private static readonly Dictionary<nint, bool> _clipShown = new Dictionary<nint, bool>();
    private static bool _clipShownState = true;
    private static nint _clipShownOwner;          // instance address of the gun the clip state belongs to
    private static Transform _leftHand;           // the anim's "LeftHand" bone
    private static readonly Dictionary<string, Transform> _parts = new Dictionary<string, Transform>();
    private static nint _partsOwner;              // instance address of the gun the cache belongs to

    // The gun's child transform with that name, or null; cached per gun.
    private static Transform FindPart(Transform gun, string name)
    {
        if (_partsOwner != gun.Pointer) { _parts.Clear(); _partsOwner = gun.Pointer; }
        if (_parts.TryGetValue(name, out var part) && part != null) return part;
        foreach (var t in gun.GetComponentsInChildren<Transform>(true))
            if (t.name == name) { part = t; break; }
        _parts[name] = part;
        return part;
    }

    private static bool FirePrefix(RangedWeaponController __instance)
    {
        // Only the held gun is gated; any other controller fires as the game decides.
        if (!Enabled || __instance == null || __instance != GunAim.Held) return true;
        var weapon = __instance.GetRangedWeapon();
        var kind = KindOf(weapon);
        if (kind == Kind.None) return true; // stock guns shoot from their own rounds
        var s = StateOf(weapon);
        bool ok = kind switch
        {
            Kind.Magazine => s.Chambered,           // round in the chamber
            Kind.Cylinder => !s.Open,               // cylinder shut
            Kind.Tube => s.Chambered,               // pumped
            Kind.Bolt => s.Chambered && !s.Open,    // round loaded, bolt shut
            Kind.Crossbow => s.Chambered && LoadedAmmo(weapon) > 0, // string back, bolt on
            Kind.Bow or Kind.Sling => LoadedAmmo(weapon) > 0,       // nocked / rock on the string
            _ => true,
        };
        // Returning false skips FireWeapon, so the trigger only clicks.
        if (!ok) { Buzz(ETrackedControllerRole.RightHand, 600); LastEvent = "click (not ready)"; }
        return ok;
    }

    private static bool GameReloadPrefix(RangedWeaponController __instance)
        => Internal || !Enabled || __instance == null
           || KindOf(__instance.GetRangedWeapon()) == Kind.None;
}
