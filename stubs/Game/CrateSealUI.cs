// Stand-in for the game's CrateSealUI: the prompt shown for a sealed crate.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CrateSealUI : MonoBehaviour
{
    public GameObject ui;
    public ShipItemCrate currentCrate;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowUI(ShipItemCrate crate)
    {
        currentCrate = crate;
        if (ui) ui.SetActive(true);
    }
}
