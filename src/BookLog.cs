using System;
using System.Collections.Generic;

namespace EconomyOverhaul
{
    /// <summary>
    /// Error log of the trade book's added controls. They run every frame, so a failure that
    /// repeats is logged the first time only.
    /// </summary>
    internal static class BookLog
    {
        private static readonly HashSet<string> logged = new HashSet<string>();

        internal static void Error(string what, Exception e)
        {
            // Known by the step that failed and the error's kind and text.
            if (!logged.Add(what + "|" + e.GetType().FullName + "|" + e.Message)) return;
            Plugin.Log?.LogError("Trade book: error while " + what + " (logged once): " + e);
        }
    }
}
