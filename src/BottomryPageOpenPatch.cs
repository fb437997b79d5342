namespace EconomyOverhaul
{
    /// <summary>CurrencyExchangeUI.OpenUI (Hooks): the bottomry page learns which box opened the window.</summary>
    internal static class BottomryPageOpenPatch
    {
        internal static void Postfix(CurrencyExchangeUI __instance)
        {
            // OfficeBox.Opening holds the box's openUI button while its click runs; another way
            // in passes null, and the page offers nothing.
            BottomryPage.For(__instance).Opened(OfficeBox.Opening);
        }
    }
}
