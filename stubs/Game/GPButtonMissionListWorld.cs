// Stand-in for the game's GPButtonMissionListWorld: the mission board's local/world switch, with its two looks.
using UnityEngine;

public class GPButtonMissionListWorld : GoPointerButton
{
    public Material activeMat;
    public Material inactiveMat;
}
