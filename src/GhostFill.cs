using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TheForest.Items.Inventory;
using TheForest.Player.Actions;
using TheForest.Utils;
using UnityEngine;
using Valve.VR;
using Structures = Sons.Crafting.Structures;

namespace SonsVR
{
    /// <summary>
    /// Filling in a placed structure ghost by hand, without the keyboard.
    ///
    /// In "Put in by hand" mode, a hand within reach of a ghost's shape puts the next
    /// ingredient it needs into it, one item at a time. A carried log counts for any
    /// log the structure needs.
    ///
    /// The structure is made the active one and the crafting action's add-ingredient
    /// callback is called with an empty input context, as the game's own button does.
    /// </summary>
    internal static class GhostFill
    {
        private static VRSession _vr;
        private static VRRig _rig;
        private static float _nextScan;
        private static PlayerStructureCraftingAction _action;
        public static string LastEvent = "";
        public static int Filled;
        private const float Reach = 0.25f;
        /// <summary>
        /// One list is reused for every scan and cleared before each refill.
        /// </summary>
        private static readonly List<Structures.StructureCraftingNode> _near = new List<Structures.StructureCraftingNode>();

        public static void Init(VRSession vr, VRRig rig) { _vr = vr; _rig = rig; }

        private static bool On => Settings.FillMode == "Put in by hand" && SonsVRMod.VRActive;

        private static List<Structures.StructureCraftingNode> Near()
        {
            // Ghosts are rescanned at most every 0.5 s. Between scans the same list is returned.
            if (Time.unscaledTime < _nextScan) return _near;
            _nextScan = Time.unscaledTime + 0.5f;
            _near.Clear();
            GameObject root = Player.Root;
            if (root == null) return _near;
            var all = Structures.StructureCraftingNode.StructureNodes;
            if (all == null) return _near;
            Vector3 p = root.transform.position;
            var en = all.GetEnumerator();
            while (en.MoveNext())
            {
                Structures.StructureCraftingNode ghost = en.Current;
                if (ghost == null || !ghost.isActiveAndEnabled) continue;
                // 225 is 15 squared, so only ghosts within 15 m of the player root are kept.
                if ((ghost.transform.position - p).sqrMagnitude > 225f) continue;
                _near.Add(ghost);
            }
            return _near;
        }

        /// <summary>The nearby structure ghost with a block nearest the hand, within
        /// reach.</summary>
        public static Structures.StructureCraftingNode GhostAt(Vector3 hand)
        {
            Structures.StructureCraftingNode best = null;
            // Reach grows with the world scale: 0.25 at scale 1 and 0.5 at scale 2.
            float bestDist = Reach * VRRig.WorldScaleNow;
            foreach (Structures.StructureCraftingNode ghost in Near())
            {
                if (ghost == null) continue;
                Il2CppSystem.Collections.Generic.List<BoxCollider> cols = null;
                try { cols = ghost.GetColliders(); } catch { }
                if (cols == null) continue;
                var en2 = cols.GetEnumerator();
                while (en2.MoveNext())
                {
                    BoxCollider c = en2.Current;
                    if (c == null) continue;
                    float d = BoxDistance(c, hand);
                    // The nearest box over all ghosts wins. A strictly smaller distance is
                    // required, so on a tie the first one found stays.
                    if (d < bestDist) { bestDist = d; best = ghost; }
                }
            }
            return best;
        }

        private static float BoxDistance(BoxCollider c, Vector3 world)
        {
            Transform t = c.transform;
            // The hand is moved into the box's local space, relative to the box centre.
            Vector3 local = t.InverseTransformPoint(world) - c.center;
            Vector3 half = c.size * 0.5f;
            // On each axis this is how far the point lies outside the box, or 0 inside it, so a
            // hand inside the box gives distance 0.
            Vector3 d = new Vector3(
                Mathf.Max(0f, Mathf.Abs(local.x) - half.x),
                Mathf.Max(0f, Mathf.Abs(local.y) - half.y),
                Mathf.Max(0f, Mathf.Abs(local.z) - half.z));
            // TransformVector applies the transform's rotation and scale. For example, half size
            // 0.5 with local x 0.7 gives 0.2, which becomes 0.4 in the world at scale 2.
            return t.TransformVector(d).magnitude;
        }

        /// <summary>
        /// Puts the next ingredient the ghost at the hand needs into it, if the
        /// inventory has one.
        /// </summary>
        public static bool TryFill(Vector3 hand, ETrackedControllerRole role)
        {
            if (!On) return false;
            Structures.StructureCraftingNode ghost = GhostAt(hand);
            if (ghost == null) return false;
            int next = 0;
            try { next = ghost.GetNextRequiredIngredientId(); } catch { }
            // 0 or less means the ghost needs nothing more, or the lookup threw.
            if (next <= 0) return false;
            PlayerInventory inv = LocalPlayer.Inventory;
            if (inv == null) return false;
            if (inv.AmountOf(next, true, false) <= 0)
            {
                LastEvent = "ghost needs item " + next + ", you have none";
                Buzz(role, 300);
                return true;   // still needed — a failed attempt, not a miss
            }
            return AddOne(ghost, role, next);
        }

        /// <summary>
        /// Puts a carried item into the ghost at the given point when it is the one the
        /// ghost needs next; any log counts for a log.
        /// </summary>
        public static bool TryFillCarried(Vector3 between, int itemId)
        {
            if (!On) return false;
            Structures.StructureCraftingNode ghost = GhostAt(between);
            if (ghost == null) return false;
            int next = 0;
            try { next = ghost.GetNextRequiredIngredientId(); } catch { }
            // Either the ids match exactly, or both are logs.
            if (next != itemId && !(IsLog(next) && IsLog(itemId))) return false;
            return AddOne(ghost, ETrackedControllerRole.RightHand, itemId);
        }

        private static bool IsLog(int id)
        {
            try { return PlayerStructureCraftingAction.IsALogIngredient(id); }
            catch { return false; }
        }

        private static bool AddOne(Structures.StructureCraftingNode ghost, ETrackedControllerRole role, int itemId)
        {
            try
            {
                if (_action == null && Player.Root != null)
                    _action = Player.Root.GetComponentInChildren<PlayerStructureCraftingAction>(true);
                if (_action == null) { LastEvent = "no crafting action"; return false; }
                // The count is taken before adding, so the result can be judged by whether it
                // grew; the name too, as a completed ghost may be gone afterwards.
                int count = ghost.CountAddedIngredients();
                string name = ghost.gameObject.name;
                ghost.GrabEnter();
                ghost.StructureCraftingSystem.SetActiveStructureNode(ghost);
                // A default CallbackContext stands in for the empty input context the
                // add-ingredient callback receives.
                _action.OnAddIngredientToStructureAction(new UnityEngine.InputSystem.InputAction.CallbackContext());
                // Judged by the structure: another ingredient put in, or the structure
                // complete (or gone).
                bool ok = ghost == null || ghost.CountAddedIngredients() > count || ghost.IsStructureComplete();
                if (ok)
                {
                    Filled++;
                    LastEvent = "put item " + itemId + " into " + name;
                    Buzz(role, 1500);
                }
                else
                {
                    LastEvent = "ghost didn't take item " + itemId;
                    Buzz(role, 300);
                }
                return ok;
            }
            catch (Exception e) { LastEvent = "filling failed: " + e.Message; }
            return false;
        }

        private static void Buzz(ETrackedControllerRole role, ushort us)
        {
            try { _vr.Haptic(role, us); }
            catch { }
        }

        public static string Describe()
        {
            VRSession.Controller r = _vr.GetController(ETrackedControllerRole.RightHand);
            Structures.StructureCraftingNode ghost = r.PoseValid
                ? GhostAt(_rig.TrackingToWorld(r.Position)) : null;
            return $"fill: near={Near().Count} rightHandIn={(ghost != null ? ghost.gameObject.name : "-")}"
                + $" filled={Filled} mode={Settings.FillMode} last='{LastEvent}'";
        }
    }
}
