// Stand-in for the game's ShipItemOakum: oakum the player presses into a leaking hull.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemOakum : ShipItem
{
    /// <summary>Fills the boat's hull damage with what oakum there is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate()
    {
        if (!sold || !GameState.currentBoat) return;
        BoatDamage hull = GameState.currentBoat.parent ? GameState.currentBoat.parent.GetComponent<BoatDamage>() : null;
        if (!hull) return;
        float used = Mathf.Min(amount, hull.hullDamage * hull.waterUnitsCapacity - hull.oakum);
        if (used <= 0f) return;
        hull.oakum += used;
        amount -= used;
    }
}
