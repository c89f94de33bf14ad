// Stand-in for the game's own classes (Sons of the Forest): ranged and melee weapons, the blueprint book.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sons.Ai.Vail;
using Sons.Crafting;
using Sons.Gameplay;
using Sons.Gameplay.TreeCutting;
using TheForest.Utils;
using UnityEngine;

namespace Sons.Weapon
{
    public class RangedWeaponController : MonoBehaviour
    {
        public enum AttackState { Idle, Firing, Reloading }
        public RangedWeaponController() { }
        public RangedWeaponController(IntPtr ptr) : base(ptr) { }
        public RangedWeapon _rangedWeapon { get; set; }
        public bool _requiresTwoHandsToFire { get; set; }
        public bool _mustAimToFire { get; set; }
        public bool _reloadSingleRound { get; set; }
        public bool _blockFiring { get; set; }
        public bool IsAiming { get; set; }
        public Transform _renderableTransform { get; set; }
        public ProjectileTransformConstraint _projectileTransformConstraint { get; set; }
        public AttackState _attackState { get; set; }
        internal bool _thrown;                 // grenades, molotovs: FireWeapon throws
        internal float _throwForce = 14f;
        float _busyUntil;

        public RangedWeapon GetRangedWeapon() => _rangedWeapon;
        public bool IsInAttackState() => _attackState != AttackState.Idle;

        void Update() { if (_attackState != AttackState.Idle && Time.time >= _busyUntil) _attackState = AttackState.Idle; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireWeapon()
        {
            var w = _rangedWeapon;
            if (w == null || _blockFiring || (_mustAimToFire && !IsAiming) || w.GetAmmo().GetRemainingAmmo() <= 0) return;
            _attackState = AttackState.Firing;
            _busyUntil = Time.time + 0.25f;
            var aim = w._projectileTransform != null ? w._projectileTransform : w.transform;
            if (_thrown) { w.Throw(aim.forward * _throwForce); Reload(); }
            else w.ShootInternal(aim.position, Quaternion.LookRotation(aim.forward, aim.up));
        }

        public bool CanReload()
        {
            var a = _rangedWeapon != null ? _rangedWeapon.GetAmmo() : null;
            var inv = LocalPlayer.Inventory;
            return a != null && inv != null && a.GetRemainingSpace() > 0 && inv.AmountOf(a.GetItemType()) > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            if (!CanReload()) return;
            var a = _rangedWeapon.GetAmmo();
            var inv = LocalPlayer.Inventory;
            int n = Math.Min(_reloadSingleRound ? 1 : a.GetRemainingSpace(), inv.AmountOf(a.GetItemType()));
            if (!inv.RemoveItem(a.GetItemType(), n)) return;
            a.AddAmmo(n);
            _attackState = AttackState.Reloading;
            _busyUntil = Time.time + 0.5f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReloadAction() => Reload();
    }

    public class RangedWeapon : MonoBehaviour
    {
        public class Ammo : Il2CppSystem.Object
        {
            internal int _count, _capacity, _itemId;
            public int GetRemainingAmmo() => _count;
            public int GetCapacity() => _capacity;
            public int GetRemainingSpace() => _capacity - _count;
            public void AddAmmo(int n) => _count = Math.Min(_capacity, _count + Math.Max(0, n));
            public void Remove(int n) => _count = Math.Max(0, _count - Math.Max(0, n));
            public int GetItemType() => _itemId;
        }

        public RangedWeapon() { }
        public RangedWeapon(IntPtr ptr) : base(ptr) { }
        public Transform _projectileTransform { get; set; }
        public Transform _aimTransform { get; set; }
        public Transform _projectileVisualTransform { get; set; }
        public Transform _projectilePhysicalSpawnPoint { get; set; }
        public int _weaponItemId { get; set; }
        public bool _controlledByAI { get; set; }
        public bool _isLocalPlayer { get; set; } = true;
        internal readonly Ammo _ammo = new();
        internal int _pellets = 1;
        internal int _hitMask = ~0;
        // What the last pellet hit (stand-in only, for tests).
        public Collider LastHit { get; private set; }

        public Ammo GetAmmo() => _ammo;
        public LayerMask GetHitMask() => _hitMask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShootInternal(Vector3 position, Quaternion lookRotation)
        {
            if (_ammo.GetRemainingAmmo() <= 0) return;
            _ammo.Remove(1);
            for (int i = 0; i < _pellets; i++)
            {
                // Pellets after the first fan out 3 degrees around the aim, evenly by index.
                var spread = i == 0 ? Quaternion.identity : Quaternion.AngleAxis(360f * i / (_pellets - 1), Vector3.forward) * Quaternion.Euler(3f, 0f, 0f);
                Shoot(lookRotation * spread * Vector3.forward, 300f, i);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shoot(Vector3 direction, float speed, int index)
        {
            var from = _projectileTransform != null ? _projectileTransform : transform;
            LastHit = Physics.Raycast(from.position, direction, out RaycastHit hit, 150f, _hitMask, QueryTriggerInteraction.Ignore) ? hit.collider : null;
        }

        // Throws one round as a rigid body; direction carries the throw speed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Throw(Vector3 direction)
        {
            if (_ammo.GetRemainingAmmo() <= 0) return;
            _ammo.Remove(1);
            var from = _projectileTransform != null ? _projectileTransform : transform;
            var go = PickUp.Spawn(_weaponItemId, from.position + direction.normalized * 0.3f, from.rotation, false);
            var rb = go != null ? go.GetComponent<Rigidbody>() : null;
            if (rb != null) rb.velocity = direction;
        }
    }

    // Keeps the projectile transform aimed where the camera looks.
    public class ProjectileTransformConstraint : MonoBehaviour
    {
        public ProjectileTransformConstraint() { }
        public ProjectileTransformConstraint(IntPtr ptr) : base(ptr) { }
        public bool _isActive { get; set; } = true;
        public Transform _target { get; set; }

        void LateUpdate() => LastUpdate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LastUpdate() => UpdateConstraint();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateConstraint()
        {
            if (!_isActive || _target == null) return;
            var aimPoint = _target.position + _target.forward * 50f;
            transform.rotation = Quaternion.LookRotation(aimPoint - transform.position, _target.up);
        }
    }

    public class DamageNode : IDamage
    {
        public DamageNode() { }
        public DamageNode(IntPtr ptr) : base(ptr) { }
    }

    public class BlueprintBookController : MonoBehaviour
    {
        public BlueprintBookController() { }
        public BlueprintBookController(IntPtr ptr) : base(ptr) { }
        public List<HeldBookInteraction> _tabs { get; } = new();
        public List<HeldBookInteraction> _blueprintBookLayoutItems { get; } = new();
        public HeldBookInteraction _nextPage { get; set; }
        public HeldBookInteraction _previousPage { get; set; }
        public int _currentPageIndex { get; set; }
        internal int _pageCount = 2;
        float _busyUntil;

        public bool IsItemIdle() => Time.time >= _busyUntil;

        void Turn(int page)
        {
            _currentPageIndex = Mathf.Clamp(page, 0, _pageCount - 1);
            _busyUntil = Time.time + 0.2f;
        }

        // Hooks the book's parts up the way the game's book does (stand-in plumbing).
        internal void Wire()
        {
            foreach (var t in _tabs) t.OnInteract += p => Turn(p.PageSlot);
            if (_nextPage != null) _nextPage.OnInteract += p => Turn(_currentPageIndex + 1);
            if (_previousPage != null) _previousPage.OnInteract += p => Turn(_currentPageIndex - 1);
            foreach (var b in _blueprintBookLayoutItems)
                b.OnInteract += p =>
                {
                    var place = transform.root.GetComponentInChildren<TheForest.Player.Actions.PlayerStructurePlaceAction>(true);
                    if (place == null) return;
                    place.EnterPlacementMode(p.name.Replace("Blueprint_", ""), p._recipe);
                    LocalPlayer.Inventory?.Stow(true);
                };
        }
    }
}

public class IDamage : MonoBehaviour
{
    public IDamage() { }
    public IDamage(IntPtr ptr) : base(ptr) { }
}

// The game's melee weapon: colliders, swing type and impacts.
public class weaponInfo : MonoBehaviour
{
    public enum SwingType { NONE, OVERHEAD, HORIZONTAL, STAB }
    public weaponInfo() { }
    public weaponInfo(IntPtr ptr) : base(ptr) { }
    public List<Collider> WeaponColliders { get; } = new();
    public bool activeBool { get; set; }
    public SwingType _swingType { get; set; }
    public Vector3 _velocity { get; set; }
    public float _lastImpactTime { get; set; } = -1f;
    public string ImpactType { get; private set; } = "None";
    public bool IsActive => activeBool;
    public bool FirstHit { get; private set; }
    public Vector3 Velocity => _velocity;
    public bool NoTreeCut { get; set; }
    public float LastImpact => _lastImpactTime;
    Vector3 _lastPos;
    bool _hasLast;

    public void OnNewMeleeAttack() => FirstHit = false;
    public void SetMeleeSwingType(SwingType type) => _swingType = type;

    void LateUpdate()
    {
        var p = transform.position;
        if (_hasLast && Time.deltaTime > 0f) { var v = (p - _lastPos) / Time.deltaTime; UpdateVelocity(ref v); }
        _lastPos = p;
        _hasLast = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVelocity(ref Vector3 frameVelocity) => _velocity = frameVelocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        if (!activeBool || other == null || other.transform.root == transform.root) return;
        if (other.CompareTag("Tree") || other.CompareTag("MidTree") || other.GetComponentInParent<TreeCutManager>() != null) CheckTreeImpact(other);
        else DoImpact(other);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoImpact(Collider other)
    {
        _lastImpactTime = Time.time;
        FirstHit = true;
        ImpactType = other != null && other.GetComponentInParent<VailActor>() != null ? "Creature" : "Solid";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckTreeImpact(Collider other)
    {
        if (other == null) return;
        var mgr = other.GetComponentInParent<TreeCutManager>();
        if (mgr == null && !other.CompareTag("Tree") && !other.CompareTag("MidTree")) return;
        if (mgr != null && !NoTreeCut) mgr.OnHitFrom(WeaponColliders.Find(c => c != null && c.name == "TreeCut") ?? other);
        DoImpact(other);
        ImpactType = "Tree";
    }
}
