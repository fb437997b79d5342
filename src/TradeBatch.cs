/*
 * Gathers the per-unit quotes for one buy, loan or sale, then works out totals and a text
 * breakdown from them. Units are filled from outside, and the batch counts as valid only when no
 * Error is set and there is one unit for each of Count. Cart and storage charges are in
 * CartCurrency. They are taken from the payout or added to the cash needed only when that matches
 * the batch's Currency. Otherwise they are shown as a separate debit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EconomyOverhaul
{
    // One purchase or sale.
    internal sealed class TradeBatch
    {
        internal TradeAction Action;
        internal IslandMarket Market;
        internal int Good, Currency, Count, Region;
        internal string Error;
        internal CargoCarrier Carrier; internal int CartCurrency, CartUnitFee;
        internal long SaleCartFee, StorageFee; // Sale fees are not a simple unit price.
        /// <summary>
        /// A sale uses SaleCartFee as it stands, while a buy or loan multiplies the unit fee by
        /// Count in long so the product cannot overflow int. For example, a fee of 30 on 5 units
        /// gives 150.
        /// </summary>
        internal long CartFee => Action == TradeAction.Sell ? SaleCartFee : (long)CartUnitFee * Count;
        internal long CartCharge => CartFee + StorageFee; // Paid upfront in cart currency.
        internal bool Valid => Error == null && Units.Count == Count;
        internal long Total => Units.Sum(u => u.Quote.Total);
        internal long Gross => Units.Sum(u => u.Quote.Gross);
        internal long Payout => Units.Sum(u => u.Payout);
        /// <summary>
        /// If Payout is 1000 and CartCharge is 150 in the same currency, this gives 850. If the
        /// cart currency differs, it stays 1000.
        /// </summary>
        internal long NetPayout => Payout - ((Carrier && CartCurrency == Currency) ? CartCharge : 0);
        internal string Breakdown()
        {
            // An invalid batch shows only its Error, or a fixed message when Error is null.
            if (!Valid) return Error ?? "Cargo unavailable";
            var localName = PlayerGold.GetCurrencyName(Currency); // this batch's local currency
            if (Action == TradeAction.Sell)
            {
                // Gross less Total is shown as the FX fee, and Total less Payout as the loan
                // repaid out of the sale.
                var s = "Sale value: " + Gross.ToString("N0") + " " + localName +
                        "\nFX fee: " + (Gross - Total).ToString("N0") +
                        "\nLoan repayment: " + (Total - Payout).ToString("N0");
                // Shortfalls get one line for each debt currency, summed across units.
                foreach (var g in Units.Where(u => u.Shortfall > 0).GroupBy(u => u.DebtCurrency))
                    s += "\nAdditional debit: " + g.Sum(u => u.Shortfall).ToString("N0") + " " +
                         PlayerGold.GetCurrencyName(g.Key);
                if (Carrier)
                {
                    var cartName = PlayerGold.GetCurrencyName(CartCurrency);
                    s += "\nCart selling (20x): " + CartFee.ToString("N0") + " " + cartName +
                         "\nStorage: " + StorageFee.ToString("N0") + " " + cartName;
                    s += "\nCart cash required upfront: " + CartCharge.ToString("N0") + " " + cartName;
                }
                s += "\nReceive: " + NetPayout.ToString("N0") + " " + localName;
                if (Carrier && CartCurrency != Currency) s += "\nSeparate cart debit: " + CartCharge.ToString("N0") + " " + PlayerGold.GetCurrencyName(CartCurrency);
                return s;
            }
            // Cash needed is the cargo cost less the summed principal, and the Borrow line appears
            // only for a Loan.
            var borrowed = Units.Sum(u => u.Principal);
            var breakdown = "Cargo cost: " + Total.ToString("N0") + " " + localName +
                (Action == TradeAction.Loan ? "\nBorrow: " + borrowed.ToString("N0") + " " + localName : "");
            var cash = Total - borrowed;
            if (Carrier) breakdown += "\nCart loading (10x): " + CartFee.ToString("N0") + " " + PlayerGold.GetCurrencyName(CartCurrency);
            // Only the loading fee, not StorageFee, goes into the cash figure here. It is added in
            // local currency when the currencies match, and otherwise appended in cart currency by
            // the next line.
            breakdown += "\nCash required: " + (cash + ((Carrier && CartCurrency == Currency) ? CartFee : 0)).ToString("N0") + " " + localName;
            if (Carrier && CartCurrency != Currency) breakdown += " + " + CartFee.ToString("N0") + " " + PlayerGold.GetCurrencyName(CartCurrency);
            return breakdown;
        }
        internal List<TradeUnit> Units = new List<TradeUnit>();
    }
}
