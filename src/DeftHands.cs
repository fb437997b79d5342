using BepInEx.Bootstrap;

namespace EconomyOverhaul
{
    /// <summary>
    /// The Deft Hands mod: whether it is loaded, and the hold a sold rod gets back after that
    /// mod's own pickup has set up its hold.
    /// </summary>
    internal static class DeftHands
    {
        internal const string Guid = "com.melterio.defthands";

        /// <summary>Read from the loader's plug-in list on every call, so a late load is seen.</summary>
        internal static bool Installed { get { return Chainloader.PluginInfos.ContainsKey(Guid); } }

        /// <summary>
        /// With Deft Hands loaded, a rod taken in hand starts from the straight hold again: no
        /// tilt, no lean, its held look posed for its length. Without it the pickup patches have
        /// already done this.
        /// </summary>
        internal static void Hold(ShipItem rod)
        {
            if (!Installed || !rod || !rod.held) return;
            WoodPoles.ResetLean(rod);
        }
    }
}
