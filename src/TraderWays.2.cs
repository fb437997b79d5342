using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// <para>What a deck sees coming down its own lane, and what a way needs doing about it.</para>
    /// </summary>
    internal static class TraderWays
    {
        internal const float Step = 5f;

        // water left between two hulls on the way in or out
        internal const float Band = 2.5f;

        /// <summary>No stretch counts as single file within this of the place end.</summary>
        internal const float PlaceSkip = 30f;

        /// <summary>
        /// What is coming, how clear the way is from <paramref name="from"/> on, and what offset
        /// is needed to pass a hull already on that stretch.
        /// </summary>
        internal static WayLook Look(LanePath leg, float from, bool placeAtEnd, IList<HullBox> ships, float length, float beam, float offset)
        {
            // At stays infinite and Aside NaN when nothing blocks or needs passing, so callers can
            // test them without a separate flag.
            var look = new WayLook { At = float.PositiveInfinity, Aside = float.NaN, StretchStart = -1f };

            // An empty or missing ship list means a clear way, not a blocked one.
            if (leg == null || ships == null || ships.Count == 0) return look;

            // Sampling begins at the bow, half a boat length ahead of from, so hulls already
            // astern of it are never looked at.
            float front = from + length / 2f;
            float aside = float.PositiveInfinity;

            foreach (var ship in ships)
            {
                // Cheap reject of hulls nowhere near the leg before walking its samples.
                if (!leg.Near(ship, 62.5f)) continue;

                // Only samples within the hull's two extents, the band and a further 60 of its
                // centre can touch it; beyond that the costlier box test is skipped.
                float reach = (float)(ship.A + ship.B) + Band + 60f;
                bool[] alone = null;

                // <= end: the last sample sits on the end, where the approach has stopped
                for (int i = Mathf.Max(0, Mathf.CeilToInt(front / Step));
                     i * Step <= leg.Length + 0.01f;
                     i++)
                {
                    // The last sample is clamped onto the end, so a leg of 12 samples at 0, 5, 10
                    // and 12 rather than 15.
                    float s = Mathf.Min(i * Step, leg.Length);
                    var p = leg.At(s);
                    if ((new Vector2((float)ship.X, (float)ship.Z) - p).sqrMagnitude > reach * reach) continue;
                    var d = leg.Direction(s, Step);

                    double a, b;
                    if (!Rules.BoxAcross(ship, p.x, p.y, d.x, d.y, Band, out a, out b)) continue;

                    float narrow, width;
                    leg.WidthAt(s, out narrow, out width);
                    // A hull lying wholly outside the water on either side of the way, with 1 of
                    // slack, cannot be in the path.
                    if (b < -narrow - 1f || a > width + 1f)
                    {
                        continue; // boxed against the shore
                    }

                    // The single-file table depends only on this hull's beam, so it is built once
                    // per hull and only when a hull is actually in the way.
                    if (alone == null)
                    {
                        alone = SingleFileNear(leg, placeAtEnd, length, beam, (float)(2 * ship.B));
                    }

                    // Clamped in case the sample index runs one past the table.
                    bool singleFile = alone[Mathf.Min(i, alone.Length - 1)];

                    double steer = double.NaN;
                    if (!singleFile)
                    {
                        double lo, hi;
                        // Port offsets are measured from the place end, so the distance is flipped
                        // when the place lies at the end of the leg.
                        Rules.PortOffsets(placeAtEnd ? leg.Length - s : s, narrow, width, beam / 2f, out lo, out hi);
                        steer = Rules.PassOffset(lo, hi, a, b, beam / 2f, offset);
                    }

                    // Blocked when the stretch is single file or no offset clears the hull.
                    if (singleFile || double.IsNaN(steer))
                    {
                        // no room to pass here: hold back behind it
                        if (s < look.At)
                        {
                            // Only the nearest blocker is kept across all hulls.
                            look.At = s;
                            look.Blocked = true;
                            look.SingleFile = singleFile;
                            look.StretchStart = singleFile
                                ? StretchStart(leg, placeAtEnd, beam, (float)(2 * ship.B), s, length)
                                : -1f;
                        }
                        // Once this hull blocks, its farther samples cannot matter for it.
                        break;
                    }

                    // The nearest pass wins, since that is the first the boat must steer for.
                    if (s < aside)
                    {
                        aside = s;
                        look.Aside = (float)steer;
                    }
                }
            }

            if (look.Blocked)
            {
                // a pass beyond the blocker is never reached
                if (aside > look.At) look.Aside = float.NaN;
            }

            return look;
        }

        /// <summary>
        /// Every sample within a boat length of a stretch too narrow for the boat to pass a hull
        /// of <paramref name="shipBeam"/> alongside.
        /// </summary>
        private static bool[] SingleFileNear(LanePath leg, bool placeAtEnd, float length, float beam, float shipBeam)
        {
            // Two extra slots: one for the clamped end sample and one spare, so Look's index into
            // the table stays in range.
            int n = Mathf.FloorToInt(leg.Length / Step) + 2;
            var alone = new bool[n];
            var near = new bool[n];
            for (int i = 0; i < n; i++) alone[i] = Narrow(leg, placeAtEnd, Mathf.Min(i * Step, leg.Length), beam, shipBeam);

            // Each narrow sample marks a boat length to either side, so a boat partly in the
            // stretch counts as single file too.
            int reach = Mathf.CeilToInt(length / Step);
            for (int i = 0; i < n; i++)
            {
                if (!alone[i]) continue;

                for (int j = Mathf.Max(0, i - reach); j <= Mathf.Min(n - 1, i + reach); j++) near[j] = true;
            }

            return near;
        }

        private static bool Narrow(LanePath leg, bool placeAtEnd, float s, float beam, float shipBeam)
        {
            // Near the place end the way is never single file, whichever end the place is at.
            if ((placeAtEnd ? leg.Length - s : s) < PlaceSkip) return false;

            float narrow, width;
            leg.WidthAt(s, out narrow, out width);
            return Rules.SingleFile(narrow + width, beam, shipBeam);
        }

        /// <summary>
        /// Where the single-file stretch round <paramref name="s"/> begins, searching a boat's
        /// length to either side; <paramref name="s"/> itself when there is none there.
        /// </summary>
        internal static float StretchStart(LanePath leg, bool placeAtEnd, float beam, float shipBeam, float s, float length)
        {
            // The search starts at the nearest sample and widens outward one step at a time,
            // checking behind before ahead at each distance.
            int start = Mathf.RoundToInt(s / Step);
            int reach = Mathf.CeilToInt(length / Step);
            // Matches the last valid index of SingleFileNear's table.
            int last = Mathf.FloorToInt(leg.Length / Step) + 1;

            int a = -1;
            for (int d = 0; d <= reach && a < 0; d++)
            {
                foreach (int k in new[] { start - d, start + d })
                {
                    if (k < 0 || k > last) continue;

                    if (Narrow(leg, placeAtEnd, Mathf.Min(k * Step, leg.Length), beam, shipBeam))
                    {
                        a = k;
                        break;
                    }
                }
            }

            if (a < 0) return s; // no single-file stretch within reach

            while (a - 1 >= 0 && Narrow(leg, placeAtEnd, (a - 1) * Step, beam, shipBeam)) a--;

            return a * Step;
        }

        /// <summary>
        /// Whether the way at <paramref name="s"/> is under 40 across.
        /// </summary>
        internal static bool BackAstern(LanePath leg, float s)
        {
            float narrow, width;
            leg.WidthAt(s, out narrow, out width);
            return narrow + width < 40f;
        }
    }
}
