using System;
using System.Globalization;

namespace EconomyOverhaul;

/// <summary>
/// Rules of the exchange: the gold row of regions.csv, which currencies float, the booth's fee and
/// the five-day rate table. Rates are coins of a currency per unit of value, so a higher rate is a
/// weaker coin; gold's rate is Gold.
/// </summary>
internal static class FxRules
{
    /// <summary>Table rows are days ago (0 today, 1 to 4 the closes before); columns the floating currencies in order.</summary>
    internal const int TableDays = 5;
    internal const int TableColumns = 3;
    private const double TableCoins = 1000;

    internal static double Gold => Content.Gold.Rate;
    internal static int GoldCurrency => Content.Gold.Currency;

    internal static bool Floats(int currency) => Content.Floating(currency);

    /// <summary>
    /// The booth's fee as a share of what is exchanged: 5% at level 0, 0.4% less per level, 1% at
    /// level 10. The Chronos booth charges half. Exchanging a currency for itself, or between two
    /// that don't float, costs nothing.
    /// </summary>
    internal static double BoothFee(int sold, int bought, int reputation, bool chronos = false)
    {
        if (sold == bought || !Floats(sold) && !Floats(bought)) return 0;
        double fee = Math.Max(0.01, 0.05 - 0.004 * Math.Max(0, Math.Min(10, reputation)));
        return chronos ? fee / 2 : fee;
    }

    /// <summary>
    /// Gold coins for 1000 coins of the column's currency, row days ago: today from the live rates,
    /// earlier days from the saved closes. NaN where the day or the currency is unknown.
    /// </summary>
    internal static double TableValue(FxState state, int row, int column)
    {
        double rate = Rate(state, row, column);
        return rate > 0 ? TableCoins / rate * Gold : double.NaN;
    }

    internal static string TableText(double value)
    {
        return double.IsNaN(value) || double.IsInfinity(value) ? "-" : value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>1 where the coin is stronger than the day before, -1 where weaker, 0 when equal or unknown.</summary>
    internal static int Trend(FxState state, int row, int column)
    {
        double now = TableValue(state, row, column), before = TableValue(state, row + 1, column);
        if (double.IsNaN(now) || double.IsNaN(before) || now == before) return 0;
        return now > before ? 1 : -1;
    }

    /// <summary>
    /// closes holds one block per past day, oldest first, each block one rate per floating
    /// currency; the last block is yesterday's close.
    /// </summary>
    private static double Rate(FxState state, int row, int column)
    {
        int[] floats = Content.FloatingCurrencies;
        if (state == null || row < 0 || column < 0 || column >= floats.Length) return double.NaN;
        int currency = floats[column];
        if (row == 0) return state.rates != null && currency < state.rates.Length ? state.rates[currency] : double.NaN;
        int width = floats.Length;
        int days = state.closes == null || width == 0 ? 0 : state.closes.Length / width;
        int day = days - row;
        return day >= 0 ? state.closes[day * width + column] : double.NaN;
    }
}
