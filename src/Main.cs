/*
 * Replaces the game's market economy for the ports this mod manages, and leaves every other market
 * to the game. Supply builds per-port production rows from loaded content and the packs switched
 * on, and spreads each pack port's production over the main ports. Economy copies those rows into
 * markets, advances each managed market on its own timer, runs every supply cycle, and keeps caps,
 * purchase limits and price reports up to date. The Harmony patches send IslandMarket's Awake,
 * Start, Update, EconCycle, HasGood and price calculation here, unless Economy.Vanilla says the
 * game keeps that market. Load must run before anything reads rows, because Contains and TryGet
 * return false until SetPacks has built effectiveRows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace EconomyOverhaul {
	internal static class Supply {
		/// <summary>
		/// Base rows for every non-vanilla content port, filled by Load. Load adds without
		/// clearing, so it must run only once; a second call throws on the first repeated port.
		/// </summary>
		internal static readonly Dictionary<int, SupplyRow> Rows = new Dictionary<int, SupplyRow>();
		/// <summary>
		/// The rows in use: base rows plus pack shares plus the pack ports themselves. It is null
		/// until the first SetPacks, and each SetPacks replaces it whole.
		/// </summary>
		private static Dictionary<int, SupplyRow> effectiveRows;
		// Invariant digits, rounded to two decimals, half away from zero.
		internal static float ParseCoefficient(string value) {
			// Parsing through decimal keeps float binary error out of the rounding. For example,
			// "1.005" becomes 1.01 and "-0.125" becomes -0.13. Text that is not a number throws
			// FormatException.
			return (float)Math.Round(decimal.Parse(value, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
		}
		/// <summary>
		/// Content has to load first, because the port list and production table below come from
		/// it.
		/// </summary>
		internal static void Load() {
			Content.Load();
			foreach (PortRow row in Content.Ports.Values.Where(p => !p.Vanilla)) {
				// Each base row gets its own copy of the content production array, so nothing done
				// to the rows later reaches Content.Production.
				Rows.Add(row.Port, new SupplyRow { Port = row.Port, Tier = row.Tier, Region = row.Region, Production = (float[])Content.Production[row.Port].Clone() });
			}
			// With no packs, holders stays empty, so effectiveRows becomes plain copies of the
			// base rows and no pack is marked live.
			SetPacks(new ContentPack[0]);
		}
		internal static bool Contains(int port) { return effectiveRows != null && effectiveRows.ContainsKey(port); }
		internal static bool TryGet(int port, out SupplyRow row) {
			row = null;
			return effectiveRows != null && effectiveRows.TryGetValue(port, out row);
		}
		/// <summary>
		/// Returns rows sorted by port number. It needs Load to have run, since effectiveRows is
		/// read without a null check.
		/// </summary>
		internal static SupplyRow[] ManagedRows() { return effectiveRows.Values.OrderBy(r => r.Port).ToArray(); }
		// Turning a pack off takes its port and its share of the others away on the next load.
		internal static List<string> SetPacks(ICollection<ContentPack> on, IDictionary<int, float[]> live = null) {
			Dictionary<int, SupplyRow> all = new Dictionary<int, SupplyRow>();
			foreach (SupplyRow row in Rows.Values) {
				all.Add(row.Port, new SupplyRow { Port = row.Port, Tier = row.Tier, Region = row.Region, Production = (float[])row.Production.Clone() });
			}
			List<SupplyRow> holders = new List<SupplyRow>();
			foreach (ContentPack pack in Content.Packs) {
				// Packs are walked in Content.Packs order, whatever order on has.
				if (!on.Contains(pack)) continue;
				foreach (PortRow port in pack.Ports) {
					float[] found;
					float[] read;
					// A pack's own production row wins over a live market read. With neither,
					// numbers is null and the load fails below.
					float[] numbers = pack.Production.TryGetValue(port.Port, out found) ? found : live != null && live.TryGetValue(port.Port, out read) ? read : null;
					if (numbers == null) throw new System.IO.InvalidDataException("Pack " + pack.Name + " has no numbers for port " + port.Port + ": no supply.csv row and no market read");
					holders.Add(new SupplyRow { Port = port.Port, Tier = port.Tier, Region = port.Region, Production = (float[])numbers.Clone() });
				}
			}
			List<string> info = new List<string>();
			if (holders.Count > 0) {
				List<string> sold = new List<string>();
				// PackShares reads the base rows, not the copies in all, and fills sold with lines
				// to report. The result maps each main port to a per-good decimal amount.
				Dictionary<int, decimal[]> shares = Rules.PackShares(Rows.Values, holders, Content.PortsWith("noshare"), Content.Priced, Content.GoodCount, sold);
				foreach (KeyValuePair<int, decimal[]> share in shares) {
					// The lookup is an indexer, so a key that is not a base port throws
					// KeyNotFoundException.
					SupplyRow row = all[share.Key];
					for (int good = 0; good < share.Value.Length; good++) {
						// Zero shares are skipped and leave a value untouched. Otherwise the sum
						// is rounded to two decimals, for example 1.20 plus -0.35 gives 0.85.
						if (share.Value[good] != 0) row.Production[good] = (float)Math.Round((decimal)row.Production[good] + share.Value[good], 2, MidpointRounding.AwayFromZero);
					}
				}
				foreach (SupplyRow row in holders) {
					// Add throws if a pack port repeats a base port or another pack port. This
					// happens before the swap, so the old rows stay in use.
					all.Add(row.Port, row);
					decimal made = 0, used = 0;
					for (int good = 0; good < row.Production.Length; good++) {
						// Only priced goods with finite numbers count. Positive values add to made
						// and negative ones to used as positives, so {2.5, -1.25} gives made 2.50
						// and used 1.25.
						if (!Content.Priced(good) || float.IsNaN(row.Production[good]) || float.IsInfinity(row.Production[good])) continue;
						if (row.Production[good] > 0) made += (decimal)row.Production[good]; else used -= (decimal)row.Production[good];
					}
					PortRow behaviour = Content.PackRow(row.Port);
					info.Add("EconomyOverhaul's pack port " + row.Port + " makes " + made.ToString("0.00", CultureInfo.InvariantCulture) + " and uses " + used.ToString("0.00", CultureInfo.InvariantCulture) + " a cycle" + (behaviour != null && behaviour.ModRun ? "; its stock is left to its mod " + behaviour.Mod + "." : "."));
				}
				info.Add("EconomyOverhaul shares the packs' make as use over the main ports that don't make each good and their use as make over the ports that do, ports flagged noshare left out: " + shares.Count + " main ports take a share.");
				foreach (string line in sold) info.Add("EconomyOverhaul's pack " + line + ".");
			}
			// Swap the complete list only after this load is known to work.
			effectiveRows = all;
			// The packs are marked live only after the new rows are in place.
			Content.SetLive(on);
			return info;
		}
		// The pack that holds the Bottleneck port goes live or not with it; the other packs stay as they are.
		internal static void SetBottleneckEnabled(bool enabled) {
			// The first pack that lists the Bottleneck port. If no pack lists it, nothing changes.
			ContentPack bottleneck = Content.Packs.FirstOrDefault(p => p.Ports.Any(r => r.Port == BottleneckCompatibility.PortId));
			if (bottleneck == null) return;
			// Other packs keep whatever Content.IsLive says. No live map is passed, so if the
			// chosen pack has no production row, SetPacks throws.
			foreach (string line in SetPacks(Content.Packs.Where(p => p == bottleneck ? enabled : Content.IsLive(p)).ToList())) Plugin.Log.LogInfo(line);
		}
		/// <summary>
		/// Does nothing for an unmanaged port. Otherwise it writes production, cap, purchase limit
		/// and cycle length into the market.
		/// </summary>
		internal static void Apply(IslandMarket m) {
			SupplyRow row;
			if (!TryGet(m.GetPortIndex(), out row)) return;
			// Keep the array and every live reference to it valid.
			Array.Copy(row.Production, m.production, Math.Min(m.production.Length, row.Production.Length));
			m.goodsSoftCapOverride = Economy.Cap(m.GetPortIndex());
			Economy.ApplyPurchaseLimit(m);
			// AdvanceMarket divides this by 0.0003, so each cycle is 0.72 / 0.0003 = 2400 timer
			// units long.
			m.econCycleDuration = 0.72f;
		}
	}

	/// <summary>
	/// Per-port state kept across saves. It holds the capacity bonus, the cycle and warehouse
	/// timers, and report and book lists.
	/// </summary>
	[Serializable]
	public sealed class MarketState {
		public int port;
		/// <summary>
		/// Extra capacity earned through Award, clamped there to BaseCap, so Cap never exceeds
		/// twice the base.
		/// </summary>
		public float bonus;
		/// <summary>
		/// Cycle timer that SimulationClock advances. Because it lives here, it is saved with the
		/// port.
		/// </summary>
		public double timer = 1;
		public double warehouseTimer = 2;
		public int slot;
		public int pending;
		public bool blocked;
		public System.Collections.Generic.List<ReportState> reports = new System.Collections.Generic.List<ReportState>();
		public System.Collections.Generic.List<ReportState> incoming = new System.Collections.Generic.List<ReportState>();
		public System.Collections.Generic.List<BookEntry> book = new System.Collections.Generic.List<BookEntry>();
		public System.Collections.Generic.List<int> released = new System.Collections.Generic.List<int>();
		public System.Collections.Generic.List<BookEntry> bookIncoming = new System.Collections.Generic.List<BookEntry>();
		public DepartureState lastDeparture;
		/// <summary>
		/// OptionalField lets saved data that lacks these arrays still deserialize, leaving them
		/// null.
		/// </summary>
		[OptionalField] public int[] reportIds;
		[OptionalField] public int[] incomingIds;
		/// <summary>
		/// MemberwiseClone is shallow, so the copy shares every list and array with the original.
		/// </summary>
		internal MarketState Copy() { return (MarketState)MemberwiseClone(); }
	}
	internal static class Economy {
		/// <summary>
		/// While this is nonzero, BatchedPagePatch stops EconomyUI.RefreshPage from running.
		/// </summary>
		internal static int BatchDepth;
		// Replaced rather than overwritten, so a report that holds it keeps its values.
		private static float[] sharedValues;
		/// <summary>
		/// Scratch array reused by SharedValues and resized only when the good count changes.
		/// </summary>
		private static float[] valuesBuffer;
		/// <summary>
		/// An unmanaged port gets 100 and tier 0 gets 50. Otherwise the cap is 250 - 50 * tier:
		/// tier 1 gives 200, tier 2 gives 150, tier 4 gives 50.
		/// </summary>
		internal static float BaseCap(int port) { SupplyRow row; if (!Supply.TryGet(port, out row)) return 100; return row.Tier == 0 ? 50 : 250 - 50 * row.Tier; }
		/// <summary>
		/// Base plus bonus, never more than twice the base. For tier 2 (base 150), a bonus of 40
		/// gives 190 and a bonus of 200 gives 300.
		/// </summary>
		internal static float Cap(int port) { return Mathf.Min(BaseCap(port) * 2, BaseCap(port) + World.MarketData(port).bonus); }
		/// <summary>
		/// A market counts as vanilla only if no content claims its port and no other mod runs it.
		/// </summary>
		internal static bool Vanilla(IslandMarket m) { Port port = m.GetPort(); return !Content.Claims(port) && !Content.ModRun(port); }
		/// <summary>
		/// Game-cycled goods use the global soft cap. Other goods use their own price cap when it
		/// is positive, and fall back to the port's Cap.
		/// </summary>
		internal static float PricingCap(IslandMarket m, int good) { if (Rules.GameCycled(good)) return DebugMarketTracker.goodsAmountSoftCap; float price = Rules.PriceCap(good); return price > 0 ? price : Cap(m.GetPortIndex()); }
		internal static void ApplyPurchaseLimit(IslandMarket market) {
			int port = market.GetPortIndex();
			SupplyRow row;
			// Only managed ports of tier 1 to 4 get a limit. Tier 0 and unmanaged ports keep
			// whatever limit they had.
			if (!Supply.TryGet(port, out row) || row.Tier < 1 || row.Tier > 4) return;
			// supplyPurchaseLimit is the game's own threshold for buying.
			market.supplyPurchaseLimit = 1 - Rules.PurchaseDeficit(Cap(port), row.Tier);
		}
		internal static void Award(int port, float amount) {
			// Unmanaged ports, and ports the rules exclude, earn nothing.
			if (!Rules.AwardPort(port) || !Supply.Contains(port)) return;
			MarketState s = World.MarketData(port);
			// Example for tier 3 (base 100): a bonus of 80 plus 50 clamps to 100.
			s.bonus = Mathf.Min(BaseCap(port), s.bonus + amount);
			IslandMarket m = World.Market(port);
			// Unity's bool check is false for a missing or destroyed market, so only a live market
			// is updated.
			if (m) {
				m.goodsSoftCapOverride = Cap(port);
				ApplyPurchaseLimit(m);
				Refresh(m);
			}
			// An open order screen refreshes afterwards, so a capacity reward shows without leaving it.
			MissionEntry.PortCapacityUI.RefreshVisible(port);
		}
		/// <summary>
		/// TrackerPatch calls this in place of the tracker's Update, so these values are written
		/// again every frame and override any other writer.
		/// </summary>
		internal static void Configure() {
			DebugMarketTracker t = DebugMarketTracker.instance; if (!t) return;
			t.finalMarketSpeed = 0.0003f;
			t.missionProfitShareLocal = 0.02f;
			t.missionProfitShareWorld = 0.05f;
			t.missionDistanceFee = 0.5f;
			t.missionFinalMult = 2.5f;
			MissionEntry.Missions.ApplyRepGates();
			// This speed multiplier matches the 0.0003 divisor in AdvanceMarket.
			DebugMarketTracker.marketSpeedMult = 0.0003f;
			DebugMarketTracker.marketProductionMult = 1.05f;
			DebugMarketTracker.goodsAmountSoftCap = 100f;
		}
		internal static void Refresh(IslandMarket m) { EnsureKnownPrices(m); m.UpdateSelfPriceReportForPlayer(); }
		/// <summary>
		/// Grows knownPrices to the largest of minimumLength, 100, the current length, the port
		/// count and the market's index + 1, keeping old entries. For example, 30 ports, 20 reports
		/// and index 5 give 100 slots. clear empties every slot. The market's own report is then
		/// made if missing; the warning is logged only when clear is false.
		/// </summary>
		internal static void EnsureKnownPrices(IslandMarket market, int minimumLength = 0, bool clear = false) { if (!market) return; PriceReport[] reports = market.knownPrices; int count = Math.Max(minimumLength, Math.Max(100, Math.Max(reports != null ? reports.Length : 0, Math.Max(Port.ports != null ? Port.ports.Length : 0, market.GetPortIndex() + 1)))); if (reports == null || reports.Length < count) { PriceReport[] expanded = new PriceReport[count]; if (reports != null) Array.Copy(reports, expanded, reports.Length); market.knownPrices = expanded; reports = expanded; } if (clear) Array.Clear(reports, 0, reports.Length); if (Rules.EnsureOwnReport(reports, market.GetPortIndex()) && !clear) Plugin.Log.LogWarning("The market of port " + market.GetPortIndex() + " (" + market.GetPortName() + ") had no price report of its own; an empty one made, as the game's market does at its start."); }
		internal static void AdvanceMarket(IslandMarket m, double elapsed) {
			if (!Supply.Contains(m.GetPortIndex())) return;
			// Elapsed time comes in scaled by UpdateMarket. MaximumBacklogCycles is passed to
			// SimulationClock as the backlog limit, and Cycle runs for each cycle the clock
			// completes.
			SimulationClock.Advance(ref World.MarketData(m.GetPortIndex()).timer, elapsed, m.econCycleDuration / (double)0.0003f, MaximumBacklogCycles, m, x => Cycle(x));
		}
		/// <summary>
		/// Fills the buffer with each good's price at zero supply, starting from good 1.
		/// Game-priced goods are never written, so they stay zero.
		/// </summary>
		private static float[] SharedValues(IslandMarket m) {
			int goods = m.currentSupply.Length;
			if (valuesBuffer == null || valuesBuffer.Length != goods) valuesBuffer = new float[goods];
			for (int good = 1; good < goods; good++) {
				if (Rules.GamePriced(good)) continue;
				valuesBuffer[good] = m.GetGoodPriceAtSupply(good, 0);
			}
			// A new array is made only when the values change, so reports captured with the same
			// values share one array.
			if (sharedValues == null || sharedValues.Length != goods || !sharedValues.SequenceEqual(valuesBuffer)) sharedValues = (float[])valuesBuffer.Clone();
			return sharedValues;
		}
		private const int MaximumBacklogCycles = 8;
		internal static void Cycle(IslandMarket m) {
			// Returns early before the world is ready or for an unmanaged port.
			int port = m.GetPortIndex(); SupplyRow row; if (!World.Ready || !Supply.TryGet(port, out row)) return;
			float cap = Cap(port);
			int deficit = Rules.PurchaseDeficit(cap, row.Tier);
			bool capital = Rules.CapitalPort(port);
			MarketState state;
		// For mod-run stock, last is 0, so no supply changes. Refresh, demand checks and the
		// warehouse step still run. Good 0 is always skipped.
		for (int good = 1, last = Rules.ModStock(port) ? 0 : Math.Min(m.currentSupply.Length, m.production.Length); good < last; good++) {
				if (!Rules.GamePriced(good)) {
					if (Rules.GameCycled(good)) {
						// Game-cycled goods follow the game's flow rule, using the market's soft
						// cap override when it is set and the global cap otherwise.
						m.currentSupply[good] += Rules.GameFlow(m.currentSupply[good], m.production[good], m.goodsSoftCapOverride != 0 ? m.goodsSoftCapOverride : DebugMarketTracker.goodsAmountSoftCap, DebugMarketTracker.marketProductionMult, UnityEngine.Random.Range(0f, 0.42f));
					} else {
						// A good's own flow cap wins when positive; otherwise the port cap holds.
						float set = Rules.FlowCap(good, capital); float holds = set > 0 ? set : cap;
						// Example: production 2, a random 0.25 and a flow factor of 1 add 2 × 0.25
						// × 1.05 = 0.525. A production of -2 removes 0.5, since the 1.05 applies
						// only to makers.
						m.currentSupply[good] += m.production[good] * UnityEngine.Random.Range(0.1f, 0.4f) * (float)Rules.FlowFactor(m.currentSupply[good], m.production[good], holds, Rules.CapFlow(good), deficit) * (m.production[good] > 0 ? 1.05f : 1);
					}
				}
			}
			Refresh(m); DemandEntry.Demand.CheckAll();
			state = World.MarketData(port);
			// The flag is cleared before the warehouse drains.
			if (state.blocked) { state.blocked = false; MissionEntry.Missions.DrainWarehouse(m, state); }
			if (EconomyUI.instance) EconomyUI.instance.RefreshPage();
		}
		internal static void UpdateMarket(IslandMarket m) {
			if (!World.Running) return;
			// Frame time is scaled by the game's timescale and by 100 into timer units.
			AdvanceMarket(m, Time.deltaTime * Sun.sun.timescale * 100);
			// The debug open request is handled here because MarketUpdatePatch skips the game's
			// Update for managed markets.
			if (m.debugOpenUI && EconomyUI.instance) { EconomyUI.instance.OpenUI(m); m.debugOpenUI = false; }
		}
		internal static void CaptureReport(IslandMarket m) {
			// Skipped until the world is ready, for unmanaged ports, and while supply has fewer
			// entries than the content's goods.
			if (!World.Ready || !MarketEntry.Supply.Contains(m.GetPortIndex()) || m.currentSupply == null || m.currentSupply.Length < Content.GoodCount) return;
			PriceReport report = m.GetSelfPriceReport(); if (report == null) return;
			// During startup the day comes from the calendar hour, so hour 50 gives day 2.
			if (Startup.Running) report.day = (int)Math.Floor(Startup.CalendarHour / 24);
		// Supply and prices are cloned, while values is the shared array from SharedValues. The
		// report goes into the port's saved report list.
		ReportState state = new ReportState { port = m.GetPortIndex(), day = report.day, approved = report.approved, cap = Cap(m.GetPortIndex()), supply = (float[])m.currentSupply.Clone(), values = SharedValues(m), buy = (int[])report.buyPrices.Clone(), sell = (int[])report.sellPrices.Clone(), surplus = DebugMarketTracker.instance.positivePriceMult, deficit = DebugMarketTracker.instance.negativePriceMult }; Fleet.PutReport(World.MarketData(state.port).reports, state);
	}
}
	/// <summary>
	/// A pack port's market triggers Packs.Refresh instead of Apply.
	/// </summary>
	[HarmonyPatch(typeof(IslandMarket), "Awake")] internal static class MarketAwakePatch { private static void Postfix(IslandMarket __instance) { if (Content.PackRow(__instance.GetPortIndex()) != null) { Packs.Refresh(); return; } Supply.Apply(__instance); } }
	/// <summary>
	/// Returning false skips the game's Start for every market the mod runs.
	/// </summary>
	[HarmonyPatch(typeof(IslandMarket), "Start")] internal static class NoVanillaPreheatPatch { private static bool Prefix(IslandMarket __instance) { return Economy.Vanilla(__instance); } }
	[HarmonyPatch(typeof(IslandMarket), "Update")] internal static class MarketUpdatePatch { private static bool Prefix(IslandMarket __instance) { if (Economy.Vanilla(__instance)) return true; Economy.UpdateMarket(__instance); return false; } }
	[HarmonyPatch(typeof(IslandMarket), "EconCycle")] internal static class CyclePatch { private static bool Prefix(IslandMarket __instance) { if (Economy.Vanilla(__instance)) return true; Economy.Cycle(__instance); return false; } }
	[HarmonyPatch(typeof(DebugMarketTracker), "Update")] internal static class TrackerPatch { private static bool Prefix() { Economy.Configure(); return false; } }
	/// <summary>
	/// Pages refresh only outside a batch and when startup does not block gameplay.
	/// </summary>
	[HarmonyPatch(typeof(EconomyUI), "RefreshPage")] internal static class BatchedPagePatch { private static bool Prefix() { return Economy.BatchDepth == 0 && !Startup.BlocksGameplay; } }
	[HarmonyPatch(typeof(IslandMarket), "HasGood")] internal static class PurchaseAvailabilityPatch { private static bool Prefix(IslandMarket __instance, int goodIndex, ref bool __result) {
		if (Economy.Vanilla(__instance)) return true;
		__result = false;
		// Goods that are never sold, indexes out of range and disallowed origins all answer false.
		if (goodIndex <= 0 || Rules.NeverSold(goodIndex) || __instance.currentSupply == null || goodIndex >= __instance.currentSupply.Length || !Rules.PurchaseOriginAllowed(__instance.GetPortIndex(), goodIndex)) return false;
		PrefabsDirectory directory = PrefabsDirectory.instance;
		if (!directory || !directory.GetGood(goodIndex)) return false;
		// The threshold is the game's own.
		__result = __instance.currentSupply[goodIndex] >= __instance.supplyPurchaseLimit;
		return false; } }
	[HarmonyPatch(typeof(IslandMarket), "GetGoodPriceAtSupply")] internal static class CapPricePatch {
		/// <summary>
		/// The result runs in this order: load this, call Vanilla, branch on true to the bypass
		/// label, then the managed body, then a copy of the game's body starting at that label. The
		/// copy is taken first because Managed removes instructions from code and moves labels off
		/// them.
		/// </summary>
		private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, object generator) {
		var code = instructions.ToList();
		// The generator arrives as object, so DefineLabel is found by reflection, and its return
		// type serves as the label type.
		System.Reflection.MethodInfo defineLabel = generator.GetType().GetMethod("DefineLabel", new System.Type[0]);
			System.Collections.Generic.List<HarmonyLib.CodeInstruction> original = GameCopy(code, () => defineLabel.Invoke(generator, null), defineLabel.ReturnType);
			object bypass = defineLabel.Invoke(generator, null);
			Labels(original[0]).Add(bypass);
			var replacement = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>();
			replacement.Add(new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
			replacement.Add(HarmonyLib.CodeInstruction.Call(typeof(Economy), "Vanilla"));
			replacement.Add(new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Brtrue, bypass));
			replacement.AddRange(Managed(code)); replacement.AddRange(original); return replacement;
		}
		/// <summary>
		/// Reads a CodeInstruction's labels field through reflection.
		/// </summary>
		private static System.Collections.IList Labels(HarmonyLib.CodeInstruction c) { return Fields.Get<System.Collections.IList>(c, "labels"); }
		// A vanilla market runs a copy of the game's own code, its labels renamed.
		internal static System.Collections.Generic.List<HarmonyLib.CodeInstruction> GameCopy(System.Collections.Generic.List<HarmonyLib.CodeInstruction> code, System.Func<object> define, System.Type labelType) {
			var renamed = new System.Collections.Generic.Dictionary<object, object>();
			System.Func<object, object> rename = old => { object found; if (!renamed.TryGetValue(old, out found)) renamed[old] = found = define(); return found; };
			var copy = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(code.Count);
			foreach (HarmonyLib.CodeInstruction c in code) {
				object operand = c.operand;
				if (operand != null && operand.GetType() == labelType) operand = rename(operand);
				else if (operand is System.Array a && a.GetType().GetElementType() == labelType) { System.Array targets = System.Array.CreateInstance(labelType, a.Length); for (int i = 0; i < a.Length; i++) targets.SetValue(rename(a.GetValue(i)), i); operand = targets; }
				HarmonyLib.CodeInstruction made = new HarmonyLib.CodeInstruction(c.opcode, operand); System.Collections.IList labels = Labels(made);
				foreach (object l in Labels(c)) labels.Add(rename(l));
				made.blocks.AddRange(c.blocks);
				copy.Add(made);
			}
			return copy;
		}
		private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Managed(System.Collections.Generic.List<HarmonyLib.CodeInstruction> code) {
			var deficitField = HarmonyLib.AccessTools.Field(typeof(DebugMarketTracker), "negativePriceMult");
			// Throws unless the shortage multiplier is loaded exactly once.
			if (code.FindIndex(c => c.LoadsField(deficitField)) < 0 || code.Count(c => c.LoadsField(deficitField)) != 1) throw new System.InvalidOperationException("Expected one native shortage margin");
		// When priceVariationMult is used, each multiplier load must be followed by ldloc, ldfld
		// priceVariationMult, mul, ldc.r4 1.15, mul, stloc. The five instructions after the load
		// are removed, so the loaded multiplier is stored directly. Any other shape, or a label or
		// block on a removed instruction, throws.
		if (code.Any(c => c.operand is System.Reflection.FieldInfo f && f.DeclaringType == typeof(Good) && f.Name == "priceVariationMult")) {
			foreach (string name in new[] { "positivePriceMult", "negativePriceMult" }) {
				var field = HarmonyLib.AccessTools.Field(typeof(DebugMarketTracker), name);
				int start = code.FindIndex(c => c.LoadsField(field));
				if (start < 0 || code.Count(c => c.LoadsField(field)) != 1 || start + 6 >= code.Count || !code[start + 1].opcode.Name.StartsWith("ldloc")) throw new System.InvalidOperationException("Native " + name + " does not match the reviewed 0.39 calculation");
				if (code[start + 2].operand is System.Reflection.FieldInfo multiplier && multiplier.DeclaringType == typeof(Good) && multiplier.Name == "priceVariationMult" && code[start + 3].opcode == System.Reflection.Emit.OpCodes.Mul && code[start + 4].opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && object.Equals(code[start + 4].operand, 1.15f) && code[start + 5].opcode == System.Reflection.Emit.OpCodes.Mul && code[start + 6].opcode.Name.StartsWith("stloc") && !code.Skip(start + 1).Take(5).Any(c => Fields.Get<System.Collections.ICollection>(c, "labels").Count != 0 || c.blocks.Count != 0)) code.RemoveRange(start + 1, 5); else throw new System.InvalidOperationException("Native " + name + " does not match the reviewed 0.39 calculation");
			}
			if (code.Any(c => c.operand is System.Reflection.FieldInfo f && f.DeclaringType == typeof(Good) && f.Name == "priceVariationMult")) throw new System.InvalidOperationException("Unrecognized native price variation remains"); }
		int limits = 0, curves = 0;
		for (int i = 0; i < code.Count; i++) {
			HarmonyLib.CodeInstruction c = code[i];
			// The soft cap load becomes PricingCap(this, arg 1), with the old labels and blocks
			// moved onto the first new instruction.
			if (c.LoadsField(HarmonyLib.AccessTools.Field(typeof(DebugMarketTracker), "goodsAmountSoftCap"))) { var swap = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0); swap.MoveLabelsFrom(c); swap.MoveBlocksFrom(c); yield return swap; yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1); yield return HarmonyLib.CodeInstruction.Call(typeof(Economy), "PricingCap"); limits++; }
			else if (c.Calls(HarmonyLib.AccessTools.Method(typeof(UnityEngine.Mathf), "InverseLerp"))) { var swap = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1); swap.MoveLabelsFrom(c); swap.MoveBlocksFrom(c); yield return swap; yield return HarmonyLib.CodeInstruction.Call(typeof(PriceCurves), "NativeInverseResponse"); curves++; }
			else yield return c;
			// After each multiplier load, the loaded value and argument 1 go through PriceCurves,
			// which leaves the adjusted value in its place.
			if (c.LoadsField(HarmonyLib.AccessTools.Field(typeof(DebugMarketTracker), "positivePriceMult"))) { yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1); yield return HarmonyLib.CodeInstruction.Call(typeof(PriceCurves), "SurplusMultiplier"); }
			if (c.LoadsField(deficitField)) { yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1); yield return HarmonyLib.CodeInstruction.Call(typeof(PriceCurves), "DeficitMultiplier"); }
		}
			// Throws unless exactly one soft cap load and two InverseLerp calls were replaced.
			if (limits != 1 || curves != 2) throw new System.InvalidOperationException("Price curve integration does not match this game version");
		}
	}
}
