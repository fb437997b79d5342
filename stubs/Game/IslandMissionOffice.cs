// Stand-in for the game's IslandMissionOffice: a port's mission office: a warehouse of goods bought from the market, and the delivery missions offered for them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class IslandMissionOffice : MonoBehaviour
{
    public bool debugRunCycle;
    /// <summary>Seconds between two warehouse refills.</summary>
    public float cycleDuration;
    public int missionsPerPage = 5;
    /// <summary>The warehouse: the good index held in each slot, 0 for an empty slot.</summary>
    private int[] warehouse = new int[0];
    private int slot;
    private float timer;

    public int[] GetData() { return warehouse; }

    public void LoadData(int[] data)
    {
        warehouse = data ?? new int[0];
        slot = 0;
    }

    public Port GetPort() { return GetComponentInParent<Port>(); }

    /// <summary>Each cycle, or when asked for one, refills the next warehouse slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        timer += Time.deltaTime;
        if (!debugRunCycle && (cycleDuration <= 0f || timer < cycleDuration)) return;
        debugRunCycle = false;
        timer = 0f;
        RefillSlot();
    }

    /// <summary>Sells back what the slot held and buys in the good the market has most of.</summary>
    private void RefillSlot()
    {
        IslandMarket market = GetComponent<IslandMarket>();
        if (!market || warehouse.Length == 0) return;
        int pick = 0;
        for (int good = 1; good < market.currentSupply.Length; good++)
            if (market.HasGood(good) && (pick == 0 || market.currentSupply[good] > market.currentSupply[pick])) pick = good;
        if (pick == 0) return;
        slot %= warehouse.Length;
        if (warehouse[slot] != 0) market.SellGood(warehouse[slot]);
        warehouse[slot] = pick;
        market.PurchaseGood(pick);
        slot = (slot + 1) % warehouse.Length;
    }

    /// <summary>Missions for the warehouse's goods to ports where they sell for more than here (the whole
    /// world, or this region only), best pay per distance first, one page of them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Mission[] GenerateMissions(int page, bool world)
    {
        Port origin = GetPort();
        IslandMarket market = GetComponent<IslandMarket>();
        List<Mission> missions = new List<Mission>();
        Dictionary<int, int> stored = new Dictionary<int, int>();
        foreach (int good in warehouse)
            if (good > 0) stored[good] = stored.TryGetValue(good, out int n) ? n + 1 : 1;
        foreach (Port destination in Port.ports)
        {
            if (!destination || destination == origin || (!world && destination.region != origin.region)) continue;
            PriceReport report = destination.portIndex < market.knownPrices.Length ? market.knownPrices[destination.portIndex] : null;
            if (report == null) continue;
            foreach (KeyValuePair<int, int> entry in stored)
            {
                int profit = report.sellPrices[entry.Key] - market.GetGoodPrice(entry.Key);
                if (profit <= 0) continue;
                ShipItem item = PrefabsDirectory.instance.GetGood(entry.Key);
                if (!item) continue;
                missions.Add(new Mission(origin, destination, item.gameObject, entry.Value, profit * entry.Value, 1f, 0, origin.GetDueDay(destination, item.GetComponent<Good>())));
            }
        }
        missions = PruneNoSupplyMissions(missions);
        missions.Sort((a, b) => b.pricePerKm.CompareTo(a.pricePerKm));
        origin.SetMissonCount(missions.Count);
        int first = page * missionsPerPage;
        if (first >= missions.Count) return new Mission[0];
        return missions.GetRange(first, Mathf.Min(missionsPerPage, missions.Count - first)).ToArray();
    }

    /// <summary>A mission to carry one letter or parcel to the destination, paid by distance.</summary>
    private Mission GenerateMailMission(Good good, Port destination, float distance, int index)
    {
        Port origin = GetPort();
        int price = Mathf.Max(1, Mathf.RoundToInt(distance * DebugMarketTracker.instance.missionDistanceFee));
        return new Mission(origin, destination, good.gameObject, 1, price, 1f, 0, origin.GetDueDay(destination, good));
    }

    /// <summary>Drops missions for a market good that neither the market nor the warehouse has any of.</summary>
    private List<Mission> PruneNoSupplyMissions(List<Mission> missions)
    {
        IslandMarket market = GetComponent<IslandMarket>();
        List<Mission> kept = new List<Mission>();
        foreach (Mission mission in missions)
        {
            if (mission == null) continue;
            SaveablePrefab prefab = mission.goodPrefab ? mission.goodPrefab.GetComponent<SaveablePrefab>() : null;
            int good = prefab ? PrefabsDirectory.ItemToGoodIndex(prefab.prefabIndex) : -1;
            bool marketGood = market && good > 0 && good < market.currentSupply.Length;
            if (marketGood && market.currentSupply[good] < 1f && System.Array.IndexOf(warehouse, good) < 0) continue;
            kept.Add(mission);
        }
        return kept;
    }
}
