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

    // Whether it is bought is kept with the saved object, as its extra setting.
    public bool isPurchased() { return GetComponent<SaveableObject>().extraSetting; }

    public void Purchase()
    {
        GetComponent<SaveableObject>().extraSetting = true;
        if (purchaseUI) purchaseUI.SetActive(false);
    }
}
