// Stand-in for the game's RecoveryPort: a place a stranded player can be brought back to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RecoveryPort : MonoBehaviour
{
    public PortRegion region;

    private void Awake()
    {
        Recovery.RegisterPort(this);
    }
}
