// Stand-in for the game's BoatDamage: a boat's hull damage, the oakum that seals it and the water it takes in.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BoatDamage : MonoBehaviour
{
    public float hullDamage;
    public float oakum;
    public float waterLevel;
    public float waterUnitsCapacity;
    private Quaternion sinkRotation = Quaternion.identity;

    /// <summary>A hit on the hull adds to its damage, up to fully damaged.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Impact(float damage)
    {
        hullDamage = Mathf.Clamp01(hullDamage + damage);
    }

    public Quaternion GetSinkRotation() { return sinkRotation; }
}
