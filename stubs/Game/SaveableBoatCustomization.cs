// Stand-in for the game's SaveableBoatCustomization: the saveable rig and colours of a boat.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SaveableBoatCustomization : MonoBehaviour
{
    private SaveBoatCustomizationData data;

    public SaveBoatCustomizationData GetData()
    {
        if (data == null) data = new SaveBoatCustomizationData();
        return data;
    }

    public void LoadData(SaveBoatCustomizationData newData)
    {
        data = newData;
    }
}
