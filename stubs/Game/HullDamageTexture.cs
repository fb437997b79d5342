// Stand-in for the game's HullDamageTexture: the texture that shows a hull's damage.
using UnityEngine;

public class HullDamageTexture : MonoBehaviour
{
}
