using System;
using System.Collections.Generic;
using System.Linq;
using EconomyOverhaul;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>The port markets, extra ports, port capacity and demand events.</summary>
    public class MarketTests
    {
        /// <summary>A new game in markets as the game's freshly loaded scene holds them: no stock
        /// (the tests play every game in one world, so earlier games' stock is cleared), played
        /// until the start routine is over (Startup.Running).</summary>
        internal static void NewGameInEmptyMarkets()
        {
            foreach (Port port in Port.ports)
                if (port && port.GetComponent<IslandMarket>() is IslandMarket m && m.currentSupply != null) Array.Clear(m.currentSupply, 0, m.currentSupply.Length);
            PluginHost.NewGame();
            for (int i = 0; i < 10 && Startup.Running; i++) PluginHost.Frames(1);
        }

        static void Cycle(IslandMarket m) => AccessTools.Method(typeof(IslandMarket), "EconCycle").Invoke(m, null);

        // Reed Bay (tier 2) makes good 3 and uses good 4 (supply.csv), with its share of the Bottleneck
        // pack's (live, as the mod's island is in the world): it uses some of good 1 and makes more of good 3.
        [Fact]
        public void ManagedMarketRestocksFromItsRowAndPricesAgainstItsCap()
        {
            PluginHost.NewGame();
            PluginHost.Frames(2);
            IslandMarket m = World.Market(3);
            Assert.Equal(new[] { 0f, -0.17f, 0f, 1.5f, -0.25f, 0f }, m.production);
            Assert.Equal(150f, m.goodsSoftCapOverride);
            Assert.Equal(1 - 8f, m.supplyPurchaseLimit);
            // The game's tracker update is skipped and the economy's settings hold.
            Assert.Equal(100f, DebugMarketTracker.goodsAmountSoftCap);

            m.currentSupply[3] = 0;
            m.currentSupply[4] = 0;
            Cycle(m);
            Assert.True(m.currentSupply[3] > 0 && m.currentSupply[3] <= 0.63f + 0.001f, "made " + m.currentSupply[3]);
            Assert.True(m.currentSupply[4] < 0, "used " + m.currentSupply[4]);

            // Goods stay for sale down to the purchase floor, below the game's own 1.
            m.currentSupply[4] = -5;
            Assert.True(m.HasGood(4));
            m.currentSupply[4] = -8;
            Assert.False(m.HasGood(4));

            // Prices turn at the port's cap (150), not the game's soft cap (100); an industrial
            // good's shortage margin is 1.1 times the game's.
            Assert.Equal(100f, m.GetGoodPriceAtSupply(3, 150), 3);
            Assert.Equal(210f, m.GetGoodPriceAtSupply(3, 0), 3);
            Assert.Empty(EngineLoop.Errors);
        }

        [Theory]
        [InlineData(200, 1, 20)]
        [InlineData(150, 2, 8)]
        [InlineData(50, 2, 3)]
        [InlineData(100, 3, 2)]
        [InlineData(100, 4, 2)]
        [InlineData(100, 0, 0)]
        [InlineData(100, 5, 0)]
        public void PurchaseDeficitFollowsCapAndTier(double cap, int tier, int deficit)
        {
            Assert.Equal(deficit, Rules.PurchaseDeficit(cap, tier));
        }

        [Theory]
        [InlineData(50, 1, false, 0, 0.25)]    // producer in surplus: circulation squared
        [InlineData(150, 1, false, 0, 0)]      // past the cap nothing flows
        [InlineData(-10, 1, false, 20, 1.5)]   // producer in deficit speeds up toward the limit
        [InlineData(-10, 1, false, 0, 2)]      // no limit: at once twice
        [InlineData(50, -1, false, 0, 1)]      // consumer in surplus
        [InlineData(-50, -1, false, 0, 0.25)]  // consumer in deficit slows
        [InlineData(-50, 1, true, 20, 0.25)]   // capped flow: circulation squared either way
        public void FlowFactorBranches(double supply, double production, bool capped, double limit, double factor)
        {
            Assert.Equal(factor, Rules.FlowFactor(supply, production, 100, capped, limit), 6);
        }

        /// <summary>The Bottleneck Island mod's plug-in, which adds its island with its port and takes it away.</summary>
        internal static BottleneckIsland.BottleneckIslandPlugin Bottleneck => BepInEx.Bootstrap.Chainloader.Plugins.OfType<BottleneckIsland.BottleneckIslandPlugin>().Single();

        // The Bottleneck port is found by index, region and name; while it matches it is
        // active, its pack (data/packs.bottleneck) is live and the port is managed from the pack's
        // rows, and it is in its region's tab exactly once; when it no longer matches, the pack
        // goes off, its tab goes and its native market values come back.
        [Fact]
        public void BottleneckPortJoinsWhileItMatchesAndGivesBackItsValues()
        {
            PluginHost.NewGame();
            var market = Bottleneck.Island.GetComponentInChildren<IslandMarket>();
            var go = market.gameObject;
            try
            {
                PluginHost.Frames(40);
                Assert.True(BottleneckCompatibility.Active);
                Assert.True(Supply.Contains(BottleneckCompatibility.PortId));
                Assert.Equal(new[] { 0f, 0.5f, 0f, -0.5f, 0f }, market.production.Take(5));
                Assert.Equal(0.72f, market.econCycleDuration);
                Assert.Equal(150f, market.goodsSoftCapOverride);
                EconomyUI.instance.InitializeRegionIslands();
                Assert.Single(Fields.Get<int[][]>(EconomyUI.instance, "bookmarkIslands")[1], p => p == BottleneckCompatibility.PortId);

                go.name = "Another Isle";
                PluginHost.Frames(40);
                Assert.False(BottleneckCompatibility.Active);
                Assert.False(Supply.Contains(BottleneckCompatibility.PortId));
                // The mod's market sets none of its own.
                Assert.Equal(0f, market.production[1]);
                Assert.Equal(0f, market.econCycleDuration);
                Assert.Equal(0f, market.goodsSoftCapOverride);
                EconomyUI.instance.InitializeRegionIslands();
                Assert.DoesNotContain(BottleneckCompatibility.PortId, Fields.Get<int[][]>(EconomyUI.instance, "bookmarkIslands")[1]);
                Assert.Empty(EngineLoop.Errors);
            }
            finally
            {
                go.name = "Bottleneck Is.";
                PluginHost.Frames(40);
            }
        }

        // A pack's make goes evenly to the main ports that don't make the good, its use to the
        // ports that do, weighted by what they make, in whole hundredths.
        [Fact]
        public void PackSharesSplitMakeAndUseOverTheMainPorts()
        {
            var main = new[]
            {
                new SupplyRow { Port = 1, Production = new[] { 0f, 1f, 0f } },
                new SupplyRow { Port = 2, Production = new[] { 0f, 0f, 3f } },
                new SupplyRow { Port = 3, Production = new[] { 0f, 0f, 1f } },
            };
            var pack = new[] { new SupplyRow { Port = 67, Production = new[] { 0f, 0.03f, -1f } } };
            var unshared = new List<string>();
            var shares = Rules.PackShares(main, pack, new int[0], g => true, 3, unshared);
            Assert.Equal(new[] { 0m, -0.01m, 0.75m }, shares[2]);
            Assert.Equal(new[] { 0m, -0.02m, 0.25m }, shares[3]);
            Assert.False(shares.ContainsKey(1));
            Assert.Empty(unshared);

            // A port left out takes no share; a good every staying port makes can't be shared.
            shares = Rules.PackShares(main, pack, new[] { 3 }, g => true, 3, unshared);
            Assert.Equal(new[] { 0m, -0.03m, 1m }, shares[2]);
            pack[0].Production = new[] { 0f, 0f, 0.5f };
            shares = Rules.PackShares(main, pack, new[] { 1 }, g => true, 3, unshared);
            Assert.Empty(shares);
            Assert.Contains("port 67 makes 0.50 of good 2, which every main port makes: not shared", unshared);
        }

        // The mission screen shows the port's capacity; a delivered mission's award raises the
        // cap and the purchase floor, at most to twice the base.
        [Fact]
        public void CapacityAwardRaisesCapAndFloorUpToDouble()
        {
            PluginHost.NewGame();
            var ui = MissionListUI.instance;
            ui.EnablePortMissionUI(Port.ports[3].GetDude());
            TextMesh text = ui.GetComponentsInChildren<TextMesh>(true).First(t => t.name == "EconomyOverhaul port capacity");
            Assert.Equal("Port capacity: 150 (base 150, +0 from missions, at most 300)", text.text);

            Economy.Award(3, 40);
            IslandMarket m = World.Market(3);
            Assert.Equal(190f, m.goodsSoftCapOverride);
            Assert.Equal(1 - 10f, m.supplyPurchaseLimit);
            Assert.Equal("Port capacity: 190 (base 150, +40 from missions, at most 300)", text.text);

            Economy.Award(3, 500);
            Assert.Equal(300f, m.goodsSoftCapOverride);
            Assert.Equal(150f, World.MarketData(3).bonus);
            Assert.Empty(EngineLoop.Errors);
        }

        [Theory]
        [InlineData(MissionCategory.Staple, false, true, 3)]
        [InlineData(MissionCategory.Staple, true, false, 6)]
        [InlineData(MissionCategory.Industrial, false, true, 1)]
        [InlineData(MissionCategory.Industrial, false, false, 3)]
        [InlineData(MissionCategory.Luxury, true, true, 6)]
        [InlineData(MissionCategory.None, true, true, 6)]
        [InlineData(MissionCategory.None, false, false, 1)]
        public void CapacityAwardByCategory(MissionCategory category, bool world, bool origin, int award)
        {
            Assert.Equal(award, Rules.CapacityAward(category, world, origin));
        }

        // The new game's first midnight makes demand events; a sale that lifts the port's
        // supply over the done line ends one, and the next midnight past its time expires another.
        [Fact]
        public void DemandEventsEndWhenCoveredOrExpired()
        {
            NewGameInEmptyMarkets();
            List<DemandEvent> events = Demand.Active.ToList();
            Assert.InRange(events.Count, 1, 5);
            foreach (DemandEvent d in events)
            {
                Assert.True(Supply.TryGet(d.demand, out SupplyRow row) && row.Production[d.good] <= 0);
                Assert.True(Supply.TryGet(d.producer, out SupplyRow made) && made.Production[d.good] > 0);
            }

            DemandEvent e = events[0];
            IslandMarket m = World.Market(e.demand);
            float done = Rules.DemandDone(Economy.Cap(e.demand));
            m.currentSupply[e.good] = done - 5;
            m.SellGood(e.good);
            Assert.Contains(Demand.Active, x => x.id == e.id);
            m.currentSupply[e.good] = done - 0.5f;
            m.SellGood(e.good);
            Assert.DoesNotContain(Demand.Active, x => x.id == e.id);
            Assert.Contains(PluginHost.Log, l => l.StartsWith("Info: Demand event " + e.id + " complete"));

            DemandEvent old = Demand.Active.First();
            Demand.Midnight(old.startDay + Rules.DemandExpiryDays);
            Assert.DoesNotContain(Demand.Active, x => x.id == old.id);
            Assert.Contains(PluginHost.Log, l => l.StartsWith("Info: Demand event " + old.id + " expired"));
            Assert.InRange(Demand.Active.Count(), 1, 5);
        }

        [Theory]
        [InlineData(0f, 0f, 50f, true)]      // a port that makes none, at zero
        [InlineData(0.5f, 0f, 50f, false)]   // a maker
        [InlineData(0f, 1f, 50f, false)]     // stock on hand
        [InlineData(0f, -50f, 50f, false)]   // already at the demand target
        public void DemandFitsOnlyShortNonMakers(float production, float supply, float cap, bool fits)
        {
            Assert.Equal(fits, Rules.DemandFits(production, supply, cap));
        }

        [Theory]
        [InlineData(-30f, 5, 50f, 16)]
        [InlineData(-9f, 0, 50f, 0)]
        [InlineData(-30f, 40, 50f, 0)]
        public void DemandNeedCountsToTheDoneLine(float supply, int inFlight, float cap, int need)
        {
            Assert.Equal(need, Rules.DemandNeed(supply, inFlight, cap));
        }
    }
}
