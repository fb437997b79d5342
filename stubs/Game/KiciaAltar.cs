// Stand-in for the game's KiciaAltar: an altar that takes (destroys) any item laid on it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class KiciaAltar : MonoBehaviour
{
    public int offerings;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        ShipItem item = other.GetComponentInParent<ShipItem>();
        if (!item || item.held) return;
        item.DestroyItem();
        offerings++;
    }
}
