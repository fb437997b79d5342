// Stand-in for the game's GPButtonDockMooring: a dock cleat that a boat's mooring rope is tied to (its spring holds the boat).
using UnityEngine;

public class GPButtonDockMooring : GoPointerButton
{
    public SpringJoint spring;
    public float outlineFlash;

    /// <summary>Shows the red outline for the given seconds.</summary>
    public void FlashOutline(float duration)
    {
        outlineFlash = duration;
    }
}
