// Stand-in for the game's Mission: a delivery mission: goods to carry from one port to another for gold and reputation.
// Its distance is on the mission scale the plug-in's rules read (their rush days take ten units for a kilometre): a unit
// is 100 world units (metres). Within a region it is the straight way between the two ports. A mission between regions
// goes on the ocean map (UseOceanMapFor), across the open sea between the regions, which the stand-in world leaves out
// (its islands, of three regions, lie within ten kilometres of each other): the crossing counts OceanCrossing units
// more, the local board's bound, so a mission within a region is a local one and one between regions a world one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Mission
{
    public Port originPort;
    public Port destinationPort;
    public GameObject goodPrefab;
    public int goodCount;
    public int totalPrice;
    public float pricePerKm;
    public float distance;
    public int dueDay;
    public int missionIndex = -1;
    public string missionName;
    public float reputationMult;
    private int deliveredGoods;
    private readonly List<GameObject> goods = new List<GameObject>();

    public Mission(Port originPort, Port destinationPort, GameObject goodPrefab, int goodCount, int totalPrice, float reputationMult, int deliveredGoods, int dueDay)
    {
        this.originPort = originPort;
        this.destinationPort = destinationPort;
        this.goodPrefab = goodPrefab;
        this.goodCount = goodCount;
        this.totalPrice = totalPrice;
        this.reputationMult = reputationMult;
        this.deliveredGoods = deliveredGoods;
        this.dueDay = dueDay;
        distance = GetDistance(originPort, destinationPort);
        pricePerKm = distance > 0f ? totalPrice / distance : 0f;
        missionName = (goodPrefab ? goodPrefab.name : "goods") + " to " + (destinationPort ? destinationPort.GetPortName() : "?");
    }

    /// <summary>World units to a unit of mission distance, and the open sea a mission between regions crosses.</summary>
    private const float WorldUnits = 100f, OceanCrossing = 140f;

    public static float GetDistance(Port from, Port to)
    {
        if (!from || !to) return 0f;
        float distance = Vector3.Distance(from.transform.position, to.transform.position) / WorldUnits;
        return UseOceanMapFor(from, to) ? distance + OceanCrossing : distance;
    }

    public static bool UseOceanMapFor(Port from, Port to)
    {
        return from && to && from.region != to.region;
    }

    public int GetDeliveredCount() { return deliveredGoods; }

    /// <summary>Gives a good made for the mission to it; the good is saved with the game, under its own id.</summary>
    public void RegisterGood(GameObject good)
    {
        goods.Add(good);
        Good g = good ? good.GetComponent<Good>() : null;
        if (g) g.missionIndex = missionIndex;
        SaveablePrefab prefab = good ? good.GetComponent<SaveablePrefab>() : null;
        if (prefab) prefab.RegisterToSave();
    }

    /// <summary>Gold paid for one delivered unit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetDeliveryPrice()
    {
        return goodCount > 0 ? totalPrice / goodCount : 0;
    }

    /// <summary>Reputation earned for one delivered unit: a point a kilometre.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetDeliveryRep()
    {
        return Mathf.Max(1, Mathf.RoundToInt(distance * reputationMult / 10f));
    }

    /// <summary>Pays one unit; reputation goes to the origin's region, and to the destination's once all are in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverGood()
    {
        deliveredGoods++;
        PlayerGold.currency[(int)destinationPort.region] += GetDeliveryPrice();
        PlayerReputation.ChangeReputation(GetDeliveryRep(), originPort.region);
        if (deliveredGoods >= goodCount)
        {
            PlayerReputation.ChangeReputation(GetDeliveryRep(), destinationPort.region);
            RemoveFromLog();
        }
    }

    /// <summary>Ends the mission early; the undelivered units cost reputation at the origin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndMission()
    {
        int missing = goodCount - deliveredGoods;
        PlayerReputation.ChangeReputation(-GetDeliveryRep() * missing, originPort.region);
        RemoveFromLog();
    }

    private void RemoveFromLog()
    {
        if (missionIndex >= 0 && missionIndex < PlayerMissions.missions.Length && PlayerMissions.missions[missionIndex] == this)
            PlayerMissions.missions[missionIndex] = null;
    }
}
