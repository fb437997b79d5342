using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    // Which boat takes which berth or anchor point, and where the ports sit for the yaw sums.
    internal static partial class TraderPlaces
    {
        internal static bool PortLoaded(int port)
        {
            var entry = Island(port);
            if (!entry)
            {
                // No island for this port: count it loaded when the port is near the observer.
                var satPort = Port.ports != null && port >= 0 && port < Port.ports.Length ? Port.ports[port] : null;
                // Fallback uses the full 3D distance, with a 1500 unit limit.
                return satPort && Vector3.Distance(satPort.transform.position, Refs.observerMirror.transform.position) < 1500f;
            }
            // Only an index within the build's scene range is checked. An index outside that range
            // skips the scene check.
            if (entry.islandIndex > 0 && entry.islandIndex < SceneManager.sceneCountInBuildSettings
                && !SceneManager.GetSceneByBuildIndex(entry.islandIndex).isLoaded) return false;
            // Loaded once the island is close enough to be fully emerged.
            var p = entry.GetPosition(); var o = Refs.observerMirror.transform.position;
            // Horizontal distance only; height is ignored.
            return new Vector2(p.x - o.x, p.z - o.z).magnitude <= entry.fullyEmergedDistance;
        }


        /// <summary>
        /// Destroyed cached islands fail the check and are looked up again. A failed lookup is not
        /// repeated for 5 seconds of real time.
        /// </summary>
        internal static IslandHorizon Island(int port)
        {
            if (VisibleTraders.islandOf.TryGetValue(port, out var found) && found) return found;
            if (islandMiss.TryGetValue(port, out var missedAt) && Clock.Real < missedAt) return null;
            var p = Port.ports != null && port >= 0 && port < Port.ports.Length ? Port.ports[port] : null;
            if (!p || !IslandDistanceTracker.instance) return null;
            var all = IslandDistanceTracker.instance.islands;
            found = all.FirstOrDefault(i => i && p.island && i.economy == p.island);
            if (found) { VisibleTraders.islandOf[port] = found; islandMiss.Remove(port); }
            else islandMiss[port] = Clock.Real + 5;
            return found;
        }
        internal static readonly Dictionary<int, float> islandMiss = new Dictionary<int, float>();

        /// A berth is taken when it is fleet-only and not this boat's, held by another trader,
        /// too small, occupied, or kept.
        static bool BerthTaken(VisibleTraders.Visual v, TraderBerth x)
        {
            if (x.FleetOnly && !OfficeEntry.OfficeFleet.WharfBerth(v.Boat, x.Port)) return true;
            // Berth keys are port * 1000 + number, so port 4, berth 12 gives 4012. Keys stay
            // unique only while berth numbers stay below 1000.
            if (VisibleTraders.berthHolders.TryGetValue(x.Port * 1000 + x.Number, out var holder) && holder != v.Boat.id) return true;
            // Too small for this boat.
            if (!Rules.BerthFits(x.Length, x.Beam, v.Size.x, v.Size.y)) return true;
            if (ShipIn(x)) return true; // something is lying in it
            return TraderRep.KeptFor(v, x);
        }

        /// <summary>
        /// Index of the first fleet-only berth, only when this boat has a wharf berth in the port;
        /// otherwise -1.
        /// </summary>
        static int WharfFirst(VisibleTraders.Visual v, TraderHarbour h)
        {
            for (int i = 0; i < h.Berths.Count; i++)
                if (h.Berths[i].FleetOnly && OfficeEntry.OfficeFleet.WharfBerth(v.Boat, h.Port)) return i;
            return -1;
        }

        static int FreeBerth(VisibleTraders.Visual v, TraderHarbour h) { return FreeBerthWay(v, h, out _, null, 0); }

        /// The berth and way a boat of this class should use, where a way counts only when the boat can
        /// get to the berth along it free. -1 if it cannot.
        internal static int FreeBerthWay(VisibleTraders.Visual v, TraderHarbour h, out int way,
                                         TraderBerth skipBerth, int skipWay, bool anchored = false)
        {
            // Both lists line up index for index with h.Berths.
            var classes = h.Berths.Select(x => x.Class).ToList();
            var taken = h.Berths.Select(x => BerthTaken(v, x)).ToList();
            // From an anchor place each lane is a different distance off: the anchored way is the
            // stretch out to it and then the lane, the way in's front way the stretch over to the berth.
            var outs = new List<double[]>();
            // NaN means no way out is known, which rules out ways 1 and 2 from an anchor place.
            double outLane = double.NaN;
            if (anchored) { var from = TraderContacts.OutWay(v, 0); if (from > 0) outLane = h.AnchorOut(from).Length; }
            for (int i = 0; i < h.Berths.Count; i++)
            {
                // Entries 0 to 2 hold the lengths of ways 1 to 3. NaN marks a way that cannot be
                // used.
                var d = new[] { double.NaN, double.NaN, double.NaN };
                if (!taken[i])
                    for (int wy = 1; wy <= (anchored ? 3 : 2); wy++)
                    {
                        var path = h.Berths[i].In(wy);
                        // The skipped berth and way are normally the ones the boat is already on,
                        // so another way is found.
                        if (path == null || (h.Berths[i] == skipBerth && wy == skipWay)) continue;
                        if (anchored && wy < 3 && double.IsNaN(outLane)) continue;   // no way out known, no way
                        if (!TraderContacts.WayClear(v, path, true)) continue;
                        // From anchor, ways 1 and 2 add the way out. With a way out of 40 and a
                        // path of 25, the entry is 65.
                        d[wy - 1] = (anchored && wy < 3 ? outLane : 0) + path.Length;
                    }
                outs.Add(d);
            }
            return Rules.PickBerthWayFirst(classes, taken, v.Class, outs, WharfFirst(v, h), out way);
        }

        // ------------------------------------------------------------ claiming a place

        /// Takes a berth in this harbour, or else a place in its anchorage.
        internal static bool TakePlace(VisibleTraders.Visual v, TraderHarbour h, bool berth, bool ways)
        {
            // Any held place is given up first, so on failure the boat holds nothing.
            FreePlace(v);
            int way = 1;
            var bi = berth ? (ways ? FreeBerthWay(v, h, out way, null, 0)
                : Rules.PickBerthFirst(h.Berths.Select(x => x.Class).ToList(), h.Berths.Select(x => BerthTaken(v, x)).ToList(), v.Class, WharfFirst(v, h))) : -1;
            if (bi >= 0)
            {
                v.Berth = h.Berths[bi];
                VisibleTraders.berthHolders[h.Port * 1000 + v.Berth.Number] = v.Boat.id;
                // The way is never below 1.
                v.Port = h.Port; v.Way = Math.Max(1, way);
                return true;
            }
            if (h.AnchorLeg == null) return false;

            // The shorter of the clear ways into the anchorage.
            if (ways) way = Rules.ShorterWay(new[] { TraderContacts.WayClear(v, h.AnchorIn(1), true) ? h.AnchorLeg.Length : double.NaN,
                                                          TraderContacts.WayClear(v, h.AnchorIn(2), true) ? h.AnchorSecond.Length : double.NaN });
            // A way of 0 means no way into the anchorage was taken.
            if (way == 0) return false;
            if (!FindPlace(v, h, out var at, out var shares)) return false;
            HoldPlace(v, h.Port, at, shares);
            v.Berth = null; v.Port = h.Port; v.Way = way;
            return true;
        }

        internal static void FreePlace(VisibleTraders.Visual v)
        {
            // A berth held by another boat is left alone.
            if (v.Berth != null && VisibleTraders.berthHolders.TryGetValue(v.Berth.Port * 1000 + v.Berth.Number, out var holder) && holder == v.Boat.id)
                VisibleTraders.berthHolders.Remove(v.Berth.Port * 1000 + v.Berth.Number);
            if (v.Slot >= 0 && v.Port >= 0 && VisibleTraders.anchorPlaces.TryGetValue(v.Port, out var list) && list.Remove(v))
            {
                // A boat sharing this place takes it over once it fits there on its own.
                if (!v.Shares) { var h = LaneMap.HarbourOf(v.Port); var placed = list.Where(o => !o.Shares).Select(o => new double[] { o.AnchorAt.x, o.AnchorAt.y, o.Size.x / 2, o.Size.y / 2 }).ToList();
                    // The sharer must lie within 0.1 of the freed place and fit among the
                    // remaining placed boats. Only the first such sharer is promoted.
                    var other = h == null ? null : list.FirstOrDefault(o => o.Shares && (o.AnchorAt - v.AnchorAt).sqrMagnitude < 0.01f
                        && Rules.AnchorFits(h.AnchorRadius, placed, o.Size.x, o.Size.y, o.AnchorAt.x, o.AnchorAt.y));
                    if (other != null) other.Shares = false; }
            }
            // Cleared even when the boat was not found in the list.
            v.Berth = null; v.Slot = -1; v.Shares = false;
        }

        /// Whether anything lies in this berth: a player's hull, a collider tagged as a boat, or a
        /// registered ship.
        internal static bool ShipIn(TraderBerth berth)
        {
            if (berth == null) return false;

            // Player hulls over the berth's footprint.
            var heading = VisibleTraders.DirOf(berth.Heading);
            var berthBox = new HullBox(berth.Centre.x, berth.Centre.y, heading.x, heading.y, berth.Length / 2, berth.Beam / 2);
            // Margin of 2 around both boxes.
            foreach (var hull in TraderContacts.PlayerHulls()) if (Rules.BoxesOverlap(berthBox, hull, 2)) return true;
            // Colliders tagged as boats inside the berth, with a margin.
            var centre = VisibleTraders.Shift(berth.Centre, 1f);
            var rot = Quaternion.Euler(0, berth.Heading, 0);
            // Half extents are beam/2+2 across, 4 up and length/2+2 along, turned to the berth's
            // heading. Results go into the shared VisibleTraders.found buffer, which holds at most
            // its own length.
            int n = Physics.OverlapBoxNonAlloc(centre, new Vector3(berth.Beam / 2 + 2, 4, berth.Length / 2 + 2),
                VisibleTraders.found, rot, ~0, QueryTriggerInteraction.Ignore);
            // Null-checked because destroyed colliders compare as null.
            for (int i = 0; i < n; i++) if (VisibleTraders.found[i] && VisibleTraders.found[i].CompareTag("Boat")) return true;
            // Registered ships whose position lies inside the berth, with the same margin.
            var inv = Quaternion.Inverse(rot);
            foreach (var ship in TraderContacts.RegisteredShips())
            {
                if (!ship) continue;
                // Into the berth's frame: x across the beam, z along the length.
                var local = inv * (ship.transform.position - centre);
                if (Mathf.Abs(local.x) <= berth.Beam / 2 + 2 && Mathf.Abs(local.z) <= berth.Length / 2 + 2)
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------- yaw and positions

        /// How far a boat counts as being in port: fully when lying there, growing along the way in,
        /// shrinking along the way out.
        internal static float PortWeight(VisibleTraders.Visual v)
        {
            switch (v.Phase)
            {
                case VisibleTraders.Phase.Moored:
                case VisibleTraders.Phase.Anchored:
                    return 1f;
                case VisibleTraders.Phase.LegIn:
                    if (v.Way == 3) return 1f;
                    // For example, U of 30 on a 120 leg gives 0.25 coming in and 0.75 going out.
                    // With no leg or a zero-length leg the weight is 0.
                    return v.Leg != null && v.Leg.Length > 0 ? Mathf.Clamp01(v.U / v.Leg.Length) : 0f;
                case VisibleTraders.Phase.LegOut:
                    return v.Leg != null && v.Leg.Length > 0 ? 1f - Mathf.Clamp01(v.U / v.Leg.Length) : 0f;
                default:
                    return 0f;
            }
        }

        internal static float BerthYaw(TraderBerth berth, float arriving) { return BerthYaw(berth.Heading, arriving); }

        // The berth's heading or its reverse, whichever is nearer the arriving yaw.
        static float BerthYaw(float heading, float arriving)
        {
            // For example, heading 90 and arriving 200 differ by 110, so the result is 270.
            return Mathf.Abs(Mathf.DeltaAngle(arriving, heading)) <= 90f ? heading : heading + 180f;
        }

        internal static float StraightYaw(VisibleTraders.Visual v)
        {
            // A straight end points along its direction, except when backing or squared to the
            // berth.
            if (v.Leg.StraightAtEnd && !v.Back && !v.Leg.StraightSquare) return VisibleTraders.YawOf(v.Leg.StraightDir);
            return BerthYaw(v.Leg.StraightHeading, v.Yaw);
        }

        internal static double StraightShare(VisibleTraders.Visual v)
        {
            var dir = v.Back ? -v.Leg.StraightDir : v.Leg.StraightDir;
            // Within 10 degrees of the travel direction the share is 1, otherwise 0.5.
            return Mathf.Abs(Mathf.DeltaAngle(StraightYaw(v), VisibleTraders.YawOf(dir))) <= 10 ? 1 : 0.5;
        }

        /// <summary>
        /// Turns d a quarter turn, so (0, 1) becomes (1, 0).
        /// </summary>
        internal static UnityEngine.Vector2 Across(UnityEngine.Vector2 d) { return new UnityEngine.Vector2(d.y, -d.x); }

        internal static UnityEngine.Vector2 AnchorPoint(VisibleTraders.Visual v, TraderHarbour h) { return AnchorWorld(h, v.AnchorAt); }

        internal static UnityEngine.Vector2 WaitPoint(VisibleTraders.Visual v, TraderHarbour h)
        {
            // Each boat waits at its own offset across the wind from the approach: LaneShare of
            // its id times 20.
            return h.Approach + Across(-VisibleTraders.WindBlows()) * (float)Rules.LaneShare(v.Boat.id) * 20f;
        }
    }
}
