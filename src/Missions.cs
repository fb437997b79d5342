/*
 * Builds each port's delivery offers from its warehouse stock, lets the buyer shrink an offer,
 * tracks accepted missions across restarts, and credits markets as cargo arrives. Build lists
 * routes and goods, prices them, prunes them, applies the day's modifiers and converts rewards to
 * the destination's currency; Generate caches the result per port and board and hands it out five
 * at a time. The offers, sources, offerModifiers and offered tables are keyed by Mission instance
 * and only Reset clears them. Once a mission is accepted, a MissionState in World.State takes
 * over, and Record finds it again for delivery, gold and reputation. The warehouse is restocked by
 * a clock-driven drain that buys and sells through the port's market.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class Missions
    {
        /// <summary>
        /// Keyed by port * 2 plus 1 for the wider world board, so port 3's local board is key 6 and
        /// its world board key 7.
        /// </summary>
        private static readonly Dictionary<int, List<Mission>> offers = new Dictionary<int, List<Mission>>();
        /// <summary>
        /// The board each offer was built for, true for the wider world board; read before falling
        /// back to the distance test.
        /// </summary>
        private static readonly Dictionary<Mission, bool> sources = new Dictionary<Mission, bool>();
        /// <summary>
        /// Only offers that ended up with a modifier get an entry. Entries stay after acceptance,
        /// but Info reads them only while the mission is still on the board.
        /// </summary>
        private static readonly Dictionary<Mission, MissionModifier> offerModifiers = new Dictionary<Mission, MissionModifier>();
        // The size in slots and total gold of each offer as it was generated, before the buyer chose a size.
        private static readonly Dictionary<Mission, (int count, int total)> offered = new Dictionary<Mission, (int count, int total)>();

        internal static readonly HashSet<int> DeliveredItems = new HashSet<int>();

        /// <summary>
        /// Each thread sees its own value; Reset clears only the calling thread's.
        /// </summary>
        [ThreadStatic]
        internal static Good Delivering;

        /// <summary>
        /// Emptying the cache makes the next Generate rebuild every board from the current
        /// warehouses.
        /// </summary>
        internal static void Reset()
        {
            offers.Clear();
            sources.Clear();
            offerModifiers.Clear();
            offered.Clear();
            Board.Changed();
            Delivering = null;
        }

        /// <summary>
        /// True when Content does not claim the office's port.
        /// </summary>
        internal static bool Vanilla(IslandMissionOffice office) { return !Content.Claims(office.GetPort()); }

        /// <summary>
        /// Routes Rules does not keep are neither recorded by Accepted nor credited by Delivered.
        /// </summary>
        internal static bool Tracked(Mission m) { return Rules.MissionKept(m.originPort.portIndex, m.destinationPort.portIndex); }

        // The size originally offered, from the pending offer or, once accepted, from its record.
        internal static int OfferedCount(Mission m)
        {
            // A negative missionIndex marks an offer still on the board; an accepted mission holds
            // its slot in PlayerMissions.
            if (m == null) return 0;
            if (m.missionIndex < 0)
                return offered.TryGetValue(m, out var pending) ? pending.count : m.goodCount;
            MissionState s = Record(m);
            // The record stores 0 when the size was never changed, so the current goodCount is the
            // offered size then.
            return s == null || s.offered <= 0 ? m.goodCount : s.offered;
        }

        // The total the buyer offered for the mission as generated.
        internal static int OfferedTotal(Mission m)
        {
            // Accepted missions and offers with no stored total report their current totalPrice.
            return m != null && m.missionIndex < 0 && offered.TryGetValue(m, out var pending) ? pending.total : m?.totalPrice ?? 0;
        }

        internal static bool CanChoose(Mission m)
        {
            // Only a pending, non-postal offer generated with at least two units, and without a
            // quantity-locking modifier, can be resized.
            if (m == null || m.missionIndex >= 0 || Postal(m) || !offered.TryGetValue(m, out var pending) || pending.count <= 1) return false;
            Info(m, out _, out var modifiers);
            return !Rules.QuantityLocked(modifiers);
        }

        // Changes the size of an offer still on the board, within the offered size.
        internal static bool Choose(Mission m, int delta)
        {
            if (!CanChoose(m)) return false;
            (int count, int total) p = offered[m];
            // The delta is relative to the current size, so an offer made for 4 and now at 4 asks
            // for 3 with delta -1; Rules.ChosenCount weighs the request against the offered 4.
            int size = Rules.ChosenCount(m.goodCount + delta, p.count);
            // Returning false when nothing changed tells the caller the board needs no update.
            if (size == m.goodCount) return false;
            m.goodCount = size;
            // The reward is the chosen size's share of the offered total.
            m.totalPrice = Rules.ChosenShare(p.total, size, p.count);
            // Pay per km follows the new total, since the board sorts and shows by it.
            m.pricePerKm = m.totalPrice / m.distance;
            return true;
        }

        // Whether the mission carries one of the mail prefabs.
        internal static bool Postal(Mission m)
        {
            if (m?.goodPrefab == null) return false;
            SaveablePrefab prefab = m.goodPrefab.GetComponent<SaveablePrefab>();
            // Three fixed prefab indices count as mail.
            return prefab && (prefab.prefabIndex == 221 || prefab.prefabIndex == 238 || prefab.prefabIndex == 239);
        }

        internal static MissionState Record(Mission m)
        {
            // Pending offers have no record. Matching on route, good, due day and total as well as
            // the slot keeps a later mission in the same slot from picking up a stale record, so
            // any change to an accepted mission's totalPrice must also change its record, as
            // DropFragile does.
            if (m == null || m.missionIndex < 0) return null;
            int prefab = m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex;
            return World.State.missions.Find(s => s.slot == m.missionIndex && s.origin == m.originPort.portIndex && s.destination == m.destinationPort.portIndex && s.prefab == prefab && s.dueDay == m.dueDay && s.totalPrice == m.totalPrice);
        }

        internal static void Accepted(Mission m)
        {
            // Ignores calls where the slot does not hold this very mission.
            if (m.missionIndex < 0 || PlayerMissions.missions[m.missionIndex] != m) return;
            // The accepted mission is recorded so it survives a restart.
            if (!Postal(m) && Tracked(m))
            {
                // Any earlier record for the slot is dropped first, leaving one record per slot.
                World.State.missions.RemoveAll(s => s.slot == m.missionIndex);
                World.State.missions.Add(new MissionState
                {
                    slot = m.missionIndex,
                    origin = m.originPort.portIndex,
                    destination = m.destinationPort.portIndex,
                    prefab = m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex,
                    dueDay = m.dueDay,
                    totalPrice = m.totalPrice,
                    world = sources.TryGetValue(m, out var w) ? w : m.distance >= 140f,
                    creditedDeliveries = m.GetDeliveredCount(),
                    category = (int)Category(m),
                    modifiers = offerModifiers.TryGetValue(m, out var mods) ? (int)mods : 0,
                    offered = offered.TryGetValue(m, out var made) && made.count != m.goodCount ? made.count : 0
                });
            }
            // The board is refreshed for mail and untracked missions too, since they also leave
            // the board.
            Board.Changed();
            // A taken modified offer is removed from the day's picks, so it does not come back on the board.
            int o = m.originPort.portIndex;
            // Same board classification as IsWorld, without the record lookup.
            bool world = sources.TryGetValue(m, out var src) ? src : m.distance >= 140f;
            // Only Bulk, Pristine and Rush are stored as daily picks, and only picks from today's
            // roll are still held in modifierPicks.
            if (offerModifiers.TryGetValue(m, out var adopted) && (adopted & (MissionModifier.Bulk | MissionModifier.Pristine | MissionModifier.Rush)) != 0 && MarketEntry.Supply.Contains(o))
            {
                MarketState ms = World.MarketData(o);
                if (ms.modifierDay == GameState.day) ms.modifierPicks = Rules.TakePick(ms.modifierPicks, world, m.destinationPort.portIndex, GoodIndex(m));
            }
            // Both boards of the origin port are visited, the mission's own board first; a board
            // not built yet is skipped.
            List<Mission>[] sides = new[] { o * 2 + (world ? 1 : 0), o * 2 + (world ? 0 : 1) }.Where(offers.ContainsKey).Select(k => offers[k]).ToArray();
            // Matching offers on either board are removed.
            foreach (List<Mission> side in sides)
                side.RemoveAll(x => x == null || (x.originPort == m.originPort && x.destinationPort == m.destinationPort && x.goodPrefab == m.goodPrefab));
            // Other offers of the same good are thinned to what the warehouse still holds.
            if (Postal(m)) { return; }
            int good = GoodIndex(m);
            var originOffice = m.originPort.GetComponent<IslandMissionOffice>();
            // held counts the origin warehouse slots that hold this good; with no office the count
            // is 0.
            int[] held = originOffice ? originOffice.GetData() : null;
            Mission[] awaiting = sides.SelectMany(l => l.Where(x => !Postal(x) && GoodIndex(x) == good)).ToArray();
            // Rules.KeepAfterAccept returns one flag per remaining offer of the good, in the same
            // order as awaiting, judged on their offered sizes and that count.
            bool[] keep = Rules.KeepAfterAccept(awaiting.Select(OfferedCount).ToArray(), held == null ? 0 : held.Count(x => x == good));
            var drop = new HashSet<Mission>(awaiting.Where((x, i) => !keep[i]));
            if (drop.Count > 0) foreach (List<Mission> l in sides) l.RemoveAll(drop.Contains);
        }

        internal static void Delivered(Mission m)
        {
            // Nothing is credited before the world is ready or for mail and untracked routes.
            if (!World.Ready || Postal(m) || !Tracked(m)) return;
            MissionState s = Record(m);
            if (s == null)
            {
                // An in-flight mission accepted before this version is adopted instead.
                s = new MissionState
                {
                    slot = m.missionIndex,
                    origin = m.originPort.portIndex,
                    destination = m.destinationPort.portIndex,
                    prefab = m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex,
                    dueDay = m.dueDay,
                    totalPrice = m.totalPrice,
                    world = m.distance >= 140f,
                    // Deliveries made before this version predate the crediting, so at most the
                    // most recent one is credited if the count has gone up.
                    creditedDeliveries = Math.Max(0, m.GetDeliveredCount() - 1)
                };
                World.State.missions.Add(s);
            }
            // Every delivery adds to the destination's supply, each credited exactly once.
            int delivered = m.GetDeliveredCount();
            // Only deliveries not yet credited count: with 2 credited and 5 delivered, 3 are fresh
            // and the destination's supply rises by 1.5.
            int fresh = delivered - s.creditedDeliveries;
            if (fresh > 0)
            {
                int ei = PrefabsDirectory.ItemToGoodIndex(s.prefab);
                IslandMarket goodsArrivedAt = World.Market(s.destination);
                // Good index 0 and indices past the market's supply array are skipped, and so is a
                // missing market.
                if (goodsArrivedAt && ei > 0 && ei < goodsArrivedAt.currentSupply.Length)
                {
                    goodsArrivedAt.currentSupply[ei] += 0.5f * fresh;
                    MarketEntry.Economy.Refresh(goodsArrivedAt);
                    // The demand check is skipped while startup is running.
                    if (!Startup.Running) DemandEntry.Demand.Check(s.destination, ei);
                }
                // The credited count moves only when fresh deliveries were applied.
                s.creditedDeliveries = delivered;
            }
            // The completion credit attaches with the final delivery, once, to both markets.
            if (delivered >= m.goodCount && !s.awarded)
            {
                MissionCategory category = (MissionCategory)s.category;
                MissionModifier modifiers = (MissionModifier)s.modifiers;
                s.awarded = true;
                // The credit follows the size actually delivered.
                MarketEntry.Economy.Award(s.origin, Rules.ChosenShare(Rules.CapacityAward(category, s.world, true) + Rules.ModifierCapacity(category, modifiers, true), m.goodCount, s.offered));
                MarketEntry.Economy.Award(s.destination, Rules.ChosenShare(Rules.CapacityAward(category, s.world, false) + Rules.ModifierCapacity(category, modifiers, false), m.goodCount, s.offered));
            }
        }

        internal static MissionCategory Category(Mission m)
        {
            // A missing prefab and mail both fall under MissionCategory.None.
            return m?.goodPrefab == null || Postal(m) ? MissionCategory.None : Rules.Category(PrefabsDirectory.ItemToGoodIndex(m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex));
        }

        // Sets each mission good's required reputation level, once per prefab directory.
        private static PrefabsDirectory gated;
        internal static void ApplyRepGates()
        {
            if (!PrefabsDirectory.instance || gated == PrefabsDirectory.instance) return;
            gated = PrefabsDirectory.instance;
            // Goods start at index 1; goods without a mission category keep their own level.
            for (int good = 1; good < Content.GoodCount; good++)
            {
                if (Rules.Category(good) == MissionCategory.None) continue;
                ShipItem item = PrefabsDirectory.instance.GetGood(good);
                Good gooded = item ? item.GetComponent<Good>() : null;
                if (gooded) gooded.requiredRepLevel = Rules.GoodRep(good);
            }
        }

        // Whether a mission is a wider world one, from the classification recorded when it is offered. The
        // distance threshold stands in for missions restored before the record existed.
        internal static bool IsWorld(Mission m)
        {
            // The record wins, then the board the offer came from, then the distance test.
            MissionState restored = Record(m);
            return restored != null ? restored.world : sources.TryGetValue(m, out bool world) ? world : m.distance >= 140f;
        }

        // The category and modifiers of a recorded mission or of an offer still on the board.
        internal static void Info(Mission m, out MissionCategory category, out MissionModifier modifiers)
        {
            // Anything not resolved below stays None and None.
            category = MissionCategory.None;
            modifiers = MissionModifier.None;
            if (m == null || Postal(m)) return;
            MissionState restored = Record(m);
            if (restored != null)
            {
                category = (MissionCategory)restored.category;
                modifiers = (MissionModifier)restored.modifiers;
                return;
            }
            // An accepted mission with no record gets no category or modifiers.
            if (m.missionIndex >= 0) return;
            category = Category(m);
            offerModifiers.TryGetValue(m, out modifiers);
        }

        // Gold for a delivery, scaled by the cargo's condition. A pristine or fragile mission pays in full
        // when its cargo is kept, and half the scaled gold when it is not.
        internal static int DeliveryGold(Mission m, int gold, ShipItem item)
        {
            // With no modifiers, 100 gold at a condition factor of 0.8 pays 80. A pristine or
            // fragile offer pays the full 100 when the cargo is kept, and round(50 × 0.8) = 40
            // when it is not.
            Info(m, out _, out MissionModifier modifiers);
            float factor = WaterEntry.CargoCondition.Factor(item);
            bool pristine = (modifiers & MissionModifier.Pristine) != 0;
            bool fragile = (modifiers & MissionModifier.Fragile) != 0;
            if (!pristine && !fragile) return Mathf.RoundToInt(gold * factor);
            if (!Kept(item, pristine)) return Mathf.RoundToInt(gold / 2f * factor);
            return gold;
        }

        /// <summary>
        /// Pristine cargo counts as kept with no water hint; fragile cargo counts as kept with no
        /// impact damage. When both modifiers are set, only the water test is used.
        /// </summary>
        private static bool Kept(ShipItem item, bool pristine)
        {
            return pristine ? Rules.WaterHintPercent(WaterEntry.CargoCondition.Health(item)) == 0
                            : Rules.DamagePercent(WaterEntry.CargoCondition.Impact(item)) == 0;
        }

        /// <summary>
        /// Same measures as Kept, with the top of the range marking ruin.
        /// </summary>
        private static bool Ruined(ShipItem item, bool pristine)
        {
            return pristine ? Rules.WaterHintPercent(WaterEntry.CargoCondition.Health(item)) == 100
                            : Rules.DamagePercent(WaterEntry.CargoCondition.Impact(item)) == 100;
        }

        // Reputation for a delivery. Ruined pristine or fragile cargo costs standing; otherwise the paid
        // reputation is scaled by category, bulk, size and the cargo's condition.
        internal static int DeliveryReputation(Mission m, int rep, ShipItem item)
        {
            Info(m, out MissionCategory category, out MissionModifier modifiers);
            bool pristine = (modifiers & MissionModifier.Pristine) != 0;
            bool fragile = (modifiers & MissionModifier.Fragile) != 0;
            // Pristine is checked first, so ruined cargo with both modifiers costs 50.
            if (item && pristine && Ruined(item, true)) return -50;
            if (item && fragile && Ruined(item, false)) return -100;
            // Zero or negative reputation passes through unscaled.
            if (rep <= 0) return rep;
            // For example, a category factor of 1 with bulk at the full offered size gives 2; kept
            // pristine cargo doubles that to 4, so 10 reputation becomes 40.
            float multiplier = Rules.CategoryReputation(category) * ((modifiers & MissionModifier.Bulk) != 0 ? 2 : 1)
                * Rules.RepScale(m.goodCount, OfferedCount(m));
            // With no item the premiums apply in full, doubling once per modifier; kept cargo
            // doubles once; any other cargo scales by its condition factor.
            if (!item) multiplier *= (pristine ? 2 : 1) * (fragile ? 2 : 1);
            else if ((pristine || fragile) && Kept(item, pristine)) multiplier *= 2;
            else multiplier *= WaterEntry.CargoCondition.Factor(item);
            return Mathf.RoundToInt(rep * multiplier);
        }

        // When fragile cargo is disabled, missions and offers carrying it drop it along with its doubled price.
        internal static void DropFragile()
        {
            // Runs only while fragile is disabled and the world is ready.
            if (Settings.FragileEnabled || !World.Ready) return;
            if (PlayerMissions.missions != null)
                foreach (Mission m in PlayerMissions.missions)
                {
                    MissionState restored = Record(m);
                    if (restored == null || (restored.modifiers & (int)MissionModifier.Fragile) == 0) continue;
                    restored.modifiers &= ~(int)MissionModifier.Fragile;
                    // The record's total is halved with the mission's, so Record still matches
                    // afterwards.
                    m.totalPrice = restored.totalPrice = Mathf.RoundToInt(m.totalPrice / 2f);
                    m.pricePerKm = m.totalPrice / m.distance;
                }
            foreach (Mission m in offerModifiers.Keys.ToList())
            {
                // Only offers still on the board; accepted missions were handled through their
                // records above.
                if (m.missionIndex >= 0 || (offerModifiers[m] & MissionModifier.Fragile) == 0) continue;
                offerModifiers[m] &= ~MissionModifier.Fragile;
                m.totalPrice = Mathf.RoundToInt(m.totalPrice / 2f);
                m.pricePerKm = m.totalPrice / m.distance;
                // The offered total drops the premium too.
                if (offered.TryGetValue(m, out var sized)) offered[m] = (sized.count, Mathf.RoundToInt(sized.total / 2f));
            }
            Board.Changed();
            // Cargo already aboard loses its fragile flag as well.
            foreach (CargoState cargo in World.Cargo.Values) cargo.fragile = false;
        }

        internal static void Loaded()
        {
            // Fragile is removed first, so the prefixes below are built from the modifiers that
            // remain.
            DropFragile();
            if (PlayerMissions.missions == null) return;
            foreach (Mission m in PlayerMissions.missions)
            {
                Info(m, out _, out MissionModifier modifiers);
                string prefix = Rules.ModifierPrefix(modifiers);
                // The prefix check stops repeated loads from stacking the same prefix.
                if (prefix.Length > 0 && !m.missionName.StartsWith(prefix)) m.missionName = prefix + m.missionName;
            }
        }

        internal static void Warehouse(IslandMissionOffice office)
        {
            if (!World.Running) return;
            // Elapsed time is frame time scaled by the day timescale and 125.
            AdvanceWarehouse(office, Time.deltaTime * Sun.sun.timescale * 125);
        }

        internal static void AdvanceWarehouse(IslandMissionOffice office, double elapsed)
        {
            IslandMarket market = office.GetComponent<IslandMarket>();
            if (!market || !MarketEntry.Supply.Contains(market.GetPortIndex())) return;
            MarketState state = World.MarketData(market.GetPortIndex());
            // A blocked warehouse stops advancing until Prefill clears the flag.
            if (state.blocked) return;
            // The debug flag pulls the timer to at most zero so a cycle runs, and is then cleared.
            if (office.debugRunCycle) { state.warehouseTimer = Math.Min(0d, state.warehouseTimer); office.debugRunCycle = false; }
            // Each cycle SimulationClock.Advance runs queues three slots and drains them; the
            // second callback reports when the warehouse has become blocked.
            SimulationClock.Advance(ref state.warehouseTimer, elapsed, 333.33331750085034d, 8, (market, state),
                x => { x.state.pending = 3; DrainWarehouse(x.market, x.state); },
                x => x.state.blocked);
        }

        // Restocks the pending slots in rotation, replacing a slot's good with a new pick. When nothing can
        // be picked the warehouse is blocked.
        internal static void DrainWarehouse(IslandMarket market, MarketState state)
        {
            IslandMissionOffice office = market.GetComponent<IslandMissionOffice>();
            // With no enabled office, the pending count is left as it was.
            if (!office || !office.enabled) return;
            // Resizing first keeps state.slot inside the current capacity.
            int[] goods = Resize(market, office, state);
            state.slot %= goods.Length;
            // Both arrays bound the good indices that can be checked.
            int largest = Math.Min(market.production.Length, market.currentSupply.Length);
            bool[] active = new bool[largest];
            while (state.pending > 0)
            {
                // Activity is recomputed every pass because selling and buying below change
                // supply.
                for (int good = 1; good < largest; good++) active[good] = market.currentSupply[good] > 0 && market.HasGood(good);
                // The slot being replaced is left out of the counts, so its own good does not
                // weigh against itself.
                int refill = Rules.WarehousePick(Counts(goods, state.slot, largest), market.production, active, goods.Length, UnityEngine.Random.value);
                // A pick of 0 blocks the warehouse and leaves the remaining pending slots undone.
                if (refill == 0) { state.blocked = true; return; }
                // A negative pick or the slot's own good leaves the slot as it is and just moves
                // on.
                if (refill > 0 && refill != goods[state.slot])
                {
                    // The old good goes back to the market before the new one is bought; empty
                    // slots hold 0 and sell nothing.
                    if (goods[state.slot] != 0) market.SellGood(goods[state.slot]);
                    goods[state.slot] = refill;
                    market.PurchaseGood(refill);
                }
                state.slot = (state.slot + 1) % goods.Length;
                state.pending--;
            }
        }

        /// <summary>
        /// Tallies how many other slots hold each good, ignoring empty slots and indices of size or
        /// more.
        /// </summary>
        private static int[] Counts(int[] goods, int skip, int size)
        {
            int[] counts = new int[size];
            for (int i = 0; i < goods.Length; i++)
                if (i != skip && goods[i] > 0 && goods[i] < size) counts[goods[i]]++;
            return counts;
        }

        /// <summary>
        /// Nonzero goods are packed to the front and the overflow is sold back. For example, [4, 0,
        /// 7, 2] resized to capacity 2 becomes [4, 7], sells 2, and leaves the slot at 2 % 2 = 0.
        /// </summary>
        internal static int[] Resize(IslandMarket market, IslandMissionOffice office, MarketState state)
        {
            int[] goods = office.GetData() ?? new int[0];
            int capacity = Rules.WarehouseCapacity(MarketEntry.Economy.Cap(market.GetPortIndex()));
            if (goods.Length == capacity) return goods;
            int[] withroom = new int[capacity];
            int stored = 0;
            foreach (int good in goods)
                if (good != 0)
                {
                    if (stored < capacity) withroom[stored++] = good; else market.SellGood(good);
                }
            office.LoadData(withroom);
            // The rotation resumes at the first empty slot, or at 0 when the warehouse is full.
            state.slot = stored % capacity;
            return withroom;
        }

        /// <summary>
        /// Picks up to Rules.PrefillSlots(capacity) goods with every good treated as active, and
        /// each pick counts against later ones. Nothing is bought from the market, and an early
        /// pick of 0 or less stops the fill.
        /// </summary>
        internal static void Prefill(IslandMarket market, IslandMissionOffice office, MarketState state)
        {
            int capacity = Rules.WarehouseCapacity(MarketEntry.Economy.Cap(market.GetPortIndex()));
            int filled = 0;
            int[] stocked = new int[capacity];
            int[] counts = new int[market.production.Length];
            bool[] all = Enumerable.Repeat(true, market.production.Length).ToArray();
            while (filled < Rules.PrefillSlots(capacity))
            {
                int good = Rules.WarehousePick(counts, market.production, all, capacity, UnityEngine.Random.value);
                if (good <= 0) break;
                stocked[filled] = good;
                counts[good]++;
                filled++;
            }
            office.LoadData(stocked);
            state.slot = filled % capacity;
            // A fresh fill lifts any block, so the clock runs again.
            state.blocked = false;
        }

        // Sells back the stored goods the market still lists, warns about the rest, then prefills the
        // warehouse afresh.
        internal static void Migrate(IslandMarket market, IslandMissionOffice office, MarketState state)
        {
            int[] goods = office.GetData() ?? new int[0];
            // Rules.MigrationSales picks the stored goods within the market's supply array.
            int[] sellable = Rules.MigrationSales(goods, market.currentSupply?.Length ?? 0);
            int unlisted = goods.Where(g => g > 0).Count() - sellable.Length;
            if (unlisted > 0) Plugin.Log.LogWarning($"Warehouse migration at port {market.GetPortIndex()}: {unlisted} crate(s) of goods the market does not list were not sold back.");
            // Sales are wrapped in BatchDepth so the economy sees them as one batch; the finally
            // block restores the depth even if a sale throws.
            MarketEntry.Economy.BatchDepth++;
            try { foreach (int good in sellable) market.SellGood(good); }
            finally { MarketEntry.Economy.BatchDepth--; }
            // Prefill replaces the whole store, so crates that were not sold are dropped.
            Prefill(market, office, state);
        }

        // Offers are built once per port and board, local or wider world, and kept until reset. A page
        // shows five of them.
        internal static Mission[] Generate(IslandMissionOffice office, int page, bool world)
        {
            IslandMarket county = office.GetComponent<IslandMarket>();
            // Ports outside the supplied markets, and any port once uninstall is prepared, show an
            // empty page.
            if (!county || !MarketEntry.Supply.Contains(county.GetPortIndex()) || Uninstall.Prepared) return new Mission[5];
            MarketEntry.Economy.EnsureKnownPrices(county, 0, false);
            int port = county.GetPortIndex();
            int key = port * 2 + (world ? 1 : 0);
            if (!offers.TryGetValue(key, out var roster))
            {
                roster = Build(office, world);
                offers.Add(key, roster);
                // Sources are recorded only when a board is first built.
                foreach (Mission m in roster) sources[m] = world;
            }
            List<Mission> view = Board.View(roster);
            // The port's mission count follows the filtered view, not the full roster.
            county.GetPort().SetMissonCount(view.Count);
            Mission[] page5 = new Mission[5];
            for (int i = 0; i < 5; i++)
                if (page * 5 + i >= 0 && page * 5 + i < view.Count) page5[i] = view[page * 5 + i];
            return page5;
        }

        private static int GoodIndex(Mission m) { return PrefabsDirectory.ItemToGoodIndex(m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex); }

        // The day's modifiers are rolled once per port, level and board and reapplied to later builds of
        // the same day. Fragile is decided per mission, then the gold, size, due day and name follow.
        private static void ApplyModifiers(int[] warehouse, List<Mission> list, int level, bool world, int port)
        {
            // These arrays line up with list by index.
            MissionCategory[] categories = list.Select(Category).ToArray();
            bool[] cold = list.Select(x => !Postal(x) && !WaterEntry.CargoCondition.WaterProof(GoodIndex(x))).ToArray();
            // Whether doubling the amount still fits what the warehouse holds of the good.
            bool[] goods = list.Select(x => !Postal(x) && Rules.BulkDoubles(x.goodCount, warehouse.Count(w => w == GoodIndex(x)))).ToArray();
            int[] routes = list.Select(x => x.destinationPort.portIndex).ToArray();
            int[] goodIndex = list.Select(GoodIndex).ToArray();
            MarketState state = World.MarketData(port);
            int day = GameState.day;
            int tab = world ? 2 : 1;
            // A new day or a changed level clears both boards' rolls and the stored picks.
            if (state.modifierDay != day || state.modifierLevel != level)
            {
                state.modifierDay = day; state.modifierLevel = level; state.modifierTabs = 0; state.modifierPicks = null;
            }
            MissionModifier[] modifiers;
            // Tab bit 1 is the local board and bit 2 the wider world board. The first build of a
            // board each day rolls from a seed of day, port, level and board and stores the picks;
            // later builds that day reapply those picks by route and good, so a pick Accepted
            // removed stays gone.
            if ((state.modifierTabs & tab) == 0)
            {
                var roll = new System.Random(Rules.ModifierSeed(day, port, level, world));
                modifiers = Rules.RollModifiers(categories, cold, level, roll.NextDouble, goods);
                state.modifierPicks = Rules.AddPicks(state.modifierPicks, world, routes, goodIndex, modifiers);
                state.modifierTabs |= tab;
            }
            else modifiers = Rules.ApplyPicks(state.modifierPicks, world, routes, goodIndex, goods);
            for (int i = 0; i < list.Count; i++)
            {
                Mission m = list[i];
                MissionCategory category = categories[i];
                MissionModifier modifier = modifiers[i];
                // Fragile is rolled per mission from its own daily chance.
                if (Settings.FragileEnabled && !Postal(m))
                {
                    float odds = Rules.FragileOdds(goodIndex[i]);
                    // Odds of 1 or more always make the offer fragile; otherwise the day's chance
                    // for this port, route and good decides.
                    if (odds >= 1f || (odds > 0f && Rules.DayChance(day, port, routes[i], goodIndex[i]) < odds)) modifier |= MissionModifier.Fragile;
                }
                // Offers with no modifier get no entry in offerModifiers.
                if (modifier == MissionModifier.None) continue;
                if ((modifier & MissionModifier.Bulk) != 0)
                {
                    // Bulk doubles the size, and BulkGold reprices from the old size to the new
                    // one before goodCount is overwritten, e.g. from 3 to 6.
                    int size = 2 * m.goodCount;
                    m.totalPrice = Rules.BulkGold(m.totalPrice, m.goodCount, size);
                    m.goodCount = size;
                }
                // The modifier's gold factor applies after the bulk repricing.
                m.totalPrice *= Rules.ModifierGold(modifier);
                if ((modifier & MissionModifier.Rush) != 0)
                    m.dueDay = GameState.day + Rules.RushDays(m.distance, Rules.RushKnots(category), Sun.sun.GetRealtimeDayLength());
                m.missionName = Rules.ModifierPrefix(modifier) + m.missionName;
                offerModifiers[m] = modifier;
            }
        }

        /// <summary>
        /// True when the player already carries a mission for this route and good, so no duplicate
        /// is offered.
        /// </summary>
        private static bool Already(Port origin, Port dest, GameObject prefab)
        {
            return PlayerMissions.missions != null && PlayerMissions.missions.Any(m => m != null && m.originPort == origin && m.destinationPort == dest && m.goodPrefab == prefab);
        }

        private static List<Mission> Build(IslandMissionOffice office, bool world)
        {
            var m = office.GetComponent<IslandMarket>();
            if (!m) return new List<Mission>();
            MarketEntry.Economy.EnsureKnownPrices(m, 0, false);
            Port origin = m.GetPort();
            var missions = new List<Mission>();
            int[] warehouse = office.GetData() ?? new int[0];
            var premiumOf = new Dictionary<Mission, (float premium, bool ocean, MissionCategory category)>();
            // A port Rules does not let send missions gets an empty board.
            if (!Rules.MissionsFrom(origin.portIndex)) return missions;
            int level = MarketEntry.Reputations.PortLevel(origin);
            int[] carrying = new int[m.currentSupply.Length];
            // carrying counts warehouse slots per good; an offer's size never exceeds it.
            foreach (int good in warehouse) if (good > 0 && good < carrying.Length) carrying[good]++;
            foreach (Port targetPort in Port.ports)
            {
                if (!targetPort || targetPort == origin || !Rules.DestinationPort(targetPort.portIndex) || !MarketEntry.Supply.Contains(targetPort.portIndex)) continue;
                PriceReport q = m.knownPrices[targetPort.portIndex];
                // Destinations without an approved price report are skipped.
                if (q == null || !q.approved) continue;
                float dist = Mission.GetDistance(origin, targetPort);
                // The 140 distance splits the boards; destinations beyond the reputation's reach
                // are skipped.
                if ((dist >= 140) != world || dist > MarketEntry.Reputations.MaxDistance(MarketEntry.Reputations.Account(origin))) continue;
                bool oceanMap = Mission.UseOceanMapFor(origin, targetPort);
                int generated = 0;
                for (int good = 1; good < m.currentSupply.Length; good++)
                {
                    MissionCategory category = Rules.Category(good);
                    if (category == MissionCategory.None) continue;
                    // The size is the category's allowance at this level, capped by the stock.
                    int amount = Math.Min(Rules.MissionCargo(level, category), carrying[good]);
                    if (amount <= 0) continue;
                    ShipItem tradeGood = PrefabsDirectory.instance.GetGood(good);
                    if (!tradeGood) continue;
                    Good component = tradeGood.GetComponent<Good>();
                    // The good must be unlocked at this level, not already carried, and its price
                    // gap times the size must be worthwhile over the distance.
                    if (component && component.requiredRepLevel <= level && !Already(origin, targetPort, tradeGood.gameObject) && Rules.MissionWorthwhile((q.sellPrices[good] - m.GetGoodPrice(good)) * amount, dist))
                    {
                        // The premium is kept so the reward can be worked out again if the size is pruned.
                        float premium = q.sellPrices[good] - m.GetGoodPrice(good);
                        Mission mission = new Mission(origin, targetPort, tradeGood.gameObject, amount, Rules.MissionTotal(premium, amount, dist, oceanMap, category), 1, 0, origin.GetDueDay(targetPort, component));
                        missions.Add(mission);
                        premiumOf[mission] = (premium, oceanMap, category);
                        generated++;
                    }
                }
                ShipItem letterGood = PrefabsDirectory.instance.GetGood(51);
                // The office's own mail generator is called by name and given the number of goods
                // offers made for this destination.
                if (letterGood && !Already(origin, targetPort, letterGood.gameObject)) missions.Add((Mission)Fields.Call(office, "GenerateMailMission", letterGood.GetComponent<Good>(), targetPort, dist, generated));
            }
            // Best pay per km comes first before pruning.
            missions.Sort((a, b) => b.pricePerKm.CompareTo(a.pricePerKm));
            // Offers the supply pruning shrank are priced again for their new size, or dropped once no
            // longer worthwhile; then only the best paying offers are kept.
            var stocked = missions.ToDictionary(x => x, x => x.goodCount);
            missions = (List<Mission>)Fields.Call(office, "PruneNoSupplyMissions", missions);
            var unworthy = new HashSet<Mission>();
            foreach (Mission m2 in missions)
                if (premiumOf.TryGetValue(m2, out var o) && m2.goodCount < stocked[m2])
                {
                    // A shrunk offer is judged again at its new size using the stored premium.
                    if (!Rules.MissionWorthwhile(o.premium * m2.goodCount, m2.distance)) unworthy.Add(m2);
                    else
                    {
                        m2.totalPrice = Rules.MissionTotal(o.premium, m2.goodCount, m2.distance, o.ocean, o.category);
                        m2.pricePerKm = m2.totalPrice / m2.distance;
                    }
                }
            if (unworthy.Count > 0) missions = missions.Where(x => !unworthy.Contains(x)).ToList();
            // One keep flag per offer in the sorted order, from pay per km and postal flags, with
            // 30 passed to Rules.KeepOffersByPay.
            bool[] keep = Rules.KeepOffersByPay(missions.Select(x => x.pricePerKm).ToArray(), missions.Select(Postal).ToArray(), 30);
            missions = missions.Where((x, i) => keep[i]).ToList();
            // Modifiers are rolled on the final list, so they never land on offers that were
            // dropped.
            ApplyModifiers(warehouse, missions, level, world, origin.portIndex);
            // Rewards are converted to the currency of the destination's region.
            foreach (Mission mi in missions)
            {
                // The conversion runs after modifiers, so the offered total kept below, which
                // Choose divides, is in the destination's currency.
                mi.totalPrice = CurrencyMarket.instance.GetSellPriceInCurrency(mi.destinationPort.region, mi.totalPrice, false);
                mi.pricePerKm = mi.totalPrice / mi.distance;
                // Postal missions have no size to choose.
                if (!Postal(mi)) offered[mi] = (mi.goodCount, mi.totalPrice);
            }
            return missions;
        }

    }
}
