// Stand-in for the game's BoatMooringRopes: a boat's mooring ropes and its anchor.
using UnityEngine;

public class BoatMooringRopes : MonoBehaviour
{
    public PickupableBoatMooringRope[] ropes;
    public Transform mooringFront;
    public Transform mooringBack;
    public RopeControllerAnchor anchorController;

    public RopeControllerAnchor GetAnchorController() { return anchorController; }

    public void UnmoorAllRopes()
    {
        foreach (PickupableBoatMooringRope rope in ropes)
            if (rope && rope.IsMoored()) rope.Unmoor();
    }
}
