// Stand-in for the game's RopeControllerSailAngle: the sheet that sets a sail's swing angle on its hinge.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RopeControllerSailAngle : RopeController
{
    public HingeJoint sailHinge;
    public float limitBothClosestAngle;
    private Vector3 initialEulerAngles;

    private void Awake()
    {
        initialEulerAngles = transform.localEulerAngles;
    }
}
