// Stand-in for the game's Weather: the weather of the region the player is in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Weather : MonoBehaviour
{
    public static Weather instance;
    public WeatherRegion currentRegion;

    private void Awake()
    {
        instance = this;
    }
}
