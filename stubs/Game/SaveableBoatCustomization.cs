// Stand-in for the game's SaveableBoatCustomization: the saveable rig and colours of a boat; loading a rig puts it on
// the boat: each part's chosen option, and the sails, made from the directory's sail prefabs, on their masts.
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
        // Each part shows its chosen option (with the objects it switches on) and none of the others.
        BoatCustomParts parts = GetComponent<BoatCustomParts>();
        for (int i = 0; parts && i < parts.availableParts.Count && i < data.partActiveOptions.Count; i++)
        {
            BoatPart part = parts.availableParts[i];
            part.activeOption = data.partActiveOptions[i];
            for (int o = 0; o < part.partOptions.Count; o++)
            {
                if (!part.partOptions[o]) continue;
                part.partOptions[o].gameObject.SetActive(o == part.activeOption);
                foreach (GameObject child in part.partOptions[o].childOptions ?? new GameObject[0]) if (child) child.SetActive(o == part.activeOption);
            }
        }
        // The sails on the masts come off, and the rig's sails go up their masts at their heights.
        BoatRefs refs = GetComponent<BoatRefs>();
        if (!refs || refs.masts == null) return;
        foreach (Mast mast in refs.masts)
        {
            if (!mast) continue;
            foreach (GameObject old in mast.sails) if (old) Destroy(old);
            mast.sails.Clear();
        }
        GameObject[] prefabs = PrefabsDirectory.instance ? PrefabsDirectory.instance.sails : new GameObject[0];
        foreach (SaveSailData s in data.sails)
        {
            if (s.prefabIndex < 0 || s.prefabIndex >= prefabs.Length || !prefabs[s.prefabIndex] || s.mastIndex < 0 || s.mastIndex >= refs.masts.Length || !refs.masts[s.mastIndex]) continue;
            Mast mast = refs.masts[s.mastIndex];
            GameObject sail = Instantiate(prefabs[s.prefabIndex], mast.transform);
            sail.transform.localPosition = new Vector3(0f, s.installHeight, 0f);
            Sail canvas = sail.GetComponent<Sail>();
            canvas.minAngle = s.minAngle;
            canvas.maxAngle = s.maxAngle;
            mast.sails.Add(sail);
        }
    }
}
