namespace EconomyOverhaul;

/// <summary>
/// Forwarders to the visible-trader parts, named in full as in MarketEntry: a nested class such as
/// LaneMap would otherwise bind to itself. Nothing here holds state; properties read the target on
/// every access.
/// </summary>
internal static class VisibleTraderEntry
{
    internal static class FleetCompat
    {
        internal static System.Type TypeOf(string name) => EconomyOverhaul.FleetCompat.TypeOf(name);
        internal static UnityEngine.GameObject SailOf(BoatRefs refs, int mast, int k, int prefab) => EconomyOverhaul.FleetCompat.SailOf(refs, mast, k, prefab);
        internal static string SailTexture(UnityEngine.GameObject sail, int prefab) => EconomyOverhaul.FleetCompat.SailTexture(sail, prefab);
        internal static void SailShape(UnityEngine.GameObject sail, out float angle, out bool flipped) => EconomyOverhaul.FleetCompat.SailShape(sail, out angle, out flipped);
    }

    internal static class LaneMap
    {
        internal static string GroupOf(int port) => EconomyOverhaul.LaneMap.GroupOf(port);
        internal static string[] Groups => EconomyOverhaul.LaneMap.Groups;
        internal static bool InLagoon(UnityEngine.Vector2 p) => EconomyOverhaul.LaneMap.InLagoon(p);
        internal static void SetStraights(TraderBerth b) => EconomyOverhaul.LaneMap.SetStraights(b);
        /// <summary>
        /// The lane files' harbours, never the scrambled map's.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyDictionary<int, TraderHarbour> VanillaHarbours => EconomyOverhaul.LaneMap.VanillaHarbours;
    }

    internal static class TraderOutfits
    {
        /// <summary>
        /// The element type is spelled in full, since TraderOutfits inside this class means the
        /// nested class.
        /// </summary>
        internal static System.Collections.Generic.IList<EconomyOverhaul.TraderOutfits.Outfit> Outfits => EconomyOverhaul.TraderOutfits.Outfits;
        internal static bool DressWhole(UnityEngine.Transform modelRoot, int outfit) => EconomyOverhaul.TraderOutfits.DressWhole(modelRoot, outfit);
    }

    internal static class TraderRigs
    {
        internal static System.Collections.Generic.List<RigPlan> Read(System.Collections.Generic.IEnumerable<string> lines) => EconomyOverhaul.TraderRigs.Read(lines);
        internal static System.Collections.Generic.List<string> Missing(string rig) => EconomyOverhaul.TraderRigs.Missing(rig);
        internal static string ModSailLine(int index) => EconomyOverhaul.TraderRigs.ModSailLine(index);
        internal static float MastAdded(Mast m) => EconomyOverhaul.TraderRigs.MastAdded(m);
        internal static bool ShipyardExpansionChanged(BoatCustomParts parts) => EconomyOverhaul.TraderRigs.ShipyardExpansionChanged(parts);
    }
}
