/*
 * Loads the island chart tables once from embedded resources into static caches: the base
 * islands.bin, then one file per content pack, each parsed by the same binary reader. Every
 * accessor calls Load, which under a lock returns at once when the tables are already filled.
 * Entries merge across files, so a later file replaces an island or port entry with the same
 * index, while fixed land charts just accumulate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // The island charts shipped as embedded resources: a grid for every
    // island and for every fixed land node, plus the island each port
    // belongs to.
    internal static class IslandCharts
    {
        static Dictionary<int, LandChart> islands;
        static List<LandChart> fixedLand;
        static Dictionary<int, int> portIsland;
        internal static Dictionary<int, LandChart> Islands {
            get { Load(); return islands; }
        }
        internal static List<LandChart> Fixed {
            get { Load(); return fixedLand; }
        }
        // Port index -> island index.
        internal static Dictionary<int, int> PortIsland {
            get { Load(); return portIsland; }
        }

        internal static void Load() {
            lock (gate) {
                if (islands != null) return;
                // Content is loaded first because the pack list enumerated below comes from it.
                Content.Load();
                var isl = new Dictionary<int, LandChart>();
                var fx = new List<LandChart>();
                var ports = new Dictionary<int, int>();
                // Other packs' charts are the same codec under the pack's
                // own namespace, so their tables merge in wherever they land.
                foreach (string name in new[] { "islands.bin" }.Concat(
                    Content.Packs.Select(p => "packs." + p.Name + ".islands.bin"))) {
                    using (var s = typeof(IslandCharts).Assembly.GetManifestResourceStream(
                        "EconomyOverhaul.Data." + name)) {
                        // A pack that ships no chart resource is skipped rather than treated as an
                        // error.
                        if (s == null) continue;
                        using (var r = new BinaryReader(s)) Parse(r, name, isl, fx, ports);
                    }
                }
                // The fields are assigned only after every file has parsed, with islands last
                // because its non-null value marks loading as done; if Parse throws, all three
                // stay null and the next access retries.
                fixedLand = fx;
                portIsland = ports;
                islands = isl;
            }
        }

        static readonly object gate = new object();

        static void Parse(BinaryReader r, string name,
                          Dictionary<int, LandChart> isl, List<LandChart> fx,
                          Dictionary<int, int> ports) {
            // File layout: the four header bytes, then a counted list of island charts, a counted
            // list of fixed land charts, and a counted list of port and island int pairs.
            byte[] magic = r.ReadBytes(4);
            if (magic.Length != 4 || magic[0] != (byte)'E' || magic[1] != (byte)'O'
                || magic[2] != (byte)'I' || magic[3] != (byte)'1')
                throw new InvalidOperationException(name + ": not an island chart file");
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++) {
                LandChart c = Read(r);
                // A duplicate index overwrites, so a pack's chart replaces the base chart for that
                // island.
                isl[c.Index] = c;
            }
            count = r.ReadInt32();
            for (int i = 0; i < count; i++) fx.Add(Read(r));
            count = r.ReadInt32();
            for (int i = 0; i < count; i++) {
                int port = r.ReadInt32();
                int island = r.ReadInt32();
                ports[port] = island;
            }
        }

        static LandChart Read(BinaryReader r) {
            int index = r.ReadInt32();
            float size = r.ReadSingle();
            float cell = r.ReadSingle();
            int rootX = r.ReadInt32();
            int rootZ = r.ReadInt32();
            int inner = r.ReadInt32();
            var cells = new List<int[]>(inner);
            for (int i = 0; i < inner; i++) {
                // Cell fields are stored as signed 16-bit values and widened to int; each cell
                // becomes an x, z, depth triple.
                int x = r.ReadInt16();
                int z = r.ReadInt16();
                int depth = r.ReadInt16();
                cells.Add(new[] { x, z, depth });
            }
            return new LandChart(index, size, cell, rootX, rootZ, cells);
        }
    }
}
