// Stand-in for the game's RefsDirectory: the shared assets and colours the game looks up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RefsDirectory : MonoBehaviour
{
    public static RefsDirectory instance;
    public Color damageColor;

    private void Awake()
    {
        instance = this;
    }
}
