// Stand-in for the game's IslandSceneryScene: the root of an island's scenery scene, naming the island it belongs to.
using UnityEngine;

public class IslandSceneryScene : MonoBehaviour
{
    public int parentIslandIndex;
}
