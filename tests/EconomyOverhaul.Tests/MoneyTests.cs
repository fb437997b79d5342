using System;
using System.Collections.Generic;
using System.Linq;
using EconomyOverhaul;
using HarmonyLib;
using NANDCommand.Commands;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>Reputation accounts, the setlevel command, the exchange booth and shop prices.</summary>
    public class MoneyTests : IDisposable
    {
        readonly int[] reputation = (int[])PlayerReputation.GetSaveData().Clone();

        /// <summary>The booth is closed, Shift let go and the game's reputation as it was after each test.</summary>
        public void Dispose()
        {
            Input.SetKey(KeyCode.LeftShift, false);
            if (CurrencyExchangeUI.instance) CurrencyExchangeUI.instance.CloseUI();
            reputation.CopyTo(PlayerReputation.GetSaveData(), 0);
        }

        const int Hub = 0, SandPort = 1, GreenPort = 2, Gold = 3;

        internal static int FirstGood => StandInWorld.Table("goods.csv").Select(r => int.Parse(r[0])).First();

        /// <summary>The game's notice box, cleared; returns its text.</summary>
        internal static TextMesh Notices()
        {
            var shown = Traverse.Create(NotificationUi.instance).Field("text").GetValue<TextMesh>();
            shown.text = "";
            return shown;
        }

        static Mission NewMission(int from, int to, int count)
            => new Mission(Port.ports[from], Port.ports[to], PrefabsDirectory.instance.GetGood(FirstGood).gameObject, count, 100 * count, 1, 0, GameState.day + 10);

        static void NativeReputation(int region, int points) => PlayerReputation.GetSaveData()[region] = points;

        // A delivery's reward goes to the destination's account once, not to the game's regions.
        [Fact]
        public void DeliveryRewardGoesOnceToTheDestinationsAccount()
        {
            PluginHost.NewGame();
            int[] native = (int[])PlayerReputation.GetSaveData().Clone();
            var mission = NewMission(SandPort, Hub, 3);
            int each = mission.GetDeliveryRep();
            for (int i = 0; i < 3; i++) mission.DeliverGood();
            Assert.Equal(Reputations.Chronos, Reputations.Account(Port.ports[Hub]));
            Assert.Equal(3 * each, World.State.chronosReputation);
            Assert.Equal(native, PlayerReputation.GetSaveData());
        }

        // An abandoned mission costs the account of the port that gave it, and Chronos stays at 0 or more.
        [Theory]
        [InlineData(500)]
        [InlineData(0)]
        public void AbandonedMissionCostsTheOriginsAccount(int before)
        {
            PluginHost.NewGame();
            World.State.chronosReputation = before;
            var mission = NewMission(Hub, SandPort, 4);
            mission.DeliverGood();
            int[] native = (int[])PlayerReputation.GetSaveData().Clone();
            int after = World.State.chronosReputation;
            mission.EndMission();
            Assert.Equal(Math.Max(0, after - 3 * mission.GetDeliveryRep()), World.State.chronosReputation);
            Assert.Equal(native, PlayerReputation.GetSaveData());
        }

        // The origin's level sets how many missions may be held: min(5, level + 2).
        [Theory]
        [InlineData(0, 2)]
        [InlineData(2, 4)]
        [InlineData(10, 5)]
        public void MissionCountFollowsTheOriginsLevel(int level, int allowed)
        {
            PluginHost.NewGame();
            PlayerMissions.missions = new Mission[8];
            World.State.chronosReputation = Reputations.Required(Reputations.Chronos, level);
            try
            {
                for (int i = 0; i < 6; i++) PlayerMissions.AcceptMission(NewMission(Hub, SandPort, 1));
                Assert.Equal(allowed, PlayerMissions.missions.Count(m => m != null));
            }
            finally { PlayerMissions.missions = new Mission[5]; }
        }

        // The mission page's "log full" warning uses the origin account's limit, not the game's region table.
        [Theory]
        [InlineData(0, true)]
        [InlineData(3, false)]
        public void MissionPageWarnsAtTheAccountsLimit(int level, bool full)
        {
            PluginHost.NewGame();
            World.State.chronosReputation = Reputations.Required(Reputations.Chronos, level);
            PlayerMissions.missions = new Mission[8];
            try
            {
                PlayerMissions.missions[0] = NewMission(SandPort, Hub, 1);
                PlayerMissions.missions[1] = NewMission(SandPort, Hub, 1);
                var page = MissionTests.DetailsPage();
                Traverse.Create(page).Field("currentMission").SetValue(NewMission(Hub, SandPort, 1));
                page.UpdateTexts();
                Assert.Equal(full, Traverse.Create(page).Field("due").GetValue<TextMesh>().text == "mission log full");
            }
            finally { PlayerMissions.missions = new Mission[5]; }
        }

        // A shop's reputation discount reads the port's account (Chronos at the hub), not the game's region.
        [Theory]
        [InlineData(Hub, 10)]
        [InlineData(SandPort, 20)]
        public void RetailDiscountFollowsThePortsAccount(int port, int price)
        {
            PluginHost.NewGame();
            World.State.chronosReputation = 500;
            NativeReputation(0, 0);
            var (shop, _, _) = Shop(port, FirstGood);
            shop.reputationDiscount = 0.001f;
            var table = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[67]).GetComponent<ShipItem>();
            Assert.Equal(price, shop.GetPrice(table));
        }

        // setlevel 3 N sets Chronos to the start of level N, with a notice, and the command itself stays out.
        [Fact]
        public void SetLevelThreeSetsChronosToTheStartOfTheLevel()
        {
            PluginHost.NewGame();
            var notice = Notices();
            SetLevelCommand.Runs.Clear();
            var command = new SetLevelCommand();
            command.OnRun(new List<string> { "3", "6" });
            Assert.Equal(250, World.State.chronosReputation);
            Assert.Equal(6, Reputations.Level(Reputations.Chronos));
            Assert.Contains("Set Chronos to level 6", notice.text);
            Assert.Empty(SetLevelCommand.Runs);
            Assert.Equal("<region (0-2 native, 3 Chronos)> <level (0-10)>", command.Usage);
        }

        // Other regions go to the command; a bad Chronos level gets the usage and changes nothing.
        [Theory]
        [InlineData(new[] { "1", "6" }, true, null)]
        [InlineData(new[] { "3", "11" }, false, "Usage: setlevel 3")]
        [InlineData(new[] { "3" }, false, "Usage: setlevel 3")]
        public void SetLevelPassesOtherRegionsToTheCommand(string[] args, bool ranCommand, string shown)
        {
            PluginHost.NewGame();
            var notice = Notices();
            SetLevelCommand.Runs.Clear();
            new SetLevelCommand().OnRun(args.ToList());
            Assert.Equal(ranCommand, SetLevelCommand.Runs.Count == 1);
            Assert.Equal(0, World.State.chronosReputation);
            if (shown != null) Assert.Contains(shown, notice.text);
        }

        /// <summary>The money chest on the port clerk's desk, which opens the booth.</summary>
        internal static CurrencyExchangeUIButton Chest(int port) => Port.ports[port].GetDude().GetComponentInChildren<CurrencyExchangeUIButton>();

        static void Wallet(params int[] coins)
        {
            for (int i = 0; i < PlayerGold.currency.Length; i++) PlayerGold.currency[i] = i < coins.Length ? coins[i] : 0;
        }

        // The booth asked for 100 gold takes 100 crowns at even rates and pays 100 less its 5% fee.
        [Fact]
        public void BoothExchangesAtTheRatesLessItsFee()
        {
            PluginHost.NewGame();
            Wallet(1000);
            Chest(SandPort).OnActivate();
            var ui = CurrencyExchangeUI.instance;
            ui.ChangeBuyAmount(100);
            ui.ConfirmExchange();
            Assert.Equal(900, PlayerGold.currency[0]);
            Assert.Equal(95, PlayerGold.currency[Gold]);
            // 10 given: the 9 received and the fee shown make the 10.
            ui.ChangeSellAmount(10);
            Assert.Matches(@"\nReceive 9 .*\nFee 1$", ui.transform.Find("text price info").GetComponent<TextMesh>().text);
        }

        // At Green Port the booth opens on giving shells, the coin of the island the player is at.
        [Fact]
        public void BoothOpensOnGivingTheIslandsCoin()
        {
            PluginHost.NewGame();
            var chest = Chest(GreenPort).transform.position;
            PluginHost.Look(chest + new Vector3(0, 1.7f, -1), chest);
            PluginHost.Frames(1);
            Chest(GreenPort).OnActivate();
            Assert.Equal((int)Currency.Shells, CurrencyExchangeUI.instance.sellCurrency);
        }

        // The booth's currency tiles choose what is given and what is received: 100 shells for marks.
        [Fact]
        public void BoothTilesChooseTheCurrencies()
        {
            PluginHost.NewGame();
            Wallet(0, 1000);
            Chest(SandPort).OnActivate();
            var ui = CurrencyExchangeUI.instance;
            ui.transform.Find("button give currency (1)").GetComponent<CurrencyExchangeUIButton>().OnActivate();
            ui.transform.Find("button take currency (2)").GetComponent<CurrencyExchangeUIButton>().OnActivate();
            ui.ChangeSellAmount(100);
            ui.ConfirmExchange();
            Assert.Equal(new[] { 0, 900, 95 }, PlayerGold.currency.Take(3));
        }

        // The fee falls with the booth account's level (5% at 0, 1% at 10), and the Chronos booth charges half.
        [Theory]
        [InlineData(SandPort, 0, 95)]
        [InlineData(SandPort, 10, 99)]
        [InlineData(Hub, 0, 97)]
        [InlineData(Hub, 10, 99)]
        public void BoothFeeFollowsTheAccountsLevel(int port, int level, int received)
        {
            PluginHost.NewGame();
            int account = Reputations.Account(Port.ports[port]);
            if (account == Reputations.Chronos) World.State.chronosReputation = Reputations.Required(account, level);
            else NativeReputation(account, Reputations.Required(account, level));
            Wallet(1000);
            Chest(port).OnActivate();
            CurrencyExchangeUI.instance.ChangeBuyAmount(100);
            CurrencyExchangeUI.instance.ConfirmExchange();
            Assert.Equal(received, PlayerGold.currency[Gold]);
        }

        // Days of trading float the rates and the booth's table shows five days of three coins.
        [Fact]
        public void RateTableShowsFiveDaysOfFloatingRates()
        {
            PluginHost.NewGame();
            var ui = CurrencyExchangeUI.instance;
            int day = GameState.day;
            try
            {
                ui.OpenUI();
                GameState.day = day + 5;
                ui.OpenUI();
                var cells = Traverse.Create(FxRateTable.For(ui)).Field("cells").GetValue<TextMesh[,]>();
                var ups = Traverse.Create(FxRateTable.For(ui)).Field("ups").GetValue<GameObject[,]>();
                var downs = Traverse.Create(FxRateTable.For(ui)).Field("downs").GetValue<GameObject[,]>();
                Assert.Equal(new[] { 5, 3 }, new[] { cells.GetLength(0), cells.GetLength(1) });
                foreach (TextMesh cell in cells) Assert.True(double.TryParse(cell.text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _), cell.text);
                Assert.NotEqual(cells[0, 0].text, cells[4, 0].text);
                for (int column = 0; column < 3; column++)
                    Assert.True(ups[0, column].activeSelf || downs[0, column].activeSelf);
            }
            finally { GameState.day = day; }
        }

        // Shift over an amount button multiplies its step by 1000; without Shift or off the button it is the plain step.
        [Theory]
        [InlineData(true, true, 100000)]
        [InlineData(false, true, 100)]
        [InlineData(true, false, 100)]
        public void ShiftOverAnAmountButtonMultipliesItBy1000(bool shift, bool over, int requested)
        {
            PluginHost.NewGame();
            var ui = CurrencyExchangeUI.instance;
            ui.OpenUI();
            var plus = ui.transform.Find("button changeBuyAmount 100").GetComponent<CurrencyExchangeUIButton>();
            plus.SetLookedAt(over);
            Input.SetKey(KeyCode.LeftShift, shift);
            try { plus.OnActivate(); }
            finally { Input.SetKey(KeyCode.LeftShift, false); }
            Assert.Equal(requested, FxBooth.For(ui).requested);
        }

        /// <summary>The shop of the port's island, with a crate of a good for sale.</summary>
        internal static (Shopkeeper shop, ShopArea area, ShipItem item) Shop(int port, int good)
        {
            var area = UnityEngine.Object.FindObjectsOfType<ShopArea>().Single(a => a.name == "shop area" && a.GetComponentInParent<IslandSceneryScene>().parentIslandIndex == port);
            var shop = area.GetShopkeeper();
            var item = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.GetGood(good).gameObject).GetComponent<ShipItem>();
            area.itemsForSale.Add(item);
            return (shop, area, item);
        }

        // The shop prices a good in the island's coins at the floating rate and sells it for that.
        [Fact]
        public void ShopSellsInTheIslandsCurrencyAtTheFloatingRate()
        {
            PluginHost.NewGame();
            int good = FirstGood;
            var market = Port.ports[SandPort].GetComponent<IslandMarket>();
            market.currentSupply[good] = 50;
            var (shop, area, item) = Shop(SandPort, good);
            int even = shop.GetLocalPrice(item);
            Fx.State.smooth[Fx.Currency(market)] *= 2;
            int price = shop.GetLocalPrice(item);
            Assert.Equal(2 * even, price);
            Assert.Equal(price + " " + PlayerGold.GetCurrencyName(Fx.Currency(market)), shop.GetLocalPriceString(item));
            Wallet(1000);
            shop.TryToSellItem(item);
            Assert.True(item.sold);
            Assert.DoesNotContain(item, area.itemsForSale);
            Assert.Equal(1000 - price, PlayerGold.currency[Fx.Currency(market)]);
            Assert.Equal(49, market.currentSupply[good]);
        }

        // A canvas pack sells back for no more than a new one costs.
        [Fact]
        public void ACanvasPackSellsBackForNoMoreThanANewOne()
        {
            PluginHost.NewGame();
            var (shop, _, _) = Shop(SandPort, FirstGood);
            var pack = Tarps.SpawnPack(new Vector3(800, 0, 800), Rules.TarpFullHealth);
            int back = shop.GetLocalPrice(pack);
            pack.sold = false;
            Assert.InRange(back, 1, shop.GetLocalPrice(pack));
        }

        // The shop menu's button holds the island price frame after frame: a hammer sold back at Green Port reads
        // "Sell (N)" throughout, and the shop pays N.
        [Fact]
        public void ShopButtonHoldsTheIslandPrice()
        {
            PluginHost.NewGame();
            var (shop, _, _) = Shop(GreenPort, FirstGood);
            // The Shells have fallen a tenth since the start.
            Fx.State.smooth[1] *= 0.9;
            var hammer = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[2]).GetComponent<ShipItem>();
            hammer.sold = true;
            int price = shop.GetLocalPrice(hammer);
            BuyItemUI.instance.ActivateUI(hammer, shop, true);
            for (int i = 0; i < 10; i++)
            {
                PluginHost.Frames(1);
                Assert.Equal("Sell (" + price + ")", BuyItemUI.instance.buttonText.text);
            }
            Wallet();
            shop.TryToBuyItem(hammer);
            Assert.Equal(price, PlayerGold.currency[1]);
        }

        // A crate the player sells is priced by its recorded condition: whole from 90, else 0.1 plus its share.
        [Theory]
        [InlineData(100, 50)]
        [InlineData(90, 50)]
        [InlineData(50, 30)]
        public void ShopPaysForACrateByItsCondition(int health, int price)
        {
            PluginHost.NewGame();
            int good = FirstGood;
            Port.ports[SandPort].GetComponent<IslandMarket>().currentSupply[good] = 50;
            var (shop, _, item) = Shop(SandPort, good);
            item.sold = true;
            var prefab = item.GetComponent<SaveablePrefab>();
            prefab.RegisterToSave();
            var record = new CargoState { id = prefab.instanceId, good = good, health = health };
            World.State.cargo.Add(record);
            World.Cargo[record.id] = record;
            Assert.Equal(price, shop.GetLocalPrice(item));
        }

        // The player sells a bought crate back for the shop's price, but not while it holds items.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShopBuysBackACrateOnlyWhenEmpty(bool holdsItems)
        {
            PluginHost.NewGame();
            var notice = Notices();
            int good = FirstGood;
            var market = Port.ports[SandPort].GetComponent<IslandMarket>();
            market.currentSupply[good] = 50;
            var (shop, _, item) = Shop(SandPort, good);
            item.sold = true;
            if (holdsItems) item.GetComponent<CrateInventory>().containedItems.Add(UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[67]).GetComponent<ShipItem>());
            int price = shop.GetLocalPrice(item);
            Wallet(0);
            shop.TryToBuyItem(item);
            Assert.Equal(holdsItems ? 0 : price, PlayerGold.currency[Fx.Currency(market)]);
            Assert.Equal(holdsItems ? 50 : 51, market.currentSupply[good]);
            if (holdsItems) Assert.Equal("Cannot sell with items inside", notice.text);
            PluginHost.Frames(1);
            Assert.Equal(holdsItems, (bool)item);
        }
    }
}
