using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>Where an office part stands in its island's space: position, turn and scale.</summary>
    internal struct OfficePose
    {
        internal OfficePart Part;
        internal Vector3 Position;
        internal Quaternion Turn;
        internal Vector3 Scale;
    }
}
