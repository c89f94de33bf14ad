// Stand-in for the game's own classes (Sons of the Forest): pickups, trees, GPS, menus, crafting, blueprints, creatures, saves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.StatSystem;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Sons.Gameplay
{
    /// <summary>
    /// Gives the game classes small working behaviour: a pickup goes into the backpack, or into the
    /// held-only controller for held-only items, and then destroys itself; a tree cut hides the
    /// first active child of CutGrid on each hit, and once none is active it marks itself broken
    /// and tilts Top by -85 degrees about z; the crafting area refuses an ingredient once the
    /// inventory holds no more of it than the area already has, and adds one layout group per kind
    /// on a five-wide grid; a structure node takes its recipe in order, with any log standing in
    /// for a log. GPS trackers, link prompts and structure nodes are kept in static lists that are
    /// pruned of null entries whenever one registers, and any positive save slot yields data.
    /// </summary>
    public class PickUp : MonoBehaviour
    {
        public PickUp() { }
        public PickUp(IntPtr ptr) : base(ptr) { }
        internal int _itemId, _amount = 1;
        bool _destroying;
        public bool Used { get; private set; }

        public ItemData GetItemData() => ItemDatabaseManager.ItemById(_itemId);
        public bool IsBeingDestroyed() => _destroying;

        // Into the backpack, or the hands-free carry for logs and stones.
        public void Collect()
        {
            var inv = LocalPlayer.Inventory;
            var d = GetItemData();
            if (Used || _destroying || inv == null || d == null) return;
            bool ok = d.HeldOnly ? inv.HeldOnlyItemController != null && inv.HeldOnlyItemController.Take(_itemId) : inv.AddItem(_itemId, _amount);
            if (!ok) return;
            Used = _destroying = true;
            Destroy(gameObject);
        }

        // Lets the item fall as a physics body again.
        public bool DoFakeDrop()
        {
            var rb = GetComponent<Rigidbody>();
            if (rb == null || Used) return false;
            rb.isKinematic = false;
            rb.useGravity = true;
            rb.WakeUp();
            return true;
        }

        // A new pickup of that item in the world, from its prefab when it has one.
        internal static GameObject Spawn(int itemId, Vector3 at, Quaternion rot, bool kinematic)
        {
            var d = ItemDatabaseManager.ItemById(itemId);
            var go = d?.PickupPrefab != null ? Instantiate(d.PickupPrefab.gameObject, at, rot) : Sons.StandIn.GameScenes.MakePickup(itemId, null, at);
            go.SetActive(true);
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null) { rb.isKinematic = kinematic; rb.useGravity = !kinematic; }
            return go;
        }
    }
}

namespace Sons.Gameplay.TreeCutting
{
    // A bark chunk: knocked off by the weapon's TreeCut collider.
    public class TreeCutBark : IDamage
    {
        public TreeCutBark() { }
        public TreeCutBark(IntPtr ptr) : base(ptr) { }
        public bool Removed { get; private set; }

        public void OnTriggerEnter(Collider other)
        {
            if (Removed || other == null || other.name != "TreeCut") return;
            Removed = true;
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            var c = GetComponent<Collider>();
            if (c != null) c.enabled = false;
        }
    }

    // Each hit takes one wood chunk out of the cut; with none left the tree is broken and its top falls.
    public class TreeCutManager : MonoBehaviour
    {
        public TreeCutManager() { }
        public TreeCutManager(IntPtr ptr) : base(ptr) { }
        public bool _broken { get; private set; }
        public int Hits { get; private set; }
        public bool HasBeenHit() => Hits > 0;

        public void OnHitFrom(Collider weaponCollider)
        {
            if (_broken) return;
            Hits++;
            var grid = transform.Find("CutGrid");
            var chunk = grid == null ? null : Enumerable.Range(0, grid.childCount).Select(grid.GetChild).FirstOrDefault(t => t.gameObject.activeSelf);
            if (chunk != null) chunk.gameObject.SetActive(false);
            if (grid == null || Enumerable.Range(0, grid.childCount).All(i => !grid.GetChild(i).gameObject.activeSelf))
            {
                _broken = true;
                var top = transform.Find("Top");
                if (top != null) top.rotation = Quaternion.Euler(0f, 0f, -85f) * top.rotation;
            }
        }
    }

    public class TreeSwapper : MonoBehaviour
    {
        public TreeSwapper() { }
        public TreeSwapper(IntPtr ptr) : base(ptr) { }
    }
}

namespace Sons.Gameplay.GPS
{
    public class GPSTrackerSystem : MonoBehaviour
    {
        public GPSTrackerSystem() { }
        public GPSTrackerSystem(IntPtr ptr) : base(ptr) { }
        public static List<GPSTrackerSystem> GpsTrackers { get; } = new();
        public Canvas _rootCanvas { get; set; }
        public List<float> _mapZoomLevels { get; } = new() { 1f, 2f, 4f, 8f };
        public BoxCollider _screenBoxCollider { get; set; }
        public int _currentZoomLevel { get; set; }

        void Awake()
        {
            GpsTrackers.RemoveAll(g => g == null);
            if (!GpsTrackers.Contains(this)) GpsTrackers.Add(this);
        }

        public void ShowScreen(bool show)
        {
            if (_rootCanvas != null) _rootCanvas.enabled = show;
        }

        public void SetZoomLevel(int level, bool animate) => _currentZoomLevel = Mathf.Clamp(level, 0, _mapZoomLevels.Count - 1);
    }
}

namespace Sons.Gameplay.GameSetup
{
    public class GameSetupManager : MonoBehaviour
    {
        public GameSetupManager() { }
        public GameSetupManager(IntPtr ptr) : base(ptr) { }
    }
}

namespace Sons.Gui
{
    public class PauseMenu : MonoBehaviour
    {
        public PauseMenu() { }
        public PauseMenu(IntPtr ptr) : base(ptr) { }
        public static bool IsActive { get; private set; }
        internal static int _toggledFrame = -1;
        internal GameObject _panel;

        public void Open()
        {
            IsActive = true;
            _toggledFrame = Time.frameCount;
            if (_panel != null) _panel.SetActive(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public void Close()
        {
            IsActive = false;
            _toggledFrame = Time.frameCount;
            if (_panel != null) _panel.SetActive(false);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        void Update()
        {
            var kb = Keyboard.current;
            if (IsActive && _toggledFrame != Time.frameCount && kb != null && kb.escapeKey.wasPressedThisFrame) Close();
        }

        internal static void Reset() { IsActive = false; _toggledFrame = -1; }
    }

    public class LoadMenu : MonoBehaviour
    {
        public LoadMenu() { }
        public LoadMenu(IntPtr ptr) : base(ptr) { }
        public void LoadSlotActivated(int slot, Sons.Save.GameStateData data) => Sons.StandIn.GameScenes.BuildGameScene();
    }
}

namespace Sons.Gui.Input
{
    // A world prompt ("use" link) the player can interact with.
    public class LinkUiElement : MonoBehaviour
    {
        public LinkUiElement() { }
        public LinkUiElement(IntPtr ptr) : base(ptr) { }
        public static List<LinkUiElement> LinkUiElements { get; } = new();
        public bool IsActive => isActiveAndEnabled;

        void Awake()
        {
            LinkUiElements.RemoveAll(e => e == null);
            if (!LinkUiElements.Contains(this)) LinkUiElements.Add(this);
        }
    }
}

namespace Sons.Crafting
{
    public enum BookLayoutItemType { Tab, NextPage, PreviousPage, Blueprint }

    public class HeldBookInteraction : MonoBehaviour
    {
        public HeldBookInteraction() { }
        public HeldBookInteraction(IntPtr ptr) : base(ptr) { }
        public Action<HeldBookInteraction> OnInteract { get; set; }
        public BookLayoutItemType LayoutItemType { get; set; }
        public int PageSlot { get; set; }
        internal List<int> _recipe;                 // blueprints: the ingredients the structure needs
    }

    // The crafting area on the inventory mat: ingredients put there show as models under their group.
    public class CraftingSystem : MonoBehaviour
    {
        public CraftingSystem() { }
        public CraftingSystem(IntPtr ptr) : base(ptr) { }
        public static CraftingSystem Instance { get; private set; }
        public Transform IngredientLayoutGroups { get; set; }
        public List<ItemInstance> CurrentIngredients { get; } = new();

        void Awake() => Instance = this;

        public int GetIngredientCount(int itemId) => CurrentIngredients.Count(i => i._itemID == itemId);

        public void AddIngredient(ItemInstance item)
        {
            var inv = LocalPlayer.Inventory;
            if (item == null || inv == null || inv.AmountOf(item._itemID, true, true) <= GetIngredientCount(item._itemID)) return;
            CurrentIngredients.Add(new ItemInstance(item._itemID));
            Refresh();
        }

        public void RemoveIngredient(int itemId, int amount)
        {
            for (int i = CurrentIngredients.Count - 1; i >= 0 && amount > 0; i--)
                if (CurrentIngredients[i]._itemID == itemId) { CurrentIngredients.RemoveAt(i); amount--; }
            Refresh();
        }

        public void StashAllIngredients() { CurrentIngredients.Clear(); Refresh(); }

        // One "<Item>IngredientLayoutGroup" per ingredient kind, its model shown while any is in the area.
        void Refresh()
        {
            if (IngredientLayoutGroups == null) return;
            foreach (var id in CurrentIngredients.Select(i => i._itemID).Distinct())
            {
                var d = ItemDatabaseManager.ItemById(id);
                if (d == null || IngredientLayoutGroups.Find(d.LayoutName + "IngredientLayoutGroup") != null) continue;
                int n = IngredientLayoutGroups.childCount;
                var g = new GameObject(d.LayoutName + "IngredientLayoutGroup").transform;
                g.SetParent(IngredientLayoutGroups, false);
                g.localPosition = new Vector3(-0.3f + 0.15f * (n % 5), 0f, 0.25f + 0.15f * (n / 5));
                Sons.StandIn.GameScenes.Box(d.LayoutName + "Ingredient", g, Vector3.zero, new Vector3(0.07f, 0.03f, 0.07f), true);
            }
            for (int i = 0; i < IngredientLayoutGroups.childCount; i++)
            {
                var g = IngredientLayoutGroups.GetChild(i);
                var d = ItemDatabaseManager.Items.FirstOrDefault(x => x.LayoutName + "IngredientLayoutGroup" == g.name);
                if (g.childCount > 0) g.GetChild(0).gameObject.SetActive(d != null && GetIngredientCount(d.Id) > 0);
            }
        }
    }
}

namespace Sons.Crafting.Structures
{
    // A blueprint ghost: takes its recipe's ingredients one at a time, in order.
    public class StructureCraftingNode : MonoBehaviour
    {
        public StructureCraftingNode() { }
        public StructureCraftingNode(IntPtr ptr) : base(ptr) { }
        public static List<StructureCraftingNode> StructureNodes { get; } = new();
        internal List<int> _recipe = new();
        int _added;
        public bool Grabbed { get; private set; }
        public StructureCraftingSystem StructureCraftingSystem => FindObjectOfType<StructureCraftingSystem>();

        internal void Register()
        {
            StructureNodes.RemoveAll(n => n == null);
            if (!StructureNodes.Contains(this)) StructureNodes.Add(this);
        }

        public Il2CppSystem.Collections.Generic.List<BoxCollider> GetColliders()
        {
            var list = new Il2CppSystem.Collections.Generic.List<BoxCollider>();
            foreach (var c in GetComponentsInChildren<BoxCollider>(true)) list.Add(c);
            return list;
        }

        public int GetNextRequiredIngredientId() => _added < _recipe.Count ? _recipe[_added] : 0;
        public int CountAddedIngredients() => _added;
        public bool IsStructureComplete() => _added >= _recipe.Count;
        public void GrabEnter() => Grabbed = true;

        // Adds up to count of the item (any log counts for a log), taking them from the inventory.
        public bool TryAddIngredient(int itemId, int count, bool fromInventory)
        {
            int n = 0;
            var inv = LocalPlayer.Inventory;
            while (n < count && !IsStructureComplete())
            {
                int next = GetNextRequiredIngredientId();
                if (next != itemId && !(TheForest.Player.Actions.PlayerStructureCraftingAction.IsALogIngredient(next)
                    && TheForest.Player.Actions.PlayerStructureCraftingAction.IsALogIngredient(itemId))) break;
                if (fromInventory && (inv == null || !inv.RemoveItem(itemId, 1))) break;
                _added++;
                n++;
            }
            return n > 0;
        }
    }

    public class StructureCraftingSystem : MonoBehaviour
    {
        public StructureCraftingSystem() { }
        public StructureCraftingSystem(IntPtr ptr) : base(ptr) { }
        public StructureCraftingNode ActiveStructureNode { get; private set; }
        public bool InBuildMode => ActiveStructureNode != null;
        public void SetActiveStructureNode(StructureCraftingNode node) => ActiveStructureNode = node;
    }
}

namespace Sons.Construction.Branching
{
    // The ray building aims along: from the player's camera.
    public class LocalPlayerAimRayProvider : MonoBehaviour
    {
        public LocalPlayerAimRayProvider() { }
        public LocalPlayerAimRayProvider(IntPtr ptr) : base(ptr) { }
        public Ray AimRay
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => new Ray(transform.position, transform.forward);
        }
    }
}

namespace Sons.Ai.Vail
{
    public class VailActor : MonoBehaviour
    {
        public VailActor() { }
        public VailActor(IntPtr ptr) : base(ptr) { }
        readonly Dictionary<string, Stat> _stats = new() { ["Health"] = new Stat { Name = "Health", CurrentValue = 100f } };
        public string ActorName { get; set; } = "";
        public bool IsDead => GetStat("Health").CurrentValue <= 0f;
        public Stat GetStat(string name) => _stats.TryGetValue(name, out var s) ? s : null;
    }
}

namespace Sons.Save
{
    public enum SaveGameType { SinglePlayer, Multiplayer }

    public class GameStateData : Il2CppSystem.Object
    {
        public int SlotId { get; set; }
    }

    public static class SaveGameManager
    {
        // Every positive slot holds a save.
        public static T GetData<T>(SaveGameType type, int slot) where T : GameStateData, new()
            => slot > 0 ? new T { SlotId = slot } : null;
    }
}

namespace TheForest
{
    public class DebugConsole : MonoBehaviour
    {
        public DebugConsole() { }
        public DebugConsole(IntPtr ptr) : base(ptr) { }
        static DebugConsole _instance;
        public string LastCommand { get; private set; }

        void Awake() => _instance = this;
        public static DebugConsole GetInstance() => _instance;
        public void SendCommand(string command) => LastCommand = command;
    }
}
