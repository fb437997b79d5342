// Stand-in for the game's ShipyardUI: the shipyard menu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipyardUI : MonoBehaviour
{
    public static ShipyardUI instance;
    public ShipyardOrderText shipyardOrderText;

    private void Awake()
    {
        instance = this;
    }
}
