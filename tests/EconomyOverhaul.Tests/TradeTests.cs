using System;
using System.Collections.Generic;
using System.Linq;
using EconomyOverhaul;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>The trade book's batches, placing bought cargo and the detailed receipts.</summary>
    public class TradeTests : IDisposable
    {
        readonly Currency wallet = EconomyUI.instance ? Traverse.Create(EconomyUI.instance).Field("currentPlayerCurrency").GetValue<Currency>() : 0;

        /// <summary>The book is closed on the wallet it had and the keys let go after each test, as a player leaves them.</summary>
        public void Dispose()
        {
            Input.SetKey(KeyCode.LeftShift, false);
            Input.SetKey(KeyCode.RightControl, false);
            if (!EconomyUI.instance) return;
            EconomyUI.instance.CloseUI();
            Traverse.Create(EconomyUI.instance).Field("currentPlayerCurrency").SetValue(wallet);
        }

        const int SandPort = 1, GreenPort = 2, StonePort = 4;
        static int Good => MoneyTests.FirstGood;

        /// <summary>The port's market, its warehouse area (the world's) size metres square (the world's are 8).</summary>
        static IslandMarket Warehouse(int port, float size = 8)
        {
            var market = Port.ports[port].GetComponent<IslandMarket>();
            var box = market.GetWarehouseArea().GetComponent<BoxCollider>();
            box.size = new Vector3(size, box.size.y, size);
            return market;
        }

        /// <summary>The trade book's row of a good.</summary>
        internal static EconomyUIButton Row(int good) => Traverse.Create(EconomyUI.instance).Field("goodsListButtons").GetValue<EconomyUIButton[]>()[good];

        static TradeReceiptsUI ReceiptBook() => UnityEngine.Object.FindObjectOfType<TradeReceiptsUI>();

        static string Text(TradeReceiptsUI ui, string field) => Traverse.Create(ui).Field(field).GetValue<TextMesh>().text;

        /// <summary>Opens the trade book at the market on the good, with the pointer on its Buy and Sell buttons; the
        /// player holds coins of the market's region only.</summary>
        static EconomyUI OpenBook(IslandMarket market, float supply, int coins)
        {
            market.currentSupply[Good] = supply;
            for (int i = 0; i < PlayerGold.currency.Length; i++) PlayerGold.currency[i] = 0;
            PlayerGold.currency[(int)market.GetPort().region] = coins;
            var ui = EconomyUI.instance;
            ui.OpenUI(market);
            Row(Good).OnActivate();
            Traverse.Create(ui).Field("buyButton").GetValue<EconomyUIButton>().SetLookedAt(true);
            Traverse.Create(ui).Field("sellButton").GetValue<EconomyUIButton>().SetLookedAt(true);
            return ui;
        }

        /// <summary>Clicks a trade-book button with Shift held (a batch of 10).</summary>
        static void WithShift(Action click)
        {
            Input.SetKey(KeyCode.LeftShift, true);
            try { click(); }
            finally { Input.SetKey(KeyCode.LeftShift, false); }
        }

        static ShipItemCrate[] Bought() => UnityEngine.Object.FindObjectsOfType<ShipItemCrate>().Where(c => c.sold).ToArray();

        static void ClearBought()
        {
            foreach (var crate in Bought()) UnityEngine.Object.DestroyImmediate(crate.gameObject);
        }

        // Shift over Buy buys 10 crates, set down inside the warehouse area; Shift over Sell sells them back.
        [Fact]
        public void BookBuysAndSellsABatchFromTheWarehouse()
        {
            PluginHost.NewGame();
            ClearBought();
            var market = Warehouse(SandPort);
            var ui = OpenBook(market, 200, 100000);
            var notice = MoneyTests.Notices();
            WithShift(ui.BuyGood);
            var crates = Bought();
            Assert.True(10 == crates.Length, notice.text + " | " + BulkTrade.Quote(ui, TradeAction.Buy, 10).Error + " | " + string.Join("\n", PluginHost.Log.Where(l => !l.StartsWith("Info"))));
            Assert.Equal(190, market.currentSupply[Good]);
            int spent = 100000 - PlayerGold.currency[0];
            Assert.True(spent > 0);
            var area = market.GetWarehouseArea().GetComponent<BoxCollider>().bounds;
            foreach (var crate in crates) Assert.True(area.Contains(crate.transform.position), crate.transform.position.ToString());
            Assert.Equal(10, crates.Select(c => c.transform.position).Distinct().Count());

            WithShift(ui.SellGood);
            Assert.Equal(200, market.currentSupply[Good]);
            Assert.True(PlayerGold.currency[0] > 100000 - spent);
            PluginHost.Frames(1);
            Assert.Empty(Bought());
            Assert.Empty(EngineLoop.Errors);
        }

        // The book sells a crate in the warehouse, and not one lying 2 km from the market.
        [Fact]
        public void FarCrateIsNotSold()
        {
            PluginHost.NewGame();
            ClearBought();
            var market = Warehouse(SandPort);
            var ui = OpenBook(market, 200, 100000);
            ui.BuyGood();
            ui.BuyGood();
            var far = Bought()[0];
            far.transform.position += new Vector3(2000, 0, 0);
            var shown = MoneyTests.Notices();
            ui.SellGood();
            PluginHost.Frames(1);
            ui.SellGood();
            Assert.Equal("No cargo to sell", shown.text);
            Assert.Equal(199, market.currentSupply[Good]);
            PluginHost.Frames(1);
            Assert.Equal(far, Bought().Single());
        }

        // Away from the hub the book trades in the island's coin: at Green Port Shells pay, not Crowns.
        [Fact]
        public void BookTradesInTheIslandsCoin()
        {
            PluginHost.NewGame();
            ClearBought();
            var ui = OpenBook(Warehouse(GreenPort), 200, 100000);
            PlayerGold.currency[0] = 100000;
            ui.BuyGood();
            Assert.Equal(100000, PlayerGold.currency[0]);
            Assert.True(PlayerGold.currency[1] < 100000);
            ClearBought();
        }

        // The batch is what the held keys ask for, and only while the pointer is on the button.
        [Theory]
        [InlineData(false, false, true, 1)]
        [InlineData(true, false, true, 10)]
        [InlineData(false, true, true, 100)]
        [InlineData(true, true, true, 1000)]
        [InlineData(true, true, false, 1)]
        public void BatchSizeComesFromTheHeldKeys(bool shift, bool ctrl, bool over, int count)
        {
            var button = new GameObject("button").AddComponent<EconomyUIButton>();
            button.SetLookedAt(over);
            Input.SetKey(KeyCode.LeftShift, shift);
            Input.SetKey(KeyCode.RightControl, ctrl);
            try { Assert.Equal(count, BulkTrade.Quantity(button)); }
            finally
            {
                Input.SetKey(KeyCode.LeftShift, false);
                Input.SetKey(KeyCode.RightControl, false);
                UnityEngine.Object.DestroyImmediate(button.gameObject);
            }
        }

        // A batch the wallet or the stock can't cover is refused whole: nothing paid, made or taken.
        [Theory]
        [InlineData(500, 200, "Not enough money")]
        [InlineData(100000, 3, "Only 3 for sale")]
        public void BatchThatCantBeCoveredIsRefused(int crowns, int forSale, string notice)
        {
            PluginHost.NewGame();
            ClearBought();
            var shown = MoneyTests.Notices();
            var market = Warehouse(SandPort);
            float supply = market.supplyPurchaseLimit - 1 + forSale;
            var ui = OpenBook(market, supply, crowns);
            WithShift(ui.BuyGood);
            Assert.Contains(notice, shown.text);
            Assert.Equal(crowns, PlayerGold.currency[0]);
            Assert.Equal(supply, market.currentSupply[Good]);
            PluginHost.Frames(1);
            Assert.Empty(Bought());
        }

        // The pills preview the held batch, and a wallet in another coin than the port's notes the FX fees.
        [Theory]
        [InlineData(0, "")]
        [InlineData(1, "FX fees included")]
        public void BookLabelsShowTheBatchAndTheFxNote(int wallet, string note)
        {
            PluginHost.NewGame();
            var ui = OpenBook(Warehouse(SandPort), 200, 0);
            Traverse.Create(ui).Field("currentPlayerCurrency").SetValue((Currency)wallet);
            Input.SetKey(KeyCode.LeftShift, true);
            try { PluginHost.Frames(2); }
            finally { Input.SetKey(KeyCode.LeftShift, false); }
            string Label(string button) => Traverse.Create(Traverse.Create(ui).Field(button).GetValue<EconomyUIButton>()).Field("text").GetValue<TextMesh>().text;
            Assert.Equal("Buy x10", Label("buyButton"));
            Assert.Equal("Sell x10", Label("sellButton"));
            Assert.Equal(note, Traverse.Create(ui).Field("textConversionInfo").GetValue<TextMesh>().text);
        }

        /// <summary>
        /// The port's cargo transport (its island's, here of the port's number), hired with a click on
        /// its cart man, the player beside him. Carrying costs 2 a unit of mass.
        /// </summary>
        static CargoCarrier HireCart(int port)
        {
            var dude = UnityEngine.Object.FindObjectsOfType<CargoTransportDude>().First(d => d.carrierIndex == port);
            Refs.charController.transform.position = dude.transform.position;
            dude.OnActivate();
            return CargoCarrier.carriers[port];
        }

        /// <summary>
        /// Runs test with the book open on 100000 crowns at Sand Port, its cart hired and the cart box
        /// ticked; empties the cart after.
        /// </summary>
        static void WithCart(Action<IslandMarket, EconomyUI, CargoCarrier> test)
        {
            PluginHost.NewGame();
            ClearBought();
            var carrier = HireCart(SandPort);
            try
            {
                var market = Warehouse(SandPort);
                var ui = OpenBook(market, 200, 100000);
                var bulk = ui.GetComponent<BulkTradeUI>();
                Traverse.Create(bulk).Field("cart").GetValue<LoanAction>().OnActivate();
                Assert.True(bulk.CartSelected);
                test(market, ui, carrier);
            }
            finally
            {
                carrier.cargo.Clear();
                CargoStorageUI.instance.CloseUI();
                EconomyUI.instance.CloseUI();
            }
        }

        // With the cart box ticked, a bought batch rides in the hired cart at 10x the transport fee (20 a crate of 10), and sells from it at 20x.
        [Fact]
        public void CartCarriesTheBatchAtTenTimesTheFeeAndSellsItAtTwenty()
        {
            WithCart((market, ui, carrier) =>
            {
                TradeBatch quote = BulkTrade.Quote(ui, TradeAction.Buy, 10);
                Assert.Equal(10 * 20 * 10, quote.CartFee);
                WithShift(ui.BuyGood);
                Assert.Equal(10, carrier.cargo.Count);
                Assert.Equal(100000 - quote.Total - quote.CartFee, PlayerGold.currency[0]);

                market.currentSupply[Good] = 100;
                int before = PlayerGold.currency[0];
                quote = BulkTrade.Quote(ui, TradeAction.Sell, 10);
                Assert.Equal(10 * 20 * 20, quote.CartCharge);
                WithShift(ui.SellGood);
                Assert.Empty(carrier.cargo);
                Assert.Equal(before + quote.Payout - quote.CartCharge, PlayerGold.currency[0]);
                Assert.Equal(110, market.currentSupply[Good]);
            });
        }

        // The crates riding in the hired cart are the cart's: without it there is no cargo to sell.
        [Fact]
        public void CratesInTheCartAreNoWarehouseCargo()
        {
            WithCart((market, ui, carrier) =>
            {
                ui.BuyGood();
                PluginHost.Frames(1);
                Traverse.Create(ui.GetComponent<BulkTradeUI>()).Field("cart").GetValue<LoanAction>().OnActivate();
                Assert.Equal("No cargo to sell", BulkTrade.Quote(ui, TradeAction.Sell, 1).Error);
            });
        }

        // A sale from the cart is refused when the wallet can't pay the cart upfront, though the cart is paid in the sale's coin.
        [Fact]
        public void CartSaleIsRefusedWithoutTheCartsCash()
        {
            WithCart((market, ui, carrier) =>
            {
                ui.BuyGood();
                PlayerGold.currency[0] = 0;
                var shown = MoneyTests.Notices();
                ui.SellGood();
                Assert.Equal("Not enough money for the cart", shown.text);
                Assert.Single(carrier.cargo);
                Assert.Equal(0, PlayerGold.currency[0]);
            });
        }

        // The hovered pill's hover text is the breakdown of the batch it would trade.
        [Fact]
        public void PillShowsTheBreakdownOfItsBatch()
        {
            PluginHost.NewGame();
            var ui = OpenBook(Warehouse(SandPort), 200, 0);
            WithShift(() => PluginHost.Frames(2));
            var buy = Traverse.Create(ui).Field("buyButton").GetValue<EconomyUIButton>();
            Assert.StartsWith("Cargo cost: ", buy.description);
            Assert.Equal(BulkTrade.Quote(ui, TradeAction.Buy, 10).Breakdown(), buy.description);
        }

        // Dizzy's own sale prefix, which its plug-in applies, is taken off while the mod sells for the book, and put back when the mod stops.
        [Fact]
        public void DizzysSalePrefixIsSuspendedAndRestored()
        {
            PluginHost.NewGame();
            Dizzy.Fixes.EconomyUiSellGoodPatch.Calls = 0;
            OpenBook(Warehouse(SandPort), 200, 0).SellGood();
            Assert.Equal(0, Dizzy.Fixes.EconomyUiSellGoodPatch.Calls);
            TradeSaleCompatibility.Restore();
            try
            {
                EconomyUI.instance.SellGood();
                Assert.Equal(1, Dizzy.Fixes.EconomyUiSellGoodPatch.Calls);
            }
            finally { TradeSaleCompatibility.Install(new Harmony(Plugin.Guid)); }
        }

        // Virtual Crew's pay counts each crate the book sells once, at the book's price: its own record of the sale is cleared.
        [Fact]
        public void VirtualCrewsPayCountsEachCrateTheBookSellsOnceAtItsPrice()
        {
            PluginHost.NewGame();
            ClearBought();
            var ui = OpenBook(Warehouse(SandPort), 200, 100000);
            WithShift(ui.BuyGood);
            var records = SailwindVirtualCrew.VirtualCrewManager.Instance.CargoRecords;
            records.Clear();
            var sale = BulkTrade.Quote(ui, TradeAction.Sell, 10);
            WithShift(ui.SellGood);
            Assert.Equal(sale.Units.Select(u => u.Quote.Total), records.Select(r => r.Price));
            Assert.All(records, r => Assert.True(r.Sold));
        }

        // The crouch key does nothing while the trade book is open.
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void CrouchKeyIsIdleWhileTheBookIsOpen(bool bookOpen, bool crouches)
        {
            PluginHost.NewGame();
            var player = Refs.charController.GetComponent<PlayerCrouching>();
            bool was = player.crouching;
            if (bookOpen) OpenBook(Warehouse(SandPort), 200, 0);
            else EconomyUI.instance.CloseUI();
            try
            {
                PluginHost.Frames(1);
                Input.SetKey(KeyCode.LeftControl, true);
                PluginHost.Frames(1);
                Assert.Equal(crouches, player.crouching != was);
            }
            finally
            {
                Input.SetKey(KeyCode.LeftControl, false);
                EconomyUI.instance.CloseUI();
            }
        }

        // A mission's crates spawn into the market's warehouse, each in its own spot, and stay the mission's.
        [Fact]
        public void MissionCratesAreSetDownInTheWarehouse()
        {
            PluginHost.NewGame();
            ClearBought();
            var market = Warehouse(SandPort);
            var mission = new Mission(Port.ports[SandPort], Port.ports[GreenPort], PrefabsDirectory.instance.GetGood(Good).gameObject, 3, 300, 1, 0, GameState.day + 10);
            mission.missionIndex = 2;
            int before = UnityEngine.Object.FindObjectsOfType<ShipItemCrate>().Length;
            Port.ports[SandPort].SpawnGoods(mission);
            var crates = UnityEngine.Object.FindObjectsOfType<ShipItemCrate>().Where(c => c.GetComponent<Good>()?.missionIndex == 2).ToArray();
            Assert.Equal(3, crates.Length);
            Assert.Equal(before + 3, UnityEngine.Object.FindObjectsOfType<ShipItemCrate>().Length);
            var area = market.GetWarehouseArea().GetComponent<BoxCollider>().bounds;
            foreach (var crate in crates) Assert.True(area.Contains(crate.transform.position), crate.transform.position.ToString());
            Assert.Equal(3, crates.Select(c => c.transform.position).Distinct().Count());
            foreach (var crate in crates) UnityEngine.Object.DestroyImmediate(crate.gameObject);
        }

        // With no room in the warehouse a bought batch is undone with a notice, and mission crates stay where the game puts them.
        [Fact]
        public void NoRoomUndoesTheBatchAndLeavesMissionCratesAtTheGamesSpots()
        {
            PluginHost.NewGame();
            ClearBought();
            var shown = MoneyTests.Notices();
            var market = Warehouse(StonePort, 0.5f);
            var ui = OpenBook(market, 200, 100000);
            WithShift(ui.BuyGood);
            Assert.Equal("No room for 10 (room for 0)", shown.text);
            Assert.Equal(100000, PlayerGold.currency[2]);
            Assert.Equal(200, market.currentSupply[Good]);
            PluginHost.Frames(1);
            Assert.Empty(Bought());

            var mission = new Mission(Port.ports[StonePort], Port.ports[SandPort], PrefabsDirectory.instance.GetGood(Good).gameObject, 2, 200, 1, 0, GameState.day + 10);
            mission.missionIndex = 3;
            Port.ports[StonePort].SpawnGoods(mission);
            var crates = UnityEngine.Object.FindObjectsOfType<ShipItemCrate>().Where(c => c.GetComponent<Good>()?.missionIndex == 3).ToArray();
            Assert.Equal(2, crates.Length);
            Assert.Contains(PluginHost.Log, l => l.Contains("Mission crates at port 4: room for 0 of 2"));
            foreach (var crate in crates) UnityEngine.Object.DestroyImmediate(crate.gameObject);
        }

        // A port's first batch of 100 leaves its walk map built, and its crates stand where the walk reaches.
        [Fact]
        public void FirstLargeBatchLeavesTheWalkMapBuilt()
        {
            PluginHost.NewGame();
            ClearBought();
            // Room for 100 crates; the session's first trade there, so the map earlier tests made is dropped.
            var market = Warehouse(StonePort, 10);
            CargoPlacement.Walks.Remove(market);
            var ui = OpenBook(market, 200, 1000000);
            Input.SetKey(KeyCode.RightControl, true);
            ui.BuyGood();
            Assert.Equal(100, 200 - market.currentSupply[Good]);
            Assert.DoesNotContain(PluginHost.Log, l => l.Contains("walk reaches no neighbour"));
            var walk = CargoPlacement.Walk(market);
            Assert.NotNull(walk);
            Assert.All(Bought(), c => Assert.True(CargoPlacement.Reachable(market, walk, c.transform.position)));
            ClearBought();
        }

        // The receipt of a batch bought and sold shows both rows, and the sale opens to its price, cost and profit.
        [Fact]
        public void ReceiptShowsTheBatchesAndTheSalesProfit()
        {
            PluginHost.NewGame();
            ClearBought();
            var book = ReceiptBook();
            EconomyUIReceiptScribe.instance.RequestCurrentReceipt();
            var market = Warehouse(SandPort);
            var ui = OpenBook(market, 200, 100000);
            WithShift(ui.BuyGood);
            int cost = 100000 - PlayerGold.currency[0];
            market.currentSupply[Good] = 100;
            WithShift(ui.SellGood);
            int revenue = PlayerGold.currency[0] - (100000 - cost);
            EconomyUIReceiptScribe.instance.RequestCurrentReceipt();
            int last = Traverse.Create(book).Field("receipts").GetValue<TradeReceipt[]>().Length - 1;

            book.ShowReceipt(last);
            string coin = PlayerGold.GetCurrencyName(0);
            Assert.Equal("+10\n-10\n", Text(book, "amountText"));
            Assert.Equal("-" + cost + "\n+" + revenue + "\n", Text(book, "totalText"));
            Assert.Equal((revenue - cost > 0 ? "+" : "") + (revenue - cost) + " " + coin + "\n", Text(book, "finalTotalText"));

            ReceiptPage.BoxOf(1).OnActivate();
            string names = Text(book, "goodNameText");
            Assert.Contains("sold", names);
            Assert.Contains("bought", names);
            Assert.Contains("profit", names);
            Assert.Contains("-" + cost, Text(book, "totalText"));
            Assert.Contains(ReceiptPage.Green + "+" + (revenue - cost) + ReceiptPage.End, Text(book, "totalText"));
        }

        // A soaked crate's sale breaks out the water damage between the undamaged price and what it paid.
        [Fact]
        public void ReceiptBreaksOutTheWaterDamage()
        {
            PluginHost.NewGame();
            ClearBought();
            var book = ReceiptBook();
            EconomyUIReceiptScribe.instance.RequestCurrentReceipt();
            var market = Warehouse(SandPort);
            var ui = OpenBook(market, 200, 100000);
            ui.BuyGood();
            var crate = Bought().Single();
            World.Cargo[crate.GetComponent<SaveablePrefab>().instanceId].health = 50;
            // A crate with its live condition takes the record's health as on loading.
            if (crate.GetComponent<CargoCondition>()) crate.GetComponent<CargoCondition>().Restore();
            int before = PlayerGold.currency[0];
            ui.SellGood();
            int paid = PlayerGold.currency[0] - before;
            EconomyUIReceiptScribe.instance.RequestCurrentReceipt();
            book.ShowReceipt(Traverse.Create(book).Field("receipts").GetValue<TradeReceipt[]>().Length - 1);
            ReceiptPage.BoxOf(1).OnActivate();

            var names = Text(book, "goodNameText").Split('\n');
            var totals = Text(book, "totalText").Split('\n');
            int sold = names.ToList().FindIndex(l => l.Contains("sold")), water = names.ToList().FindIndex(l => l.Contains("water damage"));
            Assert.True(water > sold, Text(book, "goodNameText"));
            int price = int.Parse(System.Text.RegularExpressions.Regex.Match(totals[sold], @"[+-]\d+").Value);
            Assert.Contains("-" + (price - paid), totals[water]);
            Assert.Equal(Math.Round(price * 0.6), paid, 0);
        }

        // Only the last 12 receipts are kept, newest first.
        [Fact]
        public void OnlyTheLast12ReceiptsAreKept()
        {
            PluginHost.NewGame();
            ClearBought();
            ReceiptBook();
            EconomyUIReceiptScribe.instance.RequestCurrentReceipt();
            var market = Warehouse(SandPort);
            var ui = OpenBook(market, 200, 100000);
            for (int i = 0; i < 13; i++)
            {
                GameState.day = 1 + i;
                ui.BuyGood();
                EconomyUIReceiptScribe.instance.RequestCurrentReceipt();
            }
            GameState.day = 1;
            Assert.Equal(12, World.State.receipts.Count);
            Assert.Equal(Enumerable.Range(2, 12).Reverse(), World.State.receipts.Select(r => r.day));
            ClearBought();
        }
    }
}
