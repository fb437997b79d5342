// Stand-in for the game's BoatImpactSoundsCollider: a boat's collider that sounds when the boat hits something.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BoatImpactSoundsCollider : MonoBehaviour
{
    public int impacts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        impacts++;
    }
}
