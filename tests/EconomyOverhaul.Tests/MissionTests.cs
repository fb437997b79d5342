using System;
using System.Collections.Generic;
using System.Linq;
using EconomyOverhaul;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    public class MissionTests : IDisposable
    {
        /// <summary>The world outlives each game: the reputation these tests raise goes back to a new game's.</summary>
        public void Dispose()
        {
            for (int account = 0; account < Content.RegionCount; account++) Reputations.Change(-Reputations.Points(account), account);
        }

        // Sand Port: region Al'Ankh, account and currency 0.
        const int PortIndex = 1, Account = 0;

        /// <summary>Sand Port's mission office, with the reputation whose reach takes in every other island
        /// (they lie kilometres apart here).</summary>
        static IslandMissionOffice Office()
        {
            var port = Port.ports[PortIndex];
            var office = port.GetComponent<IslandMissionOffice>();
            Reputations.Change(Reputations.Required(Account, 8) - Reputations.Points(Account), Account);
            Array.Clear(PlayerMissions.missions, 0, PlayerMissions.missions.Length);
            // What the port learnt of the other ports from the traders: they pay well for every good.
            var prices = Enumerable.Repeat(5000, port.GetComponent<IslandMarket>().currentSupply.Length).ToArray();
            foreach (var other in Port.ports.Where(p => p && p != port))
                Fleet.PutReport(World.MarketData(PortIndex).reports, new ReportState { port = other.portIndex, day = GameState.day, buy = prices, sell = prices, approved = true });
            return office;
        }

        [Fact]
        public void ClaimedOfficeStocksItsWarehouseWritesOffersAndPaysTheirDelivery()
        {
            PluginHost.NewGame();
            var office = Office();
            office.debugRunCycle = true;
            PluginHost.Frames(3);
            Assert.Contains(office.GetData(), g => g > 0);

            var offers = office.GenerateMissions(0, true);
            var mission = offers.First(m => m != null && !Missions.Postal(m));
            PlayerMissions.AcceptMission(mission);

            var record = World.State.missions.Single(s => s.slot == mission.missionIndex);
            Assert.Equal(mission.totalPrice, record.totalPrice);
            int currency = (int)mission.destinationPort.region;
            int gold = PlayerGold.currency[currency];
            Port.ports[PortIndex].SpawnGoods(mission);
            var goods = UnityEngine.Object.FindObjectsOfType<Good>().Where(g => g.GetAssignedMission() == mission).ToList();
            Assert.Equal(mission.goodCount, goods.Count);
            var destination = mission.destinationPort.GetComponent<IslandMarket>();
            int good = PrefabsDirectory.ItemToGoodIndex(record.prefab);
            float supply = destination.currentSupply[good];

            foreach (var g in goods) g.Deliver();

            Assert.Equal(gold + mission.totalPrice, PlayerGold.currency[currency], 1.0 * mission.goodCount);
            Assert.True(record.awarded);
            Assert.DoesNotContain(mission, PlayerMissions.missions);
            Assert.True(destination.currentSupply[good] >= supply + 0.5f * goods.Count - 0.01f);
            Assert.Empty(EngineLoop.Errors);
        }
    

        [Fact]
        public void ASaveWithoutTheModsEntrySellsItsWarehouseBackAndLoadsItAfresh()
        {
            PluginHost.NewGame();
            var office = Office();
            var market = office.GetComponent<IslandMarket>();
            int good = MoneyTests.FirstGood;
            office.LoadData(new[] { good, good, good });
            SaveLoadManager.instance.SaveGame(false);
            PluginHost.Frames(3);
            int[] saved = office.GetData();
            float supply = market.currentSupply[good];
            // The game's save as it was before the mod came: no entry of the mod's.
            World.Reset();
            GameState.modData.Remove(Plugin.Guid);
            SaveLoadManager.instance.SaveModData();

            SaveLoadManager.instance.LoadGame();

            Assert.Equal(supply + saved.Count(g => g == good), market.currentSupply[good]);
            Assert.NotSame(saved, office.GetData());
            Assert.Contains(office.GetData(), g => g > 0);
        }

        // After the traders have called in a new game, the local board offers missions within the region from level 0
        // (the player's book has none of their reports); the world board, those to other regions once the reach takes them in.
        [Fact]
        public void LocalOffersStayInTheRegionFromLevelZeroAndWorldOffersGoBeyond()
        {
            PluginHost.NewGame();
            var office = Port.ports[PortIndex].GetComponent<IslandMissionOffice>();
            // Three days at level 0: the traders call with the other ports' reports and the warehouse stocks up; then Sand
            // Port's market holds some stock of the staple it makes (its own making gives it that once the warehouse is full,
            // some four weeks into a new game).
            PluginHost.Frames(72, 60f);
            World.Market(PortIndex).currentSupply[1] = Economy.Cap(PortIndex) / 2;
            Mission[] Offers(int level, bool world)
            {
                Reputations.Change(Reputations.Required(Account, level) - Reputations.Points(Account), Account);
                Missions.Reset();
                return office.GenerateMissions(0, world).Where(m => m != null && !Missions.Postal(m)).ToArray();
            }
            var local = Offers(0, false);
            Assert.Empty(Offers(0, true));
            var world = Offers(2, true);
            Assert.True(local.Length > 0 && local.All(m => m.originPort.region == m.destinationPort.region));
            Assert.True(world.Length > 0 && world.All(m => m.originPort.region != m.destinationPort.region));
        }

        /// <summary>The offers of the board's page the book shows.</summary>
        static List<Mission> Shown() => ((Mission[])AccessTools.Field(typeof(Port), "missions").GetValue(Port.ports[PortIndex])).Where(m => m != null).ToList();

        [Fact]
        public void BoardOpensWithFullSortAndRegionDropdownsAndSortsByGold()
        {
            PluginHost.NewGame();
            Office();
            var dude = Port.ports[PortIndex].GetComponentInChildren<PortDude>();

            MissionListUI.instance.EnablePortMissionUI(dude);

            var board = BoardUI.Instance;
            // The screen leaves room beside the list for plates of their full share of its row.
            var pages = board.SortDrop.head.transform.parent;
            Bounds Plate(Transform button) => BookUI.InFrameBounds(button.Find("bg+trigger").GetComponent<MeshRenderer>(), pages);
            Bounds row = Plate(pages.Find("mission button (back)")), sort = Plate(board.SortDrop.head.transform);
            Assert.Equal(BoardUI.Width * row.size.x, sort.size.x, 3);
            Assert.True(sort.min.x > row.max.x, "the dropdowns lie over the list");
            Assert.Equal("Sort: Gold per mile", board.SortDrop.headText.text);
            Assert.Equal("Region: All regions", board.RegionDrop.headText.text);
            // The world board's first page, as its tab shows it (every island of another region lies over 140 away).
            MissionListUI.instance.GetComponentsInChildren<GPButtonMissionListWorld>().Single(t => t.transform.parent.name == "mission button (world)").OnActivate();
            var perMile = Shown().Select(m => m.totalPrice).ToList();
            Assert.NotEqual(perMile.OrderByDescending(p => p), perMile);
            try
            {
                board.Click(true, (int)Rules.BoardSort.Gold);
                Assert.Equal(Rules.BoardSort.Gold, Board.Sort);
                Assert.Equal("Sort: Gold reward", board.SortDrop.headText.text);
                // The pick remade the page the book shows.
                var shown = Shown();
                Assert.NotEmpty(shown);
                Assert.Equal(shown.OrderByDescending(m => m.totalPrice).Select(m => m.totalPrice), shown.Select(m => m.totalPrice));
            }
            finally { board.Click(true, (int)Rules.BoardSort.PerMile); }
            Assert.Empty(EngineLoop.Errors);
        }

        // The book's next and previous plates turn the pages of offers the mod serves the board, five a page.
        [Fact]
        public void TheBooksNextAndPreviousPlatesTurnTheBoardsPages()
        {
            PluginHost.NewGame();
            Office().LoadData(new[] { 1, 1, 1, 2, 2, 2 });
            MissionListUI.instance.EnablePortMissionUI(Port.ports[PortIndex].GetDude());
            void Press(string plate) => MissionListUI.instance.GetComponentsInChildren<GoPointerButton>().Single(b => b.transform.parent.name == "mission button (" + plate + ")").OnActivate();
            Press("world");
            var first = Shown();
            Press("next");
            var second = Shown();
            Assert.NotEmpty(second);
            Assert.Empty(first.Intersect(second));
            Press("previous");
            Assert.Equal(first, Shown());
        }

        /// <summary>The mission book's details page.</summary>
        internal static MissionDetailsUI DetailsPage() => MissionListUI.instance.GetComponentInChildren<MissionDetailsUI>(true);

        [Fact]
        public void MissionPageShowsCategoryFragileCapacityAndTheIntactNote()
        {
            PluginHost.NewGame();
            var office = Office();
            // A warehouse of luxury goods, which every fragile roll takes (goods.csv).
            Missions.Reset();
            office.LoadData(new[] { 4, 4, 4 });
            var mission = office.GenerateMissions(0, true).First(m => m != null && !Missions.Postal(m));
            var page = DetailsPage();

            page.InsertMissionData(mission);

            var texts = page.GetComponentsInChildren<TextMesh>(true);
            string Named(string name) => texts.Single(t => t.name == "EconomyOverhaul " + name).text;
            Assert.Equal("Luxury (FRAGILE)", Named("category"));
            Assert.Matches(@"^\+\d+ at origin$", Named("capacity origin"));
            Assert.Matches(@"^\+\d+ at destination$", Named("capacity destination"));
            Assert.Equal(mission.GetDeliveryRep() * mission.goodCount + " reputation", Named("reputation"));
            Missions.Info(mission, out _, out var modifiers);
            Assert.Equal((modifiers & MissionModifier.Pristine) != 0 ? "Only get increased reward\nwhen fully dry" : "Only get increased reward\nwhen intact", Named("note"));
            Assert.Empty(EngineLoop.Errors);
        }
    

        [Theory]
        [InlineData(0, 2)]
        [InlineData(1, 3)]
        public void AcceptingIsHeldToTheMissionsTheOriginsLevelAllows(int level, int allowed)
        {
            PluginHost.NewGame();
            Office();
            Reputations.Change(Reputations.Required(Account, level) - Reputations.Points(Account), Account);
            var crate = PrefabsDirectory.instance.GetGood(1).gameObject;
            var taken = Enumerable.Range(0, 5).Select(i => new Mission(Port.ports[PortIndex], Port.ports[2 + i % 3], crate, 1, 100, 1f, 0, GameState.day + 5)).ToList();

            foreach (var m in taken) PlayerMissions.AcceptMission(m);

            Assert.Equal(allowed, PlayerMissions.GetMissionCount());
            Assert.All(taken.Skip(allowed), m => Assert.Equal(-1, m.missionIndex));
            Array.Clear(PlayerMissions.missions, 0, PlayerMissions.missions.Length);
        }

        [Fact]
        public void PostalExpansionsMissionListTakesTheBoardsOrder()
        {
            PluginHost.NewGame();
            var crate = PrefabsDirectory.instance.GetGood(1).gameObject;
            PostalExpansion.PostalMissionUi.Offered.Clear();
            foreach (int price in new[] { 100, 300, 200 })
                PostalExpansion.PostalMissionUi.Offered.Add(new Mission(Port.ports[PortIndex], Port.ports[2], crate, 1, price, 1f, 0, GameState.day + 5));

            var shown = new PostalExpansion.PostalMissionUi().GetAvailableMissions();

            Assert.Equal(new[] { 300, 200, 100 }, shown.Select(m => m.totalPrice));
        }
    }
}
