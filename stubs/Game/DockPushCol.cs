// Stand-in for the game's DockPushCol: a collider that pushes boats off a dock.
using UnityEngine;

public class DockPushCol : MonoBehaviour
{
}
