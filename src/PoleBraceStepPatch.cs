namespace EconomyOverhaul
{
    /// <summary>The braced pole's copy takes the braced pose and pushes, in place of the game's own step.</summary>
    internal static class PoleBraceStepPatch
    {
        internal static bool Prefix(ItemRigidbody __instance)
        {
            return !WoodPoles.Registered || PoleBrace.Step(__instance);
        }
    }
}
