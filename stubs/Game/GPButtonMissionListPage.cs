// Stand-in for the game's page buttons of the mission book: back (out of the port's board) and the previous and next page.
using UnityEngine;

public class GPButtonMissionListPage : GoPointerButton
{
    /// <summary>The pages the button turns: -1 previous, 1 next; 0 is the back button.</summary>
    [SerializeField] private int step;

    public override void OnActivate()
    {
        if (!MissionListUI.instance) return;
        if (step == 0) MissionListUI.instance.SetMenuActive(false);
        else MissionListUI.instance.TurnPage(step);
    }
}
