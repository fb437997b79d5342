using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // After the game draws a receipt, the page redraws it with the saved details.
    [HarmonyPatch(typeof(TradeReceiptsUI), "ShowReceipt")]
    internal static class ReceiptShowPatch
    {
        /// <summary>
        /// Runs after the game has drawn the page, so the saved details replace its text.
        /// </summary>
        private static void Postfix(TradeReceiptsUI __instance, int receipt) => ReceiptPage.Show(__instance, receipt);
    }
    [HarmonyPatch(typeof(TradeReceiptsUI), "ReceiveReceipt")]
    internal static class ReceiptPrintPatch
    {
        /// <summary>
        /// The slip is filed only once the game has received it.
        /// </summary>
        private static void Postfix(TradeReceipt receipt) => TradeReceipts.Printed(receipt);
    }

    // Buying goes through the bulk trade, with the quantity the buy button asks for,
    // in place of the game's own purchase.
    [HarmonyPatch(typeof(EconomyUI), "BuyGood")]
    internal static class BulkBuyPatch
    {
        private static bool Prefix(EconomyUI __instance)
        {
            BulkTrade.Execute(__instance, TradeAction.Buy, BulkTrade.Quantity(Fields.Get<EconomyUIButton>(__instance, "buyButton")));
            // Returning false skips the game's own purchase.
            return false;
        }
    }

    // While the trade book is open, the crouch key does nothing: its single key check
    // is passed through NotInBook.
    [HarmonyPatch(typeof(PlayerCrouching), "Update")]
    internal static class BookCrouchPatch
    {
        internal static bool NotInBook(bool pressed) => pressed && (!EconomyUI.instance || !EconomyUI.instance.uiActive);

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo keyDown = AccessTools.Method(typeof(GameInput), "GetKeyDown");
            var list = instructions.ToList();
            int test = keyDown == null ? -1 : list.FindIndex(c => c.Calls(keyDown));
            // The patch needs exactly one key check; otherwise the method is left as it is, so no
            // other check is altered.
            if (test < 0 || list.Count(c => c.Calls(keyDown)) != 1)
            {
                Plugin.Log?.LogWarning("Crouch key check not found; Ctrl in the trade book may still crouch.");
                return list;
            }
            // Placed straight after the call, so NotInBook changes the result before anything uses
            // it.
            list.Insert(test + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BookCrouchPatch), nameof(NotInBook))));
            return list;
        }
    }
}
