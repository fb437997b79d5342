// Stand-in for the game's WeatherStorms: the storms wandering the sea.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WeatherStorms : MonoBehaviour
{
    public static WeatherStorms instance;
    [SerializeField] private WanderingStorm[] storms = new WanderingStorm[0];

    private void Awake()
    {
        instance = this;
    }
}
