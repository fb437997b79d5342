// Stand-in for the game's IslandMarket: a port's market holding supply, production, the player's goods there and the price reports it knows.
using System.Runtime.CompilerServices;
using UnityEngine;

public class IslandMarket : MonoBehaviour
{
    public float[] currentSupply;
    public float[] production;
    public int[] currentPlayerGoods;
    public PriceReport[] knownPrices;
    public bool debugOpenUI;
    public float econCycleDuration;
    public float goodsSoftCapOverride;
    public float supplyPurchaseLimit;
    private float econTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (knownPrices == null) knownPrices = new PriceReport[Port.ports != null ? Port.ports.Length : 0];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        UpdateSelfPriceReport();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (econCycleDuration <= 0f) return;
        econTimer += Time.deltaTime;
        if (econTimer < econCycleDuration) return;
        econTimer = 0f;
        EconCycle();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EconCycle()
    {
        for (int good = 0; good < currentSupply.Length && good < production.Length; good++)
            currentSupply[good] = Mathf.Max(0f, currentSupply[good] + production[good] * DebugMarketTracker.marketProductionMult);
        UpdateSelfPriceReport();
    }

    public Port GetPort() { return GetComponentInParent<Port>(); }

    public int GetPortIndex() { return GetPort().portIndex; }

    public string GetPortName() { return GetPort().GetPortName(); }

    public IslandMarketWarehouseArea GetWarehouseArea() { return GetComponentInChildren<IslandMarketWarehouseArea>(); }

    /// <summary>The price of one unit of a good when the market holds the given supply:
    /// above the base value below the soft cap, below it above the cap.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGoodPriceAtSupply(int goodIndex, float supply)
    {
        float value = PrefabsDirectory.instance.GetGood(goodIndex).value;
        float cap = DebugMarketTracker.goodsAmountSoftCap;
        DebugMarketTracker tracker = DebugMarketTracker.instance;
        if (supply < cap)
        {
            float shortage = Mathf.InverseLerp(cap, 0f, supply);
            return value * (1f + shortage * tracker.negativePriceMult);
        }
        float surplus = Mathf.InverseLerp(cap, cap * 2f, supply);
        return value / (1f + surplus * tracker.positivePriceMult);
    }

    public int GetGoodPrice(int goodIndex)
    {
        return Mathf.RoundToInt(GetGoodPriceAtSupply(goodIndex, currentSupply[goodIndex]));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasGood(int goodIndex)
    {
        return currentSupply[goodIndex] >= 1f;
    }

    public void PurchaseGood(int goodIndex)
    {
        currentSupply[goodIndex] -= 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellGood(int goodIndex)
    {
        currentSupply[goodIndex] += 1f;
    }

    public PriceReport GetSelfPriceReport()
    {
        int port = GetPortIndex();
        return knownPrices != null && port >= 0 && port < knownPrices.Length ? knownPrices[port] : null;
    }

    /// <summary>Writes this market's own report, approved: today's buy and sell price of every good.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSelfPriceReport()
    {
        int port = GetPortIndex();
        if (knownPrices == null || knownPrices.Length <= port)
        {
            PriceReport[] grown = new PriceReport[port + 1];
            if (knownPrices != null) System.Array.Copy(knownPrices, grown, knownPrices.Length);
            knownPrices = grown;
        }
        int goods = currentSupply != null ? currentSupply.Length : 0;
        PriceReport report = new PriceReport();
        report.day = GameState.day;
        report.approved = true;
        report.buyPrices = new int[goods];
        report.sellPrices = new int[goods];
        for (int good = 1; good < goods; good++)
        {
            report.buyPrices[good] = Mathf.RoundToInt(GetGoodPriceAtSupply(good, currentSupply[good]));
            report.sellPrices[good] = Mathf.RoundToInt(GetGoodPriceAtSupply(good, currentSupply[good] + 1f));
        }
        knownPrices[port] = report;
    }

    public void UpdateSelfPriceReportForPlayer()
    {
        UpdateSelfPriceReport();
    }

    /// <summary>Keeps, for every port, the newer of the known report and the received one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceivePriceReports(PriceReport[] reports)
    {
        if (reports == null) return;
        if (knownPrices == null || knownPrices.Length < reports.Length)
        {
            PriceReport[] grown = new PriceReport[reports.Length];
            if (knownPrices != null) System.Array.Copy(knownPrices, grown, knownPrices.Length);
            knownPrices = grown;
        }
        for (int i = 0; i < reports.Length; i++)
            if (reports[i] != null && (knownPrices[i] == null || reports[i].day > knownPrices[i].day))
                knownPrices[i] = reports[i];
    }
}
