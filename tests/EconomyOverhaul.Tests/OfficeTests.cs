/*
 * Tests that play the trade office through in a fresh game, from buying house 3 to converting it,
 * buying upgrades and using its treasury, clerk, cart contract, market book, item shop, fleet and
 * crew tabs. OwnHouse builds the starting game, and OfficeWith adds a converted office with chosen
 * upgrades. Because the site's parts are made or removed by a per-frame poll, tests run about 70
 * frames before they look parts up by name with Part. Dispose calls LeaveHouse after each test so
 * the office state never reaches the next one. Fleet tests register a plugin entry under
 * Office.TransportGuid and remove it in a finally block.
 */
using System.Linq;
using EconomyOverhaul;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>The trade office at the stand-in world's Harbour House (save number 3, Green Port); the
    /// added cart carrier at its Reed House (4, Reed Bay).</summary>
    public class OfficeTests : System.IDisposable
    {
        /// <summary>
        /// Save number of the house every test here owns and converts. The Reed House test uses its
        /// own local 4 instead.
        /// </summary>
        const int House = 3;

        /// <summary>The office, its wharf and yard and the bought house go with the test, so no other test's world
        /// has them.</summary>
        public void Dispose() => LeaveHouse();

        /// <summary>
        /// Internal and static so that other test classes can run the same cleanup. The purchase
        /// flag is reset last, after the wharves are removed and the sites cleared.
        /// </summary>
        internal static void LeaveHouse()
        {
            OfficeWharves.RemoveAll();
            OfficeSites.Clear();
            // The Reed test resets its own house's flag the same way in its finally block, because
            // Dispose only reaches this house.
            Pledges.Find(House).GetComponent<SaveableObject>().extraSetting = false;
        }

        /// <summary>A new game in which the player owns the house, has the region's reputation 6 and gold,
        /// and stands by the house.</summary>
        static PurchasableBoat OwnHouse()
        {
            // Every setup starts from a new game, so gold, reputation and ownership are set on top
            // of the same world each time.
            PluginHost.NewGame();
            var boat = Pledges.Find(House);
            // The house's price plus 100000 lets the purchase press below succeed and still leaves
            // gold for the office price and upgrades.
            PlayerGold.currency[FxRules.GoldCurrency] = 100000 + boat.price;
            Press(boat.transform.Find("purchase UI"));
            int region = Office.Region(House);
            // need is the number of points still short of level 6 in the house's region. For
            // example, with 600 required and 450 held, 150 is added. At or above 6 it is zero or
            // negative and is skipped, so reputation is never lowered here.
            int need = Reputations.Required(region, 6) - Reputations.Points(region);
            if (need > 0) PlayerReputation.ChangeReputation(need, (PortRegion)region);
            // Puts the eye 2 units up and 10 back along -z, aimed at the house's own position.
            PluginHost.Look(boat.transform.position + new Vector3(0, 2, -10), boat.transform.position);
            return boat;
        }

        /// <summary>The site's part of that name (the office's copies of the game's objects).</summary>
        static Transform Part(string name) => OfficeSites.Site(House).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        /// <summary>
        /// Triggers the first GoPointerButton under the part, inactive ones included, as the
        /// player's pointer would. A part that Part did not find is null, so the call throws
        /// instead of passing silently.
        /// </summary>
        static void Press(Transform part) => part.GetComponentInChildren<GoPointerButton>(true).OnActivate();

        /// <summary>
        /// Drives the whole conversion through the site's parts rather than through Office calls.
        /// </summary>
        [Fact]
        public void TheSignConvertsTheHouseThePaperOpensTheScreenAndEscapeClosesIt()
        {
            var boat = OwnHouse();
            // Gold is read after the house is bought, so the check below measures the office price
            // alone.
            int gold = PlayerGold.currency[FxRules.GoldCurrency];
            // The poll needs these frames to build the sign before it can be found.
            PluginHost.Frames(70);
            var sign = Part("trade office sign");
            // The sign's text is a heading, a blank line, then Rules.OfficePrice of the house's
            // price in gold.
            Assert.Contains("TRADE OFFICE\n\n" + Rules.OfficePrice(boat.price) + " gold", sign.GetComponentsInChildren<TextMesh>().Select(t => t.text));
            Press(sign);
            Assert.True(Office.IsOffice(House));
            // Converting takes exactly the office price and nothing more.
            Assert.Equal(gold - Rules.OfficePrice(boat.price), PlayerGold.currency[FxRules.GoldCurrency]);
            PluginHost.Frames(70);
            // Unity's bool conversion is false for both a missing and a destroyed Transform, so a
            // sign removed by the poll passes either way.
            Assert.False(Part("trade office sign"));
            Press(Part("trade office paper"));
            Assert.True(OfficePanel.IsOpenFor(House));
            // Escape is held for exactly one frame and then released. The panel must close within
            // that frame.
            Input.SetKey(KeyCode.Escape, true);
            PluginHost.Frames(1);
            Input.SetKey(KeyCode.Escape, false);
            Assert.False(OfficePanel.IsOpen);
            // No engine error may have been logged at any step of the flow.
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void UpgradesAreBoughtInTheirOrder()
        {
            OwnHouse();
            // Converts directly, skipping the sign, since only the upgrade order is under test.
            Assert.True(Office.Convert(House));
            int gold = PlayerGold.currency[FxRules.GoldCurrency];
            // Clerk is refused while Treasury is unbought, and the refusal text names the missing
            // one.
            Assert.False(Office.Buy(House, OfficeUpgrade.Clerk));
            Assert.Equal("Needs the treasury", Office.UpgradeRefusal(House, OfficeUpgrade.Clerk));
            Assert.True(Office.Buy(House, OfficeUpgrade.Treasury));
            // Cart waits on the clerk in the same way.
            Assert.Equal("Needs the clerk", Office.UpgradeRefusal(House, OfficeUpgrade.Cart));
            Assert.True(Office.Buy(House, OfficeUpgrade.Clerk));
            Assert.True(Office.Buy(House, OfficeUpgrade.Cooperation));
            // The three successful buys cost 650 gold together, 100 plus 50 plus 500. The refused
            // Clerk attempt cost nothing.
            Assert.Equal(gold - 100 - 50 - 500, PlayerGold.currency[FxRules.GoldCurrency]);
            // A bought upgrade's refusal reads "Bought", so it cannot be bought twice.
            Assert.Equal("Bought", Office.UpgradeRefusal(House, OfficeUpgrade.Clerk));
            // With only 10 gold left, Items is refused for money.
            PlayerGold.currency[FxRules.GoldCurrency] = 10;
            Assert.Equal("Not enough gold", Office.UpgradeRefusal(House, OfficeUpgrade.Items));
        }

        [Fact]
        public void TheSignAsksForReputationSixBeforeItConverts()
        {
            OwnHouse();
            int region = Office.Region(House);
            // OwnHouse raised the region to at least level 6. This difference is zero or negative,
            // so it lowers the points to exactly the level-5 mark.
            PlayerReputation.ChangeReputation(Reputations.Required(region, 5) - Reputations.Points(region), (PortRegion)region);
            Assert.StartsWith("Needs ", Office.ConvertRefusal(House));
            // A refused conversion leaves the house unconverted, which is checked next.
            Assert.False(Office.Convert(House));
            Assert.False(Office.IsOffice(House));
        }

        /// <summary>An office with the upgrades given, its site built by the frames' poll.</summary>
        internal static void OfficeWith(params OfficeUpgrade[] upgrades)
        {
            OwnHouse();
            Assert.True(Office.Convert(House));
            // The refusal text is the assert message, so a failed buy reports why it failed.
            foreach (var u in upgrades) Assert.True(Office.Buy(House, u), Office.UpgradeRefusal(House, u));
            // Frames for the poll to build the table, chest, clerk and the other parts the bought
            // upgrades add.
            PluginHost.Frames(70);
        }

        [Fact]
        public void TheChestOpensTheExchangeWithATreasuryTabThatOpensTheLedger()
        {
            OfficeWith(OfficeUpgrade.Treasury);
            // The chest opens the game's currency exchange rather than a panel of the office's
            // own.
            Press(Part("trade office chest"));
            Assert.True(CurrencyExchangeUI.instance.gameObject.activeSelf);
            // The chest stands at the house's port, so it takes the region's coin, for gold.
            Assert.Equal(Fx.Currency(Office.PortOf(House).GetComponent<IslandMarket>()), CurrencyExchangeUI.instance.sellCurrency);
            Assert.Equal(FxRules.GoldCurrency, CurrencyExchangeUI.instance.buyCurrency);
            // The treasury tab is a button added to the exchange, found by name and pressed
            // through its LoanAction.
            var tab = CurrencyExchangeUI.instance.transform.Find("button treasury tab");
            Assert.True(tab.gameObject.activeSelf);
            tab.GetComponent<LoanAction>().OnActivate();
            // On failure the message shows every log line that is not Info, to explain why the
            // ledger did not open.
            Assert.True(TreasuryBook.IsOpenFor(House), string.Join("\n", PluginHost.Log.Where(l => !l.StartsWith("Info"))));
            // Closes the ledger so no later test finds it already open.
            TreasuryBook.Close();
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void DepositsAndWithdrawalsMoveCoinBetweenWalletAndTreasury()
        {
            OfficeWith(OfficeUpgrade.Treasury);
            int region = Office.Region(House), coin = Office.Coin(House);
            // The wallet starts with 300 of the region's coin.
            PlayerGold.currency[coin] = 300;
            // Move returns null on success. true moves coin from the wallet into the treasury, so
            // 300 becomes 100 in the wallet and 200 in the treasury.
            Assert.Null(Office.Move(House, coin, 200, true));
            Assert.Equal(100, PlayerGold.currency[coin]);
            Assert.Equal(200, Office.Treasury(region, coin));
            // 101 is one more than the wallet's 100. The refusal leaves both sides as they were,
            // as the later totals show.
            Assert.Equal("Not enough money", Office.Move(House, coin, 101, true));
            // false draws from the treasury, and 201 is one more than it holds.
            Assert.Equal("Not enough in the treasury", Office.Move(House, coin, 201, false));
            // Drawing 50 ends with 150 on each side, since 100 + 50 = 150 and 200 − 50 = 150.
            Assert.Null(Office.Move(House, coin, 50, false));
            Assert.Equal(150, PlayerGold.currency[coin]);
            Assert.Equal(150, Office.Treasury(region, coin));
        }

        [Fact]
        public void TheClerkIsPaidFromTheTreasuryTellsOfOwedWagesAndQuitsAfter30UnpaidDays()
        {
            OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Cart);
            int region = Office.Region(House), coin = Office.Coin(House), salary = Office.Salary(House), day = GameState.day;
            PlayerGold.currency[coin] = salary * 2;
            // Two salaries go into the treasury and none stay in the wallet.
            Assert.Null(Office.Move(House, coin, salary * 2, true));
            // One day on, one salary is paid, leaving one in the treasury and nothing owed.
            Office.Midnight(day + 1);
            Assert.Equal(salary, Office.Treasury(region, coin));
            Assert.Equal(0, Office.Wages(House));
            // Jumping to day+3 covers two more midnights. The numbers fit one salary paid from the
            // treasury and one recorded as owed.
            Office.Midnight(day + 3);
            Assert.Equal(0, Office.Treasury(region, coin));
            Assert.Equal(salary, Office.Wages(House));
            // While wages are owed, upgrades are refused with this text before any other check.
            Assert.Equal("Pay the clerk's wages first", Office.UpgradeRefusal(House, OfficeUpgrade.Cooperation));
            var talk = OfficeSites.Site(House).Clerk.GetComponent<ClerkTalk>();
            talk.Clicked();
            // Newlines are replaced so the phrase matches however the clerk's text wraps.
            Assert.Contains("my wages are owed", talk.Text.Replace("\n", " "));
            // Unpaid days count from day+3. At 29 the clerk stays, and at 30 he quits.
            Office.Midnight(day + 3 + 29);
            Assert.True(Office.Has(House, OfficeUpgrade.Clerk));
            Office.Midnight(day + 3 + 30);
            Assert.False(Office.Has(House, OfficeUpgrade.Clerk));
            // The cart contract stays bought but stops working once the clerk has gone.
            Assert.True(Office.Has(House, OfficeUpgrade.Cart));
            Assert.False(Office.Working(House, OfficeUpgrade.Cart));
            Assert.Contains(PluginHost.Log, l => l.Contains("clerk quit after 30 days unpaid"));
        }

        [Fact]
        public void MovingTheClerkPlacesHimWhereThePlayerAimsOnLevelGroundAndKeepsTheSpot()
        {
            OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk);
            var site = OfficeSites.Site(House);
            // A spot on the island's ground by the office, clear of its table.
            var at = Office.IslandRoot(House).Find("ground").position + new Vector3(-5, 0.5f, 6);
            // The eye is 2.5 up and 2 behind the spot, so the aim falls on that spot.
            PluginHost.Look(at + new Vector3(0, 2.5f, -2), at);
            ClerkPlacer.Begin(site);
            // Frames for the placer to aim and settle before Valid is read.
            PluginHost.Frames(30);
            Assert.True(ClerkPlacer.Valid);
            // A click lasting one frame places the clerk and ends placement.
            Input.SetMouseButton(0, true);
            PluginHost.Frames(1);
            Input.SetMouseButton(0, false);
            Assert.False(ClerkPlacer.Active);
            Assert.True((site.Clerk.transform.position - at).magnitude < 0.1f);
            // The spot is stored on the site. After the clerk is rebuilt, his localPosition equals
            // it, so the spot is kept in the site's local space.
            Assert.True(site.ClerkSpot(out Vector3 spot, out _));
            site.RemakeClerk();
            Assert.Equal(spot, site.Clerk.transform.localPosition);
        }

        [Fact]
        public void TheCartContractMakesTheIslandsCartFreeWhileItWorksAndPlacesACartMan()
        {
            OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Cart);
            // Carriers are indexed by the island that OfficeCarts finds for the house.
            var carrier = CargoCarrier.carriers[OfficeCarts.IslandOf(House)];
            // While the contract works, both transport and storage cost nothing.
            Assert.Equal(0f, carrier.transportPriceMult);
            Assert.Equal(0f, carrier.storagePriceMult);
            Assert.True(OfficeSites.Site(House).CartDude);
            Office.Quit(House);
            // Apply has to run after Quit before the carrier's multipliers change back to 2 and 1.
            OfficeCarts.Apply();
            Assert.Equal(2f, carrier.transportPriceMult);
            Assert.Equal(1f, carrier.storagePriceMult);
        }

        [Fact]
        public void TheOfficeBookOpensThePortsMarketAsTheOfficesOwnBookAtTenPercentOff()
        {
            OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Cooperation);
            var ui = EconomyUI.instance;
            var market = Office.PortOf(House).GetComponent<IslandMarket>();
            // The first good id is the first column of the first row of goods.csv.
            int good = StandInWorld.Table("goods.csv").Select(r => int.Parse(r[0])).First();
            Press(OfficeSites.Site(House).Book.transform);
            Assert.True(ui.uiActive);
            // Active returns the house whose book the UI shows, and 0 when it is a plain market.
            Assert.Equal(House, OfficeBook.Active(ui));
            float price = market.GetGoodPriceAtSupply(good, 10);
            // Book price is round(price × (1 + spread) × 0.9). For example, price 20 with spread
            // 0.1 gives 20 × 1.1 × 0.9 = 19.8, which rounds to 20.
            Assert.Equal(Mathf.RoundToInt(price * (1f + (float)Rules.Spread(price)) * 0.9f), OfficeBook.BuyRaw(market, good, 10, false));
            ui.CloseUI();
            // Closing clears the book mode, and a later plain OpenUI of the same market does not
            // bring it back.
            Assert.Equal(0, OfficeBook.Active(ui));
            ui.OpenUI(market);
            Assert.Equal(0, OfficeBook.Active(ui));
            ui.CloseUI();
        }

        [Fact]
        public void TheOfficeBookSellsAtMostTenCratesADay()
        {
            OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Cooperation);
            // Count adds crates to today's total, so 4 + 6 uses all ten.
            OfficeBook.Count(House, 4);
            OfficeBook.Count(House, 6);
            Assert.Equal(0, OfficeBook.Left(House));
            // Only the day number changes, with no Midnight call, so Left is worked out from the
            // current day.
            GameState.day++;
            Assert.Equal(10, OfficeBook.Left(House));
        }

        // A good the port stocks, picked in the office's book, is bought at 10% off the port's price onto the
        // wharf, and its row wears the wharf's colour once another good is picked.
        [Fact]
        public void TheOfficeBookBuysAStockedGoodAtTenPercentOffOntoTheWharf()
        {
            // WharfTests.Wharf builds this house's office together with its wharf.
            WharfTests.Wharf();
            var ui = EconomyUI.instance;
            var market = Office.PortOf(House).GetComponent<IslandMarket>();
            int good = MoneyTests.FirstGood;
            // A supply of 200 gives a price to quote and a count that visibly drops by one.
            market.currentSupply[good] = 200;
            Press(OfficeSites.Site(House).Book.transform);
            TradeTests.Row(good).OnActivate();
            // The UI's currency field is private and is read through Traverse, so the wallet it
            // pays from holds 100000.
            PlayerGold.currency[(int)HarmonyLib.Traverse.Create(ui).Field("currentPlayerCurrency").GetValue<Currency>()] = 100000;
            float price = market.GetGoodPriceAtSupply(good, 200);
            // A one-unit quote follows the same discounted formula at a supply of 200.
            Assert.Equal(Mathf.RoundToInt(price * (1f + (float)Rules.Spread(price)) * 0.9f), BulkTrade.Quote(ui, TradeAction.Buy, 1).Units.Single().Raw);
            ui.BuyGood();
            // The crate leaves the port's supply and lands on the house's wharf.
            Assert.Equal(199, market.currentSupply[good]);
            Assert.Single(WharfGoods.Goods(House));
            TradeTests.Row(good + 1).OnActivate();
            // Once another row is selected, the bought good's row shows buttonMaterials[3].
            Assert.Same(HarmonyLib.Traverse.Create(ui).Field("buttonMaterials").GetValue<Material[]>()[3], TradeTests.Row(good).GetComponent<MeshRenderer>().sharedMaterial);
            ui.CloseUI();
        }

        // A crate of a good the port neither stocks nor makes (supply.csv) is got from other sources, counted against the day's ten.
        [Fact]
        public void TheOfficeBookGetsAnAbsentGoodFromOtherSources()
        {
            WharfTests.Wharf();
            var ui = EconomyUI.instance;
            var market = Office.PortOf(House).GetComponent<IslandMarket>();
            // The first good's supply is set to one below the market's supplyPurchaseLimit.
            market.currentSupply[MoneyTests.FirstGood] = market.supplyPurchaseLimit - 1;
            Press(OfficeSites.Site(House).Book.transform);
            // A different row is selected first, so the first good's row shows its mark and not
            // the selection colour.
            TradeTests.Row(MoneyTests.FirstGood + 1).OnActivate();
            // The office's mark on the row of the good it can get here is not a plain row's colour.
            Assert.NotSame(TradeTests.Row(MoneyTests.FirstGood + 2).GetComponent<MeshRenderer>().sharedMaterial, TradeTests.Row(MoneyTests.FirstGood).GetComponent<MeshRenderer>().sharedMaterial);
            TradeTests.Row(MoneyTests.FirstGood).OnActivate();
            PlayerGold.currency[(int)HarmonyLib.Traverse.Create(ui).Field("currentPlayerCurrency").GetValue<Currency>()] = 100000;
            ui.BuyGood();
            // One crate is expected, and the delivery uses one of the day's ten.
            var crate = Assert.Single(WharfGoods.Goods(House));
            Assert.Equal(9, OfficeBook.Left(House));
            ui.CloseUI();
            // The crate is destroyed so it does not remain in later tests' worlds.
            Object.DestroyImmediate(crate.gameObject);
        }

        [Fact]
        public void AnItemSoldElsewhereIsBoughtAtTenPercentMoreAndSetDownInTheOffice()
        {
            OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Cooperation, OfficeUpgrade.Items);
            // The list is called with true, and prefab 110 is picked from it.
            var lantern = OfficeItems.List(House, true).First(e => e.Prefab == 110);
            int coin = Office.Coin(House), value = PrefabsDirectory.instance.directory[110].GetComponent<ShipItem>().value;
            int price = OfficeItems.Price(House, lantern);
            // Price is ceil(value × 1.1 × the coin's smoothed rate − 1e-9). The tiny subtraction
            // stops float error from rounding up an exact result: value 50 at rate 1 gives
            // 55.000000001, which becomes 55, not 56.
            Assert.Equal((int)System.Math.Ceiling(value * 1.1 * Fx.State.smooth[coin] - 1e-9), price);
            // The wallet holds exactly the price, so a bought item leaves it at zero.
            PlayerGold.currency[coin] = price;
            var bought = OfficeItems.Buy(House, lantern);
            Assert.True(bought);
            Assert.True(bought.sold);
            Assert.Equal(0, PlayerGold.currency[coin]);
            OfficeSpots.TryGet(House, OfficePart.Drop, out var drop);
            // The item is set down within 1.5 units of the Drop spot, which is stored in the
            // island's local space.
            Assert.True((bought.transform.position - Office.IslandRoot(House).TransformPoint(drop.Position)).magnitude < 1.5f);
            // The empty wallet now refuses the same item by the coin's name.
            Assert.Equal("Not enough " + PlayerGold.GetCurrencyName(coin), OfficeItems.Refusal(House, lantern));
            // The Modded tab lists Sail Damage's sailcloth.
            OfficeItemsPage.Open(House, 2);
            Assert.Contains(OfficeItemsPage.Instance.GetComponentsInChildren<TextMesh>(true), t => t.text.StartsWith("sailcloth"));
            OfficeItemsPage.Close();
            Office.Quit(House);
            // After Quit the item is no longer offered at all.
            Assert.Equal("Not available", OfficeItems.Refusal(House, lantern));
        }

        [Fact]
        public void AShipJoinsTheFleetPaysItsDailyFeeFromTheTreasuryStopsWhenItIsEmptyAndIsDismissedForEightyPercent()
        {
            // Registers a plugin entry under TransportGuid, so code that looks it up in
            // Chainloader.PluginInfos finds it. The finally block removes it.
            BepInEx.Bootstrap.Chainloader.PluginInfos[Office.TransportGuid] = new BepInEx.PluginInfo(new BepInEx.BepInPlugin(Office.TransportGuid, "Transport", "1.0"));
            try
            {
                OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Fleet);
                int region = Office.Region(House), coin = Office.Coin(House), sloop = 1;
                // Add returns an id of at least FirstId on success.
                Assert.True(OfficeFleetApi.Add(region, sloop, "Swift", OfficeFleetApi.RigOf(Pledges.Find(sloop).gameObject)) >= OfficeFleet.FirstId);
                int i = OfficeFleet.Of(House).Single();
                OfficeFleet.SetKind(i, 0);
                int fee = OfficeFleet.FeeCoins(House, 0);
                // Exactly one day's fee for kind 0 goes into the treasury.
                PlayerGold.currency[coin] = fee;
                Assert.Null(Office.Move(House, coin, fee, true));
                // The first midnight pays the fee, empties the treasury and leaves fleetHeld at 0.
                OfficeFleet.Midnight(GameState.day + 1);
                Assert.Equal(0, Office.Treasury(region, coin));
                Assert.Equal(0, Office.State.fleetHeld[i]);
                // The next midnight cannot pay, so the ship's fleetHeld becomes 1.
                OfficeFleet.Midnight(GameState.day + 2);
                Assert.Equal(1, Office.State.fleetHeld[i]);
                OfficeFleet.Dismiss(i);
                Assert.Empty(OfficeFleet.Of(House));
                // The refund is 80% of the sloop's price in integer math, for example 1250 × 8 /
                // 10 = 1000. It goes to the gold treasury, not the region's coin.
                Assert.Equal(Pledges.Find(sloop).price * 8 / 10, Office.Treasury(region, FxRules.GoldCurrency));
            }
            finally { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(Office.TransportGuid); }
        }

        [Fact]
        public void ADismissalArmedOnOneShipIsNotCarriedToTheNextShipPicked()
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos[Office.TransportGuid] = new BepInEx.PluginInfo(new BepInEx.BepInPlugin(Office.TransportGuid, "Transport", "1.0"));
            try
            {
                OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Fleet);
                foreach (string name in new[] { "Swift", "Fleet" })
                    Assert.True(OfficeFleetApi.Add(Office.Region(House), 1, name, OfficeFleetApi.RigOf(Pledges.Find(1).gameObject)) >= OfficeFleet.FirstId);
                // The game has run longer than the four seconds a dismissal stays armed.
                PluginHost.Frames(5, 1f);
                OfficePanel.Open(House);
                OfficePanel.Instance.Tab = 5;
                // Traverse reaches the panel's private extra button and its row labels.
                var panel = Traverse.Create(OfficePanel.Instance);
                var extra = panel.Field<LoanAction>("extra").Value;
                // The first press arms a dismissal on the selected ship.
                extra.OnActivate();
                PluginHost.Frames(40);
                // Picking the second row must disarm, so the next press is a first press again.
                panel.Field<TextMesh[]>("rows").Value[1].GetComponent<LoanAction>().OnActivate();
                extra.OnActivate();
                // Both ships remain, so neither press dismissed anything.
                Assert.Equal(2, OfficeFleet.Of(House).Count());
                OfficePanel.Close();
            }
            finally { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(Office.TransportGuid); }
        }

        // A brig's route changes from one kind of office_fleet.csv to another, which reshapes it to that
        // kind's fleet.csv group; the Chronos kind is refused below Chronos reputation 6 and taken at 6.
        [Fact]
        public void AShipsRouteChangesKindAndTheChronosKindNeedsChronosReputationSix()
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos[Office.TransportGuid] = new BepInEx.PluginInfo(new BepInEx.BepInPlugin(Office.TransportGuid, "Transport", "1.0"));
            try
            {
                OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Fleet);
                int brig = 2;
                Assert.True(OfficeFleetApi.Add(Office.Region(House), brig, "Stout", OfficeFleetApi.RigOf(Pledges.Find(brig).gameObject)) >= OfficeFleet.FirstId);
                int i = OfficeFleet.Of(House).Single();
                var ship = OfficeFleet.Ships[i];
                // Setting a kind reshapes the ship's group at once, with kind 1 becoming "medium".
                OfficeFleet.SetKind(i, 1);
                Assert.Equal("medium", ship.group);
                OfficeFleet.SetKind(i, 2);
                Assert.Equal(2, Office.State.fleetKind[i]);
                Assert.Equal("regional", ship.group);
                // Below Chronos level 6 kind 4 is refused, and SetKind leaves the kind at 2.
                Assert.Equal("Needs Chronos reputation 6", OfficeFleet.KindRefusal(i, 4));
                OfficeFleet.SetKind(i, 4);
                Assert.Equal(2, Office.State.fleetKind[i]);
                // Raises Chronos to exactly the level-6 mark, computed the same way as in
                // OwnHouse.
                Reputations.Change(Reputations.Required(Reputations.Chronos, 6) - Reputations.Points(Reputations.Chronos), Reputations.Chronos);
                OfficeFleet.SetKind(i, 4);
                Assert.Equal(4, Office.State.fleetKind[i]);
                Assert.Equal("chronos", ship.group);
                // The Chronos route's network is port 0 and the house's port. It is sorted so the
                // order does not matter.
                Assert.Equal(new[] { 0, Office.PortOf(House).portIndex }, ship.network.OrderBy(p => p));
            }
            finally { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(Office.TransportGuid); }
        }

        // Two of the world's ships kept for the office's fleet are drawn, a day on, on their own rigs; stripping
        // their clones leaves the world's ships their part options.
        [Fact]
        public void KeptShipsOfTheFleetAreDrawnOnTheirOwnRigsAndTheirOriginalsKeepTheirParts()
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos[Office.TransportGuid] = new BepInEx.PluginInfo(new BepInEx.BepInPlugin(Office.TransportGuid, "Transport", "1.0"));
            try
            {
                OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Fleet);
                var ships = new[] { 1, 2 };
                foreach (int ship in ships)
                    Assert.True(OfficeFleetApi.AddKept(Office.Region(House), ship, "Kept " + ship, OfficeFleetApi.RigOf(Pledges.Find(ship).gameObject), ship) >= OfficeFleet.FirstId);
                OfficeFleet.Midnight(GameState.day + 1);
                // Frames for the kept ships' copies to be drawn after the midnight.
                PluginHost.Frames(120);
                // Each original still has its first part option after its copy was stripped.
                Assert.All(ships, s => Assert.True(Pledges.Find(s).GetComponent<BoatCustomParts>().availableParts[0].partOptions[0]));
                Assert.DoesNotContain(PluginHost.Log, l => l.Contains("own template not made"));
                // Every fleet entry reports "own", so each was drawn on its own rig.
                Assert.All(World.State.playerFleet, b => Assert.Equal("own", FleetCopies.FleetReport(b.id)));
            }
            finally { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(Office.TransportGuid); }
        }

        // A house whose island has no cart carrier (houses.csv cart "add", the Reed House), converted by its own
        // office's sign, gets one added while its cart contract is bought, hired at the office's cart man, and loses it
        // when the office closes; a stored item of that carrier, loading with a save, makes it again.
        [Fact]
        public void AnIslandWithoutACartCarrierGetsOneAddedWithTheCartContract()
        {
            const int reed = 4;
            // House 3 is owned as well, and its gold pays for the Reed House and its office.
            OwnHouse();
            try
            {
                Press(Pledges.Find(reed).transform.Find("purchase UI"));
                // The view moves to the Reed House, and frames then let its sign appear.
                PluginHost.Look(Pledges.Find(reed).transform.position + new Vector3(0, 2, -10), Pledges.Find(reed).transform.position);
                PluginHost.Frames(70);
                // Same lookup as Part, but for the Reed House's site.
                Transform ReedPart(string name) => OfficeSites.Site(reed).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
                Press(ReedPart("trade office sign"));
                Assert.True(Office.IsOffice(reed));
                foreach (var u in new[] { OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Cart }) Assert.True(Office.Buy(reed, u), Office.UpgradeRefusal(reed, u));
                PluginHost.Frames(70);
                // Each part name is the assert message, so a missing part is named.
                Assert.All(new[] { "table", "paper", "chest", "clerk" }, part => Assert.True(ReedPart("trade office " + part), part));
                int island = OfficeCarts.IslandOf(reed);
                var carrier = OfficeCarts.Carrier(island);
                Assert.True(carrier);
                Assert.Equal(0f, carrier.transportPriceMult);
                // Hired at the office's cart man, as at any island's.
                var man = ReedPart("trade office cart dude");
                Assert.True(man, "no cart man at the office");
                Press(man);
                // The office's cart man hires the added carrier for the Reed port's market.
                Assert.Same(carrier, CartDelivery.Hired(Office.PortOf(reed).GetComponent<IslandMarket>(), out _));
                // Closes the storage UI that the hire opened.
                CargoStorageUI.instance.CloseUI();
                // Bankruptcy of the region closes the office, and Apply then removes the added
                // carrier.
                Office.Bankruptcy(Office.Region(reed));
                OfficeCarts.Apply();
                Assert.False(OfficeCarts.Carrier(island));
                var item = new GameObject("stored item").AddComponent<SaveablePrefab>();
                // Loading a stored item whose inventorySlot is 100 plus the island number makes
                // the carrier again.
                item.Load(new SavePrefabData { inventorySlot = 100 + island });
                Assert.True(OfficeCarts.Carrier(island));
                Object.DestroyImmediate(item.gameObject);
                // Once that item is destroyed, Apply removes the carrier again.
                OfficeCarts.Apply();
                Assert.False(OfficeCarts.Carrier(island));
            }
            finally { Pledges.Find(reed).GetComponent<SaveableObject>().extraSetting = false; }
        }

        [Fact]
        public void TheCrewTabOffersFiveCandidatesOfItsOwnPoolAndHiresThemForFree()
        {
            OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Crew);
            OfficePanel.Open(House);
            // Tab 1 is the crew tab.
            OfficePanel.Instance.Tab = 1;
            var candidates = OfficePanel.Instance.Candidates;
            Assert.Equal(5, candidates.Count);
            // Each candidate's name comes from the virtual crew's name pool.
            Assert.All(candidates, c => Assert.Contains(c.Name, SailwindVirtualCrew.VirtualCrewManager.CrewNamePool));
            int gold = PlayerGold.currency[FxRules.GoldCurrency];
            var crew = SailwindVirtualCrew.VirtualCrewManager.Instance.Crew;
            int before = crew.Count;
            // Hiring adds exactly one crew member and costs no gold.
            Assert.True(OfficeCrew.Hire(House, candidates[0]));
            Assert.Equal(before + 1, crew.Count);
            Assert.Equal(gold, PlayerGold.currency[FxRules.GoldCurrency]);
            // The first of the office's candidates is now refused as "Hired", so the same person
            // cannot be taken twice.
            Assert.Equal("Hired", OfficeCrew.Refusal(House, OfficeCrew.Candidates(House)[0]));
            // Closes the panel so no later test finds it open.
            OfficePanel.Close();
        }
    }
}
