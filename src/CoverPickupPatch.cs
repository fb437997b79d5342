namespace EconomyOverhaul
{
    /// <summary>
    /// An item taken up no longer covers the cargo under it, and cargo taken up no longer knows
    /// its own cover.
    /// </summary>
    internal static class CoverPickupPatch
    {
        internal static void Prefix(PickupableItem item)
        {
            if (item is ShipItem ship && ship) CoverRemovePatch.Uncover(ship);
        }
    }
}
