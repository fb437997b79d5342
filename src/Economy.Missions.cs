using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace EconomyOverhaul
{
    // Mission board: which ports carry missions, how their rewards are scaled, when a
    // load counts as delivered, and the warehouse that supplies the crates.
    internal static class Missions
    {
        // The item being delivered, available to the transpiled gold accounting.
        [ThreadStatic]
        internal static Good Delivering;

        // Offers are generated once per port and board, and kept until Reset.
        private static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Mission>> offers =
            new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Mission>>();
        // Whether each generated offer came from the world board.
        private static readonly System.Collections.Generic.Dictionary<Mission, bool> sources =
            new System.Collections.Generic.Dictionary<Mission, bool>();
        // Modifiers rolled for each offer, which cannot be re-derived once it is chosen.
        private static readonly System.Collections.Generic.Dictionary<Mission, MissionModifier> offerModifiers =
            new System.Collections.Generic.Dictionary<Mission, MissionModifier>();
        // What a cargo offer was first drawn with: its crate count and its price.
        private static readonly System.Collections.Generic.Dictionary<Mission, Tuple<int, int>> offered =
            new System.Collections.Generic.Dictionary<Mission, Tuple<int, int>>();
        internal static readonly System.Collections.Generic.HashSet<int> DeliveredItems =
            new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// The directory instance whose goods already carry the reputation gates.
        /// </summary>
        private static PrefabsDirectory gated;
        internal static void Reset()
        {
            offers.Clear();
            sources.Clear();
            offerModifiers.Clear();
            offered.Clear();
            Board.Changed();
            Delivering = null;
        }

        // Ports the mod does not claim keep the vanilla board.
        internal static bool Vanilla(IslandMissionOffice office) => !Content.Claims(office.GetPort());

        // Only missions between ports the rules keep are tracked.
        internal static bool Tracked(Mission m) =>
            Rules.MissionKept(m.originPort.portIndex, m.destinationPort.portIndex);

        // How many crates the offer was first drawn with: from the offer memory while it is
        // unaccepted, from the saved record once accepted.
        internal static int OfferedCount(Mission m)
        {
            if (m == null) return 0;
            if (m.missionIndex < 0)
                return offered.TryGetValue(m, out Tuple<int, int> hidden) ? hidden.Item1 : m.goodCount;
            MissionState record = Record(m);
            // record.offered is zero when the count was never changed, so the mission's own count
            // is the first draw. Drawn 6 and chosen 4 gives 6. Drawn 6 and kept at 6 also gives 6.
            return record != null && record.offered > 0 ? record.offered : m.goodCount;
        }

        // The total of the offer as first drawn, whatever has been chosen since.
        internal static int OfferedTotal(Mission m) =>
            m != null && m.missionIndex < 0 && offered.TryGetValue(m, out Tuple<int, int> hidden)
                ? hidden.Item2
                : m == null ? 0 : m.totalPrice;

        // Only an unaccepted cargo offer drawn with more than one crate, whose modifiers
        // do not lock the quantity.
        internal static bool CanChoose(Mission m)
        {
            // Postal offers never get a first-draw entry, and a first draw of one crate leaves
            // nothing to choose.
            if (m == null || m.missionIndex >= 0 || Postal(m) ||
                !offered.TryGetValue(m, out Tuple<int, int> hidden) || hidden.Item1 <= 1)
                return false;
            Info(m, out MissionCategory _, out MissionModifier modifiers);
            return !Rules.QuantityLocked(modifiers);
        }

        // Sizes the crate count within the first draw; the price is the matching share
        // of the first draw's total.
        internal static bool Choose(Mission m, int delta)
        {
            if (!CanChoose(m)) return false;
            Tuple<int, int> hidden = offered[m];
            int count = Rules.ChosenCount(m.goodCount + delta, hidden.Item1);
            // An unchanged count returns false, so callers know nothing needs refreshing.
            if (count == m.goodCount) return false;
            m.goodCount = count;
            // The price always comes from the first draw's total, not the current one, so stepping
            // back and forth cannot drift through rounding.
            m.totalPrice = Rules.ChosenShare(hidden.Item2, count, hidden.Item1);
            m.pricePerKm = m.totalPrice / m.distance;
            return true;
        }

        internal static bool Postal(Mission m)
        {
            if (m?.goodPrefab == null) return false;
            SaveablePrefab prefab = m.goodPrefab.GetComponent<SaveablePrefab>();
            return prefab && (prefab.prefabIndex == 221 ||
                              prefab.prefabIndex == 238 ||
                              prefab.prefabIndex == 239);
        }

        // The record that produced an accepted mission, found by its saved shape.
        internal static MissionState Record(Mission m)
        {
            // Unaccepted offers return before goodPrefab is read. The match includes totalPrice,
            // so anything that changes an accepted mission's price must change the record's too.
            if (m == null || m.missionIndex < 0) return null;
            int prefab = m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex;
            return World.State.missions.Find(s => s.slot == m.missionIndex &&
                                                  s.origin == m.originPort.portIndex && s.destination == m.destinationPort.portIndex &&
                                                  s.prefab == prefab && s.dueDay == m.dueDay && s.totalPrice == m.totalPrice);
        }

        internal static void Accepted(Mission m)
        {
            // Only a mission that actually sits in the player's slot is recorded.
            if (m.missionIndex < 0 || PlayerMissions.missions[m.missionIndex] != m) return;
            // Cargo missions keep a record per slot, replacing whatever the slot held before.
            if (!Postal(m) && Tracked(m))
            {
                // At most one record per slot.
                World.State.missions.RemoveAll(s => s.slot == m.missionIndex);
                World.State.missions.Add(new MissionState
                {
                    slot = m.missionIndex, origin = m.originPort.portIndex,
                    destination = m.destinationPort.portIndex, prefab = m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex,
                    dueDay = m.dueDay, totalPrice = m.totalPrice,
                    world = sources.TryGetValue(m, out bool w) ? w : m.distance >= 140f,
                    creditedDeliveries = m.GetDeliveredCount(),
                    category = (int)Category(m), modifiers = offerModifiers.TryGetValue(m, out MissionModifier o) ? (int)o : 0,
                    offered = offered.TryGetValue(m, out Tuple<int, int> before) && before.Item1 != m.goodCount ? before.Item1 : 0
                });
            }
            Board.Changed();
            int origin = m.originPort.portIndex;
            bool ocean = sources.TryGetValue(m, out bool world) ? world : m.distance >= 140f;
            // Both boards of the origin port are searched, the accepted mission's own board first.
            // This matches the keys Generate uses.
            List<Mission>[] runs = new[] { origin * 2 + (ocean ? 1 : 0), origin * 2 + (ocean ? 0 : 1) }
                .Where(offers.ContainsKey).Select(k => offers[k]).ToArray();
            // Removes the accepted offer, any other offer of the same route and good, and null
            // entries.
            foreach (List<Mission> list in runs) list.RemoveAll(x =>
                x == null || (x.originPort == m.originPort && x.destinationPort == m.destinationPort && x.goodPrefab == m.goodPrefab));

            // Postal missions draw nothing from the warehouse.
            if (Postal(m)) return;

            // Other offers of the same good from this port draw on the same warehouse
            // crates; drop those the remaining stock no longer covers.
            int good = GoodIndex(m);
            IslandMissionOffice office = m.originPort.GetComponent<IslandMissionOffice>();
            int[] warehouse = office ? office.GetData() : null;
            Mission[] asks = runs.SelectMany(l => l.Where(x => !Postal(x) && GoodIndex(x) == good)).ToArray();
            // Each rival is weighed by its first-draw crate count against the crates of this good
            // in the origin warehouse, which is zero when the port has no office.
            bool[] keep = Rules.KeepAfterAccept(asks.Select(OfferedCount).ToArray(),
                warehouse == null ? 0 : warehouse.Count(x => x == good));
            // keep is aligned by index with asks.
            var drop = new HashSet<Mission>(asks.Where((x, i) => !keep[i]));
            if (drop.Count > 0) foreach (List<Mission> l in runs) l.RemoveAll(drop.Contains);
        }

        // Restocks the destination per delivered item and awards the ports' capacity once
        // the whole load has arrived.
        internal static void Delivered(Mission m)
        {
            if (!World.Ready || Postal(m) || !Tracked(m)) return;
            MissionState record = Record(m);
            if (record == null)
            {
                record = new MissionState
                {
                    slot = m.missionIndex, origin = m.originPort.portIndex,
                    destination = m.destinationPort.portIndex, prefab = m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex,
                    dueDay = m.dueDay, totalPrice = m.totalPrice,
                    world = m.distance >= 140f,
                    // Only the delivery in hand is credited for a mission tracked late.
                    creditedDeliveries = Math.Max(0, m.GetDeliveredCount() - 1)
                };
                World.State.missions.Add(record);
            }
            int delivered = m.GetDeliveredCount();
            // Only deliveries not yet credited count, so a repeated call at the same delivered
            // count adds nothing.
            int step = delivered - record.creditedDeliveries;
            if (step > 0)
            {
                int good = PrefabsDirectory.ItemToGoodIndex(record.prefab);
                IslandMarket market = World.Market(record.destination);
                if (market && good > 0 && good < market.currentSupply.Length)
                {
                    // Each newly delivered item adds half a unit of supply at the destination;
                    // three new crates add 1.5.
                    market.currentSupply[good] += 0.5f * step;
                    MarketEntry.Economy.Refresh(market);
                    // The demand check is skipped while startup is running.
                    if (!Startup.Running) DemandEntry.Demand.Check(record.destination, good);
                }
                record.creditedDeliveries = delivered;
            }

            if (delivered >= m.goodCount && !record.awarded)
            {
                var category = (MissionCategory)record.category;
                var modifiers = (MissionModifier)record.modifiers;
                // Set before the awards so a later call for the same record cannot award again.
                record.awarded = true;
                // Each award is scaled by ChosenShare against record.offered, which is zero unless
                // the crate count was changed from the first draw.
                MarketEntry.Economy.Award(record.origin,
                    Rules.ChosenShare(Rules.CapacityAward(category, record.world, true) +
                        Rules.ModifierCapacity(category, modifiers, true), m.goodCount, record.offered));
                MarketEntry.Economy.Award(record.destination,
                    Rules.ChosenShare(Rules.CapacityAward(category, record.world, false) +
                        Rules.ModifierCapacity(category, modifiers, false), m.goodCount, record.offered));
            }
        }

        internal static MissionCategory Category(Mission m)
        {
            if (m?.goodPrefab == null || Postal(m)) return MissionCategory.None;
            return Rules.Category(PrefabsDirectory.ItemToGoodIndex(m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex));
        }
        internal static void ApplyRepGates()
        {
            // Gates are applied once per directory instance and again if the instance is replaced.
            if (!PrefabsDirectory.instance || gated == PrefabsDirectory.instance) return;
            gated = PrefabsDirectory.instance;
            // Good 0 is skipped; in the warehouse arrays 0 marks an empty slot.
            for (int good = 1; good < Content.GoodCount; good++)
            {
                if (Rules.Category(good) == MissionCategory.None) continue;
                ShipItem item = PrefabsDirectory.instance.GetGood(good);
                Good data = item ? item.GetComponent<Good>() : null;
                if (data) data.requiredRepLevel = Rules.GoodRep(good);
            }
        }
        internal static bool IsWorld(Mission m) => Record(m) is MissionState record ? record.world
            : sources.TryGetValue(m, out bool world) ? world : m.distance >= 140f;

        // Category and modifiers: the saved record for an accepted mission, the offer
        // memory for an unaccepted one.
        internal static void Info(Mission m, out MissionCategory category, out MissionModifier modifiers)
        {
            category = MissionCategory.None;
            modifiers = MissionModifier.None;
            if (m == null || Postal(m)) return;
            if (Record(m) is MissionState record) { category = (MissionCategory)record.category; modifiers = (MissionModifier)record.modifiers; return; }
            // An accepted mission without a record (untracked) gets no category or modifiers,
            // since the offer memory no longer applies to it.
            if (m.missionIndex >= 0) return;
            category = Category(m);
            offerModifiers.TryGetValue(m, out modifiers);
        }

        // Ordinary missions pay by cargo condition. Pristine and fragile missions pay the
        // full gold when the cargo kept its condition, otherwise half, scaled by condition.
        internal static int DeliveryGold(Mission m, int gold, ShipItem item)
        {
            Info(m, out MissionCategory _, out MissionModifier modifiers);
            float condition = WaterEntry.CargoCondition.Factor(item);
            bool pristine = (modifiers & MissionModifier.Pristine) != 0, fragile = (modifiers & MissionModifier.Fragile) != 0;
            // With gold 100 and condition 0.8, an ordinary mission pays 80. A pristine one pays
            // 100 when kept and 40 when not.
            if (!pristine && !fragile) return Mathf.RoundToInt(gold * condition);
            if (!Kept(item, pristine)) return Mathf.RoundToInt(gold / 2f * condition);
            return gold;
        }

        // Pristine cargo must stay dry; fragile cargo must take no impact damage.
        private static bool Kept(ShipItem item, bool pristine) => pristine
            ? Rules.WaterHintPercent(WaterEntry.CargoCondition.Health(item)) == 0
            : Rules.DamagePercent(WaterEntry.CargoCondition.Impact(item)) == 0;

        private static bool Ruined(ShipItem item, bool pristine) => pristine
            ? Rules.WaterHintPercent(WaterEntry.CargoCondition.Health(item)) == 100
            : Rules.DamagePercent(WaterEntry.CargoCondition.Impact(item)) == 100;

        internal static int DeliveryReputation(Mission m, int rep, ShipItem item)
        {
            Info(m, out MissionCategory category, out MissionModifier modifiers);
            bool pristine = (modifiers & MissionModifier.Pristine) != 0, fragile = (modifiers & MissionModifier.Fragile) != 0;
            // The ruin penalties replace the reward and apply even when the base reputation is
            // zero or negative.
            if (item && pristine && Ruined(item, true)) return Rules.PristineRuinedRep;
            if (item && fragile && Ruined(item, false)) return Rules.FragileRuinedRep;
            // Non-positive reputation passes through unscaled.
            if (rep <= 0) return rep;
            float scale = Rules.CategoryReputation(category) *
                          ((modifiers & MissionModifier.Bulk) != 0 ? 2 : 1) * Rules.RepScale(m.goodCount, OfferedCount(m));
            // Without an item the cargo is assumed kept: pristine and fragile together give four
            // times, one of them twice. With an item, a kept load doubles only once.
            if (!item) scale *= (pristine ? 2 : 1) * (fragile ? 2 : 1);
            else if ((pristine || fragile) && Kept(item, pristine)) scale *= 2f;
            else scale *= WaterEntry.CargoCondition.Factor(item);
            return Mathf.RoundToInt(rep * scale);
        }

        // With fragile missions switched off, accepted and offered missions lose the
        // modifier along with its price bonus, and stowed cargo loses its fragile flag.
        internal static void DropFragile()
        {
            if (Settings.FragileEnabled || !World.Ready) return;
            if (PlayerMissions.missions != null) foreach (Mission m in PlayerMissions.missions)
            {
                MissionState record = Record(m);
                if (record == null || (record.modifiers & (int)MissionModifier.Fragile) == 0) continue;
                record.modifiers &= ~(int)MissionModifier.Fragile;
                // The record's total is updated with the mission's, otherwise Record would no
                // longer find it by its saved shape.
                m.totalPrice = record.totalPrice = Mathf.RoundToInt(m.totalPrice / 2f);
                m.pricePerKm = m.totalPrice / m.distance;
            }
            foreach (Mission m in offerModifiers.Keys.ToList())
            {
                // Accepted missions were handled through their records above; only unaccepted
                // offers are changed here.
                if (m.missionIndex >= 0 || (offerModifiers[m] & MissionModifier.Fragile) == 0) continue;
                offerModifiers[m] &= ~MissionModifier.Fragile;
                m.totalPrice = Mathf.RoundToInt(m.totalPrice / 2f);
                m.pricePerKm = m.totalPrice / m.distance;
                // The first draw's total is halved too, so later shares taken by Choose match the
                // reduced price.
                if (offered.TryGetValue(m, out Tuple<int, int> before))
                    offered[m] = new Tuple<int, int>(before.Item1, Mathf.RoundToInt(before.Item2 / 2f));
            }
            Board.Changed();
            foreach (CargoState stowed in World.Cargo.Values) stowed.fragile = false;
        }

        // Restored mission names get their modifier prefix back.
        internal static void Loaded()
        {
            // Fragile is dropped first so a removed modifier does not get its prefix restored.
            DropFragile();
            if (PlayerMissions.missions == null) return;
            foreach (Mission m in PlayerMissions.missions)
            {
                Info(m, out MissionCategory _, out MissionModifier modifiers);
                string prefix = Rules.ModifierPrefix(modifiers);
                // The prefix test keeps repeated loads from stacking the same prefix.
                if (prefix.Length > 0 && !m.missionName.StartsWith(prefix)) m.missionName = prefix + m.missionName;
            }
        }

        // Runs the warehouse clock with game time.
        internal static void Warehouse(IslandMissionOffice office)
        {
            if (!World.Running) return;
            AdvanceWarehouse(office, Time.deltaTime * Sun.sun.timescale * 125f);
        }

        internal static void AdvanceWarehouse(IslandMissionOffice office, double elapsed)
        {
            IslandMarket m = office.GetComponent<IslandMarket>();
            if (!m || !MarketEntry.Supply.Contains(m.GetPortIndex())) return;
            MarketState s = World.MarketData(m.GetPortIndex());
            if (s.blocked) return;
            if (office.debugRunCycle)
            {
                // A debug request runs a cycle right away.
                office.debugRunCycle = false;
                s.warehouseTimer = Math.Min(0, s.warehouseTimer);
            }
            // Each cycle sets the pending refills to three, replacing any left over; the last
            // delegate reports when the warehouse has blocked.
            SimulationClock.Advance(ref s.warehouseTimer, elapsed, 333.33331750085034, 8,
                (m, s), x => { x.Item2.pending = 3; DrainWarehouse(x.Item1, x.Item2); }, x => x.Item2.blocked);
        }

        // Refills the pending number of warehouse slots in turn, selling back what a slot
        // held; when nothing can be loaded the warehouse blocks.
        internal static void DrainWarehouse(IslandMarket m, MarketState s)
        {
            IslandMissionOffice office = m.GetComponent<IslandMissionOffice>();
            if (!office || !office.enabled) return;
            // Fit the warehouse to the port's current capacity first.
            int[] goods = Resize(m, office, s);
            // Wraps the slot in case the resize shrank the warehouse.
            s.slot %= goods.Length;
            // Only goods the market both has in supply and lists can be loaded.
            int ceiling = Math.Min(m.production.Length, m.currentSupply.Length);
            bool[] listed = new bool[ceiling];
            while (s.pending > 0)
            {
                // Recomputed each turn because selling and buying change supply.
                for (int i = 1; i < ceiling; i++) listed[i] = m.currentSupply[i] > 0 && m.HasGood(i);
                // The slot being refilled is left out of the counts, so the crate it holds does
                // not weigh against replacing it.
                int pick = Rules.WarehousePick(Counts(goods, s.slot, ceiling), m.production, listed,
                    goods.Length, UnityEngine.Random.value);
                if (pick == 0) { s.blocked = true; return; } // nothing listed to load
                // A negative pick, or the good already in the slot, leaves the slot as it is, but
                // it still counts against pending.
                if (pick > 0 && pick != goods[s.slot])
                {
                    // The old crate is sold back before the new one is bought.
                    if (goods[s.slot] != 0) m.SellGood(goods[s.slot]);
                    goods[s.slot] = pick;
                    m.PurchaseGood(pick);
                }
                s.slot = (s.slot + 1) % goods.Length;
                s.pending--;
            }
        }

        private static int[] Counts(int[] goods, int skip, int size)
        {
            var counts = new int[size];
            for (int i = 0; i < goods.Length; i++)
                if (i != skip && goods[i] > 0 && goods[i] < size) counts[goods[i]]++;
            return counts;
        }

        // Fits the warehouse to the port's capacity: crates are packed to the front and
        // those that no longer fit are sold back.
        internal static int[] Resize(IslandMarket m, IslandMissionOffice office, MarketState s)
        {
            int[] warehouse = office.GetData() ?? new int[0];
            int cap = Rules.WarehouseCapacity(MarketEntry.Economy.Cap(m.GetPortIndex()));
            // A warehouse already at capacity is returned untouched, keeping its slot.
            if (warehouse.Length == cap) return warehouse;
            var resized = new int[cap];
            int kept = 0;
            foreach (int good in warehouse)
                if (good != 0 && kept < cap) resized[kept++] = good;
                else if (good != 0) m.SellGood(good);
            office.LoadData(resized);
            s.slot = kept % cap;
            return resized;
        }

        // A fresh load of the warehouse, drawn from what the market produces.
        internal static void Prefill(IslandMarket m, IslandMissionOffice office, MarketState s)
        {
            int cap = Rules.WarehouseCapacity(MarketEntry.Economy.Cap(m.GetPortIndex()));
            int filled = 0;
            var warehouse = new int[cap];
            var counts = new int[m.production.Length];
            // A prefill may draw any good the market produces, whatever its current supply.
            bool[] all = Enumerable.Repeat(true, m.production.Length).ToArray();
            // Only PrefillSlots of the slots are filled; the rest stay empty, and a pick of zero
            // or less ends early.
            for (; filled < Rules.PrefillSlots(cap); filled++)
            {
                int pick = Rules.WarehousePick(counts, m.production, all, cap, UnityEngine.Random.value);
                if (pick <= 0) break;
                warehouse[filled] = pick;
                counts[pick]++;
            }
            office.LoadData(warehouse);
            s.slot = filled % cap;
            // A fresh load unblocks the warehouse.
            s.blocked = false;
        }

        // Sells back the crates the market takes, warns about those it does not list, and
        // fills the warehouse afresh.
        internal static void Migrate(IslandMarket m, IslandMissionOffice office, MarketState s)
        {
            int[] warehouse = office.GetData() ?? new int[0];
            int[] sold = Rules.MigrationSales(warehouse, m.currentSupply?.Length ?? 0);
            // Crates in the warehouse that MigrationSales did not return for sale.
            int over = warehouse.Count(g => g > 0) - sold.Length;
            if (over > 0) Plugin.Log.LogWarning("Warehouse migration at port " + m.GetPortIndex()
                + ": " + over + " crate(s) of goods the market does not list were not sold back.");
            // The depth is restored in finally, even when a sale throws.
            MarketEntry.Economy.BatchDepth++;
            try { foreach (int good in sold) m.SellGood(good); } finally { MarketEntry.Economy.BatchDepth--; }
            Prefill(m, office, s);
        }

        // Builds a port's offers once per board and serves one page of the board's view.
        internal static Mission[] Generate(IslandMissionOffice office, int page, bool world)
        {
            IslandMarket m = office.GetComponent<IslandMarket>();
            // Unclaimed ports and a prepared uninstall get an empty page of five.
            if (!m || !MarketEntry.Supply.Contains(m.GetPortIndex()) || Uninstall.Prepared) return new Mission[5];
            MarketEntry.Economy.EnsureKnownPrices(m, 0, false);
            // Two boards per port: the port index times two, plus one for the world board.
            int key = m.GetPortIndex() * 2 + (world ? 1 : 0);
            if (!offers.TryGetValue(key, out List<Mission> all))
            {
                all = Build(office, world);
                offers.Add(key, all);
                foreach (Mission item in all) sources[item] = world;
            }
            List<Mission> shown = Board.View(all);
            m.GetPort().SetMissonCount(shown.Count);
            var page5 = new Mission[5];
            for (int i = 0; i < 5; i++)
                if (page * 5 + i >= 0 && page * 5 + i < shown.Count) page5[i] = shown[page * 5 + i];
            return page5;
        }

        private static int GoodIndex(Mission m) =>
            PrefabsDirectory.ItemToGoodIndex(m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex);

        // Rolls each offer's modifiers from the origin's reputation level, adds the fragile
        // roll per good, and applies their effect on size, pay, due day and name.
        private static void ApplyModifiers(int[] warehouse, List<Mission> list, int level)
        {
            MissionCategory[] categories = list.Select(Category).ToArray();
            bool[] cold = list.Select(x => !Postal(x) &&
                                           !WaterEntry.CargoCondition.WaterProof(GoodIndex(x))).ToArray();
            bool[] bulk = list.Select(x => !Postal(x) &&
                Rules.BulkDoubles(x.goodCount, warehouse.Count(w => w == GoodIndex(x)))).ToArray();
            MissionModifier[] modifiers = Rules.RollModifiers(categories, cold, level, () => UnityEngine.Random.value, bulk);
            for (int i = 0; i < list.Count; i++)
            {
                Mission m = list[i];
                MissionCategory category = categories[i];
                MissionModifier rolled = modifiers[i];
                if (Settings.FragileEnabled && !Postal(m))
                {
                    float chance = Rules.FragileOdds(GoodIndex(m));
                    // A chance of 1 or more always adds fragile without drawing a random value; a
                    // chance of 0 never does.
                    if (chance >= 1 || (chance > 0 && UnityEngine.Random.value < chance)) rolled |= MissionModifier.Fragile;
                }
                if (rolled == MissionModifier.None) continue;
                if ((rolled & MissionModifier.Bulk) != 0)
                {
                    int doubled = 2 * m.goodCount;
                    // BulkGold is given the count before doubling, so goodCount is changed only
                    // afterwards.
                    m.totalPrice = Rules.BulkGold(m.totalPrice, m.goodCount, doubled);
                    m.goodCount = doubled;
                }
                // The modifier multiplier applies to the price after the bulk adjustment.
                m.totalPrice *= Rules.ModifierGold(rolled);
                if ((rolled & MissionModifier.Rush) != 0) m.dueDay = GameState.day +
                    Rules.RushDays(m.distance, Rules.RushKnots(category), Sun.sun.GetRealtimeDayLength());
                m.missionName = Rules.ModifierPrefix(rolled) + m.missionName;
                // Only offers that rolled something are stored. Others are missing from
                // offerModifiers, so Info falls back to MissionModifier.None for them.
                offerModifiers[m] = rolled;
            }
        }

        private static bool Already(Port origin, Port dest, GameObject prefab) =>
            PlayerMissions.missions != null && PlayerMissions.missions.Any(m => m != null && m.originPort == origin && m.destinationPort == dest && m.goodPrefab == prefab);

        private static System.Collections.Generic.List<Mission> Build(IslandMissionOffice office, bool world)
        {
            IslandMarket market = office.GetComponent<IslandMarket>();
            if (!market) return new System.Collections.Generic.List<Mission>();
            MarketEntry.Economy.EnsureKnownPrices(market, 0, false);

            Port origin = market.GetPort();
            var list = new System.Collections.Generic.List<Mission>();
            int[] warehouse = office.GetData() ?? new int[0];
            // Each cargo offer's profit per crate, map and category, so it can be priced
            // again once pruning has cut its crate count.
            var bases = new System.Collections.Generic.Dictionary<Mission, Tuple<float, bool, MissionCategory>>();
            if (!Rules.MissionsFrom(origin.portIndex)) return list;
            int level = MarketEntry.Reputations.PortLevel(origin);

            // Crates of each good held in the warehouse.
            var inventory = new int[market.currentSupply.Length];
            foreach (int good in warehouse) if (good > 0 && good < inventory.Length) inventory[good]++;

            foreach (Port dest in Port.ports)
            {
                // Every other destination the rules allow, with an approved price report the
                // port has from the traders, on this board and within the account's reach.
                if (!dest || dest == origin || !Rules.DestinationPort(dest.portIndex) ||
                    !MarketEntry.Supply.Contains(dest.portIndex)) continue;
                ReportState report = Fleet.Report(World.MarketData(origin.portIndex).reports, dest.portIndex);
                if (report == null || !report.approved) continue;
                float distance = Mission.GetDistance(origin, dest);
                // Keeps only destinations on this board's side of the 140 distance split.
                if ((distance >= 140f) != world) continue;
                if (distance > MarketEntry.Reputations.MaxDistance(MarketEntry.Reputations.Account(origin))) continue;
                bool ocean = Mission.UseOceanMapFor(origin, dest);

                // One offer per worthwhile good in stock.
                int offerCount = 0;
                for (int good = 1; good < market.currentSupply.Length; good++)
                {
                    MissionCategory category = Rules.Category(good);
                    if (category == MissionCategory.None) continue;
                    // The level's cargo size for the category, but never more crates than
                    // the warehouse holds.
                    int count = System.Math.Min(Rules.MissionCargo(level, category), inventory[good]);
                    if (count <= 0) continue;
                    ShipItem item = PrefabsDirectory.instance.GetGood(good);
                    if (!item) continue;
                    Good goodData = item.GetComponent<Good>();
                    // Skips goods the player already carries on this route.
                    if (!goodData || goodData.requiredRepLevel > level || Already(origin, dest, item.gameObject)) continue;
                    float profit = report.sell[good] - market.GetGoodPrice(good);
                    if (!Rules.MissionWorthwhile(profit * count, distance)) continue;
                    Mission mission = new Mission(origin, dest, item.gameObject, count, Rules.MissionTotal(profit, count, distance, ocean, category),
                        1, 0, origin.GetDueDay(dest, goodData));
                    list.Add(mission);
                    bases[mission] = new Tuple<float, bool, MissionCategory>(profit, ocean, category);
                    offerCount++;
                }
                ShipItem parcel = PrefabsDirectory.instance.GetGood(51);
                if (parcel && !Already(origin, dest, parcel.gameObject))
                    list.Add((Mission)Fields.Call(office, "GenerateMailMission", new object[] { parcel.GetComponent<Good>(), dest, distance, offerCount }));
            }
            // Best pay per distance first, before pruning and the pay cut.
            list.Sort((a, b) => b.pricePerKm.CompareTo(a.pricePerKm));
            // Crate counts before pruning, so offers it cut down can be priced again.
            var sized = list.ToDictionary(x => x, x => x.goodCount);
            list = (System.Collections.Generic.List<Mission>)Fields.Call(office, "PruneNoSupplyMissions", new object[] { list });
            var unworthy = new HashSet<Mission>();
            foreach (Mission m in list)
            {
                if (!bases.TryGetValue(m, out Tuple<float, bool, MissionCategory> basis) ||
                    m.goodCount >= sized[m]) continue;
                if (!Rules.MissionWorthwhile(basis.Item1 * m.goodCount, m.distance)) unworthy.Add(m);
                else { m.totalPrice = Rules.MissionTotal(basis.Item1, m.goodCount, m.distance, basis.Item2, basis.Item3);
                    m.pricePerKm = m.totalPrice / m.distance; }
            }
            if (unworthy.Count > 0) list = list.Where(x => !unworthy.Contains(x)).ToList();
            bool[] keep = Rules.KeepOffersByPay(list.Select(x => x.pricePerKm).ToArray(),
                list.Select(Postal).ToArray(), Rules.MissionListCap);
            list = list.Where((x, i) => keep[i]).ToList();
            // Modifiers are rolled after pruning and before the currency conversion.
            ApplyModifiers(warehouse, list, level);
            // Prices in the destination's currency.
            foreach (Mission m in list)
            {
                m.totalPrice = CurrencyMarket.instance.GetSellPriceInCurrency(m.destinationPort.region, m.totalPrice, false);
                m.pricePerKm = m.totalPrice / m.distance;
                // Cargo only - postal lines have no choice of crate count.
                if (!Postal(m)) offered[m] = new Tuple<int, int>(m.goodCount, m.totalPrice);
            }
            return list;
        }
    }
}
