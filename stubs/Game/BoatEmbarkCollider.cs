// Stand-in for the game's BoatEmbarkCollider: a trigger of a boat by which the player boards it; walkCollider is its walkable deck collider.
// What stands in the trigger is aboard: the player's embarker and the items ask, as the engine tells them of the triggers
// they come into and leave, which boat's trigger they are in.
using System.Collections.Generic;
using UnityEngine;

public class BoatEmbarkCollider : MonoBehaviour
{
    public Transform walkCollider;
    private static readonly List<BoatEmbarkCollider> live = new List<BoatEmbarkCollider>();
    private BoxCollider trigger;
    private Matrix4x4 toLocal;
    private int seen = -1;

    private void OnEnable() { live.Add(this); }

    private void OnDisable() { live.Remove(this); }

    /// <summary>The embark trigger a point stands in, or null; each trigger's place is taken once a frame.</summary>
    internal static Collider Around(Vector3 at)
    {
        foreach (BoatEmbarkCollider boat in live)
        {
            if (boat.seen != Time.frameCount)
            {
                boat.seen = Time.frameCount;
                boat.trigger = boat.GetComponent<BoxCollider>();
                boat.toLocal = boat.transform.worldToLocalMatrix;
            }
            Vector3 local = boat.toLocal.MultiplyPoint3x4(at) - boat.trigger.center, half = boat.trigger.size / 2f;
            if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z) return boat.trigger;
        }
        return null;
    }
}
