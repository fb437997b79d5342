// Stand-in for the game's PlayerMissions: the missions the player has accepted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class PlayerMissions
{
    public static Mission[] missions = new Mission[5];

    public static int GetMissionCount()
    {
        int count = 0;
        foreach (Mission m in missions) if (m != null) count++;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AcceptMission(Mission mission)
    {
        for (int i = 0; i < missions.Length; i++)
        {
            if (missions[i] != null) continue;
            missions[i] = mission;
            mission.missionIndex = i;
            return;
        }
    }
}
