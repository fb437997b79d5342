namespace EconomyOverhaul;

/// <summary>
/// Opening the trade book brings the exchange up to today and hands the rates to the game, so the
/// book's prices and the loan page's quotes are today's.
/// </summary>
internal static class TradeQuoteOpenPatch
{
    internal static void Postfix(EconomyUI __instance)
    {
        if (!World.Ready) return;
        Fx.AdvanceDay(GameState.day);
        Fx.Sync();
        TradeLoanUI trade = __instance.GetComponent<TradeLoanUI>();
        if (trade) trade.InvalidateQuote();
    }
}
