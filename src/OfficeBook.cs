using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Buying through the office at its own port.
    internal static class OfficeBook
    {
        // What a sale out of the hold fetches after the office's cut.
        internal const float Discount = 0.9f;
        /// <summary>
        /// Scaled by the pricing cap: with a cap of 40, an absent good is priced at supply -20.
        /// </summary>
        internal const float AbsentSupply = -0.5f;
        // Purchases a day on one office's arrangement.
        internal const int DailyLimit = 10;

        /// <summary>
        /// Set by the port button while it activates, copied to Current when the sheet opens, and
        /// cleared when it closes; 0 means no office.
        /// </summary>
        internal static int Opening;
        internal static int Current;
        internal const string LeftColor = "#010432";

        // The good comes in a crate with something in it.
        internal static bool Unsealable(int g)
        {
            ShipItem prefab = (bool)PrefabsDirectory.instance ? PrefabsDirectory.instance.GetGood(g) : null;
            ShipItemCrate crate = prefab ? prefab.GetComponent<ShipItemCrate>() : null;
            return crate && crate.amount > 0f;
        }

        // Goods the office can offer: crates and liquid cargo.
        internal static bool Offered(int g)
        {
            return Unsealable(g) || CargoCondition.LiquidCargo.Contains(g);
        }

        // At the office's own port, with cooperation working, a good the office can offer that
        // this port hasn't. The office is 0 when none is active.
        internal static bool FromOtherSources(EconomyUI ui, IslandMarket m, int g, out int office)
        {
            office = Active(ui);
            // Cheap checks run first; index 0 and good 51 are never offered.
            return office != 0 && m && g > 0 && g != 51 && Absent(m, g) && Offered(g);
        }

        // A port that hasn't the good and, by its production, counts it as absent.
        internal static bool Absent(IslandMarket m, int g)
        {
            if (m.HasGood(g)) return false;
            // A good outside the production table counts as producing 0.
            return Rules.OfficeAbsent(false, m.production != null && g >= 0 && g < m.production.Length ? m.production[g] : 0f);
        }

        // The office whose port this is, or 0: the sheet is open there and its cooperation is
        // working.
        internal static int Active(EconomyUI ui)
        {
            if (Current == 0 || !ui || !ui.uiActive || !World.Ready) return 0;
            IslandMarket m = Fields.Get<IslandMarket>(ui, "currentIsland");
            Port p = Office.PortOf(Current);
            // Only at the office's own port, and only while its Cooperation upgrade works.
            return m && p && m.GetPort() == p && Office.Working(Current, OfficeUpgrade.Cooperation) ? Current : 0;
        }

        // How many still to be bought today on one office's arrangement.
        internal static int Left(int house)
        {
            OfficeState s = World.State?.office;
            int slot = Office.Slot(house);
            // No record, a record from another day or an unknown slot leaves the full limit.
            if (s?.coopDay == null || s.coopCount == null || slot < 0 || s.coopDay[slot] != GameState.day) return DailyLimit;
            // Count doesn't stop at the limit, so a count of 12 gives 0 rather than -2.
            return System.Math.Max(0, DailyLimit - s.coopCount[slot]);
        }

        /// <summary>
        /// Records n purchases for today and starts over on a new day; the limit is checked through
        /// Left, not here.
        /// </summary>
        internal static void Count(int house, int n)
        {
            OfficeState s = Office.State;
            int slot = Office.Slot(house);
            // One entry per office slot; a missing or wrong-sized array is replaced.
            if (s.coopDay == null || s.coopDay.Length != 6) s.coopDay = new int[6];
            if (s.coopCount == null || s.coopCount.Length != 6) s.coopCount = new int[6];
            if (s.coopDay[slot] != GameState.day) { s.coopDay[slot] = GameState.day; s.coopCount[slot] = 0; }
            s.coopCount[slot] += n;
        }

        // What a unit of a good costs through the office.
        internal static int BuyRaw(IslandMarket m, int g, double stock, bool absent)
        {
            // A port without the good is priced as if short of it; the rest at the given stock,
            // less the office's cut.
            float priced = absent ? m.GetGoodPriceAtSupply(g, AbsentSupply * Economy.PricingCap(m, g)) : m.GetGoodPriceAtSupply(g, (float)stock);
            // Example: priced 100 with a spread of 0.1 gives 100 × 1.1 × 0.9 = 99. Absent goods
            // skip the discount.
            return Mathf.RoundToInt(priced * (1f + (float)Rules.Spread(priced)) * (absent ? 1f : Discount));
        }

        // Cargo the office marked for this port.
        internal static bool Marked(Good good, IslandMarket m)
        {
            ShipItem item = good ? good.GetComponent<ShipItem>() : null;
            CargoState cs = item ? CargoRecords.Of(item) : null;
            // The port is stored as index + 1, so 0 marks nothing.
            return cs != null && m && cs.officePort == m.GetPortIndex() + 1;
        }
    }

    /// <summary>
    /// Put on a port button to tell which office's sheet it opens.
    /// </summary>
    public sealed class OfficeBookMark : MonoBehaviour
    {
        internal int house;
    }

    // Which office the port button opens the sheet for.
    [HarmonyPatch(typeof(GPButtonPortMissions), "OnActivate")]
    internal static class OfficeBookClickPatch
    {
        static void Prefix(GPButtonPortMissions __instance)
        {
            OfficeBookMark mark = __instance ? __instance.GetComponent<OfficeBookMark>() : null;
            // A button without a mark opens no office.
            OfficeBook.Opening = mark ? mark.house : 0;
        }
        /// <summary>
        /// Runs even if OnActivate throws and passes the exception on unchanged, so only an OpenUI
        /// reached during this activation sees the office.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception)
        {
            OfficeBook.Opening = 0;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(EconomyUI), "OpenUI")]
    internal static class OfficeBookOpenPatch
    {
        static void Prefix() { OfficeBook.Current = OfficeBook.Opening; }
    }

    [HarmonyPatch(typeof(EconomyUI), "CloseUI")]
    internal static class OfficeBookClosePatch
    {
        static void Postfix() { OfficeBook.Current = 0; }
    }

    // Shades the goods that can be had from warehoused cargo or through the office.
    [HarmonyPatch(typeof(EconomyUI), "RefreshGoodsList")]
    internal static class OfficeBookListPatch
    {
        static void Postfix(EconomyUI __instance)
        {
            IslandMarket m = Fields.Get<IslandMarket>(__instance, "currentIsland");
            EconomyUIButton[] buttons = Fields.Get<EconomyUIButton[]>(__instance, "goodsListButtons");
            Material[] mats = Fields.Get<Material[]>(__instance, "buttonMaterials");
            if (!m || buttons == null || mats == null || mats.Length == 0) return;
            bool active = OfficeBook.Active(__instance) != 0;
            // Warehouse shading uses mats[3], so with fewer materials only office shading is
            // tried.
            System.Collections.Generic.List<Good> moored = mats.Length > 3 ? OfficeWharves.AtPort(m).ToList() : new System.Collections.Generic.List<Good>();
            IslandMarketWarehouseArea open = moored.Count > 0 ? m.GetWarehouseArea() : null;
            if (!active && !(bool)open) return;
            foreach (EconomyUIButton b in buttons)
            {
                if (!b) continue;
                int g = b.index;
                // Skips the selected good, indexes outside the player's goods, and goods the
                // player already holds.
                if (g == __instance.currentSelectedGood || g <= 0 || g >= m.currentPlayerGoods.Length || m.currentPlayerGoods[g] > 0) continue;
                // Warehoused cargo takes precedence over the office.
                if (open && BulkTrade.Sellable(moored, m, g, open).Any()) { b.SetButtonMaterial(mats[3]); continue; }
                if (active && OfficeBook.FromOtherSources(__instance, m, g, out int office) && OfficeBook.Left(office) > 0) b.SetButtonMaterial(mats[0]);
            }
        }
    }
}
