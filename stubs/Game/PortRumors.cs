// Stand-in for the game's PortRumors: the rumours a port's tavern keeper tells.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PortRumors : MonoBehaviour
{
    [SerializeField] private string[] rumors = new string[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GenerateRumorText(int level)
    {
        if (rumors.Length == 0) return "";
        return rumors[Mathf.Clamp(level, 0, rumors.Length - 1)];
    }
}
