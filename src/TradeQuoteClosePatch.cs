namespace EconomyOverhaul;

/// <summary>
/// Closing the trade book drops the loan page's quote, so the next opening quotes afresh.
/// </summary>
internal static class TradeQuoteClosePatch
{
    internal static void Postfix(EconomyUI __instance)
    {
        TradeLoanUI trade = __instance ? __instance.GetComponent<TradeLoanUI>() : null;
        if (trade) trade.InvalidateQuote();
    }
}
