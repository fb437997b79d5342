// Stand-in for the game's IslandEconomy: marks an island's economy; ports and horizons point to it.
using UnityEngine;

public class IslandEconomy : MonoBehaviour
{
}
