using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Forwarders to the cargo condition and canvas parts. A namespace of its own, so that a file can
/// take it in with a using directive (Office.2.cs does). Each body names its target in full,
/// since a nested class of the same name would otherwise call itself.
/// </summary>
namespace WaterEntry
{
    internal static class CargoCondition
    {
        /// <summary>
        /// The live list itself, not a copy: a caller that changes conditions while walking it
        /// must copy it first.
        /// </summary>
        internal static List<global::EconomyOverhaul.CargoCondition> Active => global::EconomyOverhaul.CargoCondition.Active;
        internal static float Factor(ShipItem item) => global::EconomyOverhaul.CargoCondition.Factor(item);
        internal static void Factors(ShipItem item, out float water, out float kept) => global::EconomyOverhaul.CargoCondition.Factors(item, out water, out kept);
        internal static float Health(ShipItem item) => global::EconomyOverhaul.CargoCondition.Health(item);
        internal static float Impact(ShipItem item) => global::EconomyOverhaul.CargoCondition.Impact(item);
        internal static bool WaterProof(int good) => global::EconomyOverhaul.CargoCondition.WaterProof(good);
    }

    internal static class CoverDropWatcher
    {
        internal static void Attach(ShipItem item) => global::EconomyOverhaul.CoverDropWatcher.Attach(item);
    }

    internal static class Tarps
    {
        /// <summary>
        /// Read on each access, so a template registered later is seen.
        /// </summary>
        internal static GameObject PackTemplate => global::EconomyOverhaul.Tarps.PackTemplate;
    }
}
