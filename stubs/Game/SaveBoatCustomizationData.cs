// Stand-in for the game's SaveBoatCustomizationData: the saved rig and colours of a boat.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class SaveBoatCustomizationData
{
    public bool[] masts;
    public List<SaveSailData> sails = new List<SaveSailData>();
    public List<int> partActiveOptions = new List<int>();
    public int[] customColors;
}
