// Stand-in for the game's GPButtonInterface: a button that, clicked, shows its interface object.
using UnityEngine;

public class GPButtonInterface : GoPointerButton
{
    public GameObject onActivateInterface;

    public override void OnActivate()
    {
        if (onActivateInterface) onActivateInterface.SetActive(true);
    }
}
