using System;
using System.Collections.Generic;

namespace EconomyOverhaul
{
    /// <summary>
    /// One island's land, or one fixed land node's, as islands.bin charts it: the cells of a square
    /// grid (10 m in the shipped charts) that hold land, in grid coordinates of the vanilla map,
    /// and the root the island stood at there. A drawing that moves the island adds its drift to
    /// the cells; the chart itself never moves.
    /// </summary>
    internal sealed class LandChart
    {
        internal readonly int Index;
        /// <summary>
        /// The island's vanilla position, in whole metres; an island's drift is measured from it.
        /// </summary>
        internal readonly int RootX, RootZ;
        /// <summary>
        /// The box the charted cells fill, in metres: from the low edge of the lowest cell to the
        /// high edge of the highest.
        /// </summary>
        internal readonly float MinX, MinZ, MaxX, MaxZ;

        private readonly float cell;
        private readonly int[] xs, zs;
        private readonly HashSet<long> land = new HashSet<long>();

        /// <summary>
        /// Each entry of cells is {x, z, depth}; x and z are the cell's grid coordinates. Depth is
        /// not used here. The size is the file's and is not kept.
        /// </summary>
        internal LandChart(int index, float size, float cell, int rootX, int rootZ, List<int[]> cells)
        {
            Index = index;
            RootX = rootX;
            RootZ = rootZ;
            this.cell = cell;
            xs = new int[cells.Count];
            zs = new int[cells.Count];
            int x0 = int.MaxValue, z0 = int.MaxValue, x1 = int.MinValue, z1 = int.MinValue;
            for (int i = 0; i < cells.Count; i++)
            {
                int x = cells[i][0], z = cells[i][1];
                xs[i] = x;
                zs[i] = z;
                land.Add(Key(x, z));
                x0 = Math.Min(x0, x); z0 = Math.Min(z0, z);
                x1 = Math.Max(x1, x); z1 = Math.Max(z1, z);
            }
            // A chart with no cells keeps a point box at its root; Near finds no land in it.
            if (cells.Count == 0)
            {
                MinX = MaxX = rootX;
                MinZ = MaxZ = rootZ;
                return;
            }
            MinX = x0 * cell; MinZ = z0 * cell;
            MaxX = (x1 + 1) * cell; MaxZ = (z1 + 1) * cell;
        }

        private static long Key(long x, long z) { return (x << 32) ^ (z & 0xffffffffL); }

        /// <summary>
        /// Whether any land cell lies within d of the point (x, z), in the chart's own coordinates;
        /// a point on or in a cell is near at any d of 0 or more.
        /// </summary>
        internal bool Near(double x, double z, double d)
        {
            if (land.Count == 0 || d < 0) return false;
            long i0 = (long)Math.Floor((x - d) / cell), i1 = (long)Math.Floor((x + d) / cell);
            long j0 = (long)Math.Floor((z - d) / cell), j1 = (long)Math.Floor((z + d) / cell);
            double dd = d * d;
            for (long i = i0; i <= i1; i++)
            {
                // The gap from the point to the cell's column, 0 inside it.
                double gx = Math.Max(0, Math.Max(i * cell - x, x - (i + 1) * cell));
                if (gx * gx > dd) continue;
                for (long j = j0; j <= j1; j++)
                {
                    double gz = Math.Max(0, Math.Max(j * cell - z, z - (j + 1) * cell));
                    if (gx * gx + gz * gz <= dd && land.Contains(Key(i, j))) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Calls visit with the grid coordinates of every land cell, in the file's order.
        /// </summary>
        internal void Each(Action<int, int> visit)
        {
            for (int i = 0; i < xs.Length; i++) visit(xs[i], zs[i]);
        }
    }
}
