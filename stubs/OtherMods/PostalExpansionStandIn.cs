// Stand-in for Postal Expansion's mission list, which the plug-in finds by name when that mod is loaded.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PostalExpansion
{
    public class PostalMissionUi
    {
        /// <summary>The postal missions it has on offer, in its own order.</summary>
        public static readonly List<Mission> Offered = new List<Mission>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Mission> GetAvailableMissions()
        {
            return new List<Mission>(Offered);
        }
    }
}
