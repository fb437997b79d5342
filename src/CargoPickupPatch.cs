namespace EconomyOverhaul
{
    /// <summary>A cargo item taken in hand, bought ones among them, gets its condition.</summary>
    internal static class CargoPickupPatch
    {
        internal static void Postfix(ShipItem __instance) => CargoCondition.Attach(__instance);
    }
}
