using System;
using System.Collections.Generic;
using System.Linq;
using EconomyOverhaul;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>The tavern's demand news, the trader fleet and the trade book's reports
    /// and the tavern's trader rumours.</summary>
    public class FleetTests
    {
        /// <summary>The rumour seller of a port's tavern.</summary>
        static TavernRumorsDude Tavern(int portIndex) => Port.ports[portIndex].GetComponent<TavernRumorsDude>();

        /// <summary>The drinks a test brought, taken away after it.</summary>
        static readonly List<GameObject> brought = new List<GameObject>();

        static void Remove()
        {
            foreach (GameObject item in brought) if (item) UnityEngine.Object.DestroyImmediate(item);
            brought.Clear();
        }

        /// <summary>A drink of this kind (its amount) bought at Sand Port's tavern counter, which sells one of each; the
        /// world outlives each game, so each test buys a kind of its own.</summary>
        internal static ShipItemBottle Bought(int kind)
        {
            var counter = Tavern(1).GetComponentInChildren<ShopArea>();
            var item = counter.itemsForSale.OfType<ShipItemBottle>().First(b => b.amount == kind);
            PlayerGold.currency[0] = 1000;   // Sand Port's crowns
            counter.GetComponent<Shopkeeper>().TryToSellItem(item);
            brought.Add(item.gameObject);
            return item;
        }

        static void Enter(TavernRumorsDude dude, Component other) =>
            AccessTools.Method(typeof(TavernRumorsDude), "OnTriggerEnter").Invoke(dude, new object[] { other.GetComponent<Collider>() });

        static ShipItemBottle Drink(TavernRumorsDude dude) => Traverse.Create(dude).Field<ShipItemBottle>("currentDrink").Value;

        // A click on the keeper's drink plate gives him the offered drink.
        static void ClickDrinkPlate(TavernRumorsDude dude) => dude.drinkButton.GetComponentInChildren<GPButtonInterface>().OnActivate();

        static string Said(TavernRumorsDude dude) => dude.text.text.Replace('\n', ' ');

        // After a drink, the seller offers news of other captains, asks for food, and once it
        // is brought tells where a good is wanted, where it is made and how old the news is.
        [Fact]
        public void TavernTellsDemandNewsForAMeal()
        {
            MarketTests.NewGameInEmptyMarkets();
            DemandEvent e = Demand.Active.First();
            TavernRumorsDude dude = Tavern(1);
            try
            {
                var drink = Bought(6);
                Enter(dude, drink);
                ClickDrinkPlate(dude);
                DemandTalk talk = dude.GetComponent<DemandTalk>();
                Assert.Equal(DemandTalk.Step.Asking, talk.step);
                var plate = dude.drinkButton.transform.parent.Find("economic news button").GetComponentInChildren<GPButtonInterface>();

                plate.OnActivate();
                Assert.Equal(DemandTalk.Step.WaitFood, talk.step);
                // The seller asks for the meal his tavern's counter sells.
                var counter = dude.GetComponentInChildren<ShopArea>();
                Assert.Equal(Rules.Wrap(Rules.FoodLine(counter.GetComponentInChildren<ShopItemSpawner>().itemPrefab.name), 33), dude.text.text);

                var meal = counter.itemsForSale.OfType<ShipItemFood>().Single();
                meal.sold = true;
                Enter(dude, meal);
                Assert.Equal(DemandTalk.Step.FoodHere, talk.step);
                // The drink button pressed with no drink makes him ask for one, which hides the meal's
                // plate; it comes back once a drink has ended that line.
                Enter(dude, Refs.charController);
                ClickDrinkPlate(dude);
                PluginHost.Frames(1);
                Assert.False(plate.gameObject.activeInHierarchy);
                Enter(dude, drink);
                ClickDrinkPlate(dude);
                PluginHost.Frames(1);
                Assert.True(plate.gameObject.activeInHierarchy);
                plate.OnActivate();
                Assert.Equal(DemandTalk.Step.Where, talk.step);
                DemandEvent told = talk.told;
                Assert.Contains(told.id, Demand.State.heard);
                Assert.Contains(Port.ports[told.demand].GetPortName(), Said(dude));
                PluginHost.Frames(1);
                Assert.False(meal);

                plate.OnActivate();
                Assert.Contains(Port.ports[told.producer].GetPortName(), Said(dude));
                plate.OnActivate();
                Assert.Contains(Rules.When(GameState.day - told.startDay), Said(dude));
                Assert.Equal(DemandTalk.Step.None, talk.step);
                Assert.Empty(EngineLoop.Errors);
            }
            finally { Remove(); }
        }

        [Fact]
        public void NewsPrefersUnheardEventsThenStartsOver()
        {
            var events = new[] { (1, false, 500.0), (2, false, 100.0), (3, true, 900.0) };
            Assert.Equal(3, Rules.PickNews(events, new int[0]));
            Assert.Equal(2, Rules.PickNews(events, new[] { 3 }));
            Assert.Equal(3, Rules.PickNews(events, new[] { 1, 2, 3 }));
        }

        // A market's own report is captured with its supply and cap; the trade book shows a
        // report of any age, day 0 too; the traders carry reports from port to port, and into the
        // books once the reputation unlocks them: the hub's book too, from the traders that sail
        // between it and the capitals.
        [Fact]
        public void ReportsAreCapturedCarriedAndShownAtAnyAge()
        {
            PluginHost.NewGame();
            IslandMarket reed = World.Market(3);
            reed.UpdateSelfPriceReport();
            ReportState own = Fleet.Report(World.MarketData(3).reports, 3);
            Assert.Equal(150f, own.cap);
            Assert.Equal(reed.currentSupply, own.supply);
            Assert.Equal(GameState.day, own.day);

            IslandMarket green = World.Market(2);
            Economy.EnsureKnownPrices(green);
            green.knownPrices[3] = new PriceReport { day = 0, buyPrices = new int[5], sellPrices = new[] { 0, 0, 0, 77, 0 } };
            EconomyUI.instance.OpenUI(green);
            TradeTests.Row(3).OnActivate();
            string page = Fields.Get<TextMesh>(EconomyUI.instance, "textPortPrices").text;
            Assert.True(page.Contains("Reed Bay: 77"), page);
            EconomyUI.instance.CloseUI();

            // Three days of sailing at reputation 1 (the book tier of the hub's traders, in any
            // region); the calendar and the reputation go back after, for the next game.
            int day = GameState.day;
            float time = Sun.sun.localTime;
            int need = Math.Max(0, Reputations.Required(0, 1) - Reputations.Points(0));
            PlayerReputation.ChangeReputation(need, PortRegion.alankh);
            try
            {
                PluginHost.Frames(72, 60f);
                Assert.Contains(World.State.markets, s => s.reports.Any(r => r.port != s.port));
                Assert.Contains(World.State.fleet, b => b.reports.Count > 0);
                Assert.NotNull(World.Market(0).knownPrices[1]);
                Assert.NotNull(World.Market(0).knownPrices[2]);
                Assert.Empty(EngineLoop.Errors);
            }
            finally { GameState.day = day; Sun.sun.localTime = time; PlayerReputation.ChangeReputation(-need, PortRegion.alankh); }
        }

        // The traders lying at the Bottleneck port when the port goes sail on from a port of their networks.
        [Fact]
        public void TradersLyingAtAPortThatWentAwaySailOnFromTheirNetworks()
        {
            PluginHost.NewGame();
            try
            {
                PluginHost.Frames(40);
                var lying = World.State.fleet.Where(b => b.network.Contains(BottleneckCompatibility.PortId)).ToList();
                Assert.NotEmpty(lying);
                foreach (var b in lying) { b.origin = BottleneckCompatibility.PortId; b.destination = -1; b.remaining = 1e9; }
                MarketTests.Bottleneck.RemoveIsland();
                PluginHost.Frames(40);
                foreach (var b in lying) b.remaining = 0;
                PluginHost.Frames(1);

                Assert.All(lying, b => Assert.True(b.destination >= 0 && b.network.Contains(b.origin)));
            }
            finally
            {
                if (!MarketTests.Bottleneck.Island) MarketTests.Bottleneck.AddIsland();
                PluginHost.Frames(40);
            }
        }

        // The rumour seller talks of the traders; a drink of 2 to 4 tells the last trader's
        // type and load, a drink the rules refuse is handed back and an empty bottle buys nothing.
        [Fact]
        public void RumoursTellTheLastTraderByTheDrink()
        {
            PluginHost.NewGame();
            BoatState boat = World.State.fleet.First();
            World.MarketData(1).lastDeparture = new DepartureState { boat = boat.id, origin = 1, destination = 2, goods = new[] { 1 }, calendarHour = World.CalendarHour - 5 };
            TavernRumorsDude dude = Tavern(1);
            ShipItemBottle drink = Bought(3), empty = UnityEngine.Object.FindObjectsOfType<ShipItemBottle>().First(b => !b.sold && b.health <= 0);
            empty.sold = true;
            try
            {
                Enter(dude, empty);
                Assert.Null(Drink(dude));
                Assert.False(dude.drinkButton.activeSelf);

                // Poured into the empty bottle, the drink goes with it: the drained one buys nothing.
                drink.OnItemClick(empty);
                Enter(dude, drink);
                ClickDrinkPlate(dude);
                Assert.Same(drink, Drink(dude));
                Enter(dude, empty);
                Assert.NotNull(Drink(dude));
                // The first roll decides whether the last departure is known (under 0.4).
                int seed = Enumerable.Range(0, 100).First(s => { UnityEngine.Random.InitState(s); return UnityEngine.Random.value < Rules.LastDepartureKnown; });
                UnityEngine.Random.InitState(seed);
                ClickDrinkPlate(dude);
                string said = Said(dude);
                Assert.StartsWith("The last trader out of here sailed for Green Port", said);
                Assert.Contains("She was a", said);
                Assert.Contains("She carried 1 of her " + boat.units + " crates.", said);
                Assert.Equal(-1, Fleet.RumorDrink);
                Assert.Empty(EngineLoop.Errors);
            }
            finally { Remove(); }
        }

        [Theory]
        [InlineData(1, false, false, false)]
        [InlineData(2, true, true, true)]
        [InlineData(5, true, true, false)]
        [InlineData(9, false, false, false)]
        [InlineData(10, true, false, false)]
        [InlineData(13, true, false, false)]
        [InlineData(14, false, false, false)]
        public void DrinkSizeChoosesTheDetail(int drink, bool accepted, bool type, bool load)
        {
            Assert.Equal(accepted, Rules.RumorAccepted(drink));
            Assert.Equal(type, Rules.RumorBoatType(drink));
            Assert.Equal(load, Rules.RumorLoadSize(drink));
        }
    }
}
