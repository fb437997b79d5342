// Stand-in for the game's ShipItemSalt: salt the player rubs into food to keep it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemSalt : ShipItem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaltFood(FoodState food)
    {
        int needed = food.GetRequiredSalt();
        if (amount < needed) return;
        amount -= needed;
        food.requiredSalt = 0;
    }
}
