using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Around the pointer's late update: before it, the wheel with the lean key leans the held
    /// rod; after it, the game's own roll of the rod is read, a held wall item is aimed at the
    /// nearest nailed pole or plank, and the game's wall placement of a rod is tilted and leant.
    /// </summary>
    internal static class PoleLeanPointerPatch
    {
        private static GoPointer pointer;

        internal static void Prefix(GoPointer __instance)
        {
            pointer = __instance;
            if (__instance && (WoodPoles.Registered || WoodPlanks.Registered)) WoodPoles.LeanScroll(__instance);
        }

        internal static void Postfix()
        {
            GoPointer at = pointer;
            pointer = null;
            if (!at || !(WoodPoles.Registered || WoodPlanks.Registered)) return;
            WoodPoles.SeeHeld(at);
            ShipItem held = at.GetHeldItem() as ShipItem;
            if (!held || !held.sold || !held.wallAttachment || ReferenceEquals(held, PoleBrace.Braced)) return;
            WoodPoles.AimAtPole(held, new Ray(at.transform.position, at.transform.forward));
            WoodPoles.LeanOnWall(held);
        }
    }
}
