// Stand-in for the game's RopeController: a rope winch's controller on a boat's rig.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RopeController : MonoBehaviour
{
    public float currentLength;
}
