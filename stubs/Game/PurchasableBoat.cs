// Stand-in for the game's PurchasableBoat: a boat or house the player can buy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PurchasableBoat : MonoBehaviour
{
    public int price;
    public bool isHouse;
    [SerializeField] private GameObject purchaseUI;
    private bool purchased;

    public bool isPurchased() { return purchased; }

    public void Purchase()
    {
        purchased = true;
        if (purchaseUI) purchaseUI.SetActive(false);
    }
}
