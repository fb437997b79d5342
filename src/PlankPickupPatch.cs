namespace EconomyOverhaul
{
    /// <summary>A plank taken in hand wears its shape, stops being hammered, and shows its size and mode.</summary>
    internal static class PlankPickupPatch
    {
        internal static void Postfix(ShipItem __instance)
        {
            if (WoodPlanks.Registered) WoodPlanks.PickedUp(__instance);
        }
    }
}
