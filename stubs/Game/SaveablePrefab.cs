// Stand-in for the game's SaveablePrefab: the save identity of a spawned item: its prefab index, instance id and parent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SaveablePrefab : MonoBehaviour
{
    public int prefabIndex;
    public int instanceId;
    public int currentCrateId;
    private int parentObject = -1;
    private static int lastInstanceId;

    public int GetParentObject() { return parentObject; }

    public void RegisterToSave()
    {
        if (instanceId == 0) instanceId = ++lastInstanceId;
        if (SaveLoadManager.instance) SaveLoadManager.instance.RegisterPrefab(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(SavePrefabData data)
    {
        prefabIndex = data.prefabIndex;
        instanceId = data.instanceId;
        if (instanceId > lastInstanceId) lastInstanceId = instanceId;
        parentObject = data.parentObject;
        transform.position = data.position;
        transform.rotation = data.rotation;
        if (SaveLoadManager.instance) SaveLoadManager.instance.RegisterPrefab(this);
    }
}
