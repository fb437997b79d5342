// Stand-in for the game's IslandStreetlightsManager: lights an island's street lamps together, at night by the sun's clock.
using System.Collections.Generic;
using UnityEngine;

public class IslandStreetlightsManager : MonoBehaviour
{
    internal List<IslandStreetlight> streetlights = new List<IslandStreetlight>();

    public void SetLights(bool on)
    {
        foreach (IslandStreetlight light in streetlights)
            if (light) light.SetLight(on);
    }

    private void Update()
    {
        if (Sun.sun) SetLights(Sun.sun.localTime > 16.5f || Sun.sun.localTime < 7.5f);
    }
}
