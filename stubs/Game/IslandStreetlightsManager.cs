// Stand-in for the game's IslandStreetlightsManager: lights an island's street lamps together.
using System.Collections.Generic;
using UnityEngine;

public class IslandStreetlightsManager : MonoBehaviour
{
    private List<IslandStreetlight> streetlights = new List<IslandStreetlight>();

    public void SetLights(bool on)
    {
        foreach (IslandStreetlight light in streetlights)
            if (light) light.SetLight(on);
    }
}
