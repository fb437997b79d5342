// The islands of the Scrambled map in groups; Of gives the group an island
// is in, or -1 when it is in none.
using System;

namespace EconomyOverhaul
{
    internal static class ScrambleGroups
    {
        /// <summary>
        /// The group number is the position in this table. An island listed in no row gets -1, and
        /// one listed twice gets the first row.
        /// </summary>
        private static readonly int[][] Defs =
        {
            new[] { 1,2,3,4,5,6,7,8,40 },
            new[] { 9,10,11,12,13,22,37,38,39,67 },
            new[] { 15,16,17,19,21,23,33,34,35,36 },
            new[] { 20,41,42 },
            new[] { 18 },
            new[] { 25 },
            new[] { 26,27,28,29,31 },
            new[] { 30 },
            new[] { 32 },
        };

        /// <summary>
        /// The same islands as group 6.
        /// </summary>
        internal static readonly int[] LagoonIslands = { 26, 27, 28, 29, 31 };

        internal static int Of(int island)
        {
            for (int g = 0; g < Defs.Length; g++)
                if (Array.IndexOf(Defs[g], island) >= 0) return g;
            return -1;
        }
    }
}
