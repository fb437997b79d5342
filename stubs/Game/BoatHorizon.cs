// Stand-in for the game's BoatHorizon: a boat's far-away stand-in, shown or hidden by distance.
using UnityEngine;

public class BoatHorizon : MonoBehaviour
{
}
