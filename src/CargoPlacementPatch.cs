namespace EconomyOverhaul
{
    /// <summary>
    /// The item in hand before a drop is watched once it is down, so the cover of the cargo
    /// around where it lands is measured again; dropped cargo gets its condition.
    /// </summary>
    internal static class CargoPlacementPatch
    {
        internal static void Prefix(GoPointer __instance, out ShipItem cargo)
        {
            cargo = __instance ? __instance.GetHeldItem() as ShipItem : null;
        }

        internal static void Postfix(ShipItem cargo)
        {
            // Still held means the drop did not happen.
            if (cargo && !cargo.held) CoverDropWatcher.Attach(cargo);
        }
    }
}
