using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The lane map: the lagoon boundary, one port-node graph per region, the connector lanes
    /// between regions, and each harbour's approach, berths and anchorage as recorded in the
    /// lane files. Routes between ports are searched on these graphs and cached.
    ///
    /// While a scrambled map is in use, the questions below are answered by it instead.
    /// </summary>
    internal static class LaneMap
    {
        /// <summary>
        /// Set only at the end of Parse, so a Parse that throws leaves this false and the next Load
        /// reads everything again.
        /// </summary>
        internal static bool Loaded { get; private set; }

        /// <summary>The group of each port.</summary>
        private static readonly Dictionary<int, string> group = new Dictionary<int, string>();
        /// <summary>
        /// Null for a port that no G line names.
        /// </summary>
        internal static string GroupOf(int port) => group.TryGetValue(port, out string g) ? g : null;
        /// <summary>The distinct groups, in ordinal order.</summary>
        internal static string[] Groups =>
            group.Values.Distinct().OrderBy(g => g, System.StringComparer.Ordinal).ToArray();

        /// <summary>The scrambled map in use, if any; every query below asks it first.</summary>
        private static ScrambledMap scrambled;
        internal static ScrambledMap Scrambled => scrambled;
        /// <summary>
        /// Passing null returns every query to the map read from the lane files.
        /// </summary>
        internal static void Use(ScrambledMap map) { scrambled = map; }

        /// <summary>All harbours: the scrambled map's while it is in use, else the file's.</summary>
        internal static IReadOnlyDictionary<int, TraderHarbour> VanillaHarbours => harbours;
        internal static IEnumerable<TraderHarbour> Harbours => scrambled != null ? scrambled.Harbours.Values : harbours.Values;

        /// <summary>The number of connector lanes between regions.</summary>
        internal static int InterLanes => inter.Values.Sum(l => l.Count);

        internal static void Load()
        {
            // A second call keeps the parsed data and does not read the files again.
            if (Loaded) return;
            Parse(Lines());
        }

        /// <summary>The file's lines: the shipped lane data followed by every content pack's.</summary>
        internal static List<string> Lines()
        {
            // The packs have to be loaded before their names can be listed.
            Content.Load();
            var lines = new List<string>();
            // The shipped file comes first, so a pack line read later overwrites a G, RG, X, L or
            // P value set earlier.
            foreach (string name in new[] { "lanes.txt" }.Concat(Content.Packs.Select(p => "packs." + p.Name + ".lanes.txt")))
            {
                System.IO.Stream s = typeof(LaneMap).Assembly.GetManifestResourceStream("EconomyOverhaul.Data." + name);
                // A pack that ships no lane file is skipped without error.
                if (s == null) continue;
                // Splitting on '\n' leaves '\r' at the end of CRLF lines, and Parse trims it off.
                using (var r = new System.IO.StreamReader(s)) lines.AddRange(r.ReadToEnd().Split('\n'));
            }
            return lines;
        }

        private static readonly Dictionary<string, LaneMap.Graph> graphs = new Dictionary<string, LaneMap.Graph>();
        private static readonly Dictionary<string, List<Vector2[]>> inter = new Dictionary<string, List<Vector2[]>>();
        private static readonly Dictionary<int, TraderHarbour> harbours = new Dictionary<int, TraderHarbour>();
        private static Vector2[] lagoon = new Vector2[0];
        private static readonly Dictionary<string, string> regionOf = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> exit = new Dictionary<string, string>();

        /// <summary>Trips already searched, keyed by departure, arrival and lane choice; null where
        /// no course was found.</summary>
        private static readonly Dictionary<long, LanePath> trips = new Dictionary<long, LanePath>();

        /// <summary>The graph of one region: nodes by id (and by name, where one is given), edges
        /// stored as polylines and walked in either direction. A query is Dijkstra over the edge
        /// lengths, with the edges' polylines chained end to end along the path found.
        /// </summary>
        private sealed class Graph
        {
            internal readonly Dictionary<string, int> Index = new Dictionary<string, int>();
            internal readonly List<string> Names = new List<string>();
            /// <summary>
            /// Each entry pairs a neighbour node with an edge reference: +k walks Edges[k-1]
            /// forward and -k walks it backwards. The references start at 1 so that 0 never has to
            /// carry a sign.
            /// </summary>
            internal readonly List<List<KeyValuePair<int, int>>> Out = new List<List<KeyValuePair<int, int>>>();
            internal readonly List<Vector2[]> Edges = new List<Vector2[]>();
            internal readonly List<float> EdgeLength = new List<float>();

            internal int Node(string id, string name)
            {
                if (!Index.TryGetValue(id, out int i))
                {
                    // An E line may name a node before its N line does. The node then keeps "-" in
                    // Names, and the later N line only adds its name to Index.
                    i = Names.Count;
                    Index[id] = i;
                    Names.Add(name);
                    Out.Add(new List<KeyValuePair<int, int>>());
                }
                // The id and the name map to the same index, so Path accepts either one.
                if (name != "-") Index[name] = i;
                return i;
            }

            internal List<Vector2> Path(string from, string to)
            {
                // Null if either end is unknown. Two ends that are the same node give an empty
                // list.
                if (!Index.TryGetValue(from, out int a) || !Index.TryGetValue(to, out int b)) return null;
                if (a == b) return new List<Vector2>();
                int n = Names.Count;
                var dist = Enumerable.Repeat(Double.PositiveInfinity, n).ToArray();
                var via = new int[n];
                var prev = new int[n];
                var done = new bool[n];
                dist[a] = 0.0;
                for (int pass = 0; pass < n; pass++)
                {
                    int u = -1;
                    // A linear scan with no heap makes the search O(n²) in the node count.
                    for (int i = 0; i < n; i++) if (!done[i] && (u < 0 || dist[i] < dist[u])) u = i;
                    if (u < 0 || Double.IsInfinity(dist[u])) break;
                    done[u] = true;
                    // The search stops as soon as the target is settled, so the other distances
                    // may not be final.
                    if (u == b) break;
                    foreach (KeyValuePair<int, int> v in Out[u])
                    {
                        double d = dist[u] + EdgeLength[Math.Abs(v.Value) - 1];
                        if (d < dist[v.Key]) { dist[v.Key] = d; prev[v.Key] = u; via[v.Key] = v.Value; }
                    }
                }
                if (Double.IsInfinity(dist[b])) return null;
                var edges = new List<int>();
                for (int i = b; i != a; i = prev[i]) edges.Add(via[i]);
                edges.Reverse();
                var points = new List<Vector2>();
                foreach (int e in edges)
                {
                    Vector2[] poly = Edges[Math.Abs(e) - 1];
                    // Polylines are added whole, so a point shared at a join appears twice.
                    if (e > 0) points.AddRange(poly);
                    else for (int i = poly.Length - 1; i >= 0; i--) points.Add(poly[i]);
                }
                return points;
            }
        }

        /// <summary>A lane file line's points, as N E pairs starting at column <paramref name="from"/>.</summary>
        private static Vector2[] Points(string[] f, int from)
        {
            var p = new List<Vector2>();
            // A trailing odd column is ignored. For example, columns 1 to 5 give two points.
            for (int i = from; i + 1 < f.Length; i += 2)
                p.Add(new Vector2(F(f[i]), F(f[i + 1])));
            return p.ToArray();
        }

        /// <summary>
        /// Invariant culture keeps "1.5" parsing the same in every locale. A malformed number
        /// throws out of Parse.
        /// </summary>
        private static float F(string s) { return Single.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }

        internal static void Parse(IEnumerable<string> lines)
        {
            // The trip cache is cleared with the graphs because a cached course would point into
            // data that is gone. lagoon is only replaced by an L line.
            group.Clear(); regionOf.Clear(); exit.Clear(); graphs.Clear(); inter.Clear(); harbours.Clear(); trips.Clear();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Fields must be separated by single spaces. A double space leaves an empty field
                // that fails to parse.
                string[] f = line.Split(' ');
                switch (f[0])
                {
                    case "L": lagoon = Points(f, 1); break;
                    case "G": group[Int32.Parse(f[1])] = f[2]; break;
                    case "RG": regionOf[f[1]] = f[2]; break;
                    case "X": exit[f[1] + ">" + f[2]] = f[3]; break;
                    case "N": Region(f[1]).Node(f[2], f[3]); break;
                    case "E":
                    {
                        Graph g = Region(f[1]);
                        int a = g.Node(f[2], "-"), b = g.Node(f[3], "-");
                        Vector2[] poly = Points(f, 4);
                        g.Edges.Add(poly);
                        g.EdgeLength.Add(new LanePath(poly).Length);
                        int e = g.Edges.Count;
                        g.Out[a].Add(new KeyValuePair<int, int>(b, e));
                        // The same edge is stored from b with a negative reference, so Path walks
                        // its polyline backwards.
                        g.Out[b].Add(new KeyValuePair<int, int>(a, -e));
                        break;
                    }
                    case "I":
                    {
                        // one exit, the other exit, the open-water polyline between them.
                        string key = f[1] + "|" + f[2];
                        if (!inter.TryGetValue(key, out List<Vector2[]> lanes)) inter[key] = lanes = new List<Vector2[]>();
                        lanes.Add(Points(f, 3));
                        break;
                    }
                    case "P":
                    {
                        // port, approach N E, then optionally the port point N E.
                        TraderHarbour p = Harbour(Int32.Parse(f[1]));
                        p.Approach = new Vector2(F(f[2]), F(f[3]));
                        if (f.Length >= 6) p.PortPoint = new Vector2(F(f[4]), F(f[5]));
                        break;
                    }
                    case "B":
                        // port, berth, class, centre N E, heading, side, length, beam, way-out, then
                        // the waypoints of its leg from col 11 (N E pairs).
                        Harbour(Int32.Parse(f[1])).Berths.Add(new TraderBerth
                        {
                            Port = Int32.Parse(f[1]), Number = Int32.Parse(f[2]), Class = Rules.BerthClass(f[3]),
                            Centre = new Vector2(F(f[4]), F(f[5])), Heading = F(f[6]), Side = Int32.Parse(f[7]),
                            Length = F(f[8]), Beam = F(f[9]), WayOut = F(f[10]), Leg = new LanePath(Points(f, 11)),
                        });
                        // A berth number that appears twice adds a second berth. The S, F, D, SL
                        // and LegOf lookups only ever find the first one.
                        break;
                    case "A":
                    {
                        // port, where the ship lies (N E), the clearing radius, then the
                        // anchorage's leg (N E pairs).
                        TraderHarbour p = Harbour(Int32.Parse(f[1]));
                        p.Anchorage = new Vector2(F(f[2]), F(f[3]));
                        p.AnchorRadius = F(f[4]);
                        p.AnchorLeg = new LanePath(Points(f, 5));
                        break;
                    }
                    // If the leg does not exist yet, LegOf returns null and the line is dropped.
                    // The leg's own line must come earlier in the files.
                    case "RS": case "RD": case "R":
                    {
                        // a leg's room: RS the second way, RD the direct way, R the leg itself;
                        // port, berth or A, a value, then the widths.
                        LanePath leg = LegOf(f[1], f[2], f[0] == "RS" ? 2 : f[0] == "RD" ? 3 : 1);
                        var hw = new float[f.Length - 4];
                        for (int i = 4; i < f.Length; i++) hw[i - 4] = F(f[i]);
                        leg?.SetRoom(F(f[3]), hw);
                        break;
                    }
                    case "S":
                    {
                        // a second way: port, berth number or A for the anchorage, then its
                        // points (N E pairs) from col 3.
                        TraderHarbour p = Harbour(Int32.Parse(f[1]));
                        var s = new LanePath(Points(f, 3));
                        if (f[2] == "A") p.AnchorSecond = s;
                        else { var b = p.Berths.FirstOrDefault(x => x.Number == Int32.Parse(f[2])); if (b != null) b.Second = s; }
                        break;
                    }
                    case "F":
                    {
                        // a berth kept for the fleet only: port, berth.
                        TraderBerth b = Harbour(Int32.Parse(f[1])).Berths.FirstOrDefault(x => x.Number == Int32.Parse(f[2]));
                        if (b != null) b.FleetOnly = true;
                        break;
                    }
                    case "D":
                    {
                        // a berth's direct way: port, berth, then its points (N E pairs).
                        TraderBerth b = Harbour(Int32.Parse(f[1])).Berths.FirstOrDefault(x => x.Number == Int32.Parse(f[2]));
                        if (b != null) b.Direct = new LanePath(Points(f, 3));
                        break;
                    }
                    case "SL":
                    {
                        // a berth's slide mark: port, berth, way (1-based), OR-merged.
                        TraderBerth b = Harbour(Int32.Parse(f[1])).Berths.FirstOrDefault(x => x.Number == Int32.Parse(f[2]));
                        // Way 1 sets bit 0, way 2 sets bit 1 and way 3 sets bit 2. For example,
                        // "SL 4 2 3" sets 4, the direct-way mark.
                        if (b != null) b.Slides |= 1 << (Int32.Parse(f[3]) - 1);
                        break;
                    }
                    case "W":
                    {
                        // a way's crosssection: port, berth or A, way 1|2|3, a value, then
                        // "half-width depth" pairs.
                        LanePath leg = LegOf(f[1], f[2], Int32.Parse(f[3]));
                        // For example, "W 4 2 1 0.5 3 1 6 2" has 9 fields, which gives n = 2. A
                        // trailing odd field is ignored.
                        int n = (f.Length - 5) / 2;
                        var hw = new float[n]; var dp = new float[n];
                        for (int j = 0; j < n; j++) { hw[j] = F(f[5 + 2 * j]); dp[j] = F(f[6 + 2 * j]); }
                        leg?.SetWidth(F(f[4]), hw, dp);
                        break;
                    }
                }
            }
            // This runs after every line has been read, because the Second, Direct and SL lines
            // for a berth may come after its B line.
            foreach (TraderHarbour h in harbours.Values)
                foreach (TraderBerth b in h.Berths)
                    SetStraights(b);
            Loaded = true;
        }

        /// <summary>Sets the straights on a berth's leg, second way and direct way, each with its
        /// slide mark. Done once, after the whole file has been read.</summary>
        internal static void SetStraights(TraderBerth b)
        {
            b.Leg?.SetStraight(b, false, (b.Slides & 1) != 0);
            b.Second?.SetStraight(b, false, (b.Slides & 2) != 0);
            b.Direct?.SetStraight(b, true, (b.Slides & 4) != 0);
        }

        /// <summary>A leg of a harbour: berth by number, or the anchorage — way 2 its second way, way 3 a berth's direct way.</summary>
        private static LanePath LegOf(string port, string place, int way)
        {
            TraderHarbour h = Harbour(Int32.Parse(port));
            // On the anchorage, every way other than 2 gives AnchorLeg, including way 3.
            if (place == "A") return way == 2 ? h.AnchorSecond : h.AnchorLeg;
            TraderBerth b = h.Berths.FirstOrDefault(x => x.Number == Int32.Parse(place));
            return b == null ? null : way == 3 ? b.Direct : way == 2 ? b.Second : b.Leg;
        }

        private static Graph Region(string name)
        {
            if (!graphs.TryGetValue(name, out Graph g)) graphs[name] = g = new Graph();
            return g;
        }

        private static TraderHarbour Harbour(int port)
        {
            if (!harbours.TryGetValue(port, out TraderHarbour h)) harbours[port] = h = new TraderHarbour { Port = port };
            return h;
        }

        /// <summary>A harbour by port id: the scrambled map's while it is in use, else the file's;
        /// null for a port the data lacks.</summary>
        internal static TraderHarbour HarbourOf(int port)
        {
            return scrambled != null ? scrambled.HarbourOf(port)
                : harbours.TryGetValue(port, out TraderHarbour h) ? h : null;
        }

        /// <summary>The half-width of the water at a point: 20 inside the lagoon and 60 outside,
        /// or the scrambled map's figure while it is in use.</summary>
        internal static float HalfWidth(Vector2 p)
        {
            return scrambled != null ? scrambled.HalfWidth(p) : InLagoon(p) ? 20f : 60f;
        }
        internal static bool InLagoon(Vector2 p)
        {
            bool inside = false;
            // This is an even-odd ray cast. The strict y comparison skips horizontal edges, which
            // also keeps the division away from zero. With no L line the lagoon is empty, so every
            // point is outside and gets 60.
            for (int i = 0, j = lagoon.Length - 1; i < lagoon.Length; j = i++)
                if (lagoon[i].y > p.y != lagoon[j].y > p.y && p.x < (lagoon[j].x - lagoon[i].x) * (p.y - lagoon[i].y) / (lagoon[j].y - lagoon[i].y) + lagoon[i].x)
                    inside = !inside;
            return inside;
        }

        /// <summary>Connector polylines between two exits, looked up in either direction;
        /// <paramref name="reversed"/> is set when they were stored the other way round.
        /// Null if neither direction was built.</summary>
        private static List<Vector2[]> InterBetween(string a, string b, out bool reversed)
        {
            reversed = false;
            var v = inter.TryGetValue(a + "|" + b, out List<Vector2[]> lanes) ? lanes
                  : inter.TryGetValue(b + "|" + a, out lanes) ? lanes : null;
            // reversed is true only when a|b is missing and b|a is found. If both are stored, a|b
            // wins.
            if (v != null && !inter.ContainsKey(a + "|" + b)) reversed = true;
            return v;
        }

        /// <summary>The number of distinct open-water lanes between two ports: 0 where no way
        /// exists, 1 within one region.</summary>
        internal static int Choices(int from, int to)
        {
            if (scrambled != null) return scrambled.Choices(from, to);
            if (!(group.TryGetValue(from, out string a) && group.TryGetValue(to, out string b)
                  && harbours.ContainsKey(from) && harbours.ContainsKey(to))) return 0;
            // Every group named by a G line needs an RG line, or this lookup throws. Being in the
            // same region counts as one lane even when no path exists, in which case Trip returns
            // null.
            if (regionOf[a] == regionOf[b]) return 1;                   // same region
            if (!(exit.TryGetValue(a + ">" + b, out string e1) && exit.TryGetValue(b + ">" + a, out string e2))) return 0;
            return InterBetween(e1, e2, out _)?.Count ?? 0;
        }

        /// <summary>A trip's course between two ports along lane choice <paramref name="lane"/> (wrapped
        /// modulo <see cref="Choices"/>): the two graphs searched and the connector chained between
        /// them, both harbours' approaches at the ends. A connector stored the other way is walked
        /// backwards. Cached; null where no course exists.</summary>
        internal static LanePath Trip(int from, int to, int lane)
        {
            // The scrambled map is not given the lane.
            if (scrambled != null) return scrambled.Trip(from, to);
            int n = Choices(from, to);
            if (n == 0 || from == to) return null;
            // This maps any lane, including negative ones, into 0..n-1. For example, lane -1 with
            // n = 3 gives 2.
            lane = ((lane % n) + n) % n;
            // For example, from 7, to 12 and lane 2 give (7012)·16+2 = 112194. Keys stay distinct
            // only while to is below 1000 and the lane is below 16.
            long key = (from * 1000L + to) * 16 + lane;
            if (trips.TryGetValue(key, out LanePath hit)) return hit;
            string sf = group[from], st = group[to], rf = regionOf[sf], rt = regionOf[st];
            List<Vector2> points;
            if (rf == rt)
            {
                // Ports are looked up as graph nodes named "p" followed by the port id.
                points = graphs[rf].Path("p" + from, "p" + to);
            }
            else
            {
                // Each side goes from the port to its own group's exit. Connectors are keyed by
                // these exit ids.
                string b1 = exit[sf + ">" + st], b2 = exit[st + ">" + sf];
                List<Vector2> near = graphs[rf].Path("p" + from, b1), far = graphs[rt].Path(b2, "p" + to);
                List<Vector2[]> lanes = InterBetween(b1, b2, out bool flip);
                points = near == null || far == null || lanes == null ? null
                    : new List<Vector2>(near);
                if (points != null)
                {
                    Vector2[] w = lanes[lane];
                    if (flip) for (int i = w.Length - 1; i >= 0; i--) points.Add(w[i]);
                    else points.AddRange(w);
                    points.AddRange(far);
                }
            }
            LanePath result = null;
            if (points != null)
            {
                points.Insert(0, harbours[from].Approach);
                points.Add(harbours[to].Approach);
                result = new LanePath(points);
            }
            // A null result is cached as well, so a course that cannot be found is not searched
            // again until the next Parse.
            trips[key] = result;
            return result;
        }
    }
}
