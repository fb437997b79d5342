// Stand-in for the game's ReefEffectAnimUniversal: the furling animation of a sail.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ReefEffectAnimUniversal : MonoBehaviour
{
    public Renderer furledSail;
    public Animator overrideAnimator;
    [SerializeField] private Material unfurledMaterial;
    private bool isFurled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshCloth()
    {
        if (furledSail) furledSail.enabled = isFurled;
    }

    public void SetFurled(bool furled)
    {
        isFurled = furled;
        RefreshCloth();
    }
}
