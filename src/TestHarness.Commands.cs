/*
 * Turns one text command line into space-separated words and dispatches on the first word to a
 * large set of test actions. These include placing simulated VR hands, pressing simulated buttons,
 * reporting on game objects, physics, crafting, building, weapons, UI and cameras, and changing
 * harness or mod switches. Every case returns a status string, and many convert positions between
 * world space, the player's body frame and tracking space through _rig. Some commands rely on
 * lists filled by earlier ones: reachitem and aimitem read _items from listitems, tocreature and
 * health read _actors from actors, and components reads _trees. Timed effects such as press, spin,
 * sweep, swing, headturn, glide and repeat only store end times on the unscaled clock here.
 */
using System;
using System.Linq;
using UnityEngine;

namespace SonsVR
{
    internal static partial class TestHarness
    {
        /// <summary>
        /// Every branch ends in a return, and an unrecognised command word falls through to the
        /// ERROR reply at the end. Arguments read through NumArg may be left out and take their
        /// defaults. Words read straight from args, such as names, the hand letter or on/off, must
        /// be present.
        /// </summary>
        private static string Run(string line)
        {
            // Only single spaces separate words, and runs of spaces collapse, so "hand  r 0 1 0"
            // gives the same five words as with single spaces. Tabs are not separators. An empty
            // or all-space line yields an empty array, and args[0] below then throws.
            string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // NumArg parses with the invariant culture, so "0.5" always reads as one half,
            // whatever decimal separator the system locale uses.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
            // Only the command word is lower-cased. Later words keep their case, which matters for
            // GameObject.Find names, regex patterns and the exact "l" hand letter.
            switch (args[0].ToLowerInvariant())
            {
                case "reachitem":
                {
                    // Argument 1 is the hand and argument 2 the index into _items. The float is
                    // truncated, so "2.9" selects item 2, and a missing index selects item 0.
                    int index = (int)NumArg(2);
                    // The check needs listitems to have filled _items and the entry to still
                    // exist. Unity's == reports destroyed objects as null, so an item picked up
                    // since then also fails here.
                    if (index < 0 || index >= _items.Count || _items[index] == null)
                        return "ERROR run listitems first";
                    Transform cursor = InventoryCursor.Transform;
                    if (cursor == null) return "no inventory cursor";
                    FakeHand hand = HandArg(1);
                    // The inventory surface normal is taken as the cursor parent's up axis, or
                    // world up when the cursor has no parent.
                    Vector3 up = cursor.parent != null ? cursor.parent.up : Vector3.up;
                    Vector3 target = _items[index].transform.position;
                    // Projects the item onto the plane through the cursor with normal up, then
                    // lifts the result 2 cm. Example: with up = (0,1,0), the cursor at height 1.00
                    // and the item at (0.3, 1.08, 0.5), the dot product is 0.08, so goal = (0.3,
                    // 1.00, 0.5) + (0, 0.02, 0) = (0.3, 1.02, 0.5).
                    Vector3 goal = target - up * Vector3.Dot(target - cursor.position, up) + up * 0.02f;
                    // Pitching the hand 70° about x turns its forward axis mostly downward, onto
                    // the surface.
                    hand.Rot = Quaternion.Euler(70f, 0f, 0f);
                    // This is the point 5 cm along the rotated hand's forward. It is subtracted
                    // below so that this point, not the hand origin, lands on goal.
                    Vector3 visualOffset = hand.Rot * new Vector3(0f, 0f, 0.05f);
                    // Goal becomes a body-relative position: the body position is removed, the
                    // body rotation undone, and the result divided by the current world scale.
                    // With scale 1 and goal 0.5 m straight ahead of the body, the body-frame point
                    // is (0, 0, 0.5) before the offset. Other commands such as reachpos convert
                    // through WorldToTracking and CenterYaw instead, yet write the same hand.Pos.
                    hand.Pos = Quaternion.Inverse(_rig.BodyRotation)
                        * (goal - _rig.BodyPosition) / VRRig.WorldScaleNow - visualOffset;
                    return $"hand at {hand.Pos} (item {_items[index].name})";
                }
                case "reacharea":
                {
                    // Null when no crafting area can be located. The check below then also
                    // requires an inventory cursor.
                    Vector3? area = InventoryDrag.CraftingAreaCenter();
                    Transform cursor = InventoryCursor.Transform;
                    if (!area.HasValue || cursor == null) return "no crafting area / inventory";
                    Vector3 up = cursor.parent != null ? cursor.parent.up : Vector3.up;
                    // Same plane projection and 2 cm lift as reachitem, with the crafting area's
                    // centre as the target.
                    Vector3 goal = area.Value - up * Vector3.Dot(area.Value - cursor.position, up) + up * 0.02f;
                    FakeHand hand = HandArg(1);
                    hand.Rot = Quaternion.Euler(70f, 0f, 0f);
                    // Same body-frame conversion and 5 cm forward correction as reachitem, with
                    // the same 70° pitch.
                    hand.Pos = Quaternion.Inverse(_rig.BodyRotation)
                        * (goal - _rig.BodyPosition) / VRRig.WorldScaleNow
                        - hand.Rot * new Vector3(0f, 0f, 0.05f);
                    return $"hand over crafting area at {hand.Pos}";
                }
                case "reachforegrip":
                    // Works only while a long gun is held. Otherwise GunAim.HoldInfo is echoed so
                    // the caller can see what is held.
                    if (!GunAim.IsLongGun) return "no long gun held (" + GunAim.HoldInfo + ")";
                    // Arguments 1 to 3 are an offset in body axes (x right, y up, z forward in
                    // Unity's convention) added to the gun's left-grip point. Example:
                    // "reachforegrip 0 0 0.1" aims 10 cm further along the player's facing.
                    Vector3 foregrip = GunAim.LeftGripPos
                        + _rig.BodyRotation * new Vector3(
                            NumArg(1), NumArg(2), NumArg(3));
                    // World to tracking space, then relative to the tracking centre, with the
                    // centre's yaw removed. Example: with CenterYaw 90, a point 1 m along tracking
                    // +x from the centre becomes (0, 0, 1).
                    _left.Pos = Quaternion.Inverse(Quaternion.Euler(0f, _rig.CenterYaw, 0f))
                        * (_rig.WorldToTracking(foregrip) - _rig.CenterPosition);
                    // Kept so that foregripdbg can later compare the target with where the real
                    // controller and the foregrip are.
                    _foregripTarget = foregrip;
                    return "left hand on foregrip at " + _left.Pos;

                case "pickups":
                {
                    // The search radius defaults to 6 m and is measured from the body position.
                    float radius = NumArg(1, 6f);
                    Vector3 body = _rig.BodyPosition;
                    var sb = new System.Text.StringBuilder();
                    int count = 0;
                    foreach (var p in UnityEngine.Object.FindObjectsOfType<Sons.Gameplay.PickUp>(true))
                    {
                        // FindObjectsOfType(true) also returns inactive objects. This check drops
                        // them, so only pickups active in the hierarchy are listed.
                        if (p == null || !p.gameObject.activeInHierarchy) continue;
                        float dist = Vector3.Distance(p.transform.position, body);
                        if (dist > radius) continue;
                        // May be null. The line then shows item=- instead of name=id.
                        Sons.Items.Core.ItemData item = p.GetItemData();
                        // Only colliders on active children are gathered, and at most four are
                        // named, with disabled ones marked "(off)".
                        var cols = p.GetComponentsInChildren<Collider>(false);
                        var rb = p.GetComponentInChildren<Rigidbody>();
                        string colNames = string.Join(",", cols.Take(4).Select(c => c.enabled ? c.GetType().Name : c.GetType().Name + "(off)"));
                        // The post-increment numbers entries from 0. The body= field is the
                        // pickup's offset with the body rotation undone, so its components read as
                        // right, up and forward of the player.
                        sb.Append($"\n   [{count++}] {p.GetIl2CppType().Name}{(p.enabled ? "" : "(disabled)")} '{p.name}' used={p.Used} item={(item != null ? item.Name + "=" + item.Id : "-")} d={dist:0.00} "
                            + $"body={GunAim.Fmt(Quaternion.Inverse(_rig.BodyRotation) * (p.transform.position - body))} cols=[{colNames}] rb={(rb == null ? "-" : rb.isKinematic ? "kinematic" : "dynamic")}");
                    }
                    // The count covers only pickups that passed the activity and radius tests, and
                    // every one of them is printed.
                    return $"{count} pickups within {radius} m" + sb;
                }

                case "grabstate":
                    return WorldGrab.Describe();

                case "grabprobe":
                    // Exactly "l" probes the left hand. Any other word probes the right. The word
                    // is required.
                    return WorldGrab.Probe(args[1] == "l");

                case "layers":
                {
                    // The layer defaults to 28 when omitted, and the float is truncated to an int.
                    int layer = (int)NumArg(1, 28);
                    var sb = new System.Text.StringBuilder(
                        $"layer {layer} '{LayerMask.LayerToName(layer)}' collides with:");
                    // Walks all 32 layers and lists only named ones that still collide with layer.
                    for (int other = 0; other < 32; other++)
                        if (!Physics.GetIgnoreLayerCollision(layer, other)
                            && LayerMask.LayerToName(other).Length > 0)
                            sb.Append($" {other}:{LayerMask.LayerToName(other)}");
                    // The ray starts 1 m above the body and travels 10 m down on all layers (mask
                    // -1), ignoring triggers. So it finds ground up to 9 m below the body
                    // position.
                    if (Physics.Raycast(_rig.BodyPosition + Vector3.up,
                            Vector3.down, out RaycastHit ground, 10f, -1, QueryTriggerInteraction.Ignore))
                        sb.Append($" | ground: '{ground.collider.name}' layer {ground.collider.gameObject.layer} "
                            + $"({LayerMask.LayerToName(ground.collider.gameObject.layer)}) {ground.collider.GetIl2CppType().Name}");
                    return sb.ToString();
                }

                case "fakedrop":
                {
                    // GameObject.Find returns only active objects and treats '/' in the name as a
                    // hierarchy path.
                    GameObject go = GameObject.Find(args[1]);
                    Sons.Gameplay.PickUp p = go != null ? go.GetComponent<Sons.Gameplay.PickUp>() : null;
                    if (p == null) return "no pickup " + args[1];
                    // The same scope value is passed to BodyInfo before and after the drop, so
                    // both reports describe the same object.
                    var scope = new ObjectScope { go = go }; string before = BodyInfo(ref scope);
                    // DoFakeDrop's bool result is printed between the two snapshots so the effect
                    // of the call can be read off directly.
                    bool fake = p.DoFakeDrop();
                    return $"DoFakeDrop={fake} before: {before} | after: {BodyInfo(ref scope)}";
                }

                case "objinfo":
                {
                    GameObject go = GameObject.Find(args[1]);
                    if (go == null) return "gone";
                    var rb = go.GetComponent<Rigidbody>();
                    // Reports "kin" for a kinematic body, the speed for a dynamic one and "-"
                    // without a Rigidbody. Inactive objects are not found at all and give "gone".
                    return $"{args[1]} pos={go.transform.position} rb={(rb != null ? (rb.isKinematic ? "kin" : "dyn v=" + rb.velocity.magnitude.ToString("0.0")) : "-")} active={go.activeInHierarchy}";
                }

                case "timescale":
                    // A bare "timescale" restores 1.0, and 0 freezes scaled time. The harness
                    // timers here use Time.unscaledTime, so they keep running at any scale.
                    Time.timeScale = NumArg(1, 1.0f);
                    return "timeScale = " + Time.timeScale;

                case "physics":
                {
                    // Null until something has been released. Only the global physics line is
                    // returned then.
                    Rigidbody released = WorldGrab.LastReleased;
                    // simulationMode shows whether physics steps automatically. fixedDt and
                    // fixedTime let a tester check that fixed updates still advance under a
                    // changed time scale.
                    string physicsState = $"simulationMode={Physics.simulationMode} timeScale={Time.timeScale} fixedDt={Time.fixedDeltaTime} frame={Time.frameCount} fixedTime={Time.fixedTime:0.00}";
                    return released != null
                        ? physicsState + $" | released rb: pos={released.position} tpos={released.transform.position} vel={released.velocity} kin={released.isKinematic} interp={released.interpolation} "
                            + $"mass={released.mass} drag={released.drag} detect={released.detectCollisions} activeSelf={released.gameObject.activeInHierarchy} "
                            + $"enabledBehaviours={string.Join(",", released.GetComponents<Behaviour>().Where(b => b.enabled).Select(b => b.GetIl2CppType().Name))}"
                        : physicsState;
                }

                case "prompts":
                {
                    // The radius defaults to 10 m around the body position. Listing and filtering
                    // are left to WorldGrab.ListInteractions.
                    return WorldGrab.ListInteractions(_rig.BodyPosition, NumArg(1, 10f));
                }

                case "doorprompts":
                {
                    // The static list of link UI elements. The loop condition copes with it being
                    // null.
                    var links = Sons.Gui.Input.LinkUiElement.LinkUiElements;
                    Vector3 body = _rig.BodyPosition;
                    var near = new System.Collections.Generic.List<(float d, string s, Vector3 p)>();
                    for (int i = 0; links != null && i < links.Count; i++)
                    {
                        var el = links[i];
                        // Prompts under a PickUp are skipped, so only non-item prompts such as
                        // doors and fixtures remain.
                        if (el == null || el.GetComponentInParent<Sons.Gameplay.PickUp>() != null) continue;
                        Transform t = el.transform;
                        string path = t.name; Transform ancestor = t.parent; int hops = 0;
                        // hops++ < 4 is checked before each step, so at most four ancestors are
                        // prepended. Example result: A/B/C/D/Prompt.
                        while (hops++ < 4 && ancestor != null) { path = ancestor.name + "/" + path; ancestor = ancestor.parent; }
                        near.Add((Vector3.Distance(t.position, body), $"{path} active={el.gameObject.activeInHierarchy}", t.position));
                    }
                    // The count covers every loaded non-item prompt, not just the twelve printed.
                    var sb = new System.Text.StringBuilder($"{near.Count} non-item prompts loaded");
                    // Sorts by distance to the body and prints the nearest twelve, with distance
                    // rounded to whole metres.
                    foreach (var e in near.OrderBy(e => e.d).Take(12))
                        sb.Append($"\n   d={e.d:0} {e.s} at {e.p}");
                    return sb.ToString();
                }

                case "door":
                {
                    GameObject root = GameObject.Find(args[1]);
                    if (root == null) return "no " + args[1];
                    Rigidbody body = root.GetComponentInChildren<Rigidbody>();
                    HingeJoint hinge = root.GetComponentInChildren<HingeJoint>();
                    if (body != null && body.name != "CabinDoor")
                        body = root.GetComponentsInChildren<Rigidbody>()
                            .FirstOrDefault(b => b.name != "CabinDoor");
                    // "-" when the object has no HingeJoint under it.
                    string angle = hinge != null ? hinge.angle.ToString("0.0") : "-";
                    Collider col = body != null ? body.GetComponent<Collider>() : null;
                    // Without a collider the centre is Vector3.zero, so distToPlayer then measures
                    // the distance from the world origin.
                    Vector3 center = col != null ? col.bounds.center : Vector3.zero;
                    return $"door {args[1]}: hingeAngle={angle} body='{body?.name}' yaw={body?.rotation.eulerAngles.y:0.0} "
                        + $"kin={body?.isKinematic} center=({center.x:0.000} {center.y:0.000} {center.z:0.000}) distToPlayer={Vector3.Distance(center, _rig.BodyPosition):0.00}";
                }

                case "allprompts":
                    // Exactly "on" enables it, and any other word disables it. A word is required.
                    WorldGrab.AllowAllPrompts = args[1] == "on";
                    return "pull any prompt: " + WorldGrab.AllowAllPrompts;

                case "reachpos":
                {
                    // Arguments 2 to 4 are absolute world coordinates, unlike reachpickup and
                    // reachforegrip, which add a body-frame offset to an object.
                    Vector3 goal = new Vector3(NumArg(2), NumArg(3), NumArg(4));
                    FakeHand hand = HandArg(1);
                    // Same world-to-tracking conversion as reachforegrip, relative to the tracking
                    // centre with its yaw removed.
                    hand.Pos = Quaternion.Inverse(Quaternion.Euler(0f, _rig.CenterYaw, 0f))
                        * (_rig.WorldToTracking(goal) - _rig.CenterPosition);
                    return "hand at " + goal;
                }

                case "findtype":
                { // components whose type name contains args[1] within args[2] m of the player
                    // The radius defaults to 60 m. The match on argument 1 is a case-sensitive
                    // substring test on the IL2CPP type name.
                    float radius = NumArg(2, 60f);
                    Vector3 body = _rig.BodyPosition;
                    var sb = new System.Text.StringBuilder();
                    int found = 0;
                    // Inactive objects are included, so components on disabled objects can be
                    // found too.
                    foreach (var c in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                    {
                        if (c == null || !c.GetIl2CppType().Name.Contains(args[1])) continue;
                        float d = Vector3.Distance(c.transform.position, body);
                        if (d > radius) continue;
                        // All matches are counted, but only the first fifteen get the detailed
                        // line.
                        if (found++ < 15)
                        {
                            // The parent is described when there is one, so siblings of the
                            // matching component's object show up in children=[].
                            Transform root = c.transform.parent != null ? c.transform.parent : c.transform;
                            sb.Append($"\n   {c.GetIl2CppType().FullName} on '{root.name}/" +
                                $"{c.name}' d={d:0.0} active={c.gameObject.activeInHierarchy} enabled={c.enabled} " +
                                $"parentComps=[{string.Join(",",
                                    root.GetComponents<Component>().Select(x=>x.GetIl2CppType().Name).Take(16))}] " +
                                $"children=[{string.Join(",",
                                    Enumerable.Range(0, Math.Min(root.childCount, 8))
                                        .Select(i=>root.GetChild(i).name))}]");
                        }
                    }
                    return $"{found} '{args[1]}' within {radius} m" + sb;
                }

                case "pullhand":
                {
                    FakeHand hand = HandArg(1);
                    // Built once and used in both directions, so the hand's position round-trips
                    // through the same yaw.
                    Quaternion centerYaw = Quaternion.Euler(0f, _rig.CenterYaw, 0f);
                    // Rebuilds the hand's world position from hand.Pos: apply the centre yaw, add
                    // the centre position, then go from tracking to world. This is the inverse of
                    // the conversion in reachpos.
                    Vector3 handWorld = _rig.TrackingToWorld(_rig.CenterPosition + centerYaw * hand.Pos);
                    Vector3 towardBody = _rig.BodyPosition - handWorld;
                    // Flattening keeps the pull horizontal, so the hand keeps its height.
                    towardBody.y = 0f;
                    // When the hand is straight above or below the body, the flattened vector is
                    // near zero. Unity's Normalize then leaves it at zero, and the hand does not
                    // move.
                    towardBody.Normalize();
                    // Argument 2 is metres along the flattened direction. A negative value pushes
                    // the hand away from the body.
                    Vector3 target = handWorld + towardBody * NumArg(2);
                    hand.Pos = Quaternion.Inverse(centerYaw) * (_rig.WorldToTracking(target) - _rig.CenterPosition);
                    return $"hand moved {NumArg(2)} m toward you";
                }

                case "teleport":
                {
                    // The player object is looked up by name each time. GameObject.Find returns
                    // null when it is inactive or absent.
                    GameObject player = GameObject.Find("LocalPlayer");
                    Vector3 to = new Vector3(NumArg(1), NumArg(2), NumArg(3));
                    var cc = player.GetComponent<CharacterController>();
                    // An enabled CharacterController keeps its own idea of position, so it is
                    // turned off while the transform is written and turned back on afterwards.
                    if (cc != null) cc.enabled = false;
                    player.transform.position = to;
                    Rigidbody rb = player.GetComponent<Rigidbody>();
                    // The Rigidbody is moved as well, and its velocity is cleared so no earlier
                    // motion carries over to the new spot.
                    if (rb != null) { rb.position = to; rb.velocity = Vector3.zero; }
                    if (cc != null) cc.enabled = true;
                    return "teleported to " + to;
                }

                case "reachpickup":
                {
                    GameObject target = GameObject.Find(args[2]);
                    if (target == null) return "no object " + args[2];
                    // Arguments 3 to 5 are an offset in body axes added to the named object's
                    // position. Argument 2 is the object name.
                    Vector3 at = target.transform.position
                        + _rig.BodyRotation * new Vector3(NumArg(3), NumArg(4), NumArg(5));
                    // Argument 1 chooses the hand. The conversion is the same centre-relative
                    // tracking transform as reachpos.
                    HandArg(1).Pos = Quaternion.Inverse(Quaternion.Euler(0f, _rig.CenterYaw, 0f))
                        * (_rig.WorldToTracking(at) - _rig.CenterPosition);
                    return args[1] + " hand on " + args[2];
                }

                case "collect":
                {
                    GameObject go = GameObject.Find(args[1]);
                    Sons.Gameplay.PickUp p = go != null ? go.GetComponent<Sons.Gameplay.PickUp>() : null;
                    if (p == null) return "no pickup " + args[1];
                    // The item data is used below without a null check, so the pickup is expected
                    // to carry item data.
                    Sons.Items.Core.ItemData item = p.GetItemData();
                    TheForest.Items.Inventory.PlayerInventory inv = TheForest.Utils.LocalPlayer.Inventory;
                    // The backpack count is taken before Collect so the reply can show before ->
                    // after for the same item id.
                    int before = inv.AmountOf(item.Id, false, false);
                    p.Collect();
                    // go == null uses Unity's destroyed-object check. So "gone" means the object
                    // was destroyed, while "inactive" means it was only deactivated.
                    return $"Collect {item.Name}: backpack {before} -> {inv.AmountOf(item.Id, false, false)}, object "
                         + $"{(go == null ? "gone" : (go.activeInHierarchy ? "still there" : "inactive"))}";
                }

                case "spawnpickup":
                { // clones an item's pickup prefab at an offset from the player
                    // Argument 1 is the item id, truncated to an int. The reply for a missing
                    // prefab echoes the raw text.
                    Sons.Items.Core.ItemData item = Sons.Items.Core.ItemDatabaseManager.ItemById((int)NumArg(1));
                    if (item == null || item.PickupPrefab == null) return "no pickup prefab for " + args[1];
                    // Arguments 2 to 4 are a body-frame offset from the player: right, up,
                    // forward.
                    Vector3 at = _rig.BodyPosition
                        + _rig.BodyRotation * new Vector3(NumArg(2), NumArg(3), NumArg(4));
                    // The clone gets the body rotation, so it faces the same way as the player.
                    GameObject go = UnityEngine.Object.Instantiate(item.PickupPrefab.gameObject, at, _rig.BodyRotation);
                    var rb = go.GetComponentInChildren<Rigidbody>();
                    // Making the first child Rigidbody kinematic keeps the clone at the spawn
                    // point instead of letting it fall or roll.
                    if (rb != null) rb.isKinematic = true;
                    return $"spawned '{go.name}' ({item.Name}) at {at}";
                }

                case "reloadstate":
                    return ManualReload.Describe();

                case "lpart":
                {
                    // "fore" means the long gun's left-grip point and is null without a long gun.
                    // Any other word is looked up by ManualReload.PartPosition, which is also null
                    // when that part is not available.
                    Vector3? spot = args[1] == "fore"
                        ? (GunAim.IsLongGun ? GunAim.LeftGripPos : (Vector3?)null)
                        : ManualReload.PartPosition(args[1]);
                    if (spot == null) return "no such part now (" + ManualReload.Describe() + ")";
                    Sons.Weapon.RangedWeaponController heldGun = GunAim.Held;
                    Transform barrel = heldGun != null
                        ? GunAim.Barrel(heldGun.GetRangedWeapon()) : null;
                    // Argument 2 shifts the hand along the barrel's forward, in metres, or along
                    // world forward when no gun or barrel is found.
                    Vector3 holdAt = spot.Value + (barrel != null ? barrel.forward : Vector3.forward) * NumArg(2);
                    // Same centre-relative tracking conversion as reachpos, always for the left
                    // hand.
                    _left.Pos = Quaternion.Inverse(Quaternion.Euler(0f, _rig.CenterYaw, 0f))
                        * (_rig.WorldToTracking(holdAt) - _rig.CenterPosition);
                    return "left hand at " + args[1] + (args.Length > 2 ? " " + args[2] : "");
                }

                case "foregripdbg":
                    // Reads the session's left controller pose, in tracking space, and converts it
                    // to world on the next line.
                    VRSession.Controller leftController = _vr.GetController(Valve.VR.ETrackedControllerRole.LeftHand);
                    Vector3 leftWorld = _rig.TrackingToWorld(leftController.Position);
                    Vector3 bodyPos = _rig.BodyPosition;
                    Quaternion toBody = Quaternion.Inverse(_rig.BodyRotation);
                    // Target, controller and current foregrip are all given in the body frame so
                    // they can be compared. The target is Vector3.zero until reachforegrip has
                    // run.
                    return $"target(body)={GunAim.Fmt(toBody * (_foregripTarget - bodyPos))} "
                        + $"ctrl(body)={GunAim.Fmt(toBody * (leftWorld - bodyPos))} "
                        + $"foregrip now(body)={GunAim.Fmt(toBody * (GunAim.LeftGripPos - bodyPos))} bodyPos={bodyPos} "
                        + GunAim.HoldInfo;

                case "ingredientobjs":
                { // visible renderers under the crafting area's ingredient layout
                    // Null-conditional, so a missing CraftingSystem instance and a missing layout
                    // both give "no crafting system".
                    var layout = Sons.Crafting.CraftingSystem.Instance?.IngredientLayoutGroups;
                    if (layout == null) return "no crafting system";
                    var sb = new System.Text.StringBuilder();
                    int n = 0;
                    // Only renderers on active objects are gathered, and disabled renderers are
                    // skipped just below.
                    foreach (var r in layout.GetComponentsInChildren<Renderer>(false))
                    {
                        if (r == null || !r.enabled) continue;
                        var tr = r.transform;
                        // Leaves out transforms, renderers, mesh filters, colliders and
                        // rigidbodies, so only the remaining behaviour components are named. The
                        // Collider test alone already covers the MeshCollider and BoxCollider
                        // cases.
                        string comps = string.Join(" ", tr.GetComponents<Component>()
                            .Where(c => !(c is Transform || c is Renderer
                                || c is MeshFilter || c is MeshCollider || c is BoxCollider
                                || c is Collider || c is Rigidbody))
                            .Select(c => c.GetIl2CppType().Name)
                            .Where(n => n.Length > 0));
                        // The same filter is applied to the parent, or an empty string when there
                        // is no parent.
                        string parentComps = tr.parent == null ? "" : string.Join(" ",
                            tr.parent.GetComponents<Component>()
                            .Where(c => !(c is Transform || c is Renderer
                                || c is MeshFilter || c is MeshCollider || c is BoxCollider
                                || c is Collider || c is Rigidbody))
                            .Select(c => c.GetIl2CppType().Name)
                            .Where(n => n.Length > 0));
                        // Every visible renderer is counted, but only the first twelve are
                        // described.
                        if (n++ < 12)
                            sb.Append($"\n   {tr.name} <- {(tr.parent != null ? tr.parent.name : "-")} {{{comps}}} parent{{{parentComps}}} inArea={InventoryDrag.InCraftingArea(tr.position, Vector3.up)}");
                    }
                    return $"{n} visible objects on the crafting area" + sb;
                }

                case "reachingredient":
                { // park a hand on a placed crafting ingredient
                    // Null when no ingredient is placed. A missing cursor gives the same reply.
                    Transform ingredient = InventoryDrag.FirstIngredient();
                    Transform cursor = InventoryCursor.Transform;
                    if (ingredient == null || cursor == null) return "no ingredient on the crafting area";
                    Vector3 up = cursor.parent != null ? cursor.parent.up : Vector3.up;
                    Vector3 target = ingredient.position;
                    // Same plane projection and 2 cm lift as reachitem, onto the ingredient's
                    // position.
                    Vector3 goal = target - up * Vector3.Dot(target - cursor.position, up) + up * 0.02f;
                    FakeHand hand = HandArg(1);
                    hand.Rot = Quaternion.Euler(70f, 0f, 0f);
                    // Same body-frame conversion and 5 cm forward correction as reachitem.
                    hand.Pos = Quaternion.Inverse(_rig.BodyRotation)
                        * (goal - _rig.BodyPosition) / VRRig.WorldScaleNow
                        - hand.Rot * new Vector3(0f, 0f, 0.05f);
                    // The in-area test uses the ingredient's own position and the surface up, not
                    // the lifted goal.
                    return $"hand on ingredient {ingredient.name} (in crafting area: {InventoryDrag.InCraftingArea(target, up)})";
                }

                case "craftstate":
                {
                    var crafting = Sons.Crafting.CraftingSystem.Instance;
                    if (crafting == null) return "no crafting system";
                    var ingredients = crafting.CurrentIngredients;
                    var sb = new System.Text.StringBuilder();
                    int n = 0;
                    // A null ingredient collection is treated as zero ingredients rather than an
                    // error.
                    if (ingredients != null)
                        foreach (var e in ingredients)
                        {
                            n++;
                            sb.Append($" [{Describe(e)}]");
                        }
                    Vector3? area = InventoryDrag.CraftingAreaCenter();
                    return $"crafting area at {(area.HasValue ? area.Value.ToString() : "?")}, {n} ingredient(s){sb}; "
                         + $"drag: added={InventoryDrag.Added} removed={InventoryDrag.Removed} grabbed={InventoryDrag.Grabbed} last='{InventoryDrag.Last}'";
                }

                case "bodyrenderers":
                { // visible renderers around the player's body
                    // Name lookup, so this finds the player only while it is active.
                    GameObject player = GameObject.Find("LocalPlayer");
                    if (player == null) return "no player";
                    var sb = new System.Text.StringBuilder();
                    int n = 0;
                    // No include-inactive flag here, and disabled renderers or inactive objects
                    // are also skipped.
                    foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                    {
                        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                        // Keeps renderers whose bounds centre is within 1.2 m of a point 1 m above
                        // the player origin, a sphere around the torso.
                        if (Vector3.Distance(r.bounds.center, player.transform.position + Vector3.up) > 1.2f) continue;
                        // Skips renderers whose bounds diagonal is under 0.3 m, dropping small
                        // props.
                        if (r.bounds.size.magnitude < 0.3f) continue;
                        var path = new System.Text.StringBuilder(r.name);
                        var ancestor = r.transform.parent;
                        // Ancestors are prepended while the path is under 160 characters. The
                        // check comes before each insert, so the final path can run a little past
                        // 160.
                        while (ancestor != null && path.Length < 160) { path.Insert(0, ancestor.name + "/"); ancestor = ancestor.parent; }
                        if (n++ < 25)
                            sb.Append($"\n   [{r.GetIl2CppType().Name} layer={r.gameObject.layer} size={r.bounds.size.magnitude:0.0}] {path}");
                    }
                    return $"{n} renderers near the player" + sb;
                }

                case "render":
                { // switch the renderers on the player's objects with a given name on or off
                    var player = GameObject.Find("LocalPlayer");
                    int n = 0;
                    // Inactive children are included, and names must match argument 1 exactly.
                    foreach (var t in player.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.name != args[1]) continue;
                        foreach (var r in t.GetComponents<Renderer>())
                        { r.enabled = args[2] == "on"; n++; }
                    }
                    return $"{n} renderers on '{args[1]}' -> {args[2]}";
                }

                case "renderers":
                { // enabled renderers whose name, material or shader match a pattern, near the game camera
                    // Argument 1 is a case-insensitive regular expression, so an invalid pattern
                    // throws when the Regex is built.
                    var re = new System.Text.RegularExpressions.Regex(args[1],
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // The range defaults to 300 m from the game camera.
                    float range = NumArg(2, 300f);
                    Camera cam = _rig.GameCamera;
                    // Without a game camera, distances are measured from the world origin.
                    Vector3 from = cam != null ? cam.transform.position : Vector3.zero;
                    var sb = new System.Text.StringBuilder(
                        $"camera {(cam != null ? cam.name : "-")} at {from} scene '{UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}'");
                    int n = 0;
                    foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                    {
                        if (r == null || !r.enabled) continue;
                        Material mat = r.sharedMaterial;
                        // The match runs on "name material shader" joined by spaces, so one
                        // pattern can hit any of the three.
                        string key = r.name + " " + (mat != null ? mat.name + " " + (mat.shader != null ? mat.shader.name : "") : "");
                        if (!re.IsMatch(key)) continue;
                        Bounds bounds = r.bounds;
                        // Distance runs from the camera to the nearest point of the bounds, so a
                        // large object counts when any part is in range. It is 0 when the camera
                        // is inside it.
                        if (Vector3.Distance(bounds.ClosestPoint(from), from) > range) continue;
                        // All matches are counted, and the first twelve are described with their
                        // vertical extent and size.
                        if (n++ < 12)
                            sb.Append($"\n   '{r.name}' mat='{(mat != null ? mat.name : "-")}' shader='{(mat != null && mat.shader != null ? mat.shader.name : "-")}' "
                                + $"y {bounds.min.y:0.00}..{bounds.max.y:0.00} size {bounds.size} pos {r.transform.position}");
                    }
                    return sb.Append($"\n   ({n} matching)").ToString();
                }

                case "craftinfo":
                {
                    var crafting = Sons.Crafting.CraftingSystem.Instance;
                    var cursor = InventoryCursor.Transform;
                    if (crafting == null || cursor == null) return "need inventory open";
                    // Inventory surface normal, taken as in reachitem.
                    var up = cursor.parent != null ? cursor.parent.up : Vector3.up;
                    // The body's forward, flattened onto the inventory plane, becomes the forward
                    // axis of the UI basis.
                    Vector3 fwd = Vector3.ProjectOnPlane(_rig.BodyRotation * Vector3.forward, up);
                    // Stores origin, forward and right as shared state. In Unity's left-handed
                    // frame Cross(up, forward) is right: Cross((0,1,0), (0,0,1)) = (1,0,0). Every
                    // RelativeToUi call below runs after this assignment.
                    UiBasis = (crafting.IngredientLayoutGroups.position, fwd.normalized, Vector3.Cross(up, fwd.normalized));
                    var sb = new System.Text.StringBuilder($"origin(IngredientLayoutGroups)={UiBasis.origin}");
                    var layout = crafting.IngredientLayoutGroups;
                    sb.Append($"\n   {layout.childCount} ingredient slots:");
                    // Lists at most 30 ingredient slots.
                    for (int i = 0; i < layout.childCount && i < 30; i++)
                    {
                        var tr = layout.GetChild(i);
                        sb.Append($" {tr.name}@{RelativeToUi(tr.position)}");
                    }
                    // Candidate objects in the crafting area, by likely names.
                    foreach (var candidate in new[] { "CraftingMat", "Crafting", "Cog", "Gear", "Mat" })
                    {
                        var go = GameObject.Find(candidate);
                        if (go != null) sb.Append($"\n   object '{candidate}' @ {RelativeToUi(go.transform.position)}");
                    }
                    sb.Append("\n   items:");
                    // The bare i uses Unity's implicit bool to skip destroyed items. Only items
                    // whose names contain "Blueprint" are kept, at most 40.
                    var items = UnityEngine.Object.FindObjectsOfType<Sons.Inventory.InventoryLayoutItem>()
                        .Where(i => i && i.name.Contains("Blueprint")).Take(40);
                    foreach (var it in items)
                        sb.Append($" {it.name.Replace("LayoutItem", "")}@{RelativeToUi(it.transform.position)}");
                    sb.Append($"\n   cursor@{RelativeToUi(cursor.position)}");
                    return sb.ToString();
                }

                case "stashcraft":
                    // Does nothing when there is no CraftingSystem, but still returns the same
                    // message.
                    Sons.Crafting.CraftingSystem.Instance?.StashAllIngredients();
                    return "returned all ingredients to the backpack";

                case "cursoritem":
                {
                    Transform cursor = InventoryCursor.Transform;
                    if (cursor == null) return "no inventory cursor";
                    // Nearest blueprint layout item to the cursor. On an empty sequence
                    // FirstOrDefault yields the default tuple, whose l is null.
                    var nearest = UnityEngine.Object.FindObjectsOfType<Sons.Inventory.InventoryLayoutItem>()
                        .Where(l => l && l.name.Contains("Blueprint"))
                        .Select(l => (l, d: Vector3.Distance(l.transform.position, cursor.position)))
                        .OrderBy(t => t.d).FirstOrDefault();
                    return nearest.l != null
                        ? $"cursor nearest '{nearest.l.name}' at {nearest.d * 100:0.0} cm; touch/laser: {VRInput.LastInventoryAim}"
                        : "no items";
                }

                case "openinv":
                    VRInput.ToggleInventory();
                    return "toggled inventory";

                case "quickdraw":
                    return VRInput.QuickDraw();

                case "bookstate":
                    return BuildBook.Describe();

                case "booktouch":
                {
                    Sons.Crafting.HeldBookInteraction part = BuildBook.Part(args[1]);
                    // Null when the named book part is not active. BuildBook's state is echoed to
                    // help.
                    if (part == null) return "no active part " + args[1] + " (" + BuildBook.Describe() + ")";
                    // Aim at the collider's centre.
                    Bounds bounds = part.GetComponent<Collider>().bounds;
                    Vector3 center = bounds.center;
                    // "away": stop 0.15 m short of the centre, toward the camera.
                    if (args.Length > 2)
                        center -= Camera.main.transform.forward * 0.15f;
                    // A 30° pitch tilts the right hand's forward downward before the fingertip
                    // offset is applied.
                    _right.Rot = Quaternion.Euler(30f, 0f, 0f);
                    // Same body-frame conversion as reachitem, with the 5 cm forward correction
                    // from the 30°-pitched rotation.
                    _right.Pos = Quaternion.Inverse(_rig.BodyRotation) * (center - _rig.BodyPosition)
                        / VRRig.WorldScaleNow - _right.Rot * new Vector3(0f, 0f, 0.05f);
                    return "fingertip on " + args[1] + (args.Length > 2 ? " (away)" : "");
                }

                case "bookpress":
                {
                    Sons.Crafting.HeldBookInteraction part = BuildBook.Part(args[1]);
                    if (part == null) return "no active part " + args[1];
                    // Presses the part directly through BuildBook, without moving a hand, and
                    // returns the last event it recorded.
                    BuildBook.Press(part);
                    return BuildBook.LastEvent;
                }

                case "book":
                {
                    // Finds only an active book controller. The count below includes inactive
                    // ones.
                    var book = UnityEngine.Object.FindObjectOfType<Sons.Weapon.BlueprintBookController>();
                    if (book == null) return "no book out";
                    var sb = new System.Text.StringBuilder();
                    string path = book.name;
                    Transform ancestor = book.transform.parent;
                    // Prepends up to eight ancestors to the book's name.
                    for (int hops = 0; ancestor != null && hops < 8; hops++, ancestor = ancestor.parent)
                        path = ancestor.name + "/" + path;
                    Transform cam = Camera.main.transform;
                    // Positions are expressed in the main camera's local space, so they read as
                    // right, up and forward of the view.
                    sb.Append($"book {path} page={book._currentPageIndex} pos(cam local)={cam.InverseTransformPoint(book.transform.position)}");
                    // The session's controller poses, converted from tracking to world and then
                    // into camera-local space beside the book.
                    Vector3 leftHand = _rig.TrackingToWorld(_vr.GetController(Valve.VR.ETrackedControllerRole.LeftHand).Position);
                    Vector3 rightHand = _rig.TrackingToWorld(_vr.GetController(Valve.VR.ETrackedControllerRole.RightHand).Position);
                    sb.Append($" L={cam.InverseTransformPoint(leftHand)} R={cam.InverseTransformPoint(rightHand)}");
                    // Collects tabs, layout items and the two page buttons into one list so each
                    // can be printed with its collider state.
                    var parts = new System.Collections.Generic.List<Sons.Crafting.HeldBookInteraction>();
                    if (book._tabs != null)
                        foreach (var t in book._tabs) parts.Add(t);
                    if (book._blueprintBookLayoutItems != null)
                        foreach (var t in book._blueprintBookLayoutItems) parts.Add(t);
                    if (book._nextPage != null) parts.Add(book._nextPage);
                    if (book._previousPage != null) parts.Add(book._previousPage);
                    // tabs and layout print empty when those lists are null. books and
                    // interactions count inactive objects too.
                    sb.Append($" tabs={book._tabs?.Count} layout={book._blueprintBookLayoutItems?.Count} next={book._nextPage != null} "
                        + $"books={UnityEngine.Object.FindObjectsOfType<Sons.Weapon.BlueprintBookController>(true).Length} "
                        + $"interactions={UnityEngine.Object.FindObjectsOfType<Sons.Crafting.HeldBookInteraction>(true).Length} "
                        + $"idle={book.IsItemIdle()} enabled={book.isActiveAndEnabled}");
                    foreach (var part in parts)
                    {
                        if (part == null) continue;
                        Collider col = part.GetComponent<Collider>();
                        sb.Append($"\n   {part.name} type={part.LayoutItemType} slot={part.PageSlot} active={part.isActiveAndEnabled} "
                            + $"col={(col == null ? "-" : col.GetIl2CppType().Name + (col.enabled ? "" : "(off)") + " layer " + col.gameObject.layer)} "
                            + $"at {cam.InverseTransformPoint(part.transform.position)}");
                    }
                    return sb.ToString();
                }

                case "ghost":
                {
                    // Where the next part would land: the in-progress structure node's preview.
                    TheForest.Player.Actions.PlayerStructurePlaceAction act = BuildBook.PlaceAction;
                    // Only meaningful while the place action is in placement mode.
                    if (act == null || !act.InPlacementMode) return "not placing";
                    // The preview node comes from the default place operation and may be missing
                    // even while placing.
                    Sons.Crafting.Structures.StructureCraftingNode node = act._defaultPlaceOperation?.PreviewStructureNode;
                    if (node == null) return "placing, no preview node";
                    Transform player = Player.Root.transform;
                    // The ghost's position is given in the player root's local space.
                    return $"ghost {node.gameObject.name} at {player.InverseTransformPoint(node.transform.position)} "
                        + $"valid={act._defaultPlaceOperation.HasValidPlacementTarget} {BuildAim.Describe()}";
                }

                case "placenow":
                {
                    TheForest.Player.Actions.PlayerStructurePlaceAction act = BuildBook.PlaceAction;
                    if (act == null || !act.InPlacementMode) return "not placing";
                    // Places the current preview, then lists the nodes so the new one can be seen.
                    act.OnPlaceStructureNode();
                    return "placed; " + ListNodes();
                }

                case "nodes":
                    return ListNodes();

                case "bindings":
                { // enabled input bindings matching a pattern
                    // Argument 1 is a case-insensitive regex matched against action names only.
                    var re = new System.Text.RegularExpressions.Regex(args[1],
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var sb = new System.Text.StringBuilder();
                    // Identical map/action/paths lines from different enabled actions are printed
                    // once.
                    var seen = new System.Collections.Generic.HashSet<string>();
                    foreach (var a in UnityEngine.InputSystem.InputSystem.ListEnabledActions())
                    {
                        if (a == null || !re.IsMatch(a.name)) continue;
                        var paths = new System.Collections.Generic.List<string>();
                        foreach (var b in a.bindings)
                        {
                            // effectivePath takes binding overrides into account, so the keys
                            // shown are the ones in effect now.
                            string p = b.effectivePath;
                            if (string.IsNullOrEmpty(p)) continue;
                            // Keyboard and mouse only.
                            if (p.Contains("Keyboard") || p.Contains("Mouse")) paths.Add(p);
                        }
                        // An action with no keyboard or mouse bindings still prints, with empty
                        // brackets.
                        string desc = $"{a.actionMap?.name}/{a.name}=[{string.Join(",", paths)}]";
                        if (seen.Add(desc)) sb.Append(' ').Append(desc);
                    }
                    return sb.Length > 0 ? sb.ToString() : "none enabled";
                }

                case "spin":
                {
                    FakeHand hand = HandArg(1);
                    // Arguments 2 to 4 set the spin vector, and argument 5 the duration in seconds
                    // on the unscaled clock, 0.1 s by default.
                    hand.Spin = new Vector3(NumArg(2), NumArg(3), NumArg(4));
                    hand.SpinUntil = Time.unscaledTime + NumArg(5, 0.1f);
                    return "spinning " + hand.Spin;
                }

                case "lighterstate":
                    // Lheld is true while the unscaled clock has not yet reached
                    // Lighter.PressUntil.
                    return Lighter.Describe() + $" Lheld={Time.unscaledTime < Lighter.PressUntil}";

                case "blockstate":
                    return Blocking.Describe();

                case "fillstate":
                    return GhostFill.Describe();

                case "reachghost":
                { // right hand into the nearest structure ghost's volume
                    Vector3 p = Player.Root.transform.position;
                    Sons.Crafting.Structures.StructureCraftingNode near = null;
                    // Only nodes closer than 30 m to the player root are considered, and the
                    // nearest wins.
                    float bestD = 30f;
                    foreach (var n in Sons.Crafting.Structures.StructureCraftingNode.StructureNodes)
                        if (n != null && Vector3.Distance(n.transform.position, p) < bestD)
                        { near = n; bestD = Vector3.Distance(n.transform.position, p); }
                    if (near == null) return "no node";
                    var cols = near.GetColliders();
                    if (cols == null || cols.Count == 0) return "ghost has no boxes";
                    // The first collider's centre, transformed from its local space to world, is
                    // taken as a point inside the ghost.
                    Vector3 inside = cols[0].transform.TransformPoint(cols[0].center);
                    // The right hand is placed there with the same centre-relative tracking
                    // conversion as reachpos.
                    _right.Pos = Quaternion.Inverse(Quaternion.Euler(0f, _rig.CenterYaw, 0f))
                        * (_rig.WorldToTracking(inside) - _rig.CenterPosition);
                    return $"right hand in {near.gameObject.name} ({cols.Count} boxes) at {inside}";
                }

                case "addvia":
                { // add an ingredient through the nearest node's grab / active node / add action
                    // Argument 1 is the item id, 0 when omitted.
                    int id = (int)NumArg(1, 0f);
                    Vector3 p = Player.Root.transform.position;
                    Sons.Crafting.Structures.StructureCraftingNode near = null;
                    float bestD = 30f;
                    // Same nearest-node search as reachghost, within 30 m.
                    foreach (var n in Sons.Crafting.Structures.StructureCraftingNode.StructureNodes)
                        if (n != null && Vector3.Distance(n.transform.position, p) < bestD)
                        { near = n; bestD = Vector3.Distance(n.transform.position, p); }
                    if (near == null) return "no node";
                    TheForest.Items.Inventory.PlayerInventory inv = TheForest.Utils.LocalPlayer.Inventory;
                    // The backpack count is taken before the attempt so the reply can show the
                    // change.
                    int before = inv.AmountOf(id, true, false);
                    var craftAction = Player.Root.GetComponentInChildren<TheForest.Player.Actions.PlayerStructureCraftingAction>(true);
                    var sys = near.StructureCraftingSystem;
                    // how names the step in progress, so a throw reports which step failed, e.g.
                    // "active threw NullReferenceException".
                    string how = "start";
                    try
                    {
                        how = "grab"; near.GrabEnter();
                        how = "active"; sys.SetActiveStructureNode(near);
                        // A default CallbackContext stands in for a real input event.
                        how = "add"; craftAction.OnAddIngredientToStructureAction(new UnityEngine.InputSystem.InputAction.CallbackContext());
                        how = "ok";
                    }
                    catch (Exception e) { how += " threw " + e.GetType().Name; }
                    // The reply is built after the try, so the counts appear even when a step
                    // threw.
                    return $"addvia: {how}; backpack {before} -> {inv.AmountOf(id, true, false)}; added={near.CountAddedIngredients()} "
                         + $"active={sys.ActiveStructureNode != null} buildMode={craftAction.InBuildMode}";
                }

                case "cancelplace":
                {
                    TheForest.Player.Actions.PlayerStructurePlaceAction act = BuildBook.PlaceAction;
                    if (act == null || !act.InPlacementMode) return "not placing";
                    // The reply reads InPlacementMode again to show whether the exit took effect.
                    act.ExitPlacementMode();
                    return $"placement cancelled: placing={act.InPlacementMode}";
                }

                case "addingredient":
                {
                    // Same nearest-node search and item-id handling as addvia, but calls
                    // TryAddIngredient on the node directly.
                    int id = (int)NumArg(1, 0f);
                    Vector3 p = Player.Root.transform.position;
                    Sons.Crafting.Structures.StructureCraftingNode near = null;
                    float bestD = 30f;
                    foreach (var n in Sons.Crafting.Structures.StructureCraftingNode.StructureNodes)
                        if (n != null && Vector3.Distance(n.transform.position, p) < bestD)
                        { near = n; bestD = Vector3.Distance(n.transform.position, p); }
                    if (near == null) return "no node";
                    TheForest.Items.Inventory.PlayerInventory inv = TheForest.Utils.LocalPlayer.Inventory;
                    int before = inv.AmountOf(id, true, false);
                    string outcome;
                    // Each call has its own try, so a failure in one still leaves the others'
                    // values in the reply. Values that could not be read show "?".
                    try { outcome = near.TryAddIngredient(id, 1, true).ToString(); }
                    catch (Exception e) { outcome = "threw " + e.GetType().Name; }
                    string now = "?", next = "?";
                    try { now = inv.AmountOf(id, true, false).ToString(); } catch { }
                    try { next = near.GetNextRequiredIngredientId().ToString(); } catch { }
                    return $"TryAddIngredient({id}) = {outcome}; backpack {before} -> {now}; "
                         + $"added={near.CountAddedIngredients()} next={next}";
                }

                case "equip":
                {
                    TheForest.Items.Inventory.PlayerInventory inv = TheForest.Utils.LocalPlayer.Inventory;
                    if (inv == null) return "no inventory";
                    // The item id is truncated to an int. The three flags are passed as false.
                    bool equipped = inv.TryEquip((int)NumArg(1), false, false, false);
                    return $"TryEquip({(int)NumArg(1)}) = {equipped}";
                }

                case "pause":
                {
                    // FindObjectsOfTypeAll also finds inactive menus, and the first one is used.
                    var menus = Resources.FindObjectsOfTypeAll<Sons.Gui.PauseMenu>();
                    if (menus.Length == 0) return "no PauseMenu";
                    Sons.Gui.PauseMenu menu = menus[0];
                    // "pause off" closes the menu. Anything else, including no word, opens it.
                    if (args.Length > 1 && args[1] == "off")
                    {
                        menu.Close();
                        return "pause menu closed";
                    }
                    menu.Open();
                    return $"pause menu opened (active={Sons.Gui.PauseMenu.IsActive})";
                }

                case "setting":
                    // Words after the setting name are rejoined with single spaces as the value. A
                    // null result from SetFromText becomes the "no setting" reply.
                    return VRConfig.SetFromText(args[1], string.Join(" ", args.Skip(2))) ?? "no setting " + args[1];

                case "finditem":
                {
                    // Case-insensitive regex matched against item names. Every hit is printed as
                    // name=id.
                    var re = new System.Text.RegularExpressions.Regex(args[1],
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var sb = new System.Text.StringBuilder();
                    foreach (var item in Sons.Items.Core.ItemDatabaseManager.Items)
                        if (item != null && re.IsMatch(item.Name))
                            sb.Append($" {item.Name}={item.Id}");
                    return sb.Length > 0 ? sb.ToString() : "none";
                }

                case "additem":
                {
                    TheForest.Items.Inventory.PlayerInventory inv = TheForest.Utils.LocalPlayer.Inventory;
                    // The count defaults to 1 when argument 2 is absent.
                    bool added = inv.AddItem((int)NumArg(1), args.Length > 2 ? (int)NumArg(2) : 1, true, false, null);
                    return $"AddItem({(int)NumArg(1)}) = {added}, now have {inv.AmountOf((int)NumArg(1), true, false)}";
                }

                case "gun":
                    return GunDiag();

                case "fire":
                {
                    Sons.Weapon.RangedWeaponController gun = HeldGunController();
                    if (gun == null) return "no gun held";
                    // The shot counter is compared before and after FireWeapon to tell whether a
                    // shot was registered.
                    int shots = GunAim.Shots;
                    gun.FireWeapon();
                    return GunAim.Shots > shots ? GunAim.LastShot : "FireWeapon ran but no shot (" + GunDiag() + ")";
                }

                case "reload":
                {
                    Sons.Weapon.RangedWeaponController gun = HeldGunController();
                    if (gun == null) return "no gun held";
                    // CanReload is read before Reload so the reply shows whether a reload was
                    // expected.
                    bool canReload = gun.CanReload();
                    gun.Reload();
                    return $"Reload (canReload={canReload})";
                }

                case "gunlaser":
                    // Exactly "on" forces the laser. The reply also shows what UiPanel last
                    // recorded for the gun ray.
                    GunAim.ForceLaser = args[1] == "on";
                    return $"laser forced {GunAim.ForceLaser}, drawn={UiPanel.GunRayOn} from={UiPanel.GunRayFrom} to={UiPanel.GunRayTo}";

                case "ikcomponents":
                {
                    GameObject player = GameObject.Find("LocalPlayer");
                    var re = new System.Text.RegularExpressions.Regex(
                        args.Length > 1 ? args[1] : "ik|aim|look|spine|constraint|rig|animat|bone|procedural",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var sb = new System.Text.StringBuilder();
                    // Only components on active objects are searched.
                    foreach (var b in player.GetComponentsInChildren<Behaviour>(false))
                    {
                        if (b == null) continue;
                        string type = b.GetIl2CppType().FullName;
                        if (re.IsMatch(type))
                            sb.Append($"\n   {(b.enabled ? "ON " : "off")} {type} on '{b.name}'");
                    }
                    return sb.ToString();
                }

                case "holder":
                {
                    GameObject player = GameObject.Find("LocalPlayer");
                    var sb = new System.Text.StringBuilder();
                    foreach (var constraint in player.GetComponentsInChildren<UnityEngine.Animations.ParentConstraint>(false))
                    {
                        string path = constraint.name;
                        // The path stops below the player root, so it is relative to LocalPlayer.
                        for (Transform ancestor = constraint.transform.parent; ancestor != null && ancestor != player.transform; ancestor = ancestor.parent)
                            path = ancestor.name + "/" + path;
                        sb.Append($"\n   {path} active={constraint.constraintActive} weight={constraint.weight} sources={constraint.sourceCount} locked={constraint.locked}");
                        // Each constraint source is listed with its weight and its translation and
                        // rotation offsets.
                        for (int i = 0; i < constraint.sourceCount; i++)
                        {
                            UnityEngine.Animations.ConstraintSource src = constraint.GetSource(i);
                            sb.Append($"\n      src[{i}] '{(src.sourceTransform != null ? src.sourceTransform.name : "-")}' w={src.weight} "
                                + $"posOff={constraint.GetTranslationOffset(i)} rotOff={constraint.GetRotationOffset(i)}");
                        }
                    }
                    return sb.ToString();
                }

                case "toggle":
                {
                    GameObject player = GameObject.Find("LocalPlayer");
                    int n = 0;
                    // Inactive objects are included. The match is a case-sensitive substring of
                    // the full type name, and "on" enables while anything else disables.
                    foreach (var b in player.GetComponentsInChildren<Behaviour>(true))
                        if (b != null && b.GetIl2CppType().FullName.Contains(args[1]))
                        { b.enabled = args[2] == "on"; n++; }
                    return $"{n} '{args[1]}' -> {args[2]}";
                }

                case "barrel":
                    // Argument 1 is truncated to an int and stored as the barrel source selector.
                    GunAim.BarrelSource = (int)NumArg(1);
                    return "barrel source = " + GunAim.BarrelSource;

                case "gunconstraint":
                    // Exactly "off" sets SkipConstraint, and any other word clears it.
                    GunAim.SkipConstraint = args[1] == "off";
                    return "skip constraint = " + GunAim.SkipConstraint;

                case "settingsfile":
                    // Returns the raw settings file, or a note with its path when it does not
                    // exist.
                    return System.IO.File.Exists(VRConfig.FilePath)
                        ? System.IO.File.ReadAllText(VRConfig.FilePath)
                        : "no " + VRConfig.FilePath;

                case "uiclickname":
                {
                    foreach (var btn in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>())
                    {
                        // The first active button whose object name equals argument 1 exactly is
                        // clicked through its onClick event.
                        if (btn == null || !btn.isActiveAndEnabled || btn.name != args[1]) continue;
                        btn.onClick.Invoke();
                        return "pressed " + args[1];
                    }
                    return "no active button named " + args[1];
                }

                case "setup":
                    return $"setup: showing={SetupWizard.Showing} page={SetupWizard.Page} status='{SetupWizard.Status}' "
                        + $"run_setup={VRConfig.RunSetup?.Value} scale={VRConfig.HeightScale?.Value:0.00}";

                case "uiclick":
                {
                    // All remaining words, lower-cased, form the label to match.
                    string want = string.Join(" ", args.Skip(1)).ToLowerInvariant();
                    foreach (var btn in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>())
                    {
                        if (btn == null || !btn.isActiveAndEnabled || !btn.interactable) continue;
                        string label = "";
                        // The TextMeshPro label is preferred, and the legacy UI Text is used only
                        // when there is none.
                        var tmpText = btn.GetComponentInChildren<TMPro.TMP_Text>();
                        if (tmpText != null) label = tmpText.text;
                        else
                        {
                            var uiText = btn.GetComponentInChildren<UnityEngine.UI.Text>();
                            if (uiText != null) label = uiText.text;
                        }
                        // Whole-label comparison after trimming and lower-casing, so "Continue "
                        // matches "continue".
                        if (label.Trim().ToLowerInvariant() != want) continue;
                        btn.onClick.Invoke();
                        return $"pressed '{label}' ({btn.name})";
                    }
                    return "no active button '" + want + "'";
                }

                case "buttons":
                {
                    var sb = new System.Text.StringBuilder();
                    int n = 0;
                    foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                    {
                        if (mb == null || !mb.isActiveAndEnabled) continue;
                        bool clickable = false;
                        // The cast is wrapped because TryCast on some objects can throw, and those
                        // are treated as not clickable.
                        try { clickable = mb.TryCast<UnityEngine.EventSystems.IPointerClickHandler>() != null; } catch { }
                        if (!clickable) continue;
                        string label = "";
                        var tmpText = mb.GetComponentInChildren<TMPro.TMP_Text>();
                        if (tmpText != null) label = tmpText.text;
                        // All clickable handlers are counted, and the first forty are listed with
                        // their labels.
                        if (n++ < 40)
                            sb.Append($"\n   [{mb.GetIl2CppType().Name}] '{mb.name}' label='{label.Trim()}'");
                    }
                    return $"{n} clickable" + sb;
                }

                case "uiclick2":
                {
                    string want = string.Join(" ", args.Skip(1)).ToLowerInvariant();
                    foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                    {
                        if (mb == null || !mb.isActiveAndEnabled) continue;
                        UnityEngine.EventSystems.IPointerClickHandler handler = null;
                        try { handler = mb.TryCast<UnityEngine.EventSystems.IPointerClickHandler>(); } catch { }
                        if (handler == null) continue;
                        var tmpText = mb.GetComponentInChildren<TMPro.TMP_Text>();
                        string label = tmpText != null ? tmpText.text.Trim().ToLowerInvariant() : "";
                        // A handler qualifies when its label equals the text or its object name
                        // contains it. With no words the text is empty, every name contains it,
                        // and the first handler found is clicked.
                        if (label != want && !mb.name.ToLowerInvariant().Contains(want)) continue;
                        var events = UnityEngine.EventSystems.EventSystem.current;
                        // A synthetic left-button pointer event for the current EventSystem is
                        // sent straight to the handler.
                        handler.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(events)
                            { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
                        return $"clicked '{mb.name}' ({mb.GetIl2CppType().Name}) label='{label}'";
                    }
                    return "nothing matching '" + want + "'";
                }

                case "buildaim":
                    return $"build aim: calls={BuildAim.Calls} lastRay origin={BuildAim.LastRay.origin} dir={GunAim.Fmt(BuildAim.LastRay.direction)}";

                case "climb":
                    return "climb: " + ClimbMotion.Last;

                case "crouch":
                    return "crouch: " + RealCrouch.Last + " pressing=" + RealCrouch.PressCrouch;

                case "eat":
                {
                    string vitals = "";
                    try
                    {
                        Vitals v = TheForest.Utils.LocalPlayer.Vitals;
                        // Vitals are read inside a try, so a missing player or vitals object just
                        // leaves this part empty.
                        vitals = $" food={v.GetFullnessFactor():0.000} water={v.GetHydrationFactor():0.000}";
                    }
                    catch { }
                    int owned = 0;
                    // The item id defaults to 441 and must match the one echoed in the reply
                    // below.
                    try { owned = TheForest.Utils.LocalPlayer.Inventory.AmountOf((int)NumArg(1, 441f), true, false); } catch { }
                    return Eating.Describe() + vitals + $" owned({(int)NumArg(1, 441f)})={owned}";
                }

                case "waternode":
                {
                    InteractableWaterNode best = null;
                    float bestD = float.MaxValue;
                    // Nearest water node to the body, with no distance limit.
                    foreach (InteractableWaterNode w in UnityEngine.Object.FindObjectsOfType<InteractableWaterNode>())
                    {
                        if (w == null) continue;
                        float d = Vector3.Distance(w.transform.position, _rig.BodyPosition);
                        if (d < bestD) { bestD = d; best = w; }
                    }
                    if (best == null) return "none";
                    Vector3 wp = best.transform.position;
                    return $"nearest water node '{best.name}' d={bestD:0.0} at {wp.x:0.00} {wp.y:0.00} {wp.z:0.00}";
                }

                case "tomouth":
                {
                    // Argument 2 pushes the point along the head's forward, in metres, from the
                    // mouth position.
                    Vector3 mouth = Eating.MouthPos
                        + _rig.HeadWorldRotation * new Vector3(0f, 0f, NumArg(2, 0f));
                    HandArg(1).Pos = Quaternion.Inverse(Quaternion.Euler(0f, _rig.CenterYaw, 0f))
                        * (_rig.WorldToTracking(mouth) - _rig.CenterPosition);
                    return "hand at mouth";
                }

                case "archery":
                    return Archery.Describe() + " | " + ManualReload.Describe();

                case "rpart":
                {
                    Vector3 spot;
                    // "rest" uses the bow rest plus argument 2 metres along the bow's aim. "hip"
                    // uses a fixed body-frame offset from the head. Any other word sets a fixed
                    // tracking-space position directly and returns early.
                    if (args[1] == "rest") spot = GunAim.BowRestPos + GunAim.BowAim * NumArg(2, 0f);
                    else if (args[1] == "hip") spot = _rig.BodyPosition
                        + _rig.BodyRotation * (_rig.HeadLocalPosition + new Vector3(0.15f, -0.6f, 0.05f));
                    else { _right.Pos = new Vector3(0.15f, 0f, -0.15f); return "right hand over shoulder"; }
                    _right.Pos = Quaternion.Inverse(Quaternion.Euler(0f, _rig.CenterYaw, 0f))
                        * (_rig.WorldToTracking(spot) - _rig.CenterPosition);
                    return "right hand at " + args[1];
                }

                case "throwstate":
                {
                    int rocks = 0;
                    // Each inventory read has its own try so a missing inventory leaves the counts
                    // at 0 instead of failing the command.
                    try { rocks = TheForest.Utils.LocalPlayer.Inventory.AmountOf(393, true, false); } catch { }
                    int grenades = 0, molotovs = 0;
                    try
                    {
                        grenades = TheForest.Utils.LocalPlayer.Inventory.AmountOf(381, true, false);
                        molotovs = TheForest.Utils.LocalPlayer.Inventory.AmountOf(388, true, false);
                    }
                    catch { }
                    Sons.Weapon.RangedWeaponController held = GunAim.Held;
                    string weaponState = "";
                    try
                    {
                        // Weapon fields are read only when a ranged weapon is held, and a throw
                        // while reading them is ignored.
                        if (held != null) weaponState = $" attackState={held._attackState} inAttack={held.IsInAttackState()} blockFiring={held._blockFiring}";
                    }
                    catch { }
                    return Throwing.Describe()
                        + $" rocks={rocks} grenades={grenades} molotovs={molotovs} shots={GunAim.Shots} throwsSeen={GunAim.GameThrows}{weaponState} fling='{WorldGrab.LastFlung}' | {GunAim.LastThrow}";
                }

                case "gps":
                    // "gps flip" toggles the mirror flag. Otherwise the GPS status is reported.
                    if (args.Length > 1 && args[1] == "flip")
                    { GpsVR.FlipMirror = !GpsVR.FlipMirror; return "flip=" + GpsVR.FlipMirror; }
                    return GpsVR.Last + " " + GpsVR.MirrorInfo + " device=" + GpsVR.DevicePath + " mode=" + Settings.GpsMode;

                case "panel":
                    // Exactly "on" forces the panel, and any other word clears it.
                    PanelForced = args[1] == "on";
                    return "menu panel forced " + PanelForced;

                case "hud":
                    return "hud: " + WristHud.Last + " visible=" + WristHud.WatchVisible;

                case "fistl":
                    // The Euler angles from arguments 1 to 3 are combined with the inverse of the
                    // Hands right calibration, or identity when Hands is null.
                    Quaternion calibration = SonsVRMod.Hands != null ? SonsVRMod.Hands.CalibrationRight : Quaternion.identity;
                    _left.Rot = Quaternion.Euler(NumArg(1), NumArg(2), NumArg(3)) * Quaternion.Inverse(calibration);
                    return "ok";

                case "fist":
                {
                    Quaternion cal = SonsVRMod.Hands != null ? SonsVRMod.Hands.CalibrationRight : Quaternion.identity;
                    FakeHand fist = HandArg(1);
                    // Roll, argument 4, is optional and defaults to 0. The calibration is applied
                    // as in fistl.
                    fist.Rot = Quaternion.Euler(NumArg(2), NumArg(3), args.Length > 4 ? NumArg(4) : 0f) * Quaternion.Inverse(cal);
                    return "ok";
                }

                case "fakehead":
                    // A bare "fakehead" turns it on. Otherwise only "on" does.
                    ForceFakeHead = args.Length >= 2 ? args[1] == "on" : true;
                    return "fake head " + (ForceFakeHead ? "ON" : "OFF");

                case "headpitch":
                    // The pitch in degrees is stored for the simulated head, 0 by default.
                    SimHeadPitch = NumArg(1, 0f);
                    return "simulated head pitched " + SimHeadPitch + " deg";

                case "treestate":
                {
                    GameObject player = GameObject.Find("LocalPlayer");
                    if (player == null) return "no player";
                    // Nearest active TreeCutManager to the player.
                    var tree = UnityEngine.Object.FindObjectsOfType<Sons.Gameplay.TreeCutting.TreeCutManager>()
                        .Where(t => t != null && t.isActiveAndEnabled)
                        .OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position)).FirstOrDefault();
                    if (tree == null) return "no cut tree nearby";
                    Transform root = tree.transform.root;
                    int barkTotal = 0, barkAlive = 0, woodTotal = 0, woodAlive = 0;
                    // Inactive renderers are included in the totals. Alive means active in the
                    // hierarchy and enabled.
                    foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null) continue;
                        if (r.name.Contains("BarkFrac")) { barkTotal++; if (r.gameObject.activeInHierarchy && r.enabled) barkAlive++; }
                        else if (r.transform.parent != null && r.transform.parent.name.Contains("CutGrid"))
                        { woodTotal++; if (r.gameObject.activeInHierarchy && r.enabled) woodAlive++; }
                    }
                    bool hit = false;
                    // Each tree field is read in its own try, so an exception shows as false or
                    // "?" instead of aborting the report.
                    try { hit = tree.HasBeenHit(); } catch { }
                    string broken = "?";
                    try { broken = tree._broken.ToString(); } catch { }
                    // Transform.Find looks for a child named "Top" under the tree root. When it is
                    // missing, the report says top=gone.
                    Transform tip = root.Find("Top");
                    // The tilt is the angle between the top's up axis and world up. 0° means still
                    // upright.
                    string lean = tip != null ? $"topY={tip.position.y:0.00} topTilt={Vector3.Angle(tip.up, Vector3.up):0}deg" : "top=gone";
                    return $"tree '{root.name}' dist={Vector3.Distance(tree.transform.position, player.transform.position):0.0} hasBeenHit={hit} broken={broken} {lean} "
                         + $"bark {barkAlive}/{barkTotal} intact, wood chunks {woodAlive}/{woodTotal} intact";
                }

                case "idamage":
                {
                    GameObject player = GameObject.Find("LocalPlayer");
                    var tree = UnityEngine.Object.FindObjectsOfType<Sons.Gameplay.TreeCutting.TreeCutManager>()
                        .Where(t => t != null && t.isActiveAndEnabled)
                        .OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position)).FirstOrDefault();
                    if (tree == null) return "no cut tree nearby";
                    var sb = new System.Text.StringBuilder();
                    int n = 0;
                    foreach (var comp in tree.transform.root.GetComponentsInChildren<Component>(true))
                    {
                        if (comp == null) continue;
                        bool isDamage = false;
                        // Counts components that cast to IDamage. The try treats failed casts as
                        // not matching.
                        try { isDamage = comp.TryCast<IDamage>() != null; } catch { }
                        if (!isDamage) continue;
                        Collider col = comp.GetComponent<Collider>();
                        // All matches are counted, and the first 25 are described with tag, layer
                        // and collider state.
                        if (n++ < 25) sb.Append($"\n   {comp.gameObject.name}: {comp.GetIl2CppType().Name} tag={comp.gameObject.tag} layer={comp.gameObject.layer} active={comp.gameObject.activeInHierarchy} "
                            + $"collider={(col != null ? col.GetIl2CppType().Name + (col.isTrigger ? "(trigger)" : "") + (col.enabled ? "" : "(off)") : "none")}");
                    }
                    return $"{n} IDamage components on '{tree.transform.root.name}'" + sb;
                }

                case "fake":
                    // A bare "fake" turns the fake controllers on. Otherwise only "on" does.
                    FakeActive = args.Length >= 2 ? args[1] == "on" : true;
                    // Turning off clears the held-button masks and timed presses on both hands, so
                    // no button stays pressed once they are switched back on.
                    if (!FakeActive) { _left.Held = _right.Held = 0; _left.Timed.Clear(); _right.Timed.Clear(); }
                    return "fake controllers " + (FakeActive ? "ON" : "OFF");

                case "hand":
                    // Writes the raw hand position with no space conversion.
                    HandArg(1).Pos = new Vector3(NumArg(2), NumArg(3), NumArg(4));
                    return "ok";

                case "rot":
                    // Writes the hand rotation directly from Euler angles, without the calibration
                    // that fist applies.
                    HandArg(1).Rot = Quaternion.Euler(NumArg(2), NumArg(3), NumArg(4));
                    return "ok";

                case "tree":
                {
                    // Searches the player's whole hierarchy, inactive included, for the first
                    // transform with exactly this name.
                    Transform found = GameObject.Find("LocalPlayer").GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(t => t.name == args[1]);
                    if (found == null) return "no " + args[1];
                    var sb = new System.Text.StringBuilder();
                    // The dump depth defaults to 5 levels.
                    var st = new DumpState { max = (int)NumArg(2, 5f), sb = sb }; DumpTree(found, 0, ref st);
                    return sb.ToString();
                }

                case "eyedepth":
                    // The reply echoes NumArg(1), which is 0 when the argument is missing,
                    // matching the value set.
                    _rig.SetEyeDepth(NumArg(1, 0f));
                    return "eye camera depth " + NumArg(1);
                case "canvases":
                { // world-space canvases near the body
                    var sb = new System.Text.StringBuilder();
                    foreach (var c in UnityEngine.Object.FindObjectsOfType<Canvas>())
                    {
                        // Only world-space canvases within 3 m of the body are listed.
                        if (c == null || c.renderMode != RenderMode.WorldSpace) continue;
                        if (Vector3.Distance(c.transform.position, _rig.BodyPosition) > 3f) continue;
                        sb.Append($"\n   '{c.transform.parent?.name}/{c.name}' on={c.enabled} layer={c.gameObject.layer} " +
                            $"order={c.sortingOrder} cam={(c.worldCamera != null ? c.worldCamera.name : "-")} scale={c.transform.lossyScale.x:0.0000}");
                    }
                    return sb.ToString();
                }
                case "custompasses":
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var v in UnityEngine.Object.FindObjectsOfType<UnityEngine.Rendering.HighDefinition.CustomPassVolume>(true))
                    {
                        if (v == null) continue;
                        sb.Append($"\n   '{v.name}' active={v.isActiveAndEnabled} global={v.isGlobal} inject={v.injectionPoint} target={(v.targetCamera != null ? v.targetCamera.name : "-")} passes=[");
                        // Each pass is shown as type:name, and null entries are shown as "null".
                        foreach (var p in v.customPasses) sb.Append(p == null ? "null," : $"{p.GetIl2CppType().Name}:{p.name},");
                        sb.Append("]");
                    }
                    return sb.ToString();
                }
                case "gpslayers":
                {
                    // Both lookups search the player hierarchy, inactive included, by exact name.
                    var all = GameObject.Find("LocalPlayer").GetComponentsInChildren<Transform>(true);
                    Transform canvasT = all.FirstOrDefault(t => t.name == "centralCanvas");
                    Transform dispT = all.FirstOrDefault(t => t.name == "DisplayConsole");
                    Camera main = Camera.main;
                    int eyeMask = _rig.EyeCullingMask;
                    // Each in-mask test checks the object's layer bit. Example: an object on layer
                    // 5 needs bit 0x20 set in the camera's culling mask.
                    return $"canvas layer={LayerOf(canvasT)} display layer={LayerOf(dispT)} " +
                        $"mainCamMask={main?.cullingMask:X8} eyeMask={eyeMask:X8} " +
                        $"canvasInMain={(canvasT != null && main != null && (main.cullingMask & (1 << canvasT.gameObject.layer)) != 0)} " +
                        $"canvasInEye={(canvasT != null && (eyeMask & (1 << canvasT.gameObject.layer)) != 0)} " +
                        $"otherCams=[{string.Join(",", Camera.allCameras.Select(c => $"{c.name}:d{c.depth}:0x{c.cullingMask:X8}"))}]";
                }
                case "emptyammo":
                {
                    // Null-conditional through held gun, weapon and ammo, so any missing link
                    // gives "no weapon".
                    var ammo = GunAim.Held?.GetRangedWeapon()?.GetAmmo();
                    if (ammo == null) return "no weapon";
                    int before = ammo.GetRemainingAmmo();
                    // Removes exactly the remaining count, so the magazine should read 0
                    // afterwards.
                    if (before > 0) ammo.Remove(before);
                    return "removed " + before + " (ammo now " + ammo.GetRemainingAmmo() + ")";
                }
                case "headheight":
                    SimHeadY = NumArg(1, 0f);
                    return "simulated head height " + SimHeadY;

                case "perf":
                    // "perf start" records the unscaled time and frame count and resets the mod's
                    // timing totals.
                    if (args.Length > 1 && args[1] == "start")
                    { _perfStart = Time.unscaledTime; _perfFrame = Time.frameCount; SonsVRMod.ResetModTiming(); return "perf sampling"; }
                    // Elapsed real time and frames since the last "perf start".
                    float dt = Time.unscaledTime - _perfStart;
                    int df = Time.frameCount - _perfFrame;
                    if (args.Length > 1 && args[1] == "parts")
                        return "mod parts (ms/frame): " + string.Join(", ",
                            SonsVRMod.Sections.OrderByDescending(s => s.Value)
                                .Select(s => $"{s.Key} {s.Value / Mathf.Max(1, SonsVRMod.ModFrames):0.00}"));
                    // Example: 900 frames over 10 s gives 90.0 fps and 1000 × 10 / 900 = 11.1 ms
                    // per frame. The Max calls keep an immediate query from dividing by zero.
                    return $"perf: {df / Mathf.Max(0.001f, dt):0.0} fps over {dt:0.0}s ({1000f * dt / Mathf.Max(1, df):0.0} ms/frame) "
                        + $"mod={SonsVRMod.ModMs / Mathf.Max(1, SonsVRMod.ModFrames):0.00} ms/frame (worst {SonsVRMod.WorstModMs:0.0}) "
                        + $"worstFrame={SonsVRMod.WorstFrameMs:0} ms desktopSkipped={_rig.MainCameraSkipped} vsync={QualitySettings.vSyncCount} targetFps={Application.targetFrameRate}";

                case "bench":
                    return Bench(args);

                case "loadsave":
                {
                    // int.Parse throws when the slot is not a plain integer.
                    int slot = int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture);
                    Sons.Gui.LoadMenu panel = null;
                    // The load panel is found by its exact object name among all loaded menus,
                    // including inactive ones.
                    foreach (var menu in Resources.FindObjectsOfTypeAll<Sons.Gui.LoadMenu>())
                        if (menu != null && menu.name == "SinglePlayerLoadPanel") { panel = menu; break; }
                    if (panel == null) return "no SinglePlayerLoadPanel (not on the title screen yet?)";
                    Sons.Save.GameStateData data = Sons.Save.SaveGameManager.GetData<Sons.Save.GameStateData>(Sons.Save.SaveGameType.SinglePlayer, slot);
                    if (data == null) return "no save data for " + slot;
                    // Hands the slot and its save data to the panel, as its own slot button does.
                    panel.LoadSlotActivated(slot, data);
                    return "loading save " + slot;
                }

                case "cameras":
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var cam in Camera.allCameras)
                    {
                        if (cam == null) continue;
                        var hd = cam.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
                        RenderTexture target = cam.targetTexture;
                        sb.Append($"\n   {cam.name} depth={cam.depth} target={(target == null ? "screen" : target.width + "x" + target.height)} "
                            + $"far={cam.farClipPlane:0} type={cam.cameraType} pass={(hd != null ? hd.fullscreenPassthrough.ToString() : "-")} "
                            + $"custom={(hd != null ? hd.customRenderingSettings.ToString() : "-")} mask=0x{cam.cullingMask:X}");
                    }
                    // allCamerasCount counts enabled cameras, the same set listed above.
                    return $"{Camera.allCamerasCount} enabled cameras" + sb;
                }

                case "eyes":
                    // Toggles only when the state differs from the request. "eyes off" while
                    // enabled toggles off, and "eyes on" while enabled does nothing.
                    if ((args[1] == "off") == _rig.Enabled) _rig.Toggle();
                    return "eyes " + (_rig.Enabled ? "on" : "off");

                case "fs":
                    // With fewer than three words the eye frame settings are described. Otherwise
                    // argument 1 is set to argument 2.
                    return args.Length < 3 ? _rig.DescribeEyeFrameSettings() : _rig.SetEyeFrameSetting(args[1], args[2]);

                case "headturn":
                    _headTurnSpeed = NumArg(1);
                    // Argument 1 is degrees per second, and argument 2 the duration, 5 s by
                    // default.
                    _headTurnUntil = Time.unscaledTime + NumArg(2, 5f);
                    return $"head turning {_headTurnSpeed} deg/s for {NumArg(2, 5f)} s";

                case "glide":
                {
                    GameObject player = Player.Root;
                    if (player == null) return "no player";
                    // The starting height above GroundY is clamped to 0..2 m.
                    _glideLift = Mathf.Clamp(player.transform.position.y - GroundY(player.transform.position), 0f, 2f);
                    _glideSpeed = NumArg(1);
                    _glideUntil = Time.unscaledTime + NumArg(2, 5f);
                    return $"gliding {_glideSpeed} m/s for {NumArg(2, 5f)} s from {player.transform.position} (lift {_glideLift:0.00})";
                }

                case "repeat":
                    _repeatUntil = Time.unscaledTime + NumArg(1);
                    _repeatEvery = NumArg(2);
                    // _repeatNext is reset to 0, which is already in the past on the unscaled
                    // clock.
                    _repeatNext = 0f;
                    // Words from the fourth onward form the command to repeat, rejoined with
                    // single spaces.
                    _repeatCmd = string.Join(" ", args.Skip(3));
                    return $"repeating '{_repeatCmd}' every {_repeatEvery} s for {NumArg(1)} s";

                case "console":
                {
                    string cmd = string.Join(" ", args.Skip(1));
                    // A substring test, so any command containing "save" or "quit" in any case,
                    // for example "autosave", is refused.
                    if (cmd.ToLowerInvariant().Contains("save") || cmd.ToLowerInvariant().Contains("quit"))
                        return "refused (tests never save or quit)";
                    TheForest.DebugConsole console = TheForest.DebugConsole.GetInstance();
                    if (console == null) return "no DebugConsole";
                    console.SendCommand(cmd);
                    return "sent: " + cmd;
                }

                case "aimscreen":
                    // Arguments 2 and 3 are screen x and y with the origin at the top left, as
                    // aimitem produces.
                    return AimAtScreen(HandArg(1), NumArg(2), NumArg(3));

                case "aimitem":
                {
                    int index = (int)NumArg(2);
                    if (index < 0 || index >= _items.Count || _items[index] == null)
                        return "ERROR no such item (run listitems)";
                    // WorldToScreenPoint uses a bottom-left origin. It is flipped to top-left
                    // below: with a 1080-pixel screen, y = 300 becomes 780.
                    Vector3 screen = _rig.GameCamera.WorldToScreenPoint(_items[index].transform.position);
                    return AimAtScreen(HandArg(1), screen.x, Screen.height - screen.y) + " (item " + _items[index].name + ")";
                }

                case "press":
                {
                    Valve.VR.EVRButtonId button = Button(args[2]);
                    // Sets the release time on the unscaled clock, 0.25 s by default. Repeating
                    // the command extends or shortens the same entry.
                    HandArg(1).Timed[button] = Time.unscaledTime + NumArg(3, 0.25f);
                    return $"pressing {button}";
                }

                case "hold":
                {
                    Valve.VR.EVRButtonId button = Button(args[2]);
                    // One bit per button id: id 2 gives mask 0b100.
                    ulong bit = 1ul << (int)button;
                    // A missing fourth word or "on" sets the bit. Any other word clears it.
                    if (args.Length < 4 || args[3] == "on") HandArg(1).Held |= bit;
                    else HandArg(1).Held &= ~bit;
                    return "ok";
                }

                case "stick":
                {
                    FakeHand hand = HandArg(1);
                    hand.Stick = new Vector2(NumArg(2), NumArg(3));
                    // -1 when no duration is given.
                    hand.StickUntil = args.Length > 4 ? Time.unscaledTime + NumArg(4) : -1f;
                    return "ok";
                }

                case "swing":
                {
                    FakeHand hand = HandArg(1);
                    hand.SwingSpeed = NumArg(2, 4f);
                    // The swing lasts a fixed 0.12 s on the unscaled clock.
                    hand.SwingUntil = Time.unscaledTime + 0.12f;
                    return $"swinging at {hand.SwingSpeed} m/s";
                }

                case "sweep":
                {
                    FakeHand hand = HandArg(1);
                    hand.SweepFrom = new Vector3(NumArg(2), NumArg(3), NumArg(4));
                    hand.SweepTo = new Vector3(NumArg(5), NumArg(6), NumArg(7));
                    // The duration has a floor of 0.02 s so the speed below cannot divide by zero.
                    // Example: (0,0,0) to (0,0,1) over 0.25 s reports 4.0 m/s.
                    hand.SweepDur = Mathf.Max(0.02f, NumArg(8, 0.25f));
                    hand.SweepStart = Time.unscaledTime;
                    // The hand starts at the sweep's start point.
                    hand.Pos = hand.SweepFrom;
                    return $"sweeping at {(hand.SweepTo - hand.SweepFrom).magnitude / hand.SweepDur:0.0} m/s";
                }

                case "wstate":
                {
                    // The bare x uses Unity's implicit bool, so the first live weaponInfo is used.
                    weaponInfo w = UnityEngine.Object.FindObjectsOfType<weaponInfo>().FirstOrDefault(x => x);
                    if (w == null) return "no weapon";
                    string cols = string.Join(",", w.WeaponColliders.ToArray()
                        .Where(c => c != null)
                        .Select(c => c.name + (c.enabled ? "" : "(off)")));
                    // Each field read goes through Safe, so one failing property does not lose the
                    // rest of the line.
                    return $"swingType={Safe(() => w._swingType)} impactType={Safe(() => w.ImpactType)} active={Safe(() => w.IsActive)} "
                        + $"firstHit={Safe(() => w.FirstHit)} vel={Safe(() => w.Velocity)} noTreeCut={Safe(() => w.NoTreeCut)} "
                        + $"lastImpact={Safe(() => w.LastImpact)} cols=[{cols}] t={Time.time:0.00}";
                }

                case "components":
                {
                    GameObject root = null;
                    // "tree:N" uses entry N of _trees from findtrees. Any other argument is looked
                    // up with GameObject.Find.
                    if (args[1].StartsWith("tree:"))
                    {
                        // int.Parse throws on a non-integer after "tree:". A negative index is not
                        // guarded.
                        int index = int.Parse(args[1].Substring(5));
                        if (index < _trees.Count && _trees[index] != null)
                        {
                            Transform t = _trees[index].transform;
                            var chain = new System.Text.StringBuilder();
                            // Records the tree's chain of names up to the scene root for the
                            // reply.
                            for (Transform ancestor = t; ancestor != null; ancestor = ancestor.parent)
                                chain.Append(ancestor.name).Append(" <- ");
                            // The dump starts from the tree's parent when it has one.
                            root = (t.parent != null ? t.parent : t).gameObject;
                            // args[1] is overwritten with the chain so the reply prints the chain
                            // instead of "tree:N".
                            args[1] = chain.ToString();
                        }
                    }
                    else root = GameObject.Find(args[1]);
                    if (root == null) return "not found";
                    var sb = new System.Text.StringBuilder();
                    // The dump depth defaults to 1.
                    var st = new DumpState { sb = sb }; DumpComponents(root.transform, 0, (int)NumArg(2, 1f), ref st);
                    return "chain: " + args[1] + sb;
                }

                case "actors":
                {
                    GameObject player = GameObject.Find("LocalPlayer");
                    if (player == null) return "no player";
                    float radius = NumArg(1, 80f);
                    // The list is cleared first so the printed indices match later tocreature and
                    // health arguments.
                    _actors.Clear();
                    var found = UnityEngine.Object.FindObjectsOfType<Sons.Ai.Vail.VailActor>().Where(a => a != null)
                        .Select(a => (a, d: Vector3.Distance(a.transform.position, player.transform.position)))
                        .Where(t => t.d <= radius).OrderBy(t => t.d).Take(15).ToList();
                    var sb = new System.Text.StringBuilder();
                    foreach (var (a, d) in found)
                    {
                        // The printed index is the list count before the Add, so it equals the
                        // entry's position in _actors.
                        sb.Append($"\n   [{_actors.Count}] {Safe(() => a.name)} ({Safe(() => a.ActorName)}) dist={d:0.0} dead={Safe(() => a.IsDead)} health={Health(a)}");
                        _actors.Add(a);
                    }
                    return $"{_actors.Count} creatures within {radius}m" + sb;
                }

                case "tocreature":
                {
                    int i = (int)NumArg(1, 0f);
                    if (i < 0 || i >= _actors.Count || _actors[i] == null) return "ERROR run actors first";
                    GameObject player = GameObject.Find("LocalPlayer");
                    Camera cam = _rig.GameCamera;
                    var target = _actors[i].transform.position;
                    // The camera forward flattened to the ground plane. The player is placed that
                    // far back from the creature, on the camera's side.
                    var away = cam.transform.forward; away.y = 0f; away.Normalize();
                    // Argument 2 is the distance in metres, 1.2 by default.
                    Vector3 spot = target - away * NumArg(2, 1.2f);
                    // Onto the ground, not into it.
                    if (Physics.Raycast(spot + Vector3.up * 5f, Vector3.down,
                            out RaycastHit ground, 20f, -1, QueryTriggerInteraction.Ignore))
                        spot.y = ground.point.y + 0.1f;
                    // Warp the whole hierarchy: root and Rigidbody.
                    var rb = player.GetComponent<Rigidbody>();
                    // Velocity is cleared and the Rigidbody position set before the transform so
                    // the body does not drift after the warp.
                    if (rb != null) { rb.velocity = Vector3.zero; rb.position = spot; }
                    player.transform.position = spot;
                    return $"moved next to {Safe(() => _actors[i].name)} at {target}";
                }

                case "health":
                {
                    int i = (int)NumArg(1, 0f);
                    if (i < 0 || i >= _actors.Count || _actors[i] == null) return "ERROR run actors first";
                    // Health and death state are read through the same helpers as in actors.
                    return $"{Safe(() => _actors[i].name)} health={Health(_actors[i])} dead={Safe(() => _actors[i].IsDead)}";
                }

                case "findtrees":
                    // The search radius defaults to 150 m.
                    return FindTrees(NumArg(1, 150f));
                case "totree":
                    // Argument 1 is the tree index and argument 2 the distance, 1.3 m by default.
                    return ToTree((int)NumArg(1), NumArg(2, 1.3f));
                case "dumpfn":
                    // The byte count defaults to 4096.
                    return NativeDump.DumpFunction(Dir, args[1], args[2], (int)NumArg(3, 4096f));
                case "inittree":
                {
                    weaponInfo weapon = UnityEngine.Object.FindObjectsOfType<weaponInfo>().FirstOrDefault(x => x);
                    GameObject player = GameObject.Find("LocalPlayer");
                    Collider playerCollider = player?.GetComponent<Collider>();
                    // Needs a live weaponInfo and a collider on the player object.
                    if (weapon == null || playerCollider == null) return "need a held weapon";
                    // Calls the weapon's tree-impact check once with the player's collider.
                    weapon.CheckTreeImpact(playerCollider);
                    return "CheckTreeImpact ran once";
                }
                case "raw":
                {
                    var sb = new System.Text.StringBuilder();
                    for (int i = 1; i < args.Length; i++)
                    {
                        // Each argument is a hexadecimal address, and eight bytes are read from it
                        // as an Int64.
                        long value = System.Runtime.InteropServices.Marshal.ReadInt64(
                            new IntPtr(Convert.ToInt64(args[i], 16)));
                        sb.Append($"\n   {args[i]} = {value:X}");
                    }
                    return "raw" + sb;
                }
                case "slot":
                    return NativeDump.Slot(args[1], args[2]);

                case "symbols":
                    return NativeDump.DumpSymbols(Dir);

                case "weapon":
                    return WeaponDiag();

                case "meleemode":
                    // Exactly "assist" selects assisted melee. Any other word selects physical.
                    PhysicalMelee.Assisted = args[1] == "assist";
                    return "melee mode " + (PhysicalMelee.Assisted ? "assisted" : "physical");

                case "impacts":
                    // Counters kept by PhysicalMelee and MeleeHooks, shown together so physical
                    // hits can be compared with the game's own impacts.
                    return $"physicalHitsLanded={PhysicalMelee.HitsLanded} treeHits={PhysicalMelee.TreeHits} "
                         + $"weaponImpacts={MeleeHooks.ImpactCount} treeChecks={MeleeHooks.TreeChecks} "
                         + $"barkChunksRemoved={PhysicalMelee.TreeChunksRemoved}";
                case "hover":
                {
                    // Coordinates are in a top-left screen origin, 0 when omitted.
                    int x = (int)NumArg(1, 0f), y = (int)NumArg(2, 0f);
                    // The laser cursor is held off for 2 s so it does not fight the hover
                    // position.
                    SuppressLaserCursorUntil = Time.unscaledTime + 2f;
                    // Flipped to the bottom-left origin: with a 1080-pixel screen, y = 0 becomes
                    // 1079.
                    Win32Input.SetCursorInGame(x, Screen.height - 1 - y, Screen.height);
                    Win32Input.MouseMove(2, 0); Win32Input.MouseMove(-2, 0); // force input poll
                    return $"hover ({x},{y})";
                }
                case "click":
                {
                    int x = (int)NumArg(1, 0f), y = (int)NumArg(2, 0f);
                    // The laser cursor is held off for 1.5 s, shorter than for hover.
                    SuppressLaserCursorUntil = Time.unscaledTime + 1.5f;
                    Win32Input.SetCursorInGame(x, Screen.height - 1 - y, Screen.height);
                    // Press and release are sent back to back as one click.
                    Win32Input.MouseButton(Win32Input.Button.Left, true);
                    Win32Input.MouseButton(Win32Input.Button.Left, false);
                    return $"clicked ({x},{y}) focused={Application.isFocused}";
                }
                case "key":
                {
                    // Key converts the name to a scan code. The key is then tapped down and up.
                    ushort sc = Key(args[1]);
                    Win32Input.Key(sc, true); Win32Input.Key(sc, false);
                    return $"tapped {args[1]} focused={Application.isFocused}";
                }

                case "wait":
                    // Sets the wait end on the unscaled clock, 0 s by default.
                    _waitUntil = Time.unscaledTime + NumArg(1, 0f);
                    return "waiting";

                case "screenshot":
                {
                    // The screenshot is written to Dir as the given name plus .png. Unity writes
                    // it after the frame renders, hence "saving".
                    string path = System.IO.Path.Combine(Dir, args[1] + ".png");
                    ScreenCapture.CaptureScreenshot(path);
                    return "saving " + path;
                }

                case "snapshot":
                    // Only stores the path here. The reply says "will save".
                    _pendingSnapshot = System.IO.Path.Combine(Dir, args[1] + "_eye.png");
                    return "will save " + _pendingSnapshot;

                case "state":
                    return State();

                case "listitems":
                    // "listitems all" passes true. The results fill _items for reachitem and
                    // aimitem.
                    return ListItems(args.Length > 1 && args[1] == "all");

                case "pick":
                    return Pick(NumArg(1), NumArg(2));

                case "invcursor":
                    Transform invCursor = InventoryCursor.Transform;
                    if (invCursor == null) return "no inventory cursor";
                    // The cursor's screen position is reported with the same top-left y flip as
                    // aimitem.
                    Vector3 cursorScreen = _rig.GameCamera.WorldToScreenPoint(invCursor.position);
                    return $"cursor '{invCursor.name}' world={invCursor.position} local={invCursor.localPosition} "
                        + $"screen=({cursorScreen.x:0},{Screen.height - cursorScreen.y:0}) "
                        + $"rect={(invCursor.TryCast<RectTransform>() != null)} "
                        + $"parent={(invCursor.parent != null ? invCursor.parent.name : "-")} hovered={InventoryCursor.Hovered()}";
                case "setcursor":
                    // y is flipped to the bottom-left origin before moving the cursor.
                    return InventoryCursor.MoveToScreen(_rig.GameCamera, NumArg(1), Screen.height - NumArg(2));

                case "mouse":
                    // Relative mouse motion, truncated to whole pixels.
                    Win32Input.MouseMove((int)NumArg(1), (int)NumArg(2));
                    return "moved";

                case "reflect":
                    // The second argument defaults to ".".
                    return Reflect(args[1], args.Length > 2 ? args[2] : ".");

                case "near":
                    return Near(NumArg(1, 4f));

                case "done":
                    // Echoes an optional tag after DONE.
                    return "DONE " + (args.Length > 1 ? args[1] : "");
            }
            // Reached only when no case matched the command word.
            return "ERROR unknown command";

            // Returns the fallback when the index is past the end or the word is not a number.
            // Example: for "hand r 0.1 x", NumArg(3) gives 0 and NumArg(5) also gives 0.
            float NumArg(int index, float fallback = 0f) =>
                index < args.Length
                && float.TryParse(args[index], System.Globalization.NumberStyles.Float, culture, out float value)
                    ? value : fallback;

            // Exactly "l" selects the left hand. Anything else, including "L", selects the right.
            // The word must be present.
            FakeHand HandArg(int index) => args[index] == "l" ? _left : _right;
        }
    }
}
