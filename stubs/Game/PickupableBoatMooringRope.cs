// Stand-in for the game's PickupableBoatMooringRope: a boat's mooring rope that the player can carry to a cleat.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PickupableBoatMooringRope : PickupableItem
{
    public bool held;
    private GPButtonDockMooring mooredTo;
    private Vector3 initialLocalPos;
    private Rigidbody boatRigidbody;

    private void Awake()
    {
        initialLocalPos = transform.localPosition;
        boatRigidbody = transform.parent ? transform.parent.GetComponentInParent<Rigidbody>() : null;
    }

    public Rigidbody GetBoatRigidbody() { return boatRigidbody; }

    public bool IsMoored() { return mooredTo; }

    public bool IsAtInitialPos() { return !held && !mooredTo && transform.localPosition == initialLocalPos; }

    /// <summary>Ties the rope to the cleat: the cleat's spring holds the rope's body.</summary>
    public void MoorTo(GPButtonDockMooring cleat)
    {
        mooredTo = cleat;
        held = false;
        if (cleat.spring) cleat.spring.connectedBody = GetComponent<Rigidbody>();
    }

    public void Unmoor()
    {
        if (mooredTo && mooredTo.spring) mooredTo.spring.connectedBody = null;
        mooredTo = null;
    }

    public void ResetRopePos()
    {
        Unmoor();
        held = false;
        transform.localPosition = initialLocalPos;
    }
}
