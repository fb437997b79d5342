// Stand-in for the game's SaveablePrefab: the save identity of a spawned item: its prefab index, instance id and parent; a save's
// data loads back into it, the item's own state with it.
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
        ShipItem item = GetComponent<ShipItem>();
        if (item)
        {
            item.health = data.health;
            item.amount = data.amount;
            item.sold = data.sold;
            item.nailed = data.nailed;
            // A slot of 100 or more is the cart carrier's of that index less 100: the item goes back into its storage.
            int carrierIndex = data.inventorySlot - 100;
            CargoCarrier carrier = carrierIndex >= 0 && CargoCarrier.carriers != null && carrierIndex < CargoCarrier.carriers.Length ? CargoCarrier.carriers[carrierIndex] : null;
            if (carrier)
            {
                if (item.GetItemRigidbody()) item.GetItemRigidbody().EnterInventorySlot(carrier.transform);
                item.InsertIntoCargoCarrier(carrier);
                item.daysInStorage = data.daysInStorage;
                carrier.cargo.Add(item);
            }
        }
        if (SaveLoadManager.instance) SaveLoadManager.instance.RegisterPrefab(this);
    }
}
