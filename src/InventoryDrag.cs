using System;
using System.Collections.Generic;
using Sons.Crafting;
using Sons.Inventory;
using UnityEngine;
using Valve.VR;

namespace SonsVR;

// Pick up an item out of the inventory and drop it into the crafting area.
//
// Nothing rides on the grab (no joints, no rigidbodies added): the held transform is moved with
// the hand every frame and put back where it was on release. When it's dropped in the crafting
// area it goes to CraftingSystem.AddIngredient, i.e. the game's own path; an ingredient taken
// out of the area goes through CraftingSystem.RemoveIngredient.
//
// Items are found by their distance to a point on the panel plane rather than by physics overlap.
internal class InventoryDrag
{
    public static int     Added, Removed, Grabbed;
    public static string  Last = "-";

    private readonly VRSession _vr;
    private InventoryLayoutItem _held;
    private string _heldIngredientName;    // held ingredient model: looked up by name on drop
    private Transform _heldT;             // transform being carried
    private Vector3 _homePos; private Quaternion _homeRot;
    private bool _heldFromCraftingArea;
    private ETrackedControllerRole _heldBy;

    public InventoryDrag(VRSession vr) => _vr = vr;

    public bool Holding => _heldT != null;

    /// Returns true while the grab should eat the grip press (don't pass it to hand grab).
    public bool Update(VRSession.Controller c, VRSession.Controller prev, Vector3 point, Vector3 normal,
        ETrackedControllerRole role)
    {
        // A grab starts only on the frame the grip goes down, compared with the previous
        // controller state; holding the grip onto an item never picks it up.
        bool gripHeld = c.Pressed(EVRButtonId.k_EButton_Grip);
        bool pressed = gripHeld && !prev.Pressed(EVRButtonId.k_EButton_Grip);

        if (_heldT == null)
        {
            if (pressed) TryPickUp(point, normal, role);
            // On a successful pick-up this returns true, so the press that started the grab is
            // consumed as well.
            return _heldT != null;
        }
        // The other hand's update returns false and touches nothing, so only the hand that grabbed
        // can carry or drop.
        if (role != _heldBy) return false;                 // first grab hand keeps it
        if (gripHeld)
        {
            // Lifted off the panel along the hit normal; at Scale 1 that is 5 cm in front of the
            // plane.
            if (_heldT != null) _heldT.position = point + normal * Settings.CarryHeight * VRRig.Scale;
            return true;
        }
        // Releasing the grip drops the item wherever the pointer is now.
        Drop(point, normal);
        return false;
    }

    private void TryPickUp(Vector3 point, Vector3 normal, ETrackedControllerRole role)
    {
        // Refreshed on every pick-up, so an ingredient taken off later resolves to an id seen at
        // some scan.
        RememberItemIds();                                // ingredient name -> item id (for taking it off the area)
        // Loose items win over ingredient models, and the ingredient radius is wider (0.09 against
        // 0.06, both scaled).
        var item = NearestItem(point, normal, Settings.GrabRadius * VRRig.Scale);   // loose inventory items
        string ingName = null;
        var t = item != null ? item.transform : null;

        if (t == null)   // else: an ingredient model in the crafting area
        {
            (t, ingName) = NearestIngredientModel(point, normal, 0.09f * VRRig.Scale);
            if (t == null) return;
        }

        _held = item;
        _heldIngredientName = ingName;
        _heldT = t;
        _homePos = t.position; _homeRot = t.rotation;            // where to put it back on release
        _heldBy = role;
        // An ingredient model always counts as from the area; a loose item counts only if its home
        // position lies inside it.
        _heldFromCraftingArea = ingName != null || InCraftingArea(_homePos, normal);   // ingredient models are in the area
        Grabbed++;
        Last = "picked up " + Name() + (_heldFromCraftingArea ? " (from crafting area)" : "");
        _vr.Haptic(role, 2000);
        VRLog.Msg(Last);
    }

    private string Name() => _held != null ? _held.name : (_heldIngredientName ?? "?") + " (ingredient)";

    private void Drop(Vector3 point, Vector3 normal)
    {
        string name = Name();
        try
        {
            // The transform goes home before any crafting call, so a throw below still leaves it
            // in its original place.
            if (_heldT != null) { _heldT.position = _homePos; _heldT.rotation = _homeRot; }   // restore; the game drives it from here on

            bool inArea = InCraftingArea(point, normal);
            CraftingSystem crafting = CraftingSystem.Instance;

            // Moving an item within the same region does nothing but put it back.
            if (inArea && !_heldFromCraftingArea && crafting != null)
            {
                ItemInstance instance = ItemOf(_held);
                if (instance != null)
                {
                    // The count is read before and after, so a throwing add is still judged
                    // correctly.
                    int before = crafting.GetIngredientCount(instance._itemID);
                    // A game error mid-add can still have added it — so judge by the count, not the throw.
                    try { crafting.AddIngredient(instance); } catch (Exception e)
                    { VRLog.Error("Game error while adding " + name + " (checking whether it was added anyway): " + e.Message); }
                    bool added = crafting.GetIngredientCount(instance._itemID) > before;
                    if (added) { Added++; _vr.Haptic(_heldBy, 3500); }
                    Last = added ? "added " + name + " to the crafting area"
                                 : "the game didn't accept " + name + " as an ingredient";
                }
                else
                {
                    Last = "put " + name + " back";
                }
            }
            else if (!inArea && _heldFromCraftingArea && crafting != null)
            {
                // -1 means no id is known; an id of 0 is treated the same way.
                int id = HeldItemId();
                if (id > 0)
                {
                    crafting.RemoveIngredient(id, 1);
                    Removed++;
                    Last = "took " + name + " off the crafting area";
                    _vr.Haptic(_heldBy, 2500);
                }
                else
                {
                    Last = "put " + name + " back";
                }
            }
            else
            {
                Last = "put " + name + " back";
            }
        }
        catch (Exception e) { Last = "drop failed: " + e.Message; }
        // This runs even after a failed drop, because the catch above swallows the exception;
        // _heldBy and _heldFromCraftingArea are overwritten on the next pick-up instead.
        _held = null; _heldIngredientName = null; _heldT = null;
        VRLog.Msg(Last);
    }

    /// <summary>
    /// This neither calls the crafting system nor changes the counters or Last.
    /// </summary>
    public void Cancel()   // menu closed / paused while holding: put the item back where it was
    {
        if (_heldT == null) return;
        _heldT.position = _homePos; _heldT.rotation = _homeRot;
        _held = null; _heldIngredientName = null; _heldT = null;
    }

    // Loose item objects are named like "CattailLayoutItem(Clone)"; ingredient models sit under
    // "<Ingredient>IngredientLayoutGroup" objects. To take an ingredient off the area we need its
    // ItemID — remember the ids of the items currently present by base name.
    private static readonly Dictionary<string, int> _idByName = new();
    /// <summary>
    /// The map is static and never cleared: entries outlive their items, and a later item with the
    /// same base name overwrites the id.
    /// </summary>
    private static void RememberItemIds()
    {
        foreach (var li in GameObject.FindObjectsOfType<InventoryLayoutItem>())
        {
            if (li == null) continue;
            ItemInstance inst = ItemOf(li);
            if (inst == null) continue;
            string baseName = BaseName(li.name, "LayoutItem");   // "CattailLayoutItem(Clone)" -> "Cattail"
            if (baseName.Length > 0) _idByName[baseName] = inst._itemID;
        }
    }
    private int HeldItemId()
    {
        if (_held != null) return ItemOf(_held)?._itemID ?? -1;
        return _heldIngredientName != null && _idByName.TryGetValue(_heldIngredientName, out int id) ? id : -1;
    }
    /// <summary>
    /// Returns "" when the suffix is missing or starts the name ("LayoutItem" -&gt; ""); callers
    /// treat "" as no match.
    /// </summary>
    private static string BaseName(string name, string suffix)
    {
        int i = name.IndexOf(suffix, StringComparison.Ordinal);
        return i > 0 ? name.Substring(0, i) : "";
    }

    // The ingredient models in the crafting area (under CraftingSystem.IngredientLayoutGroups).
    // Returns the model's transform + its ingredient base name.
    private static (Transform t, string name) NearestIngredientModel(Vector3 point, Vector3 normal, float radius)
    {
        try
        {
            var root = CraftingSystem.Instance?.IngredientLayoutGroups;   // the container the models sit under
            if (root == null) return (null, null);
            // Only colliders strictly closer than the radius qualify.
            Transform best = null; float bestD = radius;
            // Inactive objects are skipped, and colliders on the root itself are included.
            foreach (var c in root.GetComponentsInChildren<Collider>(false))
            {
                if (c == null || !c.enabled) continue;
                // Distance is measured in the panel plane, so depth in front of or behind the
                // panel is ignored.
                float d = Vector3.ProjectOnPlane(c.transform.position - point, normal).magnitude;
                if (d < bestD) { bestD = d; best = c.transform; }
            }
            if (best == null) return (null, null);
            // find the "<Ingredient>IngredientLayoutGroup" ancestor name → base ingredient name; no name if none matches
            for (Transform p = best; p != null && p != root; p = p.parent)
            {
                string baseName = BaseName(p.name, "IngredientLayoutGroup");
                if (baseName.Length > 0) return (best, baseName);
            }
            // With no name, HeldItemId yields -1, so this model can't be taken off the area.
            return (best, null);
        }
        catch { return (null, null); }
    }

    /// Item is a layout object living under the crafting area's IngredientLayoutGroups.
    public static bool IsIngredient(InventoryLayoutItem item)
    {
        try
        {
            Transform row = CraftingSystem.Instance?.IngredientLayoutGroups;
            // IsChildOf is also true when the item is the row itself.
            return row != null && item != null && item.transform.IsChildOf(row);
        }
        catch { return false; }
    }

    /// First active ingredient object in the crafting area.
    public static Transform FirstIngredient()
    {
        try
        {
            Transform row = CraftingSystem.Instance?.IngredientLayoutGroups;
            if (row == null) return null;
            foreach (Collider c in row.GetComponentsInChildren<Collider>(false))
                if (c != null && c.enabled) return c.transform;
        }
        catch { }
        return null;
    }

    private static ItemInstance ItemOf(InventoryLayoutItem item)
    {
        if (item == null) return null;
        try { return item.ItemInstance; } catch { return null; }
    }

    /// True when `point` lies within the crafting area: within 0.5 either side of the area's origin
    /// along its horizontal axis, and between 0.08 and 0.58 out along its forward axis. Requires the
    /// look ray's hit normal — the area's plane is the panel's plane.
    public static bool InCraftingArea(Vector3 point, Vector3 normal)
    {
        // Bounds are in world units and don't scale with VRRig.Scale. Example: origin + fwd*0.3 +
        // right*0.2 is inside, while origin + fwd*0.05 is outside.
        if (!AreaFrame(normal, out Vector3 origin, out Vector3 right, out Vector3 fwd)) return false;
        Vector3 d = point - origin;
        float along = Vector3.Dot(d, right), across = Vector3.Dot(d, fwd);
        return Mathf.Abs(along) <= Settings.CraftingAreaHalfWidth && across >= Settings.CraftingAreaNear && across <= Settings.CraftingAreaFar;
    }

    /// The crafting-area centre, from the same frame the containment test uses; null if unmeasurable.
    public static Vector3? CraftingAreaCenter()
    {
        Transform cam = InventoryCursor.Transform;
        // The normal comes from the cursor's parent, or world up when there is none.
        if (!AreaFrame(normal: cam != null && cam.parent != null ? cam.parent.up : Vector3.up,
            out Vector3 origin, out _, out Vector3 fwd)) return null;
        // 0.33 is the middle of the 0.08–0.58 forward band, at zero sideways offset.
        return origin + fwd * 0.33f;
    }

    // Shared geometry: origin at the IngredientLayoutGroups position; forward is the main camera's
    // forward projected onto the panel plane, right is normal × forward.
    private static bool AreaFrame(Vector3 normal, out Vector3 origin, out Vector3 right, out Vector3 fwd)
    {
        // Assigned before the try, so every false return leaves all three at zero.
        origin = right = fwd = default;
        try
        {
            var cs = CraftingSystem.Instance;
            Transform anchor = cs != null ? cs.IngredientLayoutGroups : null;
            Camera cam = Camera.main;
            if (anchor == null || cam == null) return false;
            origin = anchor.position;
            fwd = Vector3.ProjectOnPlane(cam.transform.forward, normal).normalized;
            right = Vector3.Cross(normal, fwd);
            // A camera looking straight along the normal projects to zero; normalized then returns
            // zero and this fails, while any usable direction has a squared length of 1.
            return fwd.sqrMagnitude > 0.5f;
        }
        catch { return false; }
    }

    public static InventoryLayoutItem NearestItem(Vector3 point, Vector3 normal, float radius)
    {
        InventoryLayoutItem best = null; float bestD = radius;
        foreach (var li in GameObject.FindObjectsOfType<InventoryLayoutItem>())
        {
            // Inactive items are skipped; the search covers every InventoryLayoutItem in the
            // scene.
            if (li == null || !li.gameObject.activeInHierarchy) continue;
            float d = Vector3.ProjectOnPlane(li.transform.position - point, normal).magnitude;  // the panel is a plane: radius is in-plane
            if (d < bestD) { bestD = d; best = li; }
        }
        return best;
    }
}
