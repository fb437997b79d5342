/*
 * Keeps a fleet of traders: the BoatState objects sit in the world's playerFleet list, and many
 * parallel arrays in the office state hold each trader's figures by list position. Some arrays
 * hold one entry per ship, fleetSums holds Window slots and the trip-log arrays hold TripLog
 * slots. Add appends a trader, then Fit resizes every array, then the new position is filled.
 * RemoveAt slides all arrays and the list together so they stay aligned. Trade builds up each
 * trip's takings and cost, Arrived settles them into the office treasury and the logs, and
 * Midnight charges fees and sets the held flag that Held reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The trade offices' fleet: ships bought into it, up to three per office, each with
    /// a route, a daily maintenance fee and a record of its trips and earnings.
    /// </summary>
    internal static class OfficeFleet
    {
        /// <summary>
        /// Room counts an office's ships against this limit and passes over any office that already
        /// has this many.
        /// </summary>
        internal const int PerOffice = 3;
        /// <summary>
        /// Each ship has this many daily slots in fleetSums, used as a ring indexed by day %
        /// Window. Estimate sums the slots and Roll clears the days that were skipped.
        /// </summary>
        internal const int Window = 30;
        /// <summary>
        /// NextId never hands out an id below this, so fleet trader ids start at 100000.
        /// </summary>
        internal const int FirstId = 100_000;
        /// <summary>
        /// Each of the six trip-log arrays has this many entries per ship. Ship i owns slots i*35
        /// to i*35+34, with the newest entry first.
        /// </summary>
        internal const int TripLog = 35;
        /// <summary>
        /// -1 marks a ship missing from the list (IndexOf) and a route that isn't set (fleetKind).
        /// Any negative kind counts as unassigned.
        /// </summary>
        internal const int NotAssigned = -1;

        /// <summary>
        /// The kind values 0 to 4 used throughout index this array, Groups and Fees, and they pick
        /// the cases in Share and Early.
        /// </summary>
        internal static readonly string[] Kinds =
            { "Local small", "Local medium", "Inter-region", "Free", "Chronos" };

        /// <summary>
        /// The fleet-definition group for each kind, in the same order as Kinds. Shape matches
        /// definitions by it, and Arrived compares a trader's group with it to decide whether to
        /// reshape the trader.
        /// </summary>
        private static readonly string[] Groups = { "small", "medium", "regional", "independent", "chronos" };

        /// <summary>The daily maintenance fee per route kind, in gold.</summary>
        internal static readonly float[] Fees = { 0.5f, 2.5f, 6f, 7f, 15f };

        /// <summary>
        /// These labels are in the same order as the nine values SummaryValues returns, so the two
        /// arrays must change together.
        /// </summary>
        internal static readonly string[] SummaryLabels =
        {
            "Hull", "Trader type", "Maintenance fee", "Estimated profit", "Last trip",
            "Lifetime profit", "Office", "Joined", "Location"
        };

        /// <summary>
        /// SummaryValues shows this in place of the fee and the estimate while the ship's kind is
        /// negative.
        /// </summary>
        internal const string NoRouteYet = "none until its route is set";

        /// <summary>
        /// Running takings of each trader's current trip, keyed by the trader object. The unit is
        /// coins divided by the currency's smooth rate, and Gold turns it into gold. Trade adds to
        /// it on each sale, and Arrived reads and removes it. It lives in this static field, not in
        /// the world state.
        /// </summary>
        private static readonly Dictionary<BoatState, double> sales = new Dictionary<BoatState, double>();
        /// <summary>
        /// Per-trader tallies of the current trip's sales by good. Arrived reads and removes them
        /// to update the goods tally, the top good and the trip log.
        /// </summary>
        private static readonly Dictionary<BoatState, Sold> soldGoods = new Dictionary<BoatState, Sold>();
        /// <summary>
        /// Value and Crates share their keys, because Trade writes both for a good on every call.
        /// That lets Arrived index Crates with any key taken from Value.
        /// </summary>
        private sealed class Sold
        {
            internal readonly Dictionary<int, double> Value = new Dictionary<int, double>();
            internal readonly Dictionary<int, int> Crates = new Dictionary<int, int>();
        }

        /// <summary>The office's share of a trip's profit by route kind; on the
        /// inter-region routes a large hold takes a smaller share.</summary>
        internal static float Share(int kind, int units)
        {
            // A negative kind, a route not yet set, gives the office no share of the trip.
            if (kind < 0)
            {
                return 0f;
            }
            // Kinds 2 and 3 switch at 130 units, the hold Shape gives hulls 30 and 70. Any kind
            // above 3 takes 0.405. Example: a profit of 1000 on kind 2 with 130 units gives the
            // office 1000 × 0.155 = 155.
            switch (kind)
            {
                case 3: return units < 130 ? 0.165f : 0.135f;
                case 2: return units < 130 ? 0.24f : 0.155f;
                case 1: return 0.06f;
                case 0: return 0.06f;
                default: return 0.405f;
            }
        }

        /// <summary>
        /// The route kinds each hull number may take. Add shapes a new ship for the first entry, so
        /// hulls 20, 50 and 80 start shaped as kind 1, and hulls 30 and 70 as kind 2. An unknown
        /// hull gets an empty array, which Refusal turns into a refusal.
        /// </summary>
        internal static int[] Allowed(int hull)
        {
            if (hull == 10 || hull == 40 || hull == 90)
            {
                return new[] { 0 };
            }
            if (hull == 20 || hull == 80)
            {
                return new[] { 1, 2, 3 };
            }
            if (hull == 50)
            {
                return new[] { 1, 2, 3, 4 };
            }
            if (hull == 30 || hull == 70)
            {
                return new[] { 2, 3, 4 };
            }
            return new int[0];
        }

        /// <summary>
        /// Shape looks for a Chronos definition with this home: region 0 gives 0, region 1 gives 9
        /// and any other region gives 15.
        /// </summary>
        internal static int Capital(int region)
        {
            return region == 1 ? 9 : region == 0 ? 0 : 15;
        }

        /// <summary>The fleet's ships, kept in the world state.</summary>
        internal static List<BoatState> Ships
        {
            // Creates and stores an empty list on first read, so callers never get null.
            // World.State itself must be set, unlike the null-checked readers below.
            get { return World.State.playerFleet ?? (World.State.playerFleet = new List<BoatState>()); }
        }

        /// <summary>The ship's place in the fleet list, or NotAssigned.</summary>
        internal static int IndexOf(BoatState b)
        {
            // Reads the list directly instead of through Ships, so with no world loaded it returns
            // NotAssigned rather than creating a list.
            var list = World.State?.playerFleet;
            return list != null && b != null ? list.IndexOf(b) : NotAssigned;
        }

        /// <summary>
        /// A trader counts as a fleet ship only while it is in the list.
        /// </summary>
        internal static bool Is(BoatState b) { return IndexOf(b) >= 0; }

        /// <summary>The list positions of the house's ships, in the order they were bought.</summary>
        internal static IEnumerable<int> Of(int house)
        {
            // Position i belongs to the house when fleetHouse[i] equals it. Because this is an
            // iterator, the state is read when the result is enumerated, not when Of is called.
            var state = World.State?.office;
            var fleet = World.State?.playerFleet;
            if (state?.fleetHouse == null || fleet == null)
            {
                yield break;
            }
            // Stops at the shorter of the list and the array, so a ship whose entries haven't been
            // fitted yet is skipped.
            for (var i = 0; i < fleet.Count && i < state.fleetHouse.Length; i++)
            {
                if (state.fleetHouse[i] == house)
                {
                    yield return i;
                }
            }
        }

        /// <summary>A ship whose route is set.</summary>
        internal static bool Assigned(int i)
        {
            var state = World.State?.office;
            // Returns false rather than throwing for any position outside fleetKind. Unassigned
            // mirrors it with the same bounds, so a position outside the array is neither.
            return state?.fleetKind != null && i >= 0 && i < state.fleetKind.Length && state.fleetKind[i] >= 0;
        }

        internal static bool Unassigned(int i)
        {
            var state = World.State?.office;
            return state?.fleetKind != null && i >= 0 && i < state.fleetKind.Length && state.fleetKind[i] < 0;
        }

        /// <summary>
        /// Only kind 2 names the region. A kind outside 0 to 4 reads "Not assigned".
        /// </summary>
        internal static string RouteName(int kind, int region)
        {
            if (kind == 4)
            {
                return "Chronos trader";
            }
            if (kind == 3)
            {
                return "Free inter-region trader";
            }
            if (kind == 2)
            {
                return BookUI.RegionName(region) + " inter-region trader";
            }
            return kind == 1 ? "Local medium trader" : kind == 0 ? "Local small trader" : "Not assigned";
        }

        internal static string KindName(int i)
        {
            if (!Assigned(i))
            {
                return "Not assigned";
            }
            // The clamp makes an out-of-range stored kind still name one of the five routes.
            // fleetHouse must cover i.
            int kind = Mathf.Clamp(Office.State.fleetKind[i], 0, 4);
            return RouteName(kind, Office.Region(Office.State.fleetHouse[i]));
        }

        /// <summary>The road a ship takes, without the region (its office says that).</summary>
        internal static string KindShort(int i)
        {
            // Uses the same clamp as KindName, so the index into Kinds always stays in range.
            return Assigned(i) ? Kinds[Mathf.Clamp(Office.State.fleetKind[i], 0, 4)] : "Not assigned";
        }

        /// <summary>
        /// Returns nine strings in SummaryLabels order. fleetHull, fleetLife and fleetHouse are
        /// indexed directly, so i must be a valid position with fitted arrays. Only the joined day
        /// is bounds-checked, and it is blank without an entry.
        /// </summary>
        internal static string[] SummaryValues(int i)
        {
            var state = Office.State;
            var routed = Assigned(i);
            return new[]
            {
                Pledges.Name(state.fleetHull[i]),
                KindName(i),
                routed ? FeeText(i) : NoRouteYet,
                routed ? Estimate(i).ToString("0.0") + " gold/day" : NoRouteYet,
                LastTripText(i),
                Gold(state.fleetLife[i]).ToString("0.0") + " gold",
                OfficeUiParts.OfficeName(state.fleetHouse[i]),
                (state.fleetJoined != null && i < state.fleetJoined.Length ? "day " + state.fleetJoined[i] : ""),
                Position(i)
            };
        }

        /// <summary>
        /// Resizes every parallel array to the current ship count, keeping entries from the start
        /// and zero- or null-filling new ones. An array that is too long gets cut. Every array is
        /// replaced by a new one, so an array reference taken before the call no longer belongs to
        /// the state. Call Fit after Ships grows and before writing to the new position.
        /// </summary>
        private static void Fit()
        {
            var state = Office.State;
            var count = Ships.Count;
            state.fleetHouse = Grow(state.fleetHouse, 1, count);
            state.fleetHull = Grow(state.fleetHull, 1, count);
            state.fleetKind = Grow(state.fleetKind, 1, count);
            state.fleetCost = Grow(state.fleetCost, 1, count);
            state.fleetLast = Grow(state.fleetLast, 1, count);
            state.fleetLife = Grow(state.fleetLife, 1, count);
            // fleetSums gets Window slots per ship and the trip-log arrays get TripLog slots. The
            // other arrays get one slot each.
            state.fleetSums = Grow(state.fleetSums, Window, count);
            state.fleetSumDay = Grow(state.fleetSumDay, 1, count);
            state.fleetJoined = Grow(state.fleetJoined, 1, count);
            state.fleetHeld = Grow(state.fleetHeld, 1, count);
            // The name and rig arrays use the string overload, which leaves new slots null.
            state.fleetName = Grow(state.fleetName, count);
            state.fleetRig = Grow(state.fleetRig, count);
            state.fleetLastCoin = Grow(state.fleetLastCoin, 1, count);
            state.fleetLastCoins = Grow(state.fleetLastCoins, 1, count);
            state.fleetStart = Grow(state.fleetStart, 1, count);
            state.fleetTripDay = Grow(state.fleetTripDay, TripLog, count);
            state.fleetTripPort = Grow(state.fleetTripPort, TripLog, count);
            state.fleetTripCoin = Grow(state.fleetTripCoin, TripLog, count);
            state.fleetTripCoins = Grow(state.fleetTripCoins, TripLog, count);
            state.fleetTripGood = Grow(state.fleetTripGood, TripLog, count);
            state.fleetTripCrates = Grow(state.fleetTripCrates, TripLog, count);
            state.fleetPorts = Grow(state.fleetPorts, count);
            state.fleetGoods = Grow(state.fleetGoods, count);
            state.fleetBestPort = Grow(state.fleetBestPort, 1, count);
            state.fleetBestCoin = Grow(state.fleetBestCoin, 1, count);
            state.fleetBestCoins = Grow(state.fleetBestCoins, 1, count);
            state.fleetBestValue = Grow(state.fleetBestValue, 1, count);
            state.fleetKept = Grow(state.fleetKept, 1, count);
        }

        /// <summary>
        /// Checks sixteen arrays: the last-trip coin arrays, the start, the six trip-log arrays,
        /// the port and good tallies, the four best-trip arrays and the kept flag. The first arrays
        /// Fit sizes are not checked. Arrays longer than needed pass, because Fits tests only for
        /// at least the needed length.
        /// </summary>
        private static bool Fitted()
        {
            var state = Office.State;
            var count = Ships.Count;
            return Fits(state.fleetLastCoin, 1, count)
                && Fits(state.fleetLastCoins, 1, count)
                && Fits(state.fleetStart, 1, count)
                && Fits(state.fleetTripDay, TripLog, count)
                && Fits(state.fleetTripPort, TripLog, count)
                && Fits(state.fleetTripCoin, TripLog, count)
                && Fits(state.fleetTripCoins, TripLog, count)
                && Fits(state.fleetTripGood, TripLog, count)
                && Fits(state.fleetTripCrates, TripLog, count)
                && Fits(state.fleetPorts, count)
                && Fits(state.fleetGoods, count)
                && Fits(state.fleetBestPort, 1, count)
                && Fits(state.fleetBestCoin, 1, count)
                && Fits(state.fleetBestCoins, 1, count)
                && Fits(state.fleetBestValue, 1, count)
                && Fits(state.fleetKept, 1, count);
        }

        /// <summary>
        /// Drops position i from every parallel array, then from the list, so every later ship
        /// moves down one place with its arrays still aligned. An out-of-range i does nothing.
        /// Nothing is paid here; Leave pays before it calls this.
        /// </summary>
        private static void RemoveAt(int i)
        {
            var state = Office.State;
            var ships = Ships;
            if (i < 0 || i >= ships.Count)
            {
                return;
            }
            state.fleetHouse = Slide(state.fleetHouse, 1, i);
            state.fleetHull = Slide(state.fleetHull, 1, i);
            state.fleetKind = Slide(state.fleetKind, 1, i);
            state.fleetCost = Slide(state.fleetCost, 1, i);
            state.fleetLast = Slide(state.fleetLast, 1, i);
            state.fleetLife = Slide(state.fleetLife, 1, i);
            // The windowed arrays lose the ship's whole block of Window or TripLog slots, not a
            // single entry.
            state.fleetSums = Slide(state.fleetSums, Window, i);
            state.fleetSumDay = Slide(state.fleetSumDay, 1, i);
            state.fleetJoined = Slide(state.fleetJoined, 1, i);
            state.fleetHeld = Slide(state.fleetHeld, 1, i);
            state.fleetName = Slide(state.fleetName, i);
            state.fleetRig = Slide(state.fleetRig, i);
            state.fleetLastCoin = Slide(state.fleetLastCoin, 1, i);
            state.fleetLastCoins = Slide(state.fleetLastCoins, 1, i);
            state.fleetStart = Slide(state.fleetStart, 1, i);
            state.fleetTripDay = Slide(state.fleetTripDay, TripLog, i);
            state.fleetTripPort = Slide(state.fleetTripPort, TripLog, i);
            state.fleetTripCoin = Slide(state.fleetTripCoin, TripLog, i);
            state.fleetTripCoins = Slide(state.fleetTripCoins, TripLog, i);
            state.fleetTripGood = Slide(state.fleetTripGood, TripLog, i);
            state.fleetTripCrates = Slide(state.fleetTripCrates, TripLog, i);
            state.fleetPorts = Slide(state.fleetPorts, i);
            state.fleetGoods = Slide(state.fleetGoods, i);
            state.fleetBestPort = Slide(state.fleetBestPort, 1, i);
            state.fleetBestCoin = Slide(state.fleetBestCoin, 1, i);
            state.fleetBestCoins = Slide(state.fleetBestCoins, 1, i);
            state.fleetBestValue = Slide(state.fleetBestValue, 1, i);
            state.fleetKept = Slide(state.fleetKept, 1, i);
            ships.RemoveAt(i);
        }

        /// <summary>Whether the trader at the list position is the player's own ship,
        /// kept rather than bought.</summary>
        internal static bool Keeps(int i)
        {
            var state = World.State?.office;
            // The kept entry holds the save ship index passed to Add, so any non-zero value marks
            // the player's own ship.
            return state?.fleetKept != null && i >= 0 && i < state.fleetKept.Length && state.fleetKept[i] != 0;
        }

        /// <summary>Whether a fleet ship keeps the ship at that save index: 1 or 0;
        /// -1 when no world is loaded.</summary>
        internal static int Kept(int saveIndex)
        {
            // With no world loaded this returns -1, not 0, so Add refuses instead of treating the
            // ship as not kept.
            if (!World.Ready)
            {
                return -1;
            }
            var state = World.State?.office;
            var fleet = World.State?.playerFleet;
            // Save index 0 is never reported as kept, to match Add, where a kept of 0 means an
            // ordinary bought ship.
            if (saveIndex == 0 || state?.fleetKept == null || fleet == null)
            {
                return 0;
            }
            // If any fleet ship holds this save index, the result is 1. Add uses this to stop the
            // same stored ship from joining twice.
            for (var i = 0; i < fleet.Count && i < state.fleetKept.Length; i++)
            {
                if (state.fleetKept[i] == saveIndex)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>Gives a trader the fleet definition of its route's group and home: the
        /// region's capital for Chronos, no home for free traders, the region otherwise.
        /// The two large hulls get a bigger hold.</summary>
        private static bool Shape(BoatState b, int house, int hull, int kind)
        {
            // The region comes from the office. Chronos looks for the definition homed at that
            // region's Capital.
            var region = Office.Region(house);
            // Other kinds take the first definition in the kind's group that isn't Ffl. Free
            // traders (kind 3) need Home -1, and kinds 0 to 2 need Home equal to the region. kind
            // must be 0 to 4 for the Groups lookup.
            var apply = kind == 4
                ? FleetDefinitions.Current.FirstOrDefault(
                    d => d.Group == "chronos" && d.Home == Capital(region))
                : FleetDefinitions.Current.FirstOrDefault(
                    d => d.Group == Groups[kind] && (kind == 3 ? d.Home == -1 : d.Home == region) && !d.Ffl);
            // Without a matching definition the trader is left untouched and false is returned.
            // Add then drops the new trader.
            if (apply == null)
            {
                return false;
            }
            // Apply runs first and the definition's group, home and network are copied after it.
            // The hold override comes last, so for hulls 30 and 70 it replaces whatever hold Apply
            // set.
            apply.Apply(b);
            b.group = apply.Group;
            b.home = apply.Home;
            b.network = apply.Network();
            if (hull == 30 || hull == 70)
            {
                // 130 units is the line Share and Early test, so these two hulls get the
                // large-hold figures on kinds 2 and 3.
                b.units = 130;
                b.weight = 13000;
            }
            return true;
        }

        private static int NextId()
        {
            var state = Office.State;
            // Takes the largest of FirstId, the stored next id and one past the highest id in the
            // fleet. Example: stored 100005 and ships up to 100007 give 100008, and fleetNextId
            // becomes 100009.
            var id = Math.Max(FirstId, Math.Max(state.fleetNextId,
                Ships.Count == 0 ? FirstId : Ships.Max(x => x.id) + 1));
            state.fleetNextId = id + 1;
            return id;
        }

        /// <summary>The office a candidate at that region joins, or 0 with why — the
        /// first trade office there with a fleet and fewer than the limit's ships.</summary>
        internal static int Room(int region, out string why)
        {
            why = null;
            if (!World.Ready)
            {
                why = "Not available";
                return 0;
            }
            // Lists the region's offices whose fleet upgrade is working, in Office.Houses order.
            // The first one with fewer than PerOffice ships is returned.
            var six = Office.Houses.Where(h => Office.Region(h) == region && Office.Working(h, OfficeUpgrade.Fleet)).ToList();
            if (six.Count == 0)
            {
                why = "No trade office with a trade fleet in " + BookUI.RegionName(region);
                return 0;
            }
            foreach (var house in six)
            {
                if (Of(house).Count() < PerOffice)
                {
                    return house;
                }
            }
            // Reached only when every working office in the region is full. The caller gets 0 and
            // the reason.
            why = "The trade offices of " + BookUI.RegionName(region) + " have no room (" + PerOffice + " ships each)";
            return 0;
        }

        /// <summary>What would refuse a hull at a region, or null when it would join:
        /// the hull wouldn't trade here, or no office at the region will have it.</summary>
        internal static string Refusal(int region, int hull)
        {
            // The hull is checked first, so an unknown hull is refused even where an office has
            // room.
            if (Allowed(hull).Length == 0)
            {
                return "Only the game's own hulls can trade";
            }
            string why;
            // Only the reason is used here. Add calls Room again to get the office itself.
            Room(region, out why);
            return why;
        }

        /// <summary>The first sail in the rig that the fleet's rules refuse, or null.</summary>
        internal static string RefusedSail(string rig)
        {
            if (string.IsNullOrEmpty(rig))
            {
                return null;
            }
            // The sail prefab list, or null when there is no PrefabsDirectory instance. The bool
            // cast is Unity's check that the object exists.
            var plans = (bool)PrefabsDirectory.instance ? PrefabsDirectory.instance.sails : null;
            // The rig text is read line by line. Mod sails are checked by their own name, prefab
            // sails by the name on the prefab's Sail component. The first refused name found is
            // returned.
            foreach (var rigging in TraderRigs.Read(rig.Split('\n')))
            {
                foreach (var mod in rigging.ModSails)
                {
                    if (Rules.FleetSailRefused(mod.SailName))
                    {
                        return mod.SailName;
                    }
                }
                foreach (var sail in rigging.Sails)
                {
                    // A prefab index outside the list, or a missing prefab, gives no asset, and
                    // that sail is skipped.
                    var asset = plans != null && sail.Prefab >= 0 && sail.Prefab < plans.Length && plans[sail.Prefab]
                        ? plans[sail.Prefab].GetComponent<Sail>()
                        : null;
                    if (asset && Rules.FleetSailRefused(asset.sailName))
                    {
                        return asset.sailName;
                    }
                }
            }
            return null;
        }

        /// <summary>Joins a hull at a region's office, or refuses (no room, or a hull
        /// the trade can't use): the returned trader identity. The trader waits in the
        /// office's port for its route. A non-zero kept marks the new ship as the
        /// player's own, kept in storage at that save ship index.</summary>
        internal static int Add(int region, int hull, string name, string rig, int kept = 0)
        {
            // A negative kept, no loaded world (Kept returns -1) or a save index another fleet
            // ship already keeps all refuse before anything changes. Each refusal in Add returns
            // -1.
            if (kept < 0 || (kept != 0 && Kept(kept) != 0))
            {
                Plugin.Log?.LogInfo("Trade office: a ship not added to the fleet: its original (" + kept + ") is already kept for it, or the world isn't loaded.");
                return -1;
            }
            // The checks run in order: kept index, hull and room, rig sails, office port, then
            // fleet definition. Only the hull-and-room refusal is shown to the player; the rig
            // refusal is only logged.
            var why = Refusal(region, hull);
            if (why != null)
            {
                Loans.Notify(why);
                return -1;
            }
            var refused = RefusedSail(rig);
            if (refused != null)
            {
                Plugin.Log.LogInfo("Trade office: a ship not added to the fleet: its rig has " + refused + ".");
                return -1;
            }
            // Room returns the office that Refusal just found to have room. Its reason is ignored
            // here.
            int house = Room(region, out why);
            // The ship is shaped for the hull's first allowed kind for now, while fleetKind below
            // still records NotAssigned.
            int kind = Allowed(hull)[0];
            var port = Office.PortOf(house);
            if (!port)
            {
                return -1;
            }
            // NextId is drawn before Shape, so a failed Shape still uses up an id. The port wait
            // starts at 1.25 and is raised to the definition's wait once Shape succeeds.
            var b = new BoatState { id = NextId(), origin = port.portIndex, remaining = 1.25 };
            if (!Shape(b, house, hull, kind))
            {
                return -1;
            }
            b.remaining = Math.Max(1.25, b.wait);
            // Seeds the trader's reports with a current report from each market in its network
            // that World.Market accepts and Fleet.Report finds.
            foreach (var market in b.network)
            {
                if (World.Market(market))
                {
                    var report = Fleet.Report(World.MarketData(market).reports, market);
                    if (report != null)
                    {
                        Fleet.PutReport(b.reports, report);
                    }
                }
            }
            // The ship is appended before Fit, so the arrays grow to cover the new position, Count
            // - 1.
            Ships.Add(b);
            Fit();
            var state = Office.State;
            var i = Ships.Count - 1;
            state.fleetHouse[i] = house;
            state.fleetHull[i] = hull;
            // The route stays unset, so Held keeps the ship in port until SetKind gives it one.
            state.fleetKind[i] = NotAssigned;
            state.fleetName[i] = string.IsNullOrEmpty(name) ? Pledges.Name(hull) : name;
            // The rig is stored with its plan line's hull set to the shipyard hull.
            state.fleetRig[i] = WithHull(rig, hull);
            state.fleetJoined[i] = GameState.day;
            // fleetSumDay starts at the joining day, so the first Roll clears only the days after
            // it.
            state.fleetSumDay[i] = GameState.day;
            state.fleetKept[i] = kept;
            Loans.Notify(state.fleetName[i] + " joined the " + Pledges.Name(house) + "'s trade fleet: set its route at the office");
            Plugin.Log.LogInfo("Trade office: " + state.fleetName[i] + " (hull " + hull + ") joined the " + Pledges.Name(house)
                + "'s fleet, trader " + b.id + ", waiting for its route"
                + (kept != 0 ? "; its original (" + kept + ") kept in Shipwright and Transport's storage." : "."));
            // Returns the trader id, not the list position, which shifts whenever an earlier ship
            // leaves.
            return b.id;
        }

        /// <summary>Whether a fleet ship is coming in to one of the offices' standing ports.</summary>
        internal static bool WharfBerth(BoatState b, int port)
        {
            // Rules makes the decision from whether the trader is a fleet ship, its destination
            // and origin, the port and the offices' standing ports.
            return b != null && Rules.WharfBerthFor(
                Is(b), b.destination, b.origin, port, OfficeWharves.StandingPorts());
        }

        /// <summary>The rig document with its hull pinned to the shipyard hull.</summary>
        internal static string WithHull(string rig, int hull)
        {
            if (string.IsNullOrEmpty(rig))
            {
                return rig;
            }
            // Only a first line of at least three space-separated words that starts with "plan"
            // has its third word replaced. Any other rig comes back with its lines as they were.
            // Example: a first line "plan a 12" with hull 30 becomes "plan a 30".
            var lines = rig.Split('\n');
            var head = lines[0].Split(' ');
            if (head.Length >= 3 && head[0] == "plan")
            {
                // Invariant culture keeps the hull number free of any locale-specific formatting.
                head[2] = hull.ToString(CultureInfo.InvariantCulture);
                lines[0] = string.Join(" ", head);
            }
            return string.Join("\n", lines);
        }

        /// <summary>What would refuse a route: no such ship, the hull can't take it,
        /// or the reputation it needs isn't met.</summary>
        internal static string KindRefusal(int i, int kind)
        {
            // Checked in order: the ship exists, the hull allows the kind, then Chronos (kind 4)
            // needs Reputations.Level(3) of at least 6.
            var state = World.State?.office;
            if (state == null || i < 0 || i >= Ships.Count)
            {
                return "No ship";
            }
            if (!Allowed(state.fleetHull[i]).Contains(kind))
            {
                return "This hull can't take that route";
            }
            if (kind == 4 && Reputations.Level(3) < 6)
            {
                return "Needs Chronos reputation 6";
            }
            return null;
        }

        /// <summary>Routes a trader; an idle one is reshaped for the route at once. The
        /// first route starts its time in port and its days running.</summary>
        internal static void SetKind(int i, int kind)
        {
            var refusal = KindRefusal(i, kind);
            if (refusal != null)
            {
                Loans.Notify(refusal);
                return;
            }
            var state = Office.State;
            var ship = Ships[i];
            // first is true only when the ship had no route. Only then are the port wait and start
            // day set, so a later route change keeps the ship's running days.
            var first = state.fleetKind[i] < 0;
            state.fleetKind[i] = kind;
            // Only a ship with no destination and an empty hold is reshaped now. A busy ship keeps
            // its definition until Arrived sees that its group no longer matches the new kind.
            if (ship.destination < 0 && ship.goods.Length == 0)
            {
                Shape(ship, state.fleetHouse[i], state.fleetHull[i], kind);
            }
            if (first)
            {
                ship.remaining = Math.Max(1.25, ship.wait);
                // Fit extends fleetStart when it is missing or shorter than the list, so the write
                // below stays in range.
                if (state.fleetStart == null || state.fleetStart.Length < Ships.Count)
                {
                    Fit();
                }
                state.fleetStart[i] = GameState.day;
                Loans.Notify(state.fleetName[i] + "'s route: " + RouteName(kind, Office.Region(state.fleetHouse[i]))
                    + ". It sails after its time in port");
                Plugin.Log.LogInfo("Trade office: " + state.fleetName[i] + " (trader " + ship.id + ") given its route, "
                    + Kinds[kind] + ", on day " + GameState.day + ".");
            }
        }

        /// <summary>Dismisses a ship from the fleet: the office's treasury is paid for
        /// its hull, or, when the ship is the player's own, it goes back to storage.</summary>
        internal static void Dismiss(int i)
        {
            // The name and the kept flag are read before Leave, because Leave removes the ship and
            // shifts the entries after it.
            var name = i >= 0 && i < Ships.Count ? Office.State.fleetName[i] : null;
            var kept = Keeps(i);
            var pay = Leave(i, RecordKind.Dismissed);
            // pay is -1 only for an out-of-range position, and then nothing is announced.
            if (pay >= 0)
            {
                Loans.Notify(name + " dismissed: " + (kept ? "back in Shipwright's storage" : pay + " gold into the treasury"));
            }
        }

        /// <summary>Takes a ship out of the fleet: its office's treasury takes what the
        /// rules pay for its hull (nothing for the player's own ship), recorded against
        /// that office. -1 when there is no such ship.</summary>
        private static int Leave(int i, RecordKind kind)
        {
            var s = Office.State;
            if (i < 0 || i >= Ships.Count)
            {
                return -1;
            }
            var kept = Keeps(i);
            var house = s.fleetHouse[i];
            var region = Office.Region(house);
            // The player's own ship looks up no order, so the rules are given a price of 0 along
            // with the kept flag.
            var order = kept ? null : Pledges.Find(s.fleetHull[i]);
            var pay = Rules.FleetLeavePay(order != null ? order.price : 0, kept);
            // The treasury holds four coin slots per region (region * 4 + coin). The pay goes into
            // coin 3 of the office's region, summed as a long and capped at int.MaxValue.
            s.treasury[region * 4 + 3] = (int)Math.Min(int.MaxValue, (long)s.treasury[region * 4 + 3] + pay);
            // Recorded under coin 3 with the caller's kind, Dismissed or Removed.
            OfficeRecords.Add(house, kind, 3, pay);
            // Removal comes last because the reads above need the ship's entries at i.
            RemoveAt(i);
            return pay;
        }

        /// <summary>At the load: stride the trip logs of a save from an older build and
        /// remove the traders whose rig needs a mod that isn't loaded.</summary>
        internal static void Loaded()
        {
            // Restride runs first so the trip logs already have TripLog slots per ship. Otherwise
            // RemoveAt would slide them by TripLog-sized blocks and misalign them.
            Restride();
            var s = World.State?.office;
            if (s?.fleetRig == null || World.State.playerFleet == null)
            {
                return;
            }
            // Walks from the end, so removing position i doesn't shift the positions still to be
            // checked.
            for (var i = Math.Min(Ships.Count, s.fleetRig.Length) - 1; i >= 0; i--)
            {
                var missing = TraderRigs.Missing(s.fleetRig[i]);
                if (missing.Count > 0)
                {
                    var name = s.fleetName[i];
                    // One known mod id is shown with a readable name; any other missing mod is
                    // shown by its id.
                    var mods = string.Join(", ", missing.Select(m =>
                        m == "com.nandbrew.shipyardexpansion" ? "Shipyard Expansion" : m).ToArray());
                    var kept = Keeps(i);
                    var pay = Leave(i, RecordKind.Removed);
                    Loans.Notify(name + " left the trade fleet: its rig needs " + mods + ". "
                        + (kept ? "Back in Shipwright's storage" : pay + " gold into the treasury"));
                    Plugin.Log.LogInfo("Trade office: " + name + " left the fleet at the load: its rig needs " + mods
                        + ", not loaded; " + (kept ? "its original back in Shipwright and Transport's storage, nothing paid." : pay + " gold (80% of its hull) into the treasury."));
                }
            }
        }

        private static void Restride()
        {
            var s = World.State?.office;
            var count = World.State?.playerFleet?.Count ?? 0;
            // widen moves arrays with a different per-ship stride to TripLog slots per ship,
            // copying each ship's first min(old, TripLog) entries, its newest, into its new block.
            // Null arrays, arrays already count × TripLog long, and lengths that aren't a whole
            // multiple of count are left as they are. Example: 3 ships at 20 slots (60 entries)
            // become 105 entries. Ship 1 moves from 20–39 to 35–54, with zeros in 55–69.
            System.Func<int[], int[]> widen = a =>
            {
                if (a == null || a.Length == count * TripLog || a.Length % count != 0)
                {
                    return a;
                }
                var old = a.Length / count;
                var grown = new int[count * TripLog];
                for (var i = 0; i < count; i++)
                {
                    Array.Copy(a, i * old, grown, i * TripLog, Math.Min(old, TripLog));
                }
                return grown;
            };
            // With 0 ships this returns before widen runs, since widen's modulo by count would
            // throw on a zero count.
            if (s == null || count == 0)
            {
                return;
            }
            s.fleetTripDay = widen(s.fleetTripDay);
            s.fleetTripPort = widen(s.fleetTripPort);
            s.fleetTripCoin = widen(s.fleetTripCoin);
            s.fleetTripCoins = widen(s.fleetTripCoins);
            s.fleetTripGood = widen(s.fleetTripGood);
            s.fleetTripCrates = widen(s.fleetTripCrates);
        }

        internal static bool Held(BoatState b)
        {
            var i = IndexOf(b);
            var state = World.State?.office;
            if (i < 0 || state?.fleetHouse == null || i >= state.fleetHouse.Length)
            {
                return false;
            }
            // A trader waits in port only when it has no destination and its route is unset, its
            // office's fleet upgrade isn't working, or Midnight held it for an unpaid fee. A ship
            // at sea is never held.
            return b.destination < 0
                && (Unassigned(i)
                    || !Office.Working(state.fleetHouse[i], OfficeUpgrade.Fleet)
                    || (state.fleetHeld != null && i < state.fleetHeld.Length && state.fleetHeld[i] != 0));
        }

        /// <summary>Reported once per sale and once per purchase: what the trader bought
        /// adds to its hold's cost, what it sold adds to the circuit's takings.</summary>
        internal static void Trade(BoatState b, int currency, double coins, bool buying, int good = -1)
        {
            var i = IndexOf(b);
            // Ignored for traders outside the fleet and for currencies outside 0 to 3.
            if (i < 0 || currency < 0 || currency > 3)
            {
                return;
            }
            // Coins are divided by the currency's smooth rate to give the unit the other figures
            // use. The 1e-9 floor keeps the division away from zero.
            var value = coins / Math.Max(1e-9, Fx.State.smooth[currency]);
            if (buying)
            {
                var state = Office.State;
                // A purchase adds to fleetCost, rounded and capped at int.MaxValue. Arrived
                // subtracts it from the takings and resets it.
                state.fleetCost[i] = (int)Math.Min(2_147_483_647.0, state.fleetCost[i] + Math.Round(value));
            }
            else
            {
                double total;
                // Sales build up unrounded in the static dictionary until Arrived takes them.
                sales[b] = sales.TryGetValue(b, out total) ? total + value : value;
                if (good >= 0)
                {
                    Sold sold;
                    if (!soldGoods.TryGetValue(b, out sold))
                    {
                        soldGoods[b] = sold = new Sold();
                    }
                    double goodTotal;
                    sold.Value[good] = sold.Value.TryGetValue(good, out goodTotal) ? goodTotal + value : value;
                    int crates;
                    // Crates goes up by one for each sale reported with this good.
                    sold.Crates[good] = sold.Crates.TryGetValue(good, out crates) ? crates + 1 : 1;
                }
            }
        }

        /// <summary>Books a finished trip: its takings less what it bought, at the
        /// route's share, come to its office's treasury in the sale's coin, or a loss
        /// comes out of it; the ship's figures and log of trips follow.</summary>
        internal static void Arrived(BoatState b, int saleCurrency)
        {
            var i = IndexOf(b);
            if (i < 0)
            {
                return;
            }
            var s = Office.State;
            var house = s.fleetHouse[i];
            var region = Office.Region(house);
            // The clamp makes any sale currency index one of the four coin slots.
            var c = Mathf.Clamp(saleCurrency, 0, 3);
            double salesTotal;
            // Profit is the trip's takings less what it bought. Both running totals are cleared,
            // so the next trip starts from zero.
            var taken = sales.TryGetValue(b, out salesTotal) ? salesTotal : 0d;
            sales.Remove(b);
            var profit = taken - s.fleetCost[i];
            s.fleetCost[i] = 0;
            // Example: takings 2000, cost 800, kind 2 with 100 units give 1200 × 0.24 = 288. value
            // is then |288| times the coin's smooth rate, floored.
            var gain = profit * Share(s.fleetKind[i], b.units);
            // The absolute value lets a loss convert to coins the same way as a gain. The sign is
            // restored below in span.
            var value = (int)Math.Floor(Math.Abs(gain) * Fx.State.smooth[c]);
            var offset = region * 4 + c;
            if (gain >= 0d)
            {
                // A gain goes into both the treasury and the earned total for that region and
                // coin, each capped at int.MaxValue.
                s.treasury[offset] = (int)Math.Min(int.MaxValue, (long)s.treasury[offset] + value);
                s.earned[offset] = (int)Math.Min(int.MaxValue, (long)s.earned[offset] + value);
                OfficeRecords.Add(house, RecordKind.Trip, c, value);
            }
            else
            {
                // A loss takes at most what the treasury slot holds, and the record shows only the
                // amount actually taken.
                var from = Math.Min(value, s.treasury[offset]);
                s.treasury[offset] -= from;
                OfficeRecords.Add(house, RecordKind.Trip, c, -from);
            }
            // Lifetime profit is kept in the same unit as the sums, added as a long and clamped to
            // the int range.
            s.fleetLife[i] = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, s.fleetLife[i] + (long)Math.Round(gain)));
            // Fit runs when any of the later arrays is short, before anything below writes at i.
            if (!Fitted())
            {
                Fit();
            }
            // span is the coin amount with the gain's sign. It is used for the last trip, the trip
            // log and the best trip.
            var span = gain >= 0d ? value : -value;
            Sold bestGoods;
            soldGoods.TryGetValue(b, out bestGoods);
            soldGoods.Remove(b);
            if (b.destination >= 0)
            {
                // Counts one more visit to the destination port in the ship's port tally.
                s.fleetPorts[i] = Rules.Tally(s.fleetPorts[i], b.destination, 1);
            }
            var topGood = -1;
            var topValue = double.MinValue;
            if (bestGoods != null)
            {
                // Every good sold adds its crate count to the goods tally. The good with the
                // highest sale value becomes the trip's top good; on a tie, the one met first
                // wins.
                foreach (var good in bestGoods.Value)
                {
                    s.fleetGoods[i] = Rules.Tally(s.fleetGoods[i], good.Key, bestGoods.Crates[good.Key]);
                    if (good.Value > topValue)
                    {
                        topValue = good.Value;
                        topGood = good.Key;
                    }
                }
            }
            // The last trip, the log entry and the best trip are updated only when the trader has
            // goods aboard and a destination.
            if (b.goods != null && b.goods.Length > 0 && b.destination >= 0)
            {
                s.fleetLast[i] = (int)Math.Round(gain);
                s.fleetLastCoin[i] = c;
                s.fleetLastCoins[i] = span;
                LogTrip(i, b.destination, c, span, topGood, topGood >= 0 ? bestGoods.Crates[topGood] : 0);
                var best = (int)Math.Max((double)int.MinValue, Math.Min(int.MaxValue, Math.Round(gain)));
                // The best trip is replaced when none is recorded (port 0) or this gain beats it.
                // Ports are stored plus one, so 0 means none.
                if (s.fleetBestPort[i] == 0 || best > s.fleetBestValue[i])
                {
                    s.fleetBestPort[i] = b.destination + 1;
                    s.fleetBestCoin[i] = c;
                    s.fleetBestCoins[i] = span;
                    s.fleetBestValue[i] = best;
                }
            }
            // Roll clears the slots of days since the last roll before today's slot gets the gain,
            // so figures from 30 days ago don't linger in the ring.
            Roll(i, GameState.day);
            s.fleetSums[i * Window + GameState.day % Window] += (int)Math.Round(gain);
            // A trader whose group no longer matches its route kind, because SetKind ran while it
            // was busy, is reshaped now.
            if (s.fleetKind[i] >= 0 && b.group != Groups[Mathf.Clamp(s.fleetKind[i], 0, 4)])
            {
                Shape(b, house, s.fleetHull[i], s.fleetKind[i]);
            }
        }

        /// <summary>Puts one port entry at the front of a ship's log of trips: every
        /// field of the ship shifts back by an entry.</summary>
        private static void LogTrip(int i, int port, int coin, int coins, int good, int crates)
        {
            var s = Office.State;
            if (!Fitted())
            {
                Fit();
            }
            // The ship's block in each of the six arrays shifts back by one entry, and the oldest
            // entry falls off the end. Array.Copy handles the overlapping ranges correctly.
            var at = i * TripLog;
            foreach (var a in new[] { s.fleetTripDay, s.fleetTripPort, s.fleetTripCoin,
                s.fleetTripCoins, s.fleetTripGood, s.fleetTripCrates })
            {
                Array.Copy(a, at, a, at + 1, TripLog - 1);
            }
            s.fleetTripDay[at] = GameState.day;
            // Port and good are stored plus one, so 0 marks an empty entry, and a good of -1 is
            // stored as 0.
            s.fleetTripPort[at] = port + 1;
            s.fleetTripCoin[at] = coin;
            s.fleetTripCoins[at] = coins;
            s.fleetTripGood[at] = good + 1;
            s.fleetTripCrates[at] = crates;
        }

        /// <summary>The ship's log of trips, most recent first.</summary>
        internal static List<string[]> TripRows(int i)
        {
            var state = World.State?.office;
            var rows = new List<string[]>();
            if (state?.fleetTripPort == null || i < 0)
            {
                return rows;
            }
            for (var k = 0; k < TripLog; k++)
            {
                var at = i * TripLog + k;
                // Entries fill from the front, so the first empty port entry ends the log.
                if (at >= state.fleetTripPort.Length || state.fleetTripPort[at] <= 0)
                {
                    break;
                }
                // Each of the other arrays is bounds-checked on its own, so a short array gives a
                // blank or zero instead of an error. N0 groups the thousands in the current
                // culture.
                var coins = at < state.fleetTripCoins.Length ? state.fleetTripCoins[at] : 0;
                var coin = at < state.fleetTripCoin.Length ? Mathf.Clamp(state.fleetTripCoin[at], 0, 3) : 0;
                var good = state.fleetTripGood != null && at < state.fleetTripGood.Length ? state.fleetTripGood[at] - 1 : -1;
                var crates = state.fleetTripCrates != null && at < state.fleetTripCrates.Length ? state.fleetTripCrates[at] : 0;
                rows.Add(new[]
                {
                    at < state.fleetTripDay.Length ? state.fleetTripDay[at].ToString() : "",
                    PortName(state.fleetTripPort[at] - 1),
                    good >= 0 ? GoodName(good) + " x" + crates : "",
                    (coins > 0 ? "+" : "") + coins.ToString("N0") + " " + OfficeUiParts.ShortCoin(coin)
                });
            }
            return rows;
        }

        private static string PortName(int p)
        {
            var ports = Port.ports;
            var port = p >= 0 && ports != null && p < ports.Length ? ports[p] : null;
            // When the index has no port object, this falls back to "port " and the index.
            return port ? port.GetPortName() : "port " + p;
        }

        internal static string GoodName(int g)
        {
            ShipItem good = null;
            try
            {
                // Any exception from the lookup is caught and treated as no good, which gives
                // "good " and the index.
                good = PrefabsDirectory.instance ? PrefabsDirectory.instance.GetGood(g) : null;
            }
            catch
            {
            }
            return good ? good.name : "good " + g;
        }

        /// <summary>The ship's three records, each as place, good and result.</summary>
        internal static string[] LifeRows(int i)
        {
            var s = World.State?.office;
            if (s == null || i < 0)
            {
                // Three rows in order: most visited port, most sold good by crates, best trip.
                return new[] { "none yet", "none yet", "none yet" };
            }
            int top;
            int topCount;
            // Rules.Most gives the top entry of a tally and its count. A negative result is shown
            // as "none yet".
            top = Rules.Most(s.fleetPorts != null && i < s.fleetPorts.Length ? s.fleetPorts[i] : null, out topCount);
            int topGood;
            int topCrates;
            topGood = Rules.Most(s.fleetGoods != null && i < s.fleetGoods.Length ? s.fleetGoods[i] : null, out topCrates);
            // The best port is stored plus one, so a stored 0 becomes -1 here and reads "none
            // yet".
            var best = s.fleetBestPort != null && i < s.fleetBestPort.Length ? s.fleetBestPort[i] - 1 : -1;
            var bestCoins = best >= 0 && i < s.fleetBestCoins.Length ? s.fleetBestCoins[i] : 0;
            var bestCoin = best >= 0 && i < s.fleetBestCoin.Length ? Mathf.Clamp(s.fleetBestCoin[i], 0, 3) : 0;
            return new[]
            {
                top >= 0 ? PortName(top) + ", " + topCount + (topCount == 1 ? " visit" : " visits") : "none yet",
                topGood >= 0 ? GoodName(topGood) + ", " + topCrates.ToString("N0") + (topCrates == 1 ? " crate" : " crates") : "none yet",
                best >= 0 ? PortName(best) + ", " + (bestCoins > 0 ? "+" : "") + bestCoins.ToString("N0") + " " + OfficeUiParts.ShortCoin(bestCoin) : "none yet"
            };
        }

        /// <summary>Days since the trader joined, or 0 for one off the books.</summary>
        internal static int DaysIn(int i)
        {
            var state = World.State?.office;
            // Clamped at 0, so a joining day after today gives 0.
            return state?.fleetJoined != null && i >= 0 && i < state.fleetJoined.Length
                ? Math.Max(0, GameState.day - state.fleetJoined[i])
                : 0;
        }

        private static void Roll(int i, int day)
        {
            var state = Office.State;
            // Moves ship i's ring forward to day, zeroing the slot of each day after the last
            // rolled one, at most Window of them. A gap of Window days or more clears the whole
            // ring. Example: last rolled day 10 and day 13 clear slots 11, 12 and 13. A day at or
            // before the last rolled day changes nothing.
            var last = state.fleetSumDay[i];
            if (day <= last)
            {
                return;
            }
            for (var d = last + 1; d <= day && d <= last + Window; d++)
            {
                state.fleetSums[i * Window + d % Window] = 0;
            }
            state.fleetSumDay[i] = day;
        }

        /// <summary>What the ship earns per day going forward: the last 30 days' take
        /// over the fleet's real days running, before its first completed trip the
        /// route's expected figure.</summary>
        internal static double Estimate(int i)
        {
            var state = World.State?.office;
            if (state?.fleetSums == null || i < 0)
            {
                return 0d;
            }
            Roll(i, GameState.day);
            // The days are counted from the later of joining and the route's start.
            var began = Math.Max(state.fleetJoined[i], state.fleetStart != null && i < state.fleetStart.Length ? state.fleetStart[i] : 0);
            // Clamped to 1..Window, so on its first day a ship divides by 1 and after 30 days by
            // 30.
            var days = Mathf.Clamp(GameState.day - began + 1, 1, Window);
            var sum = 0;
            for (var k = 0; k < Window; k++)
            {
                sum += state.fleetSums[i * Window + k];
            }
            // With no sums, no last trip and no lifetime profit, the route's expected figure from
            // Early is used instead.
            if (sum == 0 && state.fleetLast[i] == 0 && state.fleetLife[i] == 0 && i < Ships.Count)
            {
                return Early(state.fleetKind[i], Ships[i].units);
            }
            // Example: sums totalling 50000 over 30 days give 50000 × 0.006 / 30 = 10 gold a day.
            return sum * 0.006 / days;
        }

        /// <summary>The expected daily gold of a route before a ship's first trip; on
        /// the inter-region routes a large hold earns more.</summary>
        internal static double Early(int kind, int units)
        {
            // Any kind outside 0 to 3, a negative one included, gets the default figure.
            switch (kind)
            {
                case 3: return units < 130 ? 17.0 : 23.0;
                case 2: return units < 130 ? 13.9 : 19.7;
                case 1: return 6.3;
                case 0: return 2.6;
                default: return 40.2;
            }
        }

        internal static double Gold(int value)
        {
            // Turns the sums' unit into gold at 0.006 per unit, the same factor Estimate and
            // FeeCoins use.
            return value * 0.006;
        }

        /// <summary>A fee's price at the office's coin: whole units round up, never
        /// below 1, charged by the day.</summary>
        internal static int FeeCoins(int house, int kind)
        {
            // The fee in gold divided by 0.006, times the office coin's smooth rate, gives coins,
            // rounded up. The 1e-9 stops float error from pushing an exact whole result up by one.
            // Example: kind 1, 2.5 gold, at a smooth rate of 1 gives 416.67, so 417 coins.
            return Math.Max(1, (int)Math.Ceiling(Fees[Mathf.Clamp(kind, 0, 4)] / 0.006 * Fx.State.smooth[Office.Coin(house)] - 1e-9));
        }

        internal static string FeeText(int i)
        {
            var s = Office.State;
            // Indexes fleetHouse and fleetKind directly, so i must be a routed, valid position.
            return FeeCoins(s.fleetHouse[i], s.fleetKind[i]).ToString("N0") + " " + OfficeUiParts.ShortCoin(Office.Coin(s.fleetHouse[i])) + "/day";
        }

        internal static string LastTripText(int i)
        {
            var s = Office.State;
            // Shows "none yet" when both last-trip figures are zero, so a break-even trip also
            // reads "none yet".
            return s.fleetLastCoins != null && i < s.fleetLastCoins.Length
                && s.fleetLastCoin != null && i < s.fleetLastCoin.Length
                && (s.fleetLastCoins[i] != 0 || s.fleetLast[i] != 0)
                ? (s.fleetLastCoins[i] > 0 ? "+" : "") + s.fleetLastCoins[i].ToString("N0") + " " + PlayerGold.GetCurrencyName(Mathf.Clamp(s.fleetLastCoin[i], 0, 3))
                : "none yet";
        }

        internal static string Position(int i)
        {
            if (i < 0 || i >= Ships.Count)
            {
                return "unknown";
            }
            var b = Ships[i];
            if (b.destination >= 0)
            {
                // Percent done is 1 − remaining/trip, rounded and clamped to 0..100. Without a
                // trip length the percent is left out. Example: trip 400 and remaining 100 give
                // 75%.
                var pct = b.trip > 0 ? Mathf.Clamp((int)Math.Round(100.0 * (1.0 - b.remaining / b.trip)), 0, 100) : -1;
                return "sailing from " + PortName(b.origin) + " to " + PortName(b.destination)
                    + (pct >= 0 ? ", " + pct + "% of the way" : "");
            }
            var state = World.State?.office;
            var house = state?.fleetHouse != null && i < state.fleetHouse.Length ? state.fleetHouse[i] : 0;
            if (Held(b))
            {
                // The reason is picked in order: route not set, office closed, fleet upgrade not
                // working, and otherwise the unpaid fee.
                return "in port at " + PortName(b.origin) + ", waiting: " + (Unassigned(i)
                    ? "its route is not set"
                    : !Office.Live(house)
                        ? "the office is closed"
                        : !Office.Working(house, OfficeUpgrade.Fleet)
                            ? "no clerk"
                            : "the fee is unpaid");
            }
            // remaining is scaled by 0.008 to the hours shown. Results under 0.5 show no time.
            var hours = b.remaining * 0.008;
            return "in port at " + PortName(b.origin)
                + (hours >= 0.5 ? ", sails in about " + Math.Round(hours) + " h" : "");
        }

        /// <summary>At day's turn: a trader whose office can't pay the day's fee stays
        /// put until it can.</summary>
        internal static void Midnight(int day)
        {
            var state = World.State?.office;
            var fleet = World.State?.playerFleet;
            if (state?.fleetHouse == null || fleet == null)
            {
                return;
            }
            for (var i = 0; i < fleet.Count && i < state.fleetHouse.Length; i++)
            {
                var house = state.fleetHouse[i];
                // A closed office, or one without the fleet upgrade, is not charged and its ship's
                // held flag is cleared. Held then decides from Working alone. The arrays must be
                // fitted, since fleetHeld is indexed without a length check.
                if (!Office.Live(house) || !Office.Has(house, OfficeUpgrade.Fleet))
                {
                    state.fleetHeld[i] = 0;
                }
                else if (Unassigned(i))
                {
                    // Unrouted ships pay nothing, but their ring is still rolled.
                    state.fleetHeld[i] = 0;
                    Roll(i, day);
                }
                else
                {
                    var c = Office.Coin(house);
                    var offset = Office.Region(house) * 4 + c;
                    var fee = FeeCoins(house, state.fleetKind[i]);
                    // The fee comes from the region's slot in the office's own coin. If the
                    // treasury is short, the ship is held until a later midnight finds enough.
                    if (state.treasury[offset] >= fee)
                    {
                        state.treasury[offset] -= fee;
                        state.fleetHeld[i] = 0;
                        OfficeRecords.Add(house, RecordKind.Fees, c, -fee);
                    }
                    else
                    {
                        state.fleetHeld[i] = 1;
                    }
                    Roll(i, day);
                }
            }
        }

        /// <summary>Removes the ships of a region's offices, or of every region when the
        /// region is negative; nothing is paid for them.</summary>
        internal static void Bankruptcy(int region)
        {
            var state = World.State?.office;
            var fleet = World.State?.playerFleet;
            if (state?.fleetHouse == null || fleet == null)
            {
                return;
            }
            // Walks backward so RemoveAt's shifting doesn't skip ships. Unlike Leave, nothing is
            // paid or recorded, kept ships included.
            for (var i = fleet.Count - 1; i >= 0; i--)
            {
                if (i < state.fleetHouse.Length && (region < 0 || Office.Region(state.fleetHouse[i]) == region))
                {
                    RemoveAt(i);
                }
            }
        }

        private static int[] Grow(int[] a, int per = 1, int count = 0)
        {
            // Builds a new array of count × per entries with the old contents copied from the
            // start. Extra slots are zero, and a longer old array is cut.
            var grown = new int[count * per];
            if (a != null)
            {
                Array.Copy(a, grown, Math.Min(a.Length, grown.Length));
            }
            return grown;
        }

        private static string[] Grow(string[] a, int count)
        {
            var grown = new string[count];
            if (a != null)
            {
                Array.Copy(a, grown, Math.Min(a.Length, grown.Length));
            }
            return grown;
        }

        private static bool Fits(int[] a, int per = 1, int count = 0)
        {
            // True when the array is at least count × per long; a longer array also passes.
            return a != null && a.Length >= count * per;
        }

        private static bool Fits(string[] a, int count)
        {
            return a != null && a.Length >= count;
        }

        private static int[] Slide(int[] a, int per = 1, int i = 0)
        {
            if (a == null)
            {
                return null;
            }
            var list = a.ToList();
            // Removes block i, the per entries starting at i × per. A block running past the end
            // removes only the entries that exist. Example: per 30 and i 2 remove entries 60 to
            // 89.
            list.RemoveRange(i * per, Math.Min(per, Math.Max(0, list.Count - i * per)));
            return list.ToArray();
        }

        private static string[] Slide(string[] a, int i)
        {
            if (a == null)
            {
                return null;
            }
            var list = a.ToList();
            // Removes only entry i, and only when it exists; a shorter array comes back with the
            // same contents.
            if (i < list.Count)
            {
                list.RemoveAt(i);
            }
            return list.ToArray();
        }
    }
}
