/*
 * Tracks cargo bought on credit (cargo records flagged as loans) and settles that debt when the
 * cargo is sold, used up, destroyed, sunk or written off in bankruptcy. Harmony patches catch game
 * actions such as selling, unsealing, drinking, salting, pouring, oakum use, sacrifice, sinking
 * and item removal, and pass them to Loans. Loans debits the lender currency, turns unpaid amounts
 * into reputation penalties and closes the loan. Fractional penalties carry per region in
 * World.State.fractionalPenalty, and fractional rewards carry in a per-save array. Sinking and
 * plunder batch their loans through SinkLoans, which starts the LoanGate pause that blocks new
 * loans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class Loans
    {
        /// <summary>
        /// Loan held by HoldForCrewSale; UnexpectedRemoval leaves this loan open when its item is
        /// removed.
        /// </summary>
        private static CargoState crewSale;
        /// <summary>
        /// The save state that repCarry was built for; when World.State is a different object,
        /// Reward rebuilds the array.
        /// </summary>
        private static SaveState repCarryState;
        /// <summary>
        /// Non-null only between BeginPlunder and EndPlunder; collects financed cargo removed in
        /// that window.
        /// </summary>
        private static List<CargoState> plundered;
        private static double[] repCarry = new double[0];

        /// <summary>
        /// Gold loans are owed in the gold currency; all others are owed in the currency of the
        /// loan's region.
        /// </summary>
        internal static int Currency(CargoState loan)
        {
            return loan.goldLoan ? MarketEntry.FxRules.GoldCurrency : Rules.RegionCurrency(loan.region);
        }
        /// <summary>
        /// Smoothed exchange rate from the FX state; callers pass currency indices as well as
        /// region indices.
        /// </summary>
        internal static double Rate(int region) => MarketEntry.Fx.State.smooth[region];
        /// <summary>
        /// Infinite credit reads "Unlimited"; otherwise the value is converted at the rate and
        /// floored, e.g. 1234.7 at rate 1 shows "1,234".
        /// </summary>
        internal static string Credit(double value, int r) => double.IsPositiveInfinity(value) ? "Unlimited" : Math.Floor(value * Rate(r)).ToString("N0");
        /// <summary>
        /// Sum of reservations over open loans in the region; closed loans no longer count.
        /// </summary>
        internal static double Reserved(int region) => World.State.cargo.Where(c => c.loan && c.region == region).Sum(c => c.reservation);
        internal static double Limit(int region) => Rules.CreditLimit(MarketEntry.Reputations.Level(region));
        /// <summary>
        /// Clamped at zero, so a limit of 500 with 650 reserved gives 0 rather than -150.
        /// </summary>
        internal static double Available(int region) => Math.Max(0, Limit(region) - Reserved(region));

        /// <summary>
        /// Returns the cargo record only for a live item whose SaveablePrefab id maps to a record
        /// still flagged as a loan; destroyed, unsaveable, unfinanced or closed cargo gives null.
        /// </summary>
        internal static CargoState Find(ShipItem item)
        {
            var prefab = (bool)item ? item.GetComponent<SaveablePrefab>() : null;
            CargoState value;
            return prefab && World.Cargo.TryGetValue(prefab.instanceId, out value) && value.loan ? value : null;
        }

        internal static bool Financed(int id)
        {
            CargoState value;
            return World.Cargo.TryGetValue(id, out value) && value.loan;
        }

        /// <summary>
        /// Checks run in order and the first failure is returned; null means a loan may be taken. A
        /// currency of -1 means the region's own currency.
        /// </summary>
        internal static string BlockReason(int region, int currency = -1)
        {
            if (!World.Ready || World.SaveBlocked) return "Economy unavailable";
            if (PlayerGold.currency[currency < 0 ? Rules.RegionCurrency(region) : currency] < 0) return "Negative balance";
            var reason = LoanGate.Reason(region);
            if (reason != null) return reason;
            return Available(region) <= 0 ? "No available credit" : null;
        }

        /// <summary>
        /// Reputation points below zero are passed as zero; Rules.RepaymentPenalty returns the
        /// whole deduction and puts the leftover fraction in remainder.
        /// </summary>
        internal static int DebtPenalty(double penalty, int region, out double remainder)
        {
            return Rules.RepaymentPenalty(penalty, Math.Max(0, MarketEntry.Reputations.Points(region)), out remainder);
        }

        /// <summary>
        /// Zero or negative amounts do nothing. The subtraction is checked, so an overflowing
        /// balance throws before anything is written.
        /// </summary>
        internal static void Debit(int region, int amount, int currency = -1, TransactionCategory category = TransactionCategory.FinanceOther)
        {
            if (amount <= 0) return;
            if (currency < 0) currency = Rules.RegionCurrency(region);
            var before = PlayerGold.currency[currency];
            var after = checked(before - amount);
            double remainder;
            // Half of the newly unpaid amount, plus the fraction carried from earlier debits,
            // becomes the penalty. The new fraction is stored back, so small shortfalls add up
            // across debits.
            var deduction = DebtPenalty(Rules.NewlyUnpaid(before, after, Rate(currency)) * 0.5 + World.State.fractionalPenalty[region], region, out remainder);
            PlayerGold.currency[currency] = after;
            World.State.fractionalPenalty[region] = remainder;
            if (deduction > 0) MarketEntry.Reputations.Change(-deduction, region);
            // Once reputation is spent, the carried fraction is dropped so it can't keep building
            // against an empty reputation.
            if (MarketEntry.Reputations.Points(region) <= 0) World.State.fractionalPenalty[region] = 0;
            if (DayLogs.instance) DayLogs.instance.dayLogs[currency].LogTransaction(-amount, category);
            if (MoneyNotification.instance) MoneyNotification.instance.PlayNotif(-amount, currency);
        }

        /// <summary>
        /// The loan flag is cleared before the Any check, so this loan doesn't count itself. When
        /// it was the region's last open loan, the carried fraction is rounded half up and applied
        /// as one final penalty.
        /// </summary>
        internal static void Close(CargoState c)
        {
            if (c == null || !c.loan) return;
            c.loan = false;
            if (!World.State.cargo.Any(x => x.loan && x.region == c.region))
            {
                var accumulated = World.State.fractionalPenalty[c.region];
                World.State.fractionalPenalty[c.region] = 0;
                double ignored;
                // 0.5 becomes 1 and 0.49 becomes 0; the 1e-8 keeps a value like 0.49999999 from
                // float error counting as 0.5.
                var deduction = DebtPenalty(Math.Floor(accumulated + 0.5 + 1e-8), c.region, out ignored);
                if (deduction > 0) MarketEntry.Reputations.Change(-deduction, c.region);
            }
        }

        /// <summary>
        /// Unfinanced items keep the full gross.
        /// </summary>
        internal static int SettleSale(ShipItem item, int gross, int currency, IslandMarket market = null)
        {
            var c = Find(item); return c == null ? gross : SettleLoan(c, gross, currency, market);
        }

        /// <summary>
        /// Rules.Settle weighs the debt against the gross across both rates. Its Shortfall is
        /// debited in the lender currency and its Payout goes to the player. The reward is paid
        /// only if the sale covered the debt or the lender balance stayed non-negative.
        /// </summary>
        internal static int SettleLoan(CargoState loan, int gross, int currency, IslandMarket market)
        {
            var s = Rules.Settle((double)loan.principal + loan.interest, gross, Rate(Currency(loan)), Rate(currency));
            Debit(loan.region, s.Shortfall, Currency(loan));
            if (s.Shortfall == 0 || PlayerGold.currency[Currency(loan)] >= 0) Reward(loan, market);
            Close(loan); return s.Payout;
        }

        /// <summary>
        /// The gross is taken back out of the balance and only the payout is added again, so the
        /// balance moves by payout minus gross. For example, gross 100 with payout 60 moves it by
        /// -40, and that 40 is logged as kept.
        /// </summary>
        internal static void SettleCrewSale(CargoState loan, int gross, int currency, IslandMarket market)
        {
            if (loan == null || !loan.loan || gross < 0) return;
            PlayerGold.currency[currency] = checked(PlayerGold.currency[currency] - gross);
            var credited = SettleLoan(loan, gross, currency, market);
            PlayerGold.currency[currency] = checked(PlayerGold.currency[currency] + credited);
            var kept = gross - credited;
            if (kept <= 0) return;
            if (DayLogs.instance) DayLogs.instance.dayLogs[currency].LogTransaction(-kept, TransactionCategory.FinanceOther);
            if (MoneyNotification.instance) MoneyNotification.instance.PlayNotif(-kept, currency);
        }

        internal static void HoldForCrewSale(CargoState loan)
        {
            crewSale = loan;
        }

        /// <summary>
        /// financedPort is a 1-based index into Port.ports, and 0 means none. Reputation comes from
        /// the distance between the financing port and the selling market, scaled by the current
        /// level.
        /// </summary>
        internal static void Reward(CargoState loan, IslandMarket market)
        {
            if (!market || loan.financedPort <= 0 || Port.ports == null || loan.financedPort > Port.ports.Length) return;
            var origin = Port.ports[loan.financedPort - 1];
            var destination = market.GetPort();
            if (!origin || !destination) return;
            var beforeLevel = MarketEntry.Reputations.Level(loan.region);
            var credit = Rules.LoanCrateRep(beforeLevel, MarketEntry.Reputations.Required(loan.region, beforeLevel), Mission.GetDistance(origin, destination), MarketEntry.Reputations.MaxDistance(loan.region));
            // A new save state gets a fresh zeroed array, so fractions from one save don't leak
            // into another.
            if (!ReferenceEquals(repCarryState, World.State))
            {
                repCarry = new double[Content.RegionCount];
                repCarryState = World.State;
            }
            repCarry[loan.region] += credit;
            // Only whole points are applied and the fraction is carried, e.g. 0.7 then 0.6 gives 1
            // point and keeps about 0.3.
            var whole = (int)Math.Floor(repCarry[loan.region] + 1e-8);
            if (whole <= 0) return;
            repCarry[loan.region] -= whole;
            MarketEntry.Reputations.Change(whole, loan.region);
        }

        /// <summary>
        /// Returns false to block the action while the lender balance is negative; otherwise
        /// collects the full debt and lets the action go on. Unfinanced items always pass.
        /// </summary>
        internal static bool Use(ShipItem item)
        {
            var c = Find(item); if (c == null) return true;
            if (PlayerGold.currency[Currency(c)] < 0) { Notice.Show("Cannot use financed cargo while its lender-currency balance is negative."); return false; }
            Collect(c); return true;
        }

        /// <summary>
        /// Debits the full principal plus interest, with a checked sum, and closes the loan; unlike
        /// a sale, no reputation reward is paid.
        /// </summary>
        internal static void Collect(CargoState loan)
        {
            if (loan == null || !loan.loan) return;
            Debit(loan.region, checked(loan.principal + loan.interest), Currency(loan));
            Close(loan);
        }
        /// <summary>
        /// Cleanup and Sacrifice replace the game's DestroyItem call through ReplaceDestroy, so the
        /// debt is collected before the item is destroyed.
        /// </summary>
        internal static void Cleanup(ShipItem item) { Collect(Find(item)); item.DestroyItem(); }
        internal static void Sacrifice(ShipItem item) { Collect(Find(item)); item.DestroyItem(); }

        /// <summary>
        /// First removes the item from cart delivery and from every port warehouse's goods list.
        /// Then, outside of loading and only for saveable items, it settles the loan's fate:
        /// batched during plunder, left open for a held crew sale, or closed.
        /// </summary>
        internal static void UnexpectedRemoval(ShipItem item, int parent)
        {
            MarketEntry.CartDelivery.Detach(item);
            var good = item.GetComponent<Good>();
            if (good && Port.ports != null)
            {
                var prefab = item.GetComponent<SaveablePrefab>();
                var key = prefab ? PrefabsDirectory.ItemToGoodIndex(prefab.prefabIndex) : -1;
                foreach (var port in Port.ports)
                {
                    if (!port) continue;
                    var market = port.GetComponent<IslandMarket>();
                    if (!market) continue;
                    var wh = market.GetWarehouseArea();
                    if (!wh) continue;
                    var goods = Fields.Get<List<Good>>(wh, "goodsInArea");
                    // Remove returns true only where the good was listed, so only those warehouses
                    // have their player goods count lowered, never below zero.
                    if (goods != null && goods.Remove(good) && key >= 0 && key < market.currentPlayerGoods.Length) market.currentPlayerGoods[key] = Math.Max(0, market.currentPlayerGoods[key] - 1);
                }
            }
            if (!World.Ready || World.Loading || GameState.currentlyLoading || !item.GetComponent<SaveablePrefab>()) return;
            // Parent values -2 and -3 leave the loan untouched.
            if (parent == -2 || parent == -3) return;
            var c = Find(item);
            if (plundered != null && c != null && c.loan) plundered.Add(c);
            else if (c != null && ReferenceEquals(c, crewSale)) return;
            else Close(c);
        }
        /// <summary>
        /// Between BeginPlunder and EndPlunder, removed financed cargo is gathered rather than
        /// closed one by one.
        /// </summary>
        internal static void BeginPlunder() { plundered = new List<CargoState>(); }
        internal static void EndPlunder()
        {
            // The field is reset before the batch is processed, so later removals are closed
            // individually again. Distinct drops loans added twice.
            var held = plundered; plundered = null;
            if (held != null && held.Count > 0 && World.Ready) SinkLoans(held.Distinct().ToArray());
        }

        /// <summary>
        /// The id goes to the save list only when the Removed set accepts it, so the list stays
        /// free of duplicates.
        /// </summary>
        private static void MarkRemoved(CargoState c)
        {
            Close(c);
            if (World.Removed.Add(c.id)) World.State.removedCargo.Add(c.id);
        }

        /// <summary>
        /// A negative region means all regions, so any active rental refuses bankruptcy; otherwise
        /// only a rental in that region refuses it.
        /// </summary>
        internal static string BankruptcyRefusal(int region)
        {
            var rental = Rentals.Current;
            return rental == null || (region >= 0 && rental.region != region) ? null : "Return the " + Rentals.Name(rental.ship) + " first";
        }

        /// <summary>
        /// Order matters here. Fractions are zeroed before loans close, so each region's final
        /// Close rounds a zero fraction. Then balances and reputation are zeroed, and removed items
        /// are destroyed last.
        /// </summary>
        internal static void Bankruptcy(int region)
        {
            if (!World.Ready || World.SaveBlocked) return;
            var refusal = BankruptcyRefusal(region);
            if (refusal != null) { Notice.Show(refusal); return; }
            var freed = Rentals.Bankruptcy(region);
            Bottomry.Bankruptcy(region);
            OfficeEntry.Office.Bankruptcy(region);
            for (var r = 0; r < Content.RegionCount; r++) if (region < 0 || r == region) World.State.fractionalPenalty[r] = 0;
            foreach (var c in World.State.cargo.Where(c => c.loan && (region < 0 || c.region == region)).ToArray()) MarkRemoved(c);
            for (var r = 0; r < Content.RegionCount; r++)
                if (region < 0 || r == region)
                {
                    PlayerGold.currency[r] = 0;
                    // Subtracting the current points brings reputation to zero.
                    MarketEntry.Reputations.Change(-MarketEntry.Reputations.Points(r), r);
                    World.State.fractionalPenalty[r] = 0;
                }
            PurgeRemoved();
            // The bankruptcy message is shown only when Rentals.Bankruptcy returned false.
            if (!freed) Notice.Show(region < 0 ? "Declared bankruptcy in all regions." : "Declared bankruptcy in " + BookUI.RegionName(region) + ".");
            if (EconomyUI.instance) EconomyUI.instance.RefreshPage();
        }

        /// <summary>
        /// Every open loan whose cargo parent is the sinking boat's scene index is sunk. Active
        /// cargo conditions capture their parent first.
        /// </summary>
        internal static void Sinking(BoatLocalItems boat)
        {
            if (!World.Ready) return;
            var source = boat.GetComponent<SaveableObject>();
            if (!source) return;
            var parent = source.sceneIndex;
            foreach (var condition in WaterEntry.CargoCondition.Active) condition.CaptureParent();
            SinkLoans(World.State.cargo.Where(c => c.loan && c.parent == parent).ToArray());
        }

        /// <summary>
        /// Levels are read before any loan is removed, so Reputations.Sink gets the levels from
        /// before the loss. The loan pause then starts.
        /// </summary>
        internal static void SinkLoans(CargoState[] affected)
        {
            if (affected.Length == 0) return;
            var regions = MarketEntry.Reputations.Levels(affected.Select(c => c.region));
            foreach (var c in affected) MarkRemoved(c);
            MarketEntry.Reputations.Sink(regions);
            LoanGate.StartPause();
        }

        /// <summary>
        /// Destroys live items whose ids are in World.Removed, iterating a snapshot, then strips
        /// those ids from each boat's cached item list.
        /// </summary>
        internal static void PurgeRemoved()
        {
            if (!SaveLoadManager.instance) return;
            foreach (var prefab in SaveLoadManager.instance.GetCurrentPrefabs().ToArray()) if (prefab && World.Removed.Contains(prefab.instanceId)) prefab.GetComponent<ShipItem>().DestroyItem();
            foreach (var boat in SaveLoadManager.instance.GetCurrentObjects())
                if (boat && boat.localItems && boat.localItems.GetCachedItems() != null) boat.localItems.GetCachedItems().RemoveAll(d => World.Removed.Contains(d.instanceId));
            CargoRecords.Prune();
        }

        /// <summary>
        /// With the bulk UI's cart selected for this market, goods come from the hired cart, and
        /// there are none if no cart is hired; otherwise the default sale goods are used.
        /// </summary>
        internal static Good Next(IslandMarket m, int g)
        {
            var ui = EconomyUI.instance;
            var bulk = ui ? ui.GetComponent<BulkTradeUI>() : null;
            if (bulk && bulk.CartSelected && Fields.Get<IslandMarket>(ui, "currentIsland") == m)
            {
                string reason;
                var cart = MarketEntry.CartDelivery.Hired(m, out reason);
                return cart ? MarketEntry.BulkTrade.SaleGoods(m, g, cart).FirstOrDefault() : null;
            }
            return MarketEntry.BulkTrade.SaleGoods(m, g, null).FirstOrDefault();
        }

        /// <summary>
        /// Calls the UI's private GetSellPrice by reflection and uses the market's port index.
        /// </summary>
        internal static int SaleProceedsQuote(EconomyUI ui, IslandMarket market, int goodIndex) =>
            (int)Fields.Call(ui, "GetSellPrice", market.GetPortIndex(), goodIndex);

        internal static void Sell(EconomyUI ui)
        {
            MarketEntry.BulkTrade.Execute(ui, TradeAction.Sell, MarketEntry.BulkTrade.Quantity(Fields.Get<EconomyUIButton>(ui, "sellButton")));
        }

        /// <summary>
        /// Swaps each DestroyItem call for a static Loans method. The opcode becomes Call because
        /// the target is static, and the ShipItem already on the stack becomes its argument. Any
        /// match count other than one throws, so a changed game method fails loudly.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ReplaceDestroy(IEnumerable<CodeInstruction> code, string method)
        {
            var count = 0;
            foreach (var instruction in code)
            {
                if (instruction.Calls(AccessTools.Method(typeof(ShipItem), "DestroyItem")))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Loans), method);
                    count++;
                }
                yield return instruction;
            }
            if (count != 1) throw new InvalidOperationException("Cargo removal hook does not match this game version: " + method);
        }

        /// <summary>
        /// Stands in for Mathf.RoundToInt in the recovery fee, so negative fees become 0: -12.4
        /// gives 0 and 7.6 gives 8.
        /// </summary>
        internal static int PositiveFee(float value) => Mathf.RoundToInt(Mathf.Max(0, value));
    }

    [HarmonyPatch(typeof(EconomyUI), "SellGood")]
    internal static class WarehouseSalePatch
    {
        /// <summary>
        /// Returning false skips the game's own SellGood entirely.
        /// </summary>
        private static bool Prefix(EconomyUI __instance) { Loans.Sell(__instance); return false; }
    }

    internal static class RemovalFallbackPatch
    {
        /// <summary>
        /// Records the parent object before removal; 0 if there is no SaveablePrefab. The postfix
        /// acts only when the original method actually ran.
        /// </summary>
        internal static void Prefix(ShipItem __instance, out int __state)
        {
            var source = __instance ? __instance.GetComponent<SaveablePrefab>() : null;
            __state = source ? source.GetParentObject() : 0;
        }
        internal static void Postfix(ShipItem __instance, int __state, bool __runOriginal) { if (__runOriginal) Loans.UnexpectedRemoval(__instance, __state); }
    }

    internal static class CleanupDebtPatch
    {
        /// <summary>
        /// Redirects the patched method's single DestroyItem call to Loans.Cleanup.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return Loans.ReplaceDestroy(instructions, "Cleanup"); }
    }

    [HarmonyPatch(typeof(KiciaAltar), "OnTriggerEnter")]
    internal static class SacrificeDebtPatch
    {
        /// <summary>
        /// Blocks sacrifice of financed cargo while the lender balance is negative. The transpiler
        /// below makes an allowed sacrifice collect the debt.
        /// </summary>
        private static bool Prefix(Collider other)
        {
            var c = Loans.Find(other.GetComponent<ShipItem>());
            if (c == null || PlayerGold.currency[Loans.Currency(c)] >= 0) return true;
            Notice.Show("Cannot sacrifice financed cargo while its lender-currency balance is negative.");
            return false;
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return Loans.ReplaceDestroy(instructions, "Sacrifice"); }
    }

    [HarmonyPatch(typeof(ShipItemCrate), "UnsealCrate")]
    internal static class UnsealDebtPatch
    {
        /// <summary>
        /// Runs last, so __runOriginal reflects every other prefix; if another prefix already
        /// cancelled the unseal, no debt is collected. Empty crates and crates without an inventory
        /// pass.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ShipItemCrate __instance, bool __runOriginal)
        { return !__runOriginal || __instance.amount <= 0 || !__instance.GetComponent<CrateInventory>() || Loans.Use(__instance); }
    }

    [HarmonyPatch(typeof(ShipItemBottle), "Drink")]
    internal static class DrinkDebtPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ShipItemBottle __instance, bool __runOriginal) { return !__runOriginal || __instance.health <= 0 || Loans.Use(__instance); }
    }

    [HarmonyPatch(typeof(ShipItemSalt), "SaltFood")]
    internal static class SaltDebtPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ShipItemSalt __instance, FoodState food, bool __runOriginal)
        { return !__runOriginal || __instance.amount <= 0 || food.GetRequiredSalt() <= 0 || Loans.Use(__instance); }
    }

    [HarmonyPatch(typeof(ShipItemBottle), "OnItemClick")]
    internal static class PourDebtPatch
    {
        /// <summary>
        /// Only sold, non-mission bottles are checked. When a bottle is held, the one with the
        /// larger capacity is the source, and the pour must be possible. When soup is held, the
        /// clicked bottle must have amount 1 and contents. The source's debt is collected; if
        /// blocked, __result is false.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ShipItemBottle __instance, PickupableItem heldItem, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return true;
            var held = heldItem as ShipItemBottle;
            var good = __instance.GetComponent<Good>();
            if (!__instance.sold || (good && good.GetMissionIndex() >= 0)) return true;
            var from = __instance; var to = held;
            if (held)
            {
                var heldGood = held.GetComponent<Good>();
                if (!held.sold || (heldGood && heldGood.GetMissionIndex() >= 0)) return true;
                if (held.GetCapacity() > __instance.GetCapacity()) { from = held; to = __instance; }
                if (from.health <= 0 || to.health >= to.GetCapacity() || (to.health > 0 && to.amount != from.amount)) return true;
            }
            else if (!(heldItem is ShipItemSoup) || __instance.amount != 1 || __instance.health <= 0) return true;
            if (Loans.Use(from)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(BoatLocalItems), "CacheItemsOnSinking")]
    internal static class SinkingDebtPatch
    {
        /// <summary>
        /// The prefix marks loans before the boat caches its items, and the postfix destroys what
        /// was marked.
        /// </summary>
        private static void Prefix(BoatLocalItems __instance) { Loans.Sinking(__instance); }
        private static void Postfix() { Loans.PurgeRemoved(); }
    }

    [HarmonyPatch(typeof(BoatLocalItems), "DestroySunkCargo")]
    internal static class RemoveFinancedSunkPatch
    {
        /// <summary>
        /// Cargo already marked removed is reported as destroyed without the original running.
        /// </summary>
        private static bool Prefix(SaveablePrefab prefab, ref bool __result)
        {
            if (!World.Removed.Contains(prefab.instanceId)) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class RecoveryFeePatch
    {
        /// <summary>
        /// The fee is computed inside a coroutine, so the patch targets its MoveNext.
        /// </summary>
        private static MethodBase TargetMethod() { return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Recovery), "DoRecoverPlayer")); }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var count = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(AccessTools.Method(typeof(Mathf), "RoundToInt")))
                {
                    // PositiveFee has the same float-to-int signature, so only the operand
                    // changes.
                    instruction.operand = AccessTools.Method(typeof(Loans), "PositiveFee");
                    count++;
                }
                yield return instruction;
            }
            if (count != 1) throw new InvalidOperationException("Recovery fee hook does not match this game version");
        }
    }

    [HarmonyPatch(typeof(ShipItemOakum), "OnAltActivate", new Type[] { })]
    internal static class OakumLoanPatch
    {
        // Only sold oakum with some left, on the current boat, is checked; the debt is collected
        // only when the hull still needs more oakum than 0.01.
        private static bool Prefix(ShipItemOakum __instance)
        {
            if (!__instance.sold || !GameState.currentBoat || __instance.amount <= 0.01f) return true;
            var hull = GameState.currentBoat.parent.GetComponent<BoatDamage>();
            return !hull || hull.hullDamage * hull.waterUnitsCapacity - hull.oakum <= 0.01f || Loans.Use(__instance);
        }
    }

    internal static class SealPromptPatch
    {
        private static TextMesh prompt;
        /// <summary>
        /// The prompt is made once by cloning the UI's first TextMesh, placed lower and smaller,
        /// and then reused. It is shown only for financed crates and gives the full amount owed.
        /// </summary>
        internal static void Postfix(CrateSealUI __instance, ShipItemCrate crate)
        {
            if (!prompt)
            {
                var label = __instance.GetComponentInChildren<TextMesh>(true);
                if (!label) return;
                prompt = UnityEngine.Object.Instantiate(label, label.transform.parent);
                prompt.name = "Respondentia repayment prompt";
                prompt.transform.localPosition += Vector3.down * 0.085f;
                prompt.characterSize *= 0.8f;
            }
            var loan = Loans.Find(crate);
            prompt.gameObject.SetActive(loan != null);
            if (loan != null) prompt.text = "Opening repays " + (loan.principal + loan.interest).ToString("N0") + " " + PlayerGold.GetCurrencyName(Loans.Currency(loan));
        }
    }

    internal static class LoanGate
    {
        internal const double PauseHours = 7 * 24;
        internal const string RepReason = "Requires reputation level 1";
        internal const string RepButton = "Require reputation 1";
        internal const string RepLine = "Interest repaid when sold cargo";
        /// <summary>
        /// Loans are paused while the stored end hour is still ahead of the calendar.
        /// </summary>
        internal static bool Paused => World.State.loanPauseUntil > World.CalendarHour;
        /// <summary>
        /// Rounds the remaining time up to whole days, e.g. 25 hours gives 2; the -1e-9 keeps
        /// exactly 48 hours at 2 rather than 3.
        /// </summary>
        internal static int PauseDays => (int)Math.Ceiling((World.State.loanPauseUntil - World.CalendarHour) / 24 - 1e-9);

        /// <summary>
        /// Never shortens a pause; it only extends to at least a week from now.
        /// </summary>
        internal static void StartPause() { World.State.loanPauseUntil = Math.Max(World.State.loanPauseUntil, World.CalendarHour + PauseHours); }
        /// <summary>
        /// Default blocks lift once their currency is non-negative; nothing happens while balances
        /// aren't loaded.
        /// </summary>
        internal static void EndDefaults() { if (PlayerGold.currency != null) World.State.defaults.RemoveAll(d => PlayerGold.currency[d.currency] >= 0); }
        internal static DefaultBlock Default(int region) { EndDefaults(); return World.State.defaults.FirstOrDefault(d => d.region == region); }

        /// <summary>
        /// The pause is checked first, then a default block for the region, then reputation level
        /// 1.
        /// </summary>
        internal static string Reason(int region)
        {
            if (Paused) return "Loans paused: " + Days(PauseDays) + " left (a ship sank)";
            var block = Default(region);
            if (block != null) return "No loans while your " + PlayerGold.GetCurrencyName(block.currency) + " are negative";
            return MarketEntry.Reputations.Level(region) >= 1 ? null : RepReason;
        }

        /// <summary>
        /// Short labels in the same order as Reason; null means no restriction.
        /// </summary>
        internal static string Status(int region)
        {
            if (Paused) return "Paused " + Days(PauseDays);
            var block = Default(region);
            if (block != null) return Rentals.Coin(block.currency) + " negative";
            return MarketEntry.Reputations.Level(region) >= 1 ? null : "Needs reputation 1";
        }

        internal static string Days(int days) { return days + (days == 1 ? " day" : " days"); }
    }

    [Serializable] public sealed class BottomryLoan
    {
        public int id; public int pledge; public int region; public int currency;
        public int principal; public int startDay; public int dueDay; public double baseRate;
    }
    [Serializable] public sealed class SeizedPledge { public int pledge; }
    [Serializable] public sealed class DefaultBlock { public int region; public int currency; }

    internal sealed class LoanBox
    {
        internal Port port;
        internal Transform island;
        internal int region;
        internal string PortName => port ? port.GetPortName() : "this port";

        /// <summary>
        /// The port is found through a PortDude parent matched to a listed port, or else through a
        /// Port parent. Without a port, the box keeps only the chest's island and the region passed
        /// in.
        /// </summary>
        internal static LoanBox Of(Component chest, int region)
        {
            var dude = chest ? chest.GetComponentInParent<PortDude>() : null;
            var port = dude && Port.ports != null ? Port.ports.FirstOrDefault(p => p && Rules.LookupPort(p.portIndex) && p.GetDude() == dude) : null;
            if (!port && chest) port = chest.GetComponentInParent<Port>();
            return port ? At(port) : new LoanBox { island = Pledges.Island(chest), region = region };
        }

        /// <summary>
        /// The region is the reputation account of the port, not a value from the caller.
        /// </summary>
        internal static LoanBox At(Port port) { return new LoanBox { port = port, island = Pledges.Island(port), region = MarketEntry.Reputations.Account(port) }; }
    }
}
