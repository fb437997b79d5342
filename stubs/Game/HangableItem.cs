// Stand-in for the game's HangableItem: an item that can hang from a hook; it follows the hook each frame.
using System.Runtime.CompilerServices;
using UnityEngine;

public class HangableItem : MonoBehaviour
{
    public Transform hook;

    public bool IsHanging() { return hook; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (hook) transform.position = hook.position;
    }
}
