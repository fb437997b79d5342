// Stand-in for the game's PrefabsDirectory: the directory of every item prefab by index, and the sail prefabs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;

    public GameObject[] directory = new GameObject[0];
    public GameObject[] sails = new GameObject[0];

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        instance = this;
        for (int i = 0; i < directory.Length; i++)
        {
            SaveablePrefab prefab = directory[i] ? directory[i].GetComponent<SaveablePrefab>() : null;
            if (prefab) prefab.prefabIndex = i;
        }
    }

    /// <summary>The item prefab of a trade good, by good index.</summary>
    public ShipItem GetGood(int goodIndex)
    {
        GameObject prefab = Prefab(goodIndex + GoodsOffset);
        return prefab ? prefab.GetComponent<ShipItem>() : null;
    }

    /// <summary>The item prefab at a directory index, or null.</summary>
    internal GameObject Prefab(int index)
    {
        return index >= 0 && index < directory.Length ? directory[index] : null;
    }

    /// <summary>The good index of an item prefab index.</summary>
    public static int ItemToGoodIndex(int itemIndex)
    {
        return itemIndex - GoodsOffset;
    }

    /// <summary>Trade goods follow the other items in the directory from this index.</summary>
    private const int GoodsOffset = 212;
}
