// Stand-in for the game's ShopArea: the area of a shop whose items are for sale, and its keeper.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShopArea : MonoBehaviour
{
    public List<ShipItem> itemsForSale = new List<ShipItem>();
    private Shopkeeper keeper;

    public Shopkeeper GetShopkeeper() { return keeper; }
}
