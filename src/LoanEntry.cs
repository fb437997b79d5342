/*
 * Gives callers short nested names for the loan, pledge, tutorial and office members of the
 * EconomyOverhaul namespace. Each nested static class is named after a namespace type, and each
 * member forwards straight to that type's member with the same arguments and returns its result
 * unchanged. The entry classes keep no state of their own beyond a few constants, and their
 * properties read through on every access, so callers see the current value rather than one taken
 * once.
 */
using EconomyOverhaul;

namespace EconomyOverhaul
{
    internal static class LoanEntry
    {
        internal static class Loans
        {
            /// <summary>
            /// Inside this nested class the bare name Loans binds to the class itself, so every
            /// call carries the EconomyOverhaul prefix; without it each member would call itself
            /// and recurse until the stack overflows.
            /// </summary>
            internal static int Currency(CargoState loan) => EconomyOverhaul.Loans.Currency(loan);
            internal static double Rate(int region) => EconomyOverhaul.Loans.Rate(region);
            internal static double Available(int region) => EconomyOverhaul.Loans.Available(region);
            internal static CargoState Find(ShipItem item) => EconomyOverhaul.Loans.Find(item);
            /// <summary>
            /// The facade always passes currency explicitly, so a caller that omits it sends -1
            /// from here; changing the default on the target method alone would not change calls
            /// made through this member.
            /// </summary>
            internal static string BlockReason(int region, int currency = -1) => EconomyOverhaul.Loans.BlockReason(region, currency);
            /// <summary>
            /// The same holds for market: null is what arrives when a caller leaves it out,
            /// whatever default the target declares.
            /// </summary>
            internal static int SettleSale(ShipItem item, int gross, int currency, IslandMarket market = null) => EconomyOverhaul.Loans.SettleSale(item, gross, currency, market);
            internal static Good Next(IslandMarket m, int g) => EconomyOverhaul.Loans.Next(m, g);
        }

        internal static class Pledges
        {
            internal static PurchasableBoat[] All() => EconomyOverhaul.Pledges.All();
            internal static PurchasableBoat Find(int index) => EconomyOverhaul.Pledges.Find(index);
            internal static int Index(PurchasableBoat b) => EconomyOverhaul.Pledges.Index(b);
            internal static bool Owned(PurchasableBoat b) => EconomyOverhaul.Pledges.Owned(b);
            internal static int HouseRegion(int index) => EconomyOverhaul.Pledges.HouseRegion(index);
            internal static string Name(int index) => EconomyOverhaul.Pledges.Name(index);
            internal static UnityEngine.Transform MooredTo(PickupableBoatMooringRope r) => EconomyOverhaul.Pledges.MooredTo(r);
            internal static bool CleatTaken(GPButtonDockMooring cleat) => EconomyOverhaul.Pledges.CleatTaken(cleat);
        }

        internal static class Bottomry
        {
            internal static void ForgetYards() => EconomyOverhaul.Bottomry.ForgetYards();
        }

        internal static class ForcedMove
        {
            internal static void Release(PurchasableBoat b) => EconomyOverhaul.ForcedMove.Release(b);
        }

        internal static class LoanTutorial
        {
            /// <summary>
            /// A constant of this facade, not read from the tutorial type; C# copies constants into
            /// each call site at compile time, so callers built against it hold the literal.
            /// </summary>
            internal const int WrapWidth = 45;
            /// <summary>
            /// Each of these getters reads the tutorial type's value on every access, so a template
            /// that is set up later is seen by later reads.
            /// </summary>
            internal static bool HasTemplate => EconomyOverhaul.LoanTutorial.HasTemplate;
            internal static UnityEngine.GameObject Template => EconomyOverhaul.LoanTutorial.Template;
            internal static UnityEngine.Vector3 TemplatePos => EconomyOverhaul.LoanTutorial.TemplatePos;
            internal static UnityEngine.Quaternion TemplateTurn => EconomyOverhaul.LoanTutorial.TemplateTurn;
            internal static UnityEngine.Vector3 TemplateScale => EconomyOverhaul.LoanTutorial.TemplateScale;
        }

        internal static class LoanGate
        {
            internal const string RepReason = "Requires reputation level 1";
            internal const string RepButton = "Require reputation 1";
        }
    }

    /// <summary>
    /// Forwards the office, book, fleet, wharf and box members in the same way as LoanEntry, with
    /// the same need for the full EconomyOverhaul prefix on every call.
    /// </summary>
    internal static class OfficeEntry
    {
        internal static class Office
        {
            internal static void Bankruptcy(int region) => EconomyOverhaul.Office.Bankruptcy(region);
        }

        internal static class OfficeBook
        {
            internal const string LeftColor = "#010432";
            internal static bool Offered(int g) => EconomyOverhaul.OfficeBook.Offered(g);
            /// <summary>
            /// The bool and the out value both come from a single target call; the facade hands
            /// office back to the caller untouched.
            /// </summary>
            internal static bool FromOtherSources(EconomyUI ui, IslandMarket m, int g, out int office) => EconomyOverhaul.OfficeBook.FromOtherSources(ui, m, g, out office);
            internal static bool Absent(IslandMarket m, int g) => EconomyOverhaul.OfficeBook.Absent(m, g);
            internal static int Active(EconomyUI ui) => EconomyOverhaul.OfficeBook.Active(ui);
            internal static int Left(int house) => EconomyOverhaul.OfficeBook.Left(house);
            internal static void Count(int house, int n) => EconomyOverhaul.OfficeBook.Count(house, n);
            internal static int BuyRaw(IslandMarket m, int g, double stock, bool absent) => EconomyOverhaul.OfficeBook.BuyRaw(m, g, stock, absent);
            internal static bool Marked(Good good, IslandMarket m) => EconomyOverhaul.OfficeBook.Marked(good, m);
        }

        internal static class OfficeFleet
        {
            internal static int IndexOf(BoatState b) => EconomyOverhaul.OfficeFleet.IndexOf(b);
            internal static bool Is(BoatState b) => EconomyOverhaul.OfficeFleet.Is(b);
            internal static int Kept(int saveIndex) => EconomyOverhaul.OfficeFleet.Kept(saveIndex);
            internal static bool WharfBerth(BoatState b, int port) => EconomyOverhaul.OfficeFleet.WharfBerth(b, port);
            internal static bool Held(BoatState b) => EconomyOverhaul.OfficeFleet.Held(b);
            /// <summary>
            /// good defaults to -1 here and is passed on explicitly, so this default, not the
            /// target's, reaches callers that omit it.
            /// </summary>
            internal static void Trade(BoatState b, int currency, double coins, bool buying, int good = -1) => EconomyOverhaul.OfficeFleet.Trade(b, currency, coins, buying, good);
            internal static void Arrived(BoatState b, int saleCurrency) => EconomyOverhaul.OfficeFleet.Arrived(b, saleCurrency);
        }

        internal static class WharfGoods
        {
            internal static bool Delivers(int house) => EconomyOverhaul.WharfGoods.Delivers(house);
            /// <summary>
            /// found is written by the target and returned through this member unchanged, alongside
            /// the bool from the same call.
            /// </summary>
            internal static bool Place(int house, IslandMarket market, System.Collections.Generic.List<Good> goods, out int found) => EconomyOverhaul.WharfGoods.Place(house, market, goods, out found);
            internal static System.Collections.Generic.IEnumerable<Good> AtPort(IslandMarket market) => EconomyOverhaul.WharfGoods.AtPort(market);
        }

        internal static class OfficeBox
        {
            /// <summary>
            /// Opening is read fresh on each access, so it reflects whichever component the box
            /// type holds at that moment.
            /// </summary>
            internal static UnityEngine.Component Opening => EconomyOverhaul.OfficeBox.Opening;
            internal static int HouseOf(UnityEngine.Component c) => EconomyOverhaul.OfficeBox.HouseOf(c);
        }
    }
}
