// Stand-in for the game's RopeControllerSailAngleSquare: the braces of a square sail.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RopeControllerSailAngleSquare : RopeController
{
}
