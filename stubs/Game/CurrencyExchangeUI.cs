// Stand-in for the game's CurrencyExchangeUI: the money changer's booth, where the player trades one currency for another.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CurrencyExchangeUI : MonoBehaviour
{
    public static CurrencyExchangeUI instance;
    public bool uiActive;
    public int buyCurrency;
    public int sellCurrency;
    public int buyAmount;
    public int sellAmount;
    public TextMesh buyText;
    public TextMesh sellText;
    private Transform buttonOutlineBuy;
    private Transform buttonOutlineSell;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenUI()
    {
        uiActive = true;
        ResetExchange();
        RefreshUI();
    }

    public void CloseUI()
    {
        uiActive = false;
    }

    public void SelectBuyCurrency(int currency)
    {
        buyCurrency = currency;
        RecalculateBuyAmount();
        RefreshUI();
    }

    public void SelectSellCurrency(int currency)
    {
        sellCurrency = currency;
        RecalculateBuyAmount();
        RefreshUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeBuyAmount(int change)
    {
        buyAmount = Mathf.Max(0, buyAmount + change);
        RecalculateSellAmount();
        RefreshUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeSellAmount(int change)
    {
        sellAmount = Mathf.Max(0, sellAmount + change);
        RecalculateBuyAmount();
        RefreshUI();
    }

    /// <summary>What the offered amount buys at the two currencies' prices.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RecalculateBuyAmount()
    {
        buyAmount = Mathf.FloorToInt(sellAmount * Rate());
    }

    /// <summary>What must be offered to get the wanted amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RecalculateSellAmount()
    {
        sellAmount = Mathf.CeilToInt(buyAmount / Rate());
    }

    private float Rate()
    {
        float[] prices = CurrencyMarket.instance.currentPrices;
        return prices[buyCurrency] / prices[sellCurrency];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshUI()
    {
        if (buttonOutlineBuy && buttonOutlineSell)
        {
            buttonOutlineBuy.localPosition = new Vector3(buyCurrency, buttonOutlineBuy.localPosition.y, buttonOutlineBuy.localPosition.z);
            buttonOutlineSell.localPosition = new Vector3(sellCurrency, buttonOutlineSell.localPosition.y, buttonOutlineSell.localPosition.z);
        }
        UpdateTexts();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTexts()
    {
        if (buyText) buyText.text = buyAmount + " " + PlayerGold.GetCurrencyName(buyCurrency);
        if (sellText) sellText.text = sellAmount + " " + PlayerGold.GetCurrencyName(sellCurrency);
    }

    /// <summary>Pays the offered amount and receives the bought one, when the player has enough.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfirmExchange()
    {
        if (buyCurrency == sellCurrency || sellAmount <= 0 || PlayerGold.currency[sellCurrency] < sellAmount) return;
        PlayerGold.currency[sellCurrency] -= sellAmount;
        PlayerGold.currency[buyCurrency] += buyAmount;
        ResetExchange();
        RefreshUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetExchange()
    {
        buyAmount = 0;
        sellAmount = 0;
    }
}
