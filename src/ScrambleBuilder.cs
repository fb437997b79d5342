using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Builds the scrambled sea lanes from one seed. Each port's harbour moves with its island: its
    /// berths keep vanilla's sizes, classes, sides and headings, and a berth or anchorage that ends up
    /// within 20 m of another island's land is closed. The lanes between the ports of a group, between
    /// groups and from each port to the other groups' exits are then searched round the land.
    /// </summary>
    internal sealed class ScrambleBuilder
    {
        /// <summary>Clear water a sea port's arrival point needs from all land, 120 m.</summary>
        internal const double ClearSea = 120;
        /// <summary>Clear water a lagoon port's arrival point needs from all land.</summary>
        internal const double ClearLagoon = 40;
        /// <summary>Gap we keep from another island's land, and the distance below which a berth is closed.</summary>
        internal const double Close = 20;
        /// <summary>Distance a harbour way keeps from its own island's land.</summary>
        internal const double OwnPass = 12;
        /// <summary>Distance from any land within which a harbour way counts as running close to it.</summary>
        internal const double NearLand = 40;
        /// <summary>How far along a leg one test moves.</summary>
        internal const double Walk = 5;

        private readonly ScrambledInput input;
        private readonly IReadOnlyDictionary<int, TraderHarbour> vanilla;
        private readonly Func<bool> cancelled;
        private RouteGrid grid;
        private readonly List<Placed> lands = new List<Placed>();
        private readonly ScrambledMap map = new ScrambledMap();

        private ScrambleBuilder(ScrambledInput input, IReadOnlyDictionary<int, TraderHarbour> vanilla,
            Func<bool> cancelled)
        {
            this.input = input;
            this.vanilla = vanilla;
            this.cancelled = cancelled;
        }

        /// <summary>Stops cooperatively when the caller cancels; the grid and the route searches call it
        /// from their own loops.</summary>
        private void Check()
        {
            // Thrown out through Build, which does not catch it, so a cancelled build yields no
            // map.
            if (cancelled != null && cancelled()) throw new OperationCanceledException();
        }

        internal static ScrambledMap Build(ScrambledInput input, IReadOnlyDictionary<int, TraderHarbour> vanilla,
            Func<bool> cancelled)
        {
            var b = new ScrambleBuilder(input, vanilla, cancelled);
            var all = Stopwatch.StartNew();
            // Place fills the lands and lagoon port points that both the harbours and the grid
            // read. MakeLanes needs the harbours and the grid both.
            b.Place();
            var s = Stopwatch.StartNew();
            b.MakeHarbours();
            b.map.HarbourMs = s.Elapsed.TotalMilliseconds;
            s = Stopwatch.StartNew();
            b.grid = new RouteGrid(b.lands, b.map.LagoonPorts, b.Check);
            b.map.Blocked = b.grid.Blocked.Count;
            b.map.GridMs = s.Elapsed.TotalMilliseconds;
            s = Stopwatch.StartNew();
            b.MakeLanes();
            b.map.SearchMs = s.Elapsed.TotalMilliseconds;
            b.map.Ms = all.Elapsed.TotalMilliseconds;
            b.map.Key = input.Key;
            b.map.Log.AddRange(input.Notes);
            b.map.Log.Add("Scrambled lanes: made in " + b.map.Ms.ToString("F0") + " ms (harbours " + b.map.HarbourMs.ToString("F0")
                + ", land kept clear " + b.map.GridMs.ToString("F0") + " (" + b.map.Blocked + " cells of 50 m), routes " + b.map.SearchMs.ToString("F0")
                + "); ports drawn " + b.map.Harbours.Count + ", shut in " + b.map.Shut.Count
                + "; berths closed " + b.map.BerthsClosed + ", anchorages closed " + b.map.AnchoragesClosed + ", direct ways dropped " + b.map.DirectDropped
                + ", harbour ways " + b.map.HarbourWays
                + "; searches " + b.map.Searches + " (straight " + b.map.Straight + ", round land " + b.map.Detoured + ", no way " + b.map.NoWay
                + "), the longest " + (b.map.LongestWay / 1000f).ToString("F0") + " km.");
            return b.map;
        }

        private void Place()
        {
            var lagoon = ScrambleGroups.LagoonIslands();
            foreach (var kv in input.Offsets)
            {
                if (!IslandCharts.Islands.TryGetValue(kv.Key, out var c)) continue;
                map.Offsets[kv.Key] = kv.Value;
                lands.Add(new Placed { Chart = c, Ox = kv.Value.x, Oz = kv.Value.y, Island = kv.Key, Lagoon = lagoon.Contains(kv.Key),
                    X0 = c.MinX + kv.Value.x, Z0 = c.MinZ + kv.Value.y, X1 = c.MaxX + kv.Value.x, Z1 = c.MaxZ + kv.Value.y });
            }
            foreach (var c in IslandCharts.Fixed)
                lands.Add(new Placed { Chart = c, Island = -1, Lagoon = true, X0 = c.MinX, Z0 = c.MinZ, X1 = c.MaxX, Z1 = c.MaxZ });
            int n = 0;
            foreach (var circle in input.Circles)
                lands.Add(new Placed { Cx = circle.x, Cz = circle.y, R = circle.z, Island = -1000 - n++,
                    X0 = circle.x - circle.z, Z0 = circle.y - circle.z, X1 = circle.x + circle.z, Z1 = circle.y + circle.z });
            // Where each lagoon port's port point lies in this build; the grid keeps the land near them more open.
            foreach (int port in input.Lagoon)
                if (vanilla.TryGetValue(port, out var h) && IslandCharts.PortIsland.TryGetValue(port, out var island)
                    && input.Offsets.TryGetValue(island, out var o))
                    map.LagoonPorts.Add(h.PortPoint + o);
        }

        private static bool Near(List<Placed> set, double x, double z, double d, int skip)
        {
            foreach (var p in set) if (p.Island != skip && p.Near(x, z, d)) return true;
            return false;
        }

        private static bool NearOwn(List<Placed> set, double x, double z, double d, int own)
        {
            foreach (var p in set) if (p.Island == own && p.Near(x, z, d)) return true;
            return false;
        }

        private void MakeHarbours()
        {
            var moves = new List<float>();
            // Each harbour is built on its own; one with nothing usable left is not drawn.
            foreach (var v in vanilla.Values.OrderBy(h => h.Port))
            {
                Check();
                if (!IslandCharts.PortIsland.TryGetValue(v.Port, out var island)
                    || !input.Offsets.TryGetValue(island, out var o)) continue;
                int group = ScrambleGroups.Of(v.Port);
                // A port with no group is never drawn.
                if (group < 0) continue;
                var h = MakeHarbour(v, island, o, moves);
                if (h == null) continue;
                map.Harbours[v.Port] = h;
                map.GroupOf[v.Port] = group;
            }
            if (moves.Count > 0)
            {
                moves.Sort();
                // For an even count, moves[Count / 2] is the upper middle: of four moves it takes
                // the third smallest.
                map.Log.Add("Scrambled lanes: arrival points made again " + moves.Count + ", from the vanilla one moved with its island: median "
                    + moves[moves.Count / 2].ToString("F0") + " m, at most " + moves[moves.Count - 1].ToString("F0") + " m.");
            }
        }

        private static IEnumerable<Vector2> PointsOf(TraderHarbour v)
        {
            yield return v.Approach;
            yield return v.PortPoint;
            yield return v.Anchorage;
            foreach (var b in v.Berths)
            {
                yield return b.Centre;
                foreach (var p in b.Leg.Points) yield return p;
                if (b.Second != null) foreach (var p in b.Second.Points) yield return p;
                if (b.Direct != null) foreach (var p in b.Direct.Points) yield return p;
            }
            if (v.AnchorLeg != null) foreach (var p in v.AnchorLeg.Points) yield return p;
            if (v.AnchorSecond != null) foreach (var p in v.AnchorSecond.Points) yield return p;
        }

        /// <summary>
        /// One harbour moved with its island. Its arrival point is where the lead berth's leg (or the
        /// anchorage's) comes clear of land, or the end of a harbour way when it never does. A berth
        /// or the anchorage that cannot be joined to the arrival point, or that comes within 20 m of
        /// another island's land, is closed. Returns null when nothing of the port is usable there.
        /// </summary>
        private TraderHarbour MakeHarbour(TraderHarbour v, int island, Vector2 o, List<float> moves)
        {
            var hb = new Harbour { Port = v.Port, Island = island, O = o,
                Clear = Array.IndexOf(input.Lagoon, v.Port) >= 0 ? ClearLagoon : ClearSea };
            double x0 = double.MaxValue, z0 = double.MaxValue, x1 = double.MinValue, z1 = double.MinValue;
            foreach (var p in PointsOf(v))
            {
                x0 = Math.Min(x0, p.x + o.x); z0 = Math.Min(z0, p.y + o.y);
                x1 = Math.Max(x1, p.x + o.x); z1 = Math.Max(z1, p.y + o.y);
            }
            // Only land whose box lies within 2 km of any of the harbour's points is kept.
            hb.Lands = lands.Where(l => l.X1 >= x0 - 2000 && l.X0 <= x1 + 2000 && l.Z1 >= z0 - 2000 && l.Z0 <= z1 + 2000).ToList();

            var h = new TraderHarbour
            {
                Port = v.Port,
                PortPoint = v.PortPoint + o,
                Anchorage = v.Anchorage + o,
                AnchorRadius = v.AnchorRadius,
            };
            var berths = v.Berths.OrderBy(b => b.Number).ToList();
            // The lead leg is the lowest-numbered berth's. Failing that it is the anchorage leg
            // reversed, because Cut walks a leg from its start and a harbour way starts from its
            // end. With neither, the port is not drawn.
            var lead = berths.Count > 0 ? berths[0].Leg.Moved(o) : v.AnchorLeg?.Moved(o).Reversed();
            if (lead == null) return null;
            // The arrival point is where the lead leg first comes clear of all land by the harbour's
            // clear distance.
            float cut = Cut(hb, lead);
            List<Vector2> way = null;
            Vector2 arrival;
            if (cut >= 0) arrival = lead.At(cut);
            else
            {
                // The lead leg never comes clear: a harbour way from its end out to clear water gives
                // the arrival point.
                way = HarbourWay(hb, lead.End, null);
                if (way == null)
                {
                    map.Log.Add("Scrambled lanes: port " + v.Port + ": no clear water reached from its harbour: not drawn.");
                    return null;
                }
                arrival = way[way.Count - 1];
                map.HarbourWays++;
            }
            h.Approach = arrival;
            // Logged later as the median and largest move. A move of 0 means the arrival point is
            // vanilla's approach shifted with its island.
            moves.Add(Vector2.Distance(arrival, v.Approach + o));

            var closed = new List<int>();
            foreach (var b in berths)
            {
                Check();
                var leg = b.Leg.Moved(o);
                var kept = Kept(hb, leg, out float legCut);
                LanePath second = null, legSecond = null;
                if (b.Second != null)
                {
                    var s = b.Second.Moved(o);
                    legSecond = Kept(hb, s, out float s2);
                    second = Join(hb, s, s2, arrival);
                }
                // A berth is closed when its leg cannot be joined to the arrival point, or when its
                // outline, its kept leg or its kept second leg comes within 20 m of another island's land.
                LanePath first = legCut >= 0 || b != berths[0] || way == null
                    ? Join(hb, leg, legCut, arrival)
                    : leg.Part(0, leg.Length, way);
                // Only other islands' land closes a berth here. The own island is skipped, so a
                // berth against its own shore stays open.
                if (first == null || OthersNear(hb, Outline(b.Centre + o, b.Heading, b.Length, b.Beam))
                    || OthersNear(hb, Samples(kept)) || legSecond != null && OthersNear(hb, Samples(legSecond)))
                {
                    closed.Add(b.Number);
                    map.BerthsClosed++;
                    continue;
                }
                var moved = new TraderBerth
                {
                    Port = b.Port, Number = b.Number, Class = b.Class, Side = b.Side,
                    Centre = b.Centre + o, Heading = b.Heading, Length = b.Length, Beam = b.Beam,
                    WayOut = b.WayOut, Leg = first, Second = second, FleetOnly = b.FleetOnly, Slides = b.Slides,
                };
                if (b.Direct != null)
                {
                    // The direct line is dropped if it comes near another island's land (the berth
                    // keeps its legs).
                    var direct = b.Direct.Moved(o);
                    if (OthersNear(hb, Samples(direct))) map.DirectDropped++;
                    else moved.Direct = direct;
                }
                VisibleTraderEntry.LaneMap.SetStraights(moved);
                h.Berths.Add(moved);
            }

            // The anchorage is closed by the same rule, with its ring as well. Kept whole, or dropped whole.
            bool anchored = false;
            if (v.AnchorLeg != null)
            {
                var al = v.AnchorLeg.Moved(o).Reversed();
                var kept = Kept(hb, al, out float alCut);
                var alJoin = Join(hb, al, alCut, arrival);
                LanePath alSecond = null, legAlSecond = null;
                if (v.AnchorSecond != null)
                {
                    var s = v.AnchorSecond.Moved(o).Reversed();
                    legAlSecond = Kept(hb, s, out float s2);
                    alSecond = Join(hb, s, s2, arrival);
                }
                // The anchorage also closes when another island's land lies within its radius plus
                // 20 m of the anchorage point.
                if (alJoin == null || OthersNear(hb, h.Anchorage, v.AnchorRadius + Close)
                    || OthersNear(hb, Samples(kept)) || legAlSecond != null && OthersNear(hb, Samples(legAlSecond)))
                {
                    map.AnchoragesClosed++;
                }
                else
                {
                    // Reversed back, so the stored legs keep vanilla's direction.
                    h.AnchorLeg = alJoin.Reversed();
                    h.AnchorSecond = alSecond?.Reversed();
                    anchored = true;
                }
            }

            if (closed.Count > 0 || (!anchored && v.AnchorLeg != null))
                map.Log.Add("Scrambled lanes: port " + v.Port + ": another island's land within 20 m: "
                    + (closed.Count > 0 ? "berths " + string.Join(", ", closed.Select(n => n.ToString()).ToArray()) + " closed" : "no berth closed")
                    + (!anchored && v.AnchorLeg != null ? ", the anchorage closed" : "") + ".");

            // A harbour with nothing left of it is not drawn.
            if (h.Berths.Count == 0 && !anchored)
            {
                map.Log.Add("Scrambled lanes: port " + v.Port + ": no berth or anchorage left: not drawn.");
                return null;
            }
            return h;
        }

        /// <summary>
        /// The first distance along a leg, in steps of five metres and its end, at which it is clear
        /// of all land by the harbour's clear distance; -1 when it never is.
        /// </summary>
        private float Cut(Harbour hb, LanePath leg)
        {
            // Tests at 0, 5, 10 m and so on, and once exactly at the leg's end, because each step
            // is clamped to the length. A zero-length leg tests only its start.
            for (float s = 0; ; s = Math.Min(leg.Length, s + (float)Walk))
            {
                var p = leg.At(s);
                if (!Near(hb.Lands, p.x, p.y, hb.Clear, int.MinValue)) return s;
                // Returns -1 only after the end itself has been tested and found near land.
                if (s >= leg.Length) return -1;
            }
        }

        /// <summary>A leg up to its cut; the whole leg when it never comes clear.</summary>
        private LanePath Kept(Harbour hb, LanePath leg, out float cut)
        {
            cut = Cut(hb, leg);
            return cut < 0 ? leg : leg.Part(0, cut, null);
        }

        /// <summary>A leg up to its cut and on to the arrival point, straight when that is clear and by
        /// a harbour way otherwise; null when there is no such way.</summary>
        private LanePath Join(Harbour hb, LanePath leg, float cut, Vector2 arrival)
        {
            float end = cut >= 0 ? cut : leg.Length;
            var p = leg.At(end);
            // When the cut point lies within 1 m of the arrival point, as the lead leg's does, the
            // leg ends there with no clear test or search.
            if ((p - arrival).sqrMagnitude < 1) return leg.Part(0, end, new[] { arrival });
            List<Vector2> way;
            if (Clear(hb, p, arrival)) way = new List<Vector2> { arrival };
            else
            {
                way = HarbourWay(hb, p, arrival);
                if (way == null) return null;
                map.HarbourWays++;
            }
            return leg.Part(0, end, way);
        }

        /// <summary>Clear at the harbour's own rule, tested every five metres along the stretch, both ends included.</summary>
        private bool Clear(Harbour hb, Vector2 a, Vector2 b)
        {
            float d = Vector2.Distance(a, b);
            // A 12 m stretch gives 3 steps, tested at 0, 4, 8 and 12 m.
            int steps = Mathf.Max(1, Mathf.CeilToInt(d / (float)Walk));
            for (int i = 0; i <= steps; i++)
            {
                var p = Vector2.Lerp(a, b, (float)i / steps);
                if (Near(hb.Lands, p.x, p.y, hb.Clear, int.MinValue)) return false;
            }
            return true;
        }

        private bool OthersNear(Harbour hb, IEnumerable<Vector2> pts)
        {
            foreach (var p in pts) if (Near(hb.Lands, p.x, p.y, Close, hb.Island)) return true;
            return false;
        }

        private bool OthersNear(Harbour hb, Vector2 p, double d)
        {
            return Near(hb.Lands, p.x, p.y, d, hb.Island);
        }

        /// <summary>A leg's points, one every two and a half metres and its end; enough to see whether it runs close to land.</summary>
        private static IEnumerable<Vector2> Samples(LanePath leg)
        {
            // A zero-length leg yields only its end.
            for (float s = 0; s < leg.Length; s += 2.5f) yield return leg.At(s);
            yield return leg.End;
        }

        /// <summary>
        /// Points along a berth's rectangle (its own heading), every two metres or so, to tell whether
        /// it stands on another island's land.
        /// </summary>
        private static IEnumerable<Vector2> Outline(Vector2 c, float heading, float length, float beam)
        {
            // Heading in degrees: at 0 the forward vector is (0, 1) and the beam vector (1, 0); at
            // 90 they are (1, 0) and (0, -1).
            float r = heading * Mathf.Deg2Rad;
            var f = new Vector2(Mathf.Sin(r), Mathf.Cos(r));
            var sp = new Vector2(Mathf.Cos(r), -Mathf.Sin(r));
            var corners = new[] { c + f * length / 2 + sp * beam / 2,
                c + f * length / 2 - sp * beam / 2,
                c - f * length / 2 - sp * beam / 2,
                c - f * length / 2 + sp * beam / 2 };
            for (int i = 0; i < 4; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % 4];
                int n = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 2f));
                // Each side yields its first corner but not its last, which starts the next side.
                // A 30 m side gives 15 points 2 m apart.
                for (int j = 0; j < n; j++) yield return Vector2.Lerp(a, b, (float)j / n);
            }
        }

        /// <summary>
        /// A way from a point not yet clear of the harbour's land to the given point or, when none is
        /// given, to the first cell clear of all land by the harbour's clear distance. It is searched
        /// in a box 400 m beyond its ends first and 1500 m when that fails; null if there is none.
        /// </summary>
        private List<Vector2> HarbourWay(Harbour hb, Vector2 from, Vector2? to)
        {
            foreach (double margin in new[] { 400.0, 1500.0 })
            {
                var way = HarbourSearch(hb, from, to, margin);
                if (way != null) return way;
            }
            return null;
        }

        private List<Vector2> HarbourSearch(Harbour hb, Vector2 from, Vector2? to, double margin)
        {
            const double Cell = 10;
            var end = to ?? from;
            // The grid has 10 m cells, with its corner snapped to a multiple of 10 below the box.
            // A start at x 1234, with no end and margin 400, gives ox 830 and 82 columns.
            double ox = Math.Floor((Math.Min(from.x, end.x) - margin) / Cell) * Cell;
            double oz = Math.Floor((Math.Min(from.y, end.y) - margin) / Cell) * Cell;
            int w = (int)Math.Ceiling((Math.Max(from.x, end.x) + margin - ox) / Cell) + 1;
            int h = (int)Math.Ceiling((Math.Max(from.y, end.y) + margin - oz) / Cell) + 1;
            var state = new sbyte[w * h];  // 0 not worked out, 1 free, 2 free but within 40 m of land, -1 blocked
            // A cell index is row times w plus column; the centre lies half a cell in from the
            // cell's corner.
            Vector2 Centre(int c) { return new Vector2((float)(ox + ((c % w) + 0.5) * Cell), (float)(oz + ((c / w) + 0.5) * Cell)); }
            int target = to == null ? -1 : Index(end);
            int gx = target < 0 ? 0 : target % w;
            int gz = target < 0 ? 0 : target / w;

            // The ground within 30 m of the start and the end is exempt from the 12/20 m rule.
            bool EndZone(Vector2 p)
            {
                // 900 is 30 m squared.
                return (p - from).sqrMagnitude < 900 || to != null && (p - to.Value).sqrMagnitude < 900;
            }
            sbyte State(int c)
            {
                if (state[c] != 0) return state[c];
                var p = Centre(c);
                // A cell is free within 30 m of the start or end. Elsewhere it must be at least 12
                // m from its own island's land and 20 m from any other land. A free cell within 40
                // m of any land is marked 2.
                bool isFree = EndZone(p) || !NearOwn(hb.Lands, p.x, p.y, OwnPass, hb.Island)
                    && !Near(hb.Lands, p.x, p.y, Close, hb.Island);
                return state[c] = !isFree ? (sbyte)-1
                    : Near(hb.Lands, p.x, p.y, NearLand, int.MinValue) ? (sbyte)2 : (sbyte)1;
            }
            // Diagonals at 1.4x a square's, for a heuristic that stays optimistic.
            float H(int c)
            {
                // With no target the heuristic is zero. The search then widens by cost and stops
                // at the cheapest cell clear of all land by the harbour's clear distance.
                if (target < 0) return 0;
                int a = Math.Abs(c % w - gx), b = Math.Abs(c / w - gz);
                return Math.Max(a, b) + 0.41421f * Math.Min(a, b);
            }
            bool LineOk(Vector2 a, Vector2 b)
            {
                float d = Vector2.Distance(a, b);
                int steps = Mathf.Max(1, Mathf.CeilToInt(d / 2.5f));
                // Only the inner points are tested, every 2.5 m. The ends are cells already on the
                // way, or the exact start and end.
                for (int i = 1; i < steps; i++)
                {
                    var p = Vector2.Lerp(a, b, (float)i / steps);
                    if (!EndZone(p) && (NearOwn(hb.Lands, p.x, p.y, OwnPass, hb.Island)
                        || Near(hb.Lands, p.x, p.y, Close, hb.Island))) return false;
                }
                return true;
            }
            // Points outside the box are clamped to its edge cells.
            int Index(Vector2 p) { return Mathf.Clamp((int)((p.y - oz) / Cell), 0, h - 1) * w + Mathf.Clamp((int)((p.x - ox) / Cell), 0, w - 1); }

            // A* on a 10 m grid; a step within 40 m of land costs three times as much.
            var gScore = new float[w * h];
            for (int i = 0; i < gScore.Length; i++) gScore[i] = float.MaxValue;
            int start = Index(from);
            var parent = new int[w * h];
            var done = new bool[w * h];
            var open = new MinHeap();
            gScore[start] = 0;
            parent[start] = -1;
            open.Push(start, H(start));
            int found = -1;
            int[] dx = { 1, -1, 0, 0, 1, 1, -1, -1 }, dz = { 0, 0, 1, -1, 1, -1, 1, -1 };
            float[] cost = { 1, 1, 1, 1, 1.41421f, 1.41421f, 1.41421f, 1.41421f };
            int work = 0;
            while (open.Count > 0)
            {
                int c = open.Pop();
                if (done[c]) continue;  // already settled through a cheaper copy
                done[c] = true;
                // Cancellation is checked every 2048 settled cells.
                if ((++work & 2047) == 0) Check();
                // The goal is tested when a cell is settled, not when it is first reached, so the
                // way found is the cheapest one.
                if (c == target || target < 0 && !Near(hb.Lands, Centre(c).x, Centre(c).y, hb.Clear, int.MinValue)) { found = c; break; }
                int cx = c % w, cz = c / w;
                for (int i = 0; i < 8; i++)
                {
                    int nx = cx + dx[i], nz = cz + dz[i];
                    if (nx < 0 || nz < 0 || nx >= w || nz >= h) continue;
                    int n = nz * w + nx;
                    if (done[n]) continue;
                    // A diagonal needs both squares beside it free.
                    sbyte sn = State(n);
                    if (sn < 0) continue;
                    if (i >= 4 && (State(cz * w + nx) < 0 || State(nz * w + cx) < 0)) continue;
                    // Stepping into a cell within 40 m of land costs three times as much, so ways
                    // keep off land where they can.
                    float d = gScore[c] + cost[i] * (sn == 2 ? 3f : 1f);
                    if (d >= gScore[n]) continue;
                    gScore[n] = d;
                    parent[n] = c;
                    open.Push(n, d + H(n));
                }
            }
            if (found < 0) return null;
            // The start cell is already the goal, so the way is the end point alone.
            if (parent[found] < 0) return new List<Vector2> { to ?? Centre(found) };

            // The raw way, then pulled tight wherever a straight run keeps the harbour's rule.
            var cells = new List<Vector2>();
            for (int c = found; c >= 0; c = parent[c]) cells.Add(Centre(c));
            cells.Reverse();
            // The first and last cell middles are replaced by the exact start and end points.
            cells[0] = from;
            if (to != null) cells[cells.Count - 1] = to.Value;
            var path = new List<Vector2>();
            // From each kept point the way jumps to the farthest later point that a straight run
            // reaches. The start point is left out of the returned way; callers add the way after
            // the leg's end.
            for (int i = 0; i < cells.Count - 1;)
            {
                int j = i + 1;
                while (j + 1 < cells.Count && LineOk(cells[i], cells[j + 1])) j++;
                path.Add(cells[j]);
                i = j;
            }
            return path;
        }

        private void MakeLanes()
        {
            var ports = map.Harbours.Keys.OrderBy(p => p).ToList();
            // A port whose arrival point reaches no open sea is shut in and gets no lanes.
            foreach (int port in ports)
            {
                Check();
                // Tested as an end, so land within 200 m of the arrival point does not shut it in.
                if (!grid.Open(map.Harbours[port].Approach)) map.Shut.Add(port);
            }
            foreach (int port in map.Shut)
                map.Log.Add("Scrambled lanes: port " + port + " is shut in by land (no open sea from its arrival point at ("
                    + map.Harbours[port].Approach.x.ToString("F0") + ", " + map.Harbours[port].Approach.y.ToString("F0") + ")): not drawn.");

            // Shut ports stay in their groups here, so group centres and reaches still count them.
            // They leave map.Harbours only at the end, because these lookups still read them.
            var byGroup = ports.GroupBy(p => map.GroupOf[p]).ToDictionary(g => g.Key, g => g.ToList());
            var centre = new Dictionary<int, Vector2>();
            var reach = new Dictionary<int, float>();
            foreach (var kv in byGroup)
            {
                var c = kv.Value.Aggregate(Vector2.zero, (s, p) => s + map.Harbours[p].Approach) / kv.Value.Count;
                centre[kv.Key] = c;
                // Reach is the farthest arrival point from the group centre plus 1.5 km: ports up
                // to 800 m off give 2300 m.
                reach[kv.Key] = kv.Value.Max(p => Vector2.Distance(map.Harbours[p].Approach, c)) + 1500;
            }
            // The lanes within each group, then one between each two groups from exits 1.5 km beyond
            // their farthest ports on the line between their centres, then from each port to the exits
            // toward the other groups.
            var openPorts = ports.Where(p => !map.Shut.Contains(p)).ToList();
            var groups = byGroup.Keys.OrderBy(k => k).ToList();
            for (int i = 0; i < openPorts.Count; i++)
                for (int j = i + 1; j < openPorts.Count; j++)
                    if (map.GroupOf[openPorts[i]] == map.GroupOf[openPorts[j]])
                        map.InGroup[openPorts[i] * 1000L + openPorts[j]] = Search(map.Harbours[openPorts[i]].Approach,
                            map.Harbours[openPorts[j]].Approach, openPorts[i] + "-" + openPorts[j]);
            for (int i = 0; i < groups.Count; i++)
                for (int j = i + 1; j < groups.Count; j++)
                {
                    int a = groups[i], b = groups[j];
                    var dir = (centre[b] - centre[a]).normalized;
                    // Each exit moves to the nearest cell that reaches open sea, or stays where it
                    // is when none is found within 200 km.
                    var pa = grid.NearestOpen(centre[a] + dir * reach[a]);
                    var pb = grid.NearestOpen(centre[b] - dir * reach[b]);
                    // Exits are keyed once per direction, as group times 100 plus the other group,
                    // unique while groups are below 100. The lane between two groups is stored
                    // only under the lower group first.
                    map.Exits[a * 100L + b] = pa;
                    map.Exits[b * 100L + a] = pb;
                    map.Lanes[a * 100L + b] = Search(pa, pb, "group " + a + "|" + b);
                }
            foreach (int port in openPorts)
                foreach (int g in groups)
                {
                    int own = map.GroupOf[port];
                    if (g == own) continue;
                    // A port's lane to another group ends at its own group's exit toward that
                    // group; a null lane is stored when no way is found.
                    map.PortExit[port * 100L + g] = Search(map.Harbours[port].Approach, map.Exits[own * 100L + g], "port " + port + " to the exit toward group " + g);
                }

            foreach (int port in map.Shut) map.Harbours.Remove(port);
        }

        private List<Vector2> Search(Vector2 a, Vector2 b, string name)
        {
            Check();
            map.Searches++;
            var way = grid.Way(a, b, out bool straight);
            if (way == null)
            {
                map.NoWay++;
                map.Log.Add("Scrambled lanes: no way found " + name + ".");
                return null;
            }
            if (straight) map.Straight++;
            else map.Detoured++;
            float length = 0;
            for (int i = 1; i < way.Count; i++) length += Vector2.Distance(way[i - 1], way[i]);
            // LongestWay is the longest polyline length in metres; the log shows it in km.
            map.LongestWay = Mathf.Max(map.LongestWay, length);
            return way;
        }

        /// <summary>One island's chart at a build's offset, a fixed charted land, or a round land.</summary>
        private sealed class Placed
        {
            internal LandChart Chart;
            internal double Ox, Oz, Cx, Cz, R;
            internal int Island;
            internal bool Lagoon;
            internal double X0, Z0, X1, Z1;  // the box the land lies in
            internal bool Near(double x, double z, double d)
            {
                // The box test, widened by d, skips the exact test for distant land. Charts are
                // tested in their own coordinates, and a circle counts as near only strictly
                // inside R + d.
                if (x < X0 - d || x > X1 + d || z < Z0 - d || z > Z1 + d) return false;
                if (Chart != null) return Chart.Near(x - Ox, z - Oz, d);
                double dx = x - Cx, dz = z - Cz, r = R + d;
                return dx * dx + dz * dz < r * r;
            }
        }

        private sealed class Harbour
        {
            internal int Port, Island;
            internal Vector2 O;
            internal double Clear;
            internal List<Placed> Lands;
        }

        /// <summary>
        /// Land blocked on a 50 m grid for the lanes between harbours, with the boxes the land lies in
        /// and an open-sea test on 1 km tiles. Around a lagoon port the blocking is narrower.
        /// </summary>
        private sealed class RouteGrid
        {
            internal const double Cell = 50;
            internal const double EndFree = 200;     // no cell blocks a route within this distance of its ends
            internal const double EndNear = 600;     // within this distance of an end only the near blocking counts

            internal readonly HashSet<long> Blocked = new HashSet<long>();
            internal readonly HashSet<long> BlockedNear = new HashSet<long>();
            private readonly List<double[]> boxes = new List<double[]>();
            private readonly Action check;
            private HashSet<long> tiles;  // 1 km tiles the boxes touch, for the open-sea test
            private readonly HashSet<long> shutIn = new HashSet<long>();
            private readonly HashSet<long> openCells = new HashSet<long>();

            /// <summary>
            /// Packs two cell coordinates into one key, with x in the high 32 bits and z's low 32
            /// bits below it. Decode it as key &gt;&gt; 32 and (int)(key &amp; 0xffffffff); the int
            /// cast restores a negative z. For example (-1, -1) packs to -1 and decodes back to
            /// (-1, -1). Both coordinates must fit in an int.
            /// </summary>
            internal static long Key(long cx, long cz) { return (cx << 32) ^ (cz & 0xffffffffL); }

            internal RouteGrid(List<Placed> lands, List<Vector2> lagoonPorts, Action check)
            {
                this.check = check;
                foreach (var l in lands)
                {
                    check();
                    // A chart's 10 m cells mark the 50 m cells they touch; a round land marks every
                    // cell whose middle lies within its radius plus a cell.
                    var cells = new HashSet<long>();
                    if (l.Chart != null)
                    {
                        double ox = l.Ox, oz = l.Oz;
                        l.Chart.Each((i, j) =>
                        {
                            double gx = i * 10 + ox, gz = j * 10 + oz;
                            // The 1e-6 stops a 10 m cell whose far edge lies exactly on a 50 m
                            // line from also marking the next cell. A cell starting at 40 m spans
                            // 40 to 50 m and marks only cell 0.
                            long x0 = (long)Math.Floor(gx / Cell), x1 = (long)Math.Floor((gx + 10 - 1e-6) / Cell);
                            long z0 = (long)Math.Floor(gz / Cell), z1 = (long)Math.Floor((gz + 10 - 1e-6) / Cell);
                            for (long cx = x0; cx <= x1; cx++)
                                for (long cz = z0; cz <= z1; cz++) cells.Add(Key(cx, cz));
                        });
                    }
                    else
                    {
                        // Scanning ceil(R / 50) + 1 cells each way reaches every cell whose middle
                        // can lie within R + 50. For R = 120 it scans ±4 cells and keeps the
                        // middles within 170 m.
                        long n = (long)Math.Ceiling(l.R / Cell) + 1;
                        long ccx = (long)Math.Floor(l.Cx / Cell), ccz = (long)Math.Floor(l.Cz / Cell);
                        for (long dx = -n; dx <= n; dx++)
                            for (long dz = -n; dz <= n; dz++)
                            {
                                double ax = (ccx + dx + 0.5) * Cell, az = (ccz + dz + 0.5) * Cell;
                                if ((ax - l.Cx) * (ax - l.Cx) + (az - l.Cz) * (az - l.Cz) <= (l.R + Cell) * (l.R + Cell))
                                    cells.Add(Key(ccx + dx, ccz + dz));
                            }
                    }
                    if (cells.Count == 0) continue;
                    long bx0 = long.MaxValue, bz0 = long.MaxValue, bx1 = long.MinValue, bz1 = long.MinValue;
                    foreach (long key in cells)
                    {
                        // The int cast sign-extends z, so a cell at negative z decodes to its own
                        // coordinate rather than to a value above 2^31.
                        long cx = key >> 32, cz = (int)(key & 0xffffffffL);
                        bool near = false;
                        if (l.Lagoon) foreach (var pp in lagoonPorts)
                                if (Sq((cx + .5) * Cell - pp.x) + Sq((cz + .5) * Cell - pp.y) <= 800.0 * 800.0) { near = true; break; }
                        // Each land cell blocks a 5 by 5 square of 50 m cells for the full
                        // blocking and a 3 by 3 square for the near blocking. Routes therefore
                        // stay at least 100 m, or 50 m near their ends, from any cell that land
                        // touches. A lagoon land cell within 800 m of a lagoon port point blocks
                        // only itself.
                        int r = near ? 0 : 2, rn = near ? 0 : 1;
                        for (int x = -r; x <= r; x++) for (int z = -r; z <= r; z++) Blocked.Add(Key(cx + x, cz + z));
                        for (int x = -rn; x <= rn; x++) for (int z = -rn; z <= rn; z++) BlockedNear.Add(Key(cx + x, cz + z));
                        bx0 = Math.Min(bx0, cx - r); bz0 = Math.Min(bz0, cz - r);
                        bx1 = Math.Max(bx1, cx + r); bz1 = Math.Max(bz1, cz + r);
                    }
                    // The box includes the margin r, in metres, so every cell this land blocks
                    // lies inside it. Spans, and through it the line tests, walk only cells inside
                    // boxes and rely on this.
                    boxes.Add(new[] { bx0 * Cell, bz0 * Cell, (bx1 + 1) * Cell, (bz1 + 1) * Cell });
                }
            }

            private static double Sq(double v) { return v * v; }

            private bool IsBlocked(long cx, long cz)
            {
                return Blocked.Contains(Key(cx, cz));
            }

            /// <summary>
            /// Open sea: a cell whose 1 km tile no land's box touches. The tiles are worked out once.
            /// </summary>
            private bool OpenSea(long cx, long cz)
            {
                if (tiles == null)
                {
                    tiles = new HashSet<long>();
                    foreach (var b in boxes)
                        for (long x = (long)Math.Floor(b[0] / 1000); x <= (long)Math.Floor(b[2] / 1000); x++)
                            for (long z = (long)Math.Floor(b[1] / 1000); z <= (long)Math.Floor(b[3] / 1000); z++)
                                tiles.Add(Key(x, z));
                }
                // The tile is the one holding the cell's lower corner; 20 cells of 50 m make one 1
                // km tile. A free cell still is not open sea while any land's box touches its
                // tile.
                return !tiles.Contains(Key((long)Math.Floor(cx * Cell / 1000), (long)Math.Floor(cz * Cell / 1000)));
            }

            /// <summary>
            /// Whether open sea can be reached from a point's cell through free cells. As an end, the
            /// land near the point is relaxed as for a route's ends; otherwise the answer is remembered
            /// for every cell walked.
            /// </summary>
            internal bool Open(Vector2 p, bool end = true)
            {
                bool Free(long x, long z)
                {
                    // As an end, the point is both start and goal for BlockedFor. Nothing blocks
                    // within 200 m of it, and only the near blocking counts out to 600 m.
                    return end ? !BlockedFor(x, z, p, p) : !Blocked.Contains(Key(x, z));
                }
                long px = (long)Math.Floor(p.x / Cell), pz = (long)Math.Floor(p.y / Cell);
                if (!Free(px, pz) || shutIn.Contains(Key(px, pz))) return false;
                if (openCells.Contains(Key(px, pz))) return true;
                var seen = new HashSet<long> { Key(px, pz) };
                var queue = new Queue<long>();
                queue.Enqueue(Key(px, pz));
                while (queue.Count > 0 && seen.Count < 300000)
                {
                    long key = queue.Dequeue();
                    long cx = key >> 32, cz = (int)(key & 0xffffffffL);
                    if ((seen.Count & 4095) == 0) check();
                    if (OpenSea(cx, cz) || openCells.Contains(key))
                    {
                        // Every cell seen is joined to the start through free cells, and the start
                        // reaches open sea, so each of them reaches it too.
                        if (!end) openCells.UnionWith(seen);
                        return true;
                    }
                    for (int i = 0; i < 8; i++)
                    {
                        long nx = cx + DX[i], nz = cz + DZ[i];
                        if (!Free(nx, nz)) continue;
                        if (i >= 4 && (!Free(cx + DX[i], cz) || !Free(cx, cz + DZ[i]))) continue;
                        if (seen.Add(Key(nx, nz))) queue.Enqueue(Key(nx, nz));
                    }
                }
                // Only a search that emptied its queue proves its cells shut in. One stopped at
                // 300,000 cells proves nothing, so it is not remembered. An end search is relaxed
                // for this one point, so its result is not cached either way.
                if (!end && queue.Count == 0) shutIn.UnionWith(seen);
                return false;
            }

            /// <summary>The middle of the nearest open cell, searched in growing square rings; the point itself when none is found.</summary>
            internal Vector2 NearestOpen(Vector2 p)
            {
                long px = (long)Math.Floor(p.x / Cell), pz = (long)Math.Floor(p.y / Cell);
                var ring = new List<KeyValuePair<long, long>>();
                for (int r = 0; r < 4000; r++)
                {
                    check();
                    ring.Clear();
                    for (int x = -r; x <= r; x++)
                        for (int z = -r; z <= r; z++)
                            if (Math.Max(Math.Abs(x), Math.Abs(z)) == r && !IsBlocked(px + x, pz + z))
                                ring.Add(new KeyValuePair<long, long>(x * x + z * z, Key(px + x, pz + z)));
                    // Rings grow by the larger of the x and z offsets, and within one ring cells
                    // are tried nearest first. The first cell that reaches open sea wins. 4000
                    // rings reach 200 km.
                    foreach (var kv in ring.OrderBy(c => c.Key))
                    {
                        var q = new Vector2((float)(((kv.Value >> 32) + 0.5) * Cell), (float)(((int)(kv.Value & 0xffffffffL) + 0.5) * Cell));
                        if (Open(q, false)) return q;
                    }
                }
                return p;
            }

            /// <summary>Walks the cells a segment crosses between two distances along it, until the callback returns false.</summary>
            private void Cells(Vector2 a, Vector2 b, double from, double to, Func<long, long, double, bool> cell)
            {
                double dx = b.x - a.x, dz = b.y - a.y;
                double len = Math.Sqrt(dx * dx + dz * dz);
                // A zero-length segment visits only the cell holding its point.
                if (len < 1e-9)
                {
                    cell((long)Math.Floor(a.x / Cell), (long)Math.Floor(a.y / Cell), 0);
                    return;
                }
                double ux = dx / len, uz = dz / len;
                double x = a.x + ux * from, z = a.y + uz * from;
                long cx = (long)Math.Floor(x / Cell), cz = (long)Math.Floor(z / Cell);
                int sx = ux > 0 ? 1 : -1, sz = uz > 0 ? 1 : -1;
                // nextX and nextZ are the distances along the line at which it next crosses a
                // vertical or horizontal cell edge. stepX and stepZ are the distances between such
                // crossings. A line parallel to an axis never crosses that axis's edges.
                double nextX = Math.Abs(ux) < 1e-12 ? double.MaxValue : from + ((ux > 0 ? (cx + 1) * Cell : cx * Cell) - x) / ux;
                double nextZ = Math.Abs(uz) < 1e-12 ? double.MaxValue : from + ((uz > 0 ? (cz + 1) * Cell : cz * Cell) - z) / uz;
                double stepX = Math.Abs(ux) < 1e-12 ? double.MaxValue : Cell / Math.Abs(ux);
                double stepZ = Math.Abs(uz) < 1e-12 ? double.MaxValue : Cell / Math.Abs(uz);
                double t = from;
                // The cell that holds the distance `to` is visited as well. A callback returning
                // false ends the walk at once.
                while (t <= to)
                {
                    if (!cell(cx, cz, t)) return;
                    if (nextX < nextZ)
                    {
                        t = nextX;
                        nextX += stepX;
                        cx += sx;
                    }
                    else
                    {
                        t = nextZ;
                        nextZ += stepZ;
                        cz += sz;
                    }
                }
            }

            /// <summary>The stretches of a segment, as distances along it, that run through a land's box.</summary>
            private List<double[]> Spans(Vector2 a, Vector2 b)
            {
                double dx = b.x - a.x, dz = b.y - a.y;
                double len = Math.Sqrt(dx * dx + dz * dz);
                var spans = new List<double[]>();
                foreach (var box in boxes)
                {
                    double t0 = 0, t1 = 1;
                    bool inside = true;
                    // Clips the segment to the box as parameters t0..t1 within 0..1. A side the
                    // segment runs parallel to excludes the box when the start lies outside it.
                    // The spans come back in metres along the segment.
                    double[] pv = { -dx, dx, -dz, dz };
                    double[] qv = { a.x - box[0], box[2] - a.x, a.y - box[1], box[3] - a.y };
                    for (int i = 0; i < 4 && inside; i++)
                    {
                        if (Math.Abs(pv[i]) < 1e-12)
                        {
                            if (qv[i] < 0) inside = false;
                        }
                        else
                        {
                            double t = qv[i] / pv[i];
                            if (pv[i] < 0) t0 = Math.Max(t0, t);
                            else t1 = Math.Min(t1, t);
                            if (t0 > t1) inside = false;
                        }
                    }
                    if (inside) spans.Add(new[] { t0 * len, t1 * len });
                }
                return spans;
            }

            /// <summary>
            /// Whether a cell blocks a route: never within 200 m of its ends, by the near blocking up
            /// to 600 m from them, and by the full blocking beyond.
            /// </summary>
            private bool BlockedFor(long cx, long cz, Vector2 start, Vector2 goal)
            {
                double px = (cx + 0.5) * Cell, pz = (cz + 0.5) * Cell;
                double nearest = Math.Min(Sq(px - start.x) + Sq(pz - start.y), Sq(px - goal.x) + Sq(pz - goal.y));
                // Distance runs from the cell's middle to the nearer end. A middle 450 m from the
                // start is tested against BlockedNear; one 700 m from both ends is tested against
                // Blocked.
                return nearest >= EndFree * EndFree ? (nearest < EndNear * EndNear ? BlockedNear : Blocked).Contains(Key(cx, cz)) : false;
            }

            /// <summary>The stretches of a straight line, as distances along it, that run through blocked cells; hits less than 500 m apart make one stretch.</summary>
            private List<double[]> BlockedStretches(Vector2 a, Vector2 b)
            {
                var hits = new List<double>();
                // Only cells inside land boxes are walked. Cells outside every box are never
                // blocked, because each box includes its blocking margin.
                foreach (var s in Spans(a, b))
                    Cells(a, b, s[0], s[1], (x, z, t) =>
                    {
                        if (BlockedFor(x, z, a, b)) hits.Add(t);
                        return true;
                    });
                hits.Sort();
                var stretches = new List<double[]>();
                foreach (double hit in hits)
                {
                    // Hits less than 500 m apart join into one stretch. Hits at 1000, 1200 and
                    // 1900 m make [1000, 1200] and [1900, 1900].
                    if (stretches.Count > 0 && hit - stretches[stretches.Count - 1][1] < 500) stretches[stretches.Count - 1][1] = hit;
                    else stretches.Add(new[] { hit, hit });
                }
                return stretches;
            }

            /// <summary>
            /// The way between two points: straight when the line meets no blocked cell. Otherwise each
            /// blocked stretch, widened by 100 m (to the ends when it comes within 200 m of them), is
            /// searched round on the grid, the whole line instead when a stretch's end has no open sea;
            /// the way is then pulled tight. Null when no way is found.
            /// </summary>
            internal List<Vector2> Way(Vector2 a, Vector2 b, out bool straight)
            {
                var blocked = BlockedStretches(a, b);
                // The assignment inside the condition sets the out flag before the test.
                if ((straight = blocked.Count == 0)) return new List<Vector2> { a, b };
                var way = new List<Vector2> { a };
                double len = Vector2.Distance(a, b);
                var dir = (b - a) / (float)len;
                var parts = new List<Vector2[]>();
                bool seaEnd = false;
                foreach (var s in blocked)
                {
                    // Each stretch is widened 100 m on both sides, and an end within 200 m of the
                    // line's end is snapped to it. On a 5000 m line, [150, 900] becomes [0, 1000]
                    // and [4000, 4850] becomes [3900, 5000].
                    double start = Math.Max(0.0, s[0] - 100), end = Math.Min(len, s[1] + 100);
                    if (start < EndFree) start = 0;
                    if (len - end < EndFree) end = len;
                    var ps = a + dir * (float)start;
                    var pe = a + dir * (float)end;
                    // && binds tighter than ||. When a widened end inside the line cannot reach
                    // open sea, every part is dropped and one search runs from a to b.
                    if (start > 0 && !Open(ps, false) || end < len && !Open(pe, false)) { seaEnd = true; break; }
                    // A part end that was not snapped uses the widened point; a snapped end is a
                    // or b exactly.
                    parts.Add(new[] { start > 0 ? ps : a, end < len ? pe : b });
                }
                if (seaEnd)
                {
                    parts.Clear();
                    parts.Add(new[] { a, b });
                }
                foreach (var p in parts)
                {
                    List<Vector2> part = null;
                    // Each part is searched in boxes 2, 8 and then 30 km beyond its ends, moving
                    // to the larger box only when the smaller finds nothing. One part with no way
                    // fails the whole line.
                    foreach (double margin in new[] { 2000.0, 8000.0, 30000.0 })
                    {
                        part = AStar(p[0], p[1], a, b, margin);
                        if (part != null) break;
                    }
                    if (part == null) return null;
                    way.AddRange(part);
                }
                way.Add(b);
                // The raw way is a, then each part's cell middles in order, then b. Smooth then
                // drops every point that a clear straight run can skip, judging blocking against
                // the whole line's ends.
                return Smooth(way, a, b);
            }

            private List<Vector2> Smooth(List<Vector2> path, Vector2 start, Vector2 goal)
            {
                var way = new List<Vector2> { path[0] };
                for (int i = 0; i < path.Count - 1;)
                {
                    int j = i + 1;
                    while (j + 1 < path.Count && LineClear(path[i], path[j + 1], start, goal)) j++;
                    way.Add(path[j]);
                    i = j;
                }
                return way;
            }

            private bool LineClear(Vector2 a, Vector2 b, Vector2 start, Vector2 goal)
            {
                bool clear = true;
                foreach (var s in Spans(a, b))
                {
                    Cells(a, b, s[0], s[1], (cx, cz, t) =>
                    {
                        if (BlockedFor(cx, cz, start, goal)) { clear = false; return false; }
                        return true;
                    });
                    if (!clear) return false;
                }
                return true;
            }

            /// <summary>A* on the grid in a box around the two points, with octile steps and distance; the two end cells are always free. Null when the box is too large or no way is found.</summary>
            private List<Vector2> AStar(Vector2 p0, Vector2 p1, Vector2 myStart, Vector2 myGoal, double margin)
            {
                long sx = (long)Math.Floor(p0.x / Cell), sz = (long)Math.Floor(p0.y / Cell);
                long gx = (long)Math.Floor(p1.x / Cell), gz = (long)Math.Floor(p1.y / Cell);
                long m = (long)(margin / Cell);
                long x0 = Math.Min(sx, gx) - m, z0 = Math.Min(sz, gz) - m;
                long w = Math.Max(sx, gx) + m - x0 + 1, h = Math.Max(sz, gz) + m - z0 + 1;
                // Caps the box at 40 million cells. Its float, int and bool arrays then take about
                // 360 MB. At the 30 km margin (600 cells each side) this allows ends about 5100
                // cells, some 256 km, apart on each axis.
                if (w * h > 40_000_000L) return null;
                int iw = (int)w;
                // Octile distance in cells, where 0.41421 is what a diagonal costs beyond a
                // straight step. Three across and one up gives 3.414, never more than the true
                // cost.
                float H(int c) { float a = Math.Abs((c % iw) - (gx - x0)), b = Math.Abs((c / iw) - (gz - z0)); return Math.Max(a, b) + 0.41421f * Math.Min(a, b); }
                // The start and goal cells always count as free, so a part that begins or ends on
                // a blocked cell can still be searched.
                bool Free(long cx, long cz) { return (cx == sx && cz == sz) || (cx == gx && cz == gz) || !BlockedFor(cx, cz, myStart, myGoal); }
                var g = new float[(int)(w * h)];
                for (int i = 0; i < g.Length; i++) g[i] = float.MaxValue;
                int start = (int)((sz - z0) * w + (sx - x0)), target = (int)((gz - z0) * w + (gx - x0));
                var parent = new int[w * h];
                var done = new bool[w * h];
                var open = new MinHeap();
                g[start] = 0;
                parent[start] = -1;
                open.Push(start, H(start));
                int[] dx = { 1, -1, 0, 0, 1, 1, -1, -1 }, dz = { 0, 0, 1, -1, 1, -1, 1, -1 };
                float[] cost = { 1, 1, 1, 1, 1.41421f, 1.41421f, 1.41421f, 1.41421f };
                int work = 0;

                while (open.Count > 0)
                {
                    int c = open.Pop();
                    if (done[c]) continue;  // already settled through a cheaper copy
                    done[c] = true;
                    if ((++work & 4095) == 0) check();
                    if (c == target)
                    {
                        var back = new List<Vector2>();
                        // The traced way runs from the start cell to the goal cell as cell
                        // middles, both ends included.
                        for (int n = c; n >= 0; n = parent[n])
                            back.Add(new Vector2((float)(((n % iw) + x0 + 0.5) * Cell), (float)(((n / iw) + z0 + 0.5) * Cell)));
                        back.Reverse();
                        return back;
                    }
                    int ax = c % iw, az = c / iw;
                    for (int i = 0; i < 8; i++)
                    {
                        int nx = ax + dx[i], nz = az + dz[i];
                        if (nx < 0 || nz < 0 || nx >= w || nz >= h) continue;
                        int n = nz * iw + nx;
                        if (done[n]) continue;
                        if (!Free(nx + x0, nz + z0)) continue;
                        // A diagonal step needs both cells beside it free, so a way never cuts
                        // past a blocked corner.
                        if (i >= 4 && (!Free(ax + dx[i] + x0, az + z0) || !Free(ax + x0, az + dz[i] + z0))) continue;
                        float d = g[c] + cost[i];
                        if (d >= g[n]) continue;
                        g[n] = d;
                        parent[n] = c;
                        open.Push(n, d + H(n));
                    }
                }
                return null;
            }

            private static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
            private static readonly int[] DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };
        }
    }
}
