// Stand-in for the game's ShipyardPartsInstaller: what installs a boat's chosen parts in a shipyard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipyardPartsInstaller : MonoBehaviour
{
}
