/*
 * Replaces the game's contract board and mission-office warehouse through Harmony prefixes.
 * Generate builds a port's offers once per visit, caches them in offers and remembers each offer's
 * board and rolled modifiers in side tables keyed by Mission reference. Accepted turns an offer
 * into a MissionState record in World.State and prunes rival offers. Delivered and the
 * DeliveryGold and DeliveryReputation helpers read that record back to credit supply, award
 * capacity and scale pay by cargo condition. The warehouse is advanced on a simulation clock and
 * can be resized, prefilled or migrated. Reset must run before a visit so that stale offers are
 * not reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class Missions
    {
        /// <summary>
        /// Distance in km at or above which a contract belongs to the world board rather than the
        /// local one. It is also the fallback test when no board is recorded for a mission.
        /// </summary>
        private const float LocalMaxKm = 140f;

        /// <summary>
        /// Cached offer lists keyed by port index * 2 plus 1 for the world board or 0 for the local
        /// one. For example, port 5's world board is key 11. Generate fills an entry once per key,
        /// and Reset empties the cache.
        /// </summary>
        private static readonly Dictionary<int, List<Mission>> offers =
            new Dictionary<int, List<Mission>>();
        /// <summary>
        /// The board each generated offer came from (true = world). Accepted and IsWorld read it
        /// before falling back to the distance test.
        /// </summary>
        private static readonly Dictionary<Mission, bool> sources =
            new Dictionary<Mission, bool>();
        // A Mission has no field to save extra data on.
        private static readonly Dictionary<Mission, MissionModifier> offerModifiers =
            new Dictionary<Mission, MissionModifier>();
        /// <summary>
        /// Marked ThreadStatic, so each thread sees its own value. In this file it is only cleared,
        /// by Reset.
        /// </summary>
        [ThreadStatic]
        internal static Good Delivering;

        /// <summary>
        /// Clears the offer cache and both per-offer side tables, so the next Generate call
        /// rebuilds every board from scratch.
        /// </summary>
        internal static void Reset()
        {
            offers.Clear();
            sources.Clear();
            offerModifiers.Clear();
            Delivering = null;
        }

        // A Postal Service mail bag. A mail bag mission is identified purely by the
        // prefab.
        internal static bool Postal(Mission m)
        {
            // A null mission or a mission without a prefab counts as not postal.
            if (m?.goodPrefab == null)
            {
                return false;
            }
            SaveablePrefab save = m.goodPrefab.GetComponent<SaveablePrefab>();
            // Unity's bool conversion of the component is false when it is missing, so a prefab
            // without SaveablePrefab is not postal.
            return save && (save.prefabIndex == 221 || save.prefabIndex == 238 || save.prefabIndex == 239);
        }

        // The saved record of an accepted contract, matched by its exact identity.
        internal static MissionState Record(Mission m)
        {
            // A negative missionIndex means the mission holds no player slot, so no record can
            // exist for it.
            if (m == null || m.missionIndex < 0)
            {
                return null;
            }
            int prefab = m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex;
            // All six fields must match, so a leftover record in the same slot from a different
            // contract is not returned. Find gives the first match or null.
            return World.State.missions.Find(s =>
                s.slot == m.missionIndex && s.origin == m.originPort.portIndex && s.destination == m.destinationPort.portIndex &&
                s.prefab == prefab && s.dueDay == m.dueDay && s.totalPrice == m.totalPrice);
        }

        /// <summary>
        /// Runs only when the mission really sits in PlayerMissions at its own index. Contracts
        /// that are not postal first get a fresh record capturing identity, board, deliveries
        /// already made, category and rolled modifiers. Then the boards are pruned.
        /// </summary>
        internal static void Accepted(Mission m)
        {
            if (m.missionIndex < 0 || PlayerMissions.missions[m.missionIndex] != m)
            {
                return;
            }
            if (!Postal(m))
            {
                // Drops any earlier record for this slot, so each slot keeps at most one record.
                World.State.missions.RemoveAll(s => s.slot == m.missionIndex);
                World.State.missions.Add(new MissionState
                {
                    slot = m.missionIndex,
                    origin = m.originPort.portIndex, destination = m.destinationPort.portIndex,
                    prefab = m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex, dueDay = m.dueDay,
                    totalPrice = m.totalPrice, world = sources.TryGetValue(m, out bool isWorld) ? isWorld : m.distance >= LocalMaxKm,
                    creditedDeliveries = m.GetDeliveredCount(),
                    category = (int)Category(m),
                    modifiers = offerModifiers.TryGetValue(m, out MissionModifier mods) ? (int)mods : 0
                });
            }

            // The board the contract came from is resolved the same way IsWorld does it without a
            // record: source table first, then distance.
            int current = m.originPort.portIndex;
            bool accepted = (sources.TryGetValue(m, out bool world) ? world : m.distance >= LocalMaxKm);
            // Both boards of the origin port, with the accepted contract's own board first. Boards
            // not generated yet are skipped. Example: origin 4 accepted from the world board gives
            // keys 9, then 8.
            List<Mission>[] seen = new int[] { current * 2 + (accepted ? 1 : 0), current * 2 + (accepted ? 0 : 1) }
                .Where(offers.ContainsKey).Select(k => offers[k]).ToArray();
            // Remove the accepted contract (dest+prefab); keep rival contracts for the same goods to other ports.
            foreach (List<Mission> list in seen)
            {
                // Also removes the accepted offer itself and any null entries from both boards.
                list.RemoveAll(x => x == null || x.originPort == m.originPort && x.destinationPort == m.destinationPort && x.goodPrefab == m.goodPrefab);
            }
            // Mail bags do not draw on the warehouse, so no rival pruning is needed for them.
            if (Postal(m))
            {
                return;
            }
            int good = GoodIndex(m);
            IslandMissionOffice office = m.originPort.GetComponent<IslandMissionOffice>();
            int[] warehouse = office ? office.GetData() : null;
            // The remaining offers for the same good on either board compete for the crates of
            // that good still in the warehouse.
            Mission[] buyers = seen.SelectMany(l => l.Where(x => !Postal(x) && GoodIndex(x) == good)).ToArray();
            // KeepAfterAccept receives each rival's cargo count and the number of warehouse slots
            // holding the good. A missing warehouse counts as zero. Each false entry marks a rival
            // to drop.
            bool[] keep = Rules.KeepAfterAccept(buyers.Select(x => x.goodCount).ToArray(), warehouse == null ? 0 : warehouse.Count(x => x == good));
            HashSet<Mission> unworthy = new HashSet<Mission>(buyers.Where((x, i) => !keep[i]));
            if (unworthy.Count > 0)
            {
                foreach (List<Mission> list in seen)
                {
                    // Dropped rivals are removed from every list, whichever board they sit on.
                    list.RemoveAll(unworthy.Contains);
                }
            }
        }

        internal static readonly HashSet<int> DeliveredItems = new HashSet<int>();

        /// <summary>
        /// Called on each delivery. Nothing happens before the world is ready, and mail bags never
        /// credit supply or award capacity.
        /// </summary>
        internal static void Delivered(Mission m)
        {
            if (!World.Ready || Postal(m))
            {
                return;
            }

            MissionState state = Record(m);
            if (state == null)
            {
                // no saved record: reconstruct the identity
                state = new MissionState
                {
                    slot = m.missionIndex,
                    origin = m.originPort.portIndex, destination = m.destinationPort.portIndex,
                    prefab = m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex, dueDay = m.dueDay,
                    totalPrice = m.totalPrice, world = m.distance >= LocalMaxKm, creditedDeliveries = Math.Max(0, m.GetDeliveredCount() - 1)
                };
                // The rebuilt record starts one delivery below the current count, so the wagon
                // just delivered is still credited below. Storing the record lets later deliveries
                // of the same contract find it through Record.
                World.State.missions.Add(state);
            }

            int total = m.GetDeliveredCount();
            // Credit once per delivered wagon; the award waits for the contract's last one.
            int wagons = total - state.creditedDeliveries;
            // Example: 2 deliveries already credited and a count of 5 now gives 3 wagons, which
            // adds 1.5 supply at the destination.
            if (wagons > 0)
            {
                int item = PrefabsDirectory.ItemToGoodIndex(state.prefab);
                IslandMarket market = World.Market(state.destination);
                if (market && item > 0 && item < market.currentSupply.Length)
                {
                    market.currentSupply[item] += 0.5f * wagons;
                    Economy.Refresh(market);
                }

                state.creditedDeliveries = total;
            }
            // The awarded flag limits the capacity award to once per contract, even if deliveries
            // keep arriving after completion.
            if (total >= m.goodCount && !state.awarded)
            {
                MissionCategory category = (MissionCategory)state.category;
                MissionModifier mods = (MissionModifier)state.modifiers;
                state.awarded = true;
                // The origin's award is computed with the flag true and the destination's with
                // false, each including the modifiers' share.
                Economy.Award(state.origin, Rules.CapacityAward(category, state.world, true) + Rules.ModifierCapacity(category, mods, true));
                Economy.Award(state.destination, Rules.CapacityAward(category, state.world, false) + Rules.ModifierCapacity(category, mods, false));
            }
        }

        // Category of the cargo.
        internal static MissionCategory Category(Mission m)
        {
            // No prefab or a mail bag gives None. Otherwise the category is derived from the good
            // index of the prefab.
            if (m?.goodPrefab == null || Postal(m))
            {
                return MissionCategory.None;
            }
            return Rules.Category(PrefabsDirectory.ItemToGoodIndex(m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex));
        }

        /// <summary>
        /// The PrefabsDirectory instance already gated. The gating reruns only when a different
        /// instance appears.
        /// </summary>
        private static PrefabsDirectory gated;
        internal static void ApplyRepGates()
        {
            if (!PrefabsDirectory.instance || gated == PrefabsDirectory.instance)
            {
                return;
            }

            gated = PrefabsDirectory.instance;
            // Item indexes 1 to 64 are checked. Goods without a category keep their existing
            // reputation requirement.
            for (int item = 1; item <= 64; item++)
            {
                MissionCategory category = Rules.Category(item);
                if (category == MissionCategory.None)
                {
                    continue;
                }
                ShipItem prefab = PrefabsDirectory.instance.GetGood(item);
                Good good = prefab ? prefab.GetComponent<Good>() : null;
                if (good)
                {
                    good.requiredRepLevel = Rules.CategoryRep(category);
                }
            }
        }

        /// <summary>
        /// Prefers the board stored in the saved record, then the board the offer was generated on,
        /// then the distance test.
        /// </summary>
        internal static bool IsWorld(Mission m)
        {
            MissionState state = Record(m);
            if (state != null)
            {
                return state.world;
            }
            return sources.TryGetValue(m, out bool value) ? value : m.distance >= LocalMaxKm;
        }

        // Category and modifiers of any contract this mod owns, board offer or accepted; none for
        // Postal Service bags.
        internal static void Info(Mission m, out MissionCategory category, out MissionModifier modifiers)
        {
            category = MissionCategory.None;
            modifiers = MissionModifier.None;
            if (m == null || Postal(m))
            {
                return;
            }
            MissionState state = Record(m);
            if (state != null)
            {
                category = (MissionCategory)state.category;
                modifiers = (MissionModifier)state.modifiers;
                return;
            }
            // An accepted contract without a matching record reports None for both, instead of
            // values recomputed from the mission.
            if (m.missionIndex >= 0)
            {
                return;
            }
            category = Category(m);
            // On a miss, TryGetValue sets modifiers to the enum's default value.
            offerModifiers.TryGetValue(m, out modifiers);
        }

        /// <summary>
        /// Contracts with neither Pristine nor Fragile pay gold scaled by the cargo's condition
        /// factor. Pristine or Fragile contracts pay full gold when the cargo was kept and half
        /// gold scaled by condition otherwise. Example: gold 100 with factor 0.8 pays 80 plain, or
        /// 40 for a damaged fragile load.
        /// </summary>
        internal static int DeliveryGold(Mission m, int gold, ShipItem item)
        {
            Info(m, out _, out MissionModifier mods);
            float factor = CargoCondition.Factor(item);
            bool pristine = (mods & MissionModifier.Pristine) != 0;
            bool fragile = (mods & MissionModifier.Fragile) != 0;
            if (!pristine && !fragile)
            {
                return Mathf.RoundToInt(gold * factor);
            }
            if (!Kept(item, pristine))
            {
                // damaged goods: half the reward, scaled by condition
                return Mathf.RoundToInt((gold / 2f) * factor);
            }
            return gold;
        }

        /// <summary>
        /// Pristine cargo is judged by water damage from its health, and other cargo by impact
        /// damage. Zero percent means kept.
        /// </summary>
        private static bool Kept(ShipItem item, bool pristine)
        {
            return pristine
                ? Rules.WaterHintPercent(CargoCondition.Health(item)) == 0
                : Rules.DamagePercent(CargoCondition.Impact(item)) == 0;
        }

        /// <summary>
        /// The same two measures as Kept, where 100 percent means ruined.
        /// </summary>
        private static bool Ruined(ShipItem item, bool pristine)
        {
            return pristine
                ? Rules.WaterHintPercent(CargoCondition.Health(item)) == 100
                : Rules.DamagePercent(CargoCondition.Impact(item)) == 100;
        }

        // the category's reputation factor stacking with the modifiers'; a ruined load
        // penalizes outright
        internal static int DeliveryReputation(Mission m, int rep, ShipItem item)
        {
            Info(m, out MissionCategory category, out MissionModifier mods);
            bool pristine = (mods & MissionModifier.Pristine) != 0;
            bool fragile = (mods & MissionModifier.Fragile) != 0;
            // A ruined load overrides the reward entirely. Pristine is checked first, so a
            // contract with both modifiers whose cargo is water-ruined returns -50.
            if (item && pristine && Ruined(item, true))
            {
                return -50;
            }
            if (item && fragile && Ruined(item, false))
            {
                return -100;
            }
            // Zero or negative reputation passes through unscaled.
            if (rep <= 0)
            {
                return rep;
            }
            float factor = Rules.CategoryReputation(category) * ((mods & MissionModifier.Bulk) != 0 ? 2f : 1f);
            // Without an item, each of Pristine and Fragile doubles the factor, as if the cargo
            // had been kept.
            if (item == null)
            {
                factor *= (pristine ? 2f : 1f) * (fragile ? 2f : 1f);
            }
            else if (pristine || fragile)
            {
                // Example: category factor 1 with Bulk and a kept Fragile load gives 1 * 2 * 2 =
                // 4, so rep 10 becomes 40.
                factor *= Kept(item, pristine) ? 2f : CargoCondition.Factor(item);
            }
            else
            {
                factor *= CargoCondition.Factor(item);
            }
            return Mathf.RoundToInt(rep * factor);
        }

        // With Fragile switched off, accepted and offered Fragile contracts drop the
        // modifier and their pay is halved; loaded cargo loses its fragile mark.
        internal static void DropFragile()
        {
            // Acts only when Fragile is switched off and the world is ready.
            if (Settings.FragileEnabled || !World.Ready)
            {
                return;
            }
            if (PlayerMissions.missions != null)
            {
                foreach (Mission m in PlayerMissions.missions)
                {
                    MissionState state = Record(m);
                    if (state != null && (state.modifiers & (int)MissionModifier.Fragile) != 0)
                    {
                        state.modifiers &= ~(int)MissionModifier.Fragile;
                        // The live mission and its record are halved together so they stay in
                        // step. For example, 300 becomes 150. pricePerKm is then recomputed as a
                        // float division by distance.
                        m.totalPrice = state.totalPrice = Mathf.RoundToInt(m.totalPrice / 2f);
                        m.pricePerKm = m.totalPrice / m.distance;
                    }
                }
            }
            // Iterates a copy of the keys, because entries are modified inside the loop. Offers
            // already accepted are skipped, since their records were handled above.
            foreach (Mission m in offerModifiers.Keys.ToList())
            {
                if (m.missionIndex >= 0 || (offerModifiers[m] & MissionModifier.Fragile) == 0)
                {
                    continue;
                }
                offerModifiers[m] &= ~MissionModifier.Fragile;
                m.totalPrice = Mathf.RoundToInt(m.totalPrice / 2f);
                m.pricePerKm = m.totalPrice / m.distance;
            }
            // Clears the fragile mark on every tracked cargo state.
            foreach (CargoState s in World.Cargo.Values)
            {
                s.fragile = false;
            }
        }

        /// <summary>
        /// After a load, Fragile is dropped first if it is disabled. Each accepted contract then
        /// gets its modifier prefix back in its name. The StartsWith test keeps the prefix from
        /// being added twice.
        /// </summary>
        internal static void Loaded()
        {
            DropFragile();
            if (PlayerMissions.missions == null)
            {
                return;
            }
            foreach (Mission m in PlayerMissions.missions)
            {
                Info(m, out _, out MissionModifier mods);
                string prefix = Rules.ModifierPrefix(mods);
                if (prefix.Length > 0 && !m.missionName.StartsWith(prefix))
                {
                    m.missionName = prefix + m.missionName;
                }
            }
        }

        /// <summary>
        /// Advances the warehouse by frame time times the game's timescale times 125. It does
        /// nothing while the world is not running.
        /// </summary>
        internal static void Warehouse(IslandMissionOffice office)
        {
            if (!World.Running)
            {
                return;
            }
            AdvanceWarehouse(office, Time.deltaTime * Sun.sun.timescale * 125f);
        }

        /// <summary>
        /// Works only for supplied ports whose market is not blocked. Each cycle the clock fires
        /// sets three pending slot updates and drains them. The clock is also handed the blocked
        /// flag that DrainWarehouse sets.
        /// </summary>
        internal static void AdvanceWarehouse(IslandMissionOffice office, double elapsed)
        {
            IslandMarket market = office.GetComponent<IslandMarket>();
            if (!market || !Supply.Contains(market.GetPortIndex()))
            {
                return;
            }
            MarketState state = World.MarketData(market.GetPortIndex());
            if (state.blocked)
            {
                return;
            }
            if (office.debugRunCycle)
            {
                office.debugRunCycle = false;
                // Lowers a positive timer to zero and leaves a negative one as it is.
                state.warehouseTimer = Math.Min(0.0, state.warehouseTimer);
            }
            SimulationClock.Advance(ref state.warehouseTimer, elapsed, 333.33331750085034, 8, (market, state), x => { x.Item2.pending = 3; DrainWarehouse(x.Item1, x.Item2); }, x => x.Item2.blocked);
        }

        /// <summary>
        /// Resizes first so the slot cursor and goods array fit the port's current cap. Does
        /// nothing for a missing or disabled office.
        /// </summary>
        internal static void DrainWarehouse(IslandMarket m, MarketState s)
        {
            IslandMissionOffice office = m.GetComponent<IslandMissionOffice>();
            if (!office || !office.enabled)
            {
                return;
            }

            int[] goods = Resize(m, office, s);
            s.slot %= goods.Length;

            int size = Math.Min(m.production.Length, m.currentSupply.Length);
            bool[] tradable = new bool[size];
            // Each pending step refreshes which goods are tradable and asks WarehousePick for the
            // current slot, counting the other slots' goods. A result of 0 blocks the warehouse. A
            // negative result leaves the slot unchanged. A different good sells the old one back
            // and buys the new one. The cursor then moves on and wraps around.
            while (s.pending > 0)
            {
                for (int i = 1; i < size; i++)
                {
                    // A good counts as tradable when the market has positive supply and carries
                    // it. Index 0 stays false.
                    tradable[i] = m.currentSupply[i] > 0 && m.HasGood(i);
                }
                int chosen = Rules.WarehousePick(Counts(goods, s.slot, size), m.production, tradable, goods.Length, UnityEngine.Random.value);
                if (chosen == 0)
                {
                    s.blocked = true;
                    return;
                }
                if (chosen > 0 && chosen != goods[s.slot])
                {
                    if (goods[s.slot] != 0)
                    {
                        m.SellGood(goods[s.slot]);
                    }
                    goods[s.slot] = chosen;
                    m.PurchaseGood(chosen);
                }
                s.slot = (s.slot + 1) % goods.Length;
                s.pending--;
            }
        }

        /// <summary>
        /// Counts the goods in all slots except skip, ignoring empty slots and indexes past size.
        /// Example: goods {3, 3, 5} with skip 0 gives counts[3] = 1 and counts[5] = 1.
        /// </summary>
        private static int[] Counts(int[] goods, int skip, int size)
        {
            int[] counts = new int[size];
            for (int i = 0; i < goods.Length; i++)
            {
                if (i != skip && goods[i] > 0 && goods[i] < size)
                {
                    counts[goods[i]]++;
                }
            }
            return counts;
        }

        // Grows or shrinks the warehouse to the port's cap. Goods are compacted to
        // the front; goods beyond the cap are sold back.
        internal static int[] Resize(IslandMarket m, IslandMissionOffice office, MarketState s)
        {
            int[] current = office.GetData() ?? new int[0];
            int cap = Rules.WarehouseCapacity(Economy.Cap(m.GetPortIndex()));
            // An unchanged cap returns the same array without reloading it into the office.
            if (current.Length == cap)
            {
                return current;
            }
            int[] resized = new int[cap];
            int n = 0;
            // Empty slots are dropped while compacting. Example: {0, 4, 7, 4} with cap 2 keeps {4,
            // 7} and sells the second 4 back.
            foreach (int item in current)
            {
                if (item == 0)
                {
                    continue;
                }
                if (n < cap)
                {
                    resized[n++] = item;
                }
                else
                {
                    m.SellGood(item);
                }
            }
            office.LoadData(resized);
            // The cursor points just past the last filled slot. It wraps to 0 when the warehouse
            // is full.
            s.slot = n % cap;
            return resized;
        }

        /// <summary>
        /// Builds a new warehouse, discarding the old contents, by picking up to PrefillSlots(cap)
        /// goods. Every good counts as tradable, and counts include the picks so far. A
        /// non-positive pick stops early and leaves the rest empty. The port is also unblocked.
        /// </summary>
        internal static void Prefill(IslandMarket m, IslandMissionOffice office, MarketState s)
        {
            int cap = Rules.WarehouseCapacity(Economy.Cap(m.GetPortIndex()));
            int n = 0;
            int[] fresh = new int[cap];
            int[] counts = new int[m.production.Length];
            bool[] tradable = Enumerable.Repeat(true, m.production.Length).ToArray();
            while (n < Rules.PrefillSlots(cap))
            {
                int chosen = Rules.WarehousePick(counts, m.production, tradable, cap, UnityEngine.Random.value);
                if (chosen <= 0)
                {
                    break;
                }
                fresh[n++] = chosen;
                counts[chosen]++;
            }
            office.LoadData(fresh);
            s.slot = n % cap;
            s.blocked = false;
        }

        /// <summary>
        /// Sells back the goods that MigrationSales returns and logs how many occupied slots were
        /// left unsold. Prefill then rebuilds the warehouse.
        /// </summary>
        internal static void Migrate(IslandMarket m, IslandMissionOffice office, MarketState s)
        {
            int[] goods = office.GetData() ?? new int[0];
            int[] unlisted = Rules.MigrationSales(goods, m.currentSupply?.Length ?? 0);
            int stranded = goods.Count(g => g > 0) - unlisted.Length;
            if (stranded > 0)
            {
                Plugin.Log.LogWarning($"Warehouse migration at port {m.GetPortIndex()}: {stranded} crate(s) of goods the market does not list were not sold back.");
            }
            // BatchDepth is raised around the sales, and the finally block lowers it again even if
            // a sale throws.
            Economy.BatchDepth++;
            try
            {
                foreach (int item in unlisted)
                {
                    m.SellGood(item);
                }
            }
            finally
            {
                Economy.BatchDepth--;
            }
            Prefill(m, office, s);
        }

        /// <summary>
        /// Returns one page of five board entries, padded with nulls. Unsupplied ports, or a
        /// pending uninstall, get five nulls. The board's full offer count is passed to the port.
        /// Example: page 1 of a 7-offer list holds entries 5 and 6, then three nulls.
        /// </summary>
        internal static Mission[] Generate(IslandMissionOffice office, int page, bool world)
        {
            IslandMarket m = office.GetComponent<IslandMarket>();
            if (!m || !Supply.Contains(m.GetPortIndex()) || Uninstall.Prepared)
            {
                return new Mission[5];
            }

            Economy.EnsureKnownPrices(m, 0, false);
            int key = m.GetPortIndex() * 2 + (world ? 1 : 0);
            if (!offers.TryGetValue(key, out List<Mission> list))
            {
                // once per visit, so a page change does not reroll the offers
                list = Build(office, world);
                offers.Add(key, list);
                foreach (Mission x in list)
                {
                    // Records the board for every offer, mail bags included, so later lookups do
                    // not depend on distance.
                    sources[x] = world;
                }
            }
            m.GetPort().SetMissonCount(list.Count);

            Mission[] page5 = new Mission[5];
            for (int i = 0; i < 5; i++)
            {
                if (page * 5 + i >= 0 && page * 5 + i < list.Count)
                {
                    page5[i] = list[page * 5 + i];
                }
            }
            return page5;
        }

        private static int GoodIndex(Mission m)
        {
            return PrefabsDirectory.ItemToGoodIndex(m.goodPrefab.GetComponent<SaveablePrefab>().prefabIndex);
        }

        // Rolls the modifiers of the kept offers, applies them and announces them in the name.
        private static void ApplyModifiers(IslandMarket m, Port origin, int[] warehouse, List<Mission> list, int level)
        {
            // Mail bags and waterproof goods are not eligible for rolled modifiers. The bulk
            // predicate compares each offer's cargo count with the warehouse slots holding its
            // good. RollModifiers returns one set of modifiers per offer index.
            MissionCategory[] categories = list.Select(Category).ToArray();
            bool[] eligible = list.Select(x => !Postal(x) && !CargoCondition.WaterProof(GoodIndex(x))).ToArray();
            bool[] predicate = list.Select(x => !Postal(x) && Rules.BulkDoubles(x.goodCount, warehouse.Count(w => w == GoodIndex(x)))).ToArray();
            MissionModifier[] drawn = Rules.RollModifiers(categories, eligible, level, () => UnityEngine.Random.value, predicate);
            for (int i = 0; i < list.Count; i++)
            {
                Mission mission = list[i];
                MissionCategory category = categories[i];
                MissionModifier mods = drawn[i];
                if (Settings.FragileEnabled && !Postal(mission))
                {
                    // When Fragile is enabled, it is added for fragile goods regardless of the
                    // roll, and for good index 33 on a coin flip.
                    if (Rules.FragileGood(GoodIndex(mission)) || (GoodIndex(mission) == 33 && UnityEngine.Random.value < 0.5f))
                    {
                        mods |= MissionModifier.Fragile;
                    }
                }
                if (mods == MissionModifier.None)
                {
                    continue;
                }
                if ((mods & MissionModifier.Bulk) != 0)
                {
                    // Example: a cargo of 3 becomes 6. BulkGold receives the old total and count
                    // as well as the doubled load before the count changes.
                    int load = 2 * mission.goodCount;
                    mission.totalPrice = Rules.BulkGold(mission.totalPrice, mission.goodCount, load);
                    mission.goodCount = load;
                }
                // Scales the bulk-adjusted total. pricePerKm is not updated here; Build recomputes
                // it after the currency conversion.
                mission.totalPrice *= Rules.ModifierGold(mods);
                if ((mods & MissionModifier.Rush) != 0)
                {
                    // Rush replaces the due day with today plus the days computed from distance,
                    // the category's speed and the real-time day length.
                    mission.dueDay = GameState.day + Rules.RushDays(mission.distance, Rules.RushKnots(category), Sun.sun.GetRealtimeDayLength());
                }
                mission.missionName = Rules.ModifierPrefix(mods) + mission.missionName;
                offerModifiers[mission] = mods;
            }
        }

        // whether the player already holds a contract for this (origin, destination, good)
        private static bool Already(Port origin, Port dest, GameObject prefab)
        {
            // Returns false when the player has no mission list yet.
            return PlayerMissions.missions != null && PlayerMissions.missions.Any(m =>
                m != null && m.originPort == origin && m.destinationPort == dest && m.goodPrefab == prefab);
        }

        /// <summary>
        /// For each eligible destination on the requested board, within reputation range and with
        /// an approved price report, offers each categorised good in stock. The cargo is capped by
        /// reputation level and stock, and the game adds a mail bag per destination. Offers are
        /// then sorted, pruned by the game, re-priced, filtered by pay and given modifiers.
        /// </summary>
        private static List<Mission> Build(IslandMissionOffice office, bool world)
        {
            IslandMarket m = office.GetComponent<IslandMarket>();
            if (!m)
            {
                return new List<Mission>();
            }
            Economy.EnsureKnownPrices(m, 0, false);
            Port origin = m.GetPort();
            List<Mission> list = new List<Mission>();
            int[] warehouse = office.GetData() ?? new int[0];
            // Per offer built here: the per-unit gold margin, the ocean-map flag and the category,
            // so pruned offers can be re-priced. Mail bags have no entry.
            var pricePerKm = new Dictionary<Mission, (float gold, bool bulk, MissionCategory category)>();
            if (origin.portIndex == 33)
            {
                return list;
            }
            int level = Reputations.PortLevel(origin);
            // the stock of the warehouse per good
            int[] stock = new int[m.currentSupply.Length];
            foreach (int item in warehouse)
            {
                if (item > 0 && item < stock.Length)
                {
                    stock[item]++;
                }
            }
            foreach (Port dest in Port.ports)
            {
                if (!dest || dest == origin || dest.portIndex == 7 || dest.portIndex == 33 || !Supply.Contains(dest.portIndex))
                {
                    continue;
                }
                PriceReport report = m.knownPrices[dest.portIndex];
                if (report == null || !report.approved)
                {
                    continue;
                }
                float distance = Mission.GetDistance(origin, dest);
                // Example: a 150 km destination is offered only on the world board.
                if ((distance >= LocalMaxKm) != world)
                {
                    continue;
                }
                if (distance > Reputations.MaxDistance(Reputations.Account(origin)))
                {
                    continue;
                }
                bool bulk = Mission.UseOceanMapFor(origin, dest);
                int destinations = 0;
                for (int i = 1; i < m.currentSupply.Length; i++)
                {
                    MissionCategory category = Rules.Category(i);
                    if (category == MissionCategory.None)
                    {
                        continue;
                    }
                    int need = Rules.MissionCargo(level, category);
                    // Example: a need of 4 with 2 crates in stock offers a cargo of 2.
                    int demand = Math.Min(need, stock[i]);
                    if (demand <= 0)
                    {
                        continue;
                    }
                    ShipItem prefab = PrefabsDirectory.instance.GetGood(i);
                    if (!prefab)
                    {
                        continue;
                    }
                    Good good = prefab.GetComponent<Good>();
                    if (!good || good.requiredRepLevel > level || Already(origin, dest, prefab.gameObject))
                    {
                        continue;
                    }
                    // The per-unit margin is the destination's known sell price minus the local
                    // price. Example: 30 - 20 = 10, and worthiness is judged on 10 * cargo over
                    // the distance.
                    float gold = report.sellPrices[i] - m.GetGoodPrice(i);
                    if (!Rules.MissionWorthwhile(gold * demand, distance))
                    {
                        continue;
                    }
                    Mission fresh = new Mission(origin, dest, prefab.gameObject, demand, Rules.MissionTotal(gold, demand, distance, bulk, category), 1f, 0, origin.GetDueDay(dest, good));
                    list.Add(fresh);
                    pricePerKm[fresh] = (gold, bulk, category);
                    // Counts this destination's cargo offers, which are passed on to the game's
                    // mail-bag generator.
                    destinations++;
                }
                ShipItem mail = PrefabsDirectory.instance.GetGood(51);
                if (mail && !Already(origin, dest, mail.gameObject))
                {
                    // the game's own mail-bag offer of this destination, still made by game code
                    list.Add((Mission)Fields.Call(office, "GenerateMailMission", new object[] { mail.GetComponent<Good>(), dest, distance, destinations }));
                }
            }
            // Highest pay per km first.
            list.Sort((a, b) => b.pricePerKm.CompareTo(a.pricePerKm));
            // Cargo counts before pruning, so offers whose cargo shrank can be found and re-priced
            // afterwards.
            Dictionary<Mission, int> availableGoodCount = list.ToDictionary(x => x, x => x.goodCount);
            list = (List<Mission>)Fields.Call(office, "PruneNoSupplyMissions", new object[] { list });
            HashSet<Mission> unworthy = new HashSet<Mission>();
            foreach (Mission mission in list)
            {
                // Skips mail bags and offers whose cargo did not shrink.
                if (!pricePerKm.TryGetValue(mission, out var price) || mission.goodCount >= availableGoodCount[mission])
                {
                    continue;
                }
                if (!Rules.MissionWorthwhile(price.gold * mission.goodCount, mission.distance))
                {
                    unworthy.Add(mission);
                    continue;
                }
                mission.totalPrice = Rules.MissionTotal(price.gold, mission.goodCount, mission.distance, price.bulk, price.category);
                mission.pricePerKm = mission.totalPrice / mission.distance;
            }
            if (unworthy.Count > 0)
            {
                list = list.Where(x => !unworthy.Contains(x)).ToList();
            }
            // KeepOffersByPay gets each offer's pay rate and mail flag, with 30 as its limit.
            bool[] keep = Rules.KeepOffersByPay(list.Select(x => x.pricePerKm).ToArray(), list.Select(Postal).ToArray(), 30);
            list = list.Where((x, i) => keep[i]).ToList();
            ApplyModifiers(m, origin, warehouse, list, level);
            // convert the totals into the destination's currency
            foreach (Mission mission in list)
            {
                // Runs after the modifiers, so the converted total includes their pay changes.
                // pricePerKm follows the converted value.
                mission.totalPrice = CurrencyMarket.instance.GetSellPriceInCurrency(mission.destinationPort.region, mission.totalPrice, false);
                mission.pricePerKm = mission.totalPrice / mission.distance;
            }
            return list;
        }
    }

    /// <summary>
    /// Opening the mission list rather than the economy UI resets all caches and requests local
    /// page 0, so the board is rebuilt for this visit. HarmonyBefore orders this prefix ahead of
    /// the patch registered under that id.
    /// </summary>
    [HarmonyPatch(typeof(PortDude), "ActivateMissionListUI")]
    internal static class OfficeOpenPatch
    {
        [HarmonyBefore("com.talsalix.missionrework")]
        private static void Prefix(PortDude __instance, bool openEconomyUI)
        {
            if (!openEconomyUI)
            {
                Missions.Reset();
                if (__instance.GetPort())
                {
                    __instance.GetPort().GetMissions(0, false);
                }
            }
        }
    }

    [HarmonyPatch(typeof(IslandMissionOffice), "Update")]
    internal static class WarehousePatch
    {
        /// <summary>
        /// Returning false skips the game's own Update, so only this warehouse simulation runs.
        /// </summary>
        private static bool Prefix(IslandMissionOffice __instance)
        {
            Missions.Warehouse(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(IslandMissionOffice), "GenerateMissions")]
    internal static class GenerateMissionPatch
    {
        /// <summary>
        /// The board comes entirely from Generate, and the original method is skipped.
        /// </summary>
        private static bool Prefix(IslandMissionOffice __instance, int page, bool world, ref Mission[] __result)
        {
            __result = Missions.Generate(__instance, page, world);
            return false;
        }
    }
}
