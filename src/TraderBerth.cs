/*
 * Holds a berth's place, size and lanes. Out and In pick a lane by way number: 2 picks Second, In
 * also maps 3 to Direct, and any other value uses Leg. Inbound lanes are built once by reversing
 * the outbound lane and then cached.
 */
using UnityEngine;

namespace EconomyOverhaul
{
    internal sealed class TraderBerth
    {
        internal int Port;
        internal int Number;
        internal int Class;
        internal int Side;
        internal Vector2 Centre;
        internal float Heading;
        internal float Length, Beam;
        internal float WayOut;
        internal LanePath Leg;
        private LanePath inLeg;
        internal LanePath Second;
        private LanePath secondIn;
        internal LanePath Direct;
        internal bool FleetOnly;
        internal int Slides;

        /// <summary>
        /// Leg must be set before this is first read.
        /// </summary>
        internal LanePath InLeg { get { return inLeg ?? (inLeg = Leg.Reversed()); } }

        internal LanePath Out(int way)
        {
            return way == 2 ? Second : Leg;
        }

        internal LanePath In(int way)
        {
            if (way == 3)
                return Direct;
            if (way != 2)
                return InLeg;
            return Second == null ? null : secondIn ?? (secondIn = Second.Reversed());
        }
    }
}
