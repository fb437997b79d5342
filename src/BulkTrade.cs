/*
 * Turns the trade book's single-item buy into a bulk trade, and stops Ctrl from also making the
 * player crouch while the book is open. The buy prefix reads the buy button, asks BulkTrade for a
 * quantity, and runs the whole trade itself. The crouch transpiler puts a filter call right after
 * the one GetKeyDown call in PlayerCrouching.Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    [HarmonyLib.HarmonyPatch(typeof(EconomyUI), "BuyGood")]
    internal static class BulkBuyPatch
    {
        private static bool Prefix(EconomyUI __instance)
        {
            BulkTrade.Execute(__instance, TradeAction.Buy, BulkTrade.Quantity(Fields.Get<EconomyUIButton>(__instance, "buyButton")));
            // Returning false skips the game's own BuyGood, so the purchase is not made twice.
            return false;
        }
    }

    // Ctrl in the trade book would otherwise also toggle crouching.
    [HarmonyLib.HarmonyPatch(typeof(PlayerCrouching), "Update")]
    internal static class BookCrouchPatch
    {
        /// <summary>
        /// Takes the bool that GetKeyDown left on the stack and pushes it back as false whenever
        /// the economy UI is active.
        /// </summary>
        internal static bool NotInBook(bool pressed)
        {
            return pressed && !(EconomyUI.instance && EconomyUI.instance.uiActive);
        }
        private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var keyDown = HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName("GameInput"), "GetKeyDown");
            var code = instructions.ToList();
            var found = keyDown == null ? -1 : code.FindIndex(c => c.Calls(keyDown));
            // The code is left as it is if GetKeyDown is absent or called more than once, since
            // the filter could then land on the wrong key check.
            if (found < 0 || code.Count(c => c.Calls(keyDown)) != 1)
            {
                Plugin.Log?.LogWarning("Crouch key check not found; Ctrl in the trade book may still crouch.");
                return code;
            }
            // The new call goes straight after GetKeyDown, so its argument is that call's result.
            code.Insert(found + 1, new HarmonyLib.CodeInstruction(
                System.Reflection.Emit.OpCodes.Call,
                HarmonyLib.AccessTools.Method(typeof(BookCrouchPatch), nameof(NotInBook))));
            return code;
        }
    }
}
