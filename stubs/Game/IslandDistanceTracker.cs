// Stand-in for the game's IslandDistanceTracker: knows every island's horizon object.
using UnityEngine;

public class IslandDistanceTracker : MonoBehaviour
{
    public static IslandDistanceTracker instance;
    public IslandHorizon[] islands;

    private void Awake()
    {
        instance = this;
    }
}
