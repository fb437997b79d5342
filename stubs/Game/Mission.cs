// Stand-in for the game's Mission: a delivery mission: goods to carry from one port to another for gold and reputation.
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

    public static float GetDistance(Port from, Port to)
    {
        if (!from || !to) return 0f;
        return Vector3.Distance(from.transform.position, to.transform.position);
    }

    public static bool UseOceanMapFor(Port from, Port to)
    {
        return from && to && from.region != to.region;
    }

    public int GetDeliveredCount() { return deliveredGoods; }

    public void RegisterGood(GameObject good)
    {
        goods.Add(good);
        Good g = good ? good.GetComponent<Good>() : null;
        if (g) g.missionIndex = missionIndex;
    }

    /// <summary>Gold paid for one delivered unit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetDeliveryPrice()
    {
        return goodCount > 0 ? totalPrice / goodCount : 0;
    }

    /// <summary>Reputation earned for one delivered unit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetDeliveryRep()
    {
        return Mathf.Max(1, Mathf.RoundToInt(distance * reputationMult / 1000f));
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
