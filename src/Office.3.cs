/*
 * Runs trade offices in the six houses numbered 201 to 206. An owned house can be converted and
 * then given upgrades, each gated by a prerequisite bit, with coins kept in a per-region treasury.
 * A clerk is paid each midnight, and bankruptcy or uninstall clears the state. All saved data
 * lives in World.State.office: per-house arrays are indexed by Slot (house minus 201), and
 * treasury arrays by region*4+coin. Convert and Buy charge currency 3, set bits, then call
 * OfficeSites.Refresh, while Midnight drains treasuries into wages and may call Quit. OfficeCarts
 * and a Harmony prefix keep a cart carrier for island 22 and zero carrier fees where a cart
 * contract works, remembering old fees to restore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace EconomyOverhaul
{
    // Trade offices, over the world's houses 201..206.
    // A bought house can be converted into the region's trade office, then upgraded step by step:
    // a treasury shared within the region, a salaried clerk, and the services the clerk unlocks.
    // The treasury pays the clerk's salary each midnight; whatever it lacks is owed as wages.

    internal static class Office
    {
        /// <summary>
        /// Key looked up in the BepInEx Chainloader's table of loaded plugins; Enabled is true only
        /// while a plugin with this key is loaded, and UpgradeRefusal blocks the Fleet upgrade
        /// otherwise.
        /// </summary>
        internal const string TransportGuid = "ExampleModder.ShipwrightTransport";
        /// <summary>
        /// Slot maps these to 0..5 by subtracting 201, so this order matches every per-house array
        /// index.
        /// </summary>
        internal static readonly int[] Houses = { 201, 202, 203, 204, 205, 206 };   // BookUI houses, region order

        // Shipwright's transport mod, needed for the trade fleet.
        internal static bool Enabled { get { return Chainloader.PluginInfos.ContainsKey(TransportGuid); } }
        /// <summary>
        /// Decides both whether the Crew upgrade is listed by ListedAt and whether UpgradeRefusal
        /// lets it be bought.
        /// </summary>
        internal static bool CrewInstalled { get { return Chainloader.PluginInfos.ContainsKey("com.examplecrewmodder.virtualcrew"); } }

        /// <summary>
        /// House to nearest Port; an entry is reused only while its Unity object still tests true,
        /// so a destroyed port triggers a fresh search.
        /// </summary>
        private static readonly Dictionary<int, Port> ports = new Dictionary<int, Port>();

        /// <summary>
        /// A null result is not cached, so a house whose boat or ports are missing is searched
        /// again on the next call.
        /// </summary>
        internal static Port PortOf(int house)   // nearest port object: the house's location
        {
            Port p;
            if (ports.TryGetValue(house, out p) && p)
                return p;
            var boat = Pledges.Find(house);
            if (!boat || Port.ports == null)
                return null;
            // Destroyed ports are filtered out first; ordering by squared horizontal distance
            // picks the same port as true distance, e.g. offsets (3,4) and (0,6) give 25 and 36,
            // so the first wins.
            p = Port.ports.Where(x => (bool)x).OrderBy(x => Flat(x.transform.position - boat.transform.position)).FirstOrDefault();
            if (p)
                ports[house] = p;
            return p;
        }

        /// <summary>
        /// Squared length in the horizontal plane, height dropped; no square root is needed because
        /// the value is only compared.
        /// </summary>
        internal static float Flat(UnityEngine.Vector3 v) { return v.x * v.x + v.z * v.z; }

        // the island root: the port's ancestor directly under the shifting world
        internal static UnityEngine.Transform IslandRoot(int house)
        {
            var t = PortOf(house) ? PortOf(house).transform : null;
            // Climbs until the parent is missing or is the object named "_shifting world"; the
            // check below returns t only in the second case, so a port outside that hierarchy
            // gives null.
            while (t && t.parent && t.parent.name != "_shifting world")
                t = t.parent;
            return t && t.parent ? t : null;
        }

        // The saved office state, its arrays sized.
        internal static OfficeState State { get { var s = World.State.office; if (s == null) World.State.office = s = new OfficeState(); if (s.upgrades == null || s.upgrades.Length != 6) s.upgrades = new int[6]; if (s.treasury == null || s.treasury.Length != 12) s.treasury = new int[12]; if (s.earned == null || s.earned.Length != 12) s.earned = new int[12]; if (s.wages == null || s.wages.Length != 6) s.wages = new int[6]; if (s.salaryDay == null || s.salaryDay.Length != 6) s.salaryDay = new int[6]; if (s.clerkOutfit == null || s.clerkOutfit.Length != 6) s.clerkOutfit = new int[6]; return s; } }

        /// <summary>
        /// Reads without creating or resizing state, unlike the State getter; no state, a house
        /// outside 201..206 or a short array all give 0, so Has reports false.
        /// </summary>
        internal static int Bits(int house) { var s = World.State == null ? null : World.State.office; var i = Slot(house); return s != null && s.upgrades != null && i >= 0 && i < s.upgrades.Length ? s.upgrades[i] : 0; }
        /// <summary>
        /// For example 201 gives 0 and 206 gives 5; any other house number gives -1.
        /// </summary>
        internal static int Slot(int house) { return house >= 201 && house <= 206 ? house - 201 : -1; }
        /// <summary>
        /// All bits of u must be set, and a zero flag is never held: with bits 5, a flag value 4
        /// gives 5&amp;4 == 4, true, while a flag value 2 gives false.
        /// </summary>
        internal static bool Has(int house, OfficeUpgrade u) { return (Bits(house) & (int)u) == (int)u && u != 0; }

        /// <summary>
        /// The Office flag is the bit Convert sets with |= 1.
        /// </summary>
        internal static bool IsOffice(int house) { return Has(house, OfficeUpgrade.Office); }
        internal static int Region(int house) { return Pledges.HouseRegion(house); }
        /// <summary>
        /// The region number doubles as the currency index; a negative region falls back to
        /// currency 0.
        /// </summary>
        internal static int Coin(int house) { return Math.Max(0, Region(house)); }   // region's local currency

        /// <summary>
        /// True when any bottomry loan names this house as its pledge.
        /// </summary>
        internal static bool Pledged(int house) { return World.State.bottomry.Any(l => l.pledge == house); }   // a pledged house can't be converted

        // A house's boat from one listing snapshot: one compare a period for the whole set, not per house
        private static PurchasableBoat[] housesFrom;
        /// <summary>
        /// Boats cached per slot, valid only for the housesFrom snapshot.
        /// </summary>
        private static readonly PurchasableBoat[] houseBoats = new PurchasableBoat[6];
        /// <summary>
        /// Separates a lookup that found nothing from one not yet made, so a missing boat isn't
        /// searched again within the same snapshot.
        /// </summary>
        private static readonly bool[] houseLooked = new bool[6];
        /// <summary>
        /// Houses outside 201..206 bypass the cache and are looked up each time.
        /// </summary>
        private static PurchasableBoat HouseBoat(int house)
        {
            var s = Slot(house);
            if (s < 0)
                return Pledges.Find(house);
            var all = Pledges.All();
            // A new array from Pledges.All invalidates all six cached lookups at once.
            if (!ReferenceEquals(all, housesFrom)) { housesFrom = all; System.Array.Clear(houseLooked, 0, houseLooked.Length); }
            if (!houseLooked[s]) { houseBoats[s] = Pledges.Find(house); houseLooked[s] = true; }
            return houseBoats[s];
        }
        // A converted, owned house actually open
        internal static bool Live(int house)
        {
            var b = HouseBoat(house);
            // A house that is sold or no longer found stops being live even though its upgrade
            // bits stay saved.
            return World.Ready && b && Pledges.Owned(b) && IsOffice(house);
        }

        // -- Upgrades: cost, the bit each needs first, whether the build has it --
        internal sealed class UpgradeInfo { internal OfficeUpgrade Bit, Needs; internal string Name, Text; internal int Price; internal bool Built; }
        /// <summary>
        /// Each entry's Needs bit must be held before it can be bought: Office leads to Treasury,
        /// then Clerk, which unlocks Cart, Fleet, Cooperation and Crew; Cooperation unlocks Items
        /// and Wharf. Prices are charged in currency 3, and the Clerk text is a format string with
        /// two placeholders.
        /// </summary>
        internal static readonly UpgradeInfo[] Upgrades = {
            new UpgradeInfo { Bit = OfficeUpgrade.Treasury, Needs = OfficeUpgrade.Office, Name = "Treasury", Price = 100, Built = true,
                Text = "Unlock a currency exchange chest on the table: you can exchange here without an FX fee.\n\nThis is the base of the operation: everything the trade office earns or spends will be taken from here. You can freely take and store gold here. It's shared within the region." },
            new UpgradeInfo { Bit = OfficeUpgrade.Clerk, Needs = OfficeUpgrade.Treasury, Name = "Clerk", Price = 50, Built = true,
                Text = "A clerk to help you manage the office. You need to hire a clerk to unlock further upgrades.\n\n(Salary: {0} {1} a day)" },
            new UpgradeInfo { Bit = OfficeUpgrade.Cart, Needs = OfficeUpgrade.Clerk, Name = "Cart contract", Price = 100, Built = true,
                Text = "Cart transport at this port becomes free. A cart service will be added beside the office entrance." },
            new UpgradeInfo { Bit = OfficeUpgrade.Fleet, Needs = OfficeUpgrade.Clerk, Name = "Trade fleet", Price = 200, Built = true,
                Text = "Start the trade fleet to earn gold for you. Add ships to the fleet in Shipwright's storage. The trader ship will look the same as how you rigged it. All the maintenance fees, trade losses and profits go into the treasury. If the treasury is empty, the traders will stop operating. Unlocks the trader summary tab in the Treasury UI. Each office supports 3 traders." },
            new UpgradeInfo { Bit = OfficeUpgrade.Cooperation, Needs = OfficeUpgrade.Clerk, Name = "Local office cooperation", Price = 500, Built = true,
                Text = "The office's own trade book, connected to the local market. You can buy goods here with 10% off. It also provides all the unsealable trade goods, even if the local port doesn't produce them. They will be at a higher price, with a limit of 10 crates per day." },
            new UpgradeInfo { Bit = OfficeUpgrade.Items, Needs = OfficeUpgrade.Cooperation, Name = "Unique item purchase", Price = 500, Built = true,
                Text = "Buy unique items, regional variant items and modded items sold at other ports, at a 10% higher price." },
            new UpgradeInfo { Bit = OfficeUpgrade.Wharf, Needs = OfficeUpgrade.Cooperation, Name = "Office wharf", Price = 1500, Built = true,
                Text = "A pier by the office with a shipyard. Cargo bought at the office's trade book is delivered there." },
            new UpgradeInfo { Bit = OfficeUpgrade.Crew, Needs = OfficeUpgrade.Clerk, Name = "Crew recruitment", Price = 100, Built = true,
                Text = "Requires the Virtual Crew mod. A separate pool to recruit crew from." },
        };
        /// <summary>
        /// First throws InvalidOperationException when no entry carries the bit, as for Office
        /// itself, which has no entry.
        /// </summary>
        internal static UpgradeInfo Info(OfficeUpgrade u) { return Upgrades.First(x => x.Bit == u); }
        // Crew recruitment only appears with the crew mod; the wharf only at the wharf house
        internal static UpgradeInfo[] ListedAt(int house) { return ListedAt(house, CrewInstalled); }
        /// <summary>
        /// Keeps the Upgrades order; Crew is dropped unless crew is true, and Wharf is dropped
        /// unless Rules.WharfHouse accepts the house.
        /// </summary>
        internal static UpgradeInfo[] ListedAt(int house, bool crew) { return Upgrades.Where(u => (u.Bit != OfficeUpgrade.Crew || crew) && (u.Bit != OfficeUpgrade.Wharf || Rules.WharfHouse(house))).ToArray(); }

        // One upgrade's effect, live
        internal static bool Working(int house, OfficeUpgrade u)
        {
            // Nothing works at a house that isn't live or that hasn't bought the upgrade.
            if (!Live(house) || !Has(house, u))
                return false;
            if (u == OfficeUpgrade.Treasury)
                return true;   // unlocks the exchange chest and the trader summary
            if (u == OfficeUpgrade.Office || u == OfficeUpgrade.Clerk)
                return true;   // the standing building and the staff
            // After Quit clears the Clerk bit, Cart, Fleet, Cooperation, Items, Wharf and Crew
            // stay bought but report false here until a clerk is bought again.
            return Has(house, OfficeUpgrade.Clerk);   // every paid service runs only while the clerk stays
        }

        // -- Converting a bought house into the trade office --
        internal static string ConvertRefusal(int house)
        {
            // Checks run in order and the first failure's message is returned; null means
            // conversion is allowed, e.g. an unowned pledged house says "Buy the house first".
            var b = Pledges.Find(house);
            if (!World.Ready || !b)
                return "Not available";
            if (!Pledges.Owned(b))
                return "Buy the house first";
            if (IsOffice(house))
                return "Already an office";
            if (Pledged(house))
                return "The house is pledged";
            var region = Region(house);
            // Conversion needs reputation level 6 in the house's region.
            if (Reputations.Level(region) < 6)
                return "Needs " + BookUI.RegionName(region) + " reputation " + 6;
            // The price comes from Rules.OfficePrice applied to the house's own listing price,
            // paid in currency 3.
            if (PlayerGold.currency[3] < Rules.OfficePrice(b.price))
                return "Not enough gold";
            return null;
        }

        internal static bool Convert(int house)
        {
            // Re-checking here lets callers use Convert directly; a refusal is shown to the player
            // and nothing changes.
            var refusal = ConvertRefusal(house);
            if (refusal != null) { Loans.Notify(refusal); return false; }
            var boat = Pledges.Find(house);
            var price = Rules.OfficePrice(boat.price);
            // The same price is logged as a negative Ownership entry in the day log of currency 3.
            PlayerGold.currency[3] -= price;
            if (DayLogs.instance)
                DayLogs.instance.dayLogs[3].LogTransaction(-price, TransactionCategory.Ownership);
            // The State getter creates and sizes upgrades, so the slot index is valid; OR keeps
            // any other bits already set.
            State.upgrades[Slot(house)] |= 1;
            if (UISoundPlayer.instance)
                UISoundPlayer.instance.PlayGoldSound();
            Loans.Notify("The " + Pledges.Name(house) + " is now a trade office");
            Plugin.Log.LogInfo("Trade office: " + Pledges.Name(house) + " converted for " + price + " gold.");
            // Refreshed after the bit is set so the site reflects the new office.
            OfficeSites.Refresh(house);
            return true;
        }

        /// <summary>
        /// Same pattern as ConvertRefusal: ordered checks, first message wins, null allows the
        /// purchase.
        /// </summary>
        internal static string UpgradeRefusal(int house, OfficeUpgrade u)
        {
            var info = Info(u);
            if (!Live(house))
                return "Not available";
            if (Has(house, u))
                return "Bought";
            if (!info.Built)
                return "Not ready in this build";
            if (u == OfficeUpgrade.Wharf && !Rules.WharfHouse(house))
                return "Not at this office";
            if (u == OfficeUpgrade.Fleet && !Enabled)
                return "Needs Shipwright and Transport";
            // Names the missing prerequisite lowercased with "the " in front, e.g. Fleet without
            // Clerk gives "Needs the clerk"; Office has no entry, hence the mapping to Treasury.
            if (!Has(house, info.Needs))
                return "Needs " + Info(info.Needs == OfficeUpgrade.Office ? OfficeUpgrade.Treasury : info.Needs).Name.ToLowerInvariant().Insert(0, "the ");
            // Crew comes with the mod, and only once that mod is actually installed here
            if (u == OfficeUpgrade.Crew && !CrewInstalled)
                return "Needs the Virtual Crew mod";
            // Any unpaid wages block every upgrade until PayWages settles them.
            if (Wages(house) > 0)
                return "Pay the clerk's wages first";
            if (PlayerGold.currency[3] < info.Price)
                return "Not enough gold";
            return null;
        }

        internal static bool Buy(int house, OfficeUpgrade u)
        {
            // Re-checks all conditions, so a direct call can't bypass the prerequisites or price.
            var refusal = UpgradeRefusal(house, u);
            if (refusal != null) { Loans.Notify(refusal); return false; }
            var info = Info(u);
            PlayerGold.currency[3] -= info.Price;
            if (DayLogs.instance)
                DayLogs.instance.dayLogs[3].LogTransaction(-info.Price, TransactionCategory.Ownership);
            // Sets this upgrade's flag alongside those already held.
            State.upgrades[Slot(house)] |= (int)u;
            // Without this, salaryDay would hold 0 and the first Midnight would bill the clamped
            // maximum of 30 days.
            if (u == OfficeUpgrade.Clerk)
                State.salaryDay[Slot(house)] = GameState.day;   // salary counts from the day of hire
            if (UISoundPlayer.instance)
                UISoundPlayer.instance.PlayGoldSound();
            Loans.Notify(info.Name + " bought");
            Plugin.Log.LogInfo("Trade office: " + info.Name + " bought at the " + Pledges.Name(house) + " for " + info.Price + " gold.");
            OfficeSites.Refresh(house);
            return true;
        }

        // -- The treasury: deposit and withdraw regional gold --
        internal static int Treasury(int region, int coin) { var s = World.State == null ? null : World.State.office; return s != null && s.treasury != null && region >= 0 && region < 3 && coin >= 0 && coin < 4 ? s.treasury[region * 4 + coin] : 0; }

        /// <summary>
        /// Returns null on success or a message to show; on failure neither wallet nor treasury
        /// changes.
        /// </summary>
        internal static string Move(int house, int coin, int amount, bool deposit)
        {
            if (!World.Ready || World.SaveBlocked)
                return "Not available";
            var region = Region(house);
            if (region < 0 || region > 2 || coin < 0 || coin > 3)
                return "Choose a coin";
            if (amount <= 0)
                return "Choose an amount";
            var s = State;
            // Twelve slots, four coins for each of three regions: region 2, coin 1 gives 9.
            var slot = region * 4 + coin;   // regional, and separate per coin
            if (deposit)
            {
                if (PlayerGold.currency[coin] < amount)
                    return "Not enough money";
                // Summed as long so the check itself can't overflow: a treasury at int.MaxValue -
                // 10 refuses a deposit of 20.
                if ((long)s.treasury[slot] + amount > int.MaxValue)
                    return "The treasury is full";
                PlayerGold.currency[coin] -= amount;
                s.treasury[slot] += amount;
                if (DayLogs.instance)
                    DayLogs.instance.dayLogs[coin].LogTransaction(-amount, TransactionCategory.Ownership);
                // Deposits are recorded with a positive amount and withdrawals below with a
                // negative one.
                OfficeRecords.Add(house, RecordKind.Put, coin, amount);
            }
            else
            {
                if (s.treasury[slot] < amount)
                    return "Not enough in the treasury";
                // The wallet is capped at int.MaxValue the same way the treasury is.
                if ((long)PlayerGold.currency[coin] + amount > int.MaxValue)
                    return "Amount exceeds wallet limit";
                s.treasury[slot] -= amount;
                PlayerGold.currency[coin] += amount;
                if (DayLogs.instance)
                    DayLogs.instance.dayLogs[coin].LogTransaction(amount, TransactionCategory.Ownership);
                OfficeRecords.Add(house, RecordKind.Take, coin, -amount);
            }
            if (UISoundPlayer.instance)
                UISoundPlayer.instance.PlayGoldSound();
            return null;
        }

        // -- The clerk: a salary the treasury can carry --
        internal static int Salary(int house) { return Rules.ClerkSalary(Fx.State.smooth[Coin(house)]); }
        /// <summary>
        /// Reads without creating state; anything missing gives 0.
        /// </summary>
        internal static int Wages(int house) { var s = World.State == null ? null : World.State.office; var i = Slot(house); return s != null && s.wages != null && i >= 0 ? s.wages[i] : 0; }

        // Midnight: a closed office is not billed; a clerk unpaid for 30 days quits
        internal static void Midnight(int day)
        {
            var s = World.State == null ? null : World.State.office;
            if (s == null)
                return;
            // OfficeFleet.Midnight runs before any salary is taken from the treasuries.
            OfficeFleet.Midnight(day);
            foreach (var house in Houses)
            {
                var i = Slot(house);
                // Only houses with a hired clerk are billed.
                if (!Has(house, OfficeUpgrade.Clerk))
                    continue;
                // While closed, owedSince is pushed later by the closed days, so OwedDays skips
                // them: owed from day 10 (stored 11), closed from day 12 to 15, becomes 14, and
                // day 20 then counts 7 days, not 10.
                if (!Live(house))
                {
                    // The counter is closed: the days unpaid wait with it
                    if (s.owedSince != null && i < s.owedSince.Length && s.owedSince[i] > 0)
                        s.owedSince[i] += Math.Max(0, day - s.salaryDay[i]);
                    // Moving salaryDay to today means days spent closed are never billed later.
                    s.salaryDay[i] = day;
                    continue;
                }
                // At most 30 days are billed at once, and a day earlier than salaryDay bills
                // nothing.
                var days = UnityEngine.Mathf.Clamp(day - s.salaryDay[i], 0, 30);
                s.salaryDay[i] = day;
                if (days == 0)
                    continue;
                // The salary comes from the region's treasury in its own coin; whatever it lacks is owed as wages.
                var due = (long)Salary(house) * days + s.wages[i];
                var region = Region(house);
                var coin = Coin(house);    // the region's local coin
                var slot = region * 4 + coin;
                // Salary 5 for 3 days plus 4 already owed gives due 19; with 12 in the treasury,
                // 12 is paid, the treasury drops to 0 and wages become 7.
                var paid = Math.Min(due, s.treasury[slot]);
                s.treasury[slot] -= (int)paid;
                // The long remainder is capped at int.MaxValue before storing.
                s.wages[i] = (int)Math.Min(int.MaxValue, due - paid);
                // The paid amount is recorded as a negative Wages entry, even when nothing was
                // paid.
                OfficeRecords.Add(house, RecordKind.Wages, coin, -paid);
                // The State getter doesn't size owedSince, so it is created here on first need.
                if (s.owedSince == null || s.owedSince.Length != 6)
                    s.owedSince = new int[6];
                // Wages paid in full reset the unpaid-day counter.
                if (s.wages[i] <= 0)
                    s.owedSince[i] = 0;
                else
                {
                    if (s.owedSince[i] == 0)
                        s.owedSince[i] = day + 1;   // stored +1 so that 0 means nothing owed
                    Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(house) + "'s clerk is owed " + s.wages[i] + " " + PlayerGold.GetCurrencyName(coin) + " (the treasury held too little).");
                    // Stored 11 means owed since day 10, so on day 40 OwedDays is 30 and the clerk
                    // quits.
                    if (OwedDays(house, day) >= 30)
                        Quit(house);
                }
            }
        }

        internal static int OwedDays(int house) { return OwedDays(house, GameState.day); }
        /// <summary>
        /// Decodes owedSince by subtracting the +1; a stored 0 means nothing owed and gives 0.
        /// </summary>
        internal static int OwedDays(int house, int day) { var s = World.State == null ? null : World.State.office; var i = Slot(house); return s != null && s.owedSince != null && i >= 0 && i < s.owedSince.Length && s.owedSince[i] > 0 ? Math.Max(0, day - (s.owedSince[i] - 1)) : 0; }

        // Quit: the clerk goes, the other upgrades stay but pause
        internal static void Quit(int house)
        {
            // Only the clerk's data is cleared; the other upgrade bits stay, and Working reports
            // them false until Clerk is bought again.
            var s = State;
            var i = Slot(house);
            s.upgrades[i] &= ~(int)OfficeUpgrade.Clerk;
            s.wages[i] = 0;
            s.salaryDay[i] = 0;
            if (s.owedSince != null)
                s.owedSince[i] = 0;
            s.clerkOutfit[i] = 0;
            if (s.clerkLook != null && i < s.clerkLook.Length)
                s.clerkLook[i] = null;
            Loans.Notify("The " + Pledges.Name(house) + "'s clerk quit: his wages went unpaid for " + 30 + " days");
            Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(house) + "'s clerk quit after " + 30 + " days unpaid; the upgrades after him pause until a clerk is bought.");
            OfficeSites.Refresh(house);
        }

        /// <summary>
        /// The treasury pays first and the player's wallet covers the rest: 50 owed with 30 in the
        /// treasury takes 30 there and needs 20 in the wallet.
        /// </summary>
        internal static string PayWages(int house)
        {
            var s = State;
            var i = Slot(house);
            var due = s.wages[i];
            if (due <= 0)
                return null;   // nothing to settle
            var coin = Coin(house);
            var slot = Region(house) * 4 + coin;
            var inTreasury = Math.Min(due, s.treasury[slot]);
            var shortfall = due - inTreasury;
            // Refused before anything changes, so wages are never partly settled.
            if (PlayerGold.currency[coin] < shortfall)
                return "Not enough " + PlayerGold.GetCurrencyName(coin) + " (" + due.ToString("N0") + " owed, " + inTreasury.ToString("N0") + " in the treasury)";
            s.treasury[slot] -= inTreasury;
            PlayerGold.currency[coin] -= shortfall;
            s.wages[i] = 0;
            if (s.owedSince != null)
                s.owedSince[i] = 0;
            OfficeRecords.Add(house, RecordKind.WagesPaid, coin, -inTreasury);   // the treasury's share of the settled wages
            // Only the wallet's share goes into the day log; the treasury's share is recorded in
            // OfficeRecords above.
            if (shortfall > 0 && DayLogs.instance)
                DayLogs.instance.dayLogs[coin].LogTransaction(-shortfall, TransactionCategory.Ownership);   //  DayLogTransaction: -spend, +earn
            if (UISoundPlayer.instance)
                UISoundPlayer.instance.PlayGoldSound();
            return null;
        }

        // Bankruptcy for one region (all regions below zero): its treasury emptied and its offices closed
        internal static void Bankruptcy(int region)
        {
            // A negative region means every region goes bankrupt.
            var s = World.State == null ? null : World.State.office;
            if (s == null)
                return;
            OfficeFleet.Bankruptcy(region);
            // All four coin slots of each affected region are zeroed in both treasury and earned.
            for (int c = 0; c < 3; c++)
                if (region < 0 || c == region)
                    for (int cur = 0; cur < 4; cur++)
                    {
                        s.treasury[c * 4 + cur] = 0;
                        s.earned[c * 4 + cur] = 0;
                    }
            OfficeRecords.Clear(region);
            foreach (var house in Houses)
                if (region < 0 || Region(house) == region)
                    if (IsOffice(house))
                    {
                        // After the state is cleared, an owned house is passed to
                        // ForcedMove.Release and its site refreshed.
                        ClearHouse(s, Slot(house));   // the office, its upgrades and its clerk are gone
                        var boat = Pledges.Find(house);
                        if (boat && Pledges.Owned(boat))
                            ForcedMove.Release(boat);
                        OfficeSites.Refresh(house);
                        Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(house) + " closed by the bankruptcy.");
                    }
        }

        // A house's office state dropped whole
        internal static void ClearHouse(OfficeState s, int i)
        {
            // Skips arrays that are null or too short for the slot.
            void Zero(int[] a) { if (a != null && i < a.Length) a[i] = 0; }
            // Only slots 0..5 are cleared; other values do nothing.
            if (s == null || i < 0 || i >= 6)
                return;
            Zero(s.upgrades);
            Zero(s.wages);
            Zero(s.salaryDay);
            Zero(s.owedSince);
            Zero(s.clerkOutfit);
            Zero(s.crewHired);
            Zero(s.crewPeriod);
            Zero(s.coopDay);
            Zero(s.coopCount);
            // clerkSpot holds 7 entries per house: slot 2 clears indices 14 through 20.
            if (s.clerkSpot != null)
                for (int k = i * 7; k < i * 7 + 7 && k < s.clerkSpot.Length; k++)
                    s.clerkSpot[k] = 0;
            if (s.clerkLook != null && i < s.clerkLook.Length)
                s.clerkLook[i] = null;
            if (s.keeperLook != null && i < s.keeperLook.Length)
                s.keeperLook[i] = null;
        }

        // -- Uninstall prep: put the regional gold back before anything is removed --
        internal static int Uninstall()
        {
            // Returns the total moved back to wallets; each coin's refund is limited by wallet
            // room, e.g. a wallet at int.MaxValue - 100 takes only 100 of a 300 treasury.
            var s = World.State == null ? null : World.State.office;
            var moved = 0;
            if (s != null)
                for (int c = 0; c < 3; c++)
                    for (int cur = 0; cur < 4; cur++)
                    {
                        var slot = c * 4 + cur;
                        var t = s.treasury[slot];
                        if (t > 0)
                        {
                            var fit = (long)int.MaxValue - PlayerGold.currency[cur];
                            var back = (int)Math.Min(t, fit);
                            PlayerGold.currency[cur] += back;
                            s.treasury[slot] -= back;
                            moved += back;
                        }
                    }
            // Built objects and carrier changes are undone before the office state is dropped.
            OfficeWharves.RemoveAll();
            OfficeSites.Clear();
            OfficeCarts.Restore();
            OfficeCarts.EmptySerpentIsle();
            // Clearing both fields removes all saved office and player fleet data.
            World.State.office = null;   // offices gone: everything the mod built goes with them
            World.State.playerFleet = null;
            return moved;
        }
    }

    // An item saved in Serpent Isle's cart storage needs its carrier before it loads.
    [HarmonyPatch(typeof(SaveablePrefab), "Load")]
    internal static class OfficeCartLoadPatch
    {
        /// <summary>
        /// Runs before SaveablePrefab.Load; an item with inventory slot 122 gets the Serpent Isle
        /// carrier ensured first, and any exception is logged so the load goes on.
        /// </summary>
        static void Prefix(SavePrefabData data)
        {
            if (data != null && data.inventorySlot == 122)
                try { OfficeCarts.EnsureSerpentIsle(); }
                catch (Exception ex) { Plugin.Log.LogWarning("Trade office: Serpent Isle's cart carrier not added for a stored item: " + ex.Message); }
        }
    }

    /// <summary>
    /// Holds the added Serpent Isle carrier and the carrier fee snapshots that Apply and Restore
    /// swap in and out.
    /// </summary>
    internal static class OfficeCarts
    {
        /// <summary>
        /// Index into CargoCarrier.carriers used for Serpent Isle.
        /// </summary>
        internal const int SerpentIsle = 22;            // Serpent Isle's island index: it has no carrier of its own
        /// <summary>
        /// Slot 3 among the office houses.
        /// </summary>
        internal const int SerpentIsleHouse = 204;      // BookUI.houseBase + 3

        // The carrier at an island index, or null.
        internal static CargoCarrier Carrier(int index)
        {
            // Out-of-range or negative indexes, including IslandOf's -1, give null.
            return CargoCarrier.carriers != null && index >= 0 && index < CargoCarrier.carriers.Length ? CargoCarrier.carriers[index] : null;
        }

        // The carrier added for Serpent Isle, kept across scene loads.
        private static CargoCarrier added;
        /// <summary>
        /// Does nothing when any carrier already sits at index 22, whether added here or not.
        /// </summary>
        internal static void EnsureSerpentIsle()
        {
            if (Carrier(SerpentIsle))
                return;
            var go = new UnityEngine.GameObject("EconomyOverhaul cart carrier 22");
            // Built inactive so its fields are set before Unity calls the components' Awake and
            // OnEnable on activation.
            go.SetActive(false);
            // Survives scene loads, so one carrier serves the whole session.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var c = go.AddComponent<CargoCarrier>();
            c.portIndex = SerpentIsle;
            c.currency = Currency.Coppers;
            c.transportPriceMult = 2f;           // transport costs double
            c.storagePriceMult = 1f;             // storage stays paid
            go.AddComponent<CarrierAtCamera>();  // no world anchor to hang it under
            go.SetActive(true);
            // Remembered so DropSerpentIsle removes only the carrier made here.
            added = c;
            Plugin.Log.LogInfo("Trade office: a cart carrier added for Serpent Isle (island " + SerpentIsle + "), which has none.");
        }

        // The carrier we added for Serpent Isle stays only while something needs it: an office cart contract there, or goods in its chest.
        internal static void DropSerpentIsle()
        {
            // Kept when nothing was added or when its cargo still holds items.
            if (!added || added.cargo != null && added.cargo.Count > 0)
                return;
            // Unhooks the day handler before destruction so the new-day event no longer calls the
            // removed carrier.
            Sun.OnNewDay -= added.RegisterDayPassed;
            // The slot is cleared only if it still holds the carrier made here.
            if (Carrier(SerpentIsle) == added)
                CargoCarrier.carriers[SerpentIsle] = null;
            UnityEngine.Object.Destroy(added.gameObject);
            added = null;
            Plugin.Log.LogInfo("Trade office: Serpent Isle's added cart carrier removed (no cart contract there, nothing stored).");
        }

        // A Serpent Isle cart contract needs its carrier; working cart contracts make transport and storage free.
        internal static void Apply()
        {
            // Uses the bought bit, not Working, so the carrier stays while the contract is held
            // even if the clerk has quit.
            if (Office.Has(SerpentIsleHouse, OfficeUpgrade.Cart))
                EnsureSerpentIsle();
            else
                DropSerpentIsle();
            foreach (var house in Office.Houses)
            {
                var island = IslandOf(house);
                var carrier = Carrier(island);
                if (!carrier)
                    continue;
                if (Office.Working(house, OfficeUpgrade.Cart))
                {
                    // The snapshot is taken only once, so repeated Apply calls don't overwrite the
                    // original fees with zeros.
                    if (!original.ContainsKey(island))
                        original[island] = new UnityEngine.Vector2(carrier.transportPriceMult, carrier.storagePriceMult);
                    carrier.transportPriceMult = 0f;
                    carrier.storagePriceMult = 0f;
                }
                else
                {
                    // A stopped contract restores the snapshot and forgets it, so a later contract
                    // takes a fresh one.
                    UnityEngine.Vector2 back;
                    if (original.TryGetValue(island, out back))
                    {
                        carrier.transportPriceMult = back.x;
                        carrier.storagePriceMult = back.y;
                        original.Remove(island);
                    }
                }
            }
        }

        // Put every carrier's fees back as they were before a contract
        internal static void Restore()
        {
            // Carriers no longer found are skipped, but their snapshots are dropped by the Clear
            // below all the same.
            foreach (var kv in original)
            {
                var carrier = Carrier(kv.Key);
                if (carrier)
                {
                    carrier.transportPriceMult = kv.Value.x;
                    carrier.storagePriceMult = kv.Value.y;
                }
            }
            original.Clear();   // fresh snapshots as the carriers are found
        }

        /// <summary>
        /// Island index to the carrier's fee multipliers before a contract: x is transport, y is
        /// storage.
        /// </summary>
        private static readonly Dictionary<int, UnityEngine.Vector2> original = new Dictionary<int, UnityEngine.Vector2>();
        /// <summary>
        /// House to island index, filled only by successful lookups.
        /// </summary>
        private static readonly Dictionary<int, int> islands = new Dictionary<int, int>();
        /// <summary>
        /// A failed lookup returns -1 without caching, so it is retried on the next call.
        /// </summary>
        internal static int IslandOf(int house)   // the house's island number
        {
            int i;
            if (islands.TryGetValue(house, out i))
                return i;
            var p = Office.PortOf(house);
            var h = p && p.island ? p.island.GetComponentInParent<IslandHorizon>() : null;
            return h ? islands[house] = h.islandIndex : -1;
        }

        // Uninstall: whatever sits in Serpent Isle's carrier is dropped in front of the player
        internal static int EmptySerpentIsle()
        {
            // Nothing to drop when there is no carrier or its cargo is empty.
            var c = Carrier(SerpentIsle);
            if (!c || c.cargo == null || c.cargo.Count == 0)
                return 0;
            var cam = Refs.observerMirror ? Refs.observerMirror.transform : (UnityEngine.Camera.main ? UnityEngine.Camera.main.transform : null);
            // Forward is flattened onto the ground plane, so items land one unit ahead and 0.3 up
            // even when looking down.
            var fwd = cam ? UnityEngine.Vector3.ProjectOnPlane(cam.forward, UnityEngine.Vector3.up).normalized : UnityEngine.Vector3.forward;
            var at = cam ? cam.position + fwd + UnityEngine.Vector3.up * 0.3f : UnityEngine.Vector3.zero;
            var dropped = 0;
            // Each item is withdrawn from the carrier and freed from its slot, then stacked upwards.
            foreach (var it in c.cargo.ToList())
                if (it)
                {
                    // Each item leaves the carrier and its inventory slot before being moved, and
                    // the loop walks a copy because the cargo list may change meanwhile.
                    it.WithdrawFromCarrier();
                    it.GetItemRigidbody().ExitInventorySlot();
                    it.transform.localScale = UnityEngine.Vector3.one;
                    it.transform.position = at;
                    it.GetItemRigidbody().transform.position = at;
                    // Items are stacked 0.6 apart so they don't spawn inside each other.
                    at += UnityEngine.Vector3.up * 0.6f;
                    dropped++;
                }
            // Cleared afterwards so entries that failed the null test don't remain either.
            c.cargo.Clear();
            if (dropped > 0)
                Plugin.Log.LogInfo("Prepared to uninstall: " + dropped + " items taken out of Serpent Isle's added cart, 1 m in front of the player.");
            return dropped;
        }
    }
}
