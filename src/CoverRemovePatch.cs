/*
 * Before a ship item is removed, the box its solid colliders fill goes to
 * CargoCondition.CoverChanged, so cargo there measures its cover again; CoverPickupPatch reuses
 * Uncover.
 */
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// An item destroyed no longer covers the cargo under it.
    /// </summary>
    internal static class CoverRemovePatch
    {
        internal static void Prefix(ShipItem __instance)
        {
            if (__instance) Uncover(__instance);
        }

        internal static void Uncover(ShipItem item)
        {
            bool any = false;
            Bounds b = new Bounds(item.transform.position, Vector3.zero);
            foreach (Collider c in item.GetComponentsInChildren<Collider>())
            {
                if (!c || c.isTrigger) continue;
                // The first solid collider replaces the starting box, so the item's origin is not
                // stretched into it; with no solid collider, a zero-size box at its position is
                // passed.
                if (any) b.Encapsulate(c.bounds); else { b = c.bounds; any = true; }
            }
            CargoCondition.CoverChanged(b);
        }
    }
}
