// Stand-in for the game's IslandHorizon: an island seen from afar: its index, its economy and the distance at which it has fully risen.
using UnityEngine;

public class IslandHorizon : MonoBehaviour
{
    public int islandIndex;
    public IslandEconomy economy;
    public float fullyEmergedDistance;

    public Vector3 GetPosition() { return transform.position; }
}
