// Stand-in for the game's GPButtonDockMooring: a dock cleat that the player ties a boat's mooring rope to with a click (its spring
// holds the boat).
using UnityEngine;

public class GPButtonDockMooring : GoPointerButton
{
    public SpringJoint spring;
    public float outlineFlash;

    /// <summary>A click ties the mooring rope in the player's hand to the cleat.</summary>
    public override void OnActivate()
    {
        GoPointer pointer = Camera.main ? Camera.main.GetComponentInChildren<GoPointer>() : null;
        PickupableBoatMooringRope rope = pointer ? pointer.GetHeldItem() as PickupableBoatMooringRope : null;
        if (!rope) return;
        pointer.DropItem();
        rope.MoorTo(this);
    }

    /// <summary>Shows the red outline for the given seconds.</summary>
    public void FlashOutline(float duration)
    {
        outlineFlash = duration;
    }
}
