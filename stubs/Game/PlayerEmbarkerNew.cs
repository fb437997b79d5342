// Stand-in for the game's PlayerEmbarkerNew: what boards the player onto a boat's deck and off it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerEmbarkerNew : MonoBehaviour
{
    private Transform currentBoat;
    private Collider embarkTrigger;

    /// <summary>As the engine tells of a trigger he comes into: coming into a boat's embark trigger boards him.</summary>
    private void FixedUpdate()
    {
        Collider trigger = BoatEmbarkCollider.Around(transform.position);
        if (trigger && trigger != embarkTrigger) OnTriggerEnter(trigger);
        embarkTrigger = trigger;
    }

    public void ObserverTriggerEnter(Collider other)
    {
        OnTriggerEnter(other);
    }

    public void OnTriggerEnter(Collider other)
    {
        if (!other) return;
        BoatEmbarkCollider embark = other.GetComponent<BoatEmbarkCollider>();
        if (!embark) return;
        currentBoat = other.transform;
        GameState.currentBoat = currentBoat;
    }

    private void PlayerDisembark()
    {
        currentBoat = null;
        GameState.currentBoat = null;
    }
}
