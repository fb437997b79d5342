/*
 * Describes each trader fleet in a fixed table and maps live boats back to their entry. For finds
 * a boat's entry through Matches, which compares group and home and, for small fleets, whether the
 * boat's network reaches ports 22–25. Network builds the sorted list of ports a fleet may sail to
 * from Supply.ManagedRows. Origin picks a starting port, and Apply copies the entry's units,
 * weight, speed and wait onto a BoatState, the serializable per-boat record these calls fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using UnityEngine;

namespace EconomyOverhaul
{
    internal sealed class FleetDefinition
    {
        /// <summary>
        /// Region-0 ports let into the "happy" network, which otherwise takes only ports outside
        /// region 0.
        /// </summary>
        internal static readonly int[] HappyAlAnkh = [6, 32];

        internal readonly string Group;
        internal readonly int Home, Count, Units, Weight, MinimumMass, StartPort;
        internal readonly int[] StartPorts;
        internal readonly float Speed, Wait;
        internal readonly bool Ffl;

        internal FleetDefinition(string group, int home, int count, int units, int weight, float speed, float hours, bool ffl = false, int minimumMass = 0, int startPort = -1, int[] startPorts = null)
        {
            Group = group;
            Home = home;
            Count = count;
            Units = units;
            Weight = weight;
            Speed = speed;
            // Hours are divided by 0.008, so 2.5 hours gives 312.5 and 24 hours gives 3000.
            Wait = hours / 0.008f;
            Ffl = ffl;
            MinimumMass = minimumMass;
            StartPorts = startPorts;
            // A non-empty startPorts overrides startPort with its first entry; the heavy fleet's {
            // 19, 28 } gives StartPort 19.
            StartPort = startPorts != null && startPorts.Length != 0 ? startPorts[0] : startPort;
        }

        /// <summary>
        /// The two home-1 small entries differ only in Ffl. Network keeps ports 22–25 out of the
        /// non-Ffl network and gives the Ffl fleet only those ports, so each boat matches exactly
        /// one of them.
        /// </summary>
        internal bool Matches(BoatState b) => b.group == Group && b.home == Home && (Group != "small" || b.network.Any(p => p >= 22 && p <= 25) == Ffl);
        /// <summary>
        /// With StartPorts the index cycles through the list: for { 19, 28 }, boats 0, 1 and 2
        /// start at 19, 28 and 19. Otherwise a non-negative StartPort is used for every boat, and
        /// -1 means a random port from the network.
        /// </summary>
        internal int Origin(int index, int[] network) => StartPorts == null || StartPorts.Length == 0 ? StartPort < 0 ? RandomPort(network) : StartPort : StartPorts[index % StartPorts.Length];

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RandomPort(int[] network) => network[UnityEngine.Random.Range(0, network.Length)];
        internal int[] Network()
        {
            // Every managed port except 21 and 33 that lies outside region 0, plus ports 6 and 32,
            // in ascending order.
            if (Group == "happy") return Supply.ManagedRows().Where(p => p.Port != 21 && p.Port != 33 && (p.Region != 0 || HappyAlAnkh.Contains(p.Port))).Select(p => p.Port).OrderBy(p => p).ToArray();
            if (Group == "chronos") return [Home, 21];
            if (Ffl) return [22, 23, 24, 25];
            // Ports 21 and 33 are always left out. Regional and independent fleets take every
            // region, and the others take only their home region. Home-2 small, heavy and medium
            // fleets drop port 20, and home-1 small fleets drop ports 22–25.
            return Supply.ManagedRows().Where(p => p.Port != 21 && p.Port != 33 && (Group == "regional" || Group == "independent" || p.Region == Home) && (Home != 2 || ((Group != "small" && Group != "heavy" && Group != "medium") || p.Port != 20)) && (Home != 1 || Group != "small" || p.Port < 22 || p.Port > 25)).Select(p => p.Port).OrderBy(p => p).ToArray();
        }
        /// <summary>
        /// Only the sailing stats are set; route fields such as origin, destination and network are
        /// left to the caller.
        /// </summary>
        internal void Apply(BoatState b)
        {
            b.units = Units;
            b.weight = Weight;
            b.speed = Speed;
            b.wait = Wait;
        }
    }

    internal static class FleetDefinitions
    {
        /// <summary>
        /// Order matters because For takes the first match. The counts add up to 52 boats, which is
        /// what Total returns.
        /// </summary>
        internal static readonly FleetDefinition[] Current =
        [
            new("small", 0, 7, 20, 1000, 2.57f, 2.5f),
            new("small", 1, 7, 20, 1000, 2.57f, 2.5f),
            new("small", 2, 7, 20, 1000, 2.57f, 2.5f),
            new("small", 1, 2, 20, 1000, 2.57f, 2.5f, true),
            new("heavy", 2, 2, 30, 10000, 2.32f, 24f, false, 220, -1, new[] { 19, 28 }),
            new("medium", 0, 2, 40, 4000, 2.83f, 5f),
            new("medium", 1, 1, 40, 4000, 2.83f, 5f),
            new("medium", 2, 1, 40, 4000, 2.83f, 5f),
            new("regional", 0, 3, 40, 10000, 3.6f, 8f),
            new("regional", 1, 3, 40, 10000, 3.6f, 8f),
            new("regional", 2, 3, 40, 10000, 3.6f, 8f),
            new("independent", -1, 9, 70, 10000, 4.12f, 12f),
            new("shuttle", 1, 1, 40, 5000, 3.09f, 6.5f),
            new("happy", 2, 1, 40, 5000, 3.34f, 7f, startPort: 20),
            new("chronos", 0, 1, 130, 13000, 4.37f, 24f),
            new("chronos", 9, 1, 130, 13000, 4.37f, 24f),
            new("chronos", 15, 1, 130, 13000, 4.37f, 24f)
        ];

        internal static int Total => Current.Sum(d => d.Count);
        /// <summary>
        /// First throws InvalidOperationException when no entry matches the boat.
        /// </summary>
        internal static FleetDefinition For(BoatState b) => Current.First(d => d.Matches(b));
        /// <summary>
        /// Uses the first entry of the group. Only heavy sets 220, and an unknown group gives 0.
        /// </summary>
        internal static int MinimumMass(string group) => Current.FirstOrDefault(d => d.Group == group)?.MinimumMass ?? 0;
        internal static bool KnownGroup(string group) => Current.Any(d => d.Group == group);
    }

    /// <summary>
    /// The fields marked OptionalField may be absent from a serialized stream; they then
    /// deserialize as null or 0.
    /// </summary>
    [Serializable]
    public sealed class BoatState
    {
        public int id, home, origin, destination = -1, units, weight;
        public string group;
        public float speed, wait;
        public double remaining, trip;
        public List<int> book = [];
        [OptionalField]
        public List<int> knownEvents;
        public int[] network, goods = [];
        [OptionalField]
        public int lane;
        [OptionalField]
        public int[] reportIds;
        public List<ReportState> reports = [];
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares book, network, goods, reports and the
        /// other lists and arrays with the original.
        /// </summary>
        internal BoatState Copy() => (BoatState)MemberwiseClone();
    }
}
