using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The two clocks the frame code times itself by, in seconds.
    /// </summary>
    internal static class Clock
    {
        /// <summary>Game time since start: it stands still while the game is paused.</summary>
        internal static float Now => Time.time;

        /// <summary>Real time since start, paused or not.</summary>
        internal static float Real => Time.realtimeSinceStartup;
    }
}
