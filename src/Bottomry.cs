using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Bottomry: loans against an owned ship or house. A loan pays out twice the pledge's value in
    /// the lending region's coin, at the rate and for the term its reputation level sets. Each day
    /// late adds to the rate; at SeizeAfter days past due the pledge is taken.
    /// </summary>
    internal static class Bottomry
    {
        /// <summary>Days past due at which the pledge is seized.</summary>
        internal const int SeizeAfter = 10;

        /// <summary>The scene's shipyards, found once; ForgetYards drops them when yards come or go.</summary>
        private static Shipyard[] yards;

        internal static void ForgetYards() => yards = null;

        private static Shipyard[] Yards()
        {
            if (yards == null || yards.Any(y => !y)) yards = UnityEngine.Object.FindObjectsOfType<Shipyard>();
            return yards;
        }

        /// <summary>
        /// The region a lot belongs to: that of the yard nearest its berth (or where it lies), else
        /// of its island.
        /// </summary>
        internal static int Region(PurchasableBoat b)
        {
            if (!b) return 0;
            Vector3 at = Pledges.Berth(b, out var berth, out _) ? berth : b.transform.position;
            var yard = Yards().Where(y => y).OrderBy(y => (y.transform.position - at).sqrMagnitude).FirstOrDefault();
            return yard ? yard.region : IslandRegion(b);
        }

        /// <summary>The account of the island nearest the part (0 where the tables name none).</summary>
        internal static int IslandRegion(Component part)
        {
            var island = Pledges.Island(part);
            int index = island && Refs.islands != null ? Array.IndexOf(Refs.islands, island) : -1;
            return Rules.IslandAccount(index, 0);
        }

        internal static bool Valid(BottomryLoan l)
        {
            return l != null && l.id > 0 && l.pledge > 0 && Rules.RegionIndex(l.region) && Rules.RegionIndex(l.currency)
                && l.principal > 0 && l.startDay >= 0 && l.dueDay >= l.startDay
                && l.baseRate >= 0 && !double.IsNaN(l.baseRate) && !double.IsInfinity(l.baseRate);
        }

        /// <summary>The loans on a pledge (its save number).</summary>
        internal static IEnumerable<BottomryLoan> On(int pledge)
        {
            return World.Ready && World.State != null ? World.State.bottomry.Where(l => l.pledge == pledge) : Enumerable.Empty<BottomryLoan>();
        }

        internal static int DaysLate(BottomryLoan l) => Math.Max(0, GameState.day - l.dueDay);

        /// <summary>The rate today: the base rate with 10% of it added per day late.</summary>
        internal static double Rate(BottomryLoan l) => Rules.BottomryLateRate(l.baseRate, DaysLate(l));

        /// <summary>What settling costs at a box of the lending region.</summary>
        internal static int Owed(BottomryLoan l) => Rules.BottomryOwed(l.principal, Rate(l));

        /// <summary>
        /// What settling costs from where the player is: a box of the lending region, a box of
        /// another (boxRegion another region), or remotely from the log book (boxRegion below 0).
        /// </summary>
        internal static int Cost(BottomryLoan l, int boxRegion)
        {
            if (boxRegion == l.region) return Owed(l);
            return boxRegion >= 0 ? Rules.BottomryBoxOwed(l.principal, Rate(l)) : Rules.BottomryRemote(l.principal, Rate(l));
        }

        /// <summary>Takes the amount from the wallet in the loan's coin; a shortfall goes negative, with its reputation cost.</summary>
        internal static void Charge(BottomryLoan l, int amount)
        {
            Loans.Debit(l.region, amount, l.currency, TransactionCategory.FinanceOther);
        }

        /// <summary>Twice the lot's value in the coin: what it can be pledged for.</summary>
        internal static int Limit(PurchasableBoat b, int currency)
        {
            return (int)Math.Min(int.MaxValue, Math.Floor(2 * Rentals.Value(b, currency)));
        }

        /// <summary>Why the lot cannot be pledged to the region now, or null when it can.</summary>
        internal static string Refusal(PurchasableBoat b, int region)
        {
            if (!World.Ready || World.SaveBlocked) return "Economy unavailable";
            if (!Pledges.Owned(b)) return "Not yours to pledge";
            if (Rentals.Is(b)) return "A rented ship is not yours to pledge";
            if (On(Pledges.Index(b)).Any()) return "Already pledged";
            if (MarketEntry.Reputations.Level(region) < 1) return LoanGate.RepReason;
            int currency = Rules.RegionCurrency(region);
            if (PlayerGold.currency[currency] < 0) return "No loans while your " + PlayerGold.GetCurrencyName(currency) + " are negative";
            if (Limit(b, currency) <= 0) return "Worth nothing to the lender";
            return null;
        }

        /// <summary>Pledges the lot to the region and pays the loan into the wallet; the refusal, or null once lent.</summary>
        internal static string Borrow(PurchasableBoat b, int region)
        {
            string refusal = Refusal(b, region);
            if (refusal != null) return refusal;
            int level = MarketEntry.Reputations.Level(region);
            int currency = Rules.RegionCurrency(region);
            var loan = new BottomryLoan
            {
                id = ++World.State.bottomryNextId,
                pledge = Pledges.Index(b),
                region = region,
                currency = currency,
                principal = Limit(b, currency),
                startDay = GameState.day,
                dueDay = GameState.day + Rules.BottomryTerm(level),
                baseRate = Rules.BottomryRate(level)
            };
            World.State.bottomry.Add(loan);
            PlayerGold.currency[currency] = checked(PlayerGold.currency[currency] + loan.principal);
            if (DayLogs.instance) DayLogs.instance.dayLogs[currency].LogTransaction(loan.principal, TransactionCategory.FinanceOther);
            if (MoneyNotification.instance) MoneyNotification.instance.PlayNotif(loan.principal, currency);
            Notice.Show("The " + Pledges.Name(loan.pledge) + " pledged: " + BookUI.Money(loan.principal, PlayerGold.GetCurrencyName(currency))
                + ", due day " + loan.dueDay + " (" + Owed(loan).ToString("N0") + " owed)");
            return null;
        }

        /// <summary>
        /// Settles the loan at the cost for where the player is and frees the pledge. Paid by the
        /// due day, it earns reputation with the lender.
        /// </summary>
        internal static void Settle(BottomryLoan l, int boxRegion)
        {
            if (!World.Ready || World.SaveBlocked || !World.State.bottomry.Contains(l)) return;
            int cost = Cost(l, boxRegion);
            int level = MarketEntry.Reputations.Level(l.region);
            int reward = Rules.BottomryRep(level, MarketEntry.Reputations.Required(l.region, level), l.principal / Loans.Rate(l.currency),
                l.startDay, l.dueDay, GameState.day);
            // The loan leaves the records before its debt is charged.
            World.State.bottomry.Remove(l);
            Charge(l, cost);
            if (reward > 0) MarketEntry.Reputations.Change(reward, l.region);
            Notice.Show("The " + Pledges.Name(l.pledge) + " is free: " + BookUI.Money(cost, PlayerGold.GetCurrencyName(l.currency)) + " paid");
        }

        /// <summary>Takes the pledge: the loan ends, and the lot leaves the player, who is moved off it.</summary>
        internal static void Seize(BottomryLoan l)
        {
            World.State.bottomry.Remove(l);
            if (!World.State.seized.Any(s => s.pledge == l.pledge)) World.State.seized.Add(new SeizedPledge { pledge = l.pledge });
            var b = Pledges.Find(l.pledge);
            if (b && Pledges.Owned(b)) ForcedMove.Release(b);
            Notice.Show("The " + Pledges.Name(l.pledge) + " was seized for your debt in " + BookUI.RegionName(l.region));
        }

        /// <summary>Once a day: reminds of loans due or late, and seizes those SeizeAfter days past due.</summary>
        internal static void AdvanceDay(int day)
        {
            if (!World.Ready || World.State == null || day <= World.State.bottomryDay) return;
            World.State.bottomryDay = day;
            foreach (var l in World.State.bottomry.ToArray())
            {
                int late = day - l.dueDay;
                if (late >= SeizeAfter) Seize(l);
                else if (late == 0) Notice.Show("Bottomry on the " + Pledges.Name(l.pledge) + " is due today: " + BookUI.Money(Owed(l), PlayerGold.GetCurrencyName(l.currency)));
                else if (late > 0) Notice.Show("Bottomry on the " + Pledges.Name(l.pledge) + " is " + LoanGate.Days(late) + " late; seized in " + LoanGate.Days(SeizeAfter - late));
            }
        }

        /// <summary>After a load the scene's yards are found anew.</summary>
        internal static void Loaded()
        {
            ForgetYards();
        }

        /// <summary>Bankruptcy in the region (all regions below 0): its loans end and their pledges are taken.</summary>
        internal static void Bankruptcy(int region)
        {
            if (!World.Ready || World.State == null) return;
            foreach (var l in World.State.bottomry.Where(l => region < 0 || l.region == region).ToArray()) Seize(l);
        }
    }
}
