// Stand-in for the game's GPButtonLogMode: a tab of the mission log book that switches it to one mode.
using UnityEngine;

public class GPButtonLogMode : GoPointerButton
{
    [SerializeField] private MissionListMode mode;
    [SerializeField] private Vector3 activeLocalPos;
    [SerializeField] private Vector3 inactiveLocalPos;
    [SerializeField] private Material activeMat;
    [SerializeField] private Material inactiveMat;

    /// <summary>Moves the tab out and colours it when its mode is the one shown.</summary>
    public void SetModeActive(bool active)
    {
        transform.localPosition = active ? activeLocalPos : inactiveLocalPos;
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        if (renderer) renderer.sharedMaterial = active ? activeMat : inactiveMat;
    }
}
