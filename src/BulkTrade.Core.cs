/*
 * Trades a batch of one good from the trade book. Execute asks Quote for a TradeBatch: Quote
 * checks the market, the cart and the good, then fills the batch unit by unit through
 * QuotePurchase or QuoteSale, setting Error on the first problem. Only a valid batch reaches Buy
 * or Sell. These check the wallets, make or take the crates, move the money and write the cargo,
 * loan, FX and receipt records. Economy.BatchDepth stays raised while a batch executes. SaleGoods,
 * together with Sellable, decides which crates a sale may take, and Record gives each new crate
 * its cargo record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul;

/// <summary>
/// The trade book's Buy, Loan and Sell trade a batch. Held keys set the batch size (Shift 10,
/// Ctrl 100, both 1000) over the hovered button. Quote prices every unit, in the book's wallet
/// with FX fees, walking the supply one unit at a time; Execute checks the whole batch before
/// anything is moved or paid. Purchases are made as new crates, set down in the warehouse, the
/// office wharf or the hired cart; loans finance them against the account's credit. Sales take
/// the player's full goods from the warehouse, the office wharf or the cart, settling any loan.
/// </summary>
internal static class BulkTrade
{
    /// <summary>
    /// Both keys give 1000, Ctrl alone 100, Shift alone 10, and no key 1.
    /// </summary>
    internal static int HeldQuantity()
    {
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        return shift && ctrl ? 1000 : ctrl ? 100 : shift ? 10 : 1;
    }

    /// <summary>The held batch size while the pointer is over the button, else 1.</summary>
    internal static int Quantity(GoPointerButton button)
    {
        return button && ButtonHover.IsOver(button) ? HeldQuantity() : 1;
    }

    private static int Index(Good good)
    {
        SaveablePrefab prefab = good ? good.GetComponent<SaveablePrefab>() : null;
        // -1 stands for no prefab; Quote accepts only good indexes above 0.
        return prefab ? PrefabsDirectory.ItemToGoodIndex(prefab.prefabIndex) : -1;
    }

    /// <summary>The player's full goods of this index from source, wherever they lie.</summary>
    internal static IEnumerable<Good> Sellable(IEnumerable<Good> source, IslandMarket market, int goodIndex, IslandMarketWarehouseArea area)
    {
        // The sold flag marks a crate as the player's; bought crates get it in Buy.
        return source.Where(g => g && Index(g) == goodIndex && g.GetComponent<ShipItem>() && g.GetComponent<ShipItem>().sold
            && WarehouseReach.Valid(area, g, true));
    }

    /// <summary>
    /// What a sale of this good takes from: the hired cart's load when a carrier is given, else the
    /// goods in the market's warehouse area and then those on the office wharf.
    /// </summary>
    internal static IEnumerable<Good> SaleGoods(IslandMarket market, int goodIndex, CargoCarrier carrier = null)
    {
        if (!market) return Enumerable.Empty<Good>();
        if (carrier)
            return carrier.cargo.Where(i => i).Select(i => i.GetComponent<Good>()).Where(g => g && Index(g) == goodIndex).ToList();
        IslandMarketWarehouseArea area = market.GetWarehouseArea();
        if (!area || !SaveLoadManager.instance) return Enumerable.Empty<Good>();
        // Every saved item in the scene is scanned for crates of this good in reach of the
        // warehouse area.
        List<Good> stored = SaveLoadManager.instance.GetCurrentPrefabs().Where(p => p).Select(p => p.GetComponent<Good>())
            .Where(g => g && Index(g) == goodIndex && g.GetComponent<ShipItem>() && g.GetComponent<ShipItem>().sold
                && WarehouseReach.Valid(area, g, false)).ToList();
        // Warehouse crates come first and wharf crates after them, without repeats. QuoteSale's
        // Take therefore empties the warehouse before the wharf.
        return stored.Concat(Sellable(OfficeEntry.WharfGoods.AtPort(market), market, goodIndex, area).Where(g => !stored.Contains(g))).ToList();
    }

    internal static TradeBatch Quote(EconomyUI ui, TradeAction action, int count)
    {
        // A count of 0 or less quotes a single unit.
        var batch = new TradeBatch { Action = action, Count = Math.Max(1, count) };
        IslandMarket market = ui ? Fields.Get<IslandMarket>(ui, "currentIsland") : null;
        if (!World.Ready || World.SaveBlocked || Startup.BlocksGameplay || !market || market.currentSupply == null)
        {
            batch.Error = "Economy unavailable";
            return batch;
        }
        // The FX day is advanced before pricing, so each quote uses today's rates.
        Fx.AdvanceDay(GameState.day);
        int good = ui.currentSelectedGood;
        batch.Market = market;
        batch.Good = good;
        batch.Currency = (int)Fields.Get<Currency>(ui, "currentPlayerCurrency");
        batch.Region = Reputations.Account(market);
        batch.CartCurrency = Fx.Currency(market);
        BulkTradeUI bulk = ui.GetComponent<BulkTradeUI>();
        // With the cart selected, the batch needs a hired carrier; otherwise the hiring failure
        // becomes the error.
        if (bulk && bulk.CartSelected)
        {
            batch.Carrier = CartDelivery.Hired(market, out string reason);
            if (!batch.Carrier) { batch.Error = reason; return batch; }
        }
        // Good 0 and indexes past the supply table are refused.
        if (good <= 0 || good >= market.currentSupply.Length) { batch.Error = "Cargo unavailable"; return batch; }
        // Checked arithmetic in the quotes throws OverflowException, which is turned into an error
        // rather than passed on to the UI.
        try
        {
            if (action == TradeAction.Sell) QuoteSale(batch);
            else QuotePurchase(ui, batch);
        }
        catch (OverflowException)
        {
            batch.Error = "Price exceeds wallet limit";
        }
        return batch;
    }

    private static void QuotePurchase(EconomyUI ui, TradeBatch batch)
    {
        IslandMarket m = batch.Market;
        int g = batch.Good;
        int port = m.GetPortIndex();
        bool loan = batch.Action == TradeAction.Loan;
        int level = Reputations.Level(batch.Region);
        if (loan)
        {
            string reason = Loans.BlockReason(batch.Region, batch.Currency);
            // A loan is in gold when the wallet is gold, and otherwise in the region's coin; a
            // wallet in any other coin is refused.
            int loanCurrency = batch.Currency == FxRules.GoldCurrency ? FxRules.GoldCurrency : Rules.RegionCurrency(batch.Region);
            if (reason == null && loanCurrency != batch.Currency) reason = "Loans here are in " + PlayerGold.GetCurrencyName(loanCurrency);
            if (reason != null) { batch.Error = reason; return; }
        }
        // When the office gets the good from other sources, its daily allowance limits the batch,
        // and Buy counts the units against it afterwards.
        batch.Absent = OfficeEntry.OfficeBook.FromOtherSources(ui, m, g, out int office);
        batch.Office = office;
        if (batch.Absent)
        {
            if (OfficeEntry.OfficeBook.Left(office) < batch.Count) { batch.Error = "The office can get only " + OfficeEntry.OfficeBook.Left(office) + " more today"; return; }
        }
        else
        {
            // What the market will sell is the supply above its purchase limit, plus one, floored.
            // A supply of 12.5 with a limit of 5 allows 8; a supply below the limit minus one
            // allows 0.
            int buyable = Mathf.FloorToInt(Mathf.Max(0f, m.currentSupply[g] - m.supplyPurchaseLimit + 1f));
            if (!Rules.PurchaseOriginAllowed(port, g)) buyable = 0;
            if (buyable < batch.Count) { batch.Error = buyable == 0 ? "None for sale" : "Only " + buyable + " for sale"; return; }
        }
        ShipItem prefab = PrefabsDirectory.instance ? PrefabsDirectory.instance.GetGood(g) : null;
        if (!prefab) { batch.Error = "Cargo unavailable"; return; }
        // The cart fee is priced once per unit here and multiplied into the batch.
        if (batch.Carrier) batch.CartUnitFee = CartDelivery.Fee(batch.Carrier, prefab);
        // Credit is counted in the account's base units, so each principal is divided by the
        // wallet's rate before it is subtracted.
        double credit = loan ? Loans.Available(batch.Region) : 0;
        double rate = Loans.Rate(batch.Currency);
        for (int i = 0; i < batch.Count; i++)
        {
            // Each unit is priced at the supply left after the ones before it, so a supply of 20
            // prices the units at 20, 19, 18 and so on.
            double stock = m.currentSupply[g] - i;
            // Without an office, the market's price carries the spread as a markup: a price of 100
            // with a spread of 0.05 becomes 105.
            int raw = batch.Office != 0 ? OfficeEntry.OfficeBook.BuyRaw(m, g, stock, batch.Absent)
                : Mathf.RoundToInt(m.GetGoodPriceAtSupply(g, (float)stock) * (1f + (float)Rules.Spread(m.GetGoodPriceAtSupply(g, (float)stock))));
            var unit = new TradeUnit { Raw = raw, Quote = Fx.Quote(raw, m, batch.Currency, true, 1.0, false), DebtCurrency = batch.Currency };
            if (loan)
            {
                unit.Principal = unit.Quote.Total;
                // Interest is rounded per unit. Overflow in the cast throws, and Quote catches it.
                unit.Interest = checked((int)Math.Round(unit.Principal * Rules.Interest(level)));
                credit -= unit.Principal / rate;
                // The whole batch fails as soon as the running total passes the credit; no part of
                // it is kept.
                if (credit < 0) { batch.Error = "No available credit"; return; }
            }
            batch.Units.Add(unit);
        }
    }

    private static void QuoteSale(TradeBatch batch)
    {
        IslandMarket m = batch.Market;
        // At most Count crates are taken, warehouse crates first.
        List<Good> goods = SaleGoods(m, batch.Good, batch.Carrier).Take(batch.Count).ToList();
        if (goods.Count < batch.Count) { batch.Error = goods.Count == 0 ? "No cargo to sell" : "Only " + goods.Count + " to sell"; return; }
        for (int i = 0; i < goods.Count; i++)
        {
            ShipItem item = goods[i].GetComponent<ShipItem>();
            // Each sale is priced as if the units before it were already sold: unit 0 at the
            // supply plus 1, unit 1 at the supply plus 2.
            float supply = m.currentSupply[batch.Good] + i + 1;
            float price = m.GetGoodPriceAtSupply(batch.Good, supply);
            // The spread comes off the sale price: a price of 100 with a spread of 0.05 pays 95.
            int raw = Mathf.RoundToInt(price * (1f - (float)Rules.Spread(price)));
            var unit = new TradeUnit { Cargo = goods[i], Raw = raw, DebtCurrency = batch.Currency };
            // The crate's condition factor scales the quote.
            unit.Quote = Fx.Quote(raw, m, batch.Currency, false, CargoCondition.Factor(item), false);
            unit.Payout = unit.Quote.Total;
            CargoState loan = Loans.Find(item);
            if (loan != null)
            {
                // The financed crate's principal plus interest is paid out of the quote, with both
                // converted through their currencies' rates. Any rest is the payout, and any
                // shortfall is kept on the unit.
                Settlement s = Rules.Settle((double)loan.principal + loan.interest, unit.Quote.Total, Loans.Rate(Loans.Currency(loan)), Loans.Rate(batch.Currency));
                unit.Payout = s.Payout;
                unit.Shortfall = s.Shortfall;
                unit.DebtCurrency = Loans.Currency(loan);
            }
            if (batch.Carrier)
            {
                batch.SaleCartFee = checked(batch.SaleCartFee + CartDelivery.Fee(batch.Carrier, item, 20));
                // The storage fee grows with each crate's days in storage. It is added up in long
                // arithmetic, and the checked sum throws on overflow.
                batch.StorageFee = checked(batch.StorageFee + (long)item.daysInStorage * CartDelivery.Fee(batch.Carrier, item, 1));
            }
            batch.Units.Add(unit);
        }
    }

    internal static void Execute(EconomyUI ui, TradeAction action, int count)
    {
        TradeBatch batch = Quote(ui, action, count);
        // A batch with no error message falls back to the cargo notice.
        if (!batch.Valid) { Notice.Show(batch.Error ?? "Cargo unavailable"); return; }
        // Raised for the whole trade and lowered in finally, so it never stays raised after a
        // throw.
        Economy.BatchDepth++;
        try
        {
            if (action == TradeAction.Sell) Sell(batch);
            else Buy(batch);
        }
        catch (Exception e)
        {
            BookLog.Error("trading a batch", e);
            // Any failure is logged and shown; overflow is reported as the wallet limit, anything
            // else by its message.
            Notice.Show(e is OverflowException ? "Wallet limit exceeded" : e.Message);
        }
        finally
        {
            Economy.BatchDepth--;
            // The page is redrawn whether the trade went through or not.
            if (ui) ui.RefreshPage();
        }
    }

    private static void Buy(TradeBatch batch)
    {
        IslandMarket m = batch.Market;
        int port = m.GetPortIndex();
        // The financed part of the batch is never paid from the wallet.
        long borrowed = batch.Units.Sum(u => (long)u.Principal);
        // The wallet pays the total less the borrowed sum, plus the cart fee when the cart charges
        // in the same coin: 500 total, 300 borrowed and a 20 fee give 220.
        long cash = batch.Total - borrowed + (batch.Carrier && batch.CartCurrency == batch.Currency ? batch.CartFee : 0);
        long cart = batch.Carrier && batch.CartCurrency != batch.Currency ? batch.CartFee : 0;
        // Both wallets are checked before any crate is made, so a refusal leaves nothing behind.
        if (PlayerGold.currency[batch.Currency] < cash || cart > 0 && PlayerGold.currency[batch.CartCurrency] < cart)
        {
            Notice.Show("Not enough money");
            return;
        }
        ShipItem prefab = PrefabsDirectory.instance.GetGood(batch.Good);
        var goods = new List<Good>();
        foreach (TradeUnit unit in batch.Units)
        {
            // Made high above the market, out of the rays that map its warehouse floor; placing moves them down.
            GameObject made = UnityEngine.Object.Instantiate(prefab.gameObject, m.transform.position + Vector3.up * 1000f, m.transform.rotation, FloatingOriginManager.instance.transform);
            // Marked as the player's, which is what SaleGoods looks for later.
            made.GetComponent<ShipItem>().sold = true;
            made.GetComponent<SaveablePrefab>().RegisterToSave();
            unit.Cargo = made.GetComponent<Good>();
            goods.Add(unit.Cargo);
        }
        bool placed;
        int found = goods.Count;
        try
        {
            // Crates go to the cart when one is hired, else to the office wharf when the office
            // delivers there, else into the warehouse.
            if (batch.Carrier) { CartDelivery.Stage(batch, goods); placed = true; }
            else if (batch.Office != 0 && OfficeEntry.WharfGoods.Delivers(batch.Office)) placed = OfficeEntry.WharfGoods.Place(batch.Office, m, goods, out found);
            else placed = CargoPlacement.Place(m, goods, out found);
        }
        catch
        {
            // Crates made for a failed placement are destroyed before the exception reaches
            // Execute.
            foreach (Good g in goods) if (g) g.GetComponent<ShipItem>().DestroyItem();
            throw;
        }
        // When the crates do not fit, they are destroyed and no money is taken; found reports how
        // many would have fit.
        if (!placed)
        {
            foreach (Good g in goods) if (g) g.GetComponent<ShipItem>().DestroyItem();
            Notice.Show("No room for " + goods.Count + " (room for " + found + ")");
            return;
        }
        // Money leaves the wallets only after the crates are placed.
        PlayerGold.currency[batch.Currency] = checked((int)(PlayerGold.currency[batch.Currency] - cash));
        if (cart > 0) PlayerGold.currency[batch.CartCurrency] = checked((int)(PlayerGold.currency[batch.CartCurrency] - cart));
        int level = Reputations.Level(batch.Region);
        foreach (TradeUnit unit in batch.Units)
        {
            // PurchaseGood is called once per unit, matching the per-unit supply walk in
            // QuotePurchase.
            m.PurchaseGood(batch.Good);
            CargoState record = Record(unit.Cargo, batch.Good);
            record.paid = unit.Quote.Total;
            record.paidCurrency = batch.Currency;
            // Port numbers are stored plus one, so that 0 can mean none, as officePort does when
            // there is no office.
            record.paidPort = port + 1;
            record.officePort = batch.Office != 0 ? port + 1 : 0;
            record.fxPressure = Fx.Record(batch.Currency, unit.Quote.Gross, true, TradeSource.Cargo);
            record.fxCurrency = batch.Currency;
            if (unit.Principal > 0)
            {
                record.loan = true;
                record.goldLoan = batch.Currency == FxRules.GoldCurrency;
                record.region = batch.Region;
                record.principal = unit.Principal;
                record.interest = unit.Interest;
                record.rate = Rules.Interest(level);
                // The reservation is in the same base units that QuotePurchase took off the
                // available credit.
                record.reservation = unit.Principal / Loans.Rate(batch.Currency);
                record.financedPort = port + 1;
            }
        }
        if (batch.Absent) OfficeEntry.OfficeBook.Count(batch.Office, batch.Count);
        Receipts(batch, false);
        VirtualCrewCompatibility.Traded(batch, goods);
        // A fully financed batch takes no cash, so nothing is logged for it.
        if (DayLogs.instance && cash > 0) DayLogs.instance.dayLogs[batch.Currency].LogTransaction((int)-cash, TransactionCategory.Buying);
        if (MoneyNotification.instance) MoneyNotification.instance.PlayNotif((int)-cash, batch.Currency);
        if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();
    }

    private static void Sell(TradeBatch batch)
    {
        IslandMarket m = batch.Market;
        long cart = batch.Carrier ? batch.CartCharge : 0;
        if (cart > 0 && PlayerGold.currency[batch.CartCurrency] < cart)
        {
            Notice.Show("Not enough money for the cart");
            return;
        }
        // The payout is added in long arithmetic, so a batch that would pass the int wallet limit
        // is refused before any crate is sold.
        if ((long)PlayerGold.currency[batch.Currency] + batch.NetPayout > int.MaxValue)
        {
            Notice.Show("Wallet limit exceeded");
            return;
        }
        // The receipt reads the loans and purchase records, so it is made before they close.
        ReceiptUnit[] units = TradeReceipts.Units(batch);
        long paid = 0;
        foreach (TradeUnit unit in batch.Units)
        {
            ShipItem item = unit.Cargo.GetComponent<ShipItem>();
            // The purchase pressure is read before the sale settles and destroys the crate.
            bool changed = Fx.PurchasePressure(item, out int purchaseCurrency, out double purchasePressure);
            // Settles any loan on the crate and returns what reaches the wallet.
            int payout = Loans.SettleSale(item, unit.Quote.Total, batch.Currency, m);
            m.SellGood(batch.Good);
            // Removed from the cart's load before the crate is destroyed.
            if (batch.Carrier) CartDelivery.Detach(item);
            PlayerGold.currency[batch.Currency] = checked(PlayerGold.currency[batch.Currency] + payout);
            paid += payout;
            Fx.RecordSale(batch.Currency, unit.Quote.Gross, TradeSource.Cargo, changed, purchaseCurrency, purchasePressure);
            item.DestroyItem();
        }
        // The cart is paid after the sales, and its wallet was checked before the loop.
        if (cart > 0) PlayerGold.currency[batch.CartCurrency] = checked((int)(PlayerGold.currency[batch.CartCurrency] - cart));
        if (units != null) foreach (ReceiptUnit u in units) TradeReceipts.Add(batch.Good, true, batch.Currency, u);
        VirtualCrewCompatibility.Traded(batch, null);
        if (DayLogs.instance) DayLogs.instance.dayLogs[batch.Currency].LogTransaction((int)paid, TransactionCategory.Other);
        if (MoneyNotification.instance) MoneyNotification.instance.PlayNotif((int)paid, batch.Currency);
        if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();
    }

    private static void Receipts(TradeBatch batch, bool sale)
    {
        // The purchase path builds its receipt after the records are written; Sell builds its own
        // before they close.
        ReceiptUnit[] units = TradeReceipts.Units(batch);
        if (units != null) foreach (ReceiptUnit u in units) TradeReceipts.Add(batch.Good, sale, batch.Currency, u);
    }

    /// <summary>The cargo record of a bought crate, made when it has none.</summary>
    private static CargoState Record(Good good, int index)
    {
        // Records are keyed by the save instance id, and one that already exists is reused rather
        // than added twice.
        int id = good.GetComponent<SaveablePrefab>().instanceId;
        if (World.Cargo.TryGetValue(id, out CargoState found)) return found;
        // A new record starts at full health.
        var record = new CargoState { id = id, good = index, health = 100 };
        World.State.cargo.Add(record);
        World.Cargo[id] = record;
        return record;
    }
}
