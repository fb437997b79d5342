// Stand-in for the game's BoatDamageWater: the water inside a damaged boat. It lies on the hull's floor where the
// scene puts it and rises with the boat's water level, a unit a cubic metre over its own surface.
using UnityEngine;

public class BoatDamageWater : MonoBehaviour
{
    private Vector3 floor;

    private void Start() { floor = transform.localPosition; }

    private void Update()
    {
        var damage = GetComponentInParent<BoatDamage>();
        // A plane is ten metres a side at its scale.
        if (damage) transform.localPosition = floor + Vector3.up * damage.waterLevel / (100f * transform.localScale.x * transform.localScale.z);
    }
}
