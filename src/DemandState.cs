using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
	/// <summary>One demand event: one port running short of one good that another port makes.</summary>
	[Serializable]
	public sealed class DemandEvent
	{
		public int id;
		public int demand;     // port that wants the good to be brought to it
		public int producer;   // where the good is made, and where captains look for it
		public int good;       // good index into the game's goods
		public int startDay;
		public float amount;
		/// <summary>
		/// Marked optional so saves written without this field still load; it then reads as 0.
		/// </summary>
		[OptionalField] public float added;
	}

	/// <summary>The world's demand state, persistent, inside the world state.</summary>
	[Serializable]
	public sealed class DemandState
	{
		public int nextId;                      // id source; +1 per new event
		public List<DemandEvent> events = new List<DemandEvent>();
		public List<int> pickedGoods = new List<int>();
		public List<int> pickedPorts = new List<int>();
		public List<int> heard = new List<int>();   // event ids already told in the tavern
	}

	/// <summary>Demand-driven commerce: at midnight ports short of a good get demand events;
	/// captains learn of them from reports, visits and tavern talk, and fetch or serve the
	/// good. An event ends once the port's supply is covered or its time runs out.</summary>
	internal static partial class Demand
	{
		internal static bool StudyOff;
		internal static Action<BoatState, int> OnDepart;

		/// <summary>
		/// Creates and stores an empty state on first read, so this never returns null. Active
		/// reads without creating one.
		/// </summary>
		internal static DemandState State =>
			World.State.demand ?? (World.State.demand = new DemandState());

		/// <summary>
		/// Empty when there is no world state or no demand state yet.
		/// </summary>
		internal static IEnumerable<DemandEvent> Active =>
			World.State?.demand?.events ?? Enumerable.Empty<DemandEvent>();

		// Managed ports that may hold a demand event and have a market.
		private static int[] Ports() =>
			MarketEntry.Supply.ManagedRows()
				.Select(r => r.Port).Where(p => Rules.DemandPort(p) && World.Market(p)).ToArray();

		// The goods a demand event can be about.
		private static int[] Goods() =>
			Enumerable.Range(1, Content.GoodCount - 1).Where(Rules.DemandGood).ToArray();

		/// <summary>Sweep at the midnight tick: drop events that lost their ports or markets,
		/// close covered ones, expire old ones, then create new ones up to five.</summary>
		internal static void Midnight(int day)
		{
			if (World.Ready == false || StudyOff) return;
			DemandState s = State;
			// Drops events whose ports left the supply sheet or lost their market, before anything
			// below reads those markets.
			s.events.RemoveAll(e =>
				!MarketEntry.Supply.Contains(e.demand) || !MarketEntry.Supply.Contains(e.producer) ||
				World.Market(e.demand) == null || World.Market(e.producer) == null);
			// Events whose port is already covered end first
			CheckAll();
			// Events past their time expire
			foreach (DemandEvent e in s.events.ToArray())
				if (Rules.DemandExpired(e.startDay, day)) End(e, "expired");
			// Tops the pool up to five and stops at the first failed Create. For example, 3 left
			// after the sweep means at most 2 new events.
			for (int n = s.events.Count; n < 5; n++) if (!Create(day)) break;
		}

		/// <summary>Starts one event: a managed port short of a good that another managed port
		/// makes, not picked before while others remain. Its supply drops to the demand target and
		/// the producer's rises to the producer target. False when nothing fits.</summary>
		private static bool Create(int day)
		{
			DemandState s = State;
			int[] ports = Ports();
			var options = new List<(int port, int good, int producer)>();
			for (int pass = 0; pass < 2 && options.Count == 0; pass++)
			{
				// Once every fitting pick has been used, the picked lists start over.
				if (pass == 1) { s.pickedGoods.Clear(); s.pickedPorts.Clear(); }
				foreach (int good in Goods())
				{
					if (s.pickedGoods.Contains(good) || s.events.Any(e => e.good == good)) continue;
					int[] producers = ports.Where(p => MarketEntry.Supply.TryGet(p, out SupplyRow r) && good < r.Production.Length && Rules.DemandProducer(r.Production[good])).ToArray();
					if (producers.Length == 0) continue;
					foreach (int port in ports)
					{
						if (s.pickedPorts.Contains(port) || !MarketEntry.Supply.TryGet(port, out SupplyRow row)) continue;
						float production = good < row.Production.Length ? row.Production[good] : 0f;
						if (Rules.DemandFits(production, World.Market(port).currentSupply[good], MarketEntry.Economy.Cap(port)))
							options.Add((port, good, producers[UnityEngine.Random.Range(0, producers.Length)]));
					}
				}
			}
			if (options.Count == 0) return false;
			var pick = options[UnityEngine.Random.Range(0, options.Count)];
			IslandMarket demand = World.Market(pick.port), producer = World.Market(pick.producer);
			float before = demand.currentSupply[pick.good];
			demand.currentSupply[pick.good] = Rules.DemandTarget(MarketEntry.Economy.Cap(pick.port));
			float made = producer.currentSupply[pick.good];
			producer.currentSupply[pick.good] = Rules.ProducerTarget(MarketEntry.Economy.Cap(pick.producer), made);
			var e = new DemandEvent { id = s.nextId++, demand = pick.port, producer = pick.producer, good = pick.good, startDay = day,
				amount = before - demand.currentSupply[pick.good], added = producer.currentSupply[pick.good] - made };
			s.events.Add(e);
			s.pickedGoods.Add(pick.good);
			s.pickedPorts.Add(pick.port);
			Plugin.Log?.LogInfo($"Demand event {e.id} created: good {e.good} at port {e.demand} (producer {e.producer}), day {day}.");
			return true;
		}

		internal static void CheckAll()
		{
			// Snapshot, because Check can call End, which removes from the list being walked.
			foreach (DemandEvent e in Active.ToArray()) Check(e.demand, e.good);
		}

		/// <summary>Stock of a good changed at this port — close out a matching event once the
		/// port's supply is covered. Called after every market sale and from the midnight sweep.</summary>
		internal static void Check(int port, int good)
		{
			DemandState s = World.State?.demand;
			// No demand state means no event was ever made, so there is nothing to close. This
			// path does not create the state.
			if (s == null) return;
			foreach (DemandEvent e in s.events.ToArray())
			{
				if (e.demand != port || e.good != good) continue;
				IslandMarket m = World.Market(port);
				// A destroyed or missing market fails the Unity object check and closes nothing.
				if (m && Rules.DemandComplete(m.currentSupply[good], MarketEntry.Economy.Cap(port)))
					End(e, "complete");
			}
		}

		private static void End(DemandEvent e, string how)
		{
			State.events.Remove(e);
			// Every boat forgets the id, so knownEvents holds only ids that were live.
			foreach (BoatState b in World.State.fleet) b.knownEvents?.Remove(e.id);
			Plugin.Log?.LogInfo($"Demand event {e.id} {how}: good {e.good} at port {e.demand} (producer {e.producer}), day {e.startDay}.");
		}

		/// <summary>A captain learns every event that one of their market reports shows: the
		/// demand port or the producer port read after the event began.</summary>
		internal static void LearnFromReports(BoatState b)
		{
			foreach (DemandEvent e in Active)
			{
				// A producer with no supply row counts as tier 0.
				int tier = MarketEntry.Supply.TryGet(e.producer, out SupplyRow r) ? r.Tier : 0;
				// Skips reports with no supply array, or one too short to index this good.
				if (b.reports.Any(rp => rp.supply != null && e.good < rp.supply.Length &&
					((rp.port == e.demand && Rules.DemandReported(rp.day, rp.supply[e.good], e.startDay, rp.cap)) ||
					 (rp.port == e.producer && Rules.ProducerReported(rp.day, rp.supply[e.good], e.startDay, rp.cap, tier)))))
				{
					// Creates the list on first need and keeps ids unique.
					if (!(b.knownEvents ?? (b.knownEvents = new List<int>())).Contains(e.id))
						b.knownEvents.Add(e.id);
				}
			}
		}

		/// <summary>A captain at a port learns every event whose demand or producer port it is.</summary>
		internal static void Learn(BoatState b, int port)
		{
			foreach (DemandEvent e in Active)
				if (e.demand == port || e.producer == port)
				{
					if (!(b.knownEvents ?? (b.knownEvents = new List<int>())).Contains(e.id))
						b.knownEvents.Add(e.id);
				}
		}

		/// <summary>The tavern's word for the day at this port: one event picked by region,
		/// distance and what was already heard. Null when there is nothing to tell.</summary>
		internal static DemandEvent News(int port)
		{
			Port here = Port.ports != null && port >= 0 && port < Port.ports.Length ? Port.ports[port] : null;
			if (here == null) return null;
			// Leaves out events whose demand port index is out of range or has no port. Each
			// candidate is (id, same region as here, distance).
			var candidates = Active.Where(e => e.demand >= 0 && e.demand < Port.ports.Length && Port.ports[e.demand])
				.Select(e => (e.id, Port.ports[e.demand].region == here.region,
					TraderEntry.Fleet.Distance(port, e.demand)))
				.ToList();
			// Already-heard ids are passed in, but not added here. GiveFood adds an id once the
			// news is told.
			int id = Rules.PickNews(candidates, State.heard);
			// An id that matches no active event yields null.
			return Active.FirstOrDefault(e => e.id == id);
		}

		/// <summary>Units of a good that other active boats already carry toward a port.</summary>
		internal static int InFlight(BoatState self, int port, int good) =>
			World.State.fleet.Where(o => o != self && o.destination == port && !TraderEntry.Fleet.LaidUp(o))
				.Sum(o => o.goods.Count(g => g == good));

		/// <summary>A cargo to fetch under a known event: picks the event with the greatest
		/// remaining need, less what other captains bound for its producer carry, where that
		/// is still worth a fetch. Returns null when no event qualifies.</summary>
		internal static DemandEvent Fetch(BoatState b, Func<DemandEvent, int, int, bool> canSail)
		{
			// Nothing known means nothing to fetch.
			if (b.knownEvents == null || b.knownEvents.Count == 0) return null;
			DemandEvent best = null;
			int bestNeed = 0;
			foreach (DemandEvent e in Active)
			{
				// Never fetches from the boat's own origin.
				if (!b.knownEvents.Contains(e.id) || e.producer == b.origin) continue;
				// Both legs must be sailable: origin to producer, then producer to demand port.
				if (!canSail(e, b.origin, e.producer) || !canSail(e, e.producer, e.demand)) continue;
				IslandMarket dm = World.Market(e.demand);
				if (dm == null) continue;
				// Need already counts goods other boats carry toward the demand port; InFlight
				// leaves this boat out.
				int need = Rules.DemandNeed(dm.currentSupply[e.good], InFlight(b, e.demand, e.good),
					MarketEntry.Economy.Cap(e.demand));
				// Units on other active boats bound for the producer that know this event count as
				// already covering it. Need 20 with bound 8 scores 12.
				int bound = World.State.fleet.Where(o => o != b && o.destination == e.producer &&
					o.knownEvents != null && o.knownEvents.Contains(e.id) && !TraderEntry.Fleet.LaidUp(o)).Sum(o => o.units);
				// Strictly greater, so a score must beat 0 and ties keep the first event.
				if (Rules.DemandFetch(need, bound) && need - bound > bestNeed)
				{
					bestNeed = need - bound;
					best = e;
				}
			}
			return best;
		}

		/// <summary>Extra cargo for a voyage: the known event whose good this origin has and whose
		/// demand port `route` accepts, with the greatest remaining need.</summary>
		internal static DemandEvent Serve(BoatState b, IslandMarket origin, Func<DemandEvent, bool> route, out int need)
		{
			need = 0;
			DemandEvent best = null;
			if (b.knownEvents == null || b.knownEvents.Count == 0) return null;
			foreach (DemandEvent e in Active)
			{
				// Skips events at the boat's own origin, goods the origin lacks, and demand ports
				// the route rejects.
				if (!b.knownEvents.Contains(e.id) || e.demand == b.origin || !origin.HasGood(e.good) || !route(e)) continue;
				IslandMarket dm = World.Market(e.demand);
				if (dm == null) continue;
				int n = Rules.DemandNeed(dm.currentSupply[e.good], InFlight(b, e.demand, e.good),
					MarketEntry.Economy.Cap(e.demand));
				// If no event has positive need, the result is null and need stays 0.
				if (n > need) { need = n; best = e; }
			}
			return best;
		}
	}

	/// <summary>Every market sale checks whether it covers a standing demand event.</summary>
	[HarmonyPatch(typeof(IslandMarket), "SellGood")]
	internal static class DemandSalePatch
	{
		private static void Postfix(IslandMarket __instance, int goodIndex)
		{
			// Ignores sales before the world is ready and while startup runs.
			if (World.Ready && Startup.Running == false) Demand.Check(__instance.GetPortIndex(), goodIndex);
		}
	}
}
