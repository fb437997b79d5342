// Stand-in for the game's PlayerReputation: the player's reputation in each region and the mission limits it gives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class PlayerReputation
{
    public static int[] maxMissions = { 1, 2, 3, 4, 5 };
    private static int[] reputation = new int[Enum.GetValues(typeof(PortRegion)).Length - 1];

    public static void ChangeReputation(int amount, PortRegion region)
    {
        reputation[(int)region] += amount;
    }

    public static int[] GetSaveData()
    {
        return reputation;
    }
}
