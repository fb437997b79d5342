// Stand-in for the game's SaveableObject: a saveable scene object such as a boat, with the items aboard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SaveableObject : MonoBehaviour
{
    public int sceneIndex;
    public bool extraSetting;
    public BoatLocalItems localItems;
}
