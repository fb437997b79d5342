// Stand-in for the game's IslandPerformanceSwitcher: hides parts of an island while the player is far away.
using System.Collections.Generic;
using UnityEngine;

public class IslandPerformanceSwitcher : MonoBehaviour
{
    private List<GameObject> partialHideObjects = new List<GameObject>();

    public void SetHidden(bool hidden)
    {
        foreach (GameObject o in partialHideObjects)
            if (o) o.SetActive(!hidden);
    }
}
