/*
 * Converts the mod's economic save state to and from the string kept in a game save slot. It reads
 * two formats: a binary form, prefixed with BinaryPrefix and Base64-encoded, and a JSON form. Both
 * decode paths end in Finish. Finish fills in defaulted lists, reconciles the fleet with the
 * loaded trader definitions, and runs Validate before the state is returned. Markets and traders
 * can hold the same price report objects, so JSON writes flatten reports into one numbered table
 * (Tabled), and loads rebuild the shared references (Untable, or Share for older saves). Binary
 * reads only bind types that are reachable from SaveState, through TypeBinder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;

namespace EconomyOverhaul
{
    internal static class StateCodec
    {
        /// <summary>
        /// Format marker of binary economic saves in GV's opaque save data.
        /// </summary>
        internal const string BinaryPrefix = "EOB7:";

        /// <summary>
        /// A new serializer is built on each call. The item limit is raised to int.MaxValue so a
        /// large state graph is not rejected for its size.
        /// </summary>
        private static DataContractJsonSerializer Serializer()
            => new DataContractJsonSerializer(typeof(SaveState), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = int.MaxValue });

        /// <summary>
        /// Every formatter uses the single shared TypeBinder, so every binary read goes through its
        /// type checks and its cache.
        /// </summary>
        private static BinaryFormatter Formatter()
            => new BinaryFormatter { Binder = TypeBinder.Instance };

        /// <summary>
        /// Holds the byte length of the last binary encoding, used to size the next buffer. It
        /// starts at 1 &lt;&lt; 20 (1,048,576 bytes) before the first encode.
        /// </summary>
        private static int lastEncoded = 1 << 20;

        /// <summary>
        /// Encodes a state as a GV slot string, in a just-enough-sized buffer.
        /// </summary>
        internal static string Encode(SaveState state)
        {
            // Only version 7 states are encoded, so older states must be migrated, for example by
            // Finish on load, before they can be written.
            if (state == null || state.version != 7) throw new InvalidDataException("Economic state of version " + (state == null ? null : (int?)state.version) + " is not migrated to " + 7);
            // Capacity is the last length plus one eighth. After an 80,000-byte save the next
            // buffer starts at 90,000 bytes, so a similar-sized save usually needs no regrowth.
            using (var stream = new MemoryStream(lastEncoded + lastEncoded / 8))
            {
                Formatter().Serialize(stream, state);
                // The minimum of 1024 keeps a tiny save from shrinking the next buffer hint to
                // almost nothing.
                lastEncoded = Math.Max(1024, (int)stream.Length);
                // GetBuffer returns the whole internal buffer, which can be larger than the data,
                // so only the first Length bytes are encoded.
                return BinaryPrefix + Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        /// <summary>
        /// A slot's state, whatever format it carries: the binary form this pack
        /// writes, or the text form.
        /// </summary>
        internal static SaveState Decode(string slot)
        {
            // Anything without the exact binary prefix is treated as JSON and parsed by Read.
            if (slot == null || !slot.StartsWith(BinaryPrefix, StringComparison.Ordinal)) return Read(slot);
            SaveState result;
            using (var stream = new MemoryStream(Convert.FromBase64String(slot.Substring(BinaryPrefix.Length))))
                result = Formatter().Deserialize(stream) as SaveState
                    ?? throw new InvalidDataException("Economic save's binary data holds no economic state");
            // Binary saves begin at version 7, so a lower version here is rejected outright.
            // Versions above 7 pass this check but are refused by Validate inside Finish.
            if (result.version < 7) throw new InvalidDataException("Economic binary save of state version " + result.version);
            return Finish(result);
        }

        /// <summary>
        /// Stamps a slot's state with the given hour and encodes it again in the
        /// binary form; a slot whose state carries no saved hour is returned
        /// untouched.
        /// </summary>
        internal static string Restamp(string slot, double hour)
        {
            // Decode fully migrates and validates the state, so a text slot of an older version
            // comes back in the version 7 shape.
            var state = Decode(slot);
            // A saved hour of zero or less means the state carries no hour. The original string is
            // returned, in whatever format it had.
            if (state.savedHour <= 0) return slot;
            state.savedHour = hour;
            // Encode accepts only version 7, and the decoded state already has the migrated shape,
            // so the version is set to match.
            state.version = 7;
            return Encode(state);
        }

        /// <summary>
        /// Expands this pack's binary slot form to the text its own save
        /// deserializer reads, in memory only. Everything else this returns
        /// verbatim.
        /// </summary>
        internal static string SlotJson(string slot)
        {
            // Null and non-binary slots pass through unchanged, with no parsing or validation.
            if (slot == null || !slot.StartsWith(BinaryPrefix, StringComparison.Ordinal)) return slot;
            // The binary state goes through Decode, which validates it, and is then written as
            // version 7 JSON with a report table.
            return Write(Decode(slot));
        }

        internal static string Write(SaveState state)
        {
            // The same version gate as Encode, so JSON is also written only from migrated states.
            if (state == null || state.version != 7) throw new InvalidDataException("Economic state of version " + (state == null ? null : (int?)state.version) + " is not migrated to " + 7);
            // The reports go into one shared report table for the write only,
            // leaving `state` itself untouched.
            using (var stream = new MemoryStream())
            {
                // Tabled makes a flattened copy, and that copy is what gets serialized.
                Serializer().WriteObject(stream, Tabled(state));
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// A copy of the state whose markets and traders point by number into
        /// one shared report table, which the copy carries in reportTable;
        /// `state` itself keeps its own reports.
        /// </summary>
        private static SaveState Tabled(SaveState state)
        {
            // Table order is first-seen order: market reports, then that market's incoming
            // reports, market by market, then each trader's reports.
            var table = new List<ReportState>();
            var numbers = new Dictionary<ReportState, int>();
            // Gives each report object a table index, adding it to the table the first time it is
            // seen. For example, market A with reports [r1, r2] and trader B with [r2] give table
            // [r1, r2], A's ids [0, 1] and B's ids [1].
            int[] Number(List<ReportState> reports)
            {
                // A missing list stays missing (null ids), so the load side can restore it as
                // null.
                if (reports == null) return null;
                var ids = new int[reports.Count];
                for (int i = 0; i < ids.Length; i++)
                {
                    // A null entry in a report list cannot be numbered, so the write fails instead
                    // of dropping it silently.
                    var r = reports[i] ?? throw new InvalidDataException("Economic state holds an empty price report");
                    int n;
                    if (!numbers.TryGetValue(r, out n)) { numbers.Add(r, n = table.Count); table.Add(r); }
                    ids[i] = n;
                }
                return ids;
            }
            // Only shallow-level copies are changed here. Lists and actors are copied before their
            // report fields are cleared, so the caller's state keeps its report lists.
            var copy = state.Copy();
            copy.reportTable = table;
            copy.markets = state.markets?.Select(m =>
            {
                // Null market or trader slots are kept as null in the copy, so list positions are
                // preserved.
                if (m == null) return null;
                var t = m.Copy();
                t.reportIds = Number(m.reports);
                t.incomingIds = Number(m.incoming);
                // The lists are cleared in the copy so each report is serialized once, in
                // reportTable, and not again inside every actor.
                t.reports = t.incoming = null;
                return t;
            }).ToList();
            copy.fleet = state.fleet?.Select(b =>
            {
                if (b == null) return null;
                var t = b.Copy();
                t.reportIds = Number(b.reports);
                t.reports = null;
                return t;
            }).ToList();
            return copy;
        }

        /// <summary>
        /// Re-points a loaded save's actors into its shared report table, so the
        /// actors reference the table's report objects.
        /// </summary>
        private static void Untable(SaveState s)
        {
            // The table must be checked before the local function below runs, because that
            // function reads table.Count.
            var table = s.reportTable;
            List<ReportState> Reports(int[] ids)
            {
                if (ids == null) return null;
                var list = new List<ReportState>(ids.Length);
                foreach (var n in ids)
                {
                    // An index outside the table means the save is damaged, so the load fails
                    // instead of reading the wrong report.
                    if (n < 0 || n >= table.Count) throw new InvalidDataException("Economic save's price report " + n + " is outside its table of " + table.Count);
                    list.Add(table[n]);
                }
                return list;
            }
            // Every table entry must pass the Report checks before any actor is pointed at it.
            if (table == null || !table.All(Report)) throw new InvalidDataException("Economic save's price report table is missing or damaged");
            if (s.markets != null)
                foreach (var m in s.markets)
                    if (m != null)
                    {
                        m.reports = Reports(m.reportIds);
                        m.incoming = Reports(m.incomingIds);
                        // The id arrays are cleared once resolved, so the live state holds only
                        // report lists.
                        m.reportIds = m.incomingIds = null;
                    }
            if (s.fleet != null)
                foreach (var b in s.fleet)
                    if (b != null)
                    {
                        b.reports = Reports(b.reportIds);
                        b.reportIds = null;
                    }
            // The table is dropped after resolving. From here on, sharing exists only as shared
            // object references between actors.
            s.reportTable = null;
        }

        /// <summary>
        /// Shares equal report objects across markets and traders, for saves
        /// written before the shared report table; sharing changes no value.
        /// </summary>
        private static void Share(SaveState s)
        {
            // Keys are compared by content through SameReport. The first report seen with given
            // contents becomes the single instance for every equal one.
            var shared = new Dictionary<ReportState, ReportState>(SameReport.Instance);
            int total = 0;
            void Join(List<ReportState> reports)
            {
                if (reports == null) return;
                // total counts every list entry, including first occurrences. Three markets
                // holding equal reports give total 3 and one shared report.
                for (int i = 0; i < reports.Count; i++, total++)
                {
                    ReportState stored;
                    // Entries are replaced in place in the actors' own lists.
                    if (shared.TryGetValue(reports[i], out stored)) reports[i] = stored;
                    else shared.Add(reports[i], reports[i]);
                }
            }
            // This runs only after Validate, which guarantees that markets and fleet and all their
            // entries are non-null.
            foreach (var m in s.markets) { Join(m.reports); Join(m.incoming); }
            foreach (var b in s.fleet) Join(b.reports);
            Plugin.Log?.LogInfo("Economic save of state version " + s.version + ": its " + total + " price reports joined into "
                + shared.Count + " shared ones (written as version " + 7 + " from the next save).");
        }

        /// <summary>
        /// Reads the JSON form. Version 6 and later saves carry the report table, so they are
        /// untabled before Finish validates the report lists.
        /// </summary>
        internal static SaveState Read(string json)
        {
            SaveState result;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                result = (SaveState)Serializer().ReadObject(stream);
            if (result != null && result.version >= 6) Untable(result);
            return Finish(result);
        }

        /// <summary>
        /// The order matters. Defaults and fleet changes come first, then Validate, then sharing,
        /// and live values are applied last to the state that passed validation.
        /// </summary>
        private static SaveState Finish(SaveState result)
        {
            Content.Grow(result, Content.Rates(), Content.FloatingCurrencies, Content.GameGoods());
            // Older saves may have no tarp lists. Validate requires tarps to be non-null, so empty
            // lists are supplied here.
            if (result != null && result.tarps == null) result.tarps = new List<TarpState>();
            if (result != null && result.otherTarps == null) result.otherTarps = new List<TarpState>();
            if (result != null) result.receipts = TradeReceipts.Clean(result.receipts);
            if (result?.demand != null && result.demand.heard == null) result.demand.heard = new List<int>();
            // Traders whose group's mod is not loaded are removed, and the removed ones are
            // returned.
            var removed = Fleet.DropAbsent(result);
            // The traders counted before the drop are the remaining fleet plus the removed ones.
            if (removed.Count > 0) Plugin.Log?.LogInfo("Economic save with " + (result.fleet.Count + removed.Count) + " traders: " + removed.Count
                + " dropped, their pack's mod not loaded (" + String.Join(", ", removed.Select(b => b.group + " of " + b.home + ", id " + b.id).ToArray()) + ").");
            // TopUp runs before Validate, which requires the fleet count to equal
            // FleetDefinitions.Total exactly.
            int added = Fleet.TopUp(result);
            // The log treats the last added entries of the fleet as the newly added traders.
            if (added > 0) Plugin.Log?.LogInfo("Economic save with " + (result.fleet.Count - added) + " traders: " + added + " added ("
                + String.Join(", ", result.fleet.Skip(result.fleet.Count - added).Select(b => b.group + " of " + b.home + " at port " + b.origin).ToArray()) + ").");
            Validate(result);
            // Saves before version 6 had no table, so equal reports are joined after loading
            // instead.
            if (result.version < 6) Share(result);
            float[] values = null;
            // The first report seen supplies the reference array. Any later report whose values
            // equal it element by element is pointed at that same array. Vectors that differ from
            // it keep their own arrays.
            void OneValues(List<ReportState> reports)
            {
                if (reports != null) foreach (var r in reports)
                    {
                        // Equal value vectors are one array in the loaded state.
                        if (values == null) values = r.values;
                        else if (r.values != values && r.values.SequenceEqual(values)) r.values = values;
                    }
            }
            foreach (var m in result.markets) { OneValues(m.reports); OneValues(m.incoming); }
            foreach (var b in result.fleet) OneValues(b.reports);
            // Each trader's speed and waiting follow its group's current
            // definition; whatever the save says is converted once, here.
            foreach (var b in result.fleet)
            {
                // The first matching definition wins. A trader with no matching definition keeps
                // its saved speed, wait and units.
                var definition = FleetDefinitions.Current.FirstOrDefault(x => x.Matches(b));
                if (definition == null) continue;
                b.speed = definition.Speed;
                b.wait = definition.Wait;
                // Units are only raised, never lowered. For example, a saved 3 with a definition
                // of 5 becomes 5, while a saved 8 stays 8.
                b.units = Math.Max(b.units, definition.Units);
            }
            return result;
        }

        /// <summary>
        /// Rejects NaN and both infinities, so a value passes only if it is an ordinary number.
        /// </summary>
        private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        private static bool PortId(int id) => Content.Saved(id);
        /// <summary>
        /// A snapshot's price arrays must cover at least every known good. Longer arrays are
        /// accepted.
        /// </summary>
        private static bool Snapshot(BookSnapshot x) => x != null && PortId(x.port) && Finite(x.seen) && x.buy != null && x.buy.Length >= Content.GoodCount && x.sell != null && x.sell.Length >= Content.GoodCount;
        /// <summary>
        /// A report needs a known port, a positive finite cap and four arrays at least GoodCount
        /// long. Only supply and values are checked element by element for finite entries.
        /// </summary>
        private static bool Report(ReportState r)
            => r != null && PortId(r.port) && r.cap > 0 && Finite(r.cap) && r.supply?.Length >= Content.GoodCount && r.values?.Length >= Content.GoodCount && r.buy?.Length >= Content.GoodCount && r.sell?.Length >= Content.GoodCount && r.supply.All(x => Finite(x)) && r.values.All(x => Finite(x));
        /// <summary>
        /// A departure record is valid when it names real ports, traded goods
        /// and a finite, ordered span of time.
        /// </summary>
        internal static bool ValidDeparture(DepartureState d)
            => d != null && d.boat >= 0 && PortId(d.origin) && PortId(d.destination) && d.goods != null && d.goods.Length <= 200 && d.goods.All(Rules.TradedGood)
               && Finite(d.departure) && Finite(d.arrival) && d.arrival >= d.departure && Finite(d.calendarHour) && (d.group == null || FleetDefinitions.KnownGroup(d.group));

        /// <summary>
        /// Actors and ports whose saved ids later systems index with no checks:
        /// a damaged save must fail here, before becoming live state.
        /// </summary>
        internal static void Validate(SaveState s)
        {
            // Header checks cover: versions 4 to 7 only, reputation from 0 to 999999, every
            // required list non-null, penalties in [0, 1) for at least every region, and unique
            // bottomry ids and seized pledges. A present rental needs positive ship and daily
            // values and a last day not before its start day.
            if (s == null || s.version < 4 || s.version > 7
                || s.chronosReputation < 0 || s.chronosReputation > 999999
                || s.markets == null || s.fleet == null || s.cargo == null || s.missions == null
                || !(s.fractionalPenalty?.Length >= Content.RegionCount)
                || s.removedCargo == null || !Finite(s.trafficTime)
                || !s.fractionalPenalty.All(x => Finite(x) && x >= 0 && x < 1) || !Finite(s.savedHour) || s.savedHour < 0 || !Finite(s.loanPauseUntil)
                || s.bottomry == null || s.seized == null || s.bottomryNextId < 0 || !s.bottomry.All(Bottomry.Valid)
                || s.bottomry.Select(b => b.id).Distinct().Count() != s.bottomry.Count || !s.seized.All(p => p != null && p.pledge > 0)
                || s.seized.Select(p => p.pledge).Distinct().Count() != s.seized.Count || s.defaults == null
                || !s.defaults.All(d => d != null && Rules.RegionIndex(d.region) && Rules.RegionIndex(d.currency))
                || s.burned == null || !s.burned.All(i => i > 0) || s.bottomryDay < 0
                || (s.rental != null && (s.rental.ship <= 0 || !Rules.RegionIndex(s.rental.region) || !Rules.RegionIndex(s.rental.currency)
                    || s.rental.charges < 0 || s.rental.deposit < 0 || s.rental.daily <= 0 || s.rental.startDay < 0 || s.rental.lastDay < s.rental.startDay))
                || s.unrentable == null || !s.unrentable.All(i => i > 0) || s.homeLater == null || !s.homeLater.All(i => i > 0))
                throw new InvalidDataException("Incomplete or unsupported economic save");
            // Exchange state is optional, and when present it has its own checks.
            if (s.fx != null) Fx.Validate(s.fx);
            // A market's last departure that is invalid or left from another
            // port is dropped rather than refusing the save.
            foreach (var m in s.markets)
                if (m?.lastDeparture != null && (!ValidDeparture(m.lastDeparture) || m.lastDeparture.origin != m.port))
                {
                    // Only the departure is removed; the market itself stays in the save.
                    Plugin.Log?.LogWarning("Discarded invalid historical departure report at port " + m.port);
                    m.lastDeparture = null;
                }
            var seen = new HashSet<ReportState>();
            // A report is added to seen only after it passes Report. A failing report is never
            // cached, and any null entry fails.
            bool ValidReport(ReportState r) => r != null && (seen.Contains(r) || (Report(r) && seen.Add(r)));
            // One report object may be carried by many markets and actors; it is
            // checked once.
            if (!(s.markets.All(m => m != null && PortId(m.port) && Finite(m.bonus)
                    && m.bonus >= 0 && Finite(m.timer) && Finite(m.warehouseTimer)
                    && m.reports != null && m.reports.All(ValidReport))
                && s.markets.Select(m => m.port).Distinct().Count() == s.markets.Count
                && s.cargo.All(c => c != null && c.id > 0 && Rules.CargoGood(c.good) && Finite(c.health) && c.health >= 0 && c.health <= 100 && Finite(c.impact) && c.impact >= 0 && c.impact <= 100 && Finite(c.fxPressure) && c.fxPressure >= 0 && (c.fxPressure == 0 || FxRules.Floats(c.fxCurrency)) && (c.stainHistory == null || c.stainHistory.Length == 4000) && (!c.loan || (Rules.RegionIndex(c.region) && c.principal > 0 && c.interest >= 0 && Finite(c.rate) && c.rate >= 0 && c.rate <= 1 && Finite(c.reservation) && c.reservation > 0)))
                && s.cargo.Select(c => c.id).Distinct().Count() == s.cargo.Count
                && s.fleet.Count == FleetDefinitions.Total && s.fleet.All(b => b!=null && PortId(b.origin) && (b.destination == -1 || PortId(b.destination)) && b.units > 0 && FleetDefinitions.Kind(b.group) is TraderKind kind && b.units <= kind.MaxUnits && b.weight > 0 && b.speed > 0 && Finite(b.speed) && Finite(b.wait) && Finite(b.remaining) && Finite(b.trip) && b.network != null && b.network.Length > 0 && b.network.All(PortId) && b.goods != null && b.goods.Length <= b.units && b.goods.All(Rules.TradedGood) && b.reports != null && b.reports.All(ValidReport) && b.lane >= 0 && b.lane < 16 && FleetDefinitions.KnownGroup(b.group))
                && s.fleet.Select(b => b.id).Distinct().Count() == s.fleet.Count
                && s.missions.All(m => m != null && PortId(m.origin) && PortId(m.destination) && m.creditedDeliveries >= 0 && m.category >= 0 && m.category <= 4 && m.modifiers >= 0 && m.modifiers <= 15)
                && s.markets.All(m => m.incoming == null || m.incoming.All(ValidReport)) && s.markets.All(m => m.book == null || m.book.All(ValidBookEntry)) && s.markets.All(m => m.bookIncoming == null || m.bookIncoming.All(ValidBookEntry)) && s.markets.All(m => m.released == null || m.released.Count <= 128)))
                throw new InvalidDataException("Economic save records failed integrity checks");
            // Snapshots are optional. When present, their ids must be unique and lie from 1 to
            // bookNextId.
            if (s.bookSnapshots != null && !(s.bookSnapshots.All(Snapshot)
                && s.bookSnapshots.Select(x => x.id).Distinct().Count() == s.bookSnapshots.Count
                && s.bookSnapshots.All(x => x.id > 0 && x.id <= s.bookNextId)))
                throw new InvalidDataException("Economic save records failed integrity checks");
            // Books are capped at 128 entries. Every own tarp must also pass the four-spot check,
            // which other tarps are not held to. A present demand record needs all four of its
            // lists.
            if (!(s.fleet.All(b => b.book == null || b.book.Count <= 128) && (s.playerBook == null || s.playerBook.Count <= 128) && s.tarps != null && s.tarps.All(t => TarpRecords.ValidRecord(t) && TarpRecords.FourSpots(t)) && (s.otherTarps == null || s.otherTarps.All(TarpRecords.ValidRecord))
                && (s.demand == null || (s.demand.events != null && s.demand.pickedGoods != null && s.demand.pickedPorts != null && s.demand.heard != null && s.demand.events.All(e => e != null && PortId(e.demand) && PortId(e.producer) && Rules.DemandGood(e.good) && Finite(e.amount) && Finite(e.added))))))
                throw new InvalidDataException("Economic save records failed integrity checks");
        }

        /// <summary>
        /// A book entry needs a known port, a finite time and a group accepted by KnownBookGroup.
        /// </summary>
        internal static bool ValidBookEntry(BookEntry e) => e != null && PortId(e.port) && Finite(e.seen) && FleetDefinitions.KnownBookGroup(e.group);

        /// <summary>
        /// Decides which types a binary save may name. It loads only from this mod's assembly or
        /// the core library, and binds only types in the Allowed set.
        /// </summary>
        internal sealed class TypeBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// The single instance, shared by every formatter.
            /// </summary>
            internal static readonly TypeBinder Instance = new TypeBinder();
            /// <summary>
            /// Maps the full "type, assembly" key to its bound type. It is locked during use
            /// because the instance is shared.
            /// </summary>
            private readonly Dictionary<string, Type> cache = new Dictionary<string, Type>();
            private static readonly Assembly Own = typeof(SaveState).Assembly;
            private static readonly Assembly Core = typeof(object).Assembly;
            private static readonly string OwnName = Own.GetName().Name;
            private static readonly string CoreName = Core.GetName().Name;
            /// <summary>
            /// Computed once, from the field types reachable from SaveState.
            /// </summary>
            internal static readonly HashSet<Type> Allowed = Graph(typeof(SaveState));

            public override Type BindToType(string assemblyName, string typeName)
            {
                var key = typeName + ", " + assemblyName;
                lock (cache)
                {
                    Type found;
                    if (!cache.TryGetValue(key, out found))
                    {
                        // throwOnError is true, so an unknown type name throws here instead of
                        // returning null.
                        found = Type.GetType(key, Resolve, null, true);
                        // Only types that passed this check are cached, so a refused name is
                        // checked again each time it appears.
                        if (!Allowed.Contains(found)) throw new InvalidDataException("Economic save names a type it may not hold: " + found.FullName);
                        cache.Add(key, found);
                    }
                    return found;
                }
            }

            private static Assembly Resolve(System.Reflection.AssemblyName name)
            {
                if (name.Name == OwnName) return Own;
                // The formatter names the core library's types by their mscorlib name on every runtime.
                if (name.Name == CoreName || name.Name == "mscorlib") return Core;
                // Any other assembly name stops the load.
                throw new InvalidDataException("Economic save names an assembly it may not hold: " + name.Name);
            }

            /// <summary>
            /// Walks depth-first from SaveState through array element types, generic arguments, and
            /// all instance fields of this assembly's types, skipping fields marked NonSerialized.
            /// Types from other assemblies are added but their fields are not walked.
            /// </summary>
            private static HashSet<Type> Graph(Type root)
            {
                var seen = new HashSet<Type>();
                var pending = new Stack<Type>();
                pending.Push(root);
                while (pending.Count > 0)
                {
                    var type = pending.Pop();
                    // Add returns false for a type already seen, which stops cycles between types.
                    if (!seen.Add(type)) continue;
                    if (type.IsArray) pending.Push(type.GetElementType());
                    if (type.IsGenericType) foreach (var argument in type.GetGenericArguments()) pending.Push(argument);
                    if (type.Assembly == Own)
                        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            if (!field.IsNotSerialized) pending.Push(field.FieldType);
                }
                return seen;
            }
        }

        private sealed class SameReport : IEqualityComparer<ReportState>
        {
            internal static readonly SameReport Instance = new SameReport();
            /// <summary>
            /// Reports are equal when port, day, approved, cap, surplus, deficit and all four
            /// arrays match element by element.
            /// </summary>
            public bool Equals(ReportState a, ReportState b)
                => ReferenceEquals(a, b) || (a != null && b != null && a.port == b.port && a.day == b.day
                   && a.approved == b.approved && a.cap.Equals(b.cap) && a.surplus.Equals(b.surplus)
                   && a.deficit.Equals(b.deficit) && a.supply.SequenceEqual(b.supply) && a.values.SequenceEqual(b.values)
                   && a.buy.SequenceEqual(b.buy) && a.sell.SequenceEqual(b.sell));
            /// <summary>
            /// Only port, day and cap feed the hash. All three are part of Equals, so equal reports
            /// always hash alike.
            /// </summary>
            public int GetHashCode(ReportState r) => (r.port * 397 ^ r.day) * 397 ^ r.cap.GetHashCode();
        }
    }
}
