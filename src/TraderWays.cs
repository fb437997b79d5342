/*
 * Looks ahead along a lane for other hulls, testing positions every Step units. Look reports the
 * first blocked position in a WayLook. The result also says whether the block lies in a
 * single-file stretch, where that stretch starts, or a sideways offset for passing.
 * SingleFileNear, Narrow and StretchStart work out where the water is too narrow to pass.
 * BackAstern is a separate width test.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class TraderWays
    {
        internal const float Step = 5f;
        internal const float Band = 2.5f;
        internal const float PlaceSkip = 30f;

        /// <summary>
        /// Starts at from + length/2, rounded up to a Step multiple. Hulls outside the lane box
        /// plus 62.5 are skipped. A sample counts only if Rules.BoxAcross hits and the a..b span
        /// overlaps the lane widths with 1 unit of slack. A passable hit records Rules.PassOffset
        /// for the nearest such sample and scanning continues. An impassable hit ends that hull's
        /// scan, and the earliest block across all hulls is kept.
        /// </summary>
        internal static WayLook Look(LanePath leg, float from, bool placeAtEnd,
            IList<HullBox> ships, float length, float beam, float offset,
            double margin = Rules.WayMargin, double spare = Rules.SingleFileSpare)
        {
            // At infinity means nothing blocks, Aside NaN means no passing offset, and
            // StretchStart -1 means no stretch.
            var r = new WayLook { At = float.PositiveInfinity, Aside = float.NaN, StretchStart = -1f };
            if (leg == null || ships == null || ships.Count == 0)
                return r;
            float pos = from + length / 2f;
            float nextSide = float.PositiveInfinity;
            foreach (var h in ships)
            {
                if (!leg.Near(h, Step * 12.5f))
                    continue;
                // A sample farther than this from the hull centre is skipped. For example, h.A +
                // h.B = 10 gives 10 + 2.5 + 60 = 72.5.
                float reach = (float)(h.A + h.B) + Band + LanePath.WideWater;
                bool[] stretch = null;
                for (int i = Mathf.Max(0, Mathf.CeilToInt(pos / Step)); i * Step <= leg.Length + 0.01f; i++)
                {
                    float s = Mathf.Min(i * Step, leg.Length);
                    var p = leg.At(s);
                    if ((new Vector2((float)h.X, (float)h.Z) - p).sqrMagnitude > reach * reach)
                        continue;
                    var d = leg.Direction(s, Step);
                    double a, b;
                    if (!Rules.BoxAcross(h, p.x, p.y, d.x, d.y, Band, out a, out b))
                        continue;
                    float wl, wr;
                    leg.WidthAt(s, out wl, out wr);
                    if (b < -wl - 1f || a > wr + 1f)
                        continue;
                    // Built lazily and only once per hull, because it depends on this hull through
                    // 2·h.B.
                    if (stretch == null)
                        stretch = SingleFileNear(leg, placeAtEnd, length, beam, (float)(2d * h.B), spare);
                    bool single = stretch[Mathf.Min(i, stretch.Length - 1)];
                    double nx = double.NaN;
                    if (!single)
                    {
                        double lo, hi;
                        Rules.PortOffsets(placeAtEnd ? leg.Length - s : s, wl, wr, beam / 2, out lo, out hi);
                        nx = Rules.PassOffset(lo, hi, a, b, beam / 2, offset, margin);
                    }
                    if (!single && !double.IsNaN(nx))
                    {
                        if (s < nextSide)
                        {
                            nextSide = s;
                            r.Aside = (float)nx;
                        }
                        continue;
                    }
                    // Samples rise along the lane, so once s reaches a block already found, this
                    // hull can only block farther on.
                    if (s >= r.At)
                        break;
                    r.At = s;
                    r.Blocked = true;
                    r.SingleFile = single;
                    r.StretchStart = single
                        ? StretchStart(leg, placeAtEnd, beam, (float)(2d * h.B), s, length, spare)
                        : -1f;
                    break;
                }
            }
            // A passing offset that lies beyond the block is of no use, so it is cleared.
            if (r.Blocked && nextSide > r.At)
                r.Aside = float.NaN;
            return r;
        }

        /// <summary>
        /// Marks each sample that lies within ceil(length/Step) samples of a narrow one. For
        /// example, length 12 gives k = 3, so a narrow sample 10 blocks samples 7 to 13. The extra
        /// trailing entries clamp to the lane end.
        /// </summary>
        private static bool[] SingleFileNear(LanePath leg, bool placeAtEnd, float length, float beam,
            float shipBeam, double spare = Rules.SingleFileSpare)
        {
            int n = Mathf.FloorToInt(leg.Length / Step) + 2;
            var narrow = new bool[n];
            var block = new bool[n];
            for (int i = 0; i < n; i++)
                narrow[i] = Narrow(leg, placeAtEnd, Mathf.Min(i * Step, leg.Length), beam, shipBeam, spare);
            int k = Mathf.CeilToInt(length / Step);
            for (int i = 0; i < n; i++)
            {
                if (!narrow[i])
                    continue;
                for (int j = Mathf.Max(0, i - k); j <= Mathf.Min(n - 1, i + k); j++)
                    block[j] = true;
            }
            return block;
        }

        /// <summary>
        /// Water within PlaceSkip of the place end, which is the lane's end when placeAtEnd and its
        /// start otherwise, is never narrow. Elsewhere the total width l + r decides.
        /// </summary>
        private static bool Narrow(LanePath leg, bool placeAtEnd, float s, float beam, float shipBeam, double spare = Rules.SingleFileSpare)
        {
            if ((placeAtEnd ? leg.Length - s : s) < PlaceSkip)
                return false;
            float l, r;
            leg.WidthAt(s, out l, out r);
            return Rules.SingleFile(l + r, beam, shipBeam, spare);
        }

        /// <summary>
        /// Searches outward from the sample nearest s, trying behind before ahead at each distance
        /// up to span samples, for the closest narrow sample. It then walks back while the earlier
        /// samples stay narrow and returns that position. If nothing is found, it returns s
        /// unchanged.
        /// </summary>
        internal static float StretchStart(LanePath leg, bool placeAtEnd, float beam, float shipBeam,
            float s, float length, double spare = Rules.SingleFileSpare)
        {
            int start = Mathf.RoundToInt(s / Step);
            int span = Mathf.CeilToInt(length / Step);
            int n = Mathf.FloorToInt(leg.Length / Step) + 1;
            int ok = -1;
            for (int k = 0; k <= span && ok < 0; k++)
                foreach (int i in new[] { start - k, start + k })
                    if (i >= 0 && i <= n && Narrow(leg, placeAtEnd, Mathf.Min(i * Step, leg.Length), beam, shipBeam, spare))
                    { ok = i; break; }
            if (ok < 0)
                return s;
            while (ok - 1 >= 0 && Narrow(leg, placeAtEnd, (ok - 1) * Step, beam, shipBeam, spare))
                ok--;
            return ok * Step;
        }

        internal static bool BackAstern(LanePath leg, float s)
        {
            float l, r;
            leg.WidthAt(s, out l, out r);
            // With no width data both sides are WideWater, 120 in total, so the result is false.
            return l + r < 40d;
        }
    }
}
