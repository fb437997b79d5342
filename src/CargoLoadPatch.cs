namespace EconomyOverhaul
{
    /// <summary>A cargo item that a save brings back gets its condition, read from its cargo record.</summary>
    internal static class CargoLoadPatch
    {
        internal static void Postfix(SaveablePrefab __instance) => CargoCondition.Attach(__instance.GetComponent<ShipItem>());
    }
}
