// Stand-in for the game's StarterSet: the boat and items a new game starts with in a region.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StarterSet : MonoBehaviour
{
    public int region;
    public Transform starterBoat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitiateStarterSet()
    {
        gameObject.SetActive(true);
        if (starterBoat) GameState.currentBoat = starterBoat;
    }
}
