/*
 * Holds a harbour's points, anchorage lanes and berths. AnchorIn returns the stored anchorage
 * lane, 2 for AnchorSecond and anything else for AnchorLeg. AnchorOut returns its reverse, built
 * on first use and cached, or null when that lane is unset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    internal sealed class TraderHarbour
    {
        internal int Port;
        internal Vector2 Approach;
        internal Vector2 PortPoint;
        internal Vector2 Anchorage;
        internal float AnchorRadius;
        internal LanePath AnchorLeg;
        internal LanePath AnchorSecond;
        internal readonly List<TraderBerth> Berths = new List<TraderBerth>();

        private LanePath anchorOut, anchorOut2;

        internal LanePath AnchorIn(int way)
        {
            return way == 2 ? AnchorSecond : AnchorLeg;
        }

        internal LanePath AnchorOut(int way)
        {
            if (way == 2)
                return AnchorSecond == null ? null : anchorOut2 ?? (anchorOut2 = AnchorSecond.Reversed());
            return AnchorLeg == null ? null : anchorOut ?? (anchorOut = AnchorLeg.Reversed());
        }
    }
}
