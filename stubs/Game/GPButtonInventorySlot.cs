// Stand-in for the game's GPButtonInventorySlot: a slot of the player's inventory that holds one item.
using System.Runtime.CompilerServices;

public class GPButtonInventorySlot : GoPointerButton
{
    public ShipItem currentItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertItem(ShipItem item)
    {
        currentItem = item;
        item.itemRigidbodyC.EnterInventorySlot(transform);
    }
}
