// Stand-in for the game's GPButtonMissionListWorld: the mission board's local/world switch, with its two looks; clicked, the book shows its board.
using UnityEngine;

public class GPButtonMissionListWorld : GoPointerButton
{
    public Material activeMat;
    public Material inactiveMat;
    /// <summary>The board the tab opens: the world's, or the local one.</summary>
    [SerializeField] private bool world;

    public override void OnActivate()
    {
        if (MissionListUI.instance) MissionListUI.instance.ShowWorldMissions(world);
    }

    /// <summary>Colours the tab when its board is the one shown.</summary>
    public void SetTabActive(bool active)
    {
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        if (renderer) renderer.sharedMaterial = active ? activeMat : inactiveMat;
    }
}
