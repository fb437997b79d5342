// Stand-in for the game's ShipItemFood: food the player can eat, salt or cook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemFood : ShipItem
{
    public FoodState foodState;
}
