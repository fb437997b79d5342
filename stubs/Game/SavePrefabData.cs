// Stand-in for the game's SavePrefabData: the saved state of one saveable item.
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
}
