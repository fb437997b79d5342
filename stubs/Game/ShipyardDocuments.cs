// Stand-in for the game's ShipyardDocuments: the papers at a shipyard that open its order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipyardDocuments : MonoBehaviour
{
    public Shipyard shipyard;
    public GameObject keeper;
}
