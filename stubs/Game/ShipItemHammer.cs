// Stand-in for the game's ShipItemHammer: the hammer that nails items to a boat's floor and pulls them loose.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemHammer : ShipItem
{
    /// <summary>Nails the pointed-at item down, or pulls a nailed one loose.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate()
    {
        if (!sold || !held) return;
        ShipItem item = held.GetPointedAtItem();
        if (!item) return;
        if (item.nailed) item.nailed = false;
        else if (RaycastHitsFloor(item)) NailItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RaycastHitsFloor(ShipItem item)
    {
        return Physics.Raycast(item.transform.position, Vector3.down, out RaycastHit hit, 1f, -1) && hit.collider.transform.IsChildOf(item.currentActualBoat ? item.currentActualBoat : item.transform.root);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void NailItem(ShipItem item)
    {
        item.nailed = true;
    }
}
