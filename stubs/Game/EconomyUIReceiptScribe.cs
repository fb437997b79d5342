// Stand-in for the game's EconomyUIReceiptScribe: keeps the trade receipt being written and, on request, files it and starts a fresh one.
using UnityEngine;

public class EconomyUIReceiptScribe : MonoBehaviour
{
    public static EconomyUIReceiptScribe instance;
    public TradeReceipt currentReceipt;
    public TradeReceiptsUI receiptsUI;
    /// <summary>How many lines a receipt has.</summary>
    public int receiptLines = 10;

    private void Awake()
    {
        instance = this;
        currentReceipt = NewReceipt();
    }

    public void RequestCurrentReceipt()
    {
        if (currentReceipt != null && receiptsUI != null) receiptsUI.ReceiveReceipt(currentReceipt);
        currentReceipt = NewReceipt();
    }

    private TradeReceipt NewReceipt()
    {
        TradeReceipt receipt = new TradeReceipt();
        receipt.day = GameState.day;
        receipt.goods = new int[receiptLines];
        receipt.tradeAmounts = new int[receiptLines];
        receipt.tradeCurrencies = new int[receiptLines];
        receipt.tradeTotals = new int[receiptLines];
        return receipt;
    }
}
