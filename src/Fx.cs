using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul;

/// <summary>
/// The floating exchange. Every currency but gold floats: each day its rate moves with the trade
/// pressure recorded against it, a small daily swing, and a pull back to its table rate; the
/// smoothed rate follows and is the one every price and conversion uses. Rates are coins per unit
/// of value (FxRules). Pressure is in units of value: buying with a currency strengthens it,
/// selling for it weakens it. The state is the save's fx record.
/// </summary>
internal static class Fx
{
    /// <summary>How strongly one day's pressure, in value units, moves a rate.</summary>
    private const double Depth = 200000;
    private const double DailySwing = 0.01;
    private const double Reversion = 0.05;
    private const double Smoothing = 0.25;
    private const int KeptCloses = FxRules.TableDays;

    private static SaveState tracked;
    private static int lastDay;

    internal static FxState State => Ensure();

    /// <summary>
    /// The save's exchange state, made from the table rates when the save has none. A state seen
    /// for the first time counts as advanced to today, so loading never replays days.
    /// </summary>
    internal static FxState Ensure()
    {
        SaveState save = World.State;
        if (save.fx == null)
        {
            double[] rates = Content.Rates();
            int n = rates.Length;
            save.fx = new FxState
            {
                rates = (double[])rates.Clone(),
                basis = (double[])rates.Clone(),
                smooth = (double[])rates.Clone(),
                cargo = new double[n],
                shops = new double[n],
                npc = new double[n],
                closes = new double[0]
            };
        }
        if (!ReferenceEquals(tracked, save))
        {
            tracked = save;
            lastDay = GameState.day;
        }
        return save.fx;
    }

    /// <summary>Writes the smoothed rates into the game's currency market, so its own conversions agree.</summary>
    internal static void Sync()
    {
        FxState s = Ensure();
        CurrencyMarket market = CurrencyMarket.instance;
        if (!market || market.currentPrices == null) return;
        for (int c = 0; c < market.currentPrices.Length && c < s.smooth.Length; c++)
            if (s.smooth[c] > 0) market.currentPrices[c] = (float)s.smooth[c];
    }

    internal static void Validate(FxState s)
    {
        bool Rates(double[] a) => a != null && a.All(x => !double.IsNaN(x) && !double.IsInfinity(x) && x >= 0);
        bool Finite(double[] a) => a == null || a.All(x => !double.IsNaN(x) && !double.IsInfinity(x));
        if (!Rates(s.rates) || !Rates(s.basis) || !Rates(s.smooth)
            || s.basis.Length != s.rates.Length || s.smooth.Length != s.rates.Length
            || !Finite(s.cargo) || !Finite(s.shops) || !Finite(s.npc) || !Finite(s.closes)
            || s.closes != null && s.closes.Any(x => x <= 0))
            throw new InvalidDataException("Invalid exchange rates");
    }

    /// <summary>Moves the rates through every day from the last one advanced up to day.</summary>
    internal static void AdvanceDay(int day)
    {
        FxState s = Ensure();
        while (lastDay < day)
        {
            lastDay++;
            Step(s, lastDay);
        }
    }

    private static void Step(FxState s, int day)
    {
        int[] floats = Content.FloatingCurrencies;
        // Yesterday's close is kept before the rates move; only the table's days are kept.
        double[] close = floats.Select(c => c < s.rates.Length ? s.rates[c] : 1).ToArray();
        double[] closes = (s.closes ?? new double[0]).Concat(close).ToArray();
        int keep = KeptCloses * floats.Length;
        s.closes = closes.Length > keep ? closes.Skip(closes.Length - keep).ToArray() : closes;
        foreach (int c in floats)
        {
            if (c >= s.rates.Length || !(s.rates[c] > 0) || !(s.basis[c] > 0)) continue;
            double pressure = Pressure(s.cargo, c) + Pressure(s.shops, c) + Pressure(s.npc, c);
            double swing = DailySwing * (Noise(day, c) * 2 - 1);
            double log = Math.Log(s.rates[c]) - pressure / Depth + swing + Reversion * Math.Log(s.basis[c] / s.rates[c]);
            s.rates[c] = Math.Max(s.basis[c] / 2, Math.Min(s.basis[c] * 2, Math.Exp(log)));
            s.smooth[c] += (s.rates[c] - s.smooth[c]) * Smoothing;
        }
        Array.Clear(s.cargo, 0, s.cargo.Length);
        Array.Clear(s.shops, 0, s.shops.Length);
        Array.Clear(s.npc, 0, s.npc.Length);
    }

    private static double Pressure(double[] a, int c) => a != null && c < a.Length ? a[c] : 0;

    /// <summary>The same day and currency always give the same value in 0 to 1.</summary>
    private static double Noise(int day, int currency)
    {
        long seed = day * 2654435761L + currency * 40503L + 977L;
        long mixed = (seed ^ seed >> 13) * 1274126177L;
        return (((mixed ^ mixed >> 16) % 10007) + 10007) % 10007 / 10006d;
    }

    /// <summary>A market trades in the gold of a hub's book, otherwise its account's currency.</summary>
    internal static int Currency(IslandMarket m)
    {
        if (!m) return FxRules.GoldCurrency;
        Port port = m.GetPort();
        int index = m.GetPortIndex();
        int book = Rules.BookCurrency(index);
        return book >= 0 ? book : Rules.PortCurrency(index, port ? (int)port.region : 0);
    }

    /// <summary>
    /// What an NPC trader pays (buying) or gets (selling) for one unit at the market, in the
    /// market's coins.
    /// </summary>
    internal static double NpcQuote(IslandMarket port, int good, bool buying)
    {
        return Raw(port, good, buying) * State.smooth[Currency(port)];
    }

    /// <summary>
    /// Prices raw (a value) times factor in the wallet's coins. When the wallet is not the
    /// market's currency the conversion fee of the market's booth is added to a purchase and taken
    /// from a sale, unless feeFree. A price past int range throws OverflowException.
    /// </summary>
    internal static MoneyQuote Quote(int raw, IslandMarket market, int wallet, bool buying, double factor, bool feeFree)
    {
        FxState s = State;
        int local = Currency(market);
        double gross = raw * factor * s.smooth[wallet];
        double share = feeFree || wallet == local ? 0
            : FxRules.BoothFee(buying ? wallet : local, buying ? local : wallet,
                Reputations.Level(Reputations.Account(market)), Reputations.Account(market) == Reputations.Chronos);
        var quote = new MoneyQuote();
        quote.Gross = checked((int)Math.Round(gross, MidpointRounding.AwayFromZero));
        quote.Fee = quote.Gross * share;
        int fee = checked((int)Math.Round(quote.Fee, MidpointRounding.AwayFromZero));
        quote.Total = buying ? checked(quote.Gross + fee) : Math.Max(0, quote.Gross - fee);
        return quote;
    }

    /// <summary>
    /// The book's price for one unit of good at port, in the wallet the book is set to. False when
    /// the port has no live market, the good has no price there, or the price is past int range.
    /// </summary>
    internal static bool TryBookQuote(EconomyUI ui, int port, int good, bool buy, out MoneyQuote quote)
    {
        quote = default(MoneyQuote);
        IslandMarket market = World.Market(port);
        if (!ui || !market || market.currentSupply == null || good <= 0 || good >= market.currentSupply.Length) return false;
        int raw = Raw(market, good, buy);
        if (raw <= 0) return false;
        try
        {
            quote = Quote(raw, market, (int)Fields.Get<Currency>(ui, "currentPlayerCurrency"), buy, 1.0, false);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// The market's value for the next unit: bought at today's supply plus the half-spread, sold at
    /// one more unit of supply less it.
    /// </summary>
    internal static int Raw(IslandMarket market, int good, bool buying)
    {
        float supply = market.currentSupply[good];
        float price = market.GetGoodPriceAtSupply(good, buying ? supply : supply + 1f);
        return Mathf.RoundToInt(price * (float)(1 + (buying ? 1 : -1) * Rules.Spread(price)));
    }

    /// <summary>
    /// Books a trade's pressure against a floating currency and returns it (0 for gold): the coins'
    /// value, pushing toward strength when buying and weakness when selling.
    /// </summary>
    internal static double Record(int currency, double coins, bool buying, TradeSource source)
    {
        FxState s = State;
        if (!FxRules.Floats(currency) || currency >= s.smooth.Length || !(s.smooth[currency] > 0) || !(coins > 0)) return 0;
        double value = coins / s.smooth[currency];
        double[] book = Source(s, source);
        book[currency] += buying ? value : -value;
        return value;
    }

    /// <summary>
    /// A sale's pressure. When the unit sold carried the pressure of its purchase, that is taken
    /// back first, so a unit bought and sold again moves the rates only by the sale.
    /// </summary>
    internal static void RecordSale(int currency, double coins, TradeSource source, bool changedPressure, int purchaseCurrency, double purchasePressure)
    {
        FxState s = State;
        double[] book = Source(s, source);
        if (changedPressure && purchaseCurrency >= 0 && purchaseCurrency < book.Length) book[purchaseCurrency] -= purchasePressure;
        Record(currency, coins, false, source);
    }

    /// <summary>
    /// Takes the purchase pressure a cargo record carries off the record: currency is its currency
    /// and pressure its amount. False when the item carries none.
    /// </summary>
    internal static bool PurchasePressure(ShipItem item, out int currency, out double pressure)
    {
        currency = -1;
        pressure = 0;
        CargoState record = CargoRecords.Of(item);
        if (record == null || !(record.fxPressure > 0)) return false;
        currency = record.fxCurrency;
        pressure = record.fxPressure;
        record.fxPressure = 0;
        return true;
    }

    private static double[] Source(FxState s, TradeSource source)
    {
        int n = s.rates.Length;
        switch (source)
        {
            case TradeSource.Shop: return s.shops ??= new double[n];
            case TradeSource.Npc: return s.npc ??= new double[n];
            default: return s.cargo ??= new double[n];
        }
    }
}
