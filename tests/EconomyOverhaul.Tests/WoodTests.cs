/*
 * Checks the wood goods in a fresh game each time: bought plank and pole bundles open into loose
 * pieces, a hammer turns a nailed plank into hull repair, keys and the wheel size, brace and tilt
 * a held pole, pallets carry crates, and island scenes get a wood vendor's stock. Helpers chain
 * together: Bought makes a saved, sold copy of a template, Open diffs the world's items around an
 * alternative activation, and Pointer, Hammer and CrateInHand put items in the player's hand. The
 * static pointer is only set by Pointer(), so every test calls one of those helpers before it
 * touches pointer directly. Settings changed by a test are put back in finally blocks, because
 * later tests rely on the default keys and hammering time.
 */
using System.Linq;
using EconomyOverhaul;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>The wood goods: planks, poles, pallets and their vendors at the shipyards.</summary>
    public class WoodTests
    {
        /// <summary>
        /// Filled by each call to Pointer(); helpers and tests read it afterwards instead of
        /// fetching the pointer again.
        /// </summary>
        static GoPointer pointer;

        /// <summary>The player's one pointer (shared with the cargo tests, as the game has one), its hand empty.</summary>
        static GoPointer Pointer() => pointer = CargoTests.Pointer();

        /// <summary>A copy of a wood template, bought.</summary>
        static ShipItem Bought(GameObject template, Vector3 at)
        {
            // Instantiating the template leaves it as it was, so every call gives a separate item.
            var item = Object.Instantiate(template, at, Quaternion.identity).GetComponent<ShipItem>();
            // Marking it sold makes it count as bought; the pole tests show the keys and wheel
            // ignore unsold items.
            item.sold = true;
            // Registering it lets SavedAndLoaded find it again by instance id among the saved
            // prefabs.
            item.GetComponent<SaveablePrefab>().RegisterToSave();
            return item;
        }

        /// <summary>R on a bought bundle opens it; the items it held are what lies where it was.</summary>
        static ShipItem[] Open(ShipItem bundle, System.Func<ShipItem, bool> kind)
        {
            // The items of the kind that exist before opening are noted, so only the pieces the
            // bundle makes are returned, not others lying elsewhere in the world.
            var had = Object.FindObjectsOfType<ShipItem>().Where(kind).ToList();
            Pointer().PointAt(bundle);
            bundle.OnAltActivate(pointer);
            // The pieces are only found after a frame has run.
            PluginHost.Frames(1);
            // Except compares the objects themselves, so the result is exactly the new pieces; for
            // a plank bundle that is 8, for a pole bundle 4.
            return Object.FindObjectsOfType<ShipItem>().Where(kind).Except(had).ToArray();
        }

        /// <summary>A copy of the hammer a shop sells, bought, in hand, the pointer on the item.</summary>
        internal static ShipItemHammer Hammer(ShipItem at)
        {
            // Takes the first shop spawner whose prefab is a hammer and copies its prefab, so the
            // shop's own stock is left alone.
            var sold = Object.FindObjectsOfType<ShopItemSpawner>().First(s => s.itemPrefab.GetComponent<ShipItemHammer>());
            var hammer = Object.Instantiate(sold.itemPrefab).GetComponent<ShipItemHammer>();
            hammer.sold = true;
            Pointer().PickUpItem(hammer);
            // The hammer acts on whatever the pointer looks at, so the pointer is aimed at the
            // item before the hammer is used.
            pointer.PointAt(at);
            return hammer;
        }

        /// <summary>A plank from a bought bundle, nailed in repair mode aboard a boat whose hull is damaged.</summary>
        static ShipItem NailedPlank(BoatDamage boat)
        {
            var plank = Open(Bought(WoodPlanks.BundleTemplate, new Vector3(700, 0, 700)), WoodPlanks.IsPlank).First();
            // The plank is tied to the boat and marked nailed directly, which is the state the
            // hammer checks before it repairs.
            plank.currentActualBoat = boat.transform;
            plank.nailed = true;
            return plank;
        }

        [Fact]
        public void ABoughtPlankBundleOpensIntoPlanksAndAHammeredPlankRepairsTheHull()
        {
            PluginHost.NewGame();
            var planks = Open(Bought(WoodPlanks.BundleTemplate, new Vector3(700, 0, 700)), WoodPlanks.IsPlank);
            // A plank bundle holds eight planks.
            Assert.Equal(8, planks.Length);
            Assert.Contains("Info: Wood plank bundle opened: 8 planks.", PluginHost.Log);

            var boat = new GameObject("damaged boat").AddComponent<BoatDamage>();
            boat.hullDamage = 0.5f;
            var plank = planks[0];
            plank.currentActualBoat = boat.transform;
            plank.nailed = true;
            Hammer(plank).OnAltActivate();
            // Hammering keeps the plank nailed while it works; only a plank that cannot repair has
            // its nail pulled.
            Assert.True(plank.nailed, "the hammer pulled the plank's nail");
            // After nineteen frames with a step of 1f the hull is unchanged; two more and it has
            // mended 0.01, so the set time of 20 falls between them.
            PluginHost.Frames(19, 1f);
            Assert.Equal(0.5f, boat.hullDamage);
            PluginHost.Frames(2, 1f);

            Assert.Equal(0.49f, boat.hullDamage, 4);
            // Unity's bool conversion is false once the object is destroyed, so this checks the
            // plank was used up by the repair.
            Assert.False(plank, "the plank was not used up");
        }

        /// <summary>
        /// The uncaulked row waits 19 frames and the caulked row 9: with the time of 20 halved to
        /// 10, nine frames are not yet enough and eleven are.
        /// </summary>
        [Theory]
        [InlineData(false, 19)]
        [InlineData(true, 9)]
        public void HammeringInAPlankTakesTheSetTimeHalvedOnACaulkedHull(bool caulked, int notYet)
        {
            PluginHost.NewGame();
            var boat = new GameObject("damaged boat").AddComponent<BoatDamage>();
            boat.hullDamage = 0.5f;
            boat.waterUnitsCapacity = 100f;
            // Any oakum above zero counts as caulked here; zero leaves the full hammering time.
            boat.oakum = caulked ? 1f : 0f;
            Hammer(NailedPlank(boat)).OnAltActivate();
            PluginHost.Frames(notYet, 1f);
            Assert.Equal(0.5f, boat.hullDamage);
            PluginHost.Frames(2, 1f);
            Assert.Equal(0.49f, boat.hullDamage, 4);
        }

        [Theory]
        [InlineData(true, 0.02)]
        [InlineData(false, 1 / 350.0 / 100)]
        public void APlankMendsAFixedShareOrWhatTheShipyardFeeWouldBuy(bool fixedShare, double mended)
        {
            PluginHost.NewGame();
            var boat = new GameObject("damaged boat").AddComponent<BoatDamage>();
            boat.hullDamage = 0.5f;
            boat.waterUnitsCapacity = 100f;
            // Fee-equivalent case: one plank mends 1/350 of a percent, so 0.5 falls by 0.01 / 350,
            // about 0.0000286, the InlineData value.
            boat.gameObject.AddComponent<PurchasableBoat>().price = 1000;   // 1000 x 3.5% x 100 x 0.1 / (lumber 128 / 128) = 350 planks a percent
            // A time of zero lets the single OnAltActivate repair at once, so no frames are run
            // before the check.
            Settings.HammerTime.Value = 0;
            // Fixed-share case: a 2 percent repair takes 0.5 down to 0.48.
            if (fixedShare) { Settings.PlanksNeeded.Value = Settings.PlankCount.FixedHalfPercent; Settings.PlankRepairPercent.Value = 2f; }
            try { Hammer(NailedPlank(boat)).OnAltActivate(); }
            finally
            {
                // These are the values the other plank tests expect, a time of 20 and the
                // fee-equivalent count, so they are put back even if the repair throws.
                Settings.HammerTime.Value = 20;
                Settings.PlanksNeeded.Value = Settings.PlankCount.FeeEquivalent;
                Settings.PlankRepairPercent.Value = 0.5f;
            }
            Assert.Equal(0.5 - mended, boat.hullDamage, 6);
        }

        [Theory]
        [InlineData("placement mode")]
        [InlineData("sound hull")]
        public void TheHammerPullsTheNailOfAPlankThatCannotRepair(string why)
        {
            PluginHost.NewGame();
            var boat = new GameObject("boat").AddComponent<BoatDamage>();
            boat.hullDamage = why == "sound hull" ? 0f : 0.5f;
            var plank = NailedPlank(boat);
            // A plank shaped as an end piece is in placement mode, where it cannot repair.
            if (why == "placement mode") WoodPlanks.SetShape(plank, new Rules.PlankShape { end = true });
            Hammer(plank).OnAltActivate();
            PluginHost.Frames(25, 1f);
            // After 25 frames, more than the time of 20, the nail is pulled, the plank is kept and
            // the hull damage is what it was.
            Assert.False(plank.nailed);
            Assert.True(plank);
            Assert.Equal(why == "sound hull" ? 0f : 0.5f, boat.hullDamage);
        }

        [Fact]
        public void HammeringPausesWhenTheHammerLeavesThePlankAndKeepsItsProgress()
        {
            PluginHost.NewGame();
            var boat = new GameObject("damaged boat").AddComponent<BoatDamage>();
            boat.hullDamage = 0.5f;
            var plank = NailedPlank(boat);
            var hammer = Hammer(plank);
            hammer.OnAltActivate();
            // Twelve frames of hammering, then the pointer looks away for thirty; the hull stays
            // as it was.
            PluginHost.Frames(12, 1f);
            pointer.PointAt(null);
            PluginHost.Frames(30, 1f);
            Assert.Equal(0.5f, boat.hullDamage);
            pointer.PointAt(plank);
            hammer.OnAltActivate();
            // Nine more frames make 21 with the twelve kept, past the time of 20; had progress
            // been reset, nine would not be enough.
            PluginHost.Frames(9, 1f);
            Assert.Equal(0.49f, boat.hullDamage, 4);
        }

        [Fact]
        public void ABoughtPlankTakenInHandNamesItsSizeAndMode()
        {
            PluginHost.NewGame();
            var notice = MoneyTests.Notices();
            var plank = Open(Bought(WoodPlanks.BundleTemplate, new Vector3(700, 0, 700)), WoodPlanks.IsPlank).First();
            Pointer().PickUpItem(plank);
            // The notice names the plank's size text and both modes with the brace key.
            Assert.Equal("Wood plank " + WoodPlanks.SizeText(plank) + " (repair mode; brace key: placement mode)", notice.text);
        }

        /// <summary>The item as the game saves it and loads it back, the given frames after the load.</summary>
        static ShipItem SavedAndLoaded(ShipItem item, int frames)
        {
            int id = item.GetComponent<SaveablePrefab>().instanceId;
            // The game is saved, given three frames, then loaded; the caller chooses how many
            // frames run after the load before the item is looked up.
            SaveLoadManager.instance.SaveGame(false);
            PluginHost.Frames(3);
            StandInWorld.StartMenu.LoadGame();
            PluginHost.Frames(frames);
            // The item is matched by the instance id taken before the save, as the loaded copy is
            // another object.
            return SaveLoadManager.instance.GetCurrentPrefabs().Single(p => p.instanceId == id).GetComponent<ShipItem>();
        }

        /// <summary>Holds a key down for one frame, then lets it go for one.</summary>
        static void Press(KeyCode key)
        {
            // The key is held for one frame and released for one, so each Press gives one step and
            // the next Press is seen as a new press.
            Input.SetKey(key, true);
            PluginHost.Frames(1);
            Input.SetKey(key, false);
            PluginHost.Frames(1);
        }

        static ShipItem HeldPole()
        {
            var pole = Open(Bought(WoodPoles.BundleTemplate, new Vector3(720, 0, 720)), WoodPoles.IsPole).First();
            Pointer().PickUpItem(pole);
            return pole;
        }

        [Fact]
        public void ABoughtPoleBundleOpensIntoFourPolesAndTheKeysSizeAndBraceTheHeldPole()
        {
            PluginHost.NewGame();
            var poles = Open(Bought(WoodPoles.BundleTemplate, new Vector3(720, 0, 720)), WoodPoles.IsPole);
            Assert.Equal(4, poles.Length);
            Assert.Contains("Info: Wood pole bundle opened: 4 poles.", PluginHost.Log);

            var pole = poles[0];
            Pointer().PickUpItem(pole);
            float length = WoodPoles.Length(pole);
            int diameter = WoodPoles.DiameterSteps(pole);
            // E shortens by 0.1 and Q lengthens it back; O adds one diameter step; H braces the
            // held pole.
            Press(KeyCode.E);
            Assert.Equal(length - 0.1f, WoodPoles.Length(pole), 3);
            Press(KeyCode.Q);
            Assert.Equal(length, WoodPoles.Length(pole), 3);
            Press(KeyCode.O);
            Assert.Equal(diameter + 1, WoodPoles.DiameterSteps(pole));
            Press(KeyCode.H);
            Assert.Same(pole, PoleBrace.Braced);
        }

        [Theory]
        [InlineData("nailed")]
        [InlineData("not bought")]
        public void TheKeysLeaveAPoleAloneThatIsNailedOrNotBought(string why)
        {
            PluginHost.NewGame();
            var pole = HeldPole();
            // Either case alone is enough to make E and H do nothing.
            if (why == "nailed") pole.nailed = true; else pole.sold = false;
            float length = WoodPoles.Length(pole);
            Press(KeyCode.E);
            Press(KeyCode.H);
            Assert.Equal(length, WoodPoles.Length(pole));
            Assert.NotSame(pole, PoleBrace.Braced);
        }

        [Fact]
        public void ALongerKeyReboundToRLengthensThePoleAndQNoLonger()
        {
            PluginHost.NewGame();
            var pole = HeldPole();
            float length = WoodPoles.Length(pole);
            // R replaces Q as the longer key, so Q stops lengthening; Q is put back in finally for
            // the other tests.
            Settings.PoleLongerKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.R);
            try
            {
                Press(KeyCode.R);
                Assert.Equal(length + 0.1f, WoodPoles.Length(pole), 3);
                Press(KeyCode.Q);
                Assert.Equal(length + 0.1f, WoodPoles.Length(pole), 3);
            }
            finally { Settings.PoleLongerKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.Q); }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheWheelTiltsAHeldPoleOnlyOnceBought(bool bought)
        {
            PluginHost.NewGame();
            var pole = HeldPole();
            pole.sold = bought;
            // A scroll of 0.1 held for one frame tilts a bought pole by 3 and an unbought one not
            // at all; the axis is reset so later frames do not keep tilting.
            GameInput.scrollAxis = 0.1f;
            try { PluginHost.Frames(1); }
            finally { GameInput.scrollAxis = 0f; }
            Assert.Equal(bought ? 3f : 0f, WoodPoles.Tilt(pole), 3);
        }

        [Fact]
        public void ThePickupNoticeAndTheControlsNameTheSizeKeysAsSet()
        {
            PluginHost.NewGame();
            var notice = MoneyTests.Notices();
            Settings.PoleLongerKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.R);
            Settings.PoleThinnerKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.J);
            try
            {
                HeldPole();
                // The notice shows longer/shorter keys, then thicker/thinner, as set; R and J
                // replace Q and L here.
                Assert.EndsWith("(R/E: length, O/J: diameter)", notice.text);
                var look = Object.FindObjectOfType<LookUI>();
                // Showing the look text with nothing targeted refreshes the controls text, which
                // is read from the look UI's private field.
                look.ShowLookText(null);
                Assert.StartsWith("R/E: length\nO/J: diameter\n", Fields.Get<TextMesh>(look, "controlsText").text);
            }
            finally
            {
                Settings.PoleLongerKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.Q);
                Settings.PoleThinnerKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.L);
            }
        }

        [Fact]
        public void ABracedPolePushedAgainstHerBerthsCleatPushesTheShipOffTheQuay()
        {
            PluginHost.NewGame();
            var ship = Pledges.All().First(b => !b.isHouse).GetComponent<Rigidbody>();
            var cleat = ship.GetComponent<BoatMooringRopes>().mooringFront;
            var pole = HeldPole();
            // Low on her deck by her rail, facing the quay, the braced pole's tip reaching past her berth's cleat.
            var toQuay = Quaternion.LookRotation(ship.transform.right);
            // In that frame the eye sits 0.3 m to the left, 0.3 m up and 1.5 m back from the
            // cleat.
            var eye = cleat.position + toQuay * new Vector3(-0.3f, 0.3f, -1.5f);
            PluginHost.Look(eye, eye + ship.transform.right);
            pole.transform.rotation = toQuay;
            Press(KeyCode.H);
            // Her velocity is zeroed after bracing so any velocity measured comes only from the
            // push.
            ship.velocity = Vector3.zero;

            Input.SetMouseButton(0, true);
            // Dropping the braced pole with the left button held makes the push happen in that one
            // frame.
            try { pointer.DropItem(); PluginHost.Frames(1); }
            finally { Input.SetMouseButton(0, false); }

            // A negative component along her right means she moved away from the quay side.
            Assert.True(Vector3.Dot(ship.velocity, ship.transform.right) < 0, "the ship was not pushed off the quay: " + ship.velocity);
        }

        // A braced pole held loosely again and put down at once lies where the brace held it, and is saved there.
        [Fact]
        public void ABracedPolePutDownLiesWhereTheBraceHeldIt()
        {
            PluginHost.NewGame();
            var pole = HeldPole();
            Press(KeyCode.H);
            // The child named by HeldLookName marks where the brace holds the pole, and is where
            // it should come to rest.
            var braced = pole.transform.Find(WoodPoles.HeldLookName).position;
            Input.SetKey(KeyCode.H, true);
            try { PluginHost.Frames(1); pointer.DropItem(); }
            finally { Input.SetKey(KeyCode.H, false); }
            // Sixty frames give the pole time to fall or settle; it must still be within a
            // millimetre of the braced spot.
            PluginHost.Frames(60);
            Assert.Equal(0f, Vector3.Distance(braced, pole.transform.position), 3);

            // Saving and loading keeps that same place.
            Assert.Equal(0f, Vector3.Distance(braced, SavedAndLoaded(pole, 3).transform.position), 3);
        }

        [Fact]
        public void APoleIsNoShorterThanTwentyCentimetres()
        {
            PluginHost.NewGame();
            var pole = HeldPole();
            // From 0.3, two shortenings would give 0.1; the second is stopped at the 0.2 floor.
            WoodPoles.SetLength(pole, 0.3f);
            Press(KeyCode.E);
            Press(KeyCode.E);
            Assert.Equal(0.2f, WoodPoles.Length(pole), 3);
        }

        static ShipItem PlacedPallet(Vector3 at)
        {
            var pallet = Bought(WoodPallets.Template, at);
            // Marked nailed directly, the pallet stays in place as the base crates snap into.
            pallet.nailed = true;
            return pallet;
        }

        /// <summary>A bought crate of a good (good 1's a standard crate, good 2's a barrel), in hand, the pointer looking down at the pallet.</summary>
        static ShipItem CrateInHand(ShipItem pallet, int good = 1)
        {
            // The crate appears 1.5 m back from the pallet.
            var crate = Bought(PrefabsDirectory.instance.GetGood(good).gameObject, pallet.transform.position + new Vector3(0, 0, -1.5f));
            // The eye is 1.6 m up and 1.2 m back, looking at a point 0.2 m above the pallet's
            // centre, so the pointer aims into the pallet's slots.
            var eye = pallet.transform.position + new Vector3(0, 1.6f, -1.2f);
            PluginHost.Look(eye, pallet.transform.position + Vector3.up * 0.2f);
            Pointer().PickUpItem(crate);
            return crate;
        }

        [Fact]
        public void ACrateSnapsIntoAPalletSlotAndThePalletCarriesItsNailedCrates()
        {
            PluginHost.NewGame();
            var pallet = PlacedPallet(new Vector3(740, 0, 740));
            var crate = CrateInHand(pallet);

            // The alternative activation of a held crate aimed at the pallet puts it in the first
            // free slot, 0, and empties the hand.
            crate.OnAltActivate(pointer);

            Assert.Contains(PluginHost.Log, l => l.StartsWith("Info: Wood pallet: ") && l.EndsWith(" put in slot 0 (StandardCrate)."));
            Assert.Null(pointer.GetHeldItem());
            Assert.True(crate.itemRigidbodyC.attached);
            Assert.True(WoodPallets.Snapped(crate));

            // Only nailed crates go with the pallet when it is picked up.
            crate.nailed = true;
            pointer.PickUpItem(pallet);
            Assert.Contains("Info: Wood pallet picked up with 1 nailed crate(s).", PluginHost.Log);
            // The crate's place is kept in the pallet's own frame, so it can be checked after the
            // pallet has moved with the player.
            Vector3 slot = pallet.transform.InverseTransformPoint(crate.transform.position);
            Refs.charController.transform.position += new Vector3(3, 0, 0);
            PluginHost.Frames(3);
            Assert.True(WoodPallets.Riding(crate));
            // After three frames and a 3 m move the crate is still in its slot to within 0.01 m,
            // and more than 2 m from where it first lay.
            Assert.Equal(0f, Vector3.Distance(pallet.transform.TransformPoint(slot), crate.transform.position), 2);
            Assert.True(Vector3.Distance(new Vector3(740, 0, 740), crate.transform.position) > 2f, "the crate stayed behind");
        }

        [Fact]
        public void AfterASaveAndLoadAPalletHoldsItsCrateInItsSlotAgain()
        {
            PluginHost.NewGame();
            var pallet = PlacedPallet(new Vector3(790, 0, 790));
            var crate = CrateInHand(pallet);
            crate.OnAltActivate(pointer);
            // The snap is checked 35 frames after the load.
            Assert.True(WoodPallets.Snapped(SavedAndLoaded(crate, 35)));
        }

        [Theory]
        [InlineData(1, "small crate", true)]
        [InlineData(2, null, false)]
        public void APalletRefusesWhatIsNoRegularCrateAndASecondKindOfLoad(int good, string size, bool palletHoldsCrates)
        {
            PluginHost.NewGame();
            var pallet = PlacedPallet(new Vector3(760, 0, 760));
            // The first row first fills a slot with a standard crate, then offers a crate
            // relabelled "small crate"; the second offers a barrel, good 2, to an empty pallet.
            if (palletHoldsCrates) CrateInHand(pallet).OnAltActivate(pointer);
            var crate = CrateInHand(pallet, good);
            if (size != null) crate.GetComponent<Good>().sizeDescription = size;

            crate.OnAltActivate(pointer);

            // A refused crate stays in hand and is not attached.
            Assert.Same(crate, pointer.GetHeldItem());
            Assert.False(crate.itemRigidbodyC.attached);
        }

        [Fact]
        public void TheHammerNailsALoosePalletToTheFloorUnderIt()
        {
            PluginHost.NewGame();
            var floor = Port.ports[0].transform.Find("warehouse floor");
            // The pallet is loose, 0.6 m above the floor and 2 m off on x and z; the hammer nails
            // it to the floor below.
            var pallet = Bought(WoodPallets.Template, floor.position + new Vector3(2, 0.6f, 2));

            Hammer(pallet).OnAltActivate();

            Assert.True(pallet.nailed);
        }

        [Fact]
        public void APalletPickedUpLetsGoOfTheCratesNotNailed()
        {
            PluginHost.NewGame();
            var pallet = PlacedPallet(new Vector3(780, 0, 780));
            var crate = CrateInHand(pallet);
            crate.OnAltActivate(pointer);

            pointer.PickUpItem(pallet);

            // A crate put in a slot but not nailed is counted as let go; it is detached and no
            // longer rides the pallet.
            Assert.Contains("Info: Wood pallet picked up with 0 nailed crate(s); 1 not nailed let go.", PluginHost.Log);
            Assert.False(crate.itemRigidbodyC.attached);
            Assert.False(WoodPallets.Riding(crate));
        }

        /// <summary>Island 1's scene loaded afresh, as the player comes back to the island (it holds the shipyard the
        /// vendors know as Gold Rock City's); its scenery root, after the frames that set up its stock.</summary>
        static Transform IslandOne()
        {
            // Unloading and reloading the scene makes the island's setup run again, as when the
            // player returns.
            SceneManager.UnloadScene(1);
            StandInWorld.LoadIsland(1);
            // Three frames with a step of 1f let the vendor's stock be set up before the root is
            // returned.
            PluginHost.Frames(3, 1f);
            return SceneManager.GetSceneByBuildIndex(1).GetRootGameObjects().Single(r => r.GetComponent<IslandSceneryScene>()).transform;
        }

        /// <summary>Another island's scenery scene, of a shipyard the stand-in world has none like, loaded beside the main
        /// one: its scenery root with the shipyard's keeper, and shop areas or shopkeepers.</summary>
        static Transform SceneryScene(int buildIndex, string shipyardKeeper, params string[] others)
        {
            // Build scenes are added one by one until the requested index exists, so the scene can
            // be loaded by number.
            while (SceneManager.sceneCountInBuildSettings <= buildIndex)
                SceneManager.AddBuildScene("Assets/Scenes/island " + SceneManager.sceneCountInBuildSettings + ".unity");
            SceneManager.LoadScene(buildIndex, LoadSceneMode.Additive);
            var root = new GameObject("island scenery").AddComponent<IslandSceneryScene>().transform;
            // The root is moved into the loaded scene so the vendor code finds it there.
            SceneManager.MoveGameObjectToScene(root.gameObject, SceneManager.GetSceneByBuildIndex(buildIndex));
            new GameObject(shipyardKeeper).transform.SetParent(root, false);
            foreach (string name in others)
            {
                var part = new GameObject(name);
                part.transform.SetParent(root, false);
                // Names starting with "shop area" become shop areas; any other name becomes a
                // shopkeeper whose private economy field is set to port 0's island by reflection.
                if (name.StartsWith("shop area")) part.AddComponent<ShopArea>();
                else typeof(Shopkeeper).GetField("economy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(part.AddComponent<Shopkeeper>(), Port.ports[0].island);
            }
            return root;
        }

        /// <summary>
        /// Counts spawners of a template, inactive ones included, under the root.
        /// </summary>
        static int Stock(Transform root, GameObject template) =>
            root.GetComponentsInChildren<ShopItemSpawner>(true).Count(s => s.itemPrefab == template);

        [Fact]
        public void TheShipyardSceneGetsAWoodStockAndAKeeperOfItsOwn()
        {
            PluginHost.NewGame();
            var root = IslandOne();

            // The log's counts are matched against the spawners actually found under the root.
            Assert.Contains("Info: Wood vendor at Gold Rock City: 8 pallets, 12 plank bundles, 9 pole bundles.", PluginHost.Log);
            Assert.Equal(8, Stock(root, WoodPallets.Template));
            Assert.Equal(12, Stock(root, WoodPlanks.BundleTemplate));
            Assert.Equal(9, Stock(root, WoodPoles.BundleTemplate));
            var area = root.Find(WoodVendors.AreaName).GetComponent<ShopArea>();
            var vendor = root.Find(WoodVendors.VendorName).GetComponent<Shopkeeper>();
            // The wood vendor's area is served by the vendor made for it.
            Assert.Same(vendor, area.GetShopkeeper());
            var bundle = Object.FindObjectsOfType<ShipItem>().First(i => WoodPlanks.IsBundle(i) && !i.sold);
            Assert.True(vendor.GetLocalPrice(bundle) > 0);   // a share of lumber's price at the market
        }

        [Fact]
        public void KiciaBaySellsItsStockThroughTheFurnitureStallsKeeperWithoutPlankRows()
        {
            PluginHost.NewGame();
            var root = SceneryScene(27, "shipyardkeeper (12)", WoodVendors.KiciaStall, "furniture keeper");
            try
            {
                var stall = root.Find(WoodVendors.KiciaStall).GetComponent<ShopArea>();
                var keeper = root.Find("furniture keeper").GetComponent<Shopkeeper>();
                // The stall's private keeper field is set to the furniture keeper, so the wood
                // stock can be sold through him.
                typeof(ShopArea).GetField("keeper", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(stall, keeper);
                PluginHost.Frames(3, 1f);

                Assert.Contains("Info: Wood vendor at Kicia Bay: 8 pallets, the stall's own plank bundles, 6 pole bundles (the furniture stall's keeper).", PluginHost.Log);
                // No plank bundle rows are added, and no separate vendor is made.
                Assert.Equal(0, Stock(root, WoodPlanks.BundleTemplate));
                Assert.Same(keeper, root.Find(WoodVendors.AreaName).GetComponent<ShopArea>().GetShopkeeper());
                Assert.Null(root.Find(WoodVendors.VendorName));
            }
            finally { SceneManager.UnloadScene(27); }
        }

        [Fact]
        public void AShopThatSellsOakumSellsACanvasPackBesideIt()
        {
            PluginHost.NewGame();
            // The cast uses Unity's bool conversion on the component, so only the spawner whose
            // prefab has oakum matches.
            var oakum = IslandOne().GetComponentsInChildren<ShopItemSpawner>().Single(s => (bool)s.itemPrefab.GetComponent<ShipItemOakum>());

            var pack = oakum.GetComponentInParent<ShopArea>().itemsForSale.Single(Tarps.IsPack);
            Assert.False(pack.sold);
            // The unsold canvas pack is placed 0.3 m from the oakum, to within 0.01 m.
            Assert.Equal(0.3f, Vector3.Distance(oakum.transform.position, pack.transform.position), 2);
        }

        [Fact]
        public void AShipyardWithNoShopkeeperToCopyGetsNoStock()
        {
            PluginHost.NewGame();
            // This scene has only a keeper object and a shop area, with no shopkeeper to copy.
            var root = SceneryScene(9, "shipyardkeeper", "shop area");
            try
            {
                PluginHost.Frames(3, 1f);
                Assert.Contains("Warning: Wood vendor at Dragon Cliffs: no shopkeeper to copy; the stock is not sold there.", PluginHost.Log);
                // Without a shopkeeper neither the area nor any stock is added, and a warning is
                // logged.
                Assert.Null(root.Find(WoodVendors.AreaName));
                Assert.Equal(0, Stock(root, WoodPallets.Template));
            }
            finally { SceneManager.UnloadScene(9); }
        }
    }
}
