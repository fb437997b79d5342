// Stand-in for the game's JibAngleMaster: the part that swings a jib on its hinge from its two sheets.
using UnityEngine;

public class JibAngleMaster : MonoBehaviour
{
    public HingeJoint sailHinge;
    private Quaternion initialLocalRot;

    private void Awake()
    {
        initialLocalRot = transform.localRotation;
    }
}
