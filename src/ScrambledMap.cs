using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // The charts, seen with harbours scrambled and the channel open.
    internal sealed class ScrambledMap
    {
        internal readonly Dictionary<int, TraderHarbour> Harbours = new Dictionary<int, TraderHarbour>();
        internal readonly Dictionary<int, int> GroupOf = new Dictionary<int, int>();
        internal readonly Dictionary<int, Vector2> Offsets = new Dictionary<int, Vector2>();
        internal readonly List<Vector2> LagoonPorts = new List<Vector2>();
        internal readonly Dictionary<long, Vector2> Exits = new Dictionary<long, Vector2>();
        internal readonly Dictionary<long, List<Vector2>> InGroup = new Dictionary<long, List<Vector2>>();
        internal readonly Dictionary<long, List<Vector2>> PortExit = new Dictionary<long, List<Vector2>>();
        internal readonly Dictionary<long, List<Vector2>> Lanes = new Dictionary<long, List<Vector2>>();
        internal readonly HashSet<int> Shut = new HashSet<int>();
        internal readonly List<string> Log = new List<string>();
        internal string Key;
        internal int Generation;
        internal double Ms;
        // Where Ms went, and what the searches actually did, for the log.
        internal double HarbourMs, GridMs, SearchMs;
        internal int Searches, Straight, Detoured, NoWay,
                     BerthsClosed, AnchoragesClosed, DirectDropped,
                     HarbourWays, Blocked;
        internal float LongestWay;
        internal const float LagoonReach = 800f;
        internal const float SeaHalf = 60f, LagoonHalf = 20f;

        internal TraderHarbour HarbourOf(int port) {
            TraderHarbour h;
            return Harbours.TryGetValue(port, out h) ? h : null;
        }

        // How many different plans serve this trip: 0 with no way at all,
        // 1 when there is one.
        internal int Choices(int from, int to) {
            return Trip(from, to) != null ? 1 : 0;
        }

        // Half the lane corridor width at a water point: narrower within
        // reach of a lagoon port than on the open sea.
        internal float HalfWidth(Vector2 p) {
            foreach (Vector2 l in LagoonPorts)
                if ((l - p).sqrMagnitude < 640000f) return LagoonHalf;
            return SeaHalf;
        }

        /// <summary>
        /// Each unordered pair is stored once, under smaller * scale + larger. With scale 1000,
        /// asking for 7 to 3 reads key 3007 and returns a reversed copy, so the stored list is
        /// never flipped. Keys stay distinct only while indices are below scale.
        /// </summary>
        static List<Vector2> Way(Dictionary<long, List<Vector2>> ways, long a, long b, long scale) {
            if (a < b) {
                List<Vector2> w;
                return ways.TryGetValue(a * scale + b, out w) ? w : null;
            }
            List<Vector2> r;
            if (!ways.TryGetValue(b * scale + a, out r) || r == null) return null;
            var rev = new List<Vector2>(r);
            rev.Reverse();
            return rev;
        }

        readonly Dictionary<long, LanePath> trips = new Dictionary<long, LanePath>();

        // The trip between two ports: the way inside their group when both
        // share one, else the origin's exit, the lane between the groups and
        // the destination's exit reversed. Cached per pair, misses included.
        internal LanePath Trip(int from, int to) {
            if (from == to) return null;
            // Unique only while port indices stay below 1000.
            long key = from * 1000L + to;
            LanePath cached;
            // A stored null also counts as a hit, so pairs with no way are not searched again.
            if (trips.TryGetValue(key, out cached)) return cached;
            LanePath path = null;
            int gFrom, gTo;
            if (Harbours.ContainsKey(from) && Harbours.ContainsKey(to)
                && GroupOf.TryGetValue(from, out gFrom) && GroupOf.TryGetValue(to, out gTo)) {
                List<Vector2> route = null;
                if (gFrom == gTo) {
                    route = Way(InGroup, from, to, 1000L);
                } else {
                    List<Vector2> a;
                    // Keyed port * 100 + group: the way from this port out toward the other group.
                    // The destination's exit is appended reversed below.
                    PortExit.TryGetValue((long)from * 100 + gTo, out a);
                    List<Vector2> b;
                    PortExit.TryGetValue((long)to * 100 + gFrom, out b);
                    List<Vector2> mid = Way(Lanes, gFrom, gTo, 100L);
                    // If any of the three pieces is missing, the trip has no route.
                    if (a != null && b != null && mid != null) {
                        route = new List<Vector2>(a);
                        route.AddRange(mid);
                        for (int i = b.Count - 1; i >= 0; i--) route.Add(b[i]);
                    }
                }
                if (route != null && route.Count >= 2) path = new LanePath(route);
            }
            trips[key] = path;
            return path;
        }
    }
}
