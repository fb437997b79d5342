// Stand-in for the game's BoatDamageWater: the water inside a damaged boat.
using UnityEngine;

public class BoatDamageWater : MonoBehaviour
{
}
