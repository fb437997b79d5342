// Stand-in for the game's WeatherRegion: the weather settings of one region, such as how far its storms reach.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WeatherRegion : MonoBehaviour
{
    public float stormRange;
}
