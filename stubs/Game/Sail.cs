// Stand-in for the game's Sail: a sail on a mast: its kind, area, angles and the wind on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sail : MonoBehaviour
{
    public int prefabIndex;
    public string sailName;
    public float sailArea;
    public float minAngle;
    public float maxAngle;
    public float currentUnroll;
    public Vector3 apparentWind;
    public Cloth cloth;
    [SerializeField] private int price;

    public float GetSailPrice() { return price; }

    public bool IsInstalled() { return GetComponentInParent<Mast>(); }
}
