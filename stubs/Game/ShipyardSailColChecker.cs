// Stand-in for the game's ShipyardSailColChecker: the trigger that checks a sail being fitted in a shipyard for overlaps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipyardSailColChecker : MonoBehaviour
{
    public int collisions;
}
