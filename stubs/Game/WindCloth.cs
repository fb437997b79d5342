// Stand-in for the game's WindCloth: the cloth of a sail or flag blown by the wind, refreshed now and then.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WindCloth : MonoBehaviour
{
    private bool refreshed;
    private float refreshTimer;
    [SerializeField] private float refreshInterval = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        refreshTimer += Time.deltaTime;
        if (refreshTimer < refreshInterval) return;
        refreshTimer = 0f;
        Cloth cloth = GetComponent<Cloth>();
        if (cloth) cloth.externalAcceleration = Wind.currentWind;
        refreshed = true;
    }
}
