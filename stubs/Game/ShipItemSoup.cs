// Stand-in for the game's ShipItemSoup: a bowl of soup served at a tavern.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemSoup : ShipItem
{
}
