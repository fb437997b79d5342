using System.Linq;
using System.Reflection;
using EconomyOverhaul;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>Cargo condition (fragile cargo, water), canvas tarps and the starting items.</summary>
    public class CargoTests
    {
        const int Grain = 1, Tools = 3, Gems = 4;   // goods.csv: 4 is fragile, 3 is waterproof and fragile on half its missions

        /// <summary>A crate of a good, bought, taken in hand and put down aboard a boat: the game's pickup gives it its condition.</summary>
        static ShipItem Cargo(int good, Transform boat)
        {
            var item = Object.Instantiate(PrefabsDirectory.instance.GetGood(good).gameObject).GetComponent<ShipItem>();
            item.sold = true;
            item.currentActualBoat = boat;
            var hand = Pointer();
            hand.PickUpItem(item);
            hand.DropItem();
            return item;
        }

        [Fact]
        public void HullImpactDamagesTheFragileCargoAboardAndLowersItsValue()
        {
            NewGame();
            var boat = new GameObject("struck boat").AddComponent<BoatDamage>();
            var gems = Cargo(Gems, boat.transform);
            var grain = Cargo(Grain, boat.transform);

            boat.Impact(0.1f);

            Assert.Equal(25, Rules.DamagePercent(CargoCondition.Impact(gems)));
            Assert.Equal(0.75f, CargoCondition.Factor(gems), 3);
            Assert.Contains("Cargo Damage: 25%", gems.description);
            Assert.Equal(1f, CargoCondition.Factor(grain));
            Assert.Contains(PluginHost.Log, l => l.StartsWith("Info: Fragile cargo") && l.EndsWith("25% damaged."));
        }

        [Theory]
        [InlineData("other boat")]
        [InlineData("fragile cargo off")]
        [InlineData("no added hull damage")]
        public void HullImpactSparesFragileCargoOnAnotherBoatOrWhenFragileIsOffOrNothingWasAdded(string why)
        {
            NewGame();
            var boat = new GameObject("struck boat").AddComponent<BoatDamage>();
            var other = new GameObject("other boat");
            var cargo = Cargo(Gems, why == "other boat" ? other.transform : boat.transform);
            if (why == "no added hull damage") boat.hullDamage = 1f;
            if (why == "fragile cargo off") Settings.FragileCargo.Value = false;
            try { boat.Impact(0.1f); }
            finally { Settings.FragileCargo.Value = true; }
            Assert.Equal(0f, CargoCondition.Impact(cargo));
        }

        // Her berth's cleat knocking the sloop's impact collider at 4 m/s damages her hull and the gems aboard her.
        [Fact]
        public void AKnockOnTheHullDamagesHerAndHerFragileCargo()
        {
            NewGame();
            var sloop = Pledges.Find(1);
            var hull = sloop.GetComponent<BoatDamage>();
            var gems = Cargo(Gems, null);
            gems.transform.position = sloop.transform.position;
            try
            {
                PluginHost.Frames(2);   // aboard through her embark trigger
                var cleat = sloop.GetComponent<BoatMooringRopes>().mooringFront.GetComponent<Collider>();
                HarmonyLib.AccessTools.Method(typeof(BoatImpactSoundsCollider), "OnCollisionEnter").Invoke(sloop.GetComponentInChildren<BoatImpactSoundsCollider>(),
                    new object[] { new Collision { collider = cleat, relativeVelocity = Vector3.right * 4 } });
                Assert.Equal(0.04f, hull.hullDamage, 4);
                Assert.Equal(10, Rules.DamagePercent(CargoCondition.Impact(gems)));
            }
            finally { hull.hullDamage = hull.waterLevel = 0; Object.Destroy(gems.gameObject); }
        }

        /// <summary>A crate of tools, aboard the boat, on the first fragile mission Reed Bay's board offers as the new game plays
        /// on a day at a time, its account at level 1 (tools need it), accepted.</summary>
        static Good FragileMissionTools(BoatDamage boat)
        {
            var reed = Port.ports[3];
            Reputations.Change(Reputations.Required(1, 1) - Reputations.Points(1), 1);
            Mission mission = null;
            for (int day = 0; mission == null && day < 30; day++)
            {
                PluginHost.Frames(24, 60f);
                reed.GetDude().ActivateMissionListUI(false);
                mission = reed.GetComponent<IslandMissionOffice>().GenerateMissions(0, false)
                    .FirstOrDefault(m => { Missions.Info(m, out _, out var modifiers); return (modifiers & MissionModifier.Fragile) != 0; });
            }
            Assert.NotNull(mission);
            PlayerMissions.AcceptMission(mission);
            var tools = Cargo(Tools, boat.transform);
            mission.RegisterGood(tools.gameObject);
            return tools.GetComponent<Good>();
        }

        [Theory]
        [InlineData(0f, 1f)]
        [InlineData(0.1f, 0.375f)]   // damaged: half the pay, times 0.75 kept
        public void AFragileMissionsToolsTakeImpactsAndPayDoubleOnlyIntact(float hit, float share)
        {
            NewGame();
            var boat = new GameObject("struck boat").AddComponent<BoatDamage>();
            try
            {
                var tools = FragileMissionTools(boat);
                var mission = tools.GetAssignedMission();
                int region = (int)mission.destinationPort.region, gold = PlayerGold.currency[region], pay = mission.GetDeliveryPrice();
                if (hit > 0) boat.Impact(hit);
                Assert.Equal(hit * 250f, CargoCondition.Impact(tools.GetComponent<ShipItem>()), 3);
                tools.Deliver();
                Assert.Equal(gold + pay * share, PlayerGold.currency[region], 1.0);   // the fragile offer's pay, doubled, is paid whole only intact
            }
            finally { System.Array.Clear(PlayerMissions.missions, 0, PlayerMissions.missions.Length); Reputations.Change(-Reputations.Points(1), 1); }
        }

        /// <summary>The start of a new game holds water damage back; the game lets the start flag go once play is under way.</summary>
        static void PastTheStartHold()
        {
            GameState.justStarted = false;
            PluginHost.Frames(11, 1f);
        }

        /// <summary>The world's sea, raised or lowered by a test, back at its level.</summary>
        static void Calm() => Crest.OceanRenderer.Instance.transform.position = Vector3.up * StandInWorld.SeaLevel;

        [Fact]
        public void SeaWaterWetsCargoAndItDriesOnceOutOfTheWater()
        {
            NewGame();
            PastTheStartHold();
            var sea = Crest.OceanRenderer.Instance;
            sea.transform.position = new Vector3(0, 0.5f, 0);
            var grain = Cargo(Grain, null);
            grain.transform.position = new Vector3(500, 0, 500);
            try
            {
                PluginHost.Frames(61, 2f);   // two game hours in the sea, past 10% water damage
                float wet = CargoCondition.Health(grain);
                Assert.InRange(wet, 70f, 80f);
                Assert.Equal(0.1f + wet / 100f, CargoCondition.Factor(grain), 3);
                Assert.Contains("Water Damage: " + Rules.WaterHintPercent(wet) + "%", grain.description);
                Assert.Equal(WetOutline.Wet, Outline(grain));
                Assert.Equal(Rules.WetOutlineColor, Camera.main.GetComponent<cakeslice.OutlineEffect>().lineColor1);

                sea.transform.position = new Vector3(0, -10, 0);
                PluginHost.Frames(61, 2f);
                Assert.True(CargoCondition.Health(grain) > wet, "the cargo did not dry");
                Assert.Equal(WetOutline.Drying, Outline(grain));
            }
            finally { Calm(); }
        }

        // The rain of the world's storm wets the cargo left out under it, not the cargo under a cabin ship's roof.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StormRainWetsTheCargoLeftOutUnderIt(bool underRoof)
        {
            NewGame();
            PastTheStartHold();
            var storm = Object.FindObjectOfType<WanderingStorm>().transform;
            var (at, roof) = (storm.position, Pledges.All().Select(b => b.transform.Find("roof")).First(r => r));
            if (underRoof) storm.position = roof.position;
            var grain = Cargo(Grain, null);
            grain.transform.position = underRoof ? roof.position + Vector3.down * 1.5f : storm.position + Vector3.up;
            try
            {
                PluginHost.Frames(61, 2f);
                Assert.Equal(underRoof, CargoCondition.Health(grain) == 100f);
            }
            finally { storm.position = at; Object.Destroy(grain.gameObject); }
        }

        // A holed hull takes water, and the water in her hull wets the cargo standing in it.
        [Fact]
        public void AHoledHullTakesWaterAndItsBilgeWetsTheCargoStandingInIt()
        {
            NewGame();
            PastTheStartHold();
            var ship = Object.FindObjectOfType<BoatDamageWater>().GetComponentInParent<BoatDamage>();
            var grain = Cargo(Grain, null);
            grain.transform.position = ship.transform.position;   // the crate stands from -0.5 to 0.5, the water at 0 once she is flooded to her waterline
            try
            {
                PluginHost.Frames(61, 2f);
                Assert.Equal(100f, CargoCondition.Health(grain));
                ship.hullDamage = 0.5f;
                PluginHost.Frames(61, 2f);   // two game hours holed: she fills to her waterline
                Assert.Equal(ship.waterUnitsCapacity, ship.waterLevel);
                Assert.True(CargoCondition.Health(grain) < 100f, "the bilge water left the cargo dry");
            }
            finally { ship.hullDamage = ship.waterLevel = 0; Object.Destroy(grain.gameObject); }
        }

        [Theory]
        [InlineData("waterproof good")]
        [InlineData("water damage off")]
        [InlineData("shallow water")]
        [InlineData("hold after the start")]
        public void SeaWaterLeavesCargoDryWhenItMayNotHarmIt(string why)
        {
            NewGame();
            if (why != "hold after the start") PastTheStartHold();
            var sea = Crest.OceanRenderer.Instance;
            sea.transform.position = new Vector3(0, why == "shallow water" ? -0.4f : 0.5f, 0);   // the crate stands from -0.5 to 0.5
            var cargo = Cargo(why == "waterproof good" ? Tools : Grain, null);
            cargo.transform.position = new Vector3(500, 0, 500);
            if (why == "water damage off") Settings.WaterDamage.Value = false;
            try
            {
                PluginHost.Frames(why == "hold after the start" ? 4 : 61, 2f);
                Assert.Equal(100f, CargoCondition.Health(cargo));
            }
            finally { Settings.WaterDamage.Value = true; Calm(); }
        }

        [Fact]
        public void RuinedCargoNoLongerDries()
        {
            NewGame();
            PastTheStartHold();
            var sea = Crest.OceanRenderer.Instance;
            sea.transform.position = new Vector3(0, 0.5f, 0);
            var grain = Cargo(Grain, null);
            grain.transform.position = new Vector3(500, 0, 500);
            try
            {
                PluginHost.Frames(200, 2f);   // six and a half game hours in the sea
                float ruined = CargoCondition.Health(grain);
                Assert.True(Rules.Ruined(ruined), "the cargo is not ruined: " + ruined);
                sea.transform.position = new Vector3(0, -10, 0);
                PluginHost.Frames(61, 2f);
                Assert.Equal(ruined, CargoCondition.Health(grain));
            }
            finally { Calm(); }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CoveredCargoDriesOnlyByALitLantern(bool lantern)
        {
            NewGame();
            PastTheStartHold();
            // In the hold of a ship of the world's, under her deck, by a lantern of the world's, her bilge water over the crate till it is pumped out.
            var ship = Object.FindObjectOfType<BoatDamageWater>().GetComponentInParent<BoatDamage>();
            var lamp = Object.Instantiate(PrefabsDirectory.instance.directory[110], ship.transform.position + Vector3.up * 1.2f, Quaternion.identity).GetComponent<ShipItem>();
            lamp.sold = true;
            lamp.GetComponentInChildren<Light>().enabled = lantern;
            ship.waterLevel = ship.waterUnitsCapacity;
            var grain = Cargo(Grain, null);
            grain.transform.position = ship.transform.position;
            try
            {
                PluginHost.Frames(61, 2f);   // wetter than the 80 that cargo dries back to
                float wet = CargoCondition.Health(grain);
                Assert.True(wet < 80f);
                ship.waterLevel = 0;
                PluginHost.Frames(61, 2f);
                Assert.Equal(lantern, CargoCondition.Health(grain) > wet);
            }
            finally { ship.waterLevel = 0; Object.Destroy(lamp.gameObject); Object.Destroy(grain.gameObject); }
        }

        // Crates carried aboard a ship through her embark trigger sail with her.
        [Fact]
        public void CratesCarriedAboardStayAboardAsTheShipSails()
        {
            NewGame();
            var ship = Pledges.All().First(b => !b.isHouse).transform;
            var (at, turn) = (ship.position, ship.rotation);
            var pointer = Pointer();
            // Each taken off the quay beside her and put down on her deck, the player standing over it.
            var crates = Enumerable.Range(0, 4).Select(i =>
            {
                var crate = Object.Instantiate(PrefabsDirectory.instance.GetGood(Grain).gameObject, ship.position + ship.right * 10, Quaternion.identity).GetComponent<ShipItem>();
                pointer.PickUpItem(crate);
                var spot = ship.TransformPoint(new Vector3(0, 2, i - 1.5f));
                PluginHost.Look(spot, spot + ship.forward);
                PluginHost.Frames(2);
                pointer.DropItem();
                return crate;
            }).ToList();
            var aboard = crates.Select(c => ship.InverseTransformPoint(c.transform.position)).ToList();
            try
            {
                ship.position = Port.ports[1].transform.position + Vector3.right * 20;
                PluginHost.Frames(3);
                Assert.All(crates, c => Assert.Same(ship, c.currentActualBoat));
                Assert.Equal(aboard, crates.Select(c => ship.InverseTransformPoint(c.transform.position)));
            }
            finally { ship.SetPositionAndRotation(at, turn); crates.ForEach(c => c.DestroyItem()); }
        }

        static int Outline(ShipItem cargo) =>
            cargo.GetComponentsInChildren<cakeslice.Outline>(true).Select(o => o.enabled ? o.color : -1).FirstOrDefault();

        /// <summary>A new game in a world cleared of the tarps and packs of earlier tests (the game loads its scene afresh).</summary>
        static void NewGame()
        {
            foreach (var tarp in TarpCloth.All.ToArray()) Object.DestroyImmediate(tarp.gameObject);
            foreach (var pack in Object.FindObjectsOfType<ShipItem>().Where(p => Tarps.IsPack(p) && p.sold)) Object.DestroyImmediate(pack.gameObject);
            // A new game starts from the menu, out of play, so the start runs to its end before play.
            GameState.playing = false;
            PluginHost.NewGame();
        }

        /// <summary>The one pack of the player's that is not the start ship's own.</summary>
        static ShipItem TakenDownPack() => Object.FindObjectsOfType<ShipItem>().Single(p => Tarps.IsPack(p) && p.sold && !p.GetComponentInParent<StarterSet>());

        /// <summary>The player's pointer, its hand empty.</summary>
        internal static GoPointer Pointer()
        {
            var pointer = Camera.main.GetComponentInChildren<GoPointer>();
            pointer.DropItem();
            return pointer;
        }

        /// <summary>A plain item of the world nailed down where a tarp may be tied.</summary>
        static ShipItem Post(Vector3 at)
        {
            var post = Object.Instantiate(PrefabsDirectory.instance.directory[110]).GetComponent<ShipItem>();
            post.transform.position = at;
            post.sold = post.nailed = true;
            return post;
        }

        /// <summary>With the pack in hand, R at each post, then E: the tarp is rigged over the corner.</summary>
        static ShipItem[] RigTarp(GoPointer pointer, ShipItem pack)
        {
            var posts = new[] { Post(new Vector3(498, 2, 498)), Post(new Vector3(504, 2, 498)), Post(new Vector3(498, 2, 504)) };
            RigTarp(pointer, pack, posts);
            return posts;
        }

        static void RigTarp(GoPointer pointer, ShipItem pack, System.Collections.Generic.IEnumerable<GoPointerButton> posts)
        {
            pointer.PickUpItem(pack);
            foreach (var post in posts)
            {
                pointer.PointAt(post);
                post.OnAltActivate(pointer);
            }
            Input.SetKey(KeyCode.E, true);
            PluginHost.Frames(1);
            Input.SetKey(KeyCode.E, false);
            PluginHost.Frames(1);
        }

        [Fact]
        public void ATarpTiedToAShipsRailPostsIsHers()
        {
            NewGame();
            var ship = Pledges.All().First(b => !b.isHouse);
            RigTarp(Pointer(), Tarps.SpawnPack(ship.transform.position, 100f), ship.GetComponentsInChildren<GoPointerButton>().Where(b => b.name == "rail post").Take(3));
            Assert.Same(ship.transform, Assert.Single(TarpCloth.All).transform.parent);
        }

        // A tarp tied round four of the brig's rail posts, her middle and fore posts of each side, keeps the rain of
        // the storm over her off the crate standing on her deck between them, forward of her hatch.
        [Fact]
        public void ATarpTiedToFourOfAShipsPostsCoversACrateOnHerDeckInTheRain()
        {
            NewGame();
            PastTheStartHold();
            Settings.CoverHint.Value = true;
            var brig = Pledges.All().First(b => b.transform.Find("roof")).transform;
            var posts = brig.GetComponentsInChildren<GoPointerButton>().Where(b => b.name == "rail post").ToArray();
            var storm = Object.FindObjectOfType<WanderingStorm>().transform;
            var at = storm.position;
            storm.position = brig.position;
            var grain = Cargo(Grain, null);
            // On her deck amidships, two metres aft of her fore posts (she lies bow to the north).
            var deck = brig.Find("deck").GetComponent<Collider>().bounds;
            grain.transform.position = new Vector3(deck.center.x, deck.max.y + 0.5f, posts[2].transform.position.z - 2);
            try
            {
                RigTarp(Pointer(), Tarps.SpawnPack(brig.position, 100f), new[] { posts[1], posts[2], posts[5], posts[4] });
                PluginHost.Frames(61, 2f);
                Assert.Contains("Cover: 100%", grain.description);
                Assert.Equal(100f, CargoCondition.Health(grain));
            }
            finally { storm.position = at; Settings.CoverHint.Value = false; Object.Destroy(grain.gameObject); }
        }

        [Fact]
        public void ACanvasPackRigsATarpOverCargoAndHammeringOutANailUntiesIt()
        {
            NewGame();
            var pointer = Pointer();
            var pack = Tarps.SpawnPack(new Vector3(510, 0, 510), 100f);
            var posts = RigTarp(pointer, pack);

            var tarp = Assert.Single(TarpCloth.All);
            Assert.False(pack, "the pack was not used up");
            Assert.Equal(posts, tarp.Tied);

            WoodTests.Hammer(posts[1]).OnAltActivate();
            PluginHost.Frames(1);

            Assert.False(posts[1].nailed);
            Assert.Empty(TarpCloth.All);
            Assert.Contains(PluginHost.Log, l => l.EndsWith(": 1 canvas tarp(s) untied from it."));
            var recovered = TakenDownPack();
            Assert.Equal(100f, recovered.health, 1);
        }

        [Fact]
        public void ATarpCoversTheCargoUnderIt()
        {
            NewGame();
            Settings.CoverHint.Value = true;
            try
            {
                var under = Cargo(Grain, null);
                under.transform.position = new Vector3(499, 0, 499);
                var beside = Cargo(Grain, null);
                beside.transform.position = new Vector3(520, 0, 520);
                RigTarp(Pointer(), Tarps.SpawnPack(new Vector3(510, 0, 510), 100f));
                PastTheStartHold();
                Assert.Contains("Cover: 100%", under.description);
                Assert.Contains("Cover: 0%", beside.description);
            }
            finally { Settings.CoverHint.Value = false; }
        }

        [Theory]
        [InlineData(true, 70f)]
        [InlineData(false, 100f)]
        public void ATarpWearsTenADayOnlyWhileWearingIsOn(bool wearing, float left)
        {
            NewGame();
            RigTarp(Pointer(), Tarps.SpawnPack(new Vector3(510, 0, 510), 100f));
            int day = GameState.day;
            Settings.TarpWear.Value = wearing;
            try
            {
                GameState.day += 3;
                Assert.Equal(left, Assert.Single(TarpCloth.All).Health, 1);
            }
            finally { GameState.day = day; Settings.TarpWear.Value = true; }
        }

        [Fact]
        public void ATarpWornThroughTears()
        {
            NewGame();
            RigTarp(Pointer(), Tarps.SpawnPack(new Vector3(510, 0, 510), 30f));
            int day = GameState.day;
            try
            {
                GameState.day += 3;
                PluginHost.Frames(3, 1f);
                Assert.Empty(TarpCloth.All);
            }
            finally { GameState.day = day; }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RAtAKnotMendsTheTarpWithAPackInHandElseChangesItsColour(bool withPack)
        {
            NewGame();
            var pointer = Pointer();
            RigTarp(pointer, Tarps.SpawnPack(new Vector3(510, 0, 510), 40f));
            var tarp = Assert.Single(TarpCloth.All);
            string colour = tarp.Colour;
            var pack = Tarps.SpawnPack(new Vector3(510, 0, 510), 30f);
            if (withPack) pointer.PickUpItem(pack); else pointer.DropItem();
            var knot = tarp.GetComponentInChildren<TarpKnot>();

            knot.OnAltActivate(pointer);
            PluginHost.Frames(1);

            Assert.Equal(withPack ? 70f : 40f, tarp.Health, 1);
            Assert.Equal(withPack, !pack);
            Assert.Equal(withPack, tarp.Colour == colour);
        }

        [Fact]
        public void ClickingAKnotTakesTheTarpDownIntoAPackWithItsHealth()
        {
            NewGame();
            RigTarp(Pointer(), Tarps.SpawnPack(new Vector3(510, 0, 510), 40f));
            Assert.Single(TarpCloth.All).GetComponentInChildren<TarpKnot>().OnActivate();
            PluginHost.Frames(1);
            Assert.Empty(TarpCloth.All);
            Assert.Equal(40f, TakenDownPack().health, 1);
        }

        [Fact]
        public void ATarpNeedsThreeNailedTieSpots()
        {
            NewGame();
            var pointer = Pointer();
            var pack = Tarps.SpawnPack(new Vector3(510, 0, 510), 100f);
            pointer.PickUpItem(pack);
            var loose = Post(new Vector3(498, 2, 498));
            loose.nailed = false;
            foreach (var spot in new[] { loose, Post(new Vector3(504, 2, 498)), Post(new Vector3(498, 2, 504)) })
            {
                pointer.PointAt(spot);
                spot.OnAltActivate(pointer);
            }
            Input.SetKey(KeyCode.E, true);
            PluginHost.Frames(1);
            Input.SetKey(KeyCode.E, false);

            Assert.Equal(2, Tarps.SpotCount);
            Assert.Empty(TarpCloth.All);
            Assert.True(pack);
        }

        static StarterSet StarterSet(int region, bool boat)
        {
            var set = new GameObject("starter set " + region).AddComponent<StarterSet>();
            set.region = region;
            if (boat)
            {
                set.starterBoat = new GameObject("start ship").transform;
                set.starterBoat.position = new Vector3(600, 0, 600);
            }
            return set;
        }

        [Fact]
        public void ANewGamePutsAWornCanvasPackAndTheThreePageManualOnTheStartShip()
        {
            PluginHost.Start();
            // The world's starter set of the new game's region; a new game before this one left its own items there.
            var set = Object.FindObjectsOfType<StarterSet>(true).Single(s => s.region == GameState.newGameRegion);
            var had = set.GetComponentsInChildren<ShipItem>(true);
            NewGame();

            // In play: on the start ship's deck, owned and saved.
            var items = set.GetComponentsInChildren<ShipItem>().Except(had).ToArray();
            Assert.All(items, i => Assert.True(i.sold && i.currentActualBoat == set.starterBoat && i.transform.position.y < 2
                && SaveLoadManager.instance.GetCurrentPrefabs().Contains(i.GetComponent<SaveablePrefab>())));
            Assert.Equal(StartItems.PackHealth, Assert.Single(items, Tarps.IsPack).health);
            var manual = (ShipItemScroll)Assert.Single(items, CargoManual.Is);
            Assert.Equal(CargoManual.ManualIndex, manual.GetComponent<SaveablePrefab>().prefabIndex);
            Assert.Same(CargoManual.Template, PrefabsDirectory.instance.directory[CargoManual.ManualIndex]);
            Assert.Equal(3, ((Texture[])typeof(ShipItemScroll).GetField("pages", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manual)).Length);
            Assert.Equal(CargoManual.Name, manual.name);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void AStarterSetOfAnotherRegionOrWithoutAShipGetsNoItems(bool otherRegion, bool boat)
        {
            NewGame();
            var set = StarterSet(GameState.newGameRegion + (otherRegion ? 1 : 0), boat);
            set.InitiateStarterSet();
            Assert.Empty(set.GetComponentsInChildren<ShipItem>(true));
            Assert.Equal(!boat, PluginHost.Log.Any(l => l.StartsWith("Warning: Starting items: the starter set")));
        }
    }
}
