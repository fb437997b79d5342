// Stand-in for the game's CurrencyMarket: the current price of each region's currency, used to convert gold prices.
using UnityEngine;

public class CurrencyMarket : MonoBehaviour
{
    public static CurrencyMarket instance;
    /// <summary>Units of each region's currency worth one unit of gold.</summary>
    public float[] currentPrices;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>A price in gold, converted to the currency of the region; rounded when asked.</summary>
    public int GetSellPriceInCurrency(PortRegion region, float price, bool round)
    {
        float converted = price * currentPrices[(int)region];
        return round ? Mathf.RoundToInt(converted) : (int)converted;
    }
}
