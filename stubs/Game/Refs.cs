// Stand-in for the game's Refs: the scene references the game keeps at hand: the player, the camera rig, the islands, the shifting world.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Refs
{
    public static CharacterController charController;
    public static GameObject observerMirror;
    public static Transform ovrCameraRig;
    public static Transform shiftingWorld;
    public static Transform[] islands = new Transform[0];

    public static void SetPlayerControl(bool control)
    {
        if (charController) charController.enabled = control;
    }
}
