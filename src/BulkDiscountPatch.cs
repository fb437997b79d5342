namespace EconomyOverhaul;

/// <summary>
/// A trade good on a shop's shelf costs what the island's trade book asks for it, not the shop's
/// own markup, so buying cargo by the piece is never dearer than by the batch.
/// </summary>
internal static class BulkDiscountPatch
{
    internal static bool Prefix(Shopkeeper __instance, ShipItem item, ref int __result)
    {
        if (!World.Ready || !item || item.sold) return true;
        Good good = item.GetComponent<Good>();
        SaveablePrefab prefab = item.GetComponent<SaveablePrefab>();
        IslandMarket market = FxShops.Market(__instance);
        if (!good || !prefab || !market || market.currentSupply == null) return true;
        int index = PrefabsDirectory.ItemToGoodIndex(prefab.prefabIndex);
        if (index <= 0 || index >= market.currentSupply.Length || !Rules.TradedGood(index)) return true;
        int raw = Fx.Raw(market, index, true);
        if (raw <= 0) return true;
        __result = raw;
        return false;
    }
}
