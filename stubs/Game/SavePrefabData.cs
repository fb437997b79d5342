// Stand-in for the game's SavePrefabData: the saved state of one saveable item: its prefab, id, slot (100 and up: a cart carrier's,
// by its index), parent, place, and the item's health, amount, ownership, nailing and days in storage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class SavePrefabData
{
    public int prefabIndex;
    public int instanceId;
    public int inventorySlot;
    public int parentObject;
    public Vector3 position;
    public Quaternion rotation;
    public float health;
    public float amount;
    public bool sold;
    public bool nailed;
    public int daysInStorage;
}
