// Stand-in for the game's GoPointer: the player's pointer, which holds the item picked up and carries it each frame, and
// takes the mouse wheel: a zoom of the view, or a turn of the held item.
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
        if (item is ShipItem ship) { ship.held = this; ship.OnPickup(); }
        // A mooring rope taken up comes off its cleat.
        if (item is PickupableBoatMooringRope rope) { rope.Unmoor(); rope.held = true; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem()
    {
        if (heldItem is ShipItem ship) ship.held = null;
        if (heldItem is PickupableBoatMooringRope rope) rope.held = false;
        heldItem = null;
    }

    /// <summary>The wheel zooms with the zoom key down, else it goes to the held item (an axis step of 0.1 as
    /// 2.5, the size the plug-in gives a wheel notch). A held big item sits at the big item pose; any other
    /// at the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        float wheel = GameInput.GetScrollAxis();
        if (wheel != 0f && GameInput.GetKey(InputName.CameraZoom)) Zoom(wheel);
        else if (wheel != 0f && heldItem) heldItem.OnScroll(wheel * 25f);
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

    /// <summary>The wheel turned forward narrows the main camera's view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Zoom(float wheel)
    {
        Camera view = Camera.main;
        if (view) view.fieldOfView -= wheel * 25f;
    }
}
