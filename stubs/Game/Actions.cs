// Stand-in for the game's own classes (Sons of the Forest): the player's character, actions, climbing, building placement, body animator.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sons.Crafting.Structures;
using Sons.Gui;
using Sons.Inventory;
using Sons.Weapon;
using TheForest.Player.Actions;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TheForest.Player.Actions
{
    /// <summary>
    /// Imitates the player's actions with simple rules. Eating removes one item and applies its
    /// stat effects. A placement ghost follows the aim ray, ignoring the player's and the ghost's
    /// own colliders, until it is placed or dropped. The animator resets the arm bones to their
    /// rest pose in both Update and LateUpdate, and Update also moves the left hand to a held
    /// two-handed gun's Foregrip. The character reads keys and mouse only while the cursor is
    /// locked, and drives climbing by setting the rope and ladder actions' flags.
    /// </summary>
    public class PlayerConsumeItemAction : MonoBehaviour
    {
        public PlayerConsumeItemAction() { }
        public PlayerConsumeItemAction(IntPtr ptr) : base(ptr) { }

        // Eats or drinks one: the count drops and the vitals its data names go up.
        public void ConsumeItem(ItemInstance item, bool fromWorld, GameObject worldObject)
        {
            var d = item?.Data;
            var inv = LocalPlayer.Inventory;
            if (d?.UsedStatEffect == null || (!fromWorld && (inv == null || !inv.RemoveItem(item._itemID, 1)))) return;
            foreach (var fx in d.UsedStatEffect) LocalPlayer.Vitals?.Apply(fx.Type, fx.Amount);
        }
    }

    public class PlayerDrinkPondAction : MonoBehaviour
    {
        public PlayerDrinkPondAction() { }
        public PlayerDrinkPondAction(IntPtr ptr) : base(ptr) { }
        public void DrinkFrom(InteractableWaterNode node)
        {
            if (node != null) LocalPlayer.Vitals?.Apply(Sons.StatSystem.StatType.Hydration, 10f);
        }
    }

    public class PlayerClimbRopeAction : MonoBehaviour
    {
        public PlayerClimbRopeAction() { }
        public PlayerClimbRopeAction(IntPtr ptr) : base(ptr) { }
        public bool _isClimbing { get; set; }
    }

    public class PlayerClimbWallAction : MonoBehaviour
    {
        public PlayerClimbWallAction() { }
        public PlayerClimbWallAction(IntPtr ptr) : base(ptr) { }
        public bool doingClimb { get; set; }
    }

    public class PlayerClimbCliffAction : MonoBehaviour
    {
        public PlayerClimbCliffAction() { }
        public PlayerClimbCliffAction(IntPtr ptr) : base(ptr) { }
        public bool doingClimb { get; set; }
    }

    public class PlayerStructureCraftingAction : MonoBehaviour
    {
        public PlayerStructureCraftingAction() { }
        public PlayerStructureCraftingAction(IntPtr ptr) : base(ptr) { }
        public static bool IsALogIngredient(int itemId) => itemId is 78 or 406 or 408 or 409 or 640;
        public bool InBuildMode => FindObjectOfType<StructureCraftingSystem>()?.InBuildMode ?? false;

        // The "add ingredient" input: the active structure takes its next ingredient from the
        // backpack or, for logs, from the carried stack.
        public void OnAddIngredientToStructureAction(InputAction.CallbackContext context)
        {
            var node = FindObjectOfType<StructureCraftingSystem>()?.ActiveStructureNode;
            var inv = LocalPlayer.Inventory;
            if (node == null || inv == null) return;
            int next = node.GetNextRequiredIngredientId();
            var carry = inv.HeldOnlyItemController;
            int use = inv.AmountOf(next) > 0 ? next
                : carry != null && carry.HasItem && IsALogIngredient(next) && IsALogIngredient(carry._heldItemId) ? carry._heldItemId : 0;
            if (next > 0 && use > 0) node.TryAddIngredient(use, 1, true);
        }
    }

    public class StructurePlaceOperation : Il2CppSystem.Object
    {
        public StructureCraftingNode PreviewStructureNode { get; internal set; }
        public bool HasValidPlacementTarget { get; internal set; }
    }

    // Placing a blueprint: the preview ghost follows the aim ray until placed.
    public class PlayerStructurePlaceAction : MonoBehaviour
    {
        public PlayerStructurePlaceAction() { }
        public PlayerStructurePlaceAction(IntPtr ptr) : base(ptr) { }
        const float MaxDistance = 12f;
        public bool InPlacementMode { get; private set; }
        public StructurePlaceOperation _defaultPlaceOperation { get; } = new();
        internal readonly Construction.PhysicsCaster _physicsCaster = new();

        internal void EnterPlacementMode(string blueprint, List<int> recipe)
        {
            ExitPlacementMode();
            var at = transform.root.position + transform.root.forward * 3f;
            _defaultPlaceOperation.PreviewStructureNode = Sons.StandIn.GameScenes.MakeGhost(blueprint + "Ghost", recipe, at, false);
            InPlacementMode = true;
        }

        public void OnPlaceStructureNode()
        {
            var node = _defaultPlaceOperation.PreviewStructureNode;
            if (!InPlacementMode || node == null) return;
            node.Register();
            _defaultPlaceOperation.PreviewStructureNode = null;
            _defaultPlaceOperation.HasValidPlacementTarget = false;
            InPlacementMode = false;
        }

        public void ExitPlacementMode()
        {
            var node = _defaultPlaceOperation.PreviewStructureNode;
            if (node != null) Destroy(node.gameObject);
            _defaultPlaceOperation.PreviewStructureNode = null;
            _defaultPlaceOperation.HasValidPlacementTarget = false;
            InPlacementMode = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate()
        {
            var node = _defaultPlaceOperation.PreviewStructureNode;
            if (!InPlacementMode || node == null) return;
            var ray = _physicsCaster.AimRay;
            var root = transform.root;
            float best = MaxDistance;
            bool hit = false;
            var point = ray.origin + ray.direction * MaxDistance;
            foreach (var h in Physics.RaycastAll(ray.origin, ray.direction, MaxDistance, -1, QueryTriggerInteraction.Ignore))
            {
                var t = h.collider != null ? h.collider.transform : null;
                if (t == null || t.IsChildOf(root) || t.IsChildOf(node.transform) || h.distance >= best) continue;
                best = h.distance; point = h.point; hit = true;
            }
            if (!hit) point.y = root.position.y;
            node.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, root.eulerAngles.y, 0f));
            _defaultPlaceOperation.HasValidPlacementTarget = hit;
        }
    }
}

namespace Construction
{
    public class DoorStructure : MonoBehaviour
    {
        public DoorStructure() { }
        public DoorStructure(IntPtr ptr) : base(ptr) { }
    }

    public class ClimbableLadder : MonoBehaviour
    {
        public ClimbableLadder() { }
        public ClimbableLadder(IntPtr ptr) : base(ptr) { }
    }

    public class ClimbLadderAction : MonoBehaviour
    {
        public enum State { Idle, Entering, Climbing, Exiting }
        public ClimbLadderAction() { }
        public ClimbLadderAction(IntPtr ptr) : base(ptr) { }
        public ClimbableLadder _activeLadder { get; set; }
        public State _state { get; set; }
    }

    // Casts the building aim: the player's aim ray provider, else the main camera.
    public class PhysicsCaster : Il2CppSystem.Object
    {
        Sons.Construction.Branching.LocalPlayerAimRayProvider _provider;
        public Ray AimRay
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_provider == null) _provider = UnityEngine.Object.FindObjectOfType<Sons.Construction.Branching.LocalPlayerAimRayProvider>();
                if (_provider != null) return _provider.AimRay;
                var cam = Camera.main;
                return cam != null ? new Ray(cam.transform.position, cam.transform.forward) : new Ray(Vector3.zero, Vector3.forward);
            }
        }
    }
}

public class activateClimb : MonoBehaviour
{
    public activateClimb() { }
    public activateClimb(IntPtr ptr) : base(ptr) { }
}

public class InteractableWaterNode : MonoBehaviour
{
    public InteractableWaterNode() { }
    public InteractableWaterNode(IntPtr ptr) : base(ptr) { }
}

// The body animator: its animation poses the arm bones after Update, before any LateUpdate (the rest
// pose, with a held two-handed gun's Foregrip in the left hand); its LateUpdate poses them again (rest).
public class PlayerAnimatorControl : MonoBehaviour
{
    public PlayerAnimatorControl() { }
    public PlayerAnimatorControl(IntPtr ptr) : base(ptr) { }
    static readonly string[] Bones = { "LeftArm", "LeftForeArm", "LeftHand", "RightArm", "RightForeArm", "RightHand" };
    readonly List<(Transform t, Vector3 p, Quaternion r)> _rest = new();

    void Update()
    {
        Rest();
        foreach (var g in GetComponentsInChildren<RangedWeaponController>(false))
            if (g._requiresTwoHandsToFire)
                foreach (var t in g.GetComponentsInChildren<Transform>(false))
                    if (t.name == "Foregrip") { _rest.Find(b => b.t != null && b.t.name == "LeftHand").t.position = t.position; return; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() => Rest();

    void Rest()
    {
        if (_rest.Count == 0)
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (Array.IndexOf(Bones, t.name) >= 0) _rest.Add((t, t.localPosition, t.localRotation));
        foreach (var (t, p, r) in _rest)
            if (t != null) { t.localPosition = p; t.localRotation = r; }
    }
}

// The character: mouse look, walking, crouch, climbing, and the game's keys and buttons.
public class FirstPersonCharacter : MonoBehaviour
{
    public FirstPersonCharacter() { }
    public FirstPersonCharacter(IntPtr ptr) : base(ptr) { }
    public bool IsCrouchActive { get; set; }
    public bool _isAnimControllerSwimming { get; set; }
    internal Transform _camera;
    internal float _lookDegreesPerCount = 0.1f;
    float _pitch;

    void Update()
    {
        // The player swims while he stands in the pond.
        var at = transform.position;
        var pond = Sons.StandIn.GameScenes.Pond;
        _isAnimControllerSwimming = at.x > pond.min.x && at.x < pond.max.x && at.z > pond.min.z && at.z < pond.max.z && at.y < pond.max.y + 0.5f;
        var kb = Keyboard.current;
        var mouse = Mouse.current;
        if (kb == null || mouse == null || Cursor.lockState != CursorLockMode.Locked) return;
        var inv = LocalPlayer.Inventory;
        if (kb[Key.I].wasPressedThisFrame && inv != null) { if (inv._open) inv.Close(false); else inv.Open(); }
        if (kb.escapeKey.wasPressedThisFrame && PauseMenu._toggledFrame != Time.frameCount)
        {
            if (inv != null && inv._open) inv.Close(false);
            else FindObjectOfType<PauseMenu>()?.Open();
            return;
        }
        if (inv != null && inv._open) return;

        var d = mouse.delta.ReadValue();
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + d.x * _lookDegreesPerCount, 0f);
        _pitch = Mathf.Clamp(_pitch - d.y * _lookDegreesPerCount, -85f, 85f);
        if (_camera != null) _camera.localRotation = Quaternion.Euler(_pitch, 0f, 0f);

        var rope = GetComponent<PlayerClimbRopeAction>();
        var ladder = GetComponent<Construction.ClimbLadderAction>();
        bool climbing = (rope != null && rope._isClimbing) || (ladder != null && ladder._activeLadder != null);
        float fwd = (kb.wKey.isPressed ? 1f : 0f) - (kb.sKey.isPressed ? 1f : 0f);
        float side = (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f);
        if (climbing)
        {
            transform.position += Vector3.up * (fwd * Time.deltaTime);
            if (kb.spaceKey.wasPressedThisFrame) StopClimbing(rope, ladder);
        }
        else
        {
            var move = transform.rotation * new Vector3(side, 0f, fwd);
            if (move.sqrMagnitude > 1f) move.Normalize();
            transform.position += move * ((kb.leftShiftKey.isPressed ? 5.5f : 3f) * Time.deltaTime);
            if (fwd > 0f && ladder != null && kb.wKey.wasPressedThisFrame) GetOnLadder(ladder);
        }
        if (kb[Key.C].wasPressedThisFrame) IsCrouchActive = !IsCrouchActive;
        if (kb.eKey.wasPressedThisFrame && rope != null)
        {
            if (rope._isClimbing) rope._isClimbing = false;
            else foreach (var r in FindObjectsOfType<activateClimb>())
                if (Vector3.Distance(r.transform.position, transform.position + Vector3.up) < 1.2f) { rope._isClimbing = true; break; }
        }
        if (inv != null && kb[Key.B].wasPressedThisFrame) ToggleLeft(inv, 552);
        if (inv != null && kb[Key.L].wasPressedThisFrame) ToggleLeft(inv, 413);

        RangedWeaponController gun = null;
        foreach (var c in GetComponentsInChildren<RangedWeaponController>(false)) if (c.isActiveAndEnabled) { gun = c; break; }
        if (gun != null)
        {
            gun.IsAiming = mouse.rightButton.isPressed;
            // Guns fire on the press; bows and the slingshot draw while it is held and shoot on its release.
            bool bow = gun.GetRangedWeapon()?._weaponItemId is 360 or 443 or 459;
            if (bow ? mouse.leftButton.wasReleasedThisFrame : mouse.leftButton.wasPressedThisFrame) gun.FireWeapon();
            if (kb[Key.R].wasPressedThisFrame) gun.OnReloadAction();
        }
        else if (mouse.leftButton.wasPressedThisFrame)
            foreach (var w in GetComponentsInChildren<weaponInfo>(false)) w.OnNewMeleeAttack();
    }

    void GetOnLadder(Construction.ClimbLadderAction action)
    {
        foreach (var l in FindObjectsOfType<Construction.ClimbableLadder>())
        {
            var c = l.GetComponent<Collider>();
            var at = transform.position + Vector3.up;
            if (c != null && Vector3.Distance(c.ClosestPoint(at), at) < 0.8f)
            {
                action._activeLadder = l;
                action._state = Construction.ClimbLadderAction.State.Climbing;
                return;
            }
        }
    }

    static void StopClimbing(PlayerClimbRopeAction rope, Construction.ClimbLadderAction ladder)
    {
        if (rope != null) rope._isClimbing = false;
        if (ladder != null) { ladder._activeLadder = null; ladder._state = Construction.ClimbLadderAction.State.Idle; }
    }

    static void ToggleLeft(TheForest.Items.Inventory.PlayerInventory inv, int itemId)
    {
        if (inv.LeftHandItem != null && inv.LeftHandItem._itemID == itemId) inv.Stow(true);
        else inv.TryEquip(itemId);
    }
}
