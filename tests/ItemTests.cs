using System;
using System.Linq;
using Sons.Crafting;
using TheForest.Utils;
using UnityEngine;
using Xunit;

namespace SonsVR.Tests
{
    // Backpack, quick draw, inventory mat and crafting drag, world grabbing, heavy carry,
    // doors, prompts, eating, cupped drinking, lighter and book. Each test starts from a fresh game
    // scene with the fake controllers on, and puts the hands back at rest afterwards.
    [Collection("game")]
    public class ItemTests : IDisposable
    {
        private readonly Game _g = Game.Instance;

        public ItemTests()
        {
            _g.Scene();
            _g.Run("fake on", "hand l -0.2 -0.35 0.35", "hand r 0.2 -0.35 0.35", "rot l 0 0 0", "rot r 0 0 0");
        }

        public void Dispose()
        {
            _g.Run("fake off", "hand l -0.2 -0.35 0.35", "hand r 0.2 -0.35 0.35", "rot l 0 0 0", "rot r 0 0 0", "allprompts off");
            _g.Frames(10);
        }

        private static int Presses(int scan) => User32.Key(scan).presses;

        // The left hand reached over the shoulder and gripped opens the backpack; again closes it.
        // R B closes it too, and that press, still held, is no inventory key; nor is one that closed the
        // pause menu. A fresh R B opens it.
        [Fact]
        public void BackpackOverTheShoulderOpensAndClosesTheInventory()
        {
            int mark = _g.Mark, r = Presses(19), i = Presses(23);
            _g.Run("hand l -0.1 -0.1 -0.15", "press l grip 0.1");
            _g.Frames(20);
            Assert.True(LocalPlayer.IsInInventory);
            Assert.True(_g.Logged(mark, "Backpack!"));
            Assert.Equal(r, Presses(19));             // the grip in the zone is not the reload key
            _g.Run("press l grip 0.1");
            _g.Frames(20);
            Assert.False(LocalPlayer.IsInInventory);

            _g.Run("hand l -0.2 -0.35 0.35", "openinv", "press r b 0.15");
            _g.Frames(30);
            Assert.False(LocalPlayer.IsInInventory);
            _g.Run("press l b 0.1");
            _g.Frames(20);
            Assert.True(Sons.Gui.PauseMenu.IsActive);
            _g.Run("press r b 0.15");
            _g.Frames(30);
            Assert.False(Sons.Gui.PauseMenu.IsActive);
            Assert.False(LocalPlayer.IsInInventory);
            Assert.Equal(i, Presses(23));
            _g.Run("press r b 0.15");
            _g.Frames(30);
            Assert.True(LocalPlayer.IsInInventory);
        }

        // The right hand gripped over the shoulder stows the held item, and a second grip draws it back.
        [Fact]
        public void QuickDrawStowsAndDrawsTheRightHandItem()
        {
            var inv = LocalPlayer.Inventory;
            Assert.True(inv.TryEquip(379));
            int mark = _g.Mark, rmb = User32.Button(1).presses;
            _g.Run("hand r 0.1 -0.1 -0.15", "press r grip 0.1");
            _g.Frames(20);
            Assert.Null(inv.RightHandItem);
            Assert.True(_g.Logged(mark, "Quick draw: stowed item 379"));
            _g.Run("press r grip 0.1");
            _g.Frames(20);
            Assert.Equal(379, inv.RightHandItem._itemID);
            Assert.True(_g.Logged(mark, "Quick draw: drew item 379"));
            Assert.Equal(rmb, User32.Button(1).presses);   // the grip in the zone does not aim
        }

        // The open inventory fits the mat within reach, hides the body, and a hand touching the mat
        // moves the game's cursor onto an item; the trigger clicks it. Closing brings everything back.
        [Fact]
        public void InventoryMatTouchCursorPicksAnItem()
        {
            var body = GameObject.Find("LocalPlayer").transform.Find("PlayerAnimator/Body").GetComponent<Renderer>();
            int mark = _g.Mark, lmb = User32.Button(0).presses;
            _g.One("openinv");
            _g.Frames(5);
            Assert.True(_g.Logged(mark, "Inventory mat: items span"));
            Assert.False(body.enabled);
            var list = _g.Run("listitems all", "reachitem r 0");
            string item = list[0].Split('\n')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
            _g.Frames(3);
            var cursor = UnityEngine.Object.FindObjectOfType<Sons.Inventory.InventoryCursorController>();
            Assert.Equal(item, cursor._currentlySnappedLayoutItem?.name);
            _g.Run("press r trigger 0.1");
            _g.Frames(15);
            Assert.Equal(lmb + 1, User32.Button(0).presses);
            Assert.True(_g.Logged(mark, "Grab: laser hit 'touch(R):" + item));
            _g.One("openinv");
            _g.Frames(3);
            Assert.True(body.enabled);
            Assert.Equal(1f, VRRig.Scale);
        }

        // The index "listitems all" gives the layout item whose name starts with the item's name.
        private int ItemIndex(string name)
        {
            var lines = _g.One("listitems all").Split('\n').Skip(1).ToList();
            return lines.FindIndex(l => l.Contains("] " + name + "LayoutItem"));
        }

        // Grip an item on the mat, carry it onto the crafting area and let go: the game adds it as an
        // ingredient; grip the ingredient model, carry it off and let go: the game takes it back.
        [Fact]
        public void DragItemOntoAndOffTheCraftingArea()
        {
            var craft = CraftingSystem.Instance;
            int mark = _g.Mark;
            _g.One("openinv");
            _g.Frames(5);
            int stick = ItemIndex("Stick");
            _g.Run("reachitem r " + stick, "hold r grip on");
            _g.Frames(5);
            _g.Run("reacharea r");
            _g.Frames(5);
            _g.Run("hold r grip off");
            _g.Frames(5);
            Assert.Equal(1, craft.GetIngredientCount(392));
            Assert.True(_g.Logged(mark, "added StickLayoutItem(Clone) to the crafting area"));

            _g.Run("reachingredient r", "hold r grip on");
            _g.Frames(5);
            _g.Run("reachitem r " + stick);
            _g.Frames(5);
            _g.Run("hold r grip off");
            _g.Frames(5);
            Assert.Equal(0, craft.GetIngredientCount(392));
            Assert.True(_g.Logged(mark, "took Stick (ingredient) off the crafting area"));
        }

        // Grip a rock on the ground: it follows the hand; let go over the shoulder: it goes into the backpack.
        [Fact]
        public void GrabbedItemFollowsTheHandAndGoesIntoTheBackpack()
        {
            var rock = GameObject.Find("RockPickup");
            int before = LocalPlayer.Inventory.AmountOf(393);
            _g.Run("reachpickup r RockPickup 0 0 0", "hold r grip on");
            _g.Frames(3);
            _g.Run("hand r 0.2 -0.35 0.35");
            _g.Frames(3);
            Assert.True(Vector3.Distance(rock.transform.position, new Vector3(0.2f, 1.37f, 0.35f)) < 0.06f, rock.transform.position.ToString());
            Assert.True(rock.GetComponent<Rigidbody>().isKinematic);
            _g.Run("hand r 0.1 -0.1 -0.15");
            _g.Frames(2);
            _g.Run("hold r grip off");
            _g.Frames(3);
            Assert.Equal(before + 1, LocalPlayer.Inventory.AmountOf(393));
            Assert.True(rock == null);
            Assert.Contains("last='into backpack: Rock'", _g.One("grabstate"));
        }

        // Both grips on a log lift it into the game's hands-free carry; closing and then opening both
        // hands puts it down again in front of the player.
        [Fact]
        public void LogIsLiftedWithBothHandsAndPutDown()
        {
            var carry = LocalPlayer.Inventory.HeldOnlyItemController;
            _g.Run("reachpickup l LogPickup -0.3 0 0", "reachpickup r LogPickup 0.3 0 0", "hold l grip on");
            _g.Frames(3);
            Assert.Contains("last='needs both hands: Log'", _g.One("grabstate"));
            _g.Run("hold r grip on");
            _g.Frames(3);
            Assert.Equal(78, carry._heldItemId);
            Assert.True(GameObject.Find("LogPickup") == null);
            _g.Run("hold l grip off", "hold r grip off");
            _g.Frames(3);
            _g.Run("hold l grip on", "hold r grip on");
            _g.Frames(3);
            _g.Run("hold l grip off", "hold r grip off");
            _g.Frames(3);
            Assert.False(carry.HasItem);
            Assert.NotNull(GameObject.Find("LogPickupPrefab(Clone)"));
            Assert.Contains("last='put down item 78'", _g.One("grabstate"));
        }

        // Grip the door leaf and pull: the door is pushed towards the hand; a hand that moves off
        // lets go of it.
        [Fact]
        public void DoorIsPulledByTheHand()
        {
            var leaf = GameObject.Find("DoorLeaf").GetComponent<Rigidbody>();
            _g.Run("reachpickup l DoorLeaf 0.1 0 0.3", "hold l grip on");
            _g.Frames(2);
            Assert.Contains("last='grabbed door DoorLeaf'", _g.One("grabstate"));
            _g.Run("reachpickup l DoorLeaf 0.3 0 0.3");
            _g.Frames(5);
            var attach = new Vector3(-1.8f, 1.0f, 1.35f);
            Assert.True(leaf.GetPointVelocity(attach).x > 0.5f, leaf.GetPointVelocity(attach).ToString());
            _g.Run("reachpickup l DoorLeaf 1.0 0 0.3");
            _g.Frames(2);
            Assert.Contains("last='let go of the door'", _g.One("grabstate"));
            _g.Run("hold l grip off");
        }

        // Grip next to the workbench's prompt and pull the hand away: the game gets the interact key.
        [Fact]
        public void PullingAPromptPressesInteract()
        {
            int e = Presses(18), rmb = User32.Button(1).presses;
            _g.Run("reachpickup r UsePrompt 0 0 0", "hold r grip on");
            _g.Frames(3);
            Assert.Equal(e, Presses(18));
            _g.Run("reachpickup r UsePrompt 0 0 -0.12");
            _g.Frames(20);
            Assert.Equal(e + 1, Presses(18));
            Assert.False(User32.Key(18).down);
            Assert.Contains("last='pulled Workbench/UsePrompt'", _g.One("grabstate"));
            _g.Run("hold r grip off");
            Assert.Equal(rmb, User32.Button(1).presses);   // the grip belonged to the pull, not to aiming
        }

        // Canned food held to the mouth is eaten once per trip: one can less, fuller stomach.
        [Fact]
        public void FoodBroughtToTheMouthIsEaten()
        {
            var inv = LocalPlayer.Inventory;
            Assert.True(inv.TryEquip(441));
            float food = LocalPlayer.Vitals.GetFullnessFactor();
            _g.Run("tomouth r");
            _g.Frames(90);
            Assert.Equal(2, inv.AmountOf(441));
            Assert.Equal(food + 0.25f, LocalPlayer.Vitals.GetFullnessFactor(), 3);
            Assert.Contains("last='ate / drank Canned Food'", _g.One("eat"));
        }

        // A hand dipped in the pond and then brought to the mouth drinks from it.
        [Fact]
        public void CuppedHandsDrinkFromThePond()
        {
            float water = LocalPlayer.Vitals.GetHydrationFactor();
            _g.Run("reachpos l -1.5 0.0 2.0");
            // The mod looks for water nodes at most every 10 s, so a fresh scene's pond can take that long.
            for (int i = 0; i < 12 && !_g.One("eat").Contains("last='hand in the water'"); i++) _g.Frames(90);
            _g.Run("tomouth l");
            _g.Frames(5);
            Assert.Contains("last='drank from your hands'", _g.One("eat"));
            Assert.Equal(water + 0.1f, LocalPlayer.Vitals.GetHydrationFactor(), 3);
        }

        // A flick of the left wrist taps the lighter key, L.
        [Fact]
        public void WristFlickTogglesTheLighter()
        {
            int l = Presses(38);
            _g.Run("spin l 15 0 0 0.1");
            _g.Frames(30);
            Assert.Equal(l + 1, Presses(38));
            Assert.False(User32.Key(38).down);
        }

        // A short tap of X opens the blueprint book (B key).
        [Fact]
        public void TapOfXOpensTheBook()
        {
            int b = Presses(48), l = Presses(38);
            _g.Run("press l x 0.2");
            _g.Frames(40);
            Assert.Equal(b + 1, Presses(48));
            Assert.False(User32.Key(48).down);
            Assert.Equal(l, Presses(38));
        }

        // Rules: a grip in front of the body or low behind it is no backpack (the left grip is the
        // reload key there); in the inventory L B is Esc. Quick draw's fallbacks: the game's previous item,
        // and words for nothing remembered or an item no longer owned.
        [Fact]
        public void BackpackZoneAndQuickDrawFallbacks()
        {
            int r = Presses(19), esc = Presses(1);
            _g.Run("press l grip 0.1");
            _g.Frames(20);
            _g.Run("hand l -0.1 -0.45 -0.15", "press l grip 0.1");
            _g.Frames(20);
            Assert.False(LocalPlayer.IsInInventory);
            Assert.Equal(r + 2, Presses(19));
            _g.Run("hand l -0.2 -0.35 0.35", "openinv", "press l b 0.1");
            _g.Frames(20);
            Assert.Equal(esc + 1, Presses(1));            // the game's Esc closes the inventory
            Assert.False(LocalPlayer.IsInInventory);

            var inv = LocalPlayer.Inventory;
            VRInput.LastRightHandItem = 0;
            Assert.StartsWith("nothing to draw yet", _g.One("quickdraw"));
            inv.TryEquip(441);
            inv.ToggleRightHandItem(441);                  // stowed by the game: its previous item
            VRInput.LastRightHandItem = 0;
            Assert.Equal("drew item 441", _g.One("quickdraw"));
            Assert.Equal("stowed item 441", _g.One("quickdraw"));
            inv.RemoveItem(441, 3);
            Assert.Equal("couldn't draw item 441 (not in your backpack?)", _g.One("quickdraw"));
        }

        // Rules: a hand high above the mat aims the cursor with its laser (none when it points away);
        // an item dropped back among the items is put back home and the trigger does not click while one is
        // held; the game refusing an ingredient is reported; closing the inventory mid-drag puts it back.
        [Fact]
        public void InventoryLaserAndDragRules()
        {
            var craft = CraftingSystem.Instance;
            _g.One("openinv");
            _g.Frames(5);
            _g.Run("hand r 0.2 0.2 0.35", "rot r 60 0 0");
            _g.Frames(3);
            Assert.StartsWith("laser:", VRInput.LastInventoryAim);
            _g.Run("rot r -60 0 0");
            _g.Frames(3);
            Assert.Equal("(laser misses the mat)", VRInput.LastInventoryAim);

            int lighter = ItemIndex("Lighter"), axe = ItemIndex("Axe"), mark = _g.Mark, lmb = User32.Button(0).presses;
            var item = GameObject.Find("LighterLayoutItem(Clone)").transform;
            var home = item.position;
            _g.Run("reachitem r " + lighter, "hold r grip on");
            _g.Frames(3);
            _g.Run("reachitem r " + axe, "press r trigger 0.1");
            _g.Frames(15);
            Assert.NotEqual(home, item.position);
            _g.Run("hold r grip off");
            _g.Frames(3);
            Assert.Equal(home, item.position);
            Assert.Equal(lmb, User32.Button(0).presses);
            Assert.True(_g.Logged(mark, "put LighterLayoutItem(Clone) back"));

            for (int i = 0; i < 2; i++)
            {
                _g.Run("reachitem r " + lighter, "hold r grip on");
                _g.Frames(3);
                _g.Run("reacharea r");
                _g.Frames(3);
                _g.Run("hold r grip off");
                _g.Frames(3);
            }
            Assert.Equal(1, craft.GetIngredientCount(413));     // only one lighter is owned
            Assert.True(_g.Logged(mark, "the game didn't accept LighterLayoutItem(Clone) as an ingredient"));

            item = GameObject.Find("AxeLayoutItem(Clone)").transform;
            home = item.position;
            _g.Run("reachitem r " + axe, "hold r grip on");
            _g.Frames(3);
            _g.Run("reacharea r");
            _g.Frames(3);
            _g.One("openinv");
            _g.Frames(3);
            _g.Run("hold r grip off");
            Assert.Equal(0, craft.GetIngredientCount(379));
            Assert.Equal(home, item.position);
        }

        // Rules: a right hand holding a game item does not grab; a fast release throws the item as a
        // falling body; "Straight to backpack" stows at the grip; a full stack stays on the ground.
        [Fact]
        public void GrabRules()
        {
            var inv = LocalPlayer.Inventory;
            inv.TryEquip(441);
            _g.Run("reachpickup r RockPickup 0 0 0", "hold r grip on");
            _g.Frames(3);
            Assert.Contains("right=-", _g.One("grabstate"));
            _g.Run("hold r grip off");
            inv.ToggleRightHandItem(441);
            _g.Frames(3);

            var rock = GameObject.Find("RockPickup").GetComponent<Rigidbody>();
            _g.Run("hold r grip on");
            _g.Frames(3);
            _g.Run("sweep r 0.2 -0.35 0.35 0.2 -0.2 1.0 0.3", "wait 0.1", "hold r grip off");
            _g.Frames(2);
            Assert.Contains("last='threw Rock'", _g.One("grabstate"));
            Assert.False(rock.isKinematic);
            Assert.True(rock.useGravity && rock.velocity.magnitude > 1.5f);

            using (_g.Setting("pickup_mode", "Straight to backpack"))
            {
                int sticks = inv.AmountOf(392);
                _g.Run("reachpickup r StickPickup 0 0 0", "press r grip 0.1");
                _g.Frames(20);
                Assert.Equal(sticks + 1, inv.AmountOf(392));
                inv.AddItem(441, 10);
                _g.Run("reachpickup r CannedFoodPickup 0 0 0", "press r grip 0.1");
                _g.Frames(20);
                Assert.Equal(10, inv.AmountOf(441));
                Assert.NotNull(GameObject.Find("CannedFoodPickup"));
                Assert.Contains("last='backpack full of Canned Food'", _g.One("grabstate"));
            }
        }

        // Rules: with "One hand" a single grip lifts a stone; back on "Both hands", opening both hands
        // fast throws the carried stone: it reappears and is flung at 1.5 times the hands' speed.
        [Fact]
        public void HeavyCarryOneHandAndThrow()
        {
            var carry = LocalPlayer.Inventory.HeldOnlyItemController;
            using (_g.Setting("heavy_carry", "One hand"))
            {
                _g.Run("reachpickup r StonePickup 0 0 0", "press r grip 0.1");
                _g.Frames(20);
                Assert.Equal(395, carry._heldItemId);
            }
            _g.Frames(5);                                  // both hands open before they close on it
            _g.Run("hold l grip on", "hold r grip on");
            _g.Frames(3);
            _g.Run("sweep l -0.2 -0.35 0.2 -0.2 -0.35 1.1 0.3", "sweep r 0.2 -0.35 0.2 0.2 -0.35 1.1 0.3", "wait 0.1",
                "hold l grip off", "hold r grip off");
            _g.Frames(5);
            Assert.False(carry.HasItem);
            var stone = GameObject.Find("StonePickupPrefab(Clone)").GetComponent<Rigidbody>();
            Assert.Equal(4.5f, stone.velocity.magnitude, 1);
            Assert.Contains("flung 'StonePickupPrefab(Clone)' at 4.5 m/s", _g.One("grabstate"));
        }

        // Rules: sleeping is never pulled by accident (unless every prompt is allowed).
        [Fact]
        public void SleepPromptIsNotPulled()
        {
            GameObject.Find("Workbench").name = "SleepingBag";
            int e = Presses(18);
            foreach (string all in new[] { "off", "on" })
            {
                _g.Run("allprompts " + all, "reachpickup r UsePrompt 0 0 0", "hold r grip on");
                _g.Frames(3);
                _g.Run("reachpickup r UsePrompt 0 0 -0.12");
                _g.Frames(20);
                _g.Run("hold r grip off");
            }
            Assert.Equal(e + 1, Presses(18));
            Assert.Contains("last='pulled SleepingBag/UsePrompt'", _g.One("grabstate"));
        }

        // Rules: a rock at the mouth is not eaten; "Button" leaves food alone; "Mouth, keep going"
        // takes a bite every 1.2 s while the food stays there.
        [Fact]
        public void EatingModes()
        {
            var inv = LocalPlayer.Inventory;
            inv.TryEquip(393);
            _g.Run("tomouth r");
            _g.Frames(60);
            Assert.Equal(6, inv.AmountOf(393));
            inv.TryEquip(441);
            using (_g.Setting("eat_mode", "Button")) _g.Frames(60);
            Assert.Equal(3, inv.AmountOf(441));
            using (_g.Setting("eat_mode", "Mouth, keep going")) _g.Frames(150);
            Assert.Equal(1, inv.AmountOf(441));
        }

        // Rules: no flick while the left grip is closed, one toggle per 0.8 s; in "Hold X" mode a
        // flick does nothing, X held over half a second toggles the lighter and opens no book.
        [Fact]
        public void LighterRules()
        {
            int l = Presses(38), b = Presses(48);
            _g.Run("hold l grip on", "spin l 15 0 0 0.1");
            _g.Frames(30);
            Assert.Equal(l, Presses(38));
            _g.Run("hold l grip off", "spin l 15 0 0 0.1");
            _g.Frames(20);
            _g.Run("spin l 15 0 0 0.1");
            _g.Frames(30);
            Assert.Equal(l + 1, Presses(38));
            using (_g.Setting("lighter_mode", "Hold X"))
            {
                _g.Frames(90);
                _g.Run("spin l 15 0 0 0.1");
                _g.Frames(30);
                Assert.Equal(l + 1, Presses(38));
                _g.Run("press l x 0.8");
                _g.Frames(90);
            }
            Assert.Equal(l + 2, Presses(38));
            Assert.Equal(b, Presses(48));
        }

        // Harness commands used in the wrong state or on a missing object answer so, and do nothing.
        [Fact]
        public void HarnessRefusals()
        {
            Assert.Equal("ERROR run listitems first", _g.One("reachitem r 99"));
            Assert.Equal("no crafting area / inventory", _g.One("reacharea r"));
            Assert.Equal("no object Nothing", _g.One("reachpickup r Nothing 0 0 0"));
            Assert.Equal("no pickup Nothing", _g.One("collect Nothing"));
            _g.One("openinv");
            Assert.Equal("no ingredient on the crafting area", _g.One("reachingredient r"));
        }
    }
}
