// Stand-in for the game's RopeControllerSailReef: the halyard that reefs a sail.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RopeControllerSailReef : RopeController
{
}
