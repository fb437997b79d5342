namespace EconomyOverhaul
{
    /// <summary>
    /// CurrencyExchangeUIButton.OnActivate (Hooks): while the bottomry page lies over the window,
    /// its exchange buttons rest; those that close the window still work.
    /// </summary>
    internal static class BottomryPageClickPatch
    {
        internal static bool Prefix(CurrencyExchangeUIButton __instance)
        {
            var page = __instance ? __instance.GetComponentInParent<BottomryPage>() : null;
            if (!page || !page.Open) return true;
            string function = Fields.Get<object>(__instance, "function")?.ToString() ?? "";
            return function.IndexOf("close", System.StringComparison.OrdinalIgnoreCase) >= 0
                || function.IndexOf("exit", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
