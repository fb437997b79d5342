// Stand-in for the game's BoatImpactSoundsCollider: a boat's collider that sounds when the boat hits something, and
// passes the knock to her hull, a hundredth of its damage for each metre a second it struck at.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BoatImpactSoundsCollider : MonoBehaviour
{
    public int impacts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        impacts++;
        var hull = GetComponentInParent<BoatDamage>();
        if (hull) hull.Impact(collision.relativeVelocity.magnitude * 0.01f);
    }
}
