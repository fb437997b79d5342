// Stand-in for the game's ShipyardCameraRotator: the camera that turns around the boat in a shipyard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipyardCameraRotator : MonoBehaviour
{
    private Transform boatPos;

    private void LateUpdate()
    {
        if (boatPos) transform.LookAt(boatPos);
    }
}
