// Stand-in for the game's CrateInventory: the items packed inside a crate.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CrateInventory : MonoBehaviour
{
    public List<ShipItem> containedItems = new List<ShipItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WithdrawItem(ShipItem item)
    {
        containedItems.Remove(item);
    }
}
