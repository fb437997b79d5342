// Stand-in for the game's InventoryHotkeys: number keys pick the selected inventory slot.
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryHotkeys : MonoBehaviour
{
    public int selectedSlot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        string typed = Input.inputString;
        if (typed == null) return;
        foreach (char c in typed)
            if (c >= '1' && c <= '9') selectedSlot = c - '1';
    }
}
