// Stand-in for the game's WindClothSimple: a flag or pennant blown by the wind or the ship's motion.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WindClothSimple : MonoBehaviour
{
    public Sail sail;
    public Rigidbody shipRigidbody;
    public float staticMultiplier = 1f;
}
