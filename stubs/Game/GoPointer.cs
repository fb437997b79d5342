// Stand-in for the game's GoPointer: the player's pointer, which holds the item picked up and carries it each frame.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GoPointer : MonoBehaviour
{
    private PickupableItem heldItem;
    private GoPointerButton pointedAt;
    private GoPointerTargeter targeter;
    private Vector3 bigItemLocalPos;
    private Quaternion bigItemLocalRot = Quaternion.identity;
    private Vector3 decolLocalPos;

    public PickupableItem GetHeldItem() { return heldItem; }

    /// <summary>Rests the pointer on a button (or on nothing); that button is the one looked at.</summary>
    public void PointAt(GoPointerButton button)
    {
        if (pointedAt) pointedAt.SetLookedAt(false);
        pointedAt = button;
        if (button) button.SetLookedAt(true);
    }

    public ShipItem GetPointedAtItem() { return pointedAt as ShipItem; }

    public GoPointerTargeter GetTargeter()
    {
        if (!targeter) targeter = GetComponentInChildren<GoPointerTargeter>();
        return targeter;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpItem(PickupableItem item)
    {
        heldItem = item;
        if (item is ShipItem ship) ship.held = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem()
    {
        if (heldItem is ShipItem ship) ship.held = null;
        heldItem = null;
    }

    /// <summary>A held big item sits at the big item pose; any other at the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!heldItem) return;
        if (heldItem.big)
        {
            heldItem.transform.position = transform.TransformPoint(bigItemLocalPos);
            heldItem.transform.rotation = transform.rotation * bigItemLocalRot;
        }
        else
        {
            heldItem.transform.position = transform.TransformPoint(decolLocalPos);
        }
    }
}
