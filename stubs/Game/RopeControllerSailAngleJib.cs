// Stand-in for the game's RopeControllerSailAngleJib: one of a jib's two sheets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RopeControllerSailAngleJib : RopeController
{
    public enum JibWinch
    {
        Pull,
        Right
    }

    public JibAngleMaster jibAngleMaster;
    public JibWinch side;
    public float closestAngle;
}
