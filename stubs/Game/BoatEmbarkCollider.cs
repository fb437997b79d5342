// Stand-in for the game's BoatEmbarkCollider: a trigger of a boat by which the player boards it; walkCollider is its walkable deck collider.
using UnityEngine;

public class BoatEmbarkCollider : MonoBehaviour
{
    public Transform walkCollider;
}
