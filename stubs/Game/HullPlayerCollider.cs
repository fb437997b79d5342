// Stand-in for the game's HullPlayerCollider: the collider the player walks on inside a hull.
using UnityEngine;

public class HullPlayerCollider : MonoBehaviour
{
}
