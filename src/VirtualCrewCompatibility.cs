/*
 * Hooks Virtual Crew by reflection. Around the supercargo's port sale, a prefix stores the item,
 * its loan, the market, the currency index and the player's balance in one static Sale. The price
 * postfix reads that Sale to scale the price by cargo condition, and the sale postfix settles the
 * loan with the balance gained. A finalizer clears the Sale and the loan hold whether or not the
 * sale threw. Separately, the steward's water-source check is forced false for any financed
 * bottle. The sale hooks and the steward hook install independently.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EconomyOverhaul;

/// <summary>
/// Virtual Crew's supercargo may sell the cargo an inactive ship holds at a port. When financed
/// cargo is sold that way its loan is settled at the sale, and the crew's price counts the cargo's
/// damage. No other rule is changed.
/// </summary>
internal static class VirtualCrewCompatibility
{
    internal const string Guid = "com.zorkinian.virtualcrew";

    /// <summary>
    /// Before is the balance in Currency taken before the sale; the difference afterwards is what
    /// the sale paid.
    /// </summary>
    private sealed class Sale
    {
        internal ShipItem Item;
        internal CargoState Loan;
        internal IslandMarket Market;
        internal int Currency;
        internal int Before;
    }

    /// <summary>
    /// Only one sale is tracked; Begin replaces it and End clears it.
    /// </summary>
    private static Sale sale;

    internal static void Install(Harmony harmony)
    {
        var supercargo = FindType("SailwindVirtualCrew.SupercargoTradeService");
        var manager = FindType("SailwindVirtualCrew.VirtualCrewManager");
        // Install gives up only if both types are missing; if one is found, its own hook is still
        // attempted below.
        if (supercargo == null && manager == null)
        {
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid)) Plugin.Log?.LogWarning("Virtual Crew compatibility unavailable: its classes changed.");
            return;
        }

        var seafarerSell = supercargo == null ? null : AccessTools.Method(supercargo, "TrySellCargoAtPort", new[] { typeof(ShipItem), typeof(IslandMarket), typeof(int) });
        var seafarerPrice = supercargo == null ? null : AccessTools.Method(supercargo, "GetSellPrice", new[] { typeof(IslandMarket), typeof(int), typeof(int) });
        if (seafarerSell == null || seafarerSell.ReturnType != typeof(bool) || seafarerPrice == null || seafarerPrice.ReturnType != typeof(int))
        {
            Plugin.Log?.LogWarning("Virtual Crew sale compatibility unavailable: SupercargoTradeService.TrySellCargoAtPort or GetSellPrice changed.");
        }
        else
        {
            // Prefix Begin, postfix Sold, no transpiler, finalizer End.
            harmony.Patch(seafarerSell,
                new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(Begin)),
                new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(Sold)),
                null,
                new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(End)));
            // Outside a tracked sale, Sale is null and the price is returned unchanged.
            harmony.Patch(seafarerPrice, null, new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(Price)));
            Plugin.Log?.LogInfo("Virtual Crew: the crew's sale of financed cargo repays its loan; their price counts the cargo's damage.");
        }

        var steward = manager == null ? null : AccessTools.Method(manager, "IsStewardWaterSource");
        if (steward == null || steward.ReturnType != typeof(bool) || steward.GetParameters().FirstOrDefault()?.ParameterType != typeof(ShipItemBottle))
        {
            Plugin.Log?.LogWarning("Virtual Crew steward compatibility unavailable: VirtualCrewManager.IsStewardWaterSource changed.");
            return;
        }
        harmony.Patch(steward, null, new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(Water)));
        Plugin.Log?.LogInfo("Virtual Crew: the steward draws no water from a financed barrel.");
    }

    private static void Begin(ShipItem item, IslandMarket market)
    {
        // Cleared first, so a failed check below leaves no stale Sale from an earlier call.
        sale = null;
        var currency = GameState.currentCurrency;
        // The bounds check keeps the later PlayerGold.currency[Currency] read in range.
        if (!World.Ready || !item || PlayerGold.currency == null || currency < 0 || currency >= PlayerGold.currency.Length) return;
        sale = new Sale { Item = item, Loan = Loans.Find(item), Market = market, Currency = currency, Before = PlayerGold.currency[currency] };
        // The hold is released by End passing null.
        if (sale.Loan != null) Loans.HoldForCrewSale(sale.Loan);
    }

    private static void Price(ref int __result)
    {
        // the crew's price counts the cargo's damage
        if (sale != null && sale.Item) __result = Rules.CrewSalePrice(__result, CargoCondition.Factor(sale.Item));
    }

    private static void Sold(bool __result)
    {
        // Settles only when the sale succeeded and the cargo carries a loan.
        if (sale?.Loan == null || !__result || !World.Ready) return;
        // The amount passed is the balance gain: 1200 before and 1450 after gives 250. The checked
        // keyword turns an int overflow into an exception, which is logged here rather than
        // escaping into the crew's sale.
        try { Loans.SettleCrewSale(sale.Loan, checked(PlayerGold.currency[sale.Currency] - sale.Before), sale.Currency, sale.Market); }
        catch (Exception e) { Plugin.Log?.LogWarning($"Virtual Crew: a financed crate's loan was not settled: {e.Message}"); }
    }

    /// <summary>
    /// Returning __exception unchanged rethrows any error from the sale; the cleanup above still
    /// runs first.
    /// </summary>
    private static Exception End(Exception __exception)
    {
        sale = null;
        Loans.HoldForCrewSale(null);
        return __exception;
    }

    /// <summary>
    /// The steward draws no water from a financed barrel.
    /// </summary>
    private static void Water(ShipItemBottle bottle, ref bool __result)
    {
        // Only turns true into false; a bottle that was already refused stays refused.
        if (__result && World.Ready && Loans.Find(bottle) != null) __result = false;
    }

    /// <summary>
    /// Returns the first match among loaded assemblies, or null if none has the type.
    /// </summary>
    internal static Type FindType(string name) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);
}
