// Stand-in for the game's Wind: the wind: its base, its target near land and the current wind.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Wind : MonoBehaviour
{
    public static Wind instance;
    public static Vector3 currentWind;
    public static Vector3 currentBaseWind;
    private Vector3 currentWindTarget;
    [SerializeField] private float change = 0.1f;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The wind over land follows the base wind; the current wind moves toward the target.</summary>
    private void Update()
    {
        currentWindTarget = currentBaseWind;
        currentWind += (currentWindTarget - currentWind) * Mathf.Clamp01(change * Time.deltaTime);
    }
}
