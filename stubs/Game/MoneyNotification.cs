// Stand-in for the game's MoneyNotification: the small popup that shows money gained or spent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MoneyNotification : MonoBehaviour
{
    public static MoneyNotification instance;
    private int lastAmount;
    private int lastCurrency;

    private void Awake()
    {
        instance = this;
    }

    public void PlayNotif(int amount, int currency)
    {
        lastAmount = amount;
        lastCurrency = currency;
    }
}
