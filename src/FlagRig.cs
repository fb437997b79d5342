using UnityEngine;

namespace EconomyOverhaul;

/// One flag of a copy: its transform, its path, the sail it belongs to, its drive and its speed factor.
internal sealed class FlagRig
{
    internal Transform T;
    internal int[] Path;
    /// The sail this flag belongs to, or -1 for none.
    internal int Sail = -1;
    internal int Drive;
    /// <summary>
    /// At 1, a flag whose factor is never set keeps its speed unchanged.
    /// </summary>
    internal float Mult = 1;
}
