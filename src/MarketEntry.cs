/*
 * Gathers forwarding facades for demand, supply, pricing, exchange, bulk trade, cargo, reputation,
 * mission and trader-fleet members into four entry classes. Each nested class carries a namespace
 * type's name, and each member passes its arguments, out parameters and defaults straight to that
 * type, so the behaviour lives only in the target and the facades hold no state. Properties are
 * re-read on every access. BatchDepth forwards both its getter and its setter, so a value written
 * here is the target's own value.
 */
namespace EconomyOverhaul;

internal static class DemandEntry
{
    /// <summary>
    /// As in the other entry classes, the nested name Demand hides the namespace type within this
    /// class, which is why every call carries the EconomyOverhaul prefix; without it a member would
    /// call itself.
    /// </summary>
    internal static class Demand
    {
        internal static DemandState State => EconomyOverhaul.Demand.State;
        internal static void CheckAll() => EconomyOverhaul.Demand.CheckAll();
        internal static void Check(int port, int good) => EconomyOverhaul.Demand.Check(port, good);
        internal static void LearnFromReports(BoatState b) => EconomyOverhaul.Demand.LearnFromReports(b);
        internal static void Learn(BoatState b, int port) => EconomyOverhaul.Demand.Learn(b, port);
        internal static DemandEvent News(int port) => EconomyOverhaul.Demand.News(port);
        /// <summary>
        /// The delegate is fetched from the target each time the property is read, so a caller that
        /// stores it keeps the delegate current at that moment, while one that reads the property
        /// at each use follows any later replacement.
        /// </summary>
        internal static System.Action<BoatState, int> OnDepart => EconomyOverhaul.Demand.OnDepart;
        /// <summary>
        /// canSail is handed through untouched, and the target alone decides when and how often to
        /// call it.
        /// </summary>
        internal static DemandEvent Fetch(BoatState b, System.Func<DemandEvent, int, int, bool> canSail) => EconomyOverhaul.Demand.Fetch(b, canSail);
        /// <summary>
        /// need is assigned by the target; the facade adds nothing between that assignment and the
        /// caller.
        /// </summary>
        internal static DemandEvent Serve(BoatState b, IslandMarket origin, System.Func<DemandEvent, bool> route, out int need) => EconomyOverhaul.Demand.Serve(b, origin, route, out need);
    }
}

internal static class MarketEntry
{
    internal static class Supply
    {
        internal static bool Contains(int port) => EconomyOverhaul.Supply.Contains(port);
        internal static bool TryGet(int port, out SupplyRow row) => EconomyOverhaul.Supply.TryGet(port, out row);
        internal static SupplyRow[] ManagedRows() => EconomyOverhaul.Supply.ManagedRows();
    }

    internal static class Economy
    {
        /// <summary>
        /// Both accessors forward, so code that raises the depth here and lowers it later changes
        /// the target's counter directly, and a change made through either path is seen through the
        /// other.
        /// </summary>
        internal static int BatchDepth { get => EconomyOverhaul.Economy.BatchDepth; set => EconomyOverhaul.Economy.BatchDepth = value; }
        internal static float Cap(int port) => EconomyOverhaul.Economy.Cap(port);
        internal static float PricingCap(IslandMarket m, int good) => EconomyOverhaul.Economy.PricingCap(m, good);
        internal static void Award(int port, float amount) => EconomyOverhaul.Economy.Award(port, amount);
        internal static void Refresh(IslandMarket m) => EconomyOverhaul.Economy.Refresh(m);
        /// <summary>
        /// minimumLength and clear default to 0 and false at this facade and are always passed on,
        /// so these defaults, not the target's, govern callers that omit them.
        /// </summary>
        internal static void EnsureKnownPrices(IslandMarket market, int minimumLength = 0, bool clear = false)
            => EconomyOverhaul.Economy.EnsureKnownPrices(market, minimumLength, clear);
    }

    internal static class PriceCurves
    {
        internal static bool TryProfile(int good, out PriceProfile profile) => EconomyOverhaul.PriceCurves.TryProfile(good, out profile);
    }

    internal static class FxRules
    {
        internal static double Gold => EconomyOverhaul.FxRules.Gold;
        internal static int GoldCurrency => EconomyOverhaul.FxRules.GoldCurrency;
        /// <summary>
        /// chronos defaults to false here and is passed explicitly, so an omitted argument reaches
        /// the target as false.
        /// </summary>
        internal static double BoothFee(int sold, int bought, int reputation, bool chronos = false)
            => EconomyOverhaul.FxRules.BoothFee(sold, bought, reputation, chronos);
    }

    internal static class Fx
    {
        internal static FxState State => EconomyOverhaul.Fx.State;
        internal static void AdvanceDay(int day) => EconomyOverhaul.Fx.AdvanceDay(day);
        internal static int Currency(IslandMarket m) => EconomyOverhaul.Fx.Currency(m);
        internal static double NpcQuote(IslandMarket port, int good, bool buying) => EconomyOverhaul.Fx.NpcQuote(port, good, buying);
        internal static double Record(int currency, double coins, bool buying, TradeSource source)
            => EconomyOverhaul.Fx.Record(currency, coins, buying, source);
        /// <summary>
        /// The bool result and quote both come from one target call, with quote handed back as the
        /// target wrote it.
        /// </summary>
        internal static bool TryBookQuote(EconomyUI ui, int port, int good, bool buy, out MoneyQuote quote)
            => EconomyOverhaul.Fx.TryBookQuote(ui, port, good, buy, out quote);
    }

    internal static class FxBooth
    {
        /// <summary>
        /// Inside this nested class the name FxBooth means the static class itself, which cannot be
        /// a return type; the full prefix selects the namespace type instead.
        /// </summary>
        internal static EconomyOverhaul.FxBooth For(CurrencyExchangeUI ui) => EconomyOverhaul.FxBooth.For(ui);
    }

    internal static class FxQuantityButton
    {
        internal static bool IsAmountButton(CurrencyExchangeUIButton button) => EconomyOverhaul.FxQuantityButton.IsAmountButton(button);
    }

    internal static class BulkTrade
    {
        internal static int Quantity(GoPointerButton button) => EconomyOverhaul.BulkTrade.Quantity(button);
        /// <summary>
        /// carrier defaults to null and is passed on explicitly, so omitting it sends null to the
        /// target.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Good> SaleGoods(IslandMarket market, int goodIndex, CargoCarrier carrier = null) => EconomyOverhaul.BulkTrade.SaleGoods(market, goodIndex, carrier);
        /// <summary>
        /// The sequence is returned exactly as the target produced it; if it is lazy, the filtering
        /// runs when the caller enumerates it, not when this member is called.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Good> Sellable(System.Collections.Generic.IEnumerable<Good> source, IslandMarket market, int goodIndex, IslandMarketWarehouseArea area) => EconomyOverhaul.BulkTrade.Sellable(source, market, goodIndex, area);
        /// <summary>
        /// Quote and Execute take identical arguments, so a batch can be quoted and then run with
        /// the same ui, action and count.
        /// </summary>
        internal static TradeBatch Quote(EconomyUI ui, TradeAction action, int count) => EconomyOverhaul.BulkTrade.Quote(ui, action, count);
        internal static void Execute(EconomyUI ui, TradeAction action, int count) => EconomyOverhaul.BulkTrade.Execute(ui, action, count);
    }

    internal static class BulkTradeUI
    {
        internal static void Attach(EconomyUI ui, LoanAction loan, UnityEngine.TextMesh text) => EconomyOverhaul.BulkTradeUI.Attach(ui, loan, text);
    }

    internal static class CartDelivery
    {
        /// <summary>
        /// error is assigned by the target and returned together with the carrier from the same
        /// call.
        /// </summary>
        internal static CargoCarrier Hired(IslandMarket market, out string error)
            => EconomyOverhaul.CartDelivery.Hired(market, out error);
        internal static void Detach(ShipItem item) => EconomyOverhaul.CartDelivery.Detach(item);
    }

    internal static class CargoPlacement
    {
        internal static bool Place(IslandMarket market, System.Collections.Generic.List<Good> goods, out int found) => EconomyOverhaul.CargoPlacement.Place(market, goods, out found);
        internal static bool PlaceOnWharf(IslandMarket market, System.Collections.Generic.List<Good> goods, UnityEngine.BoxCollider[] areas, UnityEngine.Vector3[] origins, out int found)
            => EconomyOverhaul.CargoPlacement.PlaceOnWharf(market, goods, areas, origins, out found);
    }

    internal static class Reputations
    {
        internal static int Chronos => EconomyOverhaul.Reputations.Chronos;
        /// <summary>
        /// The two Account overloads forward to the matching target overloads, chosen at compile
        /// time by the static type of the argument, Port or IslandMarket.
        /// </summary>
        internal static int Account(Port port) => EconomyOverhaul.Reputations.Account(port);
        internal static int Account(IslandMarket market) => EconomyOverhaul.Reputations.Account(market);
        internal static int Points(int account) => EconomyOverhaul.Reputations.Points(account);
        internal static int Required(int account, int level) => EconomyOverhaul.Reputations.Required(account, level);
        internal static int Level(int account) => EconomyOverhaul.Reputations.Level(account);
        internal static System.Collections.Generic.Dictionary<int, int> Levels(System.Collections.Generic.IEnumerable<int> regions)
            => EconomyOverhaul.Reputations.Levels(regions);
        internal static void Sink(System.Collections.Generic.Dictionary<int, int> levels) => EconomyOverhaul.Reputations.Sink(levels);
        internal static int PortLevel(Port port) => EconomyOverhaul.Reputations.PortLevel(port);
        internal static int MaxMissions(Port port) => EconomyOverhaul.Reputations.MaxMissions(port);
        internal static float MaxDistance(int account) => EconomyOverhaul.Reputations.MaxDistance(account);
        internal static void Change(int amount, int account) => EconomyOverhaul.Reputations.Change(amount, account);
        internal static void DeliveryReward(int amount, PortRegion ignored, Mission mission) => EconomyOverhaul.Reputations.DeliveryReward(amount, ignored, mission);
        internal static void SkipDuplicateReward(int amount, PortRegion ignored) => EconomyOverhaul.Reputations.SkipDuplicateReward(amount, ignored);
        internal static void MissionPenalty(int amount, PortRegion ignored, Mission mission) => EconomyOverhaul.Reputations.MissionPenalty(amount, ignored, mission);
    }
}

/// <summary>
/// Forwards the capacity display and mission members, with the same shape and prefix rule as the
/// other entry classes.
/// </summary>
internal static class MissionEntry
{
    internal static class PortCapacityUI
    {
        internal static void RefreshVisible(int port) => EconomyOverhaul.PortCapacityUI.RefreshVisible(port);
    }

    internal static class Missions
    {
        internal static void ApplyRepGates() => EconomyOverhaul.Missions.ApplyRepGates();
        internal static void DrainWarehouse(IslandMarket m, MarketState s) => EconomyOverhaul.Missions.DrainWarehouse(m, s);
    }
}

/// <summary>
/// Forwards fleet definition, map, fleet, input and lane members; like the rest, it only passes
/// calls through.
/// </summary>
internal static class TraderEntry
{
    internal static class FleetDefinitions
    {
        /// <summary>
        /// Re-read on each access, so callers get whatever array the target holds at that moment.
        /// </summary>
        internal static FleetDefinition[] Current => EconomyOverhaul.FleetDefinitions.Current;
        internal static FleetDefinition Look(string group, int home, bool ffl) => EconomyOverhaul.FleetDefinitions.Look(group, home, ffl);
        internal static bool HasLagoonRow(string group) => EconomyOverhaul.FleetDefinitions.HasLagoonRow(group);
        internal static int Place(BoatState b, System.Collections.Generic.List<BoatState> fleet) => EconomyOverhaul.FleetDefinitions.Place(b, fleet);
    }

    internal static class MapStretch
    {
        internal static double MaxMove() => EconomyOverhaul.MapStretch.MaxMove();
    }

    internal static class Fleet
    {
        /// <summary>
        /// The caller's list itself is passed in, so any change the target makes to it shows in the
        /// caller's list.
        /// </summary>
        internal static ReportState Report(System.Collections.Generic.List<ReportState> reports, int port) => EconomyOverhaul.Fleet.Report(reports, port);
        internal static void PutReport(System.Collections.Generic.List<ReportState> reports, ReportState report) => EconomyOverhaul.Fleet.PutReport(reports, report);
        internal static double Distance(int a, int b) => EconomyOverhaul.Fleet.Distance(a, b);
        /// <summary>
        /// Both out strings are assigned by the target in one call.
        /// </summary>
        internal static void ClerkShips(int port, out string left, out string expected) => EconomyOverhaul.Fleet.ClerkShips(port, out left, out expected);
        internal static bool LaidUp(BoatState b) => EconomyOverhaul.Fleet.LaidUp(b);
    }

    internal static class ScrambledInput
    {
        /// <summary>
        /// The prefix selects the namespace ScrambledInput over this nested class; Request below
        /// takes the same type, so Read's result can go straight into it.
        /// </summary>
        internal static EconomyOverhaul.ScrambledInput Read() => EconomyOverhaul.ScrambledInput.Read();
    }

    internal static class ScrambledLanes
    {
        /// <summary>
        /// Failure, RequestedAt and Ready read through on every access, so polling them after
        /// Request follows the target's state as it changes.
        /// </summary>
        internal static string Failure => EconomyOverhaul.ScrambledLanes.Failure;
        internal static float RequestedAt => EconomyOverhaul.ScrambledLanes.RequestedAt;
        internal static void Cancel() => EconomyOverhaul.ScrambledLanes.Cancel();
        internal static void Request(EconomyOverhaul.ScrambledInput input) => EconomyOverhaul.ScrambledLanes.Request(input);
        internal static ScrambledMap Ready => EconomyOverhaul.ScrambledLanes.Ready;
    }
}
