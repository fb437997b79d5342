// Stand-in for the game's ShipItemCrate: a crate of goods, sealed until the player opens it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemCrate : ShipItem
{
    public bool sealedCrate = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnsealCrate()
    {
        sealedCrate = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltActivate(GoPointer activatingPointer)
    {
        if (sealedCrate && sold) UnsealCrate();
    }
}
