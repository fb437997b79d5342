using System.Collections.Generic;
using UnityEngine;

// The ways traders sail between harbours on the Scrambled map: within a group
// straight from harbour to harbour, between groups out of one harbour, along
// the lane joining the two groups, and in to the other harbour.
namespace EconomyOverhaul
{
    internal sealed class ScrambledMap
    {
        // The harbours by port, and the group each port is in.
        internal readonly Dictionary<int, TraderHarbour> Harbours =
            new Dictionary<int, TraderHarbour>();
        internal readonly Dictionary<int, int> GroupOf = new Dictionary<int, int>();

        internal string Key;
        internal int Generation;
        internal double Ms, HarbourMs, GridMs, SearchMs;
        internal int Searches, Straight, Detoured, NoWay,
                     BerthsClosed, AnchoragesClosed, DirectDropped, HarbourWays,
                     Blocked;
        internal float LongestWay;
        internal readonly Dictionary<int, Vector2> Offsets = new Dictionary<int, Vector2>();
        internal readonly List<Vector2> LagoonPorts = new List<Vector2>();
        internal readonly Dictionary<long, Vector2> Exits = new Dictionary<long, Vector2>();
        internal readonly Dictionary<long, List<Vector2>> InGroup = new Dictionary<long, List<Vector2>>();
        internal readonly Dictionary<long, List<Vector2>> PortExit = new Dictionary<long, List<Vector2>>();
        internal readonly Dictionary<long, List<Vector2>> Lanes = new Dictionary<long, List<Vector2>>();
        internal readonly HashSet<int> Shut = new HashSet<int>();
        internal readonly List<string> Log = new List<string>();

        internal const float LagoonReach = 800f; // m
        internal const float SeaHalf = 60f, LagoonHalf = 20f;   // half the width kept clear of a wall

        // The stored way from a to b; where only b to a is stored, a reversed
        // copy of it.
        private static System.Collections.Generic.List<UnityEngine.Vector2> Way(
            System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<UnityEngine.Vector2>> ways,
            long a, long b, long scale)
        {
            // Each way is stored once, under the smaller id first, with key a*scale+b, which is
            // unique only while ids stay below scale. The forward way is the stored list itself,
            // not a copy.
            if (a < b)
            {
                System.Collections.Generic.List<UnityEngine.Vector2> w;
                return ways.TryGetValue(a * scale + b, out w) ? w : null;
            }
            System.Collections.Generic.List<UnityEngine.Vector2> back;
            // A stored null counts as no way.
            if (!ways.TryGetValue(b * scale + a, out back) || back == null) return null;
            var w2 = new System.Collections.Generic.List<UnityEngine.Vector2>(back);
            w2.Reverse();
            return w2;
        }

        internal TraderHarbour HarbourOf(int port)
        {
            TraderHarbour h;
            return Harbours.TryGetValue(port, out h) ? h : null;
        }

        // ---- what the merchants ask ----

        // Trips asked for so far, by from and to; null where there is no way.
        private readonly System.Collections.Generic.Dictionary<long, LanePath> trips =
            new System.Collections.Generic.Dictionary<long, LanePath>();

        internal LanePath Trip(int from, int to)
        {
            // Asking for the same port is never cached.
            if (from == to) return null;
            // For example, from 7 to 42 gives 7042. A missing way is cached as null as well, so it
            // is not looked up again.
            long key = from * 1000L + to;
            LanePath t;
            if (trips.TryGetValue(key, out t)) return t;
            t = null;
            int gf, gt;
            if (Harbours.ContainsKey(from) && Harbours.ContainsKey(to)
                && GroupOf.TryGetValue(from, out gf) && GroupOf.TryGetValue(to, out gt))
            {
                System.Collections.Generic.List<UnityEngine.Vector2> w = null;
                if (gf == gt)
                    w = Way(InGroup, from, to, 1000L);
                else
                {
                    System.Collections.Generic.List<UnityEngine.Vector2> with_,
                        piax;
                    // Keyed port*100+group: the way from a port out to the lane toward that group.
                    // Port 7 toward group 3 gives 703.
                    PortExit.TryGetValue(from * 100L + gt, out with_);
                    PortExit.TryGetValue(to * 100L + gf, out piax);
                    var road = Way(Lanes, gf, gt, 100L);
                    // All three legs must exist, or there is no way.
                    if (with_ != null && piax != null && road != null)
                    {
                        w = new System.Collections.Generic.List<UnityEngine.Vector2>(with_);
                        w.AddRange(road);
                        // The destination's way runs outward, so it is appended backwards to come
                        // in. The stored list is left unreversed.
                        for (int i = piax.Count - 1; i >= 0; i--)
                            w.Add(piax[i]);
                    }
                }
                // A way of fewer than two points is no trip.
                if (w != null && w.Count >= 2)
                    t = new LanePath(w);
            }
            trips[key] = t;
            return t;
        }

        // 1 when there is a way from one port to the other, else 0.
        internal int Choices(int from, int to) { return Trip(from, to) != null ? 1 : 0; }

        // The half width kept clear at p: narrower within reach of a lagoon port.
        internal float HalfWidth(UnityEngine.Vector2 p)
        {
            foreach (var a in LagoonPorts)
                if ((a - p).sqrMagnitude < 800f * 800f) return LagoonHalf;
            return SeaHalf;
        }
    }
}
