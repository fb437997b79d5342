namespace EconomyOverhaul;

/// <summary>
/// Cargo that has been opened (a crate, barrel or salt no longer full) sells to a shop for no more
/// than its empty container, Rules.OpenedBarrelPrice.
/// </summary>
internal static class OpenedCargoShopPatch
{
    internal static void Postfix(ShipItem item, ref int __result)
    {
        Good good = item ? item.GetComponent<Good>() : null;
        if (!good || !item.sold || WarehouseReach.Full(good)) return;
        if (__result > Rules.OpenedBarrelPrice) __result = Rules.OpenedBarrelPrice;
    }
}
