// Stand-in for the game's ShipItemLampHook: a hook a lamp can hang from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemLampHook : ShipItem
{
}
