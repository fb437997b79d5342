// Stand-in for the game's EconomyUI: the trade book at a market, where the player picks a good, sees its prices and buys or sells it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EconomyUI : MonoBehaviour
{
    public static EconomyUI instance;
    public bool uiActive;
    public int currentSelectedGood;
    private IslandMarket currentIsland;
    private Currency currentPlayerCurrency;
    private int[][] bookmarkIslands;
    private Material[] buttonMaterials;
    private EconomyUIButton buyButton;
    private EconomyUIButton sellButton;
    private EconomyUIButton[] goodsListButtons;
    private TextMesh textGoodName;
    private TextMesh textGoodAmounts;
    private TextMesh textBuyPrice;
    private TextMesh textConversionInfo;
    private TextMesh textPortPrices;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Opens the book at the market, trading in its island's currency.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenUI(IslandMarket market)
    {
        currentIsland = market;
        currentPlayerCurrency = (Currency)(int)market.GetPort().region;
        uiActive = true;
        InitializeRegionIslands();
        RefreshPage();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseUI()
    {
        uiActive = false;
        currentIsland = null;
    }

    public string GetCurrentPortName()
    {
        return currentIsland ? currentIsland.GetPortName() : null;
    }

    /// <summary>Lists, per region, the ports whose prices the book shows beside the selected good.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeRegionIslands()
    {
        int regions = System.Enum.GetValues(typeof(PortRegion)).Length;
        System.Collections.Generic.List<int>[] lists = new System.Collections.Generic.List<int>[regions];
        for (int r = 0; r < regions; r++) lists[r] = new System.Collections.Generic.List<int>();
        if (Port.ports != null)
            foreach (Port port in Port.ports)
                if (port && (int)port.region >= 0 && (int)port.region < regions) lists[(int)port.region].Add(port.portIndex);
        bookmarkIslands = new int[regions][];
        for (int r = 0; r < regions; r++) bookmarkIslands[r] = lists[r].ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPage()
    {
        if (!uiActive || !currentIsland) return;
        RefreshGoodsList();
        ShowGoodPage(currentSelectedGood);
    }

    /// <summary>Colours the list buttons: the selected good, goods the player holds here, the rest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshGoodsList()
    {
        if (goodsListButtons == null || buttonMaterials == null || buttonMaterials.Length < 3) return;
        foreach (EconomyUIButton button in goodsListButtons)
        {
            if (!button) continue;
            int good = button.index;
            if (good == currentSelectedGood) button.SetButtonMaterial(buttonMaterials[2]);
            else if (good > 0 && good < currentIsland.currentPlayerGoods.Length && currentIsland.currentPlayerGoods[good] > 0) button.SetButtonMaterial(buttonMaterials[0]);
            else button.SetButtonMaterial(buttonMaterials[1]);
        }
    }

    /// <summary>Shows the good's name, the amounts here, its buy price, and in a list of their own its sell
    /// price at each bookmarked port of this region whose report has a day.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowGoodPage(int goodIndex)
    {
        currentSelectedGood = goodIndex;
        if (textGoodName) textGoodName.text = PrefabsDirectory.instance.GetGood(goodIndex).name;
        if (textGoodAmounts) textGoodAmounts.text = Mathf.FloorToInt(currentIsland.currentSupply[goodIndex]) + " / " + currentIsland.currentPlayerGoods[goodIndex];
        if (textBuyPrice) textBuyPrice.text = currentIsland.GetGoodPrice(goodIndex).ToString();
        if (!textPortPrices || bookmarkIslands == null) return;
        string lines = "";
        int region = (int)currentIsland.GetPort().region;
        foreach (int port in bookmarkIslands[region])
        {
            PriceReport report = port < currentIsland.knownPrices.Length ? currentIsland.knownPrices[port] : null;
            if (report == null) continue;
            if (report.day <= 0) lines += Port.ports[port].GetPortName() + ": ?\n";
            else lines += Port.ports[port].GetPortName() + ": " + report.sellPrices[goodIndex] + "\n";
        }
        textPortPrices.text = lines;
    }

    /// <summary>The price the player gets for one unit of a good at the given port, from this market's report of it.</summary>
    private int GetSellPrice(int portIndex, int goodIndex)
    {
        PriceReport report = currentIsland.knownPrices[portIndex];
        return report != null ? report.sellPrices[goodIndex] : 0;
    }

    /// <summary>Buys one unit of the selected good for the player's current currency.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyGood()
    {
        int good = currentSelectedGood;
        int price = currentIsland.GetGoodPrice(good);
        if (!currentIsland.HasGood(good) || PlayerGold.currency[(int)currentPlayerCurrency] < price) return;
        PlayerGold.currency[(int)currentPlayerCurrency] -= price;
        currentIsland.PurchaseGood(good);
        currentIsland.currentPlayerGoods[good]++;
        RefreshPage();
    }

    /// <summary>Sells one unit of the selected good that the player holds at this market.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellGood()
    {
        int good = currentSelectedGood;
        if (currentIsland.currentPlayerGoods[good] <= 0) return;
        PlayerGold.currency[(int)currentPlayerCurrency] += GetSellPrice(currentIsland.GetPortIndex(), good);
        currentIsland.currentPlayerGoods[good]--;
        currentIsland.SellGood(good);
        RefreshPage();
    }
}
