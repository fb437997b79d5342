/*
 * Loads the island charts once from an embedded resource and hands them out through three
 * accessors. Each accessor calls Load, which holds a lock and parses only while islands is still
 * null. Parse checks a header, then reads three counted sections in turn: charts by index, fixed
 * land charts, and port-to-island pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

// The charted islands by index, the fixed land, and the island each port
// belongs to. Read once, on first use, out of Data/islands.bin.
namespace EconomyOverhaul
{
    internal static class IslandCharts
    {
        private static readonly object gate = new object();
        private static Dictionary<int, LandChart> islands;
        private static List<LandChart> fixedLand;
        private static Dictionary<int, int> portIsland;

        /// <summary>
        /// The first read of any accessor triggers the single parse; later reads return the same
        /// shared collections.
        /// </summary>
        internal static Dictionary<int, LandChart> Islands { get { Load(); return islands; } }
        internal static List<LandChart> Fixed { get { Load(); return fixedLand; } }
        internal static Dictionary<int, int> PortIsland { get { Load(); return portIsland; } }

        internal static void Load()
        {
            lock (gate)
            {
                // Parse sets islands last, so a non-null value marks a finished load; if Parse
                // throws, all three stay null and the next call tries again.
                if (islands != null) return;
                var asm = typeof(IslandCharts).Assembly;
                using (var stream = asm.GetManifestResourceStream("EconomyOverhaul.Data.islands.bin"))
                using (var reader = new BinaryReader(stream))
                    Parse(reader);
            }
        }

        private static void Parse(BinaryReader r)
        {
            byte[] magic = r.ReadBytes(4);
            if (magic.Length != 4 || magic[0] != 'E' || magic[1] != 'O' || magic[2] != 'I' || magic[3] != '1')
                throw new InvalidOperationException("islands.bin: not an island chart file");

            var byIndex = new Dictionary<int, LandChart>();
            var fixedList = new List<LandChart>();
            var ports = new Dictionary<int, int>();

            int n = r.ReadInt32();
            // Keyed by each chart's own index; a repeated index keeps the later chart.
            for (int i = 0; i < n; i++) { var t = Read(r); byIndex[t.Index] = t; }
            n = r.ReadInt32();
            for (int i = 0; i < n; i++) fixedList.Add(Read(r));
            n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int port = r.ReadInt32();
                int island = r.ReadInt32();
                // A repeated port keeps the later island.
                ports[port] = island;
            }
            fixedLand = fixedList;
            portIsland = ports;
            islands = byIndex;
        }

        private static LandChart Read(BinaryReader r)
        {
            // Each chart is read in this order: index, root X and Z, three counts, then nt
            // triangles.
            int index = r.ReadInt32();
            float rootX = r.ReadSingle();
            float rootZ = r.ReadSingle();
            int nv = r.ReadInt32();
            int nf = r.ReadInt32();
            int nt = r.ReadInt32();
            var tris = new List<int[]>(nt);
            for (int i = 0; i < nt; i++)
            {
                // Each corner is stored as a 16-bit value and widened to int; with nt of 2, twelve
                // bytes are read.
                int a = r.ReadInt16(), b = r.ReadInt16(), c = r.ReadInt16();
                tris.Add(new int[] { a, b, c });
            }
            return new LandChart(index, rootX, rootZ, nv, nf, tris);
        }
    }
}
