// Stand-in for the game's RopeControllerAnchor: the anchor rope's controller.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RopeControllerAnchor : RopeController
{
    [SerializeField] private RopeEffect anchorRope;

    /// <summary>Hauls the anchor back up.</summary>
    public void ResetAnchor()
    {
        currentLength = 0f;
    }
}
