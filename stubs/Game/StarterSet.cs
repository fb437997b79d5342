// Stand-in for the game's StarterSet: the boat and items a new game starts with in a region. The set holds its items,
// inactive, above their places on the start ship; once the set is initiated they come down into play.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StarterSet : MonoBehaviour
{
    public int region;
    public Transform starterBoat;
    // How far above its place on the ship the set holds each item until it comes into play.
    private const float HeldAbove = 15f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitiateStarterSet()
    {
        gameObject.SetActive(true);
        if (starterBoat) GameState.currentBoat = starterBoat;
        StartCoroutine(BringItemsIntoPlay());
    }

    /// <summary>The next frame, every item of the set comes down onto its place on the start ship, owned, registered to
    /// save, and loads as a loaded item does.</summary>
    private IEnumerator BringItemsIntoPlay()
    {
        yield return null;
        foreach (ShipItem item in GetComponentsInChildren<ShipItem>(true))
        {
            item.transform.position -= Vector3.up * HeldAbove;
            item.currentActualBoat = starterBoat;
            item.sold = true;
            item.gameObject.SetActive(true);
            SaveablePrefab prefab = item.GetComponent<SaveablePrefab>();
            if (prefab) prefab.RegisterToSave();
            item.OnLoad();
        }
    }
}
