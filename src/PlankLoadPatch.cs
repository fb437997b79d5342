namespace EconomyOverhaul
{
    /// <summary>A plank or pole that a save brings back takes on the shape its health codes.</summary>
    internal static class PlankLoadPatch
    {
        internal static void Postfix(SaveablePrefab __instance)
        {
            if (WoodPlanks.Registered || WoodPoles.Registered) WoodPlanks.Loaded(__instance);
        }
    }
}
