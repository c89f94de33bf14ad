using HarmonyLib;
using TheForest.Utils;
using UnityEngine;

namespace SonsVR;

/// <summary>
/// The blueprint book, paged by finger: the right hand's fingertip presses the book's parts through
/// the game's own interaction callbacks.
/// </summary>
internal static class BuildBook
{
    private static VRSession _vr;
    private static VRRig _rig;

    /// <summary>Item id of the blueprint book.</summary>
    public const int BookItemId = 552;

    private static Sons.Weapon.BlueprintBookController _book;
    private static Sons.Crafting.HeldBookInteraction _touching;
    private static readonly System.Collections.Generic.List<Sons.Crafting.HeldBookInteraction> _parts = new();
    private static float _nextPress;
    public static int Presses;
    public static string LastEvent = "";
    public static string History = "";
    public static bool Active { get; private set; }

    public static void Init(VRSession vr, VRRig rig)
    {
        _vr = vr;
        _rig = rig;
    }

    private static TheForest.Player.Actions.PlayerStructurePlaceAction _place;
    public static TheForest.Player.Actions.PlayerStructurePlaceAction PlaceAction
    {
        get
        {
            // The lookup is cached after the first find and includes inactive children.
            if (_place == null && Player.Root != null)
                _place = Player.Root.GetComponentInChildren<TheForest.Player.Actions.PlayerStructurePlaceAction>(true);
            return _place;
        }
    }

    public static void Update()
    {
        Active = false;
        // Leaving this mode clears the touch, so the next contact presses at once.
        if (Settings.BookMode != "Touch with finger" || !SonsVRMod.VRActive
            || SonsVRMod.MenuCursor || UiPanel.InventoryOpen)
        {
            _touching = null;
            return;
        }

        if (!BookHeld())
        {
            // Not held: forget the book and look it up again next time.
            _book = null;
            _touching = null;
            return;
        }
        // The book is looked up again when it is lost or disabled, and the part list is rebuilt
        // from the new book.
        if (_book == null || !_book.isActiveAndEnabled)
        {
            _book = UnityEngine.Object.FindObjectOfType<Sons.Weapon.BlueprintBookController>();
            _parts.Clear();
            if (_book == null) return;
            Collect();
        }
        Active = true;

        if (!_book.IsItemIdle()) return; // mid turn or flick: pressing is off

        var c = _vr.GetController(Valve.VR.ETrackedControllerRole.RightHand);
        if (!c.PoseValid) return;
        // The offset is 5 cm along the controller's forward in tracking space, before conversion
        // to world space.
        var tip = _rig.TrackingToWorld(c.Position + c.Rotation * new Vector3(0f, 0f, 0.05f)); // fingertips, not palm
        // A press needs the fingertip within 1.5 cm, and release needs it beyond 3.75 cm, both
        // scaled by world size. The gap stops repeated presses while hovering at an edge.
        var part = Nearest(tip, Settings.BookTouchReach * VRRig.WorldScaleNow);
        if (part == null)
        {
            // Let go only once clear of the wider release distance.
            if (Nearest(tip, 0.0375f * VRRig.WorldScaleNow) == null) _touching = null;
            return;
        }
        if (_touching != null) return; // held against one press, whatever is under it now
        _touching = part;
        // _touching is already set here, so a touch that arrives during the 0.35 s cooldown is
        // used up without a press.
        if (Time.unscaledTime < _nextPress) return;
        Press(part);
    }

    /// <summary>Whether either hand holds the book.</summary>
    private static bool BookHeld()
    {
        try
        {
            var inv = LocalPlayer.Inventory;
            if (inv == null) return false;
            var l = inv.LeftHandItem;
            var r = inv.RightHandItem;
            // Either hand counts, and any exception counts as not held.
            return (l != null && l._itemID == BookItemId) || (r != null && r._itemID == BookItemId);
        }
        catch { return false; }
    }

    private static void Collect()
    {
        if (_book._tabs != null) foreach (var tab in _book._tabs) AddPart(tab);
        if (_book._blueprintBookLayoutItems != null) foreach (var item in _book._blueprintBookLayoutItems) AddPart(item);
        AddPart(_book._nextPage);
        AddPart(_book._previousPage);
    }
    internal static void AddPart(Sons.Crafting.HeldBookInteraction part) { if (part != null) _parts.Add(part); }

    private static Sons.Crafting.HeldBookInteraction Nearest(Vector3 tip, float reach)
    {
        // The closest enabled part within reach; a tab wins over a non-tab part within 3 mm of it.
        Sons.Crafting.HeldBookInteraction best = null;
        float bestGap = reach;
        foreach (var part in _parts)
        {
            if (part == null || !part.isActiveAndEnabled) continue;
            var col = part.GetComponent<Collider>();
            if (col == null || !col.enabled) continue;
            float gap = Vector3.Distance(col.ClosestPoint(tip), tip);
            // A Tab_ part replaces a closer non-tab part if it is no more than 3 mm further, and a
            // non-tab part replaces a tab only if it is more than 3 mm closer. bestGap then takes
            // the winner's gap. For example, a page at 5 mm and a tab at 7 mm gives the tab.
            if ((gap < bestGap && (best == null || part.name.StartsWith("Tab_") || !best.name.StartsWith("Tab_") || gap < bestGap - 0.003f))
                || (gap <= bestGap + 0.003f && best != null
                    && part.name.StartsWith("Tab_") && !best.name.StartsWith("Tab_")))
            { best = part; bestGap = gap; }
        }
        return best;
    }

    /// <summary>Presses a part through its own interaction delegate.</summary>
    public static bool Press(Sons.Crafting.HeldBookInteraction part)
    {
        try
        {
            // The page is read before the press, so the log shows the page it was made on.
            int page = _book != null ? _book._currentPageIndex : -1;
            part.OnInteract?.Invoke(part);
            Presses++;
            // The cooldown starts only after the delegate returns; a thrown press leaves it
            // unchanged.
            _nextPress = Time.unscaledTime + 0.35f;
            LastEvent = $"pressed {part.name} ({part.LayoutItemType}) on page {page}";
            // History is trimmed to its last 200 characters before each append.
            History = (History.Length > 200 ? History.Substring(History.Length - 200) : History) + " " + part.name + "@" + page;
            try { _vr.Haptic(Valve.VR.ETrackedControllerRole.RightHand, 900); } catch { }
            return true;
        }
        catch (System.Exception ex)
        {
            LastEvent = "book press failed: " + ex.Message;
            return false;
        }
    }

    public static Sons.Crafting.HeldBookInteraction Part(string name)
    {
        foreach (var part in _parts)
            if (part != null && part.isActiveAndEnabled && part.name == name) return part;
        return null;
    }

    public static string Describe()
    {
        string buildState = "-";
        try
        {
            var pa = PlaceAction;
            buildState = $"placing={pa != null && pa.InPlacementMode} ";
            var cs = UnityEngine.Object.FindObjectOfType<Sons.Crafting.Structures.StructureCraftingSystem>();
            if (cs != null) buildState += $"buildMode={cs.InBuildMode} active={(cs.ActiveStructureNode != null ? cs.ActiveStructureNode.gameObject.name : "-")}";
        }
        catch { }
        return $"book: held={BookHeld()} active={Active} parts={_parts.Count} page={(_book != null ? _book._currentPageIndex : -1)} " +
               $"touching={(_touching != null ? _touching.name : "-")} presses={Presses} {buildState} history:{History}";
    }
}
