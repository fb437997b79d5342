namespace EconomyOverhaul;

/// <summary>
/// At a hub port the trade book opens in gold, the currency Rules.BookCurrency gives it.
/// </summary>
internal static class FxChronosBookPatch
{
    internal static void Postfix(EconomyUI __instance)
    {
        IslandMarket market = Fields.Get<IslandMarket>(__instance, "currentIsland");
        if (!market) return;
        int currency = Rules.BookCurrency(market.GetPortIndex());
        if (currency < 0 || (int)Fields.Get<Currency>(__instance, "currentPlayerCurrency") == currency) return;
        Fields.Set(__instance, "currentPlayerCurrency", (Currency)currency);
        __instance.RefreshPage();
    }
}
