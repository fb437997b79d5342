/*
 * Geometry for trader lanes and harbours: HullBox is an oriented rectangle, and LanePath is a
 * polyline with cumulative arc length, bounds, and optional width and room samples interpolated by
 * arc length. A reversed path shares its parent's sample arrays and flips a from-end flag, so
 * every lookup maps s to Length - s. TraderBerth and TraderHarbour keep the lanes for leaving and
 * reaching berths and the anchorage, building reversed lanes lazily and caching them.
 */
using System.Collections.Generic;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

namespace EconomyOverhaul
{
    /// <summary>
    /// A fully oriented hull footprint: forward axis plus half length and half beam.
    /// </summary>
    public sealed class HullBox
    {
        public readonly double X, Z;
        public readonly double Fx, Fz;
        public readonly double A, B;

        public HullBox(double x, double z, double fx, double fz, double halfLength, double halfBeam)
        {
            // A zero forward vector falls back to +Z, so the unit axes stay defined.
            double n = System.Math.Sqrt(fx * fx + fz * fz);
            if (n < 1e-9) { fx = 0; fz = 1; n = 1; }
            X = x; Z = z; Fx = fx / n; Fz = fz / n; A = halfLength; B = halfBeam;
        }

        /// <summary>
        /// The right axis is forward turned clockwise: forward (0,1) gives right (1,0).
        /// </summary>
        public double Rx { get { return Fz; } }
        public double Rz { get { return -Fx; } }

        /// <summary>Corner 0..3: forward on the right axis, forward opposite it, aft opposite it, aft on it.</summary>
        public void Corner(int i, out double x, out double z)
        {
            // Example: centre (0,0), forward (0,1), A 5, B 2 gives corner 0 at (2,5) and corner 2
            // at (-2,-5).
            double lon = i < 2 ? A : -A;
            double side = (i == 0 || i == 3) ? B : -B;
            x = X + lon * Fx + side * Rx;
            z = Z + lon * Fz + side * Rz;
        }
    }

    /// <summary>A polyline lane with arc length and optional width and room samples along it.</summary>
    internal sealed class LanePath
    {
        internal readonly Vector2[] Points;
        internal readonly float[] Along;
        internal readonly float Length;
        internal readonly Vector2 Min, Max;

        internal LanePath(IEnumerable<Vector2> points)
        {
            var clean = new List<Vector2>();
            foreach (Vector2 point in points)
                if (clean.Count == 0 || (point - clean[clean.Count - 1]).sqrMagnitude > 1e-4f) clean.Add(point);
            // A lone point is doubled so that every segment lookup has two ends.
            if (clean.Count == 1) clean.Add(clean[0]);
            Points = clean.ToArray();
            Along = new float[Points.Length];
            // Points (0,0), (3,4), (3,10) give Along 0, 5, 11 and Length 11.
            for (int i = 1; i < Points.Length; i++)
                Along[i] = Along[i - 1] + Vector2.Distance(Points[i - 1], Points[i]);
            Length = Along[Along.Length - 1];
            Max = Min = Points[0];
            foreach (Vector2 p in Points)
            {
                Min = Vector2.Min(Min, p);
                Max = Vector2.Max(Max, p);
            }
        }

        internal Vector2 Start { get { return Points[0]; } }
        internal Vector2 End { get { return Points[Points.Length - 1]; } }

        /// <summary>The same lane ridden the other way: every point stays, arc length flips.</summary>
        internal LanePath Reversed()
        {
            // Along is rebuilt from the reversed points, while the sample arrays are shared by
            // reference and only the from-end flags toggle; reversing twice restores the original
            // reading.
            var p = new LanePath(System.Linq.Enumerable.Reverse(Points))
            {
                room = room, roomStep = roomStep, roomFromEnd = !roomFromEnd,
                left = left, right = right, widthStep = widthStep, widthFromEnd = !widthFromEnd,
            };
            return p;
        }

        // ---- transverse width ------------------------------------------------------------------
        float[] left, right;
        float widthStep; bool widthFromEnd;
        internal const float WideWater = 60f;
        internal bool HasWidth { get { return left != null; } }
        /// <summary>Samples on each side of the centre line, step metres apart.</summary>
        internal void SetWidth(float step, float[] l, float[] r) { widthStep = step; left = l; right = r; widthFromEnd = false; }
        internal void WidthAt(float s, out float l, out float r)
        {
            if (left == null || left.Length == 0 || widthStep <= 0f) { l = r = WideWater; return; }
            // With widthStep 10 and s 25, x is 2.5, so samples 2 and 3 are blended half and half;
            // at or past the last sample, that sample is used.
            float x = Mathf.Clamp(widthFromEnd ? Length - s : s, 0f, Length) / widthStep;
            int i = Mathf.Min((int)x, left.Length - 1); float f = x - i;
            float a = i + 1 < left.Length ? Mathf.Lerp(left[i], left[i + 1], f) : left[i];
            float b = i + 1 < right.Length ? Mathf.Lerp(right[i], right[i + 1], f) : right[i];
            // Riding the lane backwards mirrors it, so left and right swap.
            if (widthFromEnd) { l = b; r = a; } else { l = a; r = b; }
        }

        /// <summary>Cheap bounding test: can the hull even reach this lane.</summary>
        internal bool Near(HullBox h, float margin)
        {
            // A+B is at least the hull's half-diagonal, so this axis-aligned test never rejects a
            // hull that can touch the lane's bounding box within margin.
            float reach = (float)(h.A + h.B) + margin;
            return h.X >= Min.x - reach && h.X <= Max.x + reach && h.Z >= Min.y - reach && h.Z <= Max.y + reach;
        }

        // ---- room along the line ---------------------------------------------------------------
        float[] room;                     // sampled along Length
        float roomStep; bool roomFromEnd;

        /// <summary>Room samples along the lane, step metres apart.</summary>
        internal void SetRoom(float step, float[] samples) { roomStep = step; room = samples; roomFromEnd = false; }
        /// <summary>Room at arc length <paramref name="s"/>; a lane without samples reads as infinite.</summary>
        internal float RoomAt(float s)
        {
            if (room == null || room.Length == 0 || roomStep <= 0f) return float.PositiveInfinity;
            float x = Mathf.Clamp(roomFromEnd ? Length - s : s, 0f, Length) / roomStep;
            int i = Mathf.Min((int)x, room.Length - 1), j = i + 1;
            if (j >= room.Length) return room[i];
            return Mathf.Lerp(room[i], room[j], x - i);
        }

        int Segment(float s)
        {
            // Binary search for the last index with Along[lo] <= s; lo stays at most Length - 2
            // unless there is only one segment.
            int lo = 0, hi = Along.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (Along[mid] <= s) lo = mid; else hi = mid;
            }
            return lo;
        }

        internal Vector2 At(float s)
        {
            if (s <= 0f) return Points[0];
            if (s >= Length) return Points[Points.Length - 1];
            int i = Segment(s);
            float u = Along[i + 1] - Along[i];
            // u is zero only on a zero-length segment, such as a doubled lone point.
            return u <= 0f ? Points[i] : Vector2.Lerp(Points[i], Points[i + 1], (s - Along[i]) / u);
        }

        internal Vector2 Direction(float s, float span)
        {
            // The central difference over ±span is clamped at the ends by At; if both ends
            // coincide, the segment under s supplies the direction, and Vector2.up is the last
            // resort.
            Vector2 a = At(s - span), b = At(s + span);
            Vector2 d = b - a;
            if (d.sqrMagnitude < 1e-6f)
            {
                int i = System.Math.Min(Segment(Mathf.Clamp(s, 0f, Length)), Points.Length - 2);
                d = Points[i + 1] - Points[i];
            }
            return d.sqrMagnitude < 1e-8f ? Vector2.up : d.normalized;
        }
    }

    internal sealed class TraderBerth
    {
        internal int Port, Number, Class, Side;
        internal Vector2 Centre;
        internal float Heading;
        internal float Length, Beam;
        internal float WayOut;
        internal LanePath Leg;
        LanePath inLeg;
        internal LanePath Second;
        LanePath secondIn;
        internal LanePath Direct;
        /// <summary>
        /// Built on first use by reversing Leg, then cached.
        /// </summary>
        internal LanePath InLeg { get { return inLeg != null ? inLeg : (inLeg = Leg.Reversed()); } }
        internal LanePath Out(int way) { return way == 2 ? Second : Leg; }
        /// <summary>
        /// Way 3 gives Direct as stored, way 2 gives the cached reversed Second or null, and any
        /// other value gives InLeg; Out treats every way except 2 as Leg.
        /// </summary>
        internal LanePath In(int way) { return way == 3 ? Direct : way == 2 ? (Second == null ? null : secondIn ?? (secondIn = Second.Reversed())) : InLeg; }
    }

    internal sealed class TraderHarbour
    {
        internal int Port;
        internal Vector2 Approach, PortPoint, Anchorage;
        internal float AnchorRadius;
        internal LanePath AnchorLeg;
        internal LanePath AnchorSecond;
        LanePath anchorOut, anchorOut2;
        internal LanePath AnchorIn(int way) { return way == 2 ? AnchorSecond : AnchorLeg; }
        /// <summary>
        /// The anchor lanes are stored inbound; outbound versions are cached reversals, and null if
        /// the source lane is missing.
        /// </summary>
        internal LanePath AnchorOut(int way) { return way == 2 ? (AnchorSecond == null ? null : anchorOut2 ?? (anchorOut2 = AnchorSecond.Reversed())) : (AnchorLeg == null ? null : anchorOut ?? (anchorOut = AnchorLeg.Reversed())); }
        internal readonly List<TraderBerth> Berths = new List<TraderBerth>();
    }
}
