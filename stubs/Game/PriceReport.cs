// Stand-in for the game's PriceReport: one market's buy and sell prices as known on a day.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PriceReport
{
    public int day;
    public int[] buyPrices;
    public int[] sellPrices;
    public bool approved;
}
