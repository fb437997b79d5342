// Stand-in for the game's BoatLocalItems: the items aboard a boat; when it sinks their save data is cached, except the cargo, which sinks with it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BoatLocalItems : MonoBehaviour
{
    private List<SavePrefabData> cachedItems;
    private bool itemsLoaded;

    public List<SavePrefabData> GetCachedItems() { return cachedItems; }

    public void SetItemsLoaded(bool loaded)
    {
        itemsLoaded = loaded;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CacheItemsOnSinking()
    {
        cachedItems = new List<SavePrefabData>();
        foreach (SaveablePrefab prefab in GetComponentsInChildren<SaveablePrefab>())
        {
            if (DestroySunkCargo(prefab)) continue;
            SavePrefabData data = SaveLoadManager.SaveData(prefab);
            data.position = prefab.transform.localPosition;
            data.rotation = prefab.transform.localRotation;
            cachedItems.Add(data);
        }
    }

    /// <summary>Destroys a prefab that is cargo (a good), and says whether it did.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DestroySunkCargo(SaveablePrefab prefab)
    {
        if (!prefab.GetComponent<Good>()) return false;
        Destroy(prefab.gameObject);
        return true;
    }
}
