// Stand-in for the game's PickupableItem: an object the player's pointer can pick up and hold.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PickupableItem : GoPointerButton
{
    public bool big;

    /// <summary>The wheel turned while the item is held; an item of its own does nothing with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnScroll(float input)
    {
    }
}
