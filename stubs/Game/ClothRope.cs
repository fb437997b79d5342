// Stand-in for the game's ClothRope: a rope drawn along a sail's cloth.
using UnityEngine;

public class ClothRope : MonoBehaviour
{
}
