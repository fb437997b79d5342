/*
 * Hooks this mod into three other BepInEx plugins when they are present, and lists the mod's own
 * lifecycle hooks. Each Install finds the other plugin's types by full name across the loaded
 * assemblies, checks the methods' parameters and return types, then patches them with Harmony;
 * when a lookup or check fails it logs a warning and skips only that part. Virtual Crew's sale
 * patches share one static Sale: the prefix captures it, the price and result postfixes read it,
 * and the finalizer clears it. Lifecycle keeps delegate arrays that the rest of the mod invokes on
 * reset, load, save, day change, each frame and uninstall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    static class VirtualCrewCompatibility
    {
        internal const string Guid = "com.zorkinian.virtualcrew";
        /// <summary>
        /// Set by Begin, read by Price and Sold, and cleared by End, so it holds one in-progress
        /// crew sale at a time.
        /// </summary>
        static Sale sale;
        /// <summary>
        /// Install nulls all five reflected members together when any is missing, so ClearPending
        /// and Traded test just one of them.
        /// </summary>
        static FieldInfo pendingSale, pendingPurchase;
        static MethodInfo instance, recordSale, recordPurchase;
        static bool payWarned;

        internal static void Install(Harmony harmony)
        {
            // Returns the first loaded assembly's match, or null when the plugin is not loaded.
            Type Find(string name) => AppDomain.CurrentDomain.GetAssemblies().Select(i => i.GetType(name, false)).FirstOrDefault(t => t != null);
            var service = Find("SailwindVirtualCrew.SupercargoTradeService");
            var crew = Find("SailwindVirtualCrew.VirtualCrewManager");
            if (service == null && crew == null)
            {
                // Warns only when the plugin is registered under its Guid, so players who lack it
                // see nothing.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid)) Plugin.Log?.LogWarning("Virtual Crew compatibility unavailable: its classes changed.");
                return;
            }
            var sell = service == null ? null : AccessTools.Method(service, "TrySellCargoAtPort", new[] { typeof(ShipItem), typeof(IslandMarket), typeof(int) });
            var price = service == null ? null : AccessTools.Method(service, "GetSellPrice", new[] { typeof(IslandMarket), typeof(int), typeof(int) });
            // Both methods must match exactly, because the patches bind the target's arguments and
            // result by name and type.
            if (sell == null || sell.ReturnType != typeof(bool) || price == null || price.ReturnType != typeof(int))
                Plugin.Log?.LogWarning("Virtual Crew sale compatibility unavailable: SupercargoTradeService.TrySellCargoAtPort or GetSellPrice changed.");
            else
            {
                // Arguments are original, prefix, postfix, transpiler and finalizer; End runs as a
                // finalizer, so it clears the sale and the loan hold even when the crew's sale
                // throws.
                harmony.Patch(sell, new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(Begin)), new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(Sold)), null, new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(End)));
                // Price acts only while Begin's sale is set, so GetSellPrice calls made outside
                // TrySellCargoAtPort keep their own result.
                harmony.Patch(price, postfix: new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(Price)));
                Plugin.Log?.LogInfo("Virtual Crew: the crew's sale of financed cargo repays its loan; their price counts the cargo's damage.");
            }

            var water = crew == null ? null : AccessTools.Method(crew, "IsStewardWaterSource");
            // Water binds the first parameter as a ShipItemBottle, so any other first parameter
            // type disables the patch.
            var bottle = water?.GetParameters().FirstOrDefault()?.ParameterType;
            if (water == null || water.ReturnType != typeof(bool) || bottle != typeof(ShipItemBottle))
                Plugin.Log?.LogWarning("Virtual Crew steward compatibility unavailable: VirtualCrewManager.IsStewardWaterSource changed.");
            else
            {
                harmony.Patch(water, postfix: new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(Water)));
                Plugin.Log?.LogInfo("Virtual Crew: the steward draws no water from a financed barrel.");
            }

            var state = Find("SailwindVirtualCrew.CrewPayPatchState");
            pendingSale = state == null ? null : AccessTools.Field(state, "PendingEconomySale");
            pendingPurchase = state == null ? null : AccessTools.Field(state, "PendingEconomyPurchase");
            instance = crew == null ? null : AccessTools.PropertyGetter(crew, "Instance");
            recordSale = crew == null ? null : AccessTools.Method(crew, "RecordCargoSale", new[] { typeof(ShipItem), typeof(int), typeof(int) });
            recordPurchase = crew == null ? null : AccessTools.Method(crew, "RecordCargoPurchase", new[] { typeof(ShipItem), typeof(int), typeof(int) });
            // All or nothing: a missing member, or a field or Instance getter that is not static,
            // disables crew pay recording entirely.
            if (pendingSale == null || !pendingSale.IsStatic || pendingPurchase == null || !pendingPurchase.IsStatic ||
                instance == null || !instance.IsStatic || recordSale == null || recordPurchase == null)
            {
                pendingPurchase = null;
                pendingSale = null;
                recordPurchase = null;
                recordSale = null;
                instance = null;
                Plugin.Log?.LogWarning("Virtual Crew crew pay compatibility unavailable: its CrewPayPatchState or VirtualCrewManager's cargo records changed.");
                return;
            }
            // Priority.First puts this postfix ahead of lower-priority postfixes on SellGood and
            // BuyGood.
            var clear = new HarmonyMethod(typeof(VirtualCrewCompatibility), nameof(ClearPending)) { priority = Priority.First };
            harmony.Patch(AccessTools.Method(typeof(EconomyUI), "SellGood"), null, clear);
            harmony.Patch(AccessTools.Method(typeof(EconomyUI), "BuyGood"), null, clear);
            Plugin.Log?.LogInfo("Virtual Crew: its crew pay counts each crate the trade book buys or sells, at this mod's price.");
        }

        internal static void ClearPending()
        {
            // pendingSale is null when Install found Virtual Crew's pay members missing; that is
            // the only case the test guards.
            if (pendingSale == null) return;
            try
            {
                pendingSale.SetValue(null, null);
                pendingPurchase.SetValue(null, null);
            }
            catch(Exception e) { PayWarning(e); }
        }

        /// <summary>
        /// Records each unit of a valid trade-book batch with Virtual Crew, at the unit's quoted
        /// total and the batch currency.
        /// </summary>
        internal static void Traded(TradeBatch batch, List<Good> staged)
        {
            if (recordSale == null || batch == null || !batch.Valid) return;
            try
            {
                var crew = instance.Invoke(null, null);
                if (crew == null) return;
                bool selling = batch.Action == TradeAction.Sell;
                for (int i = 0; i < batch.Units.Count; i++)
                {
                    // Sold crates come from the batch unit; bought crates come from staged at the
                    // same index, so with 3 units and 2 staged goods the third purchase is
                    // skipped.
                    Good cargo = selling ? batch.Units[i].Cargo : staged != null && i < staged.Count ? staged[i] : null;
                    var item = cargo ? cargo.GetComponent<ShipItem>() : null;
                    if (item) (selling ? recordSale : recordPurchase).Invoke(crew, new object[] { item, batch.Units[i].Quote.Total, batch.Currency });
                }
            }
            catch(Exception e) { PayWarning(e); }
        }

        /// <summary>
        /// Warns once per session at most, since nothing shown resets payWarned; reflection wraps a
        /// target's exception, so the inner message is logged.
        /// </summary>
        static void PayWarning(Exception e)
        {
            if (payWarned) return;
            payWarned = true;
            Plugin.Log?.LogWarning("Virtual Crew: a trade-book trade's crew pay was not recorded: " + (e.InnerException ?? e).Message);
        }

        /// <summary>
        /// Clears sale first so that any failed check leaves no stale sale behind; the wallet
        /// balance captured in Before lets Sold compute proceeds.
        /// </summary>
        static void Begin(ShipItem item, IslandMarket market)
        {
            sale = null;
            int currency = GameState.currentCurrency;
            // Rejects a currency index outside PlayerGold.currency, since Sold indexes that array
            // with it.
            if (!World.Ready || !item || PlayerGold.currency == null || currency < 0 || currency >= PlayerGold.currency.Length) return;
            sale = new Sale { Item = item, Loan = Loans.Find(item), Market = market, Currency = currency, Before = PlayerGold.currency[currency] };
            // End releases the hold by passing null.
            if (sale.Loan != null) Loans.HoldForCrewSale(sale.Loan);
        }

        static void Price(ref int __result)
        {
            // Scales the crew's price by the crate's condition factor through Rules.CrewSalePrice.
            if (sale != null && sale.Item) __result = Rules.CrewSalePrice(__result, CargoCondition.Factor(sale.Item));
            // Out-of-trade cargo gets a flat 25, overriding the scaled price above.
            if (sale != null && sale.Item && CargoCondition.OutOfTrade(sale.Item)) __result = 25;
        }

        static void Sold(bool __result)
        {
            var s = sale;
            // Settles only a financed crate whose sale succeeded.
            if (s?.Loan == null || !__result || !World.Ready) return;
            // Proceeds are the wallet's gain over the sale, e.g. 1000 before and 1240 after passes
            // 240; checked makes an overflow throw, so the loan stays unsettled and a warning is
            // logged.
            try { Loans.SettleCrewSale(s.Loan, checked(PlayerGold.currency[s.Currency] - s.Before), s.Currency, s.Market); }
            catch (Exception e) { Plugin.Log?.LogWarning("Virtual Crew: a financed crate's loan was not settled: " + e.Message); }
        }

        static Exception End(Exception __exception)
        {
            sale = null;
            Loans.HoldForCrewSale(null);
            // Returning __exception unchanged rethrows any exception from the crew's sale; null
            // means there was none.
            return __exception;
        }

        static void Water(ShipItemBottle bottle, ref bool __result)
        {
            // Only ever turns true into false, for bottles that have a loan record.
            if (__result && World.Ready && Loans.Find(bottle) != null) __result = false;
        }

        /// <summary>
        /// Searches the same way as Install's local Find, but is available to other code.
        /// </summary>
        internal static Type FindType(string name) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);

        sealed class Sale { internal ShipItem Item; internal CargoState Loan; internal IslandMarket Market; internal int Currency, Before; }
    }

    static class ScrambledSeasCompatibility
    {
        internal const string Guid = "com.nandbrew.scrambledseas";

        internal static void Install(Harmony harmony)
        {
            // The plus sign is reflection's separator for a nested type.
            var patch = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ScrambledSeas.Patches+StartNewGamePatch", false)).FirstOrDefault(t => t != null);
            if (patch == null)
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid)) Plugin.Log?.LogWarning("Scrambled Seas start compatibility unavailable: its start routine changed.");
                return;
            }
            var start = AccessTools.Method(patch, "MovePlayerToStartPos");
            if (start == null || start.ReturnType != typeof(IEnumerator))
            {
                Plugin.Log?.LogWarning("Scrambled Seas start compatibility unavailable: its start routine changed.");
                return;
            }
            // Gate reads the first argument as a StartMenu, so that parameter type is required.
            if (start.GetParameters().FirstOrDefault()?.ParameterType != typeof(StartMenu))
            {
                Plugin.Log?.LogWarning("Scrambled Seas start compatibility unavailable: its start routine changed.");
                return;
            }
            harmony.Patch(start, postfix: new HarmonyMethod(typeof(ScrambledSeasCompatibility), nameof(Gate)));
            Plugin.Log?.LogInfo("Scrambled Seas: its new-game start runs on time; play begins once the economy is prepared.");
        }

        /// <summary>
        /// Replaces the returned coroutine with Startup.StartOnTime wrapping it; with no arguments
        /// the menu passed is null.
        /// </summary>
        static void Gate(ref IEnumerator __result, object[] __args) => __result = Startup.StartOnTime(__result, __args.Length != 0 ? __args[0] as StartMenu : null);
    }

    static class NandCommandCompatibility
    {
        internal const string Guid = "com.nandbrew.nandcommand";

        internal static void Install(Harmony harmony)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("NANDCommand.Commands.SetLevelCommand", false)).FirstOrDefault(t => t != null);
            // Returns silently when the plugin is absent, since this type is the only check.
            if (type == null) return;
            var run = AccessTools.Method(type, "OnRun", new[] { typeof(List<string>) });
            if (run == null)
            {
                Plugin.Log?.LogWarning("NANDcommand SetLevel compatibility unavailable: command signature changed.");
                return;
            }
            harmony.Patch(run, new HarmonyMethod(typeof(NandCommandCompatibility), nameof(SetLevel)));
            var usage = AccessTools.PropertyGetter(type, "Usage");
            if (usage != null) harmony.Patch(usage, postfix: new HarmonyMethod(typeof(NandCommandCompatibility), nameof(Usage)));
            Plugin.Log?.LogInfo("NANDcommand: SetLevel 3 <level 0-10> now controls Chronos reputation.");
        }

        static void Usage(ref string __result) => __result = "<region (0-2 native, 3 Chronos)> <level (0-10)>";

        /// <summary>
        /// Harmony binds __0 to the command's first argument by position; returning true lets the
        /// original command run for other regions, false skips it.
        /// </summary>
        internal static bool SetLevel(List<string> __0)
        {
            if (__0 == null || __0.Count == 0 || !int.TryParse(__0[0], out int region) || region != Reputations.Chronos) return true;
            string result;
            // For example, arguments "3" and "11" fail the 0 to 10 range and yield the usage text.
            if (__0.Count != 2 || !int.TryParse(__0[1], out int level) || level < 0 || level > 10) result = "Usage: setlevel 3 <level 0-10>";
            else if (!World.Ready || World.Loading || World.SaveBlocked || Startup.BlocksGameplay || GameState.currentlyLoading)
                result = "Chronos reputation unavailable until the economy is ready.";
            else
            {
                // Stores the reputation that Reputations.Required gives for the requested level.
                World.State.chronosReputation = Reputations.Required(Reputations.Chronos, level);
                // Refreshes an open economy page so that it shows the new level.
                if (EconomyUI.instance && EconomyUI.instance.uiActive) EconomyUI.instance.RefreshPage();
                result = "Set Chronos to level " + level + " (" + World.State.chronosReputation + " reputation).";
            }
            Plugin.Log?.LogInfo(result);
            Notice.Show(result);
            return false;
        }
    }

    /// <summary>
    /// Each array holds the hooks for one event; Reset and Uninstall both end with cleanup of
    /// records and missions.
    /// </summary>
    static class Lifecycle
    {
        internal static readonly Action[] Reset =
        {
            Startup.Cancel, TradeBook.Reset, World.Clear, Fleet.BeginRegistrationGrace, Missions.Reset, () => Missions.DeliveredItems.Clear(),
            TarpRecords.Clear, EconomyOverhaul.Uninstall.Reset, VisibleTraders.Reset, Bottomry.ForgetYards
        };

        internal static readonly Action[] Loaded =
        {
            () => Fx.Ensure(), Fx.Sync, Fleet.BeginRegistrationGrace, Economy.Configure, TradeBook.Loaded, Bottomry.Loaded, Rentals.Loaded, TarpRecords.Loaded,
            Missions.Loaded, OfficeFleet.Loaded, World.RefreshMarkets, () => { foreach (CargoCondition condition in new List<CargoCondition>(CargoCondition.Active)) condition.Restore(); },
            Loans.PurgeRemoved
        };

        internal static readonly Action[] Saving =
        {
            () => { foreach (CargoCondition condition in CargoCondition.Active) condition.PrepareSave(); }, CargoRecords.Prune, TradeBook.Collect, () =>
            {
                List<TarpState> tarps = TarpRecords.Records();
                // Splits the tarp records with TarpRecords.FourSpots into two saved lists, and
                // every record lands in exactly one of them.
                World.State.tarps = tarps.Where(TarpRecords.FourSpots).ToList();
                World.State.otherTarps = tarps.Where(t => !TarpRecords.FourSpots(t)).ToList();
            }
        };

        /// <summary>
        /// Each daily hook receives an int argument.
        /// </summary>
        internal static readonly Action<int>[] Day = { Fx.AdvanceDay, TradeBook.AdvanceDay, Rentals.AdvanceDay, Bottomry.AdvanceDay };
        internal static readonly Action<int>[] ReportDay = { Demand.Midnight, Office.Midnight };
        internal static readonly Action[] Frame =
        {
            WoodPlanks.Tick, RentalSign.Poll, OfficeSites.Poll, () => { if (!Startup.Running) Packs.Poll(); },
            () => { if (Startup.IsPreparing) Startup.Pump(250d, 16384); else { World.Tick(); TradeBook.Watch(); } },
            Startup.SaveWhenReady, World.SaveRetryTick, VisibleTraders.Update
        };

        internal static readonly Action[] Uninstall =
        {
            Rentals.EndForUninstall,
            () => { foreach (CargoState loan in World.State.cargo.Where(c => c.loan).ToList()) Loans.Collect(loan); },
            () =>
            {
                // Iterates a copy, so removing each voyage before charging what it owes does not
                // break the loop.
                foreach (BottomryLoan voyage in World.State.bottomry.ToList())
                {
                    World.State.bottomry.Remove(voyage);
                    Bottomry.Charge(voyage, Bottomry.Owed(voyage));
                }
            },
            TarpRecords.Clear,
            () => { int held = Office.Uninstall(); if (held > 0) Plugin.Log.LogInfo("Prepared to uninstall: " + held + " coins of the trade offices' treasuries paid into the wallet."); },
            EconomyOverhaul.Uninstall.RemoveAll, Missions.Reset
        };
    }
}
