// Stand-in for the game's BoatDamage: a boat's hull damage, the oakum that seals it and the water it takes in: each
// minute, her damage's share of her capacity in units, less what the oakum seals, till she is full.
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

    private void Update()
    {
        waterLevel = Mathf.Min(waterUnitsCapacity, waterLevel + Mathf.Max(0f, hullDamage * waterUnitsCapacity - oakum) * Time.deltaTime / 60f);
    }

    public Quaternion GetSinkRotation() { return sinkRotation; }
}
