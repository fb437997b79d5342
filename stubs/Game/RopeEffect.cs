// Stand-in for the game's RopeEffect: the drawn rope between two points of a rig.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RopeEffect : MonoBehaviour
{
    private float distanceCheckTimer;

    private void Update()
    {
        distanceCheckTimer -= Time.deltaTime;
        if (distanceCheckTimer < 0f) distanceCheckTimer = 1f;
    }
}
