// Stand-in for the game's scenes (Sons of the Forest): the title scene and the game scene, built from code.
using System.Collections.Generic;
using Construction;
using RootMotion.FinalIK;
using Sons.Ai.Vail;
using Sons.Construction.Branching;
using Sons.Crafting;
using Sons.Crafting.Structures;
using Sons.Gameplay;
using Sons.Gameplay.GPS;
using Sons.Gameplay.TreeCutting;
using Sons.Gui;
using Sons.Gui.Input;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Weapon;
using TheForest;
using TheForest.Items.Inventory;
using TheForest.Items.Special;
using TheForest.Player.Actions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Sons.StandIn
{
    // The player stands at the origin facing +z; the world objects are laid out 1-3 m in front.
    public static class GameScenes
    {
        public const float EyeHeight = 1.72f;
        // The pond, where the player swims; its near shore is the drinking spot.
        public static readonly Bounds Pond = new Bounds(new Vector3(-2.5f, 0.01f, 3f), new Vector3(3.5f, 0.01f, 3.5f));

        public static void BuildTitleScene()
        {
            SceneManager.StandInLoad("SonsTitleScene");
            PauseMenu.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            var cam = MainCamera("MainCamera", null, new Vector3(0f, 1.1f, -4f));
            cam.transform.rotation = Quaternion.Euler(8f, 0f, 0f);
            Box("FakeWater", null, Vector3.zero, new Vector3(200f, 0.01f, 200f), false);
            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("SinglePlayerLoadPanel").AddComponent<LoadMenu>();
            new GameObject("DebugConsole").AddComponent<DebugConsole>();
        }

        public static void BuildGameScene()
        {
            SceneManager.StandInLoad("SonsMain");
            PauseMenu.Reset();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            BuildPrefabs();
            Box("Ground", null, new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), true);
            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("DebugConsole").AddComponent<DebugConsole>();
            BuildPlayer();
            BuildWorld();
        }

        // ---- the player ----------------------------------------------------------------------

        static void BuildPlayer()
        {
            var player = new GameObject("LocalPlayer");
            var root = player.transform;
            var fpc = player.AddComponent<FirstPersonCharacter>();
            var inv = player.AddComponent<PlayerInventory>();
            player.AddComponent<Vitals>();
            player.AddComponent<HeldOnlyItemController>();
            var cc = player.AddComponent<CharacterController>();
            cc.center = new Vector3(0f, 0.9f, 0f);
            cc.height = 1.8f;
            cc.radius = 0.3f;
            player.AddComponent<Rigidbody>().isKinematic = true;
            foreach (var t in new[] { typeof(PlayerConsumeItemAction), typeof(PlayerDrinkPondAction), typeof(PlayerClimbRopeAction),
                typeof(PlayerClimbWallAction), typeof(PlayerClimbCliffAction), typeof(ClimbLadderAction),
                typeof(PlayerStructureCraftingAction), typeof(PlayerStructurePlaceAction), typeof(StructureCraftingSystem) })
                player.AddComponent(t);

            var cam = MainCamera("PlayerCamera", root, new Vector3(0f, EyeHeight, 0f));
            cam.gameObject.AddComponent<LocalPlayerAimRayProvider>();
            fpc._camera = cam.transform;
            inv._playerCamera = cam;

            var anim = Node("PlayerAnimator", root, Vector3.zero);
            anim.AddComponent<Animator>();
            anim.AddComponent<BipedIK>();
            anim.AddComponent<PlayerAnimatorControl>();
            var body = Node("Body", anim.transform, new Vector3(0f, 0.9f, 0f)).AddComponent<SkinnedMeshRenderer>();
            body.localBounds = new Bounds(Vector3.zero, new Vector3(0.45f, 1.75f, 0.3f));
            var hips = Node("Hips", anim.transform, new Vector3(0f, 1.0f, 0f)).transform;
            var spine2 = Node("Spine2", Node("Spine1", Node("Spine", hips, new Vector3(0f, 0.15f, 0f)).transform,
                new Vector3(0f, 0.12f, 0f)).transform, new Vector3(0f, 0.11f, 0f)).transform;   // y 1.38
            Node("Head", spine2, new Vector3(0f, 0.27f, 0f));
            var rHand = Arm(spine2, "Right", 1f);
            var lHand = Arm(spine2, "Left", -1f);
            var rHeld = Node("RightHandWeapon", rHand, new Vector3(0f, -0.04f, 0.04f)).transform;
            var lHeld = Node("LeftHandHeld", lHand, new Vector3(0f, -0.04f, 0.04f)).transform;
            Box("Jacket", Node("ClothingSystem", root, Vector3.zero).transform, new Vector3(0f, 1.15f, 0f), new Vector3(0.5f, 0.65f, 0.32f), false);
            Box("HeadMesh", Node("RaceSystem", root, Vector3.zero).transform, new Vector3(0f, 1.62f, -0.02f), new Vector3(0.2f, 0.26f, 0.23f), false);

            BuildHeldItems(inv, rHeld, lHeld, cam.transform);
            BuildInventoryMat(inv, root);
            foreach (var (id, n) in new[] { (355, 1), (386, 1), (358, 1), (361, 1), (365, 1), (360, 1), (443, 1), (459, 1), (381, 1),
                (388, 3), (379, 1), (413, 1), (529, 1), (552, 1), (362, 24), (363, 10), (364, 10), (368, 6), (507, 12), (382, 2),
                (393, 6), (392, 6), (441, 3), (439, 2) })
                inv.AddItem(id, n);
        }

        // Shoulder -> elbow -> wrist of a standing human, the forearm angled a little forward.
        static Transform Arm(Transform spine2, string side, float x)
        {
            var shoulder = Node(side + "Shoulder", spine2, new Vector3(0.06f * x, 0.06f, 0f)).transform;   // y 1.44
            var upper = Node(side + "Arm", shoulder, new Vector3(0.12f * x, 0.01f, 0f)).transform;        // y 1.45
            var lower = Node(side + "ForeArm", upper, new Vector3(0.02f * x, -0.29f, -0.03f)).transform;  // 0.29 m
            var hand = Node(side + "Hand", lower, new Vector3(0f, -0.26f, 0.11f)).transform;               // 0.28 m
            Node(side + "HandMiddle1", hand, new Vector3(0f, -0.083f, 0.035f));
            Node(side + "HandThumb1", hand, new Vector3(-0.03f * x, -0.03f, 0.035f));
            return hand;
        }

        static void BuildHeldItems(PlayerInventory inv, Transform right, Transform left, Transform aim)
        {
            Gun(inv, right, aim, 355, "Pistol", 362, 12, 0.2f, false, "Slide", "Clip");
            Gun(inv, right, aim, 386, "Revolver", 362, 6, 0.25f, false, "Cylinder");
            Gun(inv, right, aim, 358, "Shotgun", 364, 6, 0.8f, true, "Pump").GetRangedWeapon()._pellets = 8;
            Gun(inv, right, aim, 361, "Rifle", 363, 5, 0.9f, true, "RifleBolt", "Clip");
            Gun(inv, right, aim, 365, "Crossbow", 368, 1, 0.6f, false)._reloadSingleRound = true;
            Gun(inv, right, aim, 360, "CraftBow", 507, 1, 0.1f, false)._reloadSingleRound = true;
            Gun(inv, right, aim, 443, "CompoundBow", 507, 1, 0.1f, false)._reloadSingleRound = true;
            Gun(inv, right, aim, 459, "Slingshot", 393, 1, 0.1f, false)._reloadSingleRound = true;
            Gun(inv, right, aim, 381, "Grenade", 382, 1, 0.05f, false)._thrown = true;
            Gun(inv, right, aim, 388, "Molotov", 388, 1, 0.1f, false)._thrown = true;

            var axe = Held(inv, right, 379, "Axe", false, new Vector3(0.04f, 0.04f, 0.6f));
            var wi = axe.AddComponent<weaponInfo>();
            foreach (var n in new[] { "WeaponCollider", "TreeCut" })
            {
                var c = Box(n, axe.transform, new Vector3(0f, 0.05f, 0.25f), new Vector3(0.03f, 0.16f, 0.2f), true, true).GetComponent<Collider>();
                c.enabled = false;
                wi.WeaponColliders.Add(c);
            }

            Held(inv, right, 393, "RockHeld", false, new Vector3(0.08f, 0.06f, 0.08f));
            Held(inv, right, 474, "SpearHeld", false, new Vector3(0.03f, 0.03f, 1.6f));
            Held(inv, right, 476, "ThrowingKnifeHeld", false, new Vector3(0.02f, 0.01f, 0.2f));
            Held(inv, right, 441, "CannedFoodHeld", false, new Vector3(0.07f, 0.09f, 0.07f));
            Held(inv, right, 439, "EnergyDrinkHeld", false, new Vector3(0.06f, 0.12f, 0.06f));
            Held(inv, left, 413, "LighterHeld", true, new Vector3(0.02f, 0.05f, 0.03f));

            // The GPS: device root, the tracker system, its screen canvas and collider.
            var gps = Held(inv, right, 529, "GPSTracker", false, new Vector3(0.07f, 0.02f, 0.12f));
            var sys = Node("GPSTrackerSystem", gps.transform, Vector3.zero);
            var g = sys.AddComponent<GPSTrackerSystem>();
            var canvasGo = new GameObject("centralCanvas", typeof(RectTransform));
            canvasGo.transform.SetParent(sys.transform, false);
            canvasGo.transform.localPosition = new Vector3(0f, 0.011f, 0f);
            canvasGo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            canvasGo.transform.localScale = Vector3.one * 0.0005f;
            g._rootCanvas = canvasGo.AddComponent<Canvas>();
            g._rootCanvas.renderMode = RenderMode.WorldSpace;
            g._rootCanvas.enabled = false;
            Box("DisplayConsole", sys.transform, new Vector3(0f, 0.01f, 0f), new Vector3(0.06f, 0.002f, 0.09f), false);
            g._screenBoxCollider = Box("Screen", sys.transform, new Vector3(0f, 0.011f, 0f), new Vector3(0.06f, 0.002f, 0.09f), true, true).GetComponent<BoxCollider>();

            // The blueprint book, open in the left hand facing the eyes: tabs, page turns, blueprints.
            var book = Held(inv, left, 552, "BlueprintBook", true, new Vector3(0.36f, 0.01f, 0.24f));
            book.transform.localPosition = new Vector3(0.12f, 0.12f, 0.18f);
            book.transform.localRotation = Quaternion.Euler(-60f, 0f, 0f);
            var ctl = book.AddComponent<BlueprintBookController>();
            HeldBookInteraction Part(string name, Vector3 at, BookLayoutItemType type, int slot)
            {
                var h = Box(name, book.transform, at, new Vector3(0.04f, 0.01f, 0.03f), true, true).AddComponent<HeldBookInteraction>();
                h.LayoutItemType = type;
                h.PageSlot = slot;
                return h;
            }
            ctl._tabs.Add(Part("Tab_Shelter", new Vector3(-0.1f, 0.006f, 0.13f), BookLayoutItemType.Tab, 0));
            ctl._tabs.Add(Part("Tab_Utility", new Vector3(0.05f, 0.006f, 0.13f), BookLayoutItemType.Tab, 1));
            ctl._nextPage = Part("NextPage", new Vector3(0.16f, 0.006f, -0.1f), BookLayoutItemType.NextPage, 0);
            ctl._previousPage = Part("PreviousPage", new Vector3(-0.16f, 0.006f, -0.1f), BookLayoutItemType.PreviousPage, 0);
            var wall = Part("Blueprint_LogWall", new Vector3(-0.08f, 0.006f, 0f), BookLayoutItemType.Blueprint, 0);
            wall._recipe = new List<int> { 78, 78, 392, 392 };
            var fire = Part("Blueprint_Fire", new Vector3(0.08f, 0.006f, 0f), BookLayoutItemType.Blueprint, 1);
            fire._recipe = new List<int> { 392, 392, 393 };
            ctl._blueprintBookLayoutItems.Add(wall);
            ctl._blueprintBookLayoutItems.Add(fire);
            ctl.Wire();
        }

        // A held ranged weapon: controller on the item root, the weapon model with its parts and barrel.
        static RangedWeaponController Gun(PlayerInventory inv, Transform hand, Transform aim, int id, string name, int ammoId, int capacity,
            float length, bool twoHands, params string[] parts)
        {
            var go = Held(inv, hand, id, name, false, null);
            var ctl = go.AddComponent<RangedWeaponController>();
            var model = Box(name + "Model", go.transform, new Vector3(0f, 0.05f, length * 0.5f), new Vector3(0.04f, 0.1f, length), false);
            var w = model.AddComponent<RangedWeapon>();
            for (int i = 0; i < parts.Length; i++)
                Box(parts[i], model.transform, new Vector3(0f, parts[i] == "Clip" ? -0.06f : 0.04f, -length * 0.25f + 0.1f * i), new Vector3(0.03f, 0.04f, 0.06f), false);
            if (twoHands) Node("Foregrip", model.transform, new Vector3(0f, -0.02f, 0.3f - length * 0.5f));   // 0.3 m ahead of the grip
            var muzzle = Node("ProjectileTransform", model.transform, new Vector3(0f, 0.03f, length * 0.5f)).transform;
            var pc = muzzle.gameObject.AddComponent<ProjectileTransformConstraint>();
            pc._target = aim;
            w._projectileTransform = w._aimTransform = w._projectilePhysicalSpawnPoint = muzzle;
            w._weaponItemId = id;
            w._ammo._itemId = ammoId;
            w._ammo._capacity = w._ammo._count = capacity;
            ctl._rangedWeapon = w;
            ctl._requiresTwoHandsToFire = twoHands;
            ctl._renderableTransform = model.transform;
            ctl._projectileTransformConstraint = pc;
            return ctl;
        }

        static GameObject Held(PlayerInventory inv, Transform parent, int id, string name, bool left, Vector3? size)
        {
            var go = size.HasValue ? Box(name, parent, new Vector3(0f, 0f, size.Value.z * 0.5f), size.Value, false) : Node(name, parent, Vector3.zero);
            go.SetActive(false);
            inv._heldObjects[id] = (go, left);
            return go;
        }

        // The 3D inventory laid out on the ground in front of the player, seen by its own camera.
        static void BuildInventoryMat(PlayerInventory inv, Transform root)
        {
            var mat = Node("InventoryMat", root, new Vector3(0f, 0.05f, 0.9f));
            Box("MatSurface", mat.transform, Vector3.zero, new Vector3(1.6f, 0.01f, 1.0f), false);
            Node("Items", mat.transform, Vector3.zero);
            var cursor = Node("InventoryCursor", mat.transform, new Vector3(0f, 0.01f, -0.2f)).transform;
            mat.AddComponent<InventoryCursorController>()._cursorTransform = cursor;
            var groups = Node("IngredientLayoutGroups", mat.transform, new Vector3(0f, 0.01f, 0f)).transform;
            Node("CraftingSystem", root, Vector3.zero).AddComponent<CraftingSystem>().IngredientLayoutGroups = groups;
            var cam = Node("InventoryCamera", mat.transform, new Vector3(0f, 0.75f, -0.6f));
            cam.tag = "MainCamera";
            cam.transform.localRotation = Quaternion.Euler(51.3f, 0f, 0f);
            inv._inventoryCamera = cam.AddComponent<Camera>();
            cam.AddComponent<HDAdditionalCameraData>();
            inv._inventoryCamera.enabled = false;
            inv._mat = mat;
            mat.SetActive(false);
        }

        // ---- the world -------------------------------------------------------------------------

        static void BuildWorld()
        {
            MakePickup(393, null, new Vector3(-0.45f, 0.05f, 1.0f));
            MakePickup(392, null, new Vector3(-0.15f, 0.05f, 1.1f));
            MakePickup(441, null, new Vector3(0.15f, 0.05f, 1.0f));
            MakePickup(439, null, new Vector3(0.35f, 0.06f, 1.1f));
            MakePickup(362, null, new Vector3(0.55f, 0.05f, 1.0f));
            MakePickup(78, null, new Vector3(0f, 0.15f, 1.8f));
            MakePickup(395, null, new Vector3(-0.9f, 0.18f, 1.6f));

            var pond = Box("Pond", null, Pond.center, Pond.size, false);
            Node("WaterNode", pond.transform, new Vector3(1f, 0.04f, -1f)).AddComponent<InteractableWaterNode>();

            MakeGhost("LogWallGhost", new List<int> { 78, 78, 392, 392 }, new Vector3(1.6f, 0f, 2.4f), true);

            var door = Node("Door", null, new Vector3(-1.8f, 0f, 0.6f));
            door.AddComponent<DoorStructure>();
            var leaf = Box("DoorLeaf", door.transform, new Vector3(0f, 1.0f, 0.45f), new Vector3(0.05f, 2f, 0.9f), true);
            var rb = leaf.AddComponent<Rigidbody>();
            rb.useGravity = false;
            leaf.AddComponent<HingeJoint>().axis = Vector3.up;

            var rope = Box("Rope", null, new Vector3(-0.9f, 1.1f, 0.9f), new Vector3(0.04f, 3f, 0.04f), false);
            rope.AddComponent<activateClimb>();
            var rc = rope.AddComponent<BoxCollider>();
            rc.size = new Vector3(0.3f, 3f, 0.3f);
            rc.center = new Vector3(0f, 1.2f, 0f);
            rc.isTrigger = true;
            Box("Ladder", null, new Vector3(0.9f, 1.5f, 0.9f), new Vector3(0.5f, 3f, 0.08f), true).AddComponent<ClimbableLadder>();

            // A cuttable tree: trunk tagged Tree, bark chunks, the cut's wood chunks, the top.
            var tree = Node("TreeCut_Pine", null, new Vector3(0.9f, 0f, 1.9f));
            tree.AddComponent<TreeCutManager>();
            tree.AddComponent<TreeSwapper>();
            var trunk = Box("TreeTrunk", tree.transform, new Vector3(0f, 5f, 0f), new Vector3(0.5f, 10f, 0.5f), false);
            trunk.tag = "Tree";
            var cap = trunk.AddComponent<CapsuleCollider>();
            cap.radius = 0.25f;
            cap.height = 10f;
            var bark = Node("Bark", tree.transform, Vector3.zero).transform;
            var grid = Node("CutGrid", tree.transform, Vector3.zero).transform;
            for (int i = 0; i < 4; i++)
            {
                var dir = Quaternion.Euler(0f, 90f * i + 180f, 0f) * Vector3.forward;
                Box("BarkFrac_" + i, bark, dir * 0.27f + Vector3.up * 1.1f, new Vector3(0.14f, 0.22f, 0.14f), true, true).AddComponent<TreeCutBark>();
                Box("WoodChunk_" + i, grid, dir * 0.12f + Vector3.up * 1.1f, new Vector3(0.1f, 0.12f, 0.1f), false);
            }
            Node("Top", tree.transform, new Vector3(0f, 10f, 0f));

            var bench = Box("Workbench", null, new Vector3(1.3f, 0.4f, 0.4f), new Vector3(1.0f, 0.8f, 0.5f), true);
            Node("UsePrompt", bench.transform, new Vector3(-0.3f, 0.65f, 0.1f)).AddComponent<LinkUiElement>();

            var pause = Node("PauseMenu", null, Vector3.zero);
            var pm = pause.AddComponent<PauseMenu>();
            var panel = new GameObject("PauseCanvas", typeof(RectTransform));
            panel.transform.SetParent(pause.transform, false);
            panel.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var button = new GameObject("ResumeButton", typeof(RectTransform));
            button.transform.SetParent(panel.transform, false);
            button.AddComponent<Image>();
            button.AddComponent<Button>().onClick.AddListener((UnityEngine.Events.UnityAction)pm.Close);
            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(button.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = "Resume";
            pm._panel = panel;
            panel.SetActive(false);

            var caveman = Box("Caveman", null, new Vector3(0.3f, 0.9f, 3.2f), new Vector3(0.5f, 1.8f, 0.35f), false);
            caveman.AddComponent<VailActor>().ActorName = "Caveman";
            caveman.AddComponent<CapsuleCollider>().height = 1.8f;
            caveman.AddComponent<Sons.Weapon.DamageNode>();
        }

        // One kept, far-away prefab per item, which pickups of that item are cloned from.
        static void BuildPrefabs()
        {
            if (ItemDatabaseManager.ItemById(393).PickupPrefab != null) return;
            var holder = new GameObject("StandIn_PickupPrefabs");
            holder.transform.position = new Vector3(0f, -1000f, 0f);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            int i = 0;
            foreach (var d in ItemDatabaseManager.Items)
            {
                var go = MakePickup(d.Id, holder.transform, new Vector3(2f * i++, 0f, 0f));
                go.name = d.LayoutName + "PickupPrefab";
                d.PickupPrefab = go.transform;
            }
        }

        // ---- pieces ------------------------------------------------------------------------------

        static Camera MainCamera(string name, Transform parent, Vector3 localPos)
        {
            var go = Node(name, parent, localPos);
            go.tag = "MainCamera";
            var cam = go.AddComponent<Camera>();
            go.AddComponent<HDAdditionalCameraData>();
            return cam;
        }

        internal static GameObject Node(string name, Transform parent, Vector3 localPos)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        // An object with a box-shaped mesh renderer of that size, and optionally a box collider.
        internal static GameObject Box(string name, Transform parent, Vector3 localPos, Vector3 size, bool collider, bool trigger = false)
        {
            var go = Node(name, parent, localPos);
            // The mesh gets only bounds and no vertices, so its MeshRenderer draws nothing, unlike
            // the game's scenes, which show real models; here the size lives only in the mesh
            // bounds and, when asked for, in the BoxCollider.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>();
            if (collider)
            {
                var c = go.AddComponent<BoxCollider>();
                c.size = size;
                c.isTrigger = trigger;
            }
            return go;
        }

        internal static GameObject MakePickup(int itemId, Transform parent, Vector3 pos)
        {
            var d = ItemDatabaseManager.ItemById(itemId);
            var size = !d.HeldOnly ? new Vector3(0.1f, 0.07f, 0.1f) : itemId == 395 ? new Vector3(0.4f, 0.35f, 0.4f) : new Vector3(1.6f, 0.3f, 0.3f);
            var go = Box(d.LayoutName + "Pickup", parent, pos, size, true);
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            go.AddComponent<PickUp>()._itemId = itemId;
            return go;
        }

        internal static StructureCraftingNode MakeGhost(string name, List<int> recipe, Vector3 at, bool register)
        {
            var go = Node(name, null, at);
            var n = go.AddComponent<StructureCraftingNode>();
            n._recipe = new List<int>(recipe ?? new List<int>());
            Box("GhostBlock", go.transform, new Vector3(0f, 0.5f, 0f), new Vector3(1.6f, 1f, 0.3f), true, true);
            if (register) n.Register();
            return n;
        }
    }
}
