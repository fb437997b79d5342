// Stand-in for the game's PlayerCrouching: the player's crouch toggle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerCrouching : MonoBehaviour
{
    [SerializeField] private InputName crouchInput;
    public bool crouching;

    /// <summary>One key check toggles crouching.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (GameInput.GetKeyDown(crouchInput)) crouching = !crouching;
    }
}
