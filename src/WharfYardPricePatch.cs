using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Hull cleaning and repair are the Shipyard's two add-ons; the preview's lines say each price and the total. A wharf yard's order takes both free: the two lines go out of the price and the preview is changed to match. Every other yard keeps both priced.
    [HarmonyPatch(typeof(Shipyard), "UpdateOrder", new System.Type[] { typeof(bool) })]
    internal static class WharfYardPricePatch
    {
        private static bool warned;
        // Each flag limits its message to one per session: warned covers a missing line, failed
        // covers an exception.
        private static bool failed;

        // Last priority: the mods that rewrite the preview's lines run before this, and their lines are the ones read here and told apart.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Shipyard __instance, bool __runOriginal)
        {
            if (!__runOriginal || !OfficeWharves.IsYard(__instance)) return;
            try
            {
                var uiText = ShipyardUI.instance ? ShipyardUI.instance.shipyardOrderText : null;
                if (!uiText) return;
                var lines = Fields.Get<List<string>>(uiText, "lines");
                var kinds = new List<string[]>();
                // Returns the price that was freed and fills kinds with pairs: [0] is a line's
                // priced text, [1] is its zero-price text.
                var free = Rules.FreeAtWharf(lines, kinds);
                // Warns once when cleaning or repair is ordered but no preview line ends with its
                // label; the order is then charged in full.
                if (!warned && (__instance.IncludeHullCleaning() || __instance.IncludeRepair()) && !lines.Any(l => l != null && (l.EndsWith(": hull cleaning", StringComparison.Ordinal) || l.EndsWith(": hull repair", StringComparison.Ordinal))))
                { warned = true; Plugin.Log.LogWarning("Trade office: a wharf yard's order has no hull cleaning or repair line to make free (another mod changed the order?); charged as the order says."); }
                // Nothing freed: the total and the text stay as the game wrote them.
                if (free == 0) return;
                // Example: a total of 500 with 120 for cleaning and 80 for repair freed gives free
                // 200 and total 300.
                var total = Fields.Get<int>(__instance, "currentOrderTotal") - free;
                Fields.Set(__instance, "currentOrderTotal", total);
                var currency = PlayerGold.GetCurrencyName(__instance.region);
                var text = Fields.Get<string>(__instance, "currentOrderText") ?? "";
                // Each free line's " text: price" becomes its zero; the game's "\n\n TOTAL: N" is cut and one kept at the new total, the same line shape it is written with elsewhere.
                foreach (var kind in kinds)
                {
                    // Only the last match is swapped; a pair with no match leaves the text
                    // unchanged.
                    var at = text.LastIndexOf(kind[0], StringComparison.Ordinal);
                    if (at >= 0) text = text.Substring(0, at) + kind[1] + text.Substring(at + kind[0].Length);
                }
                var cut = text.LastIndexOf("\n\n TOTAL: ", StringComparison.Ordinal);
                // With no TOTAL line present, the new one is simply added to the end.
                if (cut >= 0) text = text.Substring(0, cut);
                Fields.Set(__instance, "currentOrderText", text + "\n\n TOTAL: " + total + " " + currency);
                uiText.SetTotalLine(Rules.OrderTotalLine(total, currency));
                uiText.DisplayCurrentText();
            }
            catch (Exception e) { if (!failed) { failed = true; Plugin.Log.LogWarning("Trade office: a wharf yard's free order not applied (charged as the order says): " + e); } }
        }
    }

}
