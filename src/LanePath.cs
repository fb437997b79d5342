/*
 * Models a lane as a polyline on the plane. It keeps the cumulative distance to each point, so any
 * position can be given as a distance s along the lane and turned into a point or a heading. Room
 * and width profiles are stored as samples at a fixed step. They can be read at any s, cut down
 * along with a sub-path by Part, and shared by a reversed copy that reads them from the other end.
 * Moved and Reversed also carry the straight-end data recorded by SetStraight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    internal sealed class LanePath
    {
        /// <summary>
        /// Points closer than 0.01 to the previously kept point are dropped, so this array usually
        /// has no repeats. The constructor needs at least one input point.
        /// </summary>
        internal readonly Vector2[] Points;
        /// <summary>
        /// Along[i] is the distance from Points[0] to Points[i] along the line. It starts at 0 and
        /// never decreases, for example points (0,0),(3,4),(3,10) give 0,5,11 and Length 11.
        /// </summary>
        internal readonly float[] Along;
        internal readonly float Length;
        /// <summary>
        /// The axis-aligned bounds of all points, used by Near. The y component is compared with a
        /// hull's Z there.
        /// </summary>
        internal readonly Vector2 Min, Max;

        internal LanePath(IEnumerable<Vector2> points)
        {
            var p = new List<Vector2>();
            foreach (var q in points)
                if (p.Count == 0 || (q - p[p.Count - 1]).sqrMagnitude > 0.0001f)
                    p.Add(q);
            // A lone point is doubled so that At, Direction and the straight code always have a
            // second point. Length is then 0.
            if (p.Count == 1)
                p.Add(p[0]);
            Points = p.ToArray();
            Along = new float[Points.Length];
            for (int i = 1; i < Points.Length; i++)
                Along[i] = Along[i - 1] + Vector2.Distance(Points[i - 1], Points[i]);
            Length = Along[Along.Length - 1];
            Min = Max = Points[0];
            foreach (var q in Points)
            {
                Min = Vector2.Min(Min, q);
                Max = Vector2.Max(Max, q);
            }
        }

        internal Vector2 Start { get { return Points[0]; } }

        internal Vector2 End { get { return Points[Points.Length - 1]; } }

        /// <summary>
        /// Copies carry the same room and width arrays, not new ones. Toggling the FromEnd flags
        /// makes lookups measure from the other end, so the profiles stay tied to the same physical
        /// water. StraightAtEnd flips because the straight stays at the same physical end.
        /// </summary>
        internal LanePath Reversed()
        {
            return new LanePath(Points.Reverse())
            {
                room = room,
                roomStep = roomStep,
                roomFromEnd = !roomFromEnd,
                left = left,
                right = right,
                widthStep = widthStep,
                widthFromEnd = !widthFromEnd,
                StraightLength = StraightLength,
                StraightHeading = StraightHeading,
                StraightSquare = StraightSquare,
                StraightAtEnd = !StraightAtEnd
            };
        }

        /// <summary>
        /// Translation keeps every length, so all profile and straight data are carried over with
        /// their flags unchanged.
        /// </summary>
        internal LanePath Moved(Vector2 by)
        {
            return new LanePath(Points.Select(q => q + by))
            {
                room = room,
                roomStep = roomStep,
                roomFromEnd = roomFromEnd,
                left = left,
                right = right,
                widthStep = widthStep,
                widthFromEnd = widthFromEnd,
                StraightLength = StraightLength,
                StraightHeading = StraightHeading,
                StraightSquare = StraightSquare,
                StraightAtEnd = StraightAtEnd
            };
        }

        /// <summary>
        /// A value of 0 means there is no straight. OnStraight and StraightDir rely on this field,
        /// so SetStraight resets it before any early return.
        /// </summary>
        internal float StraightLength;

        internal float StraightHeading;

        internal bool StraightSquare;

        internal bool StraightAtEnd;

        /// <summary>
        /// Records a straight only when the chosen end lies within 1 unit of the berth centre. The
        /// offset from the end point to its neighbour and the berth heading go to
        /// Rules.StraightEnd, and a result of 0 or less means no straight. With slide,
        /// Rules.SlideLength gives a second try, and a straight found that way is always square.
        /// </summary>
        internal void SetStraight(TraderBerth b, bool atEnd, bool slide = false)
        {
            StraightLength = 0;
            if (b == null || Points.Length < 2)
                return;
            Vector2 end = atEnd ? Points[Points.Length - 1] : Points[0];
            Vector2 next = atEnd ? Points[Points.Length - 2] : Points[1];
            if ((end - b.Centre).sqrMagnitude > 1f)
                return;
            bool square;
            double s = Rules.StraightEnd(next.x - end.x, next.y - end.y, b.Heading, out square);
            if (s <= 0 && slide)
            {
                s = Rules.SlideLength(next.x - end.x, next.y - end.y);
                square = true;
            }
            if (s <= 0)
                return;
            StraightLength = (float)s;
            StraightSquare = square;
            StraightHeading = b.Heading;
            StraightAtEnd = atEnd;
        }

        internal Vector2 StraightDir
        {
            // At either end the vector points in the direction of travel: from the last-but-one
            // point to the last point, or from Points[0] to Points[1].
            get { return (StraightAtEnd ? Points[Points.Length - 1] - Points[Points.Length - 2] : Points[1] - Points[0]).normalized; }
        }

        internal bool OnStraight(float s)
        {
            // At the end, s counts as on the straight when the remaining Length - s is within
            // StraightLength + 0.001. For example, with Length 100 and StraightLength 20, s = 80
            // qualifies. At the start the tolerance works the other way, so s must be at most
            // StraightLength - 0.001.
            return StraightLength > 0 && (StraightAtEnd ? Length - s <= StraightLength + 0.001f : s <= StraightLength - 0.001f);
        }

        /// <summary>
        /// Builds the lane from s0 to s1 and then appends more. When s1 &lt; s0 it walks backward
        /// and keeps the interior points in reverse order. The room and width profiles are sampled
        /// again at the same step along the new path. Samples past the cut distance |s1 - s0| fall
        /// on the appended points and get WideRoom or WideWater.
        /// </summary>
        internal LanePath Part(float s0, float s1, IList<Vector2> more)
        {
            var pts = new List<Vector2> { At(s0) };
            if (s1 >= s0)
            {
                for (int i = 0; i < Points.Length; i++)
                    if (Along[i] > s0 && Along[i] < s1)
                        pts.Add(Points[i]);
            }
            else
            {
                for (int i = Points.Length - 1; i >= 0; i--)
                    if (Along[i] < s0 && Along[i] > s1)
                        pts.Add(Points[i]);
            }
            pts.Add(At(s1));
            if (more != null)
                pts.AddRange(more);
            var q = new LanePath(pts);
            float need = Math.Abs(s1 - s0);
            float step = s1 >= s0 ? 1f : -1f;
            if (room != null && roomStep > 0f)
            {
                // One sample per step from 0 up to q.Length. For example, Length 23 with step 5
                // gives 5 samples at 0, 5, 10, 15 and 20.
                int n = Mathf.FloorToInt(q.Length / roomStep) + 1;
                var r = new float[n];
                for (int k = 0; k < n; k++)
                    r[k] = k * roomStep <= need ? RoomAt(s0 + step * k * roomStep) : WideRoom;
                q.SetRoom(roomStep, r);
            }
            if (left != null && widthStep > 0f)
            {
                int n = Mathf.FloorToInt(q.Length / widthStep) + 1;
                var l = new float[n];
                var rr = new float[n];
                for (int k = 0; k < n; k++)
                {
                    if (k * widthStep > need)
                    {
                        l[k] = rr[k] = WideWater;
                        continue;
                    }
                    float ll, rv;
                    WidthAt(s0 + step * k * widthStep, out ll, out rv);
                    // When the cut runs backward, travel direction flips, so the old left side
                    // becomes the new right side.
                    if (step > 0f)
                    {
                        l[k] = ll;
                        rr[k] = rv;
                    }
                    else
                    {
                        l[k] = rv;
                        rr[k] = ll;
                    }
                }
                q.SetWidth(widthStep, l, rr);
            }
            return q;
        }

        internal const float WideRoom = 999f;

        internal bool HasWidth { get { return left != null; } }

        private float[] left, right;

        private float widthStep;

        private bool widthFromEnd;

        /// <summary>
        /// Returned when there is no width data. Part also uses it for samples beyond the cut span.
        /// </summary>
        internal const float WideWater = 60f;

        /// <summary>
        /// The arrays are stored as given. widthFromEnd is reset so that index 0 lies at this
        /// path's start.
        /// </summary>
        internal void SetWidth(float step, float[] l, float[] r)
        {
            widthStep = step;
            left = l;
            right = r;
            widthFromEnd = false;
        }

        /// <summary>
        /// Interpolates linearly between neighbouring samples, and past the last sample the last
        /// value holds. For example, with step 5, left {10,20} and s = 2.5, t is 0.5, i is 0 and
        /// the left width is 15. When reading from the end, the sides are swapped to match the
        /// reversed direction.
        /// </summary>
        internal void WidthAt(float s, out float l, out float r)
        {
            if (left == null || left.Length == 0 || widthStep <= 0f)
            {
                l = r = WideWater;
                return;
            }
            float t = Mathf.Clamp(widthFromEnd ? Length - s : s, 0f, Length) / widthStep;
            int i = Mathf.Min((int)t, left.Length - 1);
            float le = i + 1 < left.Length ? Mathf.Lerp(left[i], left[i + 1], t - i) : left[i];
            float re = i + 1 < right.Length ? Mathf.Lerp(right[i], right[i + 1], t - i) : right[i];
            if (widthFromEnd)
            {
                l = re;
                r = le;
            }
            else
            {
                l = le;
                r = re;
            }
        }

        /// <summary>
        /// Gives the narrowest left and right widths over [s0,s1], in either order and clamped to
        /// the lane. Both ends are interpolated first. Then every stored sample inside the range is
        /// folded in, with a 0.0001 tolerance so samples exactly on a bound count.
        /// </summary>
        internal void WidthOver(float s0, float s1, out float l, out float r)
        {
            if (s1 < s0)
            {
                float st = s0;
                s0 = s1;
                s1 = st;
            }
            s0 = Mathf.Clamp(s0, 0f, Length);
            s1 = Mathf.Clamp(s1, 0f, Length);
            WidthAt(s0, out l, out r);
            float e, g;
            WidthAt(s1, out e, out g);
            l = Mathf.Min(l, e);
            r = Mathf.Min(r, g);
            if (left == null || left.Length == 0 || widthStep <= 0f)
                return;
            // Maps the range into array coordinates. Reading from the end swaps which bound
            // becomes the lower one.
            float a = widthFromEnd ? Length - s1 : s0;
            float b = widthFromEnd ? Length - s0 : s1;
            int n = Mathf.Min(left.Length, right.Length);
            for (int i = Mathf.CeilToInt(a / widthStep - 0.0001f); i < n && i * widthStep <= b + 0.0001f; i++)
            {
                if (widthFromEnd)
                {
                    l = Mathf.Min(l, right[i]);
                    r = Mathf.Min(r, left[i]);
                }
                else
                {
                    l = Mathf.Min(l, left[i]);
                    r = Mathf.Min(r, right[i]);
                }
            }
        }

        /// <summary>
        /// A coarse bounding-box test that grows the lane's bounds by h.A + h.B plus margin. It
        /// compares X with x and Z with y, and does not look at individual segments.
        /// </summary>
        internal bool Near(HullBox h, float margin)
        {
            float reach = (float)(h.A + h.B) + margin;
            return h.X >= Min.x - reach && h.X <= Max.x + reach
                && h.Z >= Min.y - reach && h.Z <= Max.y + reach;
        }

        private float[] room;
        private float roomStep;
        private bool roomFromEnd;

        internal void SetRoom(float step, float[] samples)
        {
            roomStep = step;
            room = samples;
            roomFromEnd = false;
        }

        /// <summary>
        /// Returns infinity when there is no room data. Otherwise it interpolates the same way
        /// WidthAt does.
        /// </summary>
        internal float RoomAt(float s)
        {
            if (room == null || room.Length == 0 || roomStep <= 0f)
                return float.PositiveInfinity;
            float t = Mathf.Clamp(roomFromEnd ? Length - s : s, 0f, Length) / roomStep;
            int i = Mathf.Min((int)t, room.Length - 1);
            if (i + 1 >= room.Length)
                return room[i];
            return Mathf.Lerp(room[i], room[i + 1], t - i);
        }

        /// <summary>
        /// Binary search for the last index lo with Along[lo] &lt;= s. lo stays below the last
        /// index, so lo + 1 is always valid. For example, with Along 0,5,11 and s = 7 the search
        /// returns 1.
        /// </summary>
        private int Segment(float s)
        {
            int lo = 0, hi = Along.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (Along[mid] <= s) lo = mid; else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Positions outside [0,Length] clamp to the ends. A zero-length segment, such as one from
        /// a doubled lone point, returns its start instead of dividing by zero.
        /// </summary>
        internal Vector2 At(float s)
        {
            if (s <= 0f) return Points[0];
            if (s >= Length) return Points[Points.Length - 1];
            int i = Segment(s);
            float seg = Along[i + 1] - Along[i];
            if (seg <= 0f) return Points[i];
            return Vector2.Lerp(Points[i], Points[i + 1], (s - Along[i]) / seg);
        }

        /// <summary>
        /// A double-precision form of At. The index is capped, and the fraction is clamped to
        /// [0,1], because Segment searched with s cast to float.
        /// </summary>
        internal void AtExact(double s, out double x, out double z)
        {
            if (s <= 0) { x = Points[0].x; z = Points[0].y; return; }
            if (s >= Length) { var p = Points[Points.Length - 1]; x = p.x; z = p.y; return; }
            int i = Math.Min(Segment((float)s), Points.Length - 2);
            double seg = (double)Along[i + 1] - (double)Along[i];
            if (seg <= 0) { x = Points[i].x; z = Points[i].y; return; }
            double f = Math.Max(0, Math.Min(1, (s - Along[i]) / seg));
            x = Points[i].x + ((double)Points[i + 1].x - Points[i].x) * f;
            z = Points[i].y + ((double)Points[i + 1].y - Points[i].y) * f;
        }

        /// <summary>
        /// Uses the chord from s - span to s + span, both clamped by At. If the chord is shorter
        /// than 0.001, it falls back to the segment holding s. If that is degenerate too, it
        /// returns Vector2.up.
        /// </summary>
        internal Vector2 Direction(float s, float span)
        {
            var a = At(s - span);
            var b = At(s + span) - a;
            if (b.sqrMagnitude < 1e-6f)
            {
                int i = Math.Min(Segment(Mathf.Clamp(s, 0f, Length)), Points.Length - 2);
                b = Points[i + 1] - Points[i];
            }
            return b.sqrMagnitude < 1e-8f ? Vector2.up : b.normalized;
        }
    }
}
