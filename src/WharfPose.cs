using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>Where one of a wharf's parts stands in its island's space; Index tells repeated parts apart.</summary>
    internal struct WharfPose
    {
        internal WharfPart Part;
        internal int Index;
        internal Vector3 Position;
        internal Quaternion Turn;
        internal Vector3 Scale;
    }
}
