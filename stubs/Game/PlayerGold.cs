// Stand-in for the game's PlayerGold: the player's money, one purse per region's currency.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class PlayerGold
{
    public static int[] currency = new int[Enum.GetValues(typeof(PortRegion)).Length - 1];

    public static string GetCurrencyName(int index)
    {
        return ((Currency)index).ToString();
    }
}
