// Stand-in for the game's Shipyard: a shipyard that holds a boat for refitting, prices the order and releases the boat.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Shipyard : MonoBehaviour
{
    public int region;
    public int[] availableSailColors = new int[0];
    public GameObject[] sailPrefabs = new GameObject[0];
    public Transform editedShipPosition;
    public Transform shipReleasePosition;
    public ShipyardPartsInstaller partsInstaller;
    [SerializeField] private int hullCleaningPrice;
    [SerializeField] private int repairPrice;
    [SerializeField] private bool hullCleaningOrdered;
    [SerializeField] private bool repairOrdered;

    private List<GameObject> boatsInTrigger = new List<GameObject>();
    private string currentOrderText = "";
    private int currentOrderTotal;
    private bool movingShip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (boatsInTrigger == null) boatsInTrigger = new List<GameObject>();
    }

    public GameObject GetCurrentBoat()
    {
        boatsInTrigger.RemoveAll(b => !b);
        return boatsInTrigger.Count > 0 ? boatsInTrigger[0] : null;
    }

    /// <summary>Takes a boat in and prices her work in the region's coin: on a base of 3.5 times her price in gold,
    /// cleaning 2.25 times the base, repair a tenth of it for each unit of her hull's capacity that is damaged.</summary>
    public void ReceiveBoat(GameObject boat)
    {
        if (!boatsInTrigger.Contains(boat)) boatsInTrigger.Add(boat);
        if (editedShipPosition) boat.transform.SetPositionAndRotation(editedShipPosition.position, editedShipPosition.rotation);
        GameState.currentShipyard = this;
        PurchasableBoat lot = boat.GetComponent<PurchasableBoat>();
        BoatDamage hull = boat.GetComponent<BoatDamage>();
        float basePrice = Mathf.Round(lot ? lot.price * 3.5f : 0f);
        hullCleaningPrice = InCoin(basePrice * 2.25f);
        repairPrice = InCoin(hull ? basePrice * hull.hullDamage * hull.waterUnitsCapacity * 0.1f : 0f);
    }

    private int InCoin(float gold)
    {
        return CurrencyMarket.instance ? CurrencyMarket.instance.GetSellPriceInCurrency((PortRegion)region, gold, true) : Mathf.RoundToInt(gold);
    }

    public bool IncludeHullCleaning() { return hullCleaningOrdered; }

    public bool IncludeRepair() { return repairOrdered; }

    public void SetOrder(bool hullCleaning, bool repair)
    {
        hullCleaningOrdered = hullCleaning;
        repairOrdered = repair;
        UpdateOrder(true);
    }

    /// <summary>Writes the order's lines ("price: item") and total, and shows them when asked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateOrder(bool updateUI)
    {
        List<string> lines = new List<string>();
        int total = 0;
        if (IncludeHullCleaning()) { lines.Add(hullCleaningPrice + ": hull cleaning"); total += hullCleaningPrice; }
        if (IncludeRepair()) { lines.Add(repairPrice + ": hull repair"); total += repairPrice; }
        string currency = PlayerGold.GetCurrencyName(region);
        currentOrderTotal = total;
        currentOrderText = string.Join("\n", lines) + "\n\n TOTAL: " + total + " " + currency;
        if (!updateUI || !ShipyardUI.instance || !ShipyardUI.instance.shipyardOrderText) return;
        ShipyardOrderText text = ShipyardUI.instance.shipyardOrderText;
        text.lines.Clear();
        text.lines.AddRange(lines);
        text.SetTotalLine("TOTAL: " + total + " " + currency);
        text.DisplayCurrentText();
    }

    /// <summary>Charges the order, mends her hull if repair is ordered, and lets the boat go at the release position;
    /// a wallet that can't pay keeps her in the yard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DischargeShip()
    {
        GameObject boat = GetCurrentBoat();
        if (!boat || PlayerGold.currency[region] < currentOrderTotal) return;
        PlayerGold.currency[region] -= currentOrderTotal;
        BoatDamage hull = boat.GetComponent<BoatDamage>();
        if (IncludeRepair() && hull) hull.hullDamage = 0f;
        if (shipReleasePosition) boat.transform.SetPositionAndRotation(shipReleasePosition.position, shipReleasePosition.rotation);
        boatsInTrigger.Remove(boat);
        hullCleaningOrdered = false;
        repairOrdered = false;
        currentOrderTotal = 0;
        currentOrderText = "";
        if (GameState.currentShipyard == this) GameState.currentShipyard = null;
    }
}
