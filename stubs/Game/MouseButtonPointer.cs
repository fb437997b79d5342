// Stand-in for the game's MouseButtonPointer: the pointer driven by the mouse while a menu holds the cursor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MouseButtonPointer : MonoBehaviour
{
    public static MouseButtonPointer instance;
    public Transform controllerPointer;
    [SerializeField] private Camera uiCam;
    private bool trackMouse;

    private void Awake()
    {
        instance = this;
    }
}
