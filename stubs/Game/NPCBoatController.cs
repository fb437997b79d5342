// Stand-in for the game's NPCBoatController: a boat sailed by a non-player crew, on at her speed and turning at her rate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NPCBoatController : MonoBehaviour
{
    /// <summary>Metres a second.</summary>
    public float speed;
    /// <summary>Degrees a second, to starboard.</summary>
    public float turnRate;

    private void Update()
    {
        transform.Rotate(0f, turnRate * Time.deltaTime, 0f);
        transform.position += transform.forward * (speed * Time.deltaTime);
    }
}
