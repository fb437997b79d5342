using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The crate seal window is opening: the alternative use this frame belongs to a crate, and
    /// UnbundlePatch leaves it alone.
    /// </summary>
    internal static class UnbundleCratePatch
    {
        internal static int ShownFrame = -1;

        internal static void Prefix() { ShownFrame = Time.frameCount; }
    }
}
