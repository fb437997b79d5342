// Stand-in for the game's MissionDetailsUI: the mission log page that shows one mission's details.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MissionDetailsUI : MonoBehaviour
{
    [SerializeField] private GameObject UI;
    [SerializeField] private TextMesh origin;
    [SerializeField] private TextMesh destination;
    [SerializeField] private TextMesh due;
    [SerializeField] private TextMesh distance;
    [SerializeField] private TextMesh amount;
    [SerializeField] private TextMesh goldPerUnit;
    [SerializeField] private TextMesh goldPerMile;
    [SerializeField] private TextMesh totalGold;
    [SerializeField] private TextMesh locationText;
    [SerializeField] private Renderer mapRenderer;
    private Vector3 mapInitialPos;
    private Mission currentMission;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertMissionData(Mission mission)
    {
        currentMission = mission;
        if (UI) UI.SetActive(true);
        UpdateTexts();
        UpdateMap();
    }

    /// <summary>Writes the mission's texts; the due line warns when the log is full for the origin's region.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTexts()
    {
        if (currentMission == null) return;
        origin.text = currentMission.originPort.GetPortName();
        destination.text = currentMission.destinationPort.GetPortName();
        distance.text = Mathf.RoundToInt(currentMission.distance) + " miles";
        amount.text = currentMission.goodCount.ToString();
        goldPerUnit.text = currentMission.GetDeliveryPrice().ToString();
        goldPerMile.text = currentMission.pricePerKm.ToString("0.00");
        totalGold.text = currentMission.totalPrice.ToString();
        bool full = currentMission.missionIndex < 0
            && PlayerMissions.GetMissionCount() >= PlayerReputation.maxMissions[(int)currentMission.originPort.region];
        due.text = full ? "mission log full" : "day " + currentMission.dueDay;
    }

    private void UpdateMap()
    {
        if (!mapRenderer || currentMission == null) return;
        Vector3 from = currentMission.originPort.transform.position;
        Vector3 to = currentMission.destinationPort.transform.position;
        mapRenderer.transform.localPosition = mapInitialPos - (from + to) * 0.5f * 0.0001f;
        if (locationText) locationText.text = currentMission.originPort.GetPortName();
    }
}
