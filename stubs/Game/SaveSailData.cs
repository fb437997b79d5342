// Stand-in for the game's SaveSailData: the saved state of one sail on a boat.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class SaveSailData
{
    public int prefabIndex;
    public int mastIndex;
    public float installHeight;
    public float health;
    public float minAngle;
    public float maxAngle;
    public int sailColor;
    public float scaleY;
    public float scaleZ;
}
