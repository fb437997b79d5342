// Stand-in for the game's ShiftingRigidbody: a rigidbody that keeps its momentum across a floating-origin shift.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// SaveMomentum stores the body's velocities and sets shifting; RestoreMomentum clears it and
/// writes them back.
/// </summary>
public class ShiftingRigidbody : MonoBehaviour
{
    private bool shifting;
    private Vector3 savedVelocity;
    private Vector3 savedAngularVelocity;

    public bool IsShifting() { return shifting; }

    public void SaveMomentum()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (!body) return;
        savedVelocity = body.velocity;
        savedAngularVelocity = body.angularVelocity;
        shifting = true;
    }

    public void RestoreMomentum()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        shifting = false;
        if (!body) return;
        body.velocity = savedVelocity;
        body.angularVelocity = savedAngularVelocity;
    }
}
