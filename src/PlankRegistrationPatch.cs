namespace EconomyOverhaul
{
    /// <summary>
    /// Before the prefab directory starts: the wood goods join it, planks first (their template
    /// builder serves the others), then poles and pallets. Later calls do nothing once each is
    /// registered.
    /// </summary>
    internal static class PlankRegistrationPatch
    {
        internal static void Prefix(PrefabsDirectory __instance)
        {
            WoodPlanks.Register(__instance);
            WoodPoles.Register(__instance);
            WoodPallets.Register(__instance);
        }
    }
}
