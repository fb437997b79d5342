// Stand-in for the game's Port: a port: its index, region and name, the missions it offers and the goods they spawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Port : MonoBehaviour
{
    public static Port[] ports = new Port[0];

    public int portIndex;
    public PortRegion region;
    public IslandEconomy island;
    [SerializeField] private string portName;
    private int missionCount;
    private Mission[] missions = new Mission[0];

    private void Awake()
    {
        if (ports.Length <= portIndex) Array.Resize(ref ports, portIndex + 1);
        ports[portIndex] = this;
    }

    /// <summary>The player is at the island of the port nearest him, and pays there in its coin, the one its trade
    /// book opens in.</summary>
    private void Update()
    {
        if (!Refs.observerMirror) return;
        Vector3 player = Refs.observerMirror.transform.position;
        foreach (Port port in ports)
            if (port && (port.transform.position - player).sqrMagnitude < (transform.position - player).sqrMagnitude) return;
        GameState.currentCurrency = (int)region;
    }

    public string GetPortName() { return string.IsNullOrEmpty(portName) ? name : portName; }

    public PortDude GetDude() { return GetComponentInChildren<PortDude>(); }

    /// <summary>The day a mission from here to the destination is due: a day per kilometre (ten units of mission
    /// distance, Mission's scale), at least one.</summary>
    public int GetDueDay(Port destination, Good good)
    {
        return GameState.day + Mathf.Max(1, Mathf.CeilToInt(Mission.GetDistance(this, destination) / 10f));
    }

    public void GetMissions(int page, bool world)
    {
        IslandMissionOffice office = GetComponent<IslandMissionOffice>();
        missions = office ? office.GenerateMissions(page, world) ?? new Mission[0] : new Mission[0];
    }

    public void SetMissonCount(int count) { missionCount = count; }

    /// <summary>The missions the port's board holds, over all its pages.</summary>
    public int GetMissionCount() { return missionCount; }

    /// <summary>Spawns the mission's goods at the port, one after another, and registers them to the mission.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnGoods(Mission mission)
    {
        Vector3 offset = Vector3.zero;
        for (int i = 0; i < mission.goodCount; i++)
        {
            GameObject good = Instantiate(mission.goodPrefab, transform.position + offset, transform.rotation);
            mission.RegisterGood(good);
            offset += transform.forward;
        }
    }
}
