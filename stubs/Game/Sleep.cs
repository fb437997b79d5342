// Stand-in for the game's Sleep: the player's sleep and waking, with the recovery message.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sleep : MonoBehaviour
{
    public static Sleep instance;
    public TextMesh recoveryText;

    private void Awake()
    {
        instance = this;
    }

    public void WakeUp()
    {
        GameState.sleeping = false;
        GameState.justWokeUp = true;
    }
}
