using System.Collections.Generic;

namespace EconomyOverhaul
{
    /// <summary>
    /// Which sail a hull shows where its fleet has more than one.
    /// </summary>
    internal sealed class RigSail
    {
        internal int Prefab;

        internal int Mast;

        internal int Color;
        internal float Height, Min, Max, ScaleY, ScaleZ;
    }

    internal sealed class RigPlan
    {
        internal string Name;

        internal int Hull;

        /// <summary>
        /// Arrays start empty rather than null, so callers can loop without a check.
        /// </summary>
        internal int[] Options = new int[0];

        internal int[] Locked = new int[0];

        internal readonly List<RigSail> Sails = new List<RigSail>();
    }
}
