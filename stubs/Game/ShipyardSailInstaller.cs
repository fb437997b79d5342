// Stand-in for the game's ShipyardSailInstaller: what installs sails on a boat in a shipyard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipyardSailInstaller : MonoBehaviour
{
}
