namespace EconomyOverhaul
{
    /// <summary>
    /// The hammer's alternative use on a nailed plank in repair mode hammers it into a damaged
    /// hull instead of pulling its nail. A use an earlier prefix cancelled stays cancelled.
    /// </summary>
    internal static class PlankHammerPatch
    {
        internal static bool Prefix(ShipItemHammer __instance, bool __runOriginal)
        {
            return WoodPlanks.Hammer(__instance, __runOriginal);
        }
    }
}
