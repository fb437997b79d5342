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
    [SerializeField] private GPButtonMissionListWorld worldButton;
    [SerializeField] private GPButtonLogMode[] logModeButtons;
    private PortDude currentPortDude;
    private int currentPage;
    private bool world;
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

    /// <summary>Opens the board's first page afresh.</summary>
    public void ResetPage()
    {
        currentPage = 0;
        ShowPage();
    }

    /// <summary>Turns the board's page by step (the previous and next buttons), within its first and last page:
    /// the port's mission count over the office's missions a page.</summary>
    public void TurnPage(int step)
    {
        Port port = currentPortDude ? currentPortDude.GetPort() : null;
        IslandMissionOffice office = port ? port.GetComponent<IslandMissionOffice>() : null;
        int page = currentPage + step;
        if (!office || page < 0 || page * office.missionsPerPage >= port.GetMissionCount()) return;
        currentPage = page;
        ShowPage();
    }

    /// <summary>Shows the local or the world board (its tabs), lit on the chosen one, from its first page.</summary>
    public void ShowWorldMissions(bool showWorld)
    {
        world = showWorld;
        if (localButton) localButton.SetTabActive(!world);
        if (worldButton) worldButton.SetTabActive(world);
        ResetPage();
    }

    private void ShowPage()
    {
        Port port = currentPortDude ? currentPortDude.GetPort() : null;
        if (port) port.GetMissions(currentPage, world);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnablePortMissionUI(PortDude dude)
    {
        currentPortDude = dude;
        SetMenuActive(true);
        if (portWelcome) portWelcome.SetActive(true);
        if (list) list.SetActive(true);
        if (pageButtons) pageButtons.SetActive(true);
        if (details) details.SetActive(false);
        ShowWorldMissions(false);
    }
}
