// Stand-in for the game's Good: a trade good item that can belong to a delivery mission.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Good : MonoBehaviour
{
    public int requiredRepLevel;
    public string sizeDescription;
    /// <summary>The missionIndex of the mission this good is registered to, or -1.</summary>
    public int missionIndex = -1;

    public int GetMissionIndex() { return missionIndex; }

    public Mission GetAssignedMission()
    {
        if (missionIndex < 0 || PlayerMissions.missions == null) return null;
        foreach (Mission mission in PlayerMissions.missions)
            if (mission != null && mission.missionIndex == missionIndex) return mission;
        return null;
    }

    /// <summary>Hands the good over to its mission at the destination.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deliver()
    {
        Mission mission = GetAssignedMission();
        if (mission == null) return;
        mission.DeliverGood();
        missionIndex = -1;
    }
}
