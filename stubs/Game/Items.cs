// Stand-in for the game's own classes (Sons of the Forest): item data, inventory, held items, vitals.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.StatSystem;
using TheForest.Items.Special;
using UnityEngine;

namespace Sons.StatSystem
{
    public enum StatType { Fullness, Hydration, Health, Stamina, Rest }

    public class Stat : Il2CppSystem.Object
    {
        public string Name { get; set; }
        public float CurrentValue { get; set; }
    }
}

namespace Sons.Items.Core
{
    public class StatEffect : Il2CppSystem.Object
    {
        public StatType Type { get; set; }
        public float Amount { get; set; }
    }

    public class ItemData : Il2CppSystem.Object
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int MaxAmount { get; set; }
        public Il2CppReferenceArray<StatEffect> UsedStatEffect { get; set; }
        public Transform PickupPrefab { get; set; }
        internal bool HeldOnly;                       // carried hands-free (logs, big stones)
        internal string LayoutName => Name.Replace(" ", "");
    }

    public class ItemDatabaseManager : Il2CppSystem.Object
    {
        static readonly Dictionary<int, ItemData> _byId = new();
        public static List<ItemData> Items { get; } = new();

        static ItemDatabaseManager()
        {
            void Add(int id, string name, int max, bool heldOnly = false, params (StatType, float)[] fx)
            {
                var d = new ItemData { Id = id, Name = name, MaxAmount = max, HeldOnly = heldOnly };
                if (fx.Length > 0) d.UsedStatEffect = fx.Select(f => new StatEffect { Type = f.Item1, Amount = f.Item2 }).ToArray();
                _byId[id] = d;
                Items.Add(d);
            }
            Add(355, "Pistol", 1); Add(386, "Revolver", 1); Add(358, "Shotgun", 1); Add(361, "Rifle", 1);
            Add(365, "Crossbow", 1); Add(360, "Craft Bow", 1); Add(443, "Compound Bow", 1); Add(459, "Slingshot", 1);
            Add(381, "Grenade", 5); Add(382, "Grenade Ammo", 10); Add(388, "Molotov", 5); Add(379, "Axe", 1);
            Add(362, "9mm Ammo", 60); Add(363, "Rifle Ammo", 30); Add(364, "Shotgun Shell", 30);
            Add(368, "Crossbow Bolt", 20); Add(507, "Arrow", 20);
            Add(392, "Stick", 20); Add(393, "Rock", 10); Add(474, "Spear", 2); Add(476, "Throwing Knife", 5);
            Add(78, "Log", 2, true); Add(395, "Stone", 2, true); Add(406, "Log Plank", 4, true);
            Add(441, "Canned Food", 10, false, (StatType.Fullness, 25f));
            Add(439, "Energy Drink", 10, false, (StatType.Hydration, 20f), (StatType.Stamina, 15f));
            Add(413, "Lighter", 1); Add(529, "GPS Tracker", 1); Add(552, "Blueprint Book", 1);
        }

        public static ItemData ItemById(int id) => _byId.TryGetValue(id, out var d) ? d : null;
    }
}

namespace Sons.Inventory
{
    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemInstance() { }
        public ItemInstance(int itemId) { _itemID = itemId; }
        public int _itemID { get; set; }
        public ItemData Data => ItemDatabaseManager.ItemById(_itemID);
    }

    public class InventoryLayoutItem : MonoBehaviour
    {
        public InventoryLayoutItem() { }
        public InventoryLayoutItem(IntPtr ptr) : base(ptr) { }
        public ItemInstance ItemInstance { get; set; }
    }

    // The 3D inventory's cursor: moved on the mat, snaps to the layout item under it.
    public class InventoryCursorController : MonoBehaviour
    {
        public InventoryCursorController() { }
        public InventoryCursorController(IntPtr ptr) : base(ptr) { }
        public Transform _cursorTransform { get; set; }
        public InventoryLayoutItem _currentlySnappedLayoutItem { get; set; }

        void Update()
        {
            if (_cursorTransform == null) return;
            var n = _cursorTransform.parent != null ? _cursorTransform.parent.up : Vector3.up;
            InventoryLayoutItem best = null;
            float bestD = 0.06f;
            foreach (var li in FindObjectsOfType<InventoryLayoutItem>())
            {
                float d = Vector3.ProjectOnPlane(li.transform.position - _cursorTransform.position, n).magnitude;
                if (d < bestD) { bestD = d; best = li; }
            }
            _currentlySnappedLayoutItem = best;
        }
    }
}

namespace TheForest.Items.Special
{
    // Hands-free carry of logs and big stones.
    public class HeldOnlyItemController : MonoBehaviour
    {
        public HeldOnlyItemController() { }
        public HeldOnlyItemController(IntPtr ptr) : base(ptr) { }
        public int _heldItemId { get; set; }
        public int _heldCount { get; set; }
        public bool HasItem => _heldCount > 0 && _heldItemId != 0;

        internal bool Take(int itemId)
        {
            if (HasItem && _heldItemId != itemId) return false;
            var d = ItemDatabaseManager.ItemById(itemId);
            if (d != null && d.MaxAmount > 0 && _heldCount >= d.MaxAmount) return false;
            _heldItemId = itemId;
            _heldCount++;
            return true;
        }

        internal void Drop(int n)
        {
            _heldCount = Math.Max(0, _heldCount - n);
            if (_heldCount == 0) _heldItemId = 0;
        }

        // Lays the carried items down in front of the player as pickups.
        public void PutDown(bool fakeDrop, bool spawnPickups, bool forced, Transform dropPoint, int itemId, float delay)
        {
            if (!HasItem || (itemId != 0 && itemId != _heldItemId)) return;
            int id = _heldItemId, n = _heldCount;
            Drop(n);
            if (!spawnPickups) return;
            var at = dropPoint != null ? dropPoint.position : transform.position + transform.forward * 1.2f + Vector3.up * 0.3f;
            for (int i = 0; i < n; i++) Sons.Gameplay.PickUp.Spawn(id, at + Vector3.up * (0.35f * i), transform.rotation, false);
        }
    }
}

namespace TheForest.Items.Inventory
{
    public class PlayerInventory : MonoBehaviour
    {
        public PlayerInventory() { }
        public PlayerInventory(IntPtr ptr) : base(ptr) { }

        readonly Dictionary<int, int> _amounts = new();
        // Held item objects by item id (stand-in plumbing filled by the scene builder).
        internal readonly Dictionary<int, (GameObject go, bool left)> _heldObjects = new();
        readonly Dictionary<int, InventoryLayoutItem> _layout = new();
        internal bool _open;
        internal GameObject _mat;
        internal Camera _playerCamera, _inventoryCamera;

        public ItemInstance RightHandItem { get; private set; }
        public ItemInstance LeftHandItem { get; private set; }
        public ItemInstance PreviousRightHandItem { get; private set; }
        public HeldOnlyItemController HeldOnlyItemController => GetComponent<HeldOnlyItemController>();

        public int AmountOf(int itemId, bool allowFallback = true, bool skipHeldOnly = false)
        {
            _amounts.TryGetValue(itemId, out int n);
            var carry = HeldOnlyItemController;
            if (!skipHeldOnly && carry != null && carry.HasItem && carry._heldItemId == itemId) n += carry._heldCount;
            return n;
        }

        public bool AddItem(int itemId, int amount = 1, bool preventAutoEquip = false, bool isUpgrade = false, ItemInstance itemInstance = null)
        {
            var d = ItemDatabaseManager.ItemById(itemId);
            if (d == null || amount <= 0) return false;
            _amounts.TryGetValue(itemId, out int have);
            int add = d.MaxAmount > 0 ? Math.Min(amount, d.MaxAmount - have) : amount;
            if (add <= 0) return false;
            _amounts[itemId] = have + add;
            return true;
        }

        public bool RemoveItem(int itemId, int amount = 1, bool allowAmountOverflow = false, bool destroyObject = true,
            bool skipHeldOnly = false, Transform dropPoint = null, bool silent = false)
        {
            if (amount <= 0 || AmountOf(itemId, true, skipHeldOnly) < amount) return false;
            _amounts.TryGetValue(itemId, out int have);
            int fromBag = Math.Min(have, amount);
            _amounts[itemId] = have - fromBag;
            if (amount > fromBag) HeldOnlyItemController.Drop(amount - fromBag);
            if (AmountOf(itemId) == 0)
            {
                if (RightHandItem != null && RightHandItem._itemID == itemId) Stow(false);
                if (LeftHandItem != null && LeftHandItem._itemID == itemId) Stow(true);
            }
            return true;
        }

        public bool TryEquip(int itemId, bool a = false, bool b = false, bool c = false)
        {
            if (AmountOf(itemId) <= 0 || !_heldObjects.TryGetValue(itemId, out var h) || h.go == null) return false;
            Stow(h.left);
            h.go.SetActive(true);
            if (h.left) LeftHandItem = new ItemInstance(itemId);
            else RightHandItem = new ItemInstance(itemId);
            return true;
        }

        public void ToggleRightHandItem(int itemId)
        {
            if (RightHandItem != null && RightHandItem._itemID == itemId) Stow(false);
            else TryEquip(itemId);
        }

        internal void Stow(bool left)
        {
            var item = left ? LeftHandItem : RightHandItem;
            if (item == null) return;
            if (_heldObjects.TryGetValue(item._itemID, out var h) && h.go != null) h.go.SetActive(false);
            if (left) LeftHandItem = null;
            else { RightHandItem = null; PreviousRightHandItem = item; }
        }

        // Drops a copy of the held item as a new rigid body in front of the player.
        public void ThrowRightHandItem(int itemId)
        {
            if (RightHandItem == null || RightHandItem._itemID != itemId) return;
            var from = _heldObjects.TryGetValue(itemId, out var h) && h.go != null ? h.go.transform.position : transform.position + Vector3.up * 1.2f;
            var fwd = _playerCamera != null ? _playerCamera.transform.forward : transform.forward;
            RemoveItem(itemId, 1);
            Sons.Gameplay.PickUp.Spawn(itemId, from + fwd * 0.4f, Quaternion.LookRotation(fwd), false);
        }

        public void Open()
        {
            if (_open) return;
            _open = true;
            if (_mat != null) { _mat.SetActive(true); SyncLayout(); }
            if (_inventoryCamera != null) _inventoryCamera.enabled = true;
            if (_playerCamera != null) _playerCamera.enabled = false;
        }

        public void Close(bool force)
        {
            if (!_open) return;
            _open = false;
            if (_playerCamera != null) _playerCamera.enabled = true;
            if (_inventoryCamera != null) _inventoryCamera.enabled = false;
            if (_mat != null) _mat.SetActive(false);
        }

        // One layout item per owned item on the mat, in rows nearer the player than the crafting area.
        void SyncLayout()
        {
            var items = _mat.transform.Find("Items");
            if (items == null) return;
            int slot = 0;
            foreach (var d in ItemDatabaseManager.Items)
            {
                bool have = AmountOf(d.Id, true, true) > 0;
                _layout.TryGetValue(d.Id, out var li);
                if (have && li == null)
                {
                    var go = Sons.StandIn.GameScenes.Box(d.LayoutName + "LayoutItem(Clone)", items, Vector3.zero, new Vector3(0.08f, 0.03f, 0.08f), true);
                    li = go.AddComponent<InventoryLayoutItem>();
                    li.ItemInstance = new ItemInstance(d.Id);
                    _layout[d.Id] = li;
                }
                if (li == null) continue;
                li.gameObject.SetActive(have);
                if (have) { li.transform.localPosition = new Vector3(-0.6f + 0.12f * (slot % 11), 0.02f, -0.22f - 0.14f * (slot / 11)); slot++; }
            }
        }
    }
}

namespace TheForest.Utils
{
    // The local player's components, found on the "LocalPlayer" object.
    public static class LocalPlayer
    {
        static TheForest.Items.Inventory.PlayerInventory _inventory;
        static global::Vitals _vitals;
        public static TheForest.Items.Inventory.PlayerInventory Inventory => _inventory != null ? _inventory : (_inventory = UnityEngine.Object.FindObjectOfType<TheForest.Items.Inventory.PlayerInventory>());
        public static global::Vitals Vitals => _vitals != null ? _vitals : (_vitals = UnityEngine.Object.FindObjectOfType<global::Vitals>());
        public static bool IsInInventory => Inventory != null && Inventory._open;
    }
}

public class Vitals : MonoBehaviour
{
    public Vitals() { }
    public Vitals(IntPtr ptr) : base(ptr) { }
    readonly Dictionary<StatType, float> _stats = new()
    {
        [StatType.Fullness] = 50f, [StatType.Hydration] = 50f, [StatType.Health] = 100f, [StatType.Stamina] = 100f, [StatType.Rest] = 80f,
    };

    public float GetFullnessFactor() => _stats[StatType.Fullness] / 100f;
    public float GetHydrationFactor() => _stats[StatType.Hydration] / 100f;
    public float GetHealthFactor() => _stats[StatType.Health] / 100f;
    public float GetStaminaFactor() => _stats[StatType.Stamina] / 100f;
    public float GetRestFactor() => _stats[StatType.Rest] / 100f;
    internal void Apply(StatType t, float amount) => _stats[t] = Mathf.Clamp(_stats[t] + amount, 0f, 100f);
}
