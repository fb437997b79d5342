// Stand-in for the game's Shopkeeper: a shopkeeper who prices items and buys and sells them for the island's currency.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Shopkeeper : MonoBehaviour
{
    [SerializeField] private IslandEconomy economy;
    [SerializeField] private ShopArea shop;
    [SerializeField] private float sellBackMult = 0.5f;

    public void RegisterShop(ShopArea area)
    {
        shop = area;
    }

    public void RegisterShop(GameObject area)
    {
        RegisterShop(area.GetComponent<ShopArea>());
    }

    private int Currency()
    {
        IslandMarket market = economy ? economy.GetComponent<IslandMarket>() : null;
        return market ? (int)market.GetPort().region : 0;
    }

    /// <summary>The price of an item: its value, less for one the player sells back, by its health against a new one's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPrice(ShipItem item)
    {
        float price = item.value;
        if (item.sold) price *= sellBackMult * Condition(item);
        // The player's reputation at the shop's port lowers the price by this much a point.
        Port port = economy ? economy.GetComponent<IslandMarket>().GetPort() : null;
        if (port) price *= 1f - reputationDiscount * PlayerReputation.GetSaveData()[(int)port.region];
        return Mathf.RoundToInt(price);
    }

    public float reputationDiscount;

    /// <summary>An item's health on its own scale: against its prefab's, a new one's, and whole at most.</summary>
    private static float Condition(ShipItem item)
    {
        SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
        GameObject prefab = saveable && PrefabsDirectory.instance ? PrefabsDirectory.instance.Prefab(saveable.prefabIndex) : null;
        float full = prefab ? prefab.GetComponent<ShipItem>().health : 1f;
        return full > 0f ? Mathf.Clamp01(item.health / full) : 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLocalPrice(ShipItem item)
    {
        return GetPrice(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalPriceString(ShipItem item)
    {
        return GetLocalPrice(item) + " " + PlayerGold.GetCurrencyName(Currency());
    }

    /// <summary>The shopkeeper sells an item of the shop: the player buys it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToSellItem(ShipItem item)
    {
        int price = GetLocalPrice(item);
        int currency = Currency();
        if (item.sold || PlayerGold.currency[currency] < price) return;
        PlayerGold.currency[currency] -= price;
        if (shop) shop.itemsForSale.Remove(item);
        item.Sell();
    }

    /// <summary>The shopkeeper buys an item: the player sells it to the shop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToBuyItem(ShipItem item)
    {
        if (!item.sold) return;
        PlayerGold.currency[Currency()] += GetLocalPrice(item);
        item.DestroyItem();
    }
}
