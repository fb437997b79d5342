// Stand-in for the game's PickupableItemCollisionChecker: the trigger that counts what a held item overlaps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PickupableItemCollisionChecker : MonoBehaviour
{
    public int collisions;
    public bool allowObstructedDropping;
    [SerializeField] private ShipItem item;

    private void OnTriggerEnter(Collider other) { collisions++; }

    private void OnTriggerExit(Collider other) { if (collisions > 0) collisions--; }
}
