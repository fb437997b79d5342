// Stand-in for the game's BoatHorizonPerformanceSwitcher: hides and shows boats' horizon objects.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BoatHorizonPerformanceSwitcher : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHidden(BoatHorizon horizon, bool newState)
    {
        horizon.gameObject.SetActive(!newState);
    }
}
