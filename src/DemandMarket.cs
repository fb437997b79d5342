/*
 * Keeps a small pool of demand events in saved DemandState, each pairing a port short of a good
 * with a producer port, and lets boats learn about and act on them. Midnight drops events whose
 * ports are no longer supplied or have no market. It then ends full or expired ones and calls
 * Create until there are MaxEvents or Create fails. Boats learn event ids from reports or from
 * visiting either port, and Fetch and Serve pick the known event with the most open units. A sale
 * patch rechecks completion after market sales.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    [Serializable]
    public sealed class DemandEvent
    {
        public int id;
        public int demand;
        public int producer;
        public int good;
        public int startDay;
        public float amount;
        /// <summary>
        /// OptionalField lets saves lacking this field still deserialize.
        /// </summary>
        [OptionalField] public float added;
    }

    [Serializable]
    public sealed class DemandState
    {
        public int nextId;
        public List<DemandEvent> events = new List<DemandEvent>();
        public List<int> pickedGoods = new List<int>();
        public List<int> pickedPorts = new List<int>();
        /// <summary>
        /// Ids of events already told by a tavern character; passed to Rules.PickNews.
        /// </summary>
        public List<int> heard = new List<int>();
    }

    sealed class SupplyRow
    {
        public int Port;
        public int Tier;
        public int Region;
        public float[] Production;
    }

    static partial class Demand
    {
    internal const int MaxEvents = 5;
    internal static bool StudyOff;
    internal static Action<BoatState, int> OnDepart;

    /// <summary>
    /// State creates the saved object on first use. Active returns an empty sequence without
    /// creating anything.
    /// </summary>
    internal static DemandState State { get { return World.State.demand ?? (World.State.demand = new DemandState()); } }
    internal static IEnumerable<DemandEvent> Active { get { return World.State?.demand?.events ?? Enumerable.Empty<DemandEvent>(); } }

    static int[] Ports() { return Supply.ManagedRows().Select(r => r.Port).Where(p => Rules.DemandPort(p) && World.Market(p)).ToArray(); }
    /// <summary>
    /// Candidate goods are indices 1 to 64 that pass Rules.DemandGood.
    /// </summary>
    static int[] Goods() { return Enumerable.Range(1, 64).Where(Rules.DemandGood).ToArray(); }

    internal static void Midnight(int day)
    {
        if (!World.Ready || StudyOff) return;
        var s = State;
        // Events go first if either port has left Supply or lacks a market.
        s.events.RemoveAll(e => !Supply.Contains(e.demand) || !Supply.Contains(e.producer)
                             || !World.Market(e.demand) || !World.Market(e.producer));
        CheckAll();
        // Iterates a copy because End removes from the list.
        foreach (var e in s.events.ToArray())
            if (Rules.DemandExpired(e.startDay, day)) End(e, "expired");
        // Refills the pool. With 3 events, Create runs at most twice, stopping at the first false.
        for (int n = s.events.Count; n < MaxEvents; n++) if (!Create(day)) break;
    }

    // a market that has filled up for the good ends its demand event
    internal static void CheckAll() { foreach (var e in Active.ToArray()) Check(e.demand, e.good); }

    internal static void Check(int port, int good)
    {
        // Reads the state without creating it, so a check before any event exists does nothing.
        var s = World.State?.demand; if (s == null) return;
        foreach (var e in s.events.ToArray()) if (e.demand == port && e.good == good)
        {
            var m = World.Market(port);
            // Each matching event ends once Rules.DemandComplete judges current supply against the
            // port's cap.
            if (m && Rules.DemandComplete(m.currentSupply[good], Economy.Cap(port))) End(e, "complete");
        }
    }

    static void End(DemandEvent e, string how)
    {
        State.events.Remove(e);
        // Every boat forgets the ended id as well.
        foreach (var b in World.State.fleet) b.knownEvents?.Remove(e.id);
        Plugin.Log?.LogInfo("Demand event " + e.id + " " + how + ": good " + e.good + " at port " + e.demand
            + " (producer " + e.producer + "), day " + e.startDay + ".");
    }

    internal static void LearnFromReports(BoatState b)
    {
        foreach (var e in Active)
        {
            // Producer tier is read from Supply, or 0 when the producer is not found.
            var ld = Supply.TryGet(e.producer, out var pr) ? pr.Tier : 0;
            // A boat learns an event when any report shows, per Rules, the demand port lacking or
            // the producer port stocked since startDay. The good index must fit the report's
            // supply array.
            if (b.reports.Any(r => r.supply != null && e.good < r.supply.Length && (
                    (r.port == e.demand && Rules.DemandReported(r.day, r.supply[e.good], e.startDay, r.cap))
                 || (r.port == e.producer && Rules.ProducerReported(r.day, r.supply[e.good], e.startDay, r.cap, ld)))))
            {
                var known = b.knownEvents ?? (b.knownEvents = new List<int>());
                if (!known.Contains(e.id)) known.Add(e.id);
            }
        }
    }

    /// <summary>
    /// Visiting either end of an event teaches it.
    /// </summary>
    internal static void Learn(BoatState b, int port)
    {
        foreach (var e in Active)
            if (e.demand == port || e.producer == port)
            {
                var known = b.knownEvents ?? (b.knownEvents = new List<int>());
                if (!known.Contains(e.id)) known.Add(e.id);
            }
    }

    // Null when there is nothing for the crew to know.
    internal static DemandEvent News(int port)
    {
        var home = Port.ports != null && port >= 0 && port < Port.ports.Length ? Port.ports[port] : null;
        if (!home) return null;
        // Events whose demand port index is out of range or empty are skipped. Each remaining
        // event is given a same-region flag and its fleet distance from the asking port.
        var rows = Active
            .Where(e => e.demand >= 0 && e.demand < Port.ports.Length && Port.ports[e.demand])
            .Select(e => (e.id, same: Port.ports[e.demand].region == home.region,
                          dist:  Fleet.Distance(port, e.demand))).ToList();
        int id = Rules.PickNews(rows, State.heard);
        // Returns null if PickNews yields an id with no active event.
        return Active.FirstOrDefault(e => e.id == id);
    }

    /// <summary>
    /// Counts cargo entries equal to the good across all other boats bound for the port, one unit
    /// per entry.
    /// </summary>
    internal static int InFlight(BoatState self, int port, int good) =>
        World.State.fleet.Where(o => o != self && o.destination == port).Sum(o => o.goods.Count(g => g == good));

    /// <summary>
    /// Picks an event to collect from its producer. It must be known, have a producer other than
    /// the boat's origin, and have both legs sailable. Its open need, minus units of rivals bound
    /// for the producer who know it, must beat the best so far: open 10 with rivals 4 gives 6.
    /// </summary>
    internal static DemandEvent Fetch(BoatState b, Func<int, int, bool> canSail)
    {
        if (b.knownEvents == null || b.knownEvents.Count == 0) return null;
        DemandEvent best = null; int units = 0;
        foreach (var e in Active)
        {
            if (!b.knownEvents.Contains(e.id) || e.producer == b.origin) continue;
            if (!canSail(b.origin, e.producer) || !canSail(e.producer, e.demand)) continue;
            var m = World.Market(e.demand); if (!m) continue;
            int open = Rules.DemandNeed(m.currentSupply[e.good], InFlight(b, e.demand, e.good), Economy.Cap(e.demand));
            int rivals = World.State.fleet.Where(o => o != b && o.destination == e.producer
                && o.knownEvents != null && o.knownEvents.Contains(e.id)).Sum(o => o.units);
            if (Rules.DemandFetch(open, rivals) && open - rivals > units) { units = open - rivals; best = e; }
        }
        return best;
    }

    /// <summary>
    /// For a boat at origin, picks the known event whose good the origin market has and whose
    /// reachable demand port has the largest open need. need stays 0 and the result null when
    /// nothing qualifies.
    /// </summary>
    internal static DemandEvent Serve(BoatState b, IslandMarket origin, Func<int, bool> route, out int need)
    {
        need = 0; DemandEvent best = null;
        if (b.knownEvents == null || b.knownEvents.Count == 0) return null;
        foreach (var e in Active)
        {
            if (!b.knownEvents.Contains(e.id) || e.demand == b.origin || !origin.HasGood(e.good) || !route(e.demand)) continue;
            var m = World.Market(e.demand); if (!m) continue;
            int open = Rules.DemandNeed(m.currentSupply[e.good], InFlight(b, e.demand, e.good), Economy.Cap(e.demand));
            if (open > need) { need = open; best = e; }
        }
        return best;
    }
    }

    [HarmonyPatch(typeof(IslandMarket), "SellGood")]
    static class DemandSalePatch
    {
        static void Postfix(IslandMarket __instance, int goodIndex)
        {
            // Skipped while Startup is running.
            if (World.Ready && !Startup.Running) Demand.Check(__instance.GetPortIndex(), goodIndex);
        }
    }
}
