/*
 * Keeps the player's trade fleet: the boats sit in a list in the world state, and each boat's
 * bookkeeping sits in parallel arrays on the office state, indexed by the boat's position in that
 * list. A boat joins through Add and waits without a route. SetKind gives it a route. Midnight
 * charges its daily fee, and Trade and Arrived turn each trip's profit share into treasury coin
 * and into rolling logs. Fit resizes the parallel arrays and RemoveAt cuts one slot from each,
 * keeping index i aligned across all of them; trip logs use TripLog slots per ship and profit sums
 * use Window slots. Loaded runs after a load to widen old trip logs and drop ships whose rigs
 * can't be built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class OfficeFleet
    {
        /// <summary>
        /// Read once when the type initialises; Kinds and Fees are projections of it in the same
        /// order, so one kind index picks the same row in all three.
        /// </summary>
        internal static readonly OfficeKindRow[] Table = Content.OfficeKinds();
        internal static readonly string[] Kinds = Table.Select(r => r.Name).ToArray();
        internal static readonly float[] Fees = Table.Select(r => r.Fee).ToArray();
        /// <summary>
        /// Ship i's profit ring starts at i * Window and its trip log at i * TripLog; a ship with
        /// units below BigUnits uses a kind's small figures, otherwise its big ones.
        /// </summary>
        internal const int PerOffice = 3, Window = 30, FirstId = 100000, TripLog = 35, BigUnits = 130;
        /// <summary>
        /// Add returns this on refusal and stores it as a new ship's kind; any negative kind reads
        /// as a ship without a route.
        /// </summary>
        internal const int NotAssigned = -1;
        internal const string NoRouteYet = "none until its route is set";
        internal static readonly string[] SummaryLabels =
        {
            "Hull", "Trader type", "Maintenance fee", "Estimated profit", "Last trip",
            "Lifetime profit", "Office", "Joined", "Location"
        };

        /// <summary>
        /// Static and not saved: it remembers "kind name/region" pairs already warned about for the
        /// rest of the session.
        /// </summary>
        private static readonly HashSet<string> noRowTold = new HashSet<string>();

        private static OfficeKindRow Clamped(int kind)
        {
            // Out-of-range kinds read the nearest end of the table; with five rows, kind 9 reads
            // row 4 and kind -2 reads row 0.
            return Table[Mathf.Clamp(kind, 0, Table.Length - 1)];
        }

        /// <summary>
        /// The part of a trip's profit that reaches the office. An unassigned ship gets 0, so its
        /// trips move no coin; a ship of 129 units uses Share and one of 130 uses ShareBig.
        /// </summary>
        internal static float Share(int kind, int units)
        {
            if (kind < 0) { return 0f; }
            OfficeKindRow row = Clamped(kind);
            return units < BigUnits ? row.Share : row.ShareBig;
        }

        internal static int[] Allowed(int hull)
        {
            // The kinds whose hull list holds this hull, in table order. Add and Refusal take the
            // first as the default kind, and an empty result means the hull can't join at all.
            return Enumerable.Range(0, Table.Length).Where(k => Array.IndexOf(Table[k].Hulls, hull) >= 0).ToArray();
        }

        internal static int Capital(int region)
        {
            return Content.Capital(region);
        }

        internal static List<BoatState> Ships
        {
            // Creates the list on first use and stores it in the world state, so boats added
            // through it are kept; World.State itself must already exist.
            get { return World.State.playerFleet ?? (World.State.playerFleet = new List<BoatState>()); }
        }

        internal static int IndexOf(BoatState b)
        {
            List<BoatState> fleet = World.State?.playerFleet;
            // -1 for a null boat or a world with no fleet list; otherwise the index is also the
            // boat's slot in every parallel array.
            return fleet != null && b != null ? fleet.IndexOf(b) : -1;
        }

        internal static bool Is(BoatState b)
        {
            return IndexOf(b) >= 0;
        }

        internal static bool Assigned(int i)
        {
            OfficeState s = World.State?.office;
            // A slot outside fleetKind is neither assigned nor unassigned, so !Assigned(i) doesn't
            // imply Unassigned(i).
            return s?.fleetKind != null && i >= 0 && i < s.fleetKind.Length && s.fleetKind[i] >= 0;
        }

        // Still at the yard, its route not yet set.
        internal static bool Unassigned(int i)
        {
            OfficeState s = World.State?.office;
            return s?.fleetKind != null && i >= 0 && i < s.fleetKind.Length && s.fleetKind[i] < 0;
        }

        internal static string RouteName(int kind, int region)
        {
            if (kind < 0 || kind >= Table.Length) { return "Not assigned"; }
            // The route template's "{region}" placeholder takes the region's display name.
            return Table[kind].Route.Replace("{region}", BookUI.RegionName(region));
        }

        internal static string KindName(int i)
        {
            if (!Assigned(i)) { return "Not assigned"; }
            // The region comes from the ship's office, not from where the ship is.
            return RouteName(Mathf.Clamp(Office.State.fleetKind[i], 0, Table.Length - 1), Office.Region(Office.State.fleetHouse[i]));
        }

        internal static string KindShort(int i)
        {
            if (!Assigned(i)) { return "Not assigned"; }
            return Kinds[Mathf.Clamp(Office.State.fleetKind[i], 0, Table.Length - 1)];
        }

        /// <summary>
        /// Nine values in the order of SummaryLabels. The fee and estimate wait for a route. The
        /// caller must pass an index valid for fleetHull, fleetLife and fleetHouse, since these are
        /// read without a bounds check.
        /// </summary>
        internal static string[] SummaryValues(int i)
        {
            OfficeState s = Office.State;
            bool assigned = Assigned(i);
            return new[]
            {
                LoanEntry.Pledges.Name(s.fleetHull[i]), KindName(i),
                assigned ? FeeText(i) : "none until its route is set",
                assigned ? Estimate(i).ToString("0.0") + " gold/day" : "none until its route is set",
                LastTripText(i), Gold(s.fleetLife[i]).ToString("0.0") + " gold",
                Office.Name(s.fleetHouse[i]),
                s.fleetJoined != null && i < s.fleetJoined.Length ? "day " + s.fleetJoined[i] : "",
                Position(i)
            };
        }

        // The fleet ships of one office.
        internal static IEnumerable<int> Of(int house)
        {
            // Lazy: indexes are produced as the caller iterates, up to the shorter of the fleet
            // list and fleetHouse, so Room's Count() walks the whole fleet each time.
            OfficeState s = World.State?.office;
            List<BoatState> fleet = World.State?.playerFleet;
            if (s?.fleetHouse == null || fleet == null) { yield break; }
            for (int i = 0; i < fleet.Count && i < s.fleetHouse.Length; i++)
                if (s.fleetHouse[i] == house) { yield return i; }
        }

        /// <summary>
        /// Grows or shrinks every parallel array to the current fleet size, keeping what each held.
        /// New int slots are 0 and new string slots null, so a fresh fleetKind slot reads as kind 0
        /// until the caller writes NotAssigned.
        /// </summary>
        private static void Fit()
        {
            OfficeState s = Office.State;
            int n = Ships.Count;
            s.fleetHouse = Size(s.fleetHouse, n);
            s.fleetHull = Size(s.fleetHull, n);
            s.fleetKind = Size(s.fleetKind, n);
            s.fleetCost = Size(s.fleetCost, n);
            s.fleetLast = Size(s.fleetLast, n);
            s.fleetLife = Size(s.fleetLife, n);
            // Window slots per ship: one day of profit each, used as a ring by Roll and Estimate.
            s.fleetSums = Size(s.fleetSums, n, Window);
            s.fleetSumDay = Size(s.fleetSumDay, n);
            s.fleetJoined = Size(s.fleetJoined, n);
            s.fleetHeld = Size(s.fleetHeld, n);
            s.fleetName = Size(s.fleetName, n);
            s.fleetRig = Size(s.fleetRig, n);
            s.fleetLastCoin = Size(s.fleetLastCoin, n);
            s.fleetLastCoins = Size(s.fleetLastCoins, n);
            s.fleetStart = Size(s.fleetStart, n);
            // The six trip-log arrays share TripLog slots per ship, newest first, as LogTrip
            // writes them.
            s.fleetTripDay = Size(s.fleetTripDay, n, TripLog);
            s.fleetTripPort = Size(s.fleetTripPort, n, TripLog);
            s.fleetTripCoin = Size(s.fleetTripCoin, n, TripLog);
            s.fleetTripCoins = Size(s.fleetTripCoins, n, TripLog);
            s.fleetTripGood = Size(s.fleetTripGood, n, TripLog);
            s.fleetTripCrates = Size(s.fleetTripCrates, n, TripLog);
            s.fleetPorts = Size(s.fleetPorts, n);
            s.fleetGoods = Size(s.fleetGoods, n);
            s.fleetBestPort = Size(s.fleetBestPort, n);
            s.fleetBestCoin = Size(s.fleetBestCoin, n);
            s.fleetBestCoins = Size(s.fleetBestCoins, n);
            s.fleetBestValue = Size(s.fleetBestValue, n);
            s.fleetKept = Size(s.fleetKept, n);
        }

        /// <summary>
        /// True when each listed array has at least n (or n * per) slots; longer arrays also pass.
        /// Callers use it to avoid resizing on every trip.
        /// </summary>
        private static bool Fitted()
        {
            OfficeState s = Office.State;
            int n = Ships.Count;
            return HasSlots(s.fleetLastCoin, n) && HasSlots(s.fleetLastCoins, n) && HasSlots(s.fleetStart, n)
                && HasSlots(s.fleetTripDay, n, TripLog) && HasSlots(s.fleetTripPort, n, TripLog)
                && HasSlots(s.fleetTripCoin, n, TripLog) && HasSlots(s.fleetTripCoins, n, TripLog)
                && HasSlots(s.fleetTripGood, n, TripLog) && HasSlots(s.fleetTripCrates, n, TripLog)
                && HasLists(s.fleetPorts, n) && HasLists(s.fleetGoods, n)
                && HasSlots(s.fleetBestPort, n) && HasSlots(s.fleetBestCoin, n) && HasSlots(s.fleetBestCoins, n)
                && HasSlots(s.fleetBestValue, n) && HasSlots(s.fleetKept, n);
        }

        // An array resized for n traders, keeping what it held.
        private static int[] Size(int[] a, int n, int per = 1)
        {
            // Shrinking truncates; growing copies the old values to the front, e.g. a 6-slot array
            // with n = 3 and per = 3 becomes 9 slots with the first 6 kept.
            int[] b = new int[n * per];
            if (a != null) { Array.Copy(a, b, Math.Min(a.Length, b.Length)); }
            return b;
        }

        private static string[] Size(string[] a, int n)
        {
            string[] b = new string[n];
            if (a != null) { Array.Copy(a, b, Math.Min(a.Length, b.Length)); }
            return b;
        }

        private static bool HasSlots(int[] a, int n, int per = 1)
        { return a != null && a.Length >= n * per; }

        private static bool HasLists(string[] a, int n)
        { return a != null && a.Length >= n; }

        /// <summary>
        /// Removes ship i's block of per entries starting at i * per. The Min/Max shortens the
        /// removal when the array ends inside that block: with per 35 and 50 entries, i = 1 removes
        /// the last 15.
        /// </summary>
        private static int[] Cut(int[] a, int i, int per = 1)
        {
            if (a == null) { return null; }
            List<int> b = a.ToList();
            b.RemoveRange(i * per, Math.Min(per, Math.Max(0, b.Count - i * per)));
            return b.ToArray();
        }

        private static string[] Cut(string[] a, int i)
        {
            if (a == null) { return null; }
            List<string> b = a.ToList();
            // An index past the end leaves the array as it was.
            if (i < b.Count) { b.RemoveAt(i); }
            return b.ToArray();
        }

        /// <summary>
        /// Every parallel array loses slot i before the boat leaves the list, so each later ship
        /// moves down one index everywhere at once. Callers holding indexes of later ships must
        /// re-read them afterwards.
        /// </summary>
        private static void RemoveAt(int i)
        {
            OfficeState s = Office.State;
            List<BoatState> fleet = Ships;
            if (i < 0 || i >= fleet.Count) { return; }
            s.fleetHouse = Cut(s.fleetHouse, i);
            s.fleetHull = Cut(s.fleetHull, i);
            s.fleetKind = Cut(s.fleetKind, i);
            s.fleetCost = Cut(s.fleetCost, i);
            s.fleetLast = Cut(s.fleetLast, i);
            s.fleetLife = Cut(s.fleetLife, i);
            s.fleetSums = Cut(s.fleetSums, i, Window);
            s.fleetSumDay = Cut(s.fleetSumDay, i);
            s.fleetJoined = Cut(s.fleetJoined, i);
            s.fleetHeld = Cut(s.fleetHeld, i);
            s.fleetName = Cut(s.fleetName, i);
            s.fleetRig = Cut(s.fleetRig, i);
            s.fleetLastCoin = Cut(s.fleetLastCoin, i);
            s.fleetLastCoins = Cut(s.fleetLastCoins, i);
            s.fleetStart = Cut(s.fleetStart, i);
            s.fleetTripDay = Cut(s.fleetTripDay, i, TripLog);
            s.fleetTripPort = Cut(s.fleetTripPort, i, TripLog);
            s.fleetTripCoin = Cut(s.fleetTripCoin, i, TripLog);
            s.fleetTripCoins = Cut(s.fleetTripCoins, i, TripLog);
            s.fleetTripGood = Cut(s.fleetTripGood, i, TripLog);
            s.fleetTripCrates = Cut(s.fleetTripCrates, i, TripLog);
            s.fleetPorts = Cut(s.fleetPorts, i);
            s.fleetGoods = Cut(s.fleetGoods, i);
            s.fleetBestPort = Cut(s.fleetBestPort, i);
            s.fleetBestCoin = Cut(s.fleetBestCoin, i);
            s.fleetBestCoins = Cut(s.fleetBestCoins, i);
            s.fleetBestValue = Cut(s.fleetBestValue, i);
            s.fleetKept = Cut(s.fleetKept, i);
            fleet.RemoveAt(i);
        }

        // A fleet ship that was bought back, its original kept in storage.
        internal static bool Keeps(int i)
        {
            // fleetKept holds the save index of the ship's stored original; 0 means the ship keeps
            // none.
            OfficeState s = World.State?.office;
            return s?.fleetKept != null && i >= 0 && i < s.fleetKept.Length && s.fleetKept[i] != 0;
        }

        // One kept boat: 0 if no fleet ship keeps it, 1 if one does, -1 when the answer is not known yet or right now.
        internal static int Kept(int saveIndex)
        {
            // -1 until the world is ready, so Add treats "not known yet" as a refusal too; a save
            // index of 0 never matches.
            if (!World.Ready) { return -1; }
            OfficeState state = World.State?.office;
            List<BoatState> fleet = World.State?.playerFleet;
            if (saveIndex == 0 || state?.fleetKept == null || fleet == null) { return 0; }
            for (int i = 0; i < fleet.Count && i < state.fleetKept.Length; i++)
                if (state.fleetKept[i] == saveIndex) { return 1; }
            return 0;
        }

        internal static FleetDefinition Definition(OfficeKindRow row, int region, IEnumerable<FleetDefinition> fleet)
        {
            // A Capital-homed kind sails from the region's capital and a None-homed kind matches
            // definitions with home -1; any other kind is homed in the region itself. Only
            // definitions without Ffl set are considered.
            int home = row.Home == OfficeHome.Capital ? Capital(region) : row.Home == OfficeHome.None ? -1 : region;
            return fleet.FirstOrDefault(d => d.Group == row.Group && d.Home == home && !d.Ffl);
        }

        // The reason a fleet trade of the kind's group from that region can't sail, or null when it can.
        internal static string RowRefusal(OfficeKindRow row, int region, IEnumerable<FleetDefinition> fleet)
        {
            if (Definition(row, region, fleet) != null) { return null; }
            string refusal = "No " + row.Name + " traders in " + BookUI.RegionName(region);
            // HashSet.Add is false for a pair already present, so the warning is logged once per
            // kind name and region while the player still gets the refusal each time.
            if (noRowTold.Add(row.Name + "/" + region))
            {
                Plugin.Log?.LogWarning("Trade office: " + refusal + ": fleet.csv has no " + row.Group
                    + " row for that region, so the office can't send a ship on that route there.");
            }
            return refusal;
        }

        private static string RowRefusal(int kind, int region)
        {
            // An out-of-range kind gives no refusal here; range is checked by the callers that
            // apply a kind.
            return kind < 0 || kind >= Table.Length ? null
                : RowRefusal(Table[kind], region, TraderEntry.FleetDefinitions.Current);
        }

        // Fits the boat to the fleet.csv row of its kind for the office's region; false if there is none.
        private static bool Shape(BoatState b, int house, int hull, int kind)
        {
            // Applies the fleet.csv row, then sets group, home and network from that definition. A
            // hull row with Units >= 0 then overrides cargo units and weight, which decides
            // whether Share and Early use their big figures.
            if (kind < 0 || kind >= Table.Length) { return false; }
            FleetDefinition definition = Definition(Table[kind], Office.Region(house), TraderEntry.FleetDefinitions.Current);
            if (definition == null) { return false; }
            definition.Apply(b);
            b.group = definition.Group;
            b.home = definition.Home;
            b.network = definition.Network();
            HullRow s = Content.Hull(hull);
            if (s != null && s.Units >= 0) { b.units = s.Units; b.weight = s.Weight; }
            return true;
        }

        // Never repeat an id this save has used.
        private static int NextId()
        {
            // The larger of FirstId, the saved counter and the highest live id plus one. With
            // fleetNextId 100005 and the highest live id 100002, it returns 100005 and stores
            // 100006, so ids of ships that have left aren't handed out again.
            OfficeState s = Office.State;
            int id = Math.Max(FirstId,
                Math.Max(s.fleetNextId, Ships.Count == 0 ? FirstId : Ships.Max(x => x.id) + 1));
            s.fleetNextId = id + 1;
            return id;
        }

        // The office that takes a new ship in a region: one of its own, with room (PerOffice each).
        internal static int Room(int region, out string why)
        {
            // Returns 0 with a reason when nothing fits. Otherwise it returns the first office, in
            // Houses order, that is in the region, has a working fleet and holds fewer than
            // PerOffice ships.
            why = null;
            if (!World.Ready) { why = "Not available"; return 0; }
            List<int> staffed = Office.Houses.Where(h => Office.Region(h) == region && Office.Working(h, OfficeUpgrade.Fleet)).ToList();
            if (staffed.Count == 0)
            { why = "No trade office with a trade fleet in " + BookUI.RegionName(region); return 0; }
            foreach (int h in staffed)
                if (Of(h).Count() < PerOffice) { return h; }
            why = "The trade offices of " + BookUI.RegionName(region) + " have no room (" + PerOffice + " ships each)";
            return 0;
        }

        internal static string Refusal(int region, int hull)
        {
            // Checks in order: a hull that can trade, an office with room, then a fleet.csv row
            // for the hull's first allowed kind. The first reason found is returned, or null.
            if (Allowed(hull).Length == 0) { return "Only the game's own hulls can trade"; }
            string why = null;
            Room(region, out why);
            return why ?? RowRefusal(Allowed(hull)[0], region);
        }

        // The first sail of the rig that a fleet ship may not carry, or null.
        internal static string RefusedSail(string rig)
        {
            // The rig text is read line by line. Mod sails are checked by their own names, and
            // plain sails by the Sail component of their prefab; a prefab index outside the
            // directory, or a missing directory, skips that sail.
            if (string.IsNullOrEmpty(rig)) { return null; }
            GameObject[] sails = PrefabsDirectory.instance ? PrefabsDirectory.instance.sails : null;
            foreach (RigPlan s in VisibleTraderEntry.TraderRigs.Read(rig.Split(new char[] { '\n' })))
            {
                foreach (RigModSail m in s.ModSails) { if (Rules.FleetSailRefused(m.SailName)) { return m.SailName; } }
                foreach (RigSail f in s.Sails)
                {
                    Sail sail = sails != null && f.Prefab >= 0 && f.Prefab < sails.Length && sails[f.Prefab]
                        ? sails[f.Prefab].GetComponent<Sail>() : null;
                    if (sail && Rules.FleetSailRefused(sail.sailName)) { return sail.sailName; }
                }
            }
            return null;
        }

        // The ship joins an office of the region with room and waits in port until its route is set.
        // Its id, -1 if it can't. A ship bought back joins keeping its name, rig and original's number.
        internal static int Add(int region, int hull, string name, string rig, int kept = 0)
        {
            // Refuses a negative kept index, and a kept original that another fleet ship already
            // keeps or that can't be checked because Kept returns -1.
            if (kept < 0 || (kept != 0 && Kept(kept) != 0))
            {
                Plugin.Log?.LogInfo("Trade office: a ship not added to the fleet: its original ("
                    + kept + ") is already kept for it, or the world isn't loaded.");
                return NotAssigned;
            }
            string refusal = Refusal(region, hull);
            // Office and route refusals are shown to the player; a refused sail below is only
            // logged.
            if (refusal != null) { Notice.Show(refusal); return NotAssigned; }
            string bad = RefusedSail(rig);
            if (bad != null)
            {
                Plugin.Log.LogInfo("Trade office: a ship not added to the fleet: its rig has " + bad + ".");
                return NotAssigned;
            }
            string why;
            // Refusal has passed, so Room finds the same office with space; its out reason is not
            // needed here.
            int house = Room(region, out why);
            int kind = Allowed(hull)[0];
            Port port = Office.PortOf(house);
            if (!port) { return NotAssigned; }

            var b = new BoatState { id = NextId(), origin = port.portIndex, remaining = 1.25 };
            if (!Shape(b, house, hull, kind)) { return NotAssigned; }
            // Port time before the first sail: at least 1.25, or the definition's wait if longer.
            b.remaining = Math.Max(1.25, b.wait);
            // Seeds the boat's market reports from each port of its network that has a market in
            // this world.
            foreach (int n in b.network)
                if (World.Market(n))
                {
                    ReportState r = TraderEntry.Fleet.Report(World.MarketData(n).reports, n);
                    if (r != null) { TraderEntry.Fleet.PutReport(b.reports, r); }
                }
            Ships.Add(b);

            // Fit runs after Ships.Add, so the new slot exists at Count - 1 in every parallel
            // array.
            Fit();
            OfficeState s = Office.State;
            int at = Ships.Count - 1;
            s.fleetHouse[at] = house;
            s.fleetHull[at] = hull;
            // Overwrites the 0 left by Fit, which would otherwise read as a route of kind 0.
            s.fleetKind[at] = NotAssigned;
            s.fleetName[at] = string.IsNullOrEmpty(name) ? LoanEntry.Pledges.Name(hull) : name;
            s.fleetRig[at] = WithHull(rig, hull);
            s.fleetJoined[at] = GameState.day;
            // The profit ring counts from today, so Roll starts clearing from tomorrow.
            s.fleetSumDay[at] = GameState.day;
            s.fleetKept[at] = kept;
            Notice.Show(s.fleetName[at] + " joined the " + LoanEntry.Pledges.Name(house) + "'s trade fleet: set its route at the office");
            Plugin.Log.LogInfo("Trade office: " + s.fleetName[at] + " (hull " + hull + ") joined the "
                + LoanEntry.Pledges.Name(house) + "'s fleet, trader " + b.id + ", waiting for its route"
                + (kept != 0 ? "; its original (" + kept + ") kept in Shipwright and Transport's storage." : "."));
            return b.id;
        }

        internal static bool WharfBerth(BoatState b, int port)
        {
            // A null boat never takes a wharf berth; otherwise the rule decides from fleet
            // membership, the boat's ports and the wharves standing now.
            return b != null && Rules.WharfBerthFor(Is(b), b.destination, b.origin, port,
                OfficeWharves.StandingPorts());
        }

        // The rig with the hull number of its plan line replaced by this hull.
        internal static string WithHull(string rig, int hull)
        {
            // Only the first line changes, and only when it starts with "plan" and has at least
            // three space-separated fields. For example, "plan x 7 y" with hull 12 becomes "plan x
            // 12 y"; the rest of the text is untouched.
            if (string.IsNullOrEmpty(rig)) { return rig; }
            string[] text = rig.Split(new char[] { '\n' });
            string[] head = text[0].Split(' ');
            if (head.Length >= 3 && head[0] == "plan")
            {
                head[2] = hull.ToString(CultureInfo.InvariantCulture);
                text[0] = string.Join(" ", head);
            }
            return string.Join("\n", text);
        }

        internal static string KindRefusal(int i, int kind)
        {
            OfficeState s = World.State?.office;
            if (s == null || i < 0 || i >= Ships.Count) { return "No ship"; }
            if (Array.IndexOf(Allowed(s.fleetHull[i]), kind) < 0) { return "This hull can't take that route"; }
            string refusal = RowRefusal(kind, Office.Region(s.fleetHouse[i]));
            if (refusal != null) { return refusal; }
            // A ChronosRep of 0 or less needs no reputation.
            int level = Table[kind].ChronosRep;
            if (level > 0 && MarketEntry.Reputations.Level(MarketEntry.Reputations.Chronos) < level)
            { return "Needs Chronos reputation " + level; }
            return null;
        }

        /// <summary>
        /// The ship is reshaped only while it is in port with an empty hold; a ship mid-trip keeps
        /// its old row until Arrived sees the group differ. Only the first route resets the port
        /// wait and stamps fleetStart for Estimate, while a later change returns quietly.
        /// </summary>
        internal static void SetKind(int i, int kind)
        {
            string refusal = KindRefusal(i, kind);
            if (refusal != null) { Notice.Show(refusal); return; }
            OfficeState s = Office.State;
            BoatState b = Ships[i];
            bool first = s.fleetKind[i] < 0;
            s.fleetKind[i] = kind;
            if (b.destination < 0 && b.goods.Length == 0)
            { Shape(b, s.fleetHouse[i], s.fleetHull[i], kind); }
            if (!first) { return; }
            b.remaining = Math.Max(1.25, b.wait);
            // fleetStart is resized here because it may be shorter than the fleet when its slot is
            // first written.
            if (s.fleetStart == null || s.fleetStart.Length < Ships.Count) { Fit(); }
            s.fleetStart[i] = GameState.day;
            Notice.Show(s.fleetName[i] + "'s route: " + RouteName(kind, Office.Region(s.fleetHouse[i])) + ". It sails after its time in port");
            Plugin.Log.LogInfo("Trade office: " + s.fleetName[i] + " (trader " + b.id + ") given its route, " + Kinds[kind]
                + ", on day " + GameState.day + ".");
        }

        internal static void Dismiss(int i)
        {
            // Name and keep are read before Leave, because RemoveAt shifts every later slot.
            string name = i >= 0 && i < Ships.Count ? Office.State.fleetName[i] : null;
            bool keep = Keeps(i);
            int paid = Leave(i, RecordKind.Dismissed);
            if (paid >= 0)
            { Notice.Show(name + " dismissed: " + (keep ? "back in Shipwright's storage" : paid + " gold into the treasury")); }
        }

        // The ship leaves the fleet and its pay goes into the region's treasury in gold, or, for a
        // bought-back ship, its original goes back to storage. Its gold, -1 if there's no such ship.
        private static int Leave(int i, RecordKind kind)
        {
            // Pay comes from the hull's purchase price, or from 0 for a ship that keeps a stored
            // original. It goes into the region's gold slot, capped at int.MaxValue, before the
            // ship's slots are cut.
            OfficeState s = Office.State;
            if (i < 0 || i >= Ships.Count) { return -1; }
            bool keep = Keeps(i);
            int house = s.fleetHouse[i], region = Office.Region(house);
            PurchasableBoat original = keep ? null : LoanEntry.Pledges.Find(s.fleetHull[i]);
            int pay = Rules.FleetLeavePay(original ? original.price : 0, keep);
            int at = Office.TreasuryAt(s.treasury, region, MarketEntry.FxRules.GoldCurrency);
            s.treasury[at] = (int)Math.Min(int.MaxValue, (long)s.treasury[at] + pay);
            OfficeRecords.Add(house, kind, 3, pay);
            RemoveAt(i);
            return pay;
        }

        internal static void Loaded()
        {
            // Restride runs first so trip logs have TripLog slots per ship. The loop goes
            // backwards, so removing ship i leaves the lower indexes still valid.
            Restride();
            OfficeState s = World.State?.office;
            if (s?.fleetRig == null || World.State.playerFleet == null) { return; }
            for (int i = Math.Min(Ships.Count, s.fleetRig.Length) - 1; i >= 0; i--)
            {
                List<string> missing = VisibleTraderEntry.TraderRigs.Missing(s.fleetRig[i]);
                if (missing.Count == 0) { continue; }
                string name = s.fleetName[i];
                // Missing mod ids are listed as they stand, except this one, which is shown by its
                // display name.
                string needs = string.Join(", ", missing.Select(m => m == "com.example.shipyardexpansion" ? "Shipyard Expansion" : m).ToArray());
                bool keep = Keeps(i);
                int pay = Leave(i, RecordKind.Removed);
                Notice.Show(name + " left the trade fleet: its rig needs " + needs + ". "
                    + (keep ? "Back in Shipwright's storage" : pay + " gold into the treasury"));
                Plugin.Log.LogInfo("Trade office: " + name + " left the fleet at the load: its rig needs " + needs
                    + ", not loaded; " + (keep ? "its original back in Shipwright and Transport's storage, nothing paid."
                        : pay + " gold (80% of its hull) into the treasury."));
            }
        }

        // Trip logs saved with another width per trader are spread out to TripLog entries each.
        private static void Restride()
        {
            OfficeState s = World.State?.office;
            int n = World.State?.playerFleet?.Count ?? 0;
            int[] R(int[] a)
            {
                if (a == null || a.Length == n * TripLog || a.Length % n != 0) { return a; }
                int old = a.Length / n;
                int[] b = new int[n * TripLog];
                for (int i = 0; i < n; i++) { Array.Copy(a, i * old, b, i * TripLog, Math.Min(old, TripLog)); }
                return b;
            }
            // The n == 0 return comes before any call to R, which divides by n.
            if (s == null || n == 0) { return; }
            s.fleetTripDay = R(s.fleetTripDay);
            s.fleetTripPort = R(s.fleetTripPort);
            s.fleetTripCoin = R(s.fleetTripCoin);
            s.fleetTripCoins = R(s.fleetTripCoins);
            s.fleetTripGood = R(s.fleetTripGood);
            s.fleetTripCrates = R(s.fleetTripCrates);
        }

        /// <summary>
        /// In port and kept there when it has no route, when its office isn't working its fleet, or
        /// when last midnight's fee went unpaid.
        /// </summary>
        internal static bool Held(BoatState b)
        {
            int i = IndexOf(b);
            OfficeState s = World.State?.office;
            if (i < 0 || s?.fleetHouse == null || i >= s.fleetHouse.Length) { return false; }
            return b.destination < 0 && (Unassigned(i) || !Office.Working(s.fleetHouse[i], OfficeUpgrade.Fleet)
                || s.fleetHeld != null && i < s.fleetHeld.Length && s.fleetHeld[i] != 0);
        }

        /// <summary>
        /// Per good: the gold value and number of crates sold on the current trip; each Trade call
        /// that names a good counts one crate.
        /// </summary>
        private sealed class Sold
        {
            internal readonly Dictionary<int, double> Value = new Dictionary<int, double>();
            internal readonly Dictionary<int, int> Crates = new Dictionary<int, int>();
        }

        /// <summary>
        /// Kept only in memory, keyed by boat, and cleared in Arrived; they are not part of
        /// OfficeState, so a trip's running sales are not saved.
        /// </summary>
        private static readonly Dictionary<BoatState, double> sales = new Dictionary<BoatState, double>();
        private static readonly Dictionary<BoatState, Sold> soldGoods = new Dictionary<BoatState, Sold>();

        // Buying adds to the trip's cost; selling adds to its sales and to each good's tally, all in gold.
        internal static void Trade(BoatState b, int currency, double coins, bool buying, int good = -1)
        {
            int i = IndexOf(b);
            if (i < 0 || !Rules.RegionIndex(currency)) { return; }
            // Coins become gold by dividing by the smoothed rate; the 1e-9 floor avoids dividing
            // by zero. For example, 200 coins at rate 4 are 50 gold, and a purchase adds round(50)
            // to the trip cost.
            double gold = coins / Math.Max(1e-9, MarketEntry.Fx.State.smooth[currency]);
            if (buying)
            {
                OfficeState s = Office.State;
                s.fleetCost[i] = (int)Math.Min(int.MaxValue, s.fleetCost[i] + Math.Round(gold));
            }
            else
            {
                double total;
                sales[b] = (sales.TryGetValue(b, out total) ? total : 0d) + gold;
                if (good < 0) { return; }
                Sold sold;
                if (!soldGoods.TryGetValue(b, out sold)) { soldGoods[b] = sold = new Sold(); }
                double value;
                sold.Value[good] = (sold.Value.TryGetValue(good, out value) ? value : 0d) + gold;
                int crates;
                sold.Crates[good] = (sold.Crates.TryGetValue(good, out crates) ? crates : 0) + 1;
            }
        }

        /// <summary>
        /// Profit is the trip's sales minus its cost, both in gold. The office's share is then
        /// turned into the sale currency and floored. For example, sales 120 and cost 80 give 40
        /// gold; with a 0.25 share that is 10 gold, and at rate 3 it becomes 30 coins added to
        /// treasury and earned.
        /// </summary>
        internal static void Arrived(BoatState b, int saleCurrency)
        {
            int i = IndexOf(b);
            if (i < 0) { return; }
            OfficeState s = Office.State;
            int house = s.fleetHouse[i], region = Office.Region(house);
            int sale = Rules.CoinClamp(saleCurrency);
            double total;
            double tripSales = sales.TryGetValue(b, out total) ? total : 0d;
            // Both trip tallies reset here, so the next trip starts from zero.
            sales.Remove(b);
            double profit = tripSales - s.fleetCost[i];
            s.fleetCost[i] = 0;
            double part = profit * Share(s.fleetKind[i], b.units);
            int owed = (int)Math.Floor(Math.Abs(part) * MarketEntry.Fx.State.smooth[sale]);
            int at = Office.TreasuryAt(s.treasury, region, sale);
            if (part >= 0)
            {
                s.treasury[at] = (int)Math.Min(int.MaxValue, (long)s.treasury[at] + owed);
                s.earned[at] = (int)Math.Min(int.MaxValue, (long)s.earned[at] + owed);
                OfficeRecords.Add(house, RecordKind.Trip, sale, owed);
            }
            else
            {
                // A loss takes at most what the treasury slot holds, so it never goes below zero.
                int take = Math.Min(owed, s.treasury[at]);
                s.treasury[at] -= take;
                OfficeRecords.Add(house, RecordKind.Trip, sale, -take);
            }
            // Lifetime profit adds the rounded share in gold, clamped to the int range.
            s.fleetLife[i] = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, s.fleetLife[i] + (long)Math.Round(part)));
            if (!Fitted()) { Fit(); }
            int coins = part >= 0 ? owed : -owed;
            Sold goods;
            soldGoods.TryGetValue(b, out goods);
            soldGoods.Remove(b);
            // Every arrival with a destination counts one visit to that port.
            if (b.destination >= 0) { s.fleetPorts[i] = Rules.Tally(s.fleetPorts[i], b.destination, 1); }
            int best = -1;
            double bestValue = double.MinValue;
            if (goods != null)
                foreach (KeyValuePair<int, double> v in goods.Value)
                {
                    // Adds this trip's crates per good to the lifetime tally and keeps the good
                    // with the highest sale value.
                    s.fleetGoods[i] = Rules.Tally(s.fleetGoods[i], v.Key, goods.Crates[v.Key]);
                    if (v.Value > bestValue) { bestValue = v.Value; best = v.Key; }
                }
            // Last and best trip are only updated for a boat that carried goods to a destination.
            if (b.goods != null && b.goods.Length > 0 && b.destination >= 0)
            {
                s.fleetLast[i] = (int)Math.Round(part);
                s.fleetLastCoin[i] = sale;
                s.fleetLastCoins[i] = coins;
                LogTrip(i, b.destination, sale, coins, best, best >= 0 ? goods.Crates[best] : 0);
                int value = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(part)));
                // fleetBestPort stores port + 1, so 0 means no best trip yet and the first one
                // always sets it.
                if (s.fleetBestPort[i] == 0 || value > s.fleetBestValue[i])
                {
                    s.fleetBestPort[i] = b.destination + 1;
                    s.fleetBestCoin[i] = sale;
                    s.fleetBestCoins[i] = coins;
                    s.fleetBestValue[i] = value;
                }
            }
            // Roll clears the days passed since the ring was last touched before today's share
            // lands in slot day % Window.
            Roll(i, GameState.day);
            s.fleetSums[i * Window + GameState.day % Window] += (int)Math.Round(part);
            // A route changed during the trip is applied now that the boat is in port.
            if (s.fleetKind[i] >= 0 && b.group != Clamped(s.fleetKind[i]).Group)
            { Shape(b, house, s.fleetHull[i], s.fleetKind[i]); }
        }

        /// <summary>
        /// Shifts the ship's block one place later, dropping the oldest entry, and writes the
        /// newest first. Port and good are stored plus one, so 0 marks an empty slot.
        /// </summary>
        private static void LogTrip(int i, int port, int coin, int coins, int good, int crates)
        {
            OfficeState s = Office.State;
            if (!Fitted()) { Fit(); }
            int at = i * TripLog;
            foreach (int[] a in new[] { s.fleetTripDay, s.fleetTripPort, s.fleetTripCoin, s.fleetTripCoins, s.fleetTripGood, s.fleetTripCrates })
                Array.Copy(a, at, a, at + 1, TripLog - 1);
            s.fleetTripDay[at] = GameState.day;
            s.fleetTripPort[at] = port + 1;
            s.fleetTripCoin[at] = coin;
            s.fleetTripCoins[at] = coins;
            s.fleetTripGood[at] = good + 1;
            s.fleetTripCrates[at] = crates;
        }

        // Latest trip first: the day, the port, the good and how many crates, and the coins.
        internal static List<string[]> TripRows(int i)
        {
            OfficeState s = World.State?.office;
            var rows = new List<string[]>();
            if (s?.fleetTripPort == null || i < 0) { return rows; }
            for (int k = 0; k < TripLog; k++)
            {
                int at = i * TripLog + k;
                // The log is newest first with no gaps, so the first empty port slot ends it.
                if (at >= s.fleetTripPort.Length || s.fleetTripPort[at] <= 0) { break; }
                int coins = at < s.fleetTripCoins.Length ? s.fleetTripCoins[at] : 0;
                int coin = at < s.fleetTripCoin.Length ? Rules.CoinClamp(s.fleetTripCoin[at]) : 0;
                int good = s.fleetTripGood != null && at < s.fleetTripGood.Length ? s.fleetTripGood[at] - 1 : -1;
                int crates = s.fleetTripCrates != null && at < s.fleetTripCrates.Length ? s.fleetTripCrates[at] : 0;
                rows.Add(new[]
                {
                    at < s.fleetTripDay.Length ? s.fleetTripDay[at].ToString() : "",
                    PortName(s.fleetTripPort[at] - 1),
                    good >= 0 ? GoodName(good) + " x" + crates : "",
                    (coins > 0 ? "+" : "") + coins.ToString("N0") + " " + OfficeUiParts.ShortCoin(coin)
                });
            }
            return rows;
        }

        private static string PortName(int p)
        {
            Port port = p >= 0 && Port.ports != null && p < Port.ports.Length ? Port.ports[p] : null;
            return port ? port.GetPortName() : "port " + p;
        }

        internal static string GoodName(int g)
        {
            ShipItem item = null;
            // Any exception from the lookup falls back to "good g".
            try { item = PrefabsDirectory.instance ? PrefabsDirectory.instance.GetGood(g) : null; }
            catch { }
            return item ? item.name : "good " + g;
        }

        // Over its lifetime: the port it visited most, the good it moved most of, and its best-paying trip.
        internal static string[] LifeRows(int i)
        {
            OfficeState s = World.State?.office;
            if (s == null || i < 0) { return new[] { "none yet", "none yet", "none yet" }; }
            // A negative index from Rules.Most shows as "none yet".
            int port = Rules.Most(s.fleetPorts != null && i < s.fleetPorts.Length ? s.fleetPorts[i] : null, out int visits);
            int good = Rules.Most(s.fleetGoods != null && i < s.fleetGoods.Length ? s.fleetGoods[i] : null, out int crates);
            // The stored port is one higher than the port index; 0 becomes -1, meaning no best
            // trip.
            int best = s.fleetBestPort != null && i < s.fleetBestPort.Length ? s.fleetBestPort[i] - 1 : -1;
            int coins = best >= 0 && i < s.fleetBestCoins.Length ? s.fleetBestCoins[i] : 0;
            int coin = best >= 0 && i < s.fleetBestCoin.Length ? Rules.CoinClamp(s.fleetBestCoin[i]) : 0;
            return new[]
            {
                port >= 0 ? PortName(port) + ", " + visits + (visits == 1 ? " visit" : " visits") : "none yet",
                good >= 0 ? GoodName(good) + ", " + crates.ToString("N0") + (crates == 1 ? " crate" : " crates") : "none yet",
                best >= 0 ? PortName(best) + ", " + (coins > 0 ? "+" : "") + coins.ToString("N0") + " " + OfficeUiParts.ShortCoin(coin) : "none yet"
            };
        }

        internal static int DaysIn(int i)
        {
            OfficeState s = World.State?.office;
            // 0 for unknown ships; a join day after today also gives 0.
            return s?.fleetJoined == null || i < 0 || i >= s.fleetJoined.Length ? 0
                : Math.Max(0, GameState.day - s.fleetJoined[i]);
        }

        /// <summary>
        /// Zeroes the ring slots for the days after the last roll, up to the given day, and at most
        /// Window of them. With last 10 and day 13 it clears slots 11 to 13; with day 100 it clears
        /// all 30 once.
        /// </summary>
        private static void Roll(int i, int day)
        {
            OfficeState s = Office.State;
            int last = s.fleetSumDay[i];
            if (day <= last) { return; }
            for (int d = last + 1; d <= day && d <= last + Window; d++)
                s.fleetSums[i * Window + d % Window] = 0;
            s.fleetSumDay[i] = day;
        }

        // The gold one day usually brings home: the profits still in the window, over the days
        // since the ship joined or got its route (at most the window).
        internal static double Estimate(int i)
        {
            // The span runs from the later of the join day and the route day, clamped to 1 through
            // Window. For example, joined day 50, route day 55 and today 60 give a span of 6, so a
            // ring sum of 120 gives 120 * Gold / 6.
            OfficeState s = World.State?.office;
            if (s?.fleetSums == null || i < 0) { return 0d; }
            Roll(i, GameState.day);
            int from = Math.Max(s.fleetJoined[i], s.fleetStart != null && i < s.fleetStart.Length ? s.fleetStart[i] : 0);
            int span = Mathf.Clamp(GameState.day - from + 1, 1, Window);
            int sum = 0;
            for (int j = 0; j < Window; j++) { sum += s.fleetSums[i * Window + j]; }
            // A ship with no profit, no last trip and no lifetime figure gets the preset estimate
            // instead of 0.
            if (sum == 0 && s.fleetLast[i] == 0 && s.fleetLife[i] == 0 && i < Ships.Count)
            { return Early(s.fleetKind[i], Ships[i].units); }
            return sum * MarketEntry.FxRules.Gold / span;
        }

        // Before the ship has any profit to average: the kind's preset figure for its size.
        internal static double Early(int kind, int units)
        {
            // An unassigned or out-of-range kind reads the last row.
            OfficeKindRow row = Table[kind >= 0 && kind < Table.Length ? kind : Table.Length - 1];
            return units < BigUnits ? row.Early : row.EarlyBig;
        }

        internal static double Gold(int value)
        {
            return value * MarketEntry.FxRules.Gold;
        }

        // The upkeep of one day, in the office's coin, rounded up to a whole coin: the catalogue's
        // figure is in gold, so it is first scaled to the office's coin. At least a coin.
        internal static int FeeCoins(int house, int kind)
        {
            // The gold fee is scaled to the office's coin and rounded up. The 1e-9 keeps a product
            // of 3.0000000001 at 3, while 3.2 becomes 4; the result is never below 1.
            return Math.Max(1, (int)Math.Ceiling(Fees[Mathf.Clamp(kind, 0, Fees.Length - 1)]
                / MarketEntry.FxRules.Gold * MarketEntry.Fx.State.smooth[Office.Coin(house)] - 1e-9));
        }

        internal static string FeeText(int i)
        {
            OfficeState s = Office.State;
            return FeeCoins(s.fleetHouse[i], s.fleetKind[i]).ToString("N0") + " "
                + OfficeUiParts.ShortCoin(Office.Coin(s.fleetHouse[i])) + "/day";
        }

        internal static string LastTripText(int i)
        {
            OfficeState s = Office.State;
            // "none yet" until a trip has recorded coins or a gold result.
            if (s.fleetLastCoins == null || i >= s.fleetLastCoins.Length
                || s.fleetLastCoin == null || i >= s.fleetLastCoin.Length
                || (s.fleetLastCoins[i] == 0 && s.fleetLast[i] == 0)) { return "none yet"; }
            return (s.fleetLastCoins[i] > 0 ? "+" : "") + s.fleetLastCoins[i].ToString("N0") + " "
                + PlayerGold.GetCurrencyName(Rules.CoinClamp(s.fleetLastCoin[i]));
        }

        // Where it is: at sea between two ports, waiting in port, or in port until it sails.
        internal static string Position(int i)
        {
            if (i < 0 || i >= Ships.Count) { return "unknown"; }
            BoatState b = Ships[i];
            if (b.destination >= 0)
            {
                // Progress is one minus remaining over trip length; trip 200 with 50 remaining
                // gives 75%. A trip of 0 hides the figure.
                int pct = b.trip > 0 ? Mathf.Clamp((int)Math.Round(100d * (1d - b.remaining / b.trip)), 0, 100) : -1;
                return "sailing from " + PortName(b.origin) + " to " + PortName(b.destination)
                    + (pct >= 0 ? ", " + pct + "% of the way" : "");
            }
            OfficeState s = World.State?.office;
            int house = s?.fleetHouse != null && i < s.fleetHouse.Length ? s.fleetHouse[i] : 0;
            if (Held(b))
            {
                // The reasons follow Held's checks in order, so the fee is named only when the
                // others don't apply.
                return "in port at " + PortName(b.origin) + ", waiting: "
                    + (Unassigned(i) ? "its route is not set"
                        : !Office.Live(house) ? "the office is closed"
                        : !Office.Working(house, OfficeUpgrade.Fleet) ? "no clerk"
                        : "the fee is unpaid");
            }
            // Under half an hour no time is shown.
            double hours = b.remaining * 0.008;
            return "in port at " + PortName(b.origin) + (hours >= 0.5
                ? ", sails in about " + Math.Round(hours) + " h" : "");
        }

        // Midnight each day: each ship with a route at a live office with a fleet pays its fee out
        // of the treasury; if the treasury can't cover it, the ship waits in port that day.
        internal static void Midnight(int day)
        {
            // Offices that are closed or lack the fleet upgrade clear the held flag without
            // charging. Ships without a route pay nothing. An unpaid fee only holds the ship in
            // port that day and builds no debt. Roll runs for assigned ships so their profit ring
            // clears day by day even without arrivals.
            OfficeState s = World.State?.office;
            List<BoatState> fleet = World.State?.playerFleet;
            if (s?.fleetHouse == null || fleet == null) { return; }
            for (int i = 0; i < fleet.Count && i < s.fleetHouse.Length; i++)
            {
                int house = s.fleetHouse[i];
                if (!Office.Live(house) || !Office.Has(house, OfficeUpgrade.Fleet)) { s.fleetHeld[i] = 0; continue; }
                if (Unassigned(i)) { s.fleetHeld[i] = 0; Roll(i, day); continue; }
                int coin = Office.Coin(house);
                int at = Office.TreasuryAt(s.treasury, Office.Region(house), coin);
                int take = FeeCoins(house, s.fleetKind[i]);
                // The fee comes from the treasury slot of the office's region and coin, and is
                // recorded as a negative fee entry.
                if (s.treasury[at] >= take) { s.treasury[at] -= take; s.fleetHeld[i] = 0; OfficeRecords.Add(house, RecordKind.Fees, coin, -take); }
                else { s.fleetHeld[i] = 1; }
                Roll(i, day);
            }
        }

        // Removing fleet ships for a done-with office (region -1 for every office).
        internal static void Bankruptcy(int region)
        {
            // Walks backwards so each RemoveAt shifts only slots already visited. Unlike Leave,
            // nothing is paid and no original is returned to storage.
            OfficeState s = World.State?.office;
            List<BoatState> fleet = World.State?.playerFleet;
            if (s?.fleetHouse == null || fleet == null) { return; }
            for (int i = fleet.Count - 1; i >= 0; i--)
                if (i < s.fleetHouse.Length && (region < 0 || Office.Region(s.fleetHouse[i]) == region)) { RemoveAt(i); }
        }
    }
}
