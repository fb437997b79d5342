using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The NPC trader fleet that World.State keeps: the price reports its traders carry, the
    /// distances they sail, what the harbour and the tavern know of them, and the fleet kept in
    /// step with fleet.csv's rows and with the ports that are live.
    /// </summary>
    internal static class Fleet
    {
        /// <summary>
        /// Seconds of real time after a reset or a load in which ports that have left the networks
        /// stay in them: a mod can register its port a moment after the save is read.
        /// </summary>
        internal const float RegistrationGrace = 10f;
        static float graceUntil;

        /// <summary>
        /// The rounded amount of the drink being handed over while the rumour seller's button is
        /// clicked; -1 at any other time.
        /// </summary>
        internal static int RumorDrink = -1;

        // ---- price reports -----------------------------------------------------

        /// <summary>
        /// The list's report of the port, or null. A list holds at most one report a port.
        /// </summary>
        internal static ReportState Report(List<ReportState> reports, int port)
        {
            return reports.FirstOrDefault(r => r != null && r.port == port);
        }

        /// <summary>
        /// Files the report in the list in place of the one it holds for the same port, unless that
        /// one is from a later day; a port without one gets it added. The report object itself is
        /// kept, so lists may share it.
        /// </summary>
        internal static void PutReport(List<ReportState> reports, ReportState report)
        {
            int at = reports.FindIndex(r => r != null && r.port == report.port);
            if (at < 0) reports.Add(report);
            else if (reports[at].day <= report.day) reports[at] = report;
        }

        // ---- distances ---------------------------------------------------------

        /// <summary>
        /// The straight distance between two ports on the water plane, in metres of the vanilla
        /// map: a stretched map's distances are divided by MapStretch.Current, so the traders' trips
        /// keep their length. A port that is not in the scene is out of reach (infinity).
        /// </summary>
        internal static double Distance(int a, int b)
        {
            if (a == b) return 0;
            var ports = Port.ports;
            if (ports == null || a < 0 || b < 0 || a >= ports.Length || b >= ports.Length || !ports[a] || !ports[b])
                return double.PositiveInfinity;
            Vector3 p = ports[a].transform.position, q = ports[b].transform.position;
            double dx = p.x - q.x, dz = p.z - q.z;
            return Math.Sqrt(dx * dx + dz * dz) / MapStretch.Current;
        }

        // ---- the fleet ---------------------------------------------------------

        /// <summary>
        /// A trader whose group is laid up (its pack is not live, or a hull of it comes from a mod
        /// that is not loaded) neither sails nor is counted.
        /// </summary>
        internal static bool LaidUp(BoatState b)
        {
            return b != null && FleetDefinitions.LaidUp(b.group);
        }

        /// <summary>
        /// Takes the traders of groups whose pack is absent (its mod not loaded) out of the state's
        /// fleet and returns them; a null state gives an empty list.
        /// </summary>
        internal static List<BoatState> DropAbsent(SaveState s)
        {
            var removed = new List<BoatState>();
            if (s?.fleet == null) return removed;
            foreach (BoatState b in s.fleet)
                if (b != null && FleetDefinitions.Absent(b.group)) removed.Add(b);
            s.fleet.RemoveAll(b => b != null && FleetDefinitions.Absent(b.group));
            return removed;
        }

        /// <summary>
        /// Adds traders to the end of the state's fleet until every present fleet.csv row has its
        /// count, and returns how many were added. A new trader waits at its row's start port, on
        /// its row's network, with the row's cargo, speed and wait. A row whose network is empty
        /// gets none, which Validate then refuses. A null state gives 0.
        /// </summary>
        internal static int TopUp(SaveState s)
        {
            if (s?.fleet == null) return 0;
            int added = 0;
            int next = s.fleet.Where(b => b != null).Select(b => b.id).DefaultIfEmpty(0).Max() + 1;
            foreach (FleetDefinition d in FleetDefinitions.Current.Where(FleetDefinitions.Present))
            {
                // Counted once, before adding: a new trader's network may match another row of
                // its group, and a recount could then never reach the row's count.
                int have = s.fleet.Count(b => b != null && d.Matches(b));
                for (int index = have; index < d.Count; index++)
                {
                    int[] network = d.NewNetwork();
                    if (network.Length == 0)
                    {
                        Plugin.Log?.LogWarning("Trader fleet: no port for group " + d.Group + " of " + d.Home + " to sail between; none added.");
                        break;
                    }
                    var b = new BoatState { id = next++, group = d.Group, home = d.Home, network = network, destination = -1 };
                    b.origin = d.Origin(index, network);
                    d.Apply(b);
                    b.remaining = b.wait;
                    s.fleet.Add(b);
                    added++;
                }
            }
            return added;
        }

        /// <summary>
        /// Starts the registration grace; the lifecycle calls it on every reset and load.
        /// </summary>
        internal static void BeginRegistrationGrace()
        {
            graceUntil = Time.realtimeSinceStartup + RegistrationGrace;
        }

        /// <summary>
        /// Brings each trader's network in step with its row's network, which follows the live
        /// ports (a pack's ports, the Bottleneck port). Ports that joined are taken in at once.
        /// Ports that left are taken out only when the change is a registration (registered: the
        /// port or pack came or went for good) or the grace is over; otherwise a port that has not
        /// registered yet after a load keeps its traders. A registration also ends the grace. A
        /// network never becomes empty, and a trader at sea finishes its trip.
        /// </summary>
        internal static void ReconcileNetworks(bool registered = true)
        {
            if (registered) graceUntil = 0;
            bool drop = Time.realtimeSinceStartup >= graceUntil;
            int changed = 0;
            foreach (BoatState b in World.State.fleet)
            {
                FleetDefinition d = FleetDefinitions.Current.FirstOrDefault(x => x.Matches(b));
                if (d == null) continue;
                int[] wanted = d.NewNetwork();
                int[] next = drop ? wanted : (b.network ?? Array.Empty<int>()).Union(wanted).OrderBy(p => p).ToArray();
                if (next.Length == 0 || b.network != null && next.SequenceEqual(b.network)) continue;
                b.network = next;
                changed++;
            }
            if (changed > 0) Plugin.Log?.LogInfo("Trader fleet: the ports of " + changed + " traders' networks changed with the live ports.");
        }

        // ---- the traffic -------------------------------------------------------

        // The state and the calendar hour Advance last saw; a state seen for the first time
        // counts as advanced to now, so a load never replays the hours before it.
        static SaveState tracked;
        static double lastHour;

        /// <summary>
        /// Once a frame from World.Tick: moves the traders on by the game time that passed. Time
        /// counts in traffic units of 0.008 game hours (a fleet.csv wait of 2 hours is 250 of
        /// them), which a drawn trader walks as seconds at its speed. A trader in port (no
        /// destination) counts its wait down in remaining, then buys a cargo and sails; at sea it
        /// counts its trip down, and at its destination it sells the cargo, trades price reports
        /// with the port and waits again. A drawn trader (VisibleTraders.Clocked) counts for
        /// itself. Laid-up traders and the office's held ships stand still; at most
        /// SimulationClock.FleetEventBudget departures and arrivals run a frame, the rest on the
        /// next.
        /// </summary>
        internal static void Advance()
        {
            SaveState s = World.State;
            double hour = World.CalendarHour;
            if (!ReferenceEquals(tracked, s)) { tracked = s; lastHour = hour; return; }
            double dt = (hour - lastHour) / 0.008;
            lastHour = hour;
            if (!World.Running || !(dt > 0)) return;
            s.trafficTime += dt;
            VisibleTraders.TrafficDt += dt;
            int events = 0;
            foreach (BoatState b in s.fleet.ToList())
                if (b != null && !LaidUp(b)) Step(b, dt, ref events);
            if (s.playerFleet != null)
                foreach (BoatState b in s.playerFleet.ToList())
                    if (b != null && !OfficeEntry.OfficeFleet.Held(b)) Step(b, dt, ref events);
        }

        // One trader's share of the frame: its countdown, then the departures and arrivals it
        // has come to, the time left over carried into the next wait or trip.
        static void Step(BoatState b, double dt, ref int events)
        {
            if (!VisibleTraders.Clocked(b, dt)) b.remaining -= dt;
            while (b.remaining <= 0 && events < SimulationClock.FleetEventBudget)
            {
                events++;
                double over = -b.remaining;
                if (b.destination >= 0) Arrive(b);
                // A trader with nowhere to go waits in port once more.
                else if (!Depart(b)) { b.remaining = b.wait; return; }
                b.remaining -= over;
            }
        }

        // A trip the route rules allow from one port of the trader's network to another, for an
        // event when one is given; a port out of the scene is out of reach.
        static bool Sails(BoatState b, int from, int to, DemandEvent e = null)
        {
            double distance = Distance(from, to);
            return Array.IndexOf(b.network, to) >= 0 && !double.IsInfinity(distance)
                && Rules.ValidRoute(b.group, from, to, b.home, Region(from), Region(to), distance, e != null, e != null ? Region(e.demand) : -1);
        }

        static int Region(int port)
        {
            return MarketEntry.Supply.TryGet(port, out SupplyRow row) ? row.Region : -1;
        }

        /// <summary>
        /// Picks the trip and the cargo and sails: a known demand event the port has the good of
        /// is served (its need, up to the hold), else one whose producer is in reach is fetched
        /// from, else any port the routes allow. The rest of the hold takes the good that the
        /// trader's report of the destination pays most over the price here. The port's last
        /// departure is recorded. False when no trip is allowed. A trader lying at a port that has
        /// left its network and the scene goes on from its home port (a hub trader's), else from a
        /// port of its network.
        /// </summary>
        static bool Depart(BoatState b)
        {
            if (Array.IndexOf(b.network, b.origin) < 0 && !World.Market(b.origin))
                b.origin = FleetDefinitions.Kind(b.group)?.HubTrips == true && Array.IndexOf(b.network, b.home) >= 0
                    ? b.home : b.network[UnityEngine.Random.Range(0, b.network.Length)];
            int from = b.origin;
            IslandMarket here = World.Market(from);
            int need = 0;
            DemandEvent serve = here ? DemandEntry.Demand.Serve(b, here, e => Sails(b, from, e.demand, e), out need) : null;
            DemandEvent fetch = serve == null ? DemandEntry.Demand.Fetch(b, (e, x, y) => Sails(b, x, y, e)) : null;
            int to = serve != null ? serve.demand : fetch != null ? fetch.producer : -1;
            if (to < 0)
            {
                int[] ports = b.network.Where(p => Sails(b, from, p)).ToArray();
                if (ports.Length == 0) return false;
                to = ports[UnityEngine.Random.Range(0, ports.Length)];
            }
            var cargo = new List<int>();
            if (here)
            {
                if (serve != null) Buy(b, here, serve.good, Math.Min(need, b.units), cargo);
                ReportState own = Report(World.MarketData(from).reports, from), there = Report(b.reports, to);
                int best = 0, margin = 0;
                for (int g = 1; own != null && there != null && g < Content.GoodCount; g++)
                    if (there.sell[g] - own.buy[g] > margin && Rules.TradedGood(g) && here.HasGood(g)) { best = g; margin = there.sell[g] - own.buy[g]; }
                if (best > 0) Buy(b, here, best, b.units - cargo.Count, cargo);
                if (cargo.Count > 0) MarketEntry.Economy.Refresh(here);
                foreach (ReportState r in World.MarketData(from).reports) PutReport(b.reports, r);
            }
            b.goods = cargo.ToArray();
            b.destination = to;
            b.trip = Distance(from, to) / b.speed;
            b.remaining = b.trip;
            VisibleTraders.OnDepart(b, World.State.trafficTime);
            if (Content.Saved(from))
                World.MarketData(from).lastDeparture = new DepartureState
                {
                    boat = b.id, origin = from, destination = to, group = b.group, departure = World.State.trafficTime,
                    arrival = World.State.trafficTime + b.trip, calendarHour = World.CalendarHour, goods = (int[])b.goods.Clone()
                };
            DemandEntry.Demand.OnDepart?.Invoke(b, from);
            return true;
        }

        // Buys up to count units of a good while the market has it, at the NPC price, and books
        // the coins against the market's currency (and the office ship's trip). Only a traded
        // good goes aboard: the save refuses a trader carrying any other.
        static void Buy(BoatState b, IslandMarket m, int good, int count, List<int> cargo)
        {
            int currency = MarketEntry.Fx.Currency(m);
            for (int n = 0; n < count && cargo.Count < b.units && Rules.TradedGood(good) && m.HasGood(good); n++)
            {
                double coins = MarketEntry.Fx.NpcQuote(m, good, true);
                m.PurchaseGood(good);
                MarketEntry.Fx.Record(currency, coins, true, TradeSource.Npc);
                OfficeEntry.OfficeFleet.Trade(b, currency, coins, true);
                cargo.Add(good);
            }
        }

        /// <summary>
        /// In at the destination: the cargo is sold to its market (a sale checks the demand events
        /// there), the office ship's trip is settled, and the trader lies in port for its wait. It
        /// hands the reports it carries to the port, and to the port's trade book where its book
        /// is unlocked, takes the port's reports, and learns the demand events of the port and
        /// of its reports.
        /// </summary>
        static void Arrive(BoatState b)
        {
            int port = b.destination;
            IslandMarket m = World.Market(port);
            int currency = MarketEntry.Fx.Currency(m);
            if (m)
            {
                foreach (int g in b.goods)
                {
                    double coins = MarketEntry.Fx.NpcQuote(m, g, false);
                    m.SellGood(g);
                    MarketEntry.Fx.Record(currency, coins, false, TradeSource.Npc);
                    OfficeEntry.OfficeFleet.Trade(b, currency, coins, false, g);
                }
                if (b.goods.Length > 0) MarketEntry.Economy.Refresh(m);
            }
            OfficeEntry.OfficeFleet.Arrived(b, currency);
            b.goods = new int[0];
            b.origin = port;
            b.destination = -1;
            b.remaining = b.wait;
            List<ReportState> reports = World.MarketData(port).reports;
            var carried = b.reports.Where(r => r != null && r.port != port).ToList();
            foreach (ReportState r in carried) PutReport(reports, r);
            if (m && carried.Count > 0 && Rules.BookUnlocked(b.group, b.home, Enumerable.Range(0, Content.RegionCount).Select(MarketEntry.Reputations.Level).ToArray()))
            {
                var known = new PriceReport[carried.Max(r => r.port) + 1];
                foreach (ReportState r in carried)
                    known[r.port] = new PriceReport { day = r.day, approved = r.approved, buyPrices = (int[])r.buy.Clone(), sellPrices = (int[])r.sell.Clone() };
                m.ReceivePriceReports(known);
            }
            foreach (ReportState r in reports) PutReport(b.reports, r);
            DemandEntry.Demand.Learn(b, port);
            DemandEntry.Demand.LearnFromReports(b);
        }

        // ---- what the harbour knows ------------------------------------------

        /// <summary>
        /// The clerk's word on the traders: those that have sailed from the port and are still at
        /// sea, and those bound for it. Each is null when there are none; laid-up traders are
        /// left out.
        /// </summary>
        internal static void ClerkShips(int port, out string left, out string expected)
        {
            left = expected = null;
            var active = World.State.fleet.Where(b => b != null && !LaidUp(b)).ToList();
            var away = active.Where(b => b.origin == port && b.destination >= 0 && b.destination != port).ToList();
            var coming = active.Where(b => b.destination == port).ToList();
            if (away.Count > 0)
                left = Traders(away.Count, true) + " from here " + (away.Count == 1 ? "is" : "are") + " at sea, Boss, bound for "
                    + Names(away.Select(b => b.destination)) + ".";
            if (coming.Count > 0)
            {
                // remaining counts in steps of 0.008 hours.
                double hours = coming.Min(b => b.remaining) * 0.008;
                expected = Traders(coming.Count, true) + (coming.Count == 1 ? " is" : " are") + " expected in port, out of " + Names(coming.Select(b => b.origin))
                    + "; the first " + Hours(hours) + ".";
            }
        }

        // ---- the tavern ------------------------------------------------------

        /// <summary>
        /// The rumour seller's talk of the traders. The port's last departure is known at the
        /// rules' odds; the drink in hand (RumorDrink) adds the boat's type and her load. The
        /// game's level is not used: the drink chooses the detail. Without a known departure, the
        /// talk is of the traders in port and bound for it.
        /// </summary>
        internal static string Rumor(int port, int level)
        {
            DepartureState d = Content.Saved(port) ? World.MarketData(port).lastDeparture : null;
            if (d == null || !Rules.KnowsLastDeparture(UnityEngine.Random.value))
            {
                var active = World.State.fleet.Where(b => b != null && !LaidUp(b)).ToList();
                int lying = active.Count(b => b.origin == port && b.destination < 0);
                int coming = active.Count(b => b.destination == port);
                if (lying == 0 && coming == 0) return "Trade is slow. No trader lies here, and I hear of none bound this way.";
                return "I hear of " + Traders(coming, false) + " bound this way, and " + Traders(lying, false) + " in port.";
            }
            string text = "The last trader out of here sailed for " + Name(d.destination) + " " + Ago(World.CalendarHour - d.calendarHour) + ".";
            BoatState boat = World.State.fleet.FirstOrDefault(b => b != null && b.id == d.boat);
            if (boat != null && Rules.RumorBoatType(RumorDrink))
            {
                string type = Content.Hull(VisibleTraders.HullOf(boat))?.Name;
                if (!string.IsNullOrEmpty(type)) text += " She was a " + type + ".";
            }
            if (Rules.RumorLoadSize(RumorDrink))
            {
                int load = d.goods?.Length ?? 0;
                text += load == 0 ? " She sailed empty."
                    : " She carried " + load.ToString(CultureInfo.InvariantCulture) + (boat != null ? " of her " + boat.units.ToString(CultureInfo.InvariantCulture) : "")
                      + ((boat != null ? boat.units : load) == 1 ? " crate." : " crates.");
            }
            return text;
        }

        // ---- text --------------------------------------------------------------

        // "no trader", "one trader" or "3 traders", capitalised to open a sentence.
        static string Traders(int n, bool opening)
        {
            string text = n == 0 ? "no trader" : n == 1 ? "one trader" : n.ToString(CultureInfo.InvariantCulture) + " traders";
            return opening ? char.ToUpperInvariant(text[0]) + text.Substring(1) : text;
        }

        static string Name(int port)
        {
            var ports = Port.ports;
            return ports != null && port >= 0 && port < ports.Length && ports[port] ? ports[port].GetPortName() : "port " + port.ToString(CultureInfo.InvariantCulture);
        }

        // The distinct ports in the order met, as "A", "A and B" or "A, B and C".
        static string Names(IEnumerable<int> ports)
        {
            var names = ports.Distinct().Select(Name).ToList();
            return names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        static string Hours(double hours)
        {
            if (hours < 1) return "within the hour";
            int h = (int)Math.Round(hours);
            return h < 48 ? "in about " + h.ToString(CultureInfo.InvariantCulture) + " hours"
                : "in about " + Math.Round(hours / 24).ToString(CultureInfo.InvariantCulture) + " days";
        }

        static string Ago(double hours)
        {
            if (!(hours >= 1)) return "within the hour";
            int h = (int)Math.Round(hours);
            return h < 48 ? h.ToString(CultureInfo.InvariantCulture) + (h == 1 ? " hour ago" : " hours ago")
                : Math.Round(hours / 24).ToString(CultureInfo.InvariantCulture) + " days ago";
        }
    }
}
