// Stand-in for the game's MissionListUI: the mission log book opened at a port's mission office.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MissionListUI : MonoBehaviour
{
    public static MissionListUI instance;

    [SerializeField] private GameObject book;
    [SerializeField] private GameObject list;
    [SerializeField] private GameObject details;
    [SerializeField] private GameObject pageButtons;
    [SerializeField] private GameObject portWelcome;
    [SerializeField] private GameObject currentMissionsUI;
    [SerializeField] private GameObject reputationUI;
    [SerializeField] private GPButtonMissionListWorld localButton;
    [SerializeField] private GPButtonLogMode[] logModeButtons;
    private PortDude currentPortDude;
    private int currentPage;
    private bool menuActive;

    private void Awake()
    {
        instance = this;
    }

    public void SetMenuActive(bool active)
    {
        menuActive = active;
        if (book) book.SetActive(active);
        if (!active) currentPortDude = null;
    }

    public void ResetPage()
    {
        currentPage = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnablePortMissionUI(PortDude dude)
    {
        currentPortDude = dude;
        ResetPage();
        SetMenuActive(true);
        if (portWelcome) portWelcome.SetActive(true);
        if (list) list.SetActive(true);
        if (pageButtons) pageButtons.SetActive(true);
        if (details) details.SetActive(false);
        Port port = dude ? dude.GetPort() : null;
        if (port) port.GetMissions(currentPage, false);
    }
}
