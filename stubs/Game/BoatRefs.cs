// Stand-in for the game's BoatRefs: references to a boat's parts, here its masts.
using UnityEngine;

public class BoatRefs : MonoBehaviour
{
    public Mast[] masts;
}
