/*
 * Tests of credit: loans taken on crates in the trade book, ship pledges at an exchange box, ship
 * rentals, bankruptcy, and how financed cargo's debt is settled when it is sold, poured, offered,
 * sunk or plundered. Most tests start a new game, then OpenBook sets region 0's reputation and
 * coin at Sand Port, clears earlier crates of good 1 and selects its row. Borrow presses the loan
 * button and returns the single loan record in World.State.cargo, and Crate finds that loan's
 * crate by its instance id. RentableShip gives the player the reputation and coin to rent. xUnit
 * disposes the class after each test, and Dispose resets every account's reputation.
 */
using System;
using System.Linq;
using EconomyOverhaul;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    public class CreditTests : IDisposable
    {
        /// <summary>The world outlives each game: the reputation these tests raise goes back to a new game's.</summary>
        public void Dispose()
        {
            // Changing each account by minus its current points brings it to 0; e.g. 40 points
            // gets a change of -40.
            for (int account = 0; account < Content.RegionCount; account++) Reputations.Change(-Reputations.Points(account), account);
        }

        // Sand Port: region Al'Ankh, whose account and currency are 0; good 1 is a staple.
        const int PortIndex = 1, Region = 0, GoodIndex = 1;

        /// <summary>
        /// Looked up afresh on each use, so it follows the port objects of whatever game is loaded.
        /// </summary>
        static IslandMarket Market => Port.ports[PortIndex].GetComponent<IslandMarket>();

        /// <summary>The trade book open at Sand Port on good 1, with stock, money and the given reputation.</summary>
        static EconomyUI OpenBook(int reputation, int gold = 10000)
        {
            // ChangeReputation takes a difference, so target minus the saved value lands exactly
            // on the target; from 25 to 10 it passes -15.
            PlayerReputation.ChangeReputation(reputation - PlayerReputation.GetSaveData()[Region], (PortRegion)Region);
            // Later assertions count from this balance, 10000 unless a test passes another.
            PlayerGold.currency[Region] = gold;
            // The world outlives each game: crates of good 1 bought in earlier tests are cleared away.
            foreach (var p in SaveLoadManager.instance.GetCurrentPrefabs().ToArray())
                if (p && p.GetComponent<Good>() && PrefabsDirectory.ItemToGoodIndex(p.prefabIndex) == GoodIndex) UnityEngine.Object.Destroy(p.gameObject);
            // Unity destroys objects at the end of the frame, so one frame passes before the
            // market is set up.
            PluginHost.Frames(1);
            // Forty in stock so the book has a crate to sell on credit.
            Market.currentSupply[GoodIndex] = 40;
            var ui = EconomyUI.instance;
            ui.OpenUI(Market);
            // Selecting good 1's row; the two frames let the book's panels update before the
            // buttons are used.
            TradeTests.Row(GoodIndex).OnActivate();
            PluginHost.Frames(2);
            return ui;
        }

        /// <summary>
        /// The loan button is a private field of TradeLoanUI, read by reflection through
        /// HarmonyLib's AccessTools.
        /// </summary>
        static LoanAction LoanButton(EconomyUI ui) =>
            (LoanAction)AccessTools.Field(typeof(TradeLoanUI), "loan").GetValue(ui.GetComponent<TradeLoanUI>());

        /// <summary>
        /// Single throws unless exactly one live saved prefab carries the loan's id; the Unity null
        /// test skips destroyed ones.
        /// </summary>
        static ShipItemCrate Crate(CargoState loan) =>
            SaveLoadManager.instance.GetCurrentPrefabs().Single(p => p && p.instanceId == loan.id).GetComponent<ShipItemCrate>();

        [Fact]
        public void LoanButtonFinancesACrateAndUnsealingItRepaysTheDebt()
        {
            PluginHost.NewGame();
            var ui = OpenBook(10);
            LoanButton(ui).OnActivate();

            // Single also proves only one loan record exists after one press.
            var loan = World.State.cargo.Single(c => c.loan);
            Assert.Equal(Region, loan.region);
            // Interest is the principal times the level-1 rate, rounded to a whole coin.
            Assert.Equal(System.Math.Round(loan.principal * Rules.Interest(1)), loan.interest);
            // The balance is untouched: a financed crate costs nothing when it is taken.
            Assert.Equal(10000, PlayerGold.currency[Region]);
            var crate = Crate(loan);

            // Unsealing is what collects principal plus interest from the region's coin.
            crate.UnsealCrate();

            Assert.False(loan.loan);
            Assert.False(crate.sealedCrate);
            Assert.Equal(10000 - loan.principal - loan.interest, PlayerGold.currency[Region]);
            // EngineLoop.Errors collects errors raised during the frames, so the flow must run
            // without any.
            Assert.Empty(EngineLoop.Errors);
        }

        // A financed barrel of a liquid good gives the steward no water, pours none into a bottle of another drink,
        // and pouring it into an empty bottle a shop sells repays its loan.
        [Fact]
        public void PouringAFinancedBarrelRepaysItsLoanAndTheStewardLeavesItTillThen()
        {
            PluginHost.NewGame();
            // A bought bottle, drunk from once, serves as the drink the barrel must refuse.
            var drink = FleetTests.Bought(12);
            drink.Drink();
            var ui = OpenBook(10);
            // Good 2's row is selected in place of good 1's after OpenBook, and given its own
            // stock.
            const int Liquid = 2;
            Market.currentSupply[Liquid] = 40;
            TradeTests.Row(Liquid).OnActivate();
            LoanButton(ui).OnActivate();
            var loan = World.State.cargo.Single(c => c.loan);
            var barrel = SaveLoadManager.instance.GetCurrentPrefabs().Single(p => p && p.instanceId == loan.id).GetComponent<ShipItemBottle>();
            var steward = SailwindVirtualCrew.VirtualCrewManager.Instance;
            Assert.False(steward.IsStewardWaterSource(barrel));
            // The first unsold empty bottle in the world; marking it sold makes it the player's.
            var bottle = UnityEngine.Object.FindObjectsOfType<ShipItemBottle>().First(b => !b.sold && b.health <= 0);
            bottle.sold = true;

            // OnItemClick returns false when the barrel refuses to pour.
            Assert.False(barrel.OnItemClick(drink));
            barrel.OnItemClick(bottle);

            // One tuple comparison checks the barrel's health of 9, the bottle's health of 1, and
            // that the bottle now holds what the barrel's amount reports.
            Assert.Equal((9f, 1f, barrel.amount), (barrel.health, bottle.health, bottle.amount));
            Assert.False(loan.loan);
            Assert.Equal(10000 - loan.principal - loan.interest, PlayerGold.currency[Region]);
            // Once the loan is repaid the steward may draw from the barrel.
            Assert.True(steward.IsStewardWaterSource(barrel));
        }

        // The Kicia altar takes a financed crate as an offering and collects its debt.
        [Fact]
        public void TheKiciaAltarTakesAFinancedCrateAndCollectsItsDebt()
        {
            PluginHost.NewGame();
            LoanButton(OpenBook(10)).OnActivate();
            var loan = World.State.cargo.Single(c => c.loan);
            var crate = Crate(loan);

            // The physics engine's trigger message as the crate is laid on the altar.
            AccessTools.Method(typeof(KiciaAltar), "OnTriggerEnter").Invoke(UnityEngine.Object.FindObjectOfType<KiciaAltar>(), new object[] { crate.GetComponent<Collider>() });
            // The frame lets Unity finish destroying the offered crate.
            PluginHost.Frames(1);

            // A destroyed Unity object tests false, so this proves the crate is gone.
            Assert.False(crate);
            Assert.False(loan.loan);
            Assert.Equal(10000 - loan.principal - loan.interest, PlayerGold.currency[Region]);
        }

        [Fact]
        public void BankruptcyZeroesTheRegionAndCancelsItsLoans()
        {
            PluginHost.NewGame();
            var ui = OpenBook(40);
            LoanButton(ui).OnActivate();
            var loan = World.State.cargo.Single(c => c.loan);
            var crate = Crate(loan);

            // Bankruptcy clears the loan flag at once; the crate is destroyed a frame later, hence
            // the frame before its check.
            Loans.Bankruptcy(Region);

            Assert.False(loan.loan);
            Assert.Equal(0, PlayerGold.currency[Region]);
            Assert.Equal(0, Reputations.Points(Region));
            PluginHost.Frames(1);
            Assert.False(crate);
        }
    

        /// <summary>
        /// Reads a named field of the object's runtime type; the cast throws if the field holds
        /// another type.
        /// </summary>
        static T Get<T>(object o, string field) => (T)AccessTools.Field(o.GetType(), field).GetValue(o);

        [Fact]
        public void ShipPledgedAtAnExchangeBoxIsSeizedTenDaysPastDue()
        {
            PluginHost.NewGame();
            // With no coin before the pledge, the balance afterwards equals the credit granted.
            OpenBook(10, gold: 0);
            EconomyUI.instance.CloseUI();
            // Bought, she sails off her berth.
            var ship = Pledges.All().First(b => !b.isHouse);
            // Purchased and unmoored, she counts as the player's and away from her berth.
            ship.Purchase();
            ship.GetComponent<BoatMooringRopes>().UnmoorAllRopes();

            MoneyTests.Chest(PortIndex).OnActivate();
            var page = CurrencyExchangeUI.instance.GetComponent<BottomryPage>();
            Get<LoanAction>(page, "tab").OnActivate();
            // The page's shown ships and its actions run in parallel, so the ship's index picks
            // her button; a ship not shown gives -1 and indexing fails.
            int row = System.Array.IndexOf(Get<PurchasableBoat[]>(page, "shown"), ship);
            Get<LoanAction[]>(page, "actions")[row].OnActivate();

            var loan = World.State.bottomry.Single();
            Assert.Equal(Pledges.Index(ship), loan.pledge);
            Assert.True(loan.principal > 0);
            // The coin advanced equals Bottomry.Limit for this ship and region.
            Assert.Equal(Bottomry.Limit(ship, Region), PlayerGold.currency[Region]);
            // One day short of the seizure day the loan is still held, so seizure starts exactly
            // at dueDay plus SeizeAfter.
            Bottomry.AdvanceDay(loan.dueDay + Bottomry.SeizeAfter - 1);
            Assert.Contains(loan, World.State.bottomry);

            // Reaching the seizure day removes the loan, records the seizure and takes the ship
            // back.
            Bottomry.AdvanceDay(loan.dueDay + Bottomry.SeizeAfter);

            Assert.Empty(World.State.bottomry);
            Assert.Contains(World.State.seized, s => s.pledge == loan.pledge);
            Assert.False(ship.isPurchased());
            // The ship is moved under a forced move: two frames later the sleep screen shows its
            // black-screen text, and 120 frames later it has finished.
            Assert.True(ForcedMove.Busy);
            PluginHost.Frames(2);
            Assert.Equal(ForcedMove.BlackScreen, Sleep.instance.recoveryText.text);
            PluginHost.Frames(120);
            Assert.False(ForcedMove.Busy);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>
        /// With principal 1000 and base rate 0.2, the expected costs are 1000 plus 20%, 30% and 40%
        /// by where it is settled, and plus 30% when five days late at the lender's box.
        /// </summary>
        [Theory]
        [InlineData(Region, 0, 1200)]      // at a box of the lending region
        [InlineData(1, 0, 1300)]           // at a box of another region
        [InlineData(-1, 0, 1400)]          // remotely, from the log book
        [InlineData(Region, 5, 1300)]      // five days late: the rate grows by half its base
        public void BottomryCostsByWhereItIsSettledAndHowLate(int boxRegion, int daysLate, int cost)
        {
            PluginHost.NewGame();
            var loan = new BottomryLoan { id = 1, pledge = 1, region = Region, currency = Region, principal = 1000, baseRate = 0.2,
                startDay = GameState.day - 10 - daysLate, dueDay = GameState.day - daysLate };
            Assert.Equal(cost, Bottomry.Cost(loan, boxRegion));
        }

        [Fact]
        public void PortClerkExplainsRespondentiaOnceAtReputationOne()
        {
            PluginHost.NewGame();
            var dude = Port.ports[PortIndex].GetDude();
            // The tutorial reach sits under the port clerk's object.
            var reach = dude.GetComponentInChildren<LoanTutorialReach>();
            Assert.NotNull(reach);
            // Reputation 10 in region 0, set by difference as in OpenBook.
            PlayerReputation.ChangeReputation(10 - PlayerReputation.GetSaveData()[Region], (PortRegion)Region);
            var player = Refs.charController;
            player.transform.position = dude.transform.position + Vector3.forward;

            // The physics engine's trigger message as the player walks into the reach.
            AccessTools.Method(typeof(LoanTutorialReach), "OnTriggerEnter").Invoke(reach, new object[] { player });

            var tutorial = dude.GetComponent<LoanTutorial>();
            Assert.Equal(LoanTutorial.Kind.Respondentia, tutorial.kind);
            Assert.Equal("Respondentia? Please elaborate.", tutorial.Reply);
            var button = dude.GetComponentInChildren<LoanTutorialButton>();
            // One press per line of the first tutorial walks through all of it.
            for (int i = 0; i < LoanTutorial.Lines[0].Length; i++) button.Activate();
            Assert.Equal(LoanTutorial.Kind.None, tutorial.kind);
            // The saved flag records that the explanation was given, so Due then offers none.
            Assert.True(World.State.tutorialRespondentia);
            Assert.Equal(LoanTutorial.Kind.None, LoanTutorial.Due(dude));
        }
    

        /// <summary>The coin of her region the player holds when he comes to rent a ship.</summary>
        const int Start = 1000000;

        /// <summary>A new game in which the player has the reputation to rent the world's last ship and holds Start of
        /// her region's coin; the ship.</summary>
        static PurchasableBoat RentableShip(out int currency)
        {
            PluginHost.NewGame();
            // The last ship that is not a house; the rental tests all use her.
            var ship = Pledges.All().Last(b => !b.isHouse);
            int region = Rentals.HomeRegion(ship);
            currency = Rentals.Currency(region);
            // Exactly the points her home region needs for the rental level, no more.
            Reputations.Change(Reputations.Required(region, Rules.RentalLevel) - Reputations.Points(region), region);
            // The coin is her home region's currency, which may differ from the region index.
            PlayerGold.currency[currency] = Start;
            return ship;
        }

        [Fact]
        public void RentalScrollRentsAShipAndReturningHerBillsTheDaysAndPaysTheDepositBack()
        {
            var ship = RentableShip(out int currency);
            // Seventy frames let her sign show its scroll and text.
            PluginHost.Frames(70);
            var sign = ship.GetComponent<RentalSign>();
            Assert.True(sign.scroll.activeSelf);
            Assert.StartsWith("BOAT RENTAL", sign.text.text);
            // The panel's action is a static field, read with a null target; it may be unset until
            // the sign is pressed, so it is read again.
            var act = (LoanAction)AccessTools.Field(typeof(RentalPanel), "act").GetValue(null);

            Assert.Null(Rentals.Refusal(ship));
            sign.button.OnActivate();
            if (act == null) act = (LoanAction)AccessTools.Field(typeof(RentalPanel), "act").GetValue(null);
            act.OnActivate();

            var rental = World.State.rental;
            Assert.NotNull(rental);
            Assert.True(ship.isPurchased());
            // Renting takes only the deposit.
            Assert.Equal(Start - rental.deposit, PlayerGold.currency[currency]);
            // Three days pass; the frames let the sign change its label to Return.
            GameState.day += 3;
            PluginHost.Frames(20);
            Assert.Equal("Return", sign.label.text);
            // She comes back holed: her hull's repair is billed too.
            ship.GetComponent<BoatDamage>().hullDamage = 0.01f;
            // The repair is priced before the return, while the damage is still on her.
            int repair = Rentals.Damage(ship, rental);
            sign.button.OnActivate();
            act.OnActivate();

            Assert.Null(World.State.rental);
            Assert.True(repair > 0);
            // The deposit comes back, so the net charge is three days at the daily rate plus the
            // hull repair.
            Assert.Equal(Start - 3 * rental.daily - repair, PlayerGold.currency[currency]);
            PluginHost.Frames(120);
            Assert.False(ship.isPurchased());
            Assert.Empty(EngineLoop.Errors);
        }
    

        [Fact]
        public void ARentedShipReturnedWithATornSailIsChargedDoubleTheSailRepair()
        {
            var ship = RentableShip(out int currency);
            Assert.Null(Rentals.Rent(ship));
            var rental = World.State.rental;
            var sail = ship.GetComponentInChildren<Sail>();
            SailDamage.DamageModel.Instance.Holes[sail] = 10;
            // The ratio of the rental currency's rate to gold's converts the sail repair fee into
            // the rental's coin.
            float rate = (float)(Loans.Rate(currency) / Loans.Rate(FxRules.GoldCurrency));
            // The fee for this one sail with a hole of 10, priced by the shipyard's share of
            // repair.
            int repair = Rules.SailRepairFee(new[] { new Rules.SailHoles { Price = sail.GetSailPrice(), Hole = 10, Area = sail.sailArea } }, rate, SailDamage.Plugin.ShipyardRepairShare.Value);
            // The days charged times the daily rate, by the same rule the return uses.
            int days = Rules.RentalDays(rental.startDay, GameState.day, rental.charges) * rental.daily;

            Assert.Null(Rentals.Return(ship));

            Assert.True(repair > 0);
            // Days plus twice the sail repair are taken from the starting coin.
            Assert.Equal(Start - days - 2 * repair, PlayerGold.currency[currency]);
            PluginHost.Frames(120);
            // After the return's frames the sail's holes are gone.
            Assert.Equal(0f, SailDamage.DamageModel.Instance.HoleArea(sail));
        }

        [Fact]
        public void ARentedShipWithARopeSlippedFromHerBerthsCleatIsNotTakenBack()
        {
            var ship = RentableShip(out _);
            Assert.Null(Rentals.Rent(ship));
            var ropes = ship.GetComponent<BoatMooringRopes>();
            // Her second rope slips from her berth; the return is refused until it is tied again.
            ropes.ropes[1].Unmoor();

            Assert.Equal("Moor her at her berth first", Rentals.Return(ship));
            // The player ties the rope back to her berth's cleat.
            CargoTests.Pointer().PickUpItem(ropes.ropes[1]);
            // With the rope in hand, activating her back cleat ties it there.
            ropes.mooringBack.GetComponent<GPButtonDockMooring>().OnActivate();
            Assert.Null(Rentals.Return(ship));
            PluginHost.Frames(120);
        }

        /// <summary>One crate taken on credit at Sand Port with the given reputation; its loan record.</summary>
        static CargoState Borrow(int reputation)
        {
            var ui = OpenBook(reputation);
            LoanButton(ui).OnActivate();
            return World.State.cargo.Single(c => c.loan);
        }

        [Fact]
        public void SellingFinancedCargoRepaysTheDebtFromTheSale()
        {
            PluginHost.NewGame();
            var loan = Borrow(10);
            // A quote to sell one unit; its single unit is the financed crate, and a positive
            // shortfall means the sale price is less than the debt.
            var quote = BulkTrade.Quote(EconomyUI.instance, TradeAction.Sell, 1);
            Assert.Null(quote.Error);
            var unit = quote.Units.Single();
            Assert.True(unit.Shortfall > 0);

            EconomyUI.instance.SellGood();

            Assert.False(loan.loan);
            // The player pays only the shortfall; the sale price goes to the lender.
            Assert.Equal(10000 - unit.Shortfall, PlayerGold.currency[Region]);
            // Sale total plus shortfall equals principal plus interest, within one coin of
            // rounding.
            Assert.Equal(unit.Quote.Total + unit.Shortfall, loan.principal + loan.interest, 1.0);
        }

        [Fact]
        public void AFinancedCrateSoldByVirtualCrewsSupercargoRepaysItsLoanFromTheSale()
        {
            PluginHost.NewGame();
            var loan = Borrow(10);
            // Settled before the sale, at rates of 1 since lender and sale share region 0's coin.
            var settled = Rules.Settle(loan.principal + loan.interest, SailwindVirtualCrew.SupercargoTradeService.GetSellPrice(Market, GoodIndex, Region), 1, 1);

            Assert.True(SailwindVirtualCrew.SupercargoTradeService.TrySellCargoAtPort(Crate(loan), Market, Region));

            Assert.False(loan.loan);
            Assert.Equal(10000 + settled.Payout - settled.Shortfall, PlayerGold.currency[Region]);
        }

        [Theory]
        [InlineData(100, 150, 1.0, 1.0, 50, 0)]     // same currency, the sale covers the debt
        [InlineData(100, 60, 1.0, 1.0, 0, 40)]      // same currency, short: the rest is owed
        [InlineData(100, 300, 1.0, 2.0, 100, 0)]    // sold in a coin worth half: the debt is 200 of it
        [InlineData(100, 100, 1.0, 2.0, 0, 50)]     // ... and a sale of 100 of it covers half the debt
        public void SaleSettlesTheDebtAtBothRates(double debt, int proceeds, double lenderRate, double saleRate, int payout, int shortfall)
        {
            // The rows fit a debt converted by saleRate over lenderRate: 100 at rate 1 is 200 of a
            // coin at rate 2, so a sale of 100 leaves 100 of it, 50 in the lender's coin.
            var s = Rules.Settle(debt, proceeds, lenderRate, saleRate);
            Assert.Equal(payout, s.Payout);
            Assert.Equal(shortfall, s.Shortfall);
        }

        [Fact]
        public void SinkingWithFinancedCargoWritesTheLoanOffCutsReputationAndPausesLoans()
        {
            PluginHost.NewGame();
            // Starting exactly at level 4's points makes the loss of Rules.SinkingLevels levels
            // land on a known value.
            var loan = Borrow(Reputations.Required(Region, 4));
            var boat = Pledges.All().First(b => !b.isHouse);
            var hold = boat.GetComponent<BoatLocalItems>();
            var crate = Crate(loan);
            // Aboard: the crate lies in the boat and its save names the boat as its parent.
            crate.transform.SetParent(boat.transform, true);
            // The saved parent field is private; setting it to the boat's scene index makes the
            // save count the crate as aboard.
            AccessTools.Field(typeof(SaveablePrefab), "parentObject").SetValue(crate.GetComponent<SaveablePrefab>(), boat.GetComponent<SaveableObject>().sceneIndex);

            // The game's sinking step for the items held aboard writes the loan off.
            hold.CacheItemsOnSinking();

            Assert.False(loan.loan);
            Assert.Equal(Reputations.Required(Region, 4 - Rules.SinkingLevels), Reputations.Points(Region));
            Assert.StartsWith("Loans paused", Loans.BlockReason(Region));
            PluginHost.Frames(1);
            Assert.False(crate);
        }

        [Fact]
        public void DangerousWatersPlunderOfFinancedCargoWritesTheLoanOffAsASinkingDoes()
        {
            PluginHost.NewGame();
            var loan = Borrow(Reputations.Required(Region, 4));
            // The crate lies in the hold of the boat the player stands on.
            var boat = Pledges.All().First(b => !b.isHouse).transform;
            Crate(loan).transform.position = boat.position;
            Refs.charController.transform.position = boat.position + Vector3.up;
            // A frame so the crate and the player are counted aboard before the plunder.
            PluginHost.Frames(1);

            DangerousWaters.Plunder.TakeCargo(1);

            Assert.False(loan.loan);
            Assert.Equal(Reputations.Required(Region, 4 - Rules.SinkingLevels), Reputations.Points(Region));
            Assert.StartsWith("Loans paused", Loans.BlockReason(Region));
        }

        /// <summary>
        /// Rows: no reputation refuses the loan, a negative balance refuses it, and reputation 10
        /// with coin gives no error.
        /// </summary>
        [Theory]
        [InlineData(0, 10000, "Requires reputation level 1")]
        [InlineData(10, -1, "Negative balance")]
        [InlineData(10, 10000, null)]
        public void LoansNeedReputationOneAndNoNegativeBalance(int reputation, int gold, string reason)
        {
            PluginHost.NewGame();
            OpenBook(reputation, gold);
            Assert.Equal(reason, BulkTrade.Quote(EconomyUI.instance, TradeAction.Loan, 1).Error);
        }

        [Fact]
        public void CrateSealPromptSaysWhatOpeningRepays()
        {
            PluginHost.NewGame();
            var loan = Borrow(10);
            var seal = UnityEngine.Object.FindObjectOfType<CrateSealUI>();

            seal.ShowUI(Crate(loan));

            var prompt = seal.GetComponentsInChildren<TextMesh>(true).Single(t => t.name == "Respondentia repayment prompt");
            // The prompt gives principal plus interest with group separators and region 0's
            // currency name.
            Assert.Equal("Opening repays " + (loan.principal + loan.interest).ToString("N0") + " " + PlayerGold.GetCurrencyName(Region), prompt.text);
        }

        [Fact]
        public void BankruptcyAsksYesOrNoAndTheQuestionLapsesAfterFifteenSeconds()
        {
            PluginHost.NewGame();
            var ui = OpenBook(40);
            // The prompt is a private field; Button finds the action under one of its GameObject
            // fields.
            var prompt = Get<BankruptcyPrompt>(ui.GetComponent<TradeLoanUI>(), "bankrupt");
            LoanAction Button(string field) => Get<GameObject>(prompt, field).GetComponentInChildren<LoanAction>(true);

            Button("button").OnActivate();
            Assert.True(prompt.Asking);
            // Sixteen one-second frames outlast the fifteen seconds the question stands.
            PluginHost.Frames(16, 1f);
            Assert.False(prompt.Asking);
            Assert.Equal(10000, PlayerGold.currency[Region]);

            Button("button").OnActivate();
            Button("yes").OnActivate();
            Assert.Equal(10000, PlayerGold.currency[Region]);   // too soon after the question to count
            // A second later the same yes counts, and the region's coin and reputation go to 0.
            PluginHost.Frames(1, 1f);
            Button("yes").OnActivate();
            Assert.Equal(0, PlayerGold.currency[Region]);
            Assert.Equal(0, Reputations.Points(Region));
        }

        [Fact]
        public void BankruptcyIsRefusedWhileARentalRuns()
        {
            PluginHost.NewGame();
            OpenBook(40);
            var ship = Pledges.All().Last(b => !b.isHouse);
            // A rental on region 0's coin stands while the bankruptcy is tried; World.State
            // outlives the test, so it is cleared after.
            World.State.rental = new RentalState { ship = Pledges.Index(ship), region = Region, currency = Region };
            try
            {
                Loans.Bankruptcy(Region);
                Assert.Equal(10000, PlayerGold.currency[Region]);
                Assert.Equal(40, Reputations.Points(Region));
            }
            finally { World.State.rental = null; }
        }
    

        [Theory]
        [InlineData(2, 1000000, false, "Needs ")]              // below the home region's level 3
        [InlineData(3, 0, false, "The deposit is ")]         // short of the deposit
        [InlineData(3, 1000000, true, "Return the ")]          // another rental still runs
        [InlineData(3, 1000000, false, null)]
        public void RentingNeedsLevelThreeTheDepositAndNoOtherRental(int level, int gold, bool renting, string refusal)
        {
            PluginHost.NewGame();
            var ship = Pledges.All().Last(b => !b.isHouse);
            int region = Rentals.HomeRegion(ship);
            // Reputation set to the row's level in the ship's home region.
            Reputations.Change(Reputations.Required(region, level) - Reputations.Points(region), region);
            PlayerGold.currency[Rentals.Currency(region)] = gold;
            // The other rental is on the first ship that is not a house.
            if (renting) World.State.rental = new RentalState { ship = Pledges.Index(Pledges.All().First(b => !b.isHouse)), region = region };
            try
            {
                string said = Rentals.Refusal(ship);
                if (refusal == null) Assert.Null(said);
                else Assert.StartsWith(refusal, said);
            }
            finally { World.State.rental = null; }
        }
    }
}
