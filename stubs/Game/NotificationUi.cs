// Stand-in for the game's NotificationUi: the on-screen notification text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;
    [SerializeField] private GameObject UI;
    [SerializeField] private TextMesh text;
    private float hideTime;

    private void Awake()
    {
        instance = this;
    }

    public void ShowNotification(string message)
    {
        ShowNotification(message, 3f);
    }

    public void ShowNotification(string message, float duration)
    {
        if (text) text.text = message;
        if (UI) UI.SetActive(true);
        hideTime = Time.time + duration;
    }

    private void Update()
    {
        if (UI && UI.activeSelf && Time.time >= hideTime) UI.SetActive(false);
    }
}
