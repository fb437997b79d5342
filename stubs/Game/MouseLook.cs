// Stand-in for the game's MouseLook: the first-person mouse look and the cursor lock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class MouseLook
{
    private static bool lookEnabled = true;

    public static void ToggleMouseLookAndCursor(bool look)
    {
        lookEnabled = look;
        GameState.inCursorMenu = !look;
    }
}
