// Stand-in for the game's Sun: the sun and the clock of the game's days.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sun : MonoBehaviour
{
    public static Sun sun;
    public static Action OnNewDay;

    public float localTime = 12f;
    public float timescale = 1f;
    [SerializeField] private float realtimeDayLength = 1440f;

    private void Awake()
    {
        sun = this;
    }

    public float GetRealtimeDayLength() { return realtimeDayLength / timescale; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SunPaused()
    {
        return !GameState.playing || GameState.sleeping;
    }

    private void Update()
    {
        if (SunPaused()) return;
        localTime += Time.deltaTime * 24f / GetRealtimeDayLength();
        if (localTime < 24f) return;
        localTime -= 24f;
        GameState.day++;
        OnNewDay?.Invoke();
    }
}
