// Stand-in for the game's GPButtonInterface: a button that, clicked, shows its interface object and activates the IGPButton it carries.
using UnityEngine;

public class GPButtonInterface : GoPointerButton
{
    public GameObject onActivateInterface;

    public override void OnActivate()
    {
        if (!onActivateInterface) return;
        onActivateInterface.SetActive(true);
        IGPButton button = onActivateInterface.GetComponent<IGPButton>();
        if (button != null) button.Activate();
    }
}
