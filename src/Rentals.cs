using System;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Renting a ship on sale, by the day: a deposit up front, the days billed every RentalPeriod
    /// days and on return, and damage charged when she comes back moored at her home cleats. At
    /// most one rental runs (World.State.rental).
    /// </summary>
    internal static class Rentals
    {
        /// <summary>The rental running, or null.</summary>
        internal static RentalState Current => World.Ready && World.State != null ? World.State.rental : null;

        internal static bool Is(PurchasableBoat b) => b && Current != null && Current.ship == Pledges.Index(b);

        /// <summary>On sale in her berth, with no rental running and none refused for her.</summary>
        internal static bool ForRent(PurchasableBoat b)
        {
            int index = Pledges.Index(b);
            return Pledges.IsShip(b) && !Pledges.Owned(b) && Current == null && index > 0
                && !World.State.unrentable.Contains(index) && NearBerth(b, 10f);
        }

        /// <summary>The rented ship is back, tied at her home cleats (or, with none, in her berth).</summary>
        internal static bool Moored(PurchasableBoat b) => Is(b) && (HasCleats(b) ? AtHomeCleats(b) : NearBerth(b, 10f));

        internal static int HomeRegion(PurchasableBoat b) => Bottomry.Region(b);

        internal static int Currency(int region) => Rules.RegionCurrency(region);

        /// <summary>The coin's short name, else the game's name for the currency.</summary>
        internal static string Coin(int currency)
        {
            string name = Content.Coin(currency);
            return string.IsNullOrEmpty(name) ? PlayerGold.GetCurrencyName(currency) : name;
        }

        internal static string Money(int value, int currency) => value.ToString("N0") + " " + Coin(currency);

        /// <summary>The ship's gold price in the currency's coins at today's rates.</summary>
        internal static double Value(PurchasableBoat b, int currency)
        {
            return Rules.RentalValue(b.price, Loans.Rate(MarketEntry.FxRules.GoldCurrency), Loans.Rate(currency));
        }

        internal static string Name(int ship) => Pledges.Name(ship);

        /// <summary>Both home cleats are there to tie to.</summary>
        internal static bool HasCleats(PurchasableBoat b) => Pledges.HomeCleats(b).Length == 2;

        internal static bool AtHomeCleats(PurchasableBoat b) => HasCleats(b) && Pledges.HomeCleats(b).All(c => Tied(b, c.transform));

        /// <summary>One of the ship's ropes is moored to the cleat.</summary>
        internal static bool Tied(PurchasableBoat b, Transform cleat)
        {
            var mooring = cleat ? cleat.GetComponent<GPButtonDockMooring>() : null;
            var ropes = b ? b.GetComponent<BoatMooringRopes>() : null;
            if (!mooring || !mooring.spring || !mooring.spring.connectedBody || !ropes || ropes.ropes == null) return false;
            return ropes.ropes.Any(r => r && r.IsMoored() && r.GetComponent<Rigidbody>() == mooring.spring.connectedBody);
        }

        /// <summary>The ship is within distance metres of her berth.</summary>
        internal static bool NearBerth(PurchasableBoat b, float distance)
        {
            return Pledges.Berth(b, out var berth, out _) && (b.transform.position - berth).magnitude <= distance;
        }

        /// <summary>Why the ship cannot be rented now, or null.</summary>
        internal static string Refusal(PurchasableBoat b)
        {
            if (!World.Ready || World.SaveBlocked) return "Economy unavailable";
            if (Current != null) return "Return the " + Name(Current.ship) + " first";
            if (!ForRent(b)) return "Not for rent";
            int region = HomeRegion(b);
            if (MarketEntry.Reputations.Level(region) < Rules.RentalLevel)
                return "Needs " + BookUI.RegionName(region) + " reputation " + Rules.RentalLevel;
            int currency = Currency(region);
            int deposit = Rules.RentalDeposit(Value(b, currency));
            if (PlayerGold.currency[currency] < deposit) return "The deposit is " + Money(deposit, currency);
            return null;
        }

        /// <summary>Rents the ship: the deposit is taken and she is the player's to sail. The refusal, or null.</summary>
        internal static string Rent(PurchasableBoat b)
        {
            string refusal = Refusal(b);
            if (refusal != null) return refusal;
            int region = HomeRegion(b);
            int currency = Currency(region);
            double value = Value(b, currency);
            var rental = new RentalState
            {
                ship = Pledges.Index(b),
                region = region,
                currency = currency,
                deposit = Rules.RentalDeposit(value),
                daily = Math.Max(1, Rules.RentalDaily(value)),
                startDay = GameState.day,
                lastDay = GameState.day
            };
            World.State.rental = rental;
            Loans.Debit(region, rental.deposit, currency, TransactionCategory.Ownership);
            var saved = b.GetComponent<SaveableObject>();
            if (saved) saved.extraSetting = true;
            var sign = Fields.Get<GameObject>(b, "purchaseUI");
            if (sign) sign.SetActive(false);
            Notice.Show("The " + Name(rental.ship) + " is yours for " + Money(rental.daily, currency) + " a day. Return her moored at her berth.");
            return null;
        }

        /// <summary>Bills the days not yet billed, up to day.</summary>
        private static void Bill(RentalState r, int day)
        {
            int days = Rules.RentalDays(r.startDay, day, r.charges);
            r.charges++;
            r.lastDay = Math.Max(r.lastDay, day);
            if (days > 0) Loans.Debit(r.region, checked(days * r.daily), r.currency, TransactionCategory.Ownership);
        }

        /// <summary>What mending the ship costs in the rental's coin: hull, and sails at double when returned torn.</summary>
        internal static int Damage(PurchasableBoat b, RentalState r)
        {
            float rate = (float)(Loans.Rate(r.currency) / Loans.Rate(MarketEntry.FxRules.GoldCurrency));
            var hull = b.GetComponent<BoatDamage>();
            int fee = hull ? Rules.RepairFee(b.price, rate, hull.hullDamage, hull.waterUnitsCapacity) : 0;
            int sails = SailDamageCompatibility.RepairFee(b, rate, out bool torn);
            return checked(fee + (torn ? 2 * sails : sails));
        }

        /// <summary>
        /// Returns the moored ship: the last days and the damage are billed, the deposit comes
        /// back, and she is made sound and put on sale again. The refusal, or null.
        /// </summary>
        internal static string Return(PurchasableBoat b)
        {
            var r = Current;
            if (!Is(b)) return "Not your rental";
            if (!Moored(b)) return "Moor her at her berth first";
            End(b, r);
            ForcedMove.Queue(false, b, false, true);
            return null;
        }

        /// <summary>Settles the rental's money and closes it; the deposit is paid back.</summary>
        private static void End(PurchasableBoat b, RentalState r)
        {
            int damage = b ? Damage(b, r) : 0;
            Bill(r, GameState.day);
            PlayerGold.currency[r.currency] = checked(PlayerGold.currency[r.currency] + r.deposit);
            if (DayLogs.instance) DayLogs.instance.dayLogs[r.currency].LogTransaction(r.deposit, TransactionCategory.Ownership);
            if (MoneyNotification.instance) MoneyNotification.instance.PlayNotif(r.deposit, r.currency);
            if (damage > 0) Loans.Debit(r.region, damage, r.currency, TransactionCategory.Ownership);
            World.State.rental = null;
            Notice.Show("The " + Name(r.ship) + " returned" + (damage > 0 ? ": repairs " + Money(damage, r.currency) : "") + ". Deposit paid back.");
        }

        /// <summary>The ship back as the yard had her: sound, mended, not the player's, on sale.</summary>
        internal static void Restore(PurchasableBoat b)
        {
            if (!b) return;
            var hull = b.GetComponent<BoatDamage>();
            if (hull)
            {
                hull.hullDamage = 0f;
                hull.waterLevel = 0f;
            }
            SailDamageCompatibility.Mend(b);
            var r = Current;
            if (r != null && r.ship == Pledges.Index(b)) World.State.rental = null;
            Pledges.Unown(b);
        }

        /// <summary>
        /// Bankruptcy in the rental's region (any, below 0) ends it: the deposit is kept and the
        /// ship goes back. True when a rental ended, with its own message.
        /// </summary>
        internal static bool Bankruptcy(int region)
        {
            var r = Current;
            if (r == null || (region >= 0 && r.region != region)) return false;
            World.State.rental = null;
            var b = Pledges.Find(r.ship);
            if (b) ForcedMove.Queue(ForcedMove.Aboard(b), b, false, true);
            Notice.Show("Declared bankruptcy in " + (region < 0 ? "all regions" : BookUI.RegionName(region)) + ". The rented "
                + Name(r.ship) + " goes back; the deposit is kept.");
            return true;
        }

        /// <summary>
        /// Each day: every RentalPeriod days the days run are billed. A rented ship no longer in
        /// the game ends her rental, with the deposit kept, and is never rented again.
        /// </summary>
        internal static void AdvanceDay(int day)
        {
            var r = Current;
            if (r == null || day <= r.lastDay) return;
            var b = Pledges.Find(r.ship);
            if (!b)
            {
                World.State.rental = null;
                if (!World.State.unrentable.Contains(r.ship)) World.State.unrentable.Add(r.ship);
                Notice.Show("The rented " + Name(r.ship) + " is lost; the deposit is kept.");
                return;
            }
            while (day >= Rules.NextRentDay(r.startDay, r.charges)) Bill(r, Rules.NextRentDay(r.startDay, r.charges));
            r.lastDay = day;
        }

        /// <summary>After a load the rented ship is the player's to sail again, her sale sign down.</summary>
        internal static void Loaded() => Keep();

        /// <summary>The rented ship stays the player's to sail, her sale sign down.</summary>
        internal static void Keep()
        {
            var r = Current;
            var b = r != null ? Pledges.Find(r.ship) : null;
            if (!b) return;
            var saved = b.GetComponent<SaveableObject>();
            if (saved) saved.extraSetting = true;
            var sign = Fields.Get<GameObject>(b, "purchaseUI");
            if (sign) sign.SetActive(false);
        }

        /// <summary>Before uninstalling: the rental is settled as if returned now, and the ship goes home.</summary>
        internal static void EndForUninstall()
        {
            var r = Current;
            if (r == null) return;
            var b = Pledges.Find(r.ship);
            End(b, r);
            if (b) ForcedMove.Queue(ForcedMove.Aboard(b), b, false, true);
        }
    }
}
