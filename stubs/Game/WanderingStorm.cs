// Stand-in for the game's WanderingStorm: a storm that wanders over the sea.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WanderingStorm : MonoBehaviour
{
    public bool active;
    [SerializeField] private float radius = 1000f;

    public float GetRadius() { return radius * transform.localScale.x; }
}
