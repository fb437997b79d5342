// Stand-in for the game's TradeReceiptsUI: the receipt book that lists the trades of past days.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TradeReceiptsUI : MonoBehaviour
{
    [SerializeField] private GameObject background;
    [SerializeField] private TextMesh goodNameText;
    [SerializeField] private TextMesh amountText;
    [SerializeField] private TextMesh priceText;
    [SerializeField] private TextMesh totalText;
    [SerializeField] private TextMesh currencyText;
    [SerializeField] private TextMesh finalTotalText;
    private TradeReceipt[] receipts = new TradeReceipt[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveReceipt(TradeReceipt receipt)
    {
        Array.Resize(ref receipts, receipts.Length + 1);
        receipts[receipts.Length - 1] = receipt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowReceipt(int receipt)
    {
        if (receipt < 0 || receipt >= receipts.Length || receipts[receipt] == null) return;
        TradeReceipt r = receipts[receipt];
        if (background) background.SetActive(true);
        string goods = "", amounts = "", prices = "", totals = "", currencies = "";
        int final = 0;
        for (int i = 0; i < r.goods.Length; i++)
        {
            // An unused line holds no good.
            if (r.goods[i] == 0) continue;
            goods += PrefabsDirectory.instance.GetGood(r.goods[i]).name + "\n";
            amounts += r.tradeAmounts[i] + "\n";
            prices += (r.tradeAmounts[i] != 0 ? r.tradeTotals[i] / r.tradeAmounts[i] : 0) + "\n";
            totals += r.tradeTotals[i] + "\n";
            currencies += PlayerGold.GetCurrencyName(r.tradeCurrencies[i]) + "\n";
            final += r.tradeTotals[i];
        }
        goodNameText.text = goods;
        amountText.text = amounts;
        priceText.text = prices;
        totalText.text = totals;
        currencyText.text = currencies;
        finalTotalText.text = final.ToString();
    }
}
