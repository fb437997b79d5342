// Stand-in for the game's ShopItemSpawner: a shop slot that spawns an item for sale.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
    public float priceMult = 1f;
    public bool availableAtNight;
    private ShipItem spawned;

    private void Start()
    {
        Spawn();
    }

    public void Spawn()
    {
        if (!itemPrefab || spawned) return;
        spawned = Instantiate(itemPrefab, transform.position, transform.rotation).GetComponent<ShipItem>();
        ShopArea area = GetComponentInParent<ShopArea>();
        if (spawned && area) area.itemsForSale.Add(spawned);
    }
}
