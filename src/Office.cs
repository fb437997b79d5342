using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Trade offices. An owned house can be converted into an office.
    /// Offices sell upgrades: treasury, clerk, cart contract, trade fleet,
    /// cooperation, unique item purchase, wharf and crew recruitment. The
    /// office also keeps a regional treasury and pays the clerk's daily
    /// wages out of it. Per-office state lives in World.State.office, and
    /// Bankruptcy clears one region's offices.
    /// </summary>
    internal static class Office
    {
        /// <summary>Save numbers of the office houses, in the order their
        /// per-office arrays are laid out (the table's order).</summary>
        internal static int[] Houses
        {
            // Read from the table once and kept for the session.
            get { return houses ?? (houses = Content.Houses().Select(h => h.House).ToArray()); }
        }

        private static int[] houses;

        /// <summary>The number of the office houses' currency regions,
        /// derived from the table once.</summary>
        internal static int TreasuryRegions
        {
            // 0 means not yet derived. Regions are numbered from 0, so a highest region of 2 gives
            // 3.
            get { return treasuryRegions > 0 ? treasuryRegions : treasuryRegions = Content.Houses().Max(h => h.Region) + 1; }
        }

        private static int treasuryRegions;

        /// <summary>The region count of a treasury saved without one.</summary>
        internal const int OldTreasuryRegions = 3;

        /// <summary>The clerk spot values stored per house.</summary>
        internal const int ClerkSpotValues = 7;

        /// <summary>Days of unpaid wages after which the clerk quits.</summary>
        private const int ClerkQuitDays = 30;

        /// <summary>The treasury's coin count per region.</summary>
        internal static int TreasuryCoins(int[] a)
        {
            // The width is taken from the array length, so the array must already be laid out by
            // TreasuryRegions; 12 counters over 3 regions give 4.
            return a.Length / TreasuryRegions;
        }

        /// <summary>One treasury counter, at its save index.</summary>
        internal static int TreasuryAt(int[] a, int region, int coin)
        {
            // Row by region: with 4 coins per region, region 1's coin 2 sits at 6.
            return region * TreasuryCoins(a) + coin;
        }

        /// <summary>Whether a region and coin lie inside the treasury.</summary>
        internal static bool InTreasury(int region, int coin)
        {
            // The coin bound is Content.RegionCount, the row width TreasuryArray lays out.
            return region >= 0 && region < TreasuryRegions && coin >= 0 && coin < Content.RegionCount;
        }

        /// <summary>The treasury array in the current shape; a saved array
        /// of another shape is copied region by region into a new one.</summary>
        internal static int[] TreasuryArray(int[] a) { return TreasuryArray(a, TreasuryRegions); }

        /// <summary>As TreasuryArray, but with an explicit saved region
        /// count; a count of zero or less means OldTreasuryRegions.</summary>
        internal static int[] TreasuryArray(int[] a, int saved)
        {
            int regions = TreasuryRegions, coins = Content.RegionCount, n = regions * coins;
            if (saved <= 0) saved = OldTreasuryRegions;
            // A null array, or one whose length does not divide by the saved region count, cannot
            // be mapped, so a zeroed array replaces it.
            if (a == null || a.Length % saved != 0) return new int[n];
            // Same region count and long enough: the saved array itself is kept, even if it is
            // longer.
            if (saved == regions && a.Length >= n) return a;
            // Each saved region's counters are copied to the start of its new row; extra old coins
            // and regions past the new count are dropped, and new ones start at zero. With 3 saved
            // regions of 4 coins and now 4 regions of 5 coins, old index 5 (region 1, coin 1)
            // lands at 6, and region 3 starts empty.
            int from = a.Length / saved;
            int kept = Math.Min(from, coins);
            var b = new int[n];
            for (int r = 0; r < Math.Min(saved, regions); r++)
                Array.Copy(a, r * from, b, r * coins, kept);
            return b;
        }

        // --- the shipwright handshake -----------------------------------

        /// <summary>The transport mod the trade fleet needs.</summary>
        internal const string TransportGuid = "BriviLin.ShipwrightTransport";

        internal static bool Enabled { get { return Content.ModLoaded(TransportGuid); } }

        /// <summary>Whether the Virtual Crew mod is loaded.</summary>
        internal static bool CrewInstalled { get { return Content.ModLoaded(OfficeCrew.Guid); } }

        // --- the houses' lookup table ------------------------------------

        /// <summary>A house's office slot: the table's order, so the
        /// per-office state reads off the same place every time.
        /// -1 for none.</summary>
        internal static int Slot(int house)
        {
            // The index is into the save's own slot list, which can differ from the table order in
            // older saves; without a state the table order is used. -1 when the house has no slot.
            return Array.IndexOf(Slots(World.State?.office), house);
        }

        /// <summary>The slot list: normalized so every house has a slot
        /// even in a save that predates it.</summary>
        internal static int[] Slots(OfficeState s)
        {
            // Without an office state the table order serves as the slot list and nothing is
            // normalized.
            if (s == null) return Houses;
            Normalize(s);
            return s.houses;
        }

        /// <summary>The slots' count.</summary>
        internal static int SlotCount(OfficeState s)
        {
            return Slots(s).Length;
        }

        private static OfficeState normalized;

        /// <summary>Appends a slot for every house the save lacks, fits the
        /// per-office arrays to the slot count and the treasury arrays to
        /// the current shape. Done once per office state.</summary>
        private static void Normalize(OfficeState s)
        {
            // Runs once per state object: loading another save brings a new object and normalizes
            // again. A null houses list forces another run.
            if (ReferenceEquals(s, normalized) && s.houses != null) return;
            var known = s.houses ?? new int[0];
            // Missing houses go at the end so the slots already in the save keep their indices and
            // their per-office values. Saved houses no longer in the table keep their slots too.
            int[] missing = Houses.Where(h => Array.IndexOf(known, h) < 0).ToArray();
            if (s.houses == null || missing.Length != 0)
                s.houses = known.Concat(missing).ToArray();
            int n = s.houses.Length;
            Fit(ref s.upgrades, n);
            Fit(ref s.wages, n);
            Fit(ref s.salaryDay, n);
            Fit(ref s.clerkOutfit, n);
            // Grow, unlike Fit, leaves a missing array null; the code that reads these arrays
            // checks for null.
            Grow(ref s.owedSince, n);
            Grow(ref s.crewHired, n);
            Grow(ref s.crewPeriod, n);
            Grow(ref s.coopDay, n);
            Grow(ref s.coopCount, n);
            Grow(ref s.clerkLook, n);
            Grow(ref s.keeperLook, n);
            Grow(ref s.clerkSpot, n * ClerkSpotValues);
            // The saved region count is read before it is overwritten below; the other order would
            // reshape an old array as if it already had the current region count.
            s.treasury = TreasuryArray(s.treasury, s.treasuryRegions);
            s.earned = TreasuryArray(s.earned, s.treasuryRegions);
            s.treasuryRegions = TreasuryRegions;
            // Marked only at the end, so a throw midway leaves the state to be normalized again.
            normalized = s;
        }

        /// <summary>Creates a missing array of the size, or grows a
        /// shorter one.</summary>
        internal static void Fit<T>(ref T[] a, int n)
        {
            if (a == null) { a = new T[n]; return; }
            Grow(ref a, n);
        }

        /// <summary>Grows an array that is shorter than the size
        /// (zero-filled); one that is longer is left alone.</summary>
        private static void Grow<T>(ref T[] a, int n)
        {
            // Array.Resize fills new elements with default values; a longer array is not cut, so
            // slots beyond the table keep their data.
            if (a != null && a.Length < n) Array.Resize(ref a, n);
        }

        /// <summary>The save's office state; the first touch creates it and
        /// fits the arrays to the table's shape.</summary>
        internal static OfficeState State
        {
            // World.State must exist; only the office state inside it is created here. The fits
            // repeat Normalize's, so arrays nulled after normalization are made again.
            get
            {
                var s = World.State.office;
                if (s == null) World.State.office = s = new OfficeState();
                int n = SlotCount(s);
                Fit(ref s.upgrades, n);
                Fit(ref s.wages, n);
                Fit(ref s.salaryDay, n);
                Fit(ref s.clerkOutfit, n);
                // After Normalize the saved region count is the current one, so this keeps the
                // array unless its shape changed.
                s.treasury = TreasuryArray(s.treasury, s.treasuryRegions);
                s.earned = TreasuryArray(s.earned, s.treasuryRegions);
                return s;
            }
        }

        // --- conversion ---------------------------------------------------

        /// <summary>The house's office upgrade flags.</summary>
        internal static int Bits(int house)
        {
            var s = World.State?.office;
            int i = Slot(house);
            return s?.upgrades != null && i >= 0 && i < s.upgrades.Length ? s.upgrades[i] : 0;
        }

        /// <summary>Whether the house has the bit.</summary>
        internal static bool Has(int house, OfficeUpgrade u)
        {
            // Without the None test, Has(None) would be true, since any flags AND 0 equal 0. A
            // value of several bits needs all of them set.
            return (Bits(house) & (int)u) == (int)u && u != OfficeUpgrade.None;
        }

        /// <summary>Whether the house is an office.</summary>
        internal static bool IsOffice(int house)
        {
            return Has(house, OfficeUpgrade.Office);
        }

        /// <summary>A house's currency region.</summary>
        internal static int Region(int house)
        {
            return LoanEntry.Pledges.HouseRegion(house);
        }

        /// <summary>The house's trade currency.</summary>
        internal static int Coin(int house)
        {
            // A negative currency from the rules falls back to coin 0.
            return Math.Max(0, Rules.RegionCurrency(Region(house)));
        }

        /// <summary>Whether a bottomry loan is pledged on the house.</summary>
        internal static bool Pledged(int house)
        {
            return World.State.bottomry.Any(l => l.pledge == house);
        }

        /// <summary>A house's port's name, when its port exists; otherwise
        /// the pledge list's name for it.</summary>
        internal static string Name(int house)
        {
            var port = PortOf(house);
            return port ? port.GetPortName() : LoanEntry.Pledges.Name(house);
        }

        /// <summary>The port a house's office stands at; null where the
        /// table names no existing port.</summary>
        internal static Port PortOf(int house)
        {
            var h = Content.House(house);
            var ports = Port.ports;
            var port = h != null && ports != null && h.Port >= 0 && h.Port < ports.Length ? ports[h.Port] : null;
            // A destroyed Unity object tests false; this turns it into a real null for callers.
            return port ? port : null;
        }

        /// <summary>The topmost transform above the house's port that sits
        /// directly under "_shifting world"; null where there is none.</summary>
        internal static Transform IslandRoot(int house)
        {
            var p = PortOf(house) ? PortOf(house).transform : null;
            while (p && p.parent && p.parent.name != "_shifting world") p = p.parent;
            return p && p.parent ? p : null;
        }

        /// <summary>Whether the office is really there: the house exists,
        /// is owned and is an office.</summary>
        internal static bool Live(int house)
        {
            var boat = HouseBoat(house);
            return World.Ready && boat && LoanEntry.Pledges.Owned(boat) && IsOffice(house);
        }

        /// <summary>The house's boat, if it exists in the loaded game and
        /// is the house its table row names; null otherwise.</summary>
        internal static PurchasableBoat HouseBoat(int house)
        {
            var rows = LoanEntry.Pledges.All();
            // The cache belongs to one boats array; a new array from Pledges.All() empties it.
            // Null results are cached too, so a house found missing stays missing until then.
            if (!ReferenceEquals(rows, housesFrom)) { housesFrom = rows; houseBoats.Clear(); }
            PurchasableBoat b;
            if (!houseBoats.TryGetValue(house, out b))
            {
                var r = Content.House(house);
                b = r != null && Content.Live(r) ? LoanEntry.Pledges.Find(house) : null;
                // A boat counts only if it is a house and its object name matches the row, so a
                // save number holding some other object yields no office. r is non-null whenever b
                // is, so r.Object is only read then.
                houseBoats[house] = b = b && b.isHouse && b.name == r.Object ? b : null;
            }
            return b ? b : null;
        }

        /// <summary>The houses' boats, rebuilt when the boats array is a
        /// new one.</summary>
        private static readonly Dictionary<int, PurchasableBoat> houseBoats = new Dictionary<int, PurchasableBoat>();

        private static PurchasableBoat[] housesFrom;

        private static bool housesChecked;

        /// <summary>A one-time check that logs every table row whose mod is
        /// not loaded or whose save number holds another object, and every
        /// house the table has no row for.</summary>
        internal static void CheckHouses()
        {
            if (housesChecked) return;
            // Set before the work, so the check runs at most once even if it throws.
            housesChecked = true;
            try
            {
                var live = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
                if (live == null) return;
                foreach (var row in Content.Houses())
                    if (!Content.Live(row))
                        Plugin.Log.LogInfo("Trade office: the " + row.Name + "'s mod " + row.Mod
                            + " is not loaded; its office's records stay in the save.");
                    else
                    {
                        // A save number past the live array's end is treated as an absent object.
                        SaveableObject obj = row.House < live.Length ? live[row.House] : null;
                        var p = obj ? obj.GetComponent<PurchasableBoat>() : null;
                        if (!obj)
                            Plugin.Log.LogWarning("Trade office: the " + row.Name + " (save number " + row.House
                                + ") is not in the game; no office there.");
                        else if (!p || !p.isHouse || obj.name != row.Object)
                            Plugin.Log.LogWarning("Trade office: save number " + row.House + " holds '" + obj.name
                                + "', not the " + row.Name + " ('" + row.Object + "'); no office there.");
                    }
                foreach (var p in LoanEntry.Pledges.All())
                    if (p && p.isHouse && Content.House(LoanEntry.Pledges.Index(p)) == null)
                        Plugin.Log.LogInfo("EconomyOverhaul has no table row for the house " + LoanEntry.Pledges.Index(p)
                            + " ('" + p.name + "'); it stays as the game or its mod made it.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Trade office: the houses' check stopped: " + e.Message); }
        }

        /// <summary>One listed upgrade: its name, what it needs and its price.</summary>
        internal sealed class UpgradeInfo
        {
            internal OfficeUpgrade Bit;
            internal OfficeUpgrade Needs;
            internal string Name;
            internal string Text;
            internal int Price;
            internal bool Built;
        }

        /// <summary>The purchasable upgrades, in the book's order.</summary>
        internal static readonly UpgradeInfo[] Upgrades = new[]
        {
            new UpgradeInfo
            {
                Bit = OfficeUpgrade.Treasury, Needs = OfficeUpgrade.Office, Name = "Treasury",
                Price = Rules.TreasuryPrice, Built = true,
                Text = "Unlock a currency exchange chest on the table: you can "
                     + "exchange here without an FX fee.\n\n"
                     + "This is the base of the operation: everything the trade office earns or spends will be taken from here. "
                     + "You can freely take and store gold here. It's shared within the region.",
            },
            new UpgradeInfo
            {
                Bit = OfficeUpgrade.Clerk, Needs = OfficeUpgrade.Treasury, Name = "Clerk",
                Price = Rules.ClerkPrice, Built = true,
                Text = "A clerk to help you manage the office. You need to hire a clerk to unlock further upgrades.\n\n(Salary: {0} {1} a day)",
            },
            new UpgradeInfo
            {
                Bit = OfficeUpgrade.Cart, Needs = OfficeUpgrade.Clerk, Name = "Cart contract",
                Price = Rules.CartPrice, Built = true,
                Text = "Cart transport at this port becomes free. A cart service will be added beside the office entrance.",
            },
            new UpgradeInfo
            {
                Bit = OfficeUpgrade.Fleet, Needs = OfficeUpgrade.Clerk, Name = "Trade fleet",
                Price = Rules.FleetPrice, Built = true,
                Text = "Start the trade fleet to earn gold for you. Add ships to the fleet in Shipwright's storage. The trader ship will look the same as how you rigged it. All the maintenance fees, trade losses and profits go into the treasury. If the treasury is empty, the traders will stop operating. Unlocks the trader summary tab in the Treasury UI. Each office supports 3 traders.",
            },
            new UpgradeInfo
            {
                Bit = OfficeUpgrade.Cooperation, Needs = OfficeUpgrade.Clerk, Name = "Local office cooperation",
                Price = Rules.CooperationPrice, Built = true,
                Text = "The office's own trade book, connected to the local market. You can buy goods here with 10% off. "
                     + "It also provides all the unsealable trade goods, even if the local port doesn't produce them. "
                     + "They will be at a higher price, with a limit of 10 crates per day.",
            },
            new UpgradeInfo
            {
                Bit = OfficeUpgrade.Items, Needs = OfficeUpgrade.Cooperation, Name = "Unique item purchase",
                Price = Rules.ItemsPrice, Built = true,
                Text = "Buy unique items, regional variant items and modded items sold at other ports, at a 10% higher price.",
            },
            new UpgradeInfo
            {
                Bit = OfficeUpgrade.Wharf, Needs = OfficeUpgrade.Cooperation, Name = "Office wharf",
                Price = Rules.WharfPrice, Built = true,
                Text = "A pier by the office with a shipyard. Cargo bought at the office's trade book is delivered there.",
            },
            new UpgradeInfo
            {
                Bit = OfficeUpgrade.Crew, Needs = OfficeUpgrade.Clerk, Name = "Crew recruitment",
                Price = Rules.CrewPrice, Built = true,
                Text = "Requires the Virtual Crew mod. A separate pool to recruit crew from.",
            },
        };

        /// <summary>A listed upgrade's row.</summary>
        internal static UpgradeInfo Info(OfficeUpgrade u)
        {
            // First throws for an upgrade with no row, such as Office or None.
            return Upgrades.First(x => x.Bit == u);
        }

        /// <summary>The rows of a house's shop: the crew row only with its
        /// mod, the wharf row only at a wharf house.</summary>
        internal static UpgradeInfo[] ListedAt(int house) { return ListedAt(house, CrewInstalled); }
        /// <summary>The same shop with the crew mod's presence given.</summary>
        internal static UpgradeInfo[] ListedAt(int house, bool crew)
        {
            return Upgrades.Where(u => (u.Bit != OfficeUpgrade.Crew || crew)
                && (u.Bit != OfficeUpgrade.Wharf || Rules.WharfHouse(house))).ToArray();
        }

        /// <summary>Whether an upgrade at a house works right now: the
        /// office is live, the upgrade is bought, and every upgrade past
        /// the clerk also needs the clerk.</summary>
        internal static bool Working(int house, OfficeUpgrade u)
        {
            // Office, treasury and clerk work on their own; every other upgrade pauses while no
            // clerk is hired.
            return Live(house) && Has(house, u)
                && (u == OfficeUpgrade.Office || u == OfficeUpgrade.Treasury
                    || u == OfficeUpgrade.Clerk || Has(house, OfficeUpgrade.Clerk));
        }

        /// <summary>The reason a conversion would be refused, null if it
        /// may happen.</summary>
        internal static string ConvertRefusal(int house)
        {
            var boat = HouseBoat(house);
            if (!World.Ready || !boat) return "Not available";
            if (!LoanEntry.Pledges.Owned(boat)) return "Buy the house first";
            if (IsOffice(house)) return "Already an office";
            if (Pledged(house)) return "The house is pledged";
            int region = Region(house);
            int level = MarketEntry.Reputations.Level(region);
            if (level < Rules.OfficeLevel)
                return "Needs " + BookUI.RegionName(region) + " reputation " + Rules.OfficeLevel;
            if (PlayerGold.currency[MarketEntry.FxRules.GoldCurrency] < Rules.OfficePrice(boat.price))
                return "Not enough gold";
            return null;
        }

        /// <summary>Converts a house to an office for gold. True if done.</summary>
        internal static bool Convert(int house)
        {
            string refusal = ConvertRefusal(house);
            if (refusal != null) { Notice.Show(refusal); return false; }
            // HouseBoat is non-null here: ConvertRefusal returns null only with a boat present.
            int cost = Rules.OfficePrice(HouseBoat(house).price);
            PlayerGold.currency[MarketEntry.FxRules.GoldCurrency] -= cost;
            if (DayLogs.instance) DayLogs.instance.dayLogs[MarketEntry.FxRules.GoldCurrency]
                .LogTransaction(-cost, TransactionCategory.Other);
            // State is evaluated before Slot, so the office state exists and every table house has
            // a slot by the time the index is taken.
            State.upgrades[Slot(house)] |= (int)OfficeUpgrade.Office;
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();
            Notice.Show("The " + LoanEntry.Pledges.Name(house) + " is now a trade office");
            Plugin.Log.LogInfo("Trade office: " + LoanEntry.Pledges.Name(house) + " converted for " + cost + " gold.");
            OfficeSites.Refresh(house);
            return true;
        }

        /// <summary>The reason an upgrade cannot be bought at a house now,
        /// null if it can.</summary>
        internal static string UpgradeRefusal(int house, OfficeUpgrade u)
        {
            var info = Info(u);
            if (!Live(house)) return "Not available";
            if (Has(house, u)) return "Bought";
            if (!info.Built) return "Not ready in this build";
            if (u == OfficeUpgrade.Wharf && !Rules.WharfHouse(house)) return "Not at this office";
            if (u == OfficeUpgrade.Fleet && !Enabled) return "Needs Shipwright and Transport";
            // The Office bit has no listed row and Info would throw on it, so an upgrade that
            // needs only the office names the treasury instead.
            if (!Has(house, info.Needs)) return "Needs " + Info(info.Needs == OfficeUpgrade.Office
                ? OfficeUpgrade.Treasury : info.Needs).Name.ToLowerInvariant().Insert(0, "the ");
            if (u == OfficeUpgrade.Crew && !CrewInstalled) return "Needs the Virtual Crew mod";
            // No upgrade can be bought while wages are owed.
            if (Wages(house) > 0) return "Pay the clerk's wages first";
            if (PlayerGold.currency[MarketEntry.FxRules.GoldCurrency] < info.Price)
                return "Not enough gold";
            return null;
        }

        /// <summary>Buys an upgrade at a house: gold out, bit on; a clerk's
        /// salary counts from the day he is hired.</summary>
        internal static bool Buy(int house, OfficeUpgrade u)
        {
            string refusal = UpgradeRefusal(house, u);
            if (refusal != null) { Notice.Show(refusal); return false; }
            var info = Info(u);
            PlayerGold.currency[MarketEntry.FxRules.GoldCurrency] -= info.Price;
            if (DayLogs.instance) DayLogs.instance.dayLogs[MarketEntry.FxRules.GoldCurrency]
                .LogTransaction(-info.Price, TransactionCategory.Other);
            State.upgrades[Slot(house)] |= (int)u;
            // Salary counts from the hire day; left at 0, the first Midnight would charge up to
            // the full 30 days.
            if (u == OfficeUpgrade.Clerk) State.salaryDay[Slot(house)] = GameState.day;
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();
            Notice.Show(info.Name + " bought");
            Plugin.Log.LogInfo("Trade office: " + info.Name + " bought at the " + LoanEntry.Pledges.Name(house) + " for " + info.Price + " gold.");
            OfficeSites.Refresh(house);
            return true;
        }

        // --- the treasury ---------------------------------------------------

        /// <summary>A region's treasury counter in a coin; 0 outside the
        /// treasury.</summary>
        internal static int Treasury(int region, int coin)
        {
            var s = World.State?.office;
            if (s != null) Normalize(s);
            // Normalized first so the counters are read in the current layout.
            return s?.treasury != null && InTreasury(region, coin) ? s.treasury[TreasuryAt(s.treasury, region, coin)] : 0;
        }

        /// <summary>Moves a coin amount between the wallet and an office's
        /// regional treasury (deposit: wallet to treasury). Null on success,
        /// else the refusal.</summary>
        internal static string Move(int house, int coin, int amount, bool deposit)
        {
            if (!World.Ready || World.SaveBlocked) return "Not available";
            int region = Region(house);
            if (!InTreasury(region, coin)) return "Choose a coin";
            if (amount <= 0) return "Choose an amount";
            var s = State;
            // Taken from State, which has already reshaped the treasury.
            int i = TreasuryAt(s.treasury, region, coin);
            if (deposit)
            {
                if (PlayerGold.currency[coin] < amount) return "Not enough money";
                // Checked in long so the sum cannot wrap past int.MaxValue.
                if ((long)s.treasury[i] + amount > int.MaxValue) return "The treasury is full";
                PlayerGold.currency[coin] -= amount;
                s.treasury[i] += amount;
                if (DayLogs.instance) DayLogs.instance.dayLogs[coin]
                    .LogTransaction(-amount, TransactionCategory.Other);
                // Records carry the signed change as the treasury sees it: deposits positive,
                // withdrawals negative.
                OfficeRecords.Add(house, RecordKind.Put, coin, amount);
            }
            else
            {
                if (s.treasury[i] < amount) return "Not enough in the treasury";
                if ((long)PlayerGold.currency[coin] + amount > int.MaxValue) return "Amount exceeds wallet limit";
                s.treasury[i] -= amount;
                PlayerGold.currency[coin] += amount;
                if (DayLogs.instance) DayLogs.instance.dayLogs[coin]
                    .LogTransaction(amount, TransactionCategory.Other);
                OfficeRecords.Add(house, RecordKind.Take, coin, -amount);
            }
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();
            return null;
        }

        // --- staff: clerk --------------------------------------------------

        /// <summary>The clerk's daily salary, off the office currency's
        /// smoothed exchange rate.</summary>
        internal static int Salary(int house)
        {
            return Rules.ClerkSalary(MarketEntry.Fx.State.smooth[Coin(house)]);
        }

        /// <summary>Unpaid salary, in the office's currency.</summary>
        internal static int Wages(int house)
        {
            var s = World.State?.office;
            int i = Slot(house);
            return s?.wages != null && i >= 0 ? s.wages[i] : 0;
        }

        /// <summary>The day's turn: the fleet's, then every clerk's salary
        /// is paid from the treasury (at most 30 days at once); what the
        /// treasury cannot pay is owed, and a clerk owed for too long quits.
        /// An office that is not live pays nothing and does not count the
        /// days towards the debt.</summary>
        internal static void Midnight(int day)
        {
            var s = World.State?.office;
            if (s == null) return;
            // The fleet's turn comes first, so the wages draw on the treasury it leaves.
            OfficeFleet.Midnight(day);
            foreach (int house in Houses)
            {
                int i = Slot(house);
                if (!Has(house, OfficeUpgrade.Clerk)) continue;
                if (!Live(house))
                {
                    // A closed office keeps its debt's age frozen: the start is pushed forward by
                    // the days since the last turn. With the start stored as 11 and salaryDay 11,
                    // a closed turn on day 12 stores 12, so OwedDays stays at 1.
                    if (s.owedSince != null && i < s.owedSince.Length && s.owedSince[i] > 0)
                        s.owedSince[i] += Math.Max(0, day - s.salaryDay[i]);
                    // Moving salaryDay to today means the closed days are never charged once the
                    // office is live again.
                    s.salaryDay[i] = day;
                    continue;
                }
                // At most 30 days are charged in one turn, and a salary day ahead of today charges
                // nothing. With a salary of 5 and 40 days since the last turn, 150 is due on top
                // of the unpaid wages.
                int days = Mathf.Clamp(day - s.salaryDay[i], 0, 30);
                s.salaryDay[i] = day;
                if (days == 0) continue;
                // Computed in long so salary times days plus the old wages cannot wrap around int.
                long due = (long)Salary(house) * days + s.wages[i];
                int region = Region(house), coin = Coin(house);
                int t = TreasuryAt(s.treasury, region, coin);
                long paid = Math.Min(due, s.treasury[t]);
                s.treasury[t] -= (int)paid;
                // What the treasury could not cover stays owed, capped at int.MaxValue.
                s.wages[i] = (int)Math.Min(int.MaxValue, due - paid);
                OfficeRecords.Add(house, RecordKind.Wages, coin, -paid);
                // Saves made without owedSince have it null; it is created here before the first
                // write.
                Fit(ref s.owedSince, SlotCount(s));
                if (s.wages[i] <= 0) { s.owedSince[i] = 0; continue; }
                // The start is stored as day + 1 so that 0 can mean "not owed". A debt that starts
                // on day 10 stores 11; OwedDays then gives 0 on day 10 and 30 on day 40, when the
                // clerk quits.
                if (s.owedSince[i] == 0) s.owedSince[i] = day + 1;
                Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(house) + "'s clerk is owed " + s.wages[i]
                    + " " + PlayerGold.GetCurrencyName(coin) + " (the treasury held too little).");
                if (OwedDays(house, day) >= ClerkQuitDays) Quit(house);
            }
        }

        /// <summary>The days the clerk's wages have gone unpaid, today.</summary>
        internal static int OwedDays(int house)
        {
            return OwedDays(house, GameState.day);
        }

        /// <summary>The days the clerk's wages have gone unpaid on a day.</summary>
        internal static int OwedDays(int house, int day)
        {
            var s = World.State?.office;
            int i = Slot(house);
            if (s?.owedSince == null || i < 0 || i >= s.owedSince.Length || s.owedSince[i] <= 0) return 0;
            return Math.Max(0, day - (s.owedSince[i] - 1));
        }

        /// <summary>The clerk quits: his bit, wages and looks are cleared.</summary>
        internal static void Quit(int house)
        {
            var s = State;
            int i = Slot(house);
            // Only the clerk bit goes; the upgrades bought after him stay, but Working reports
            // them idle until a clerk is bought again.
            s.upgrades[i] &= ~(int)OfficeUpgrade.Clerk;
            s.wages[i] = 0;
            // Buying a clerk again sets the salary day anew.
            s.salaryDay[i] = 0;
            if (s.owedSince != null) s.owedSince[i] = 0;
            s.clerkOutfit[i] = 0;
            if (s.clerkLook != null && i < s.clerkLook.Length) s.clerkLook[i] = null;
            Notice.Show("The " + LoanEntry.Pledges.Name(house) + "'s clerk quit: his wages went unpaid for " + ClerkQuitDays + " days");
            Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(house) + "'s clerk quit after " + ClerkQuitDays
                + " days unpaid; the upgrades after him pause until a clerk is bought.");
            OfficeSites.Refresh(house);
        }

        /// <summary>Pays the owed wages, from the treasury first and the
        /// wallet for the rest. Null on success, else the refusal.</summary>
        internal static string PayWages(int house)
        {
            var s = State;
            int i = Slot(house);
            int owed = s.wages[i];
            if (owed <= 0) return null;
            int coin = Coin(house);
            int t = TreasuryAt(s.treasury, Region(house), coin);
            int fromTreasury = Math.Min(owed, s.treasury[t]);
            int fromWallet = owed - fromTreasury;
            // All or nothing: if the wallet cannot cover what the treasury leaves, neither is
            // touched.
            if (PlayerGold.currency[coin] < fromWallet)
                return "Not enough " + PlayerGold.GetCurrencyName(coin) + " (" + owed.ToString("N0") + " owed, "
                    + fromTreasury.ToString("N0") + " in the treasury)";
            s.treasury[t] -= fromTreasury;
            PlayerGold.currency[coin] -= fromWallet;
            s.wages[i] = 0;
            if (s.owedSince != null) s.owedSince[i] = 0;
            // Only the treasury share goes to the office records; the wallet share goes to the day
            // log below.
            OfficeRecords.Add(house, RecordKind.WagesPaid, coin, -fromTreasury);
            if (fromWallet > 0 && DayLogs.instance) DayLogs.instance.dayLogs[coin]
                .LogTransaction(-fromWallet, TransactionCategory.Other);
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();
            return null;
        }

        // --- bankruptcy and removal ------------------------------------------

        /// <summary>A bankruptcy in a region (below 0: every region): its
        /// treasury and records are wiped, its offices closed and released.</summary>
        internal static void Bankruptcy(int region)
        {
            var s = World.State?.office;
            if (s == null) return;
            OfficeFleet.Bankruptcy(region);
            // A region below 0 wipes every region's treasury and earnings.
            for (int r = 0; r < TreasuryRegions; r++)
            {
                if (region >= 0 && r != region) continue;
                // Each array's own width is used for its own index.
                for (int c = 0; c < TreasuryCoins(s.treasury); c++)
                {
                    s.treasury[TreasuryAt(s.treasury, r, c)] = 0;
                    s.earned[TreasuryAt(s.earned, r, c)] = 0;
                }
            }
            OfficeRecords.Clear(region);
            foreach (int house in Houses)
            {
                if (region >= 0 && Region(house) != region) continue;
                if (!IsOffice(house)) continue;
                // ClearHouse also clears the Office bit, so the house stops being an office; the
                // boat is then released only if the player still owns it.
                ClearHouse(s, Slot(house));
                var boat = HouseBoat(house);
                if (boat && LoanEntry.Pledges.Owned(boat)) LoanEntry.ForcedMove.Release(boat);
                OfficeSites.Refresh(house);
                Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(house) + " closed by the bankruptcy.");
            }
        }

        /// <summary>Clears every per-office value of a slot.</summary>
        internal static void ClearHouse(OfficeState s, int i)
        {
            void Zero(int[] a)
            {
                if (a != null && i < a.Length) a[i] = 0;
            }
            if (s == null || i < 0) return;
            Zero(s.upgrades);
            Zero(s.wages);
            Zero(s.salaryDay);
            Zero(s.owedSince);
            Zero(s.clerkOutfit);
            Zero(s.crewHired);
            Zero(s.crewPeriod);
            Zero(s.coopDay);
            Zero(s.coopCount);
            // Slot i's spot values run from i*7 to i*7+6: slot 2 uses 14 to 20.
            if (s.clerkSpot != null)
                for (int k = i * ClerkSpotValues; k < (i + 1) * ClerkSpotValues && k < s.clerkSpot.Length; k++)
                    s.clerkSpot[k] = 0f;
            if (s.clerkLook != null && i < s.clerkLook.Length) s.clerkLook[i] = null;
            if (s.keeperLook != null && i < s.keeperLook.Length) s.keeperLook[i] = null;
        }

        /// <summary>Removes the offices from the game: the treasuries go to
        /// the wallet (as far as it holds), the sites are taken down and the
        /// office and fleet state dropped. Returns the amount paid out.</summary>
        internal static int Uninstall()
        {
            var s = World.State?.office;
            int returned = 0;
            if (s != null)
            {
                for (int r = 0; r < TreasuryRegions; r++)
                    for (int c = 0; c < TreasuryCoins(s.treasury); c++)
                    {
                        int t = TreasuryAt(s.treasury, r, c);
                        int held = s.treasury[t];
                        if (held <= 0) continue;
                        // The payout is limited to the wallet's room below int.MaxValue; what does
                        // not fit stays in the counter and is dropped with the office state below.
                        // Only the treasury is paid out, not the earned counters.
                        long room = (long)int.MaxValue - PlayerGold.currency[c];
                        int amount = (int)Math.Min(held, room);
                        PlayerGold.currency[c] += amount;
                        s.treasury[t] -= amount;
                        returned += amount;
                    }
            }
            OfficeWharves.RemoveAll();
            OfficeSites.Clear();
            OfficeCarts.Restore();
            OfficeCarts.EmptyAdded();
            World.State.office = null;
            World.State.playerFleet = null;
            return returned;
        }
    }
}
