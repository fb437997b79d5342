/*
 * Harmony patches connect the game's rumor, price-report, economy-UI and save code to the mod's
 * Fleet, Economy, Rules and TradeBook logic, alongside plain serializable state records. Once
 * World.Ready is set, Fleet supplies the rumor text, and the drink amount on offer is exposed
 * through Fleet.RumorDrink for the length of one call. Rules can also refuse a newly offered
 * drink. While Economy.BatchDepth is nonzero, the game's own self price report is suppressed. The
 * trade book opens with the economy UI, closes with it, and is hidden during each step of the save
 * coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using Crest;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    [HarmonyPatch(typeof(PortRumors), "GenerateRumorText")]
    internal static class TraderRumorPatch
    {
        static bool Prefix(PortRumors __instance, int level, ref string __result)
        {
            // Until the world is ready the original runs; after that, returning false skips it, so
            // Fleet's text for this port and level is used instead of the game's.
            if (!World.Ready) return true;
            __result = Fleet.Rumor(__instance.GetComponent<Port>().portIndex, level);
            return false;
        }
    }

    internal static class RumorDrinkPatch
    {
        /// <summary>
        /// Unity's bool conversion turns a missing or destroyed bottle into -1; otherwise the
        /// amount is rounded, for example 2.6 becomes 3.
        /// </summary>
        internal static void Prefix(ShipItemBottle ___currentDrink) { Fleet.RumorDrink = ___currentDrink ? Mathf.RoundToInt(___currentDrink.amount) : -1; }
        /// <summary>
        /// A finalizer runs even when the original throws, so the recorded amount never outlives
        /// the call; the exception is returned unchanged.
        /// </summary>
        internal static Exception Finalizer(Exception __exception) { Fleet.RumorDrink = -1; return __exception; }
    }

    internal static class RumorRefusedDrinkPatch
    {
        internal static void Prefix(ShipItemBottle ___currentDrink, out ShipItemBottle __state) { __state = ___currentDrink; }
        internal static void Postfix(TavernRumorsDude __instance, ref ShipItemBottle ___currentDrink, ShipItemBottle __state)
        {
            // The new drink stands if it was cleared, left unchanged, or has a rounded amount that
            // Rules accepts.
            if (!___currentDrink || ___currentDrink == __state || Rules.RumorAccepted(Mathf.RoundToInt(___currentDrink.amount))) return;
            // A refused drink is undone by restoring the previous bottle, and the button is shown
            // only if that bottle exists.
            ___currentDrink = __state;
            if (__instance.drinkButton) __instance.drinkButton.SetActive(__state);
        }
    }


    [Serializable]
    public sealed class ReportState
    {
        public int port;
        public int day;
        public bool approved;
        public float cap;
        public float[] supply, values;
        public int[] buy, sell;
        public float surplus, deficit;
    }

    [Serializable]
    public sealed class DepartureState
    {
        public int boat, origin, destination;
        public string group;
        public double departure, arrival, calendarHour;
        public int[] goods;
    }

    [HarmonyPatch(typeof(IslandMarket), "UpdateSelfPriceReport")]
    internal static class SelfReportPatch
    {
        /// <summary>
        /// A nonzero depth skips the original, and the postfix does nothing either, so capture only
        /// happens at depth zero.
        /// </summary>
        static bool Prefix() { return Economy.BatchDepth == 0; }
        static void Postfix(IslandMarket __instance) { if (Economy.BatchDepth == 0) Economy.CaptureReport(__instance); }
    }

    [HarmonyPatch(typeof(IslandMarket), "ReceivePriceReports")]
    internal static class ReceivePriceReportsPatch
    {
        static void Prefix(IslandMarket __instance, PriceReport[] reports)
        {
            // A null reports array counts as zero reports.
            Economy.EnsureKnownPrices(__instance, reports != null ? reports.Length : 0, false);
        }
    }

    [Serializable]
    public sealed class BookSnapshot
    {
        public int id, port, day;
        public double seen;
        public int[] buy, sell;
    }

    [Serializable]
    public sealed class BookEntry
    {
        public int snapshot, port, boat, home;
        public string group;
        public double seen;
    }

    internal static class TradeBookOpenPatch
    {
        [HarmonyPriority(Priority.First)]
        internal static void Postfix(EconomyUI __instance) { TradeBook.Open(__instance); }
    }

    internal static class TradeBookClosePatch
    {
        internal static void Prefix() { TradeBook.Close(); }
        internal static void Postfix() { TradeBook.Closed(); }
    }

    internal static class TradeBookSavePatch
    {
        // The game writes the file from an enumerator; keep the view out of that capture.
        internal static MethodBase TargetMethod()
        {
            // The target is the MoveNext of the enumerator that DoSaveGame returns, so the prefix
            // and finalizer wrap every step of the save rather than just its start.
            return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SaveLoadManager), "DoSaveGame"));
        }
        /// <summary>
        /// __state records whether the view was actually hidden, so only that case is reshown.
        /// </summary>
        internal static void Prefix(out bool __state) { __state = TradeBook.HideView(); }
        internal static Exception Finalizer(Exception __exception, bool __state)
        {
            // The view is restored after every step, whether the save succeeds or throws.
            if (__state) TradeBook.ShowView();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(EconomyUI), "ShowGoodPage")]
    internal static class TradeBookAgePatch
    {
        // Rewrites the single "report day > 0" check on the goods page to compare against
        // int.MinValue; any other match count fails loudly on install.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            FieldInfo day = AccessTools.Field(typeof(PriceReport), "day");
            int rewritten = 0;
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (!code[i].LoadsField(day, false) || code[i + 1].opcode != OpCodes.Ldc_I4_0
                    || code[i + 2].opcode != OpCodes.Bgt_S && code[i + 2].opcode != OpCodes.Bgt) continue;
                // Take `ldfld day; ldc.i4.0; bgt`, which becomes a comparison of day against
                // int.MinValue: a report with day 0, which failed before, now takes the branch.
                code[i + 1].opcode = OpCodes.Ldc_I4;
                code[i + 1].operand = int.MinValue;
                rewritten++;
            }
            if (rewritten != 1) throw new InvalidOperationException("Trade book age hook does not match this game version");
            return code;
        }
    }

}
