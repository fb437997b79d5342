// Stand-in for the game's MissionListMode: the pages of the mission log.
public enum MissionListMode
{
    missions,
    reputation,
    stats
}
