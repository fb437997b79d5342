/*
 * Reads an embedded text resource of lane records into static tables (region graphs, crossings
 * between exits, harbours with their berths and anchorage legs, and a lagoon outline), then
 * answers route queries from them. Parse dispatches each record on its first field and clears
 * every table except the lagoon outline, which only an L record replaces. S, D, R, RS, RD and W
 * records look up a berth by number, so they only take effect after the B record for that berth.
 * Trip joins the harbour approaches with either one Dijkstra path inside a region, or a path out
 * to an exit, a crossing and a path in from the far exit, and caches each result by harbour pair
 * and crossing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The sea lanes between harbours, read from the embedded lane data: a graph of lanes in
    /// each region, the crossings between regions, and each harbour's berths and anchorage.
    /// </summary>
    internal static class LaneMap
    {
        /// <summary>
        /// Set only when Parse finishes, so Load reads the resource at most once, and calling Parse
        /// directly also counts as loaded.
        /// </summary>
        internal static bool Loaded { get; private set; }

        internal static IEnumerable<TraderHarbour> Harbours { get { return harbours.Values; } }

        internal static int InterLanes
        {
            // Totals the crossing lanes over every exit pair, counting each pair once, in the
            // order it was written.
            get { return inter.Values.Sum(l => l.Count); }
        }

        /// <summary>Reads the lanes from the embedded data, once.</summary>
        internal static void Load()
        {
            if (Loaded) return;

            Assembly assembly = typeof(LaneMap).Assembly;
            using (var reader = new StreamReader(assembly.GetManifestResourceStream("EconomyOverhaul.Data.lanes.txt")))
            {
                // Splitting on '\n' leaves a trailing '\r' on CRLF lines; Parse trims it off.
                Parse(reader.ReadToEnd().Split('\n'));
            }
        }

        /// <summary>
        /// Reads x,y pairs from field from onward and drops an odd trailing field, e.g. fields "1 2
        /// 3 4 5" from index 0 give (1,2) and (3,4).
        /// </summary>
        private static Vector2[] Points(string[] f, int from)
        {
            var points = new List<Vector2>();
            for (int i = from; i + 1 < f.Length; i += 2)
            {
                points.Add(new Vector2(F(f[i]), F(f[i + 1])));
            }

            return points.ToArray();
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal point whatever the machine's locale.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        internal static void Parse(IEnumerable<string> lines)
        {
            group.Clear();
            regionOf.Clear();
            exit.Clear();
            graphs.Clear();
            inter.Clear();
            harbours.Clear();
            trips.Clear();

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;

                // Fields are split on single spaces, so each field must be separated by exactly
                // one.
                string[] f = line.Split(' ');
                switch (f[0])
                {
                    case "L": lagoon = Points(f, 1); break;
                    case "G": group[int.Parse(f[1])] = f[2]; break;
                    case "RG": regionOf[f[1]] = f[2]; break;
                    case "X": exit[f[1] + ">" + f[2]] = f[3]; break;
                    // Registers node f[2] under the alias f[3], so Path accepts either.
                    case "N": Region(f[1]).Node(f[2], f[3]); break;
                    case "E":
                    {
                        var graph = Region(f[1]);
                        // The name "-" adds no alias, and an existing node keeps its first name.
                        int a = graph.Node(f[2], "-");
                        int b = graph.Node(f[3], "-");
                        var points = Points(f, 4);
                        graph.Edges.Add(points);
                        graph.EdgeLength.Add(new LanePath(points).Length);
                        // Edge numbers start at 1 so their sign can give direction: +n walks the
                        // points as stored, from a to b, and -n walks them backwards. For the
                        // first edge, Out[a] gets (b, +1) and Out[b] gets (a, -1).
                        int edge = graph.Edges.Count;
                        graph.Out[a].Add(new KeyValuePair<int, int>(b, +edge));
                        graph.Out[b].Add(new KeyValuePair<int, int>(a, -edge));
                        break;
                    }
                    case "I":
                    {
                        // The key keeps the order written; InterBetween also tries the swapped key
                        // and reports when it had to.
                        string key = f[1] + "|" + f[2];
                        List<Vector2[]> lanes;
                        if (!inter.TryGetValue(key, out lanes)) inter[key] = lanes = new List<Vector2[]>();
                        lanes.Add(Points(f, 3));
                        break;
                    }
                    case "P":
                    {
                        var h = Harbour(int.Parse(f[1]));
                        h.Approach = new Vector2(F(f[2]), F(f[3]));
                        // A P record with fewer than six fields sets only the approach point and
                        // leaves PortPoint as it was.
                        if (f.Length < 6) break;

                        h.PortPoint = new Vector2(F(f[4]), F(f[5]));
                        break;
                    }
                    case "B":
                    {
                        var h = Harbour(int.Parse(f[1]));
                        // Berth fields are positional, and everything from field 11 on is the
                        // berth's leg as x,y pairs.
                        h.Berths.Add(new TraderBerth
                        {
                            Port = h.Port,
                            Number = int.Parse(f[2]),
                            Class = Rules.BerthClass(f[3]),
                            Centre = new Vector2(F(f[4]), F(f[5])),
                            Heading = F(f[6]),
                            Side = int.Parse(f[7]),
                            Length = F(f[8]),
                            Beam = F(f[9]),
                            WayOut = F(f[10]),
                            Leg = new LanePath(Points(f, 11))
                        });
                        break;
                    }
                    case "A":
                    {
                        var h = Harbour(int.Parse(f[1]));
                        h.Anchorage = new Vector2(F(f[2]), F(f[3]));
                        h.AnchorRadius = F(f[4]);
                        h.AnchorLeg = new LanePath(Points(f, 5));
                        break;
                    }
                    case "S":
                    {
                        var h = Harbour(int.Parse(f[1]));
                        var leg = new LanePath(Points(f, 3));
                        // "A" sets the anchorage's second leg; otherwise the first berth with that
                        // number gets it, and with no such berth the leg is dropped.
                        if (f[2] == "A") h.AnchorSecond = leg;
                        else
                        {
                            foreach (var berth in h.Berths)
                            {
                                if (berth.Number != int.Parse(f[2])) continue;

                                berth.Second = leg;
                                break;
                            }
                        }

                        break;
                    }
                    case "D":
                    {
                        foreach (var berth in Harbour(int.Parse(f[1])).Berths)
                        {
                            if (berth.Number != int.Parse(f[2])) continue;

                            berth.Direct = new LanePath(Points(f, 3));
                            break;
                        }

                        break;
                    }
                    case "RS":
                    case "RD":
                    case "R":
                    {
                        // room along a leg: R the leg in, RS the second, RD the direct one
                        var leg = LegOf(f[1], f[2], f[0] == "RS" ? 2 : f[0] == "RD" ? 3 : 1);
                        var beam = new float[f.Length - 4];
                        for (int i = 4; i < f.Length; i++) beam[i - 4] = F(f[i]);
                        if (leg != null) leg.SetRoom(F(f[3]), beam);
                        break;
                    }
                    case "W":
                    {
                        // The water across a way, down both sides
                        var leg = LegOf(f[1], f[2], int.Parse(f[3]));
                        // After the leg code and f[4], the fields pair up port and starboard
                        // values: with 11 fields, n = 3 and pairs are read from fields 5-6, 7-8
                        // and 9-10.
                        int n = (f.Length - 5) / 2;
                        var port = new float[n];
                        var star = new float[n];
                        for (int i = 0; i < n; ++i)
                        {
                            port[i] = F(f[5 + 2 * i]);
                            star[i] = F(f[6 + 2 * i]);
                        }

                        // A record naming a berth that does not exist is ignored here.
                        if (leg != null) leg.SetWidth(F(f[4]), port, star);
                        break;
                    }
                }
            }

            Loaded = true;
        }

        /// <summary>The leg a berth or anchorage line names - 1 its leg, 2 its second,
        /// 3 its direct approach.</summary>
        private static LanePath LegOf(string port, string place, int way)
        {
            // Looking up the port creates an empty harbour if none exists yet.
            var h = Harbour(int.Parse(port));
            if (place == "A")
            {
                // An anchorage has no direct leg, so way 3 falls back to its first leg.
                return way == 2 ? h.AnchorSecond : h.AnchorLeg;
            }

            var berth = h.Berths.FirstOrDefault(x => x.Number == int.Parse(place));
            if (berth == null) return null;

            return way == 3 ? berth.Direct : way == 2 ? berth.Second : berth.Leg;
        }

        private static Graph Region(string name)
        {
            Graph graph;
            if (!graphs.TryGetValue(name, out graph)) graphs[name] = graph = new Graph();
            return graph;
        }

        private static TraderHarbour Harbour(int port)
        {
            TraderHarbour h;
            // Creates the harbour on first mention, so records may arrive in any order; HarbourOf
            // below only looks one up and never creates it.
            if (!harbours.TryGetValue(port, out h)) harbours[port] = h = new TraderHarbour { Port = port };
            return h;
        }

        internal static TraderHarbour HarbourOf(int port)
        {
            TraderHarbour h;
            return harbours.TryGetValue(port, out h) ? h : null;
        }

        internal static float HalfWidth(Vector2 p)
        {
            // Lanes are taken as 20 to each side inside the lagoon outline and 60 outside it.
            return InLagoon(p) ? 20f : 60f;
        }

        /// <summary>
        /// Even-odd test: a ray from p towards +x toggles the result at each outline edge it
        /// crosses. j trails i, so the last vertex joins the first, and with no outline the result
        /// is false.
        /// </summary>
        internal static bool InLagoon(Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = lagoon.Length - 1; i < lagoon.Length; j = i++)
            {
                // The first condition keeps only edges that straddle p.y, which also keeps the
                // division below from dividing by zero.
                if ((lagoon[i].y > p.y) != (lagoon[j].y > p.y)
                    && p.x < (lagoon[j].x - lagoon[i].x) * (p.y - lagoon[i].y) / (lagoon[j].y - lagoon[i].y) + lagoon[i].x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// reversed tells the caller to walk each returned lane from its last point to its first.
        /// </summary>
        private static List<Vector2[]> InterBetween(string a, string b, out bool reversed)
        {
            reversed = false;
            List<Vector2[]> lanes;
            if (inter.TryGetValue(a + "|" + b, out lanes)) return lanes;

            if (inter.TryGetValue(b + "|" + a, out lanes))
            {
                reversed = true;
                return lanes;
            }

            return null;
        }

        /// <summary>How many routes lead between two harbours: 1 within a region, the crossings
        /// between their exits otherwise, 0 where none is known.</summary>
        internal static int Choices(int from, int to)
        {
            string a, b;
            // Both harbours need a group and a harbour record, or no route is known.
            if (!group.TryGetValue(from, out a) || !group.TryGetValue(to, out b)
                || !harbours.ContainsKey(from) || !harbours.ContainsKey(to)) return 0;

            // Within one region the graph gives a single shortest path, so there is only one
            // choice.
            if (regionOf[a] == regionOf[b]) return 1;

            string outA, outB;
            // A crossing needs an exit recorded in each direction: each group's exit towards the
            // other.
            if (!exit.TryGetValue(a + ">" + b, out outA) || !exit.TryGetValue(b + ">" + a, out outB)) return 0;

            bool reversed;
            var lanes = InterBetween(outA, outB, out reversed);
            return lanes != null ? lanes.Count : 0;
        }

        /// <summary>The lane from one harbour to another along the chosen crossing; null where
        /// there is none.</summary>
        internal static LanePath Trip(int from, int to, int lane)
        {
            int choices = Choices(from, to);
            if (choices == 0 || from == to) return null;

            // Wraps any lane number into range, negative ones included: with 3 choices, lane -1
            // becomes 2 and lane 7 becomes 1; within a region it is always 0.
            lane = (lane % choices + choices) % choices;
            // Packs the pair and lane into one key, e.g. 12 to 34 on lane 2 gives (12034)*16+2 =
            // 192546. Keys stay distinct only while to is below 1000 and lane below 16.
            long key = (from * 1000L + to) * 16L + lane;
            LanePath trip;
            if (trips.TryGetValue(key, out trip)) return trip;

            string groupFrom = group[from];
            string groupTo = group[to];
            string regionFrom = regionOf[groupFrom];
            string regionTo = regionOf[groupTo];

            List<Vector2> points;
            if (regionFrom == regionTo)
            {
                // Harbour nodes go by "p" plus the port number in the region graph.
                points = graphs[regionFrom].Path("p" + from, "p" + to);
            }
            else
            {
                string outFrom = exit[groupFrom + ">" + groupTo];
                string outTo = exit[groupTo + ">" + groupFrom];
                // Head runs from the harbour to its own exit, and tail from the far exit to the
                // destination.
                var head = graphs[regionFrom].Path("p" + from, outFrom);
                var tail = graphs[regionTo].Path(outTo, "p" + to);
                bool reversed;
                var crossings = InterBetween(outFrom, outTo, out reversed);
                // If either region path or the crossing list is missing, the trip is left null.
                if (head == null || tail == null || crossings == null)
                {
                    points = null;
                }
                else
                {
                    points = new List<Vector2>(head);
                    var crossing = crossings[lane];
                    if (reversed)
                    {
                        for (int i = crossing.Length - 1; i >= 0; --i) points.Add(crossing[i]);
                    }
                    else points.AddRange(crossing);

                    points.AddRange(tail);
                }
            }

            // A null result is cached as well, so a pair with no path is not searched again.
            trip = null;
            if (points != null)
            {
                // The route begins and ends at the two harbours' approach points.
                points.Insert(0, harbours[from].Approach);
                points.Add(harbours[to].Approach);
                trip = new LanePath(points);
            }

            trips[key] = trip;
            return trip;
        }

        /// <summary>
        /// Port number to group name; regionOf then maps group to region, and exit maps
        /// "groupA&gt;groupB" to A's exit node towards B.
        /// </summary>
        private static readonly Dictionary<int, string> group = new Dictionary<int, string>();
        private static readonly Dictionary<string, string> regionOf = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> exit = new Dictionary<string, string>();
        private static readonly Dictionary<string, Graph> graphs = new Dictionary<string, Graph>();
        /// <summary>
        /// Crossing lanes between two exits, keyed "exitA|exitB" in the order they were written.
        /// </summary>
        private static readonly Dictionary<string, List<Vector2[]>> inter = new Dictionary<string, List<Vector2[]>>();
        private static readonly Dictionary<int, TraderHarbour> harbours = new Dictionary<int, TraderHarbour>();
        /// <summary>
        /// Finished trips keyed by the packed from, to and lane value.
        /// </summary>
        private static readonly Dictionary<long, LanePath> trips = new Dictionary<long, LanePath>();
        private static Vector2[] lagoon = new Vector2[0];

        /// <summary>
        /// One region's lane graph: node index by id or alias, adjacency lists of (neighbour,
        /// signed edge number), and each edge's points and length at index number minus 1.
        /// </summary>
        private sealed class Graph
        {
            internal readonly Dictionary<string, int> Index = new Dictionary<string, int>();
            internal readonly List<string> Names = new List<string>();
            internal readonly List<List<KeyValuePair<int, int>>> Out = new List<List<KeyValuePair<int, int>>>();
            internal readonly List<Vector2[]> Edges = new List<Vector2[]>();
            internal readonly List<float> EdgeLength = new List<float>();

            /// <summary>
            /// Returns the index of node id, creating it on first sight.
            /// </summary>
            internal int Node(string id, string name)
            {
                int at;
                if (!Index.TryGetValue(id, out at))
                {
                    at = Names.Count;
                    Index[id] = at;
                    Names.Add(name);
                    Out.Add(new List<KeyValuePair<int, int>>());
                }

                if (name != "-") Index[name] = at;
                return at;
            }

            internal List<Vector2> Path(string from, string to)
            {
                int a, b;
                if (!Index.TryGetValue(from, out a) || !Index.TryGetValue(to, out b)) return null;

                // A trip from a node to itself needs no points, which is not the same as null (no
                // path).
                if (a == b) return new List<Vector2>();

                // Dijkstra, weighted by the length of each edge
                var distance = Enumerable.Repeat(double.PositiveInfinity, Names.Count).ToArray();
                var via = new int[Names.Count];
                var prior = new int[Names.Count];
                var done = new bool[Names.Count];

                distance[a] = 0;
                for (int round = 0; round < Names.Count; ++round)
                {
                    // choose the nearest node not yet settled (no heap)
                    int at = -1;
                    {
                        int j = 0;
                        for (; j < Names.Count; ++j)
                            if (!done[j])
                            {
                                if (at < 0 || distance[j] < distance[at])
                                    at = j;
                            }
                    }

                    // Once the nearest unsettled node is at infinity, nothing else can be reached.
                    if (at < 0 || double.IsInfinity(distance[at])) break;

                    done[at] = true;
                    // Stopping as soon as the target is settled is enough, since its distance can
                    // no longer shrink.
                    if (at == b) break;

                    foreach (var next in Out[at])
                    {
                        // Lengths are stored per edge regardless of direction, so either sign of
                        // the edge number finds the same entry.
                        double d = distance[at] + EdgeLength[Math.Abs(next.Value) - 1];
                        if (d >= distance[next.Key]) continue;

                        distance[next.Key] = d;
                        prior[next.Key] = at;
                        via[next.Key] = next.Value;
                    }
                }

                if (double.IsInfinity(distance[b])) return null;

                var edges = new List<int>();
                // Follows prior back from the target, collecting the signed edge used to reach
                // each node, then reverses them into travel order.
                for (int at = b; at != a; at = prior[at]) edges.Add(via[at]);
                edges.Reverse();

                var points = new List<Vector2>();
                foreach (int edge in edges)
                {
                    var e = Edges[Math.Abs(edge) - 1];
                    // A positive edge is walked as stored; a negative one is walked from its last
                    // point back to its first.
                    if (edge > 0) points.AddRange(e);
                    else
                    {
                        for (int i = e.Length - 1; i >= 0; --i) points.Add(e[i]);
                    }
                }

                return points;
            }
        }
    }
}
