// Stand-in for the game's ShipItemBottle: a bottle the player can drink from or fill; its health is what it holds, up to its capacity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemBottle : ShipItem
{
    [SerializeField] private float capacity = 1f;

    public float GetCapacity() { return capacity; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drink()
    {
        health = Mathf.Max(0f, health - 0.1f * capacity);
    }

    /// <summary>Clicking another bottle on this one pours the larger into the other, this one at an equal capacity,
    /// but none into one that holds another drink (its amount); an empty one takes the drink poured in. Says whether it
    /// poured.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnItemClick(PickupableItem heldItem)
    {
        ShipItemBottle other = heldItem as ShipItemBottle;
        if (!other || other == this) return false;
        ShipItemBottle from = other.capacity > capacity ? other : this, to = from == this ? other : this;
        float poured = Mathf.Min(from.health, to.capacity - to.health);
        if (poured <= 0f || to.health > 0f && to.amount != from.amount) return false;
        if (to.health <= 0f) to.amount = from.amount;
        to.health += poured;
        from.health -= poured;
        return true;
    }
}
