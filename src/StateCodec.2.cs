/*
 * Converts the economic save record to and from its two slot forms. One is base64 of a
 * BinaryFormatter graph behind BinaryPrefix, whose type names are limited by TypeBinder. The other
 * is DataContract JSON, in which price reports are stored once in a table and referenced by index.
 * Both read paths end in Finish, which fills absent collections, tops up the fleet, validates the
 * record, joins duplicate reports in pre-table records and stamps version 7. Both write paths
 * refuse any record not already at version 7.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul {

/// <summary>The save's two encodings: JSON text and the binary one.</summary>
static class StateCodec
{
	/// <summary>Marks an economic save in the binary form; a save without it is read as JSON.</summary>
	internal const string BinaryPrefix = "EOB7:";

	/// <summary>
	/// A new serializer is built for each call. The item limit is raised to int.MaxValue so a large
	/// record is not refused by the serializer's default item quota.
	/// </summary>
	private static DataContractJsonSerializer Serializer() =>
		new DataContractJsonSerializer(typeof(SaveState),
			new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = int.MaxValue });

	// The binary encoding's formatter: every type name in the file is checked against the save's own type graph.
	private static BinaryFormatter Formatter() => new BinaryFormatter {
		Binder = StateCodec.TypeBinder.Instance
	};

	// The size of the last record written: the buffer's next guess.
	private static int lastEncoded = 1024 * 1024;

	/// <summary>
	/// The stream starts at the previous record's size plus an eighth, so a record close to the
	/// last one is written without the stream regrowing. For example, after an 800,000 byte record
	/// the next one starts with 900,000 bytes of room.
	/// </summary>
	internal static string Encode(SaveState state)
	{
		if (state == null || state.version != 7)
			throw new InvalidDataException("Economic state of version " + state?.version +
				" is not migrated to " + 7);
		using (MemoryStream stream = new MemoryStream(lastEncoded + lastEncoded / 8))
		{
			Formatter().Serialize(stream, state);
			// The floor of 1024 keeps the next guess from collapsing after a very small record.
			lastEncoded = Math.Max(1024, (int)stream.Length);
			// The buffer itself, not a copy of it: the save's bytes would otherwise exist twice.
			return BinaryPrefix + Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
		}
	}

	/// <summary>An economic save's record, from either encoding, anything else being corruption.</summary>
	internal static SaveState Decode(string slot)
	{
		// A null slot, or one without the prefix, is taken as JSON. Only the prefixed form goes
		// through the binder-checked formatter. A deserialized root that is not a SaveState fails
		// at once.
		if (slot == null || !slot.StartsWith(BinaryPrefix, StringComparison.Ordinal))
			return Read(slot);
		SaveState result;
		using (MemoryStream buffer = new MemoryStream(Convert.FromBase64String(slot.Substring(BinaryPrefix.Length))))
			result = Formatter().Deserialize(buffer) as SaveState
				?? throw new InvalidDataException("Economic save's binary data holds no economic state");
		// The binary form was only ever written in the current state version: an older one is corruption.
		if (result.version < 7)
			throw new InvalidDataException("Economic binary save of state version " + result.version);
		// A binary record newer than 7 passes the check above, but Validate inside Finish accepts
		// only versions 4 to 7. A binary slot therefore loads only at exactly version 7.
		return Finish(result);
	}

	/// <summary>An economic save's record as JSON text, whichever encoding the slot holds.</summary>
	internal static string SlotJson(string slot) =>
		slot == null || !slot.StartsWith(BinaryPrefix, StringComparison.Ordinal) ? slot : Write(Decode(slot));
	internal static string Write(SaveState state)
	{
		// The serializer gets a tabled copy rather than this record, so the record passed in keeps
		// its report lists.
		if (state == null || state.version != 7)
			throw new InvalidDataException("Economic state of version " + state?.version +
				" is not migrated to " + 7);
		using (MemoryStream stream = new MemoryStream())
		{
			Serializer().WriteObject(stream, Tabled(state));
			// ToArray holds only the bytes written, and they are decoded as UTF-8 text.
			return Encoding.UTF8.GetString(stream.ToArray());
		}
	}

	// The price reports are written once each into a table, and the markets and boats hold their numbers
	// in it: the JSON serializer shares no references.
	private static SaveState Tabled(SaveState state)
	{
		// A report's position in the table is its number. The numbers map finds a report already
		// placed, so it is written only once. For example, a market with [r1, r2] and a boat with
		// [r2] give table [r1, r2], market ids [0, 1] and boat ids [1].
		List<ReportState> table = new List<ReportState>();
		Dictionary<ReportState, int> numbers = new Dictionary<ReportState, int>();
		int[] Ids(List<ReportState> reports)
		{
			// A null list stays null, but a null entry aborts the write.
			if (reports == null) return null;
			int[] result = new int[reports.Count];
			for (int i = 0; i < result.Length; i++)
			{
				ReportState r = reports[i] ?? throw new InvalidDataException("Economic state holds an empty price report");
				if (!numbers.TryGetValue(r, out int id)) { id = table.Count; numbers.Add(r, id); table.Add(r); }
				result[i] = id;
			}
			return result;
		}
		// Ids are read from each original's lists and written, along with the nulled lists, onto
		// what Copy returns. A null market or boat keeps its null place.
		List<MarketState> markets = state.markets?.Select(m =>
		{
			if (m == null) return null; MarketState copy = m.Copy();
			copy.reportIds = Ids(m.reports); copy.incomingIds = Ids(m.incoming); copy.reports = copy.incoming = null; return copy;
		}).ToList();
		List<BoatState> fleet = state.fleet?.Select(b =>
		{
			if (b == null) return null; BoatState copy = b.Copy(); copy.reportIds = Ids(b.reports); copy.reports = null; return copy;
		}).ToList();
		// The root is handled the same way and carries the collected table in reportTable.
		SaveState tabled = state.Copy(); tabled.reportTable = table; tabled.markets = markets; tabled.fleet = fleet;
		return tabled;
	}

	private static void Untable(SaveState s)
	{
		// This reverses Tabled in place. Each id list becomes the table entries it names, then the
		// ids and the table are cleared. Entries named from several lists end up as one shared
		// instance.
		List<ReportState> table = s.reportTable;
		List<ReportState> Reports(int[] ids)
		{
			if (ids == null) return null;
			List<ReportState> result = new List<ReportState>(ids.Length);
			foreach (int i in ids)
			{
				// An id outside the table, such as 5 in a table of 5, aborts the read.
				if (i < 0 || i >= table.Count)
					throw new InvalidDataException("Economic save's price report " + i + " is outside its table of " + table.Count);
				result.Add(table[i]);
			}
			return result;
		}
		// Every table entry passes Report before any list is rebuilt. A record with no table fails
		// even if no list names a report.
		if (table == null || !table.All(Report)) throw new InvalidDataException("Economic save's price report table is missing or damaged");
		if (s.markets != null) foreach (MarketState m in s.markets) if (m != null)
		{
			m.reports = Reports(m.reportIds); m.incoming = Reports(m.incomingIds); m.reportIds = m.incomingIds = null;
		}
		if (s.fleet != null) foreach (BoatState b in s.fleet) if (b != null) { b.reports = Reports(b.reportIds); b.reportIds = null; }
		s.reportTable = null;
	}
	private static void Share(SaveState s)
	{
		// Records older than version 6 repeat each report in full. Reports with equal contents
		// under SameReport are replaced by the first instance seen, so the record gains the
		// sharing that later versions keep. For example, 30 reports with 12 distinct contents log
		// as joined into 12.
		Dictionary<ReportState, ReportState> shared = new Dictionary<ReportState, ReportState>(SameReport.Instance);
		int total = 0;
		void Join(List<ReportState> reports)
		{
			if (reports == null) return;
			for (int i = 0; i < reports.Count; i++)
			{
				if (shared.TryGetValue(reports[i], out ReportState r)) reports[i] = r; else shared.Add(reports[i], reports[i]);
				total++;
			}
		}
		// This relies on Validate having run, which guarantees that markets, fleet and every list
		// entry are non-null.
		foreach (MarketState m in s.markets) { Join(m.reports); Join(m.incoming); }
		foreach (BoatState b in s.fleet) Join(b.reports);
		Plugin.Log?.LogInfo("Economic save of state version " + s.version + ": its " + total +
			" price reports joined into " + shared.Count + " shared ones (written as version " + 7 + " from the next save).");
	}

	internal static SaveState Read(string json)
	{
		SaveState result;
		using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
			result = (SaveState)Serializer().ReadObject(stream);
		// Version 6 and later records name their price reports through a table.
		if (result != null && result.version >= 6)
			Untable(result);
		// Both read paths meet here, so JSON and binary records pass the same checks.
		return Finish(result);
	}

	// Fills the collections older records lacked, adds missing traders, checks the record and refreshes
	// each boat's speed and wait from its fleet definition.
	private static SaveState Finish(SaveState result)
	{
		// Validate requires tarps to be non-null, and it requires a present demand section to hold
		// all its lists; these lines fill them in.
		if (result != null && result.tarps == null) result.tarps = new List<TarpState>();
		if (result != null && result.otherTarps == null) result.otherTarps = new List<TarpState>();
		if (result?.demand != null && result.demand.heard == null) result.demand.heard = new List<int>();
		// The top-up runs before Validate, which demands exactly FleetDefinitions.Total boats. The
		// log counts the boats saved and names the last added ones: 37 saved plus 3 added logs 37
		// traders and the final three boats.
		int added = Fleet.TopUp(result);
		if (added > 0)
			Plugin.Log?.LogInfo("Economic save with " + (result.fleet.Count - added) + " traders: " + added + " added (" +
				string.Join(", ", result.fleet.Skip(result.fleet.Count - added).Select(b => b.group + " of " + b.home + " at port " + b.origin).ToArray()) + ").");
		Validate(result);
		// Share needs Validate's guarantees. The version is raised only afterwards, so this test
		// still sees the saved version.
		if (result.version < 6)
			Share(result);
		result.version = 7;
		// Speed and wait come from the first definition that Matches the boat. A boat with no
		// match keeps its saved values, which Validate has already checked.
		foreach (BoatState boat in result.fleet)
		{
			FleetDefinition definition = FleetDefinitions.Current.FirstOrDefault(x => x.Matches(boat));
			if (definition != null) { boat.speed = definition.Speed; boat.wait = definition.Wait; }
		}
		return result;
	}

	private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
	// The ports a record may name: 67, and the game's below 34 bar 7 and 8.
	private static bool PortId(int id) => id == 67 || (id >= 0 && id < 34 && id != 7 && id != 8);
	/// <summary>
	/// A report needs a listed port, a positive finite cap and four arrays of 65. Only supply and
	/// values are checked for finite entries.
	/// </summary>
	private static bool Report(ReportState r) => r != null && PortId(r.port) && r.cap > 0 && Finite(r.cap) &&
		r.supply?.Length == 65 && r.values?.Length == 65 && r.buy?.Length == 65 && r.sell?.Length == 65 &&
		r.supply.All(x => Finite(x)) && r.values.All(x => Finite(x));
	/// <summary>
	/// A departure may carry at most 200 goods, each from 1 to 64 except 45 and 51. Its times must
	/// be finite with arrival not before departure, and its group must be absent or known.
	/// </summary>
	internal static bool ValidDeparture(DepartureState d) => d != null && d.boat >= 0 && PortId(d.origin) && PortId(d.destination) && d.goods != null && d.goods.Length <= 200 &&
		d.goods.All(g => g > 0 && g < 65 && g != 45 && g != 51) &&
		Finite(d.departure) && Finite(d.arrival) && d.arrival >= d.departure && Finite(d.calendarHour) &&
		(d.group == null || FleetDefinitions.KnownGroup(d.group));
	internal static void Validate(SaveState s)
	{
		// The first test covers the root's scalars and checks that every collection the later
		// steps enumerate exists. Those steps therefore meet no null list, because this throws
		// first. Bottomry ids and seized pledges must be distinct. Any rental must end on or after
		// its start day.
		bool ok = s != null && s.version >= 4 && s.version <= 7 && s.chronosReputation >= 0 && s.chronosReputation <= 999999 && s.markets != null && s.fleet != null && s.cargo != null && s.missions != null
			&& s.fractionalPenalty?.Length == 4 && s.removedCargo != null && Finite(s.trafficTime)
			&& s.fractionalPenalty.All(x => Finite(x) && x >= 0 && x < 1) && Finite(s.savedHour) && s.savedHour >= 0 && Finite(s.loanPauseUntil) &&
			s.bottomry != null && s.seized != null && s.bottomryNextId >= 0 && s.bottomry.All(Bottomry.Valid)
			&& s.bottomry.Select(b => b.id).Distinct().Count() == s.bottomry.Count && s.seized.All(p => p != null && p.pledge > 0) && s.seized.Select(p => p.pledge).Distinct().Count() == s.seized.Count && s.defaults != null
			&& s.defaults.All(d => d != null && d.region >= 0 && d.region < 4 && d.currency >= 0 && d.currency < 4) && s.burned != null && s.burned.All(i => i > 0) && s.bottomryDay >= 0
			&& (s.rental == null || (s.rental.ship > 0 && s.rental.region >= 0 && s.rental.region < 4 && s.rental.currency >= 0
				&& s.rental.currency < 4 && s.rental.charges >= 0 && s.rental.deposit >= 0 && s.rental.daily > 0 && s.rental.startDay >= 0 && s.rental.lastDay >= s.rental.startDay))
			&& s.unrentable != null && s.unrentable.All(i => i > 0) && s.homeLater != null && s.homeLater.All(i => i > 0);
		if (!ok) throw new InvalidDataException("Incomplete or unsupported economic save");
		// The fx section is optional; when present, Fx.Validate decides.
		if (s.fx != null) Fx.Validate(s.fx);
		HashSet<ReportState> seen = new HashSet<ReportState>();
		// An invalid last departure, or one whose origin is not the market's port, is dropped with
		// a warning rather than failing the load.
		foreach (MarketState m in s.markets)
		{
			if (m?.lastDeparture != null && (!ValidDeparture(m.lastDeparture) || m.lastDeparture.origin != m.port))
			{
				Plugin.Log?.LogWarning("Discarded invalid historical departure report at port " + m.port);
				m.lastDeparture = null;
			}
		}
		// A report shared between records is checked once, on first sight.
		bool ReferencesNeedNoUniqueness(ReportState r) => r != null && (seen.Contains(r) || (Report(r) && seen.Add(r)));
		// Incoming and both book lists are optional, and released lists are capped at 128 entries.
		bool MarketValid(MarketState m) => (m.incoming == null || m.incoming.All(ReferencesNeedNoUniqueness)) &&
			(m.book == null || m.book.All(ValidBookEntry)) && (m.bookIncoming == null || m.bookIncoming.All(ValidBookEntry)) &&
			(m.released == null || m.released.Count <= 128);
		// The groups below are combined into ok and reported through one exception. Market ports,
		// cargo ids and boat ids must each be unique. A boat carries at most 150 units in the
		// chronos group and 120 otherwise, with no more goods than units and a lane from 0 to 15.
		ok &= s.markets.All(m => m != null && PortId(m.port) && Finite(m.bonus) && m.bonus >= 0 && Finite(m.timer) && Finite(m.warehouseTimer) && m.reports != null && m.reports.All(ReferencesNeedNoUniqueness)) &&
			s.markets.Select(m => m.port).Distinct().Count() == s.markets.Count &&
			s.cargo.All(c => c != null && c.id > 0 && c.good >= 1 && c.good <= 64 && c.good != 45 && Finite(c.health) && c.health >= 0 && c.health <= 100 && Finite(c.impact) && c.impact >= 0 && c.impact <= 100 && Finite(c.fxPressure) && c.fxPressure >= 0 && (c.fxPressure == 0 || (c.fxCurrency >= 0 && c.fxCurrency < 3)) && (c.stainHistory == null || c.stainHistory.Length == 4000) && (!c.loan || (c.region >= 0 && c.region < 4 && c.principal > 0 && c.interest >= 0 && Finite(c.rate) && c.rate >= 0 && c.rate <= 1 && Finite(c.reservation) && c.reservation > 0))) &&
			s.cargo.Select(c => c.id).Distinct().Count() == s.cargo.Count &&
			s.fleet.Count == FleetDefinitions.Total &&
			s.fleet.All(b => b != null && PortId(b.origin) && (b.destination == -1 || PortId(b.destination)) && b.units > 0 && b.units <= (b.group == "chronos" ? 150 : 120) && b.weight > 0 && b.speed > 0 && Finite(b.speed) && Finite(b.wait) && Finite(b.remaining) && Finite(b.trip) && b.network != null && b.network.Length > 0 && b.network.All(PortId) && b.goods != null && b.goods.Length <= b.units && b.goods.All(g => g > 0 && g < 65 && g != 45 && g != 51) && b.reports != null && b.reports.All(ReferencesNeedNoUniqueness) && b.lane >= 0 && b.lane < 16 && FleetDefinitions.KnownGroup(b.group)) &&
			s.fleet.Select(b => b.id).Distinct().Count() == s.fleet.Count &&
			s.missions.All(m => m != null && PortId(m.origin) && PortId(m.destination) && m.creditedDeliveries >= 0 && m.category >= 0 && m.category <= 4 && m.modifiers >= 0 && m.modifiers <= 0xF);
		// Incoming lists are checked after every reports list, so a report already seen there is
		// not checked again.
		ok &= s.markets.All(MarketValid);
		// Snapshot ids must be distinct and lie from 1 to bookNextId. With bookNextId 5, ids 1 to
		// 5 pass and 6 fails.
		ok &= s.bookSnapshots == null || (s.bookSnapshots.All(x => x != null && PortId(x.port) && Finite(x.seen) && x.buy != null && x.buy.Length >= 65 && x.sell != null && x.sell.Length >= 65) &&
			s.bookSnapshots.Select(x => x.id).Distinct().Count() == s.bookSnapshots.Count && s.bookSnapshots.All(x => x.id > 0 && x.id <= s.bookNextId));
		ok &= s.fleet.All(b => b.book == null || b.book.Count <= 128) && (s.playerBook == null || s.playerBook.Count <= 128);
		// Each record in tarps must also hold FourSpots, while otherTarps need only ValidRecord. A
		// demand section needs all four lists, and each event needs valid ports, a demand good and
		// finite numbers.
		ok &= s.tarps != null && s.tarps.All(t => Tarps.ValidRecord(t) && Tarps.FourSpots(t)) && (s.otherTarps == null || s.otherTarps.All(Tarps.ValidRecord)) && (s.demand == null || (s.demand.events != null && s.demand.pickedGoods != null && s.demand.pickedPorts != null && s.demand.heard != null && s.demand.events.All(e => e != null && PortId(e.demand) && PortId(e.producer) && Rules.DemandGood(e.good) && Finite(e.amount) && Finite(e.added))));
		if (!ok) throw new InvalidDataException("Economic save records failed integrity checks");
	}

	/// <summary>
	/// Book entries also accept small2, small3 and heavy2, which ValidDeparture and the boats do
	/// not.
	/// </summary>
	internal static bool ValidBookEntry(BookEntry e) =>
		e != null && PortId(e.port) && Finite(e.seen) && (FleetDefinitions.KnownGroup(e.group) || e.group == "small2" || e.group == "small3" || e.group == "heavy2");

	/// <summary>The binary form's type names: the save's own classes and what their fields hold, and nothing else.</summary>
	internal sealed class TypeBinder : SerializationBinder
	{
		/// <summary>
		/// One shared instance serves every formatter, so its cache is locked.
		/// </summary>
		internal static readonly TypeBinder Instance = new TypeBinder();

		/// <summary>
		/// Own is declared above Allowed because static initializers run in textual order and Graph
		/// reads Own.
		/// </summary>
		private static readonly System.Reflection.Assembly Own = typeof(SaveState).Assembly;
		private static readonly System.Reflection.Assembly Core = typeof(object).Assembly;
		private static readonly string OwnName = Own.GetName().Name, CoreName = Core.GetName().Name;
		/// <summary>
		/// Caches each resolved name, so a name is resolved and checked only once.
		/// </summary>
		private readonly Dictionary<string, Type> found = new Dictionary<string, Type>();

		// This save's own classes and what they hold: fields alone, every level down. A name outside
		// this set is corruption.
		internal static readonly HashSet<Type> Allowed = Graph(typeof(SaveState));

		/// <summary>
		/// GetType uses Resolve for the assembly and throwOnError, so an unknown type throws. A
		/// resolved type outside Allowed throws before it is cached, so it fails again on every
		/// later lookup.
		/// </summary>
		public override Type BindToType(string assemblyName, string typeName)
		{
			string key = typeName + ", " + assemblyName;
			lock (found)
			{
				if (!found.TryGetValue(key, out Type type))
				{
					type = Type.GetType(key, Resolve, null, true);
					if (!Allowed.Contains(type))
						throw new InvalidDataException("Economic save names a type it may not hold: " + type.FullName);
					found.Add(key, type);
				}
				return type;
			}
		}

		/// <summary>
		/// Only the assembly holding SaveState and the core library can be loaded; any other name
		/// stops the read.
		/// </summary>
		private static System.Reflection.Assembly Resolve(System.Reflection.AssemblyName name)
		{
			if (name.Name == OwnName) return Own;
			if (name.Name != CoreName) throw new InvalidDataException("Economic save names an assembly it may not hold: " + name.Name);
			return Core;
		}

		/// <summary>
		/// A depth-first walk from SaveState. Arrays add their element type and generic types add
		/// their arguments. Only types from the save's own assembly have their instance fields
		/// followed, skipping NonSerialized ones. A List&lt;ReportState&gt; field admits
		/// List&lt;ReportState&gt; and ReportState, but List's own fields are not walked. The seen
		/// set ends cycles.
		/// </summary>
		private static HashSet<Type> Graph(Type root)
		{
			HashSet<Type> seen = new HashSet<Type>();
			Stack<Type> open = new Stack<Type>();
			open.Push(root);
			while (open.Count > 0)
			{
				Type type = open.Pop();
				if (!seen.Add(type)) continue;
				if (type.IsArray) open.Push(type.GetElementType());
				if (type.IsGenericType) foreach (Type argument in type.GetGenericArguments()) open.Push(argument);
				if (type.Assembly != Own) continue;
				foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
					if (!field.IsNotSerialized) open.Push(field.FieldType);
			}
			return seen;
		}
	}

	private sealed class SameReport : IEqualityComparer<ReportState>
	{
		internal static readonly SameReport Instance = new SameReport();

		/// <summary>Two reports holding the same facts.</summary>
		public bool Equals(ReportState a, ReportState b) => ReferenceEquals(a, b) ||
			(a != null && b != null && a.port == b.port && a.day == b.day && a.approved == b.approved &&
			a.cap.Equals(b.cap) && a.surplus.Equals(b.surplus) && a.deficit.Equals(b.deficit) &&
			a.supply.SequenceEqual(b.supply) && a.values.SequenceEqual(b.values) && a.buy.SequenceEqual(b.buy) && a.sell.SequenceEqual(b.sell));
		/// <summary>
		/// The hash uses port, day and cap, all of which Equals compares, so equal reports always
		/// hash alike. Equals expects all four arrays to be present, which Validate ensures before
		/// Share runs.
		/// </summary>
		public int GetHashCode(ReportState r) => ((r.port * 397) ^ r.day) * 397 ^ r.cap.GetHashCode();
	}
}
}
