namespace EconomyOverhaul
{
    /// <summary>After each physics step a carried pole puts the things locked on it back in place.</summary>
    internal static class PoleCarryStepPatch
    {
        internal static void Postfix(ItemRigidbody __instance)
        {
            // Skipped while nothing is carried, which keeps every item's step cheap.
            if (PoleCarry.Active) PoleCarry.AfterStep(__instance);
        }
    }
}
