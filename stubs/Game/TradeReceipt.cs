// Stand-in for the game's TradeReceipt: one day's trades at a port, as written in the receipt book.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class TradeReceipt
{
    public int day;
    public string portName;
    public int[] goods;
    public int[] tradeAmounts;
    public int[] tradeCurrencies;
    public int[] tradeTotals;
}
