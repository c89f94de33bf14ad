using System;
using Il2CppInterop.Runtime;
using TheForest.Items.Inventory;
using TheForest.Player.Actions;
using TheForest.Utils;
using UnityEngine;
using Valve.VR;

namespace SonsVR
{
    /// <summary>
    /// Eating and drinking without the keyboard.
    ///
    /// A consumable item held at the mouth is eaten or drunk. The setting decides how:
    ///
    ///   Button — nothing is done here.
    ///
    ///   Bring to mouth — each bite is taken only when the hand has LEFT the mouth
    ///     since the last one.
    ///
    ///   Mouth, keep going — while the item stays at the mouth, a bite is taken every
    ///     1.2 seconds.
    ///
    /// `PlayerConsumeItemAction.ConsumeItem` does the eating, the stat effects and the
    /// inventory count. A hand dipped in water and then brought to the mouth drinks
    /// through `PlayerDrinkPondAction.DrinkFrom`.
    /// </summary>
    internal static class Eating
    {
        private static VRSession _vr;
        private static VRRig _rig;
        private static float _nextAllowed;
        /// <summary>
        /// Starts true so that the first bite in "Bring to mouth" is not held back.
        /// </summary>
        private static bool _leftMouth = true;
        private static float _cuppedUntil = -1f;
        private static Component _cupNode;
        public static string LastEvent = "";
        public static int Bites, Sips;

        private static PlayerConsumeItemAction _consume;
        private static InteractableWaterNode[] _waterNodes = new InteractableWaterNode[0];
        private static float _nextWaterSearch;

        public static void Init(VRSession vr, VRRig rig) { _vr = vr; _rig = rig; }

        /// <summary>A little below and in front of the eyes.</summary>
        private static Vector3 Mouth()
        {
            // This is the head's world position, shifted 8 cm down and 6 cm forward along the
            // head's own axes.
            return _rig.BodyPosition + _rig.BodyRotation * _rig.HeadLocalPosition
                 + _rig.HeadWorldRotation * new Vector3(0f, -0.08f, 0.06f);
        }

        public static void Update()
        {
            string mode = Settings.EatMode;
            if (mode == "Button" || !SonsVRMod.VRActive || SonsVRMod.MenuCursor || UiPanel.InventoryOpen) return;
            Vector3 mouth = Mouth();
            VRSession.Controller right = _vr.GetController(ETrackedControllerRole.RightHand);
            VRSession.Controller left = _vr.GetController(ETrackedControllerRole.LeftHand);
            // A hand without a valid pose is placed 1 m below the mouth, so it never counts as at
            // the mouth and it lets _leftMouth reset.
            Vector3 rHand = right.PoseValid ? _rig.TrackingToWorld(right.Position) : mouth + Vector3.down;
            Vector3 lHand = left.PoseValid ? _rig.TrackingToWorld(left.Position) : mouth + Vector3.down;
            float rightToMouth = Vector3.Distance(rHand, mouth);
            float leftToMouth = Vector3.Distance(lHand, mouth);

            // A hand dipped in the water and then brought to the mouth drinks.
            CheckWater(rHand, ETrackedControllerRole.RightHand);
            CheckWater(lHand, ETrackedControllerRole.LeftHand);
            // The drink happens when either hand reaches within 13 cm of the mouth while the
            // 4-second window from the last dip is open.
            if (Time.unscaledTime < _cuppedUntil && Mathf.Min(rightToMouth, leftToMouth) < Settings.MouthReach)
                DrinkCupped();

            PlayerInventory inv;
            try { inv = LocalPlayer.Inventory; }
            catch { return; }
            if (inv == null) return;
            // The right hand at the mouth eats first; the left hand is tried only when
            // the right one holds nothing consumable there.
            if (rightToMouth < Settings.MouthReach
                && TryBite(inv.RightHandItem, ETrackedControllerRole.RightHand, mode))
            {
            }
            else if (leftToMouth < Settings.MouthReach)
            {
                TryBite(inv.LeftHandItem, ETrackedControllerRole.LeftHand, mode);
            }

            // _leftMouth resets only once both hands are beyond 25 cm. Between 13 and 25 cm
            // nothing changes, so a hand hovering at the edge cannot trigger repeated bites.
            if (Mathf.Min(rightToMouth, leftToMouth) > 0.25f) _leftMouth = true;
        }

        /// <summary>Whether an item actually does something when you consume it — so
        /// stones, logs and keys are never "eaten".</summary>
        private static bool IsConsumable(Sons.Inventory.ItemInstance item)
        {
            try
            {
                // An item counts as consumable only when it has at least one stat effect on use. A
                // missing item, missing data or an exception all count as not consumable.
                Sons.Items.Core.ItemData data = item?.Data;
                if (data == null) return false;
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Sons.Items.Core.StatEffect> effects = data.UsedStatEffect;
                return effects != null && effects.Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Eats or drinks the item if it is consumable. True when it was consumable,
        /// even if the bite has to wait, so the other hand is not tried.
        /// </summary>
        private static bool TryBite(Sons.Inventory.ItemInstance item, ETrackedControllerRole hand, string mode)
        {
            if (item == null || !IsConsumable(item)) return false;
            // Returns true while waiting, so the other hand is not tried in its place.
            if (Time.unscaledTime < _nextAllowed) return true;
            if (mode == "Bring to mouth" && !_leftMouth) return true;
            PlayerConsumeItemAction consume = ConsumeAction();
            if (consume == null) { LastEvent = "no consume action"; return false; }
            try
            {
                string name = item.Data != null ? item.Data.Name : "item";
                int id = item._itemID;
                PlayerInventory inv = LocalPlayer.Inventory;
                // The count is taken before consuming, so the check below can tell whether
                // ConsumeItem removed anything.
                int before = inv.AmountOf(id, true, false);
                consume.ConsumeItem(item, false, null);
                // When consuming did not take the item out of the inventory, take one out.
                if (inv.AmountOf(id, true, false) >= before && before > 0)
                    inv.RemoveItem(id, 1, false, true, false, null, false);
                Bites++;
                _leftMouth = false;
                // The cooldown is 1.2 s in "Mouth, keep going" and 0.6 s otherwise.
                _nextAllowed = Time.unscaledTime + (mode == "Mouth, keep going" ? 1.2f : 0.6f);
                LastEvent = "ate / drank " + name;
                Buzz(hand, 1500);
            }
            catch (Exception e) { LastEvent = "eating failed: " + e.Message; }
            // Also true after an exception, because the item was still consumable.
            return true;
        }

        private static PlayerConsumeItemAction ConsumeAction()
        {
            // The action is cached once found; while it is missing, the search is repeated on
            // every call.
            if (_consume != null) return _consume;
            GameObject root = Player.Root;
            _consume = root != null ? root.GetComponentInChildren<PlayerConsumeItemAction>(true) : null;
            return _consume;
        }

        private static void CheckWater(Vector3 hand, ETrackedControllerRole role)
        {
            // Only a hand more than 0.7 below the eyes is checked for water.
            Vector3 eyes = _rig.BodyPosition + _rig.BodyRotation * _rig.HeadLocalPosition;
            if (hand.y > eyes.y - 0.7f) return;
            if (Time.unscaledTime >= _nextWaterSearch)
            {
                // Water nodes are searched at most every 10 seconds.
                _nextWaterSearch = Time.unscaledTime + 10f;
                try { _waterNodes = UnityEngine.Object.FindObjectsOfType<InteractableWaterNode>(); }
                catch { _waterNodes = new InteractableWaterNode[0]; }
            }
            foreach (InteractableWaterNode node in _waterNodes)
            {
                if (node == null || !node.isActiveAndEnabled) continue;
                Vector3 p = node.transform.position;
                // The distance is horizontal only: the hand's height is replaced by the node's.
                // The hand must be within 1.2 across and no more than 6 cm above the node.
                float flat = Vector3.Distance(new Vector3(hand.x, p.y, hand.z), p);
                if (flat < Settings.WaterReach && hand.y < p.y + 0.06f)
                {
                    // The buzz happens only when the window had already closed, so one dip gives
                    // one buzz rather than one per frame.
                    if (Time.unscaledTime > _cuppedUntil) { Buzz(role, 800); LastEvent = "hand in the water"; }
                    // Each frame in the water pushes the window 4 s forward and remembers this
                    // node.
                    _cuppedUntil = Time.unscaledTime + 4f;
                    _cupNode = node;
                    break;
                }
            }
        }

        private static void DrinkCupped()
        {
            // The window is closed before drinking, so one dip gives at most one sip, even if the
            // drink fails.
            _cuppedUntil = -1f;
            InteractableWaterNode node = _cupNode != null ? _cupNode.TryCast<InteractableWaterNode>() : null;
            if (node == null) return;
            try
            {
                GameObject root = Player.Root;
                PlayerDrinkPondAction drink = root != null ? root.GetComponentInChildren<PlayerDrinkPondAction>(true) : null;
                if (drink == null) { LastEvent = "no drink action"; return; }
                drink.DrinkFrom(node);
                Sips++;
                LastEvent = "drank from your hands";
                Buzz(ETrackedControllerRole.RightHand, 1200);
                Buzz(ETrackedControllerRole.LeftHand, 1200);
            }
            catch (Exception e) { LastEvent = "drinking failed: " + e.Message; }
        }

        private static void Buzz(ETrackedControllerRole role, ushort microseconds)
        {
            try { _vr.Haptic(role, microseconds); }
            catch { }
        }

        /// <summary>Where the mouth is, in world space.</summary>
        public static Vector3 MouthPos => Mouth();

        public static string Describe()
        {
            Vector3 mouth = Mouth();
            VRSession.Controller r = _vr.GetController(ETrackedControllerRole.RightHand);
            // -1 means the right controller has no valid pose.
            float d = r.PoseValid ? Vector3.Distance(_rig.TrackingToWorld(r.Position), mouth) : -1f;
            string item = "-";
            try
            {
                Sons.Inventory.ItemInstance held = LocalPlayer.Inventory?.RightHandItem;
                item = held != null ? held._itemID + " consumable=" + IsConsumable(held) : "-";
            }
            catch { }
            return $"eat: bites={Bites} sips={Sips} rightHand={item}"
                + $" rightToMouth={d:0.00} waterNodes={_waterNodes.Length}"
                + $" cupped={Time.unscaledTime < _cuppedUntil} mode={Settings.EatMode} last='{LastEvent}'";
        }
    }
}
