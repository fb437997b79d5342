// Stand-in for the game's PortDude: the mission office clerk at a port.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PortDude : MonoBehaviour
{
    private Port port;
    public int shownReputation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        port = GetComponentInParent<Port>();
    }

    public Port GetPort() { return port ? port : GetComponentInParent<Port>(); }

    /// <summary>Opens the port's mission book, or the economy book at its market.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateMissionListUI(bool openEconomyUI)
    {
        Port p = GetPort();
        // The player's reputation where this clerk works, as the mission book shows it.
        shownReputation = PlayerReputation.GetSaveData()[(int)p.region];
        if (openEconomyUI)
        {
            IslandMarket market = p ? p.GetComponent<IslandMarket>() : null;
            if (market && EconomyUI.instance) EconomyUI.instance.OpenUI(market);
            return;
        }
        if (MissionListUI.instance) MissionListUI.instance.EnablePortMissionUI(this);
    }
}
