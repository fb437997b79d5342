namespace EconomyOverhaul
{
    /// <summary>Shipyard.DischargeShip, after the yard let a ship go (Hooks).</summary>
    internal static class RentalYardDischargePatch
    {
        internal static void Postfix(Shipyard __instance) => RentalYard.Discharged(__instance);
    }
}
