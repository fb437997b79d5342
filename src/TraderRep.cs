/*
 * Decides how AI traders react to the player's ship, from reputation bands to sea and port
 * manoeuvres to office berths and greetings. Each trader's working state lives in its own State on
 * the visual, while one shared spans list and a few static fields hold per-look and per-port
 * state. For one trader, Read caches the band; then Look at sea, or PortGiveWay on a port leg,
 * runs Scan to fill spans and right after it Give or Round, which set flags that Speed, SeaTarget
 * and SailsSet turn into a speed, a lane offset and whether sails are set. Separately, Tick runs
 * every quarter second and drives Kept, which holds the office berths that KeptFor and YieldDue
 * read, and Greet; Reset clears the static port state between games.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // The player's reputation shows among the traders. Each visible trader is given a band from
    // the reputation of its home or of the place it's at: 7-10, 4-6 or 0-3.
    //
    // Band 7-10 traders give way to the player's ship ahead of them, at sea or on a leg into or
    // out of port: they stop short, back off when there's room astern, and go on once the way
    // has been clear for three seconds. One that has waited a minute on a ship lying still goes
    // round it instead. Other banded traders go round the player's ship at sea, or stop short
    // when they can't. While the player's ship comes into a port, the berths nearest its trade
    // office are kept from band 7-10 traders until it has lain still there for ten minutes.
    internal static class TraderRep
    {
        /// <summary>
        /// Set once the kept berths have been freed after lying still, so Kept won't keep them
        /// again until the ship leaves the harbour or enters another port's.
        /// </summary>
        private static bool doneThisVisit;
        private static float stillFor; // how long the player's ship has lain still in the kept port
        /// <summary>
        /// Tick returns early until Clock.Now reaches this, which gives it a quarter-second
        /// cadence.
        /// </summary>
        private static float nextTick;
        /// <summary>
        /// Time of the last tick, used for dt; while still zero the first tick counts dt as 0.
        /// </summary>
        private static float lastTick;

        /// <summary>
        /// A port's region as an int, or -1 when the table is missing, the index is out of range or
        /// the entry is null; passed to Rules.HomeAccount as a lookup.
        /// </summary>
        private static int PortRegion(int port)
        {
            return Port.ports != null && port >= 0 && port < Port.ports.Length && Port.ports[port] ? (int)Port.ports[port].region : -1;
        }

        /// <summary>
        /// Same guards as PortRegion, returning the port's reputation account or -1; passed to
        /// Rules.PlaceAccount.
        /// </summary>
        private static int PortAccount(int port)
        {
            return Port.ports != null && port >= 0 && port < Port.ports.Length && Port.ports[port] ? MarketEntry.Reputations.Account(Port.ports[port]) : -1;
        }

        // 2 for band 7-10, 1 for 4-6, 0 for 0-3. The office's own fleet is always 7-10.
        internal static int BandOf(VisibleTraders.Visual v)
        {
            BoatState boat = v.Boat;
            // The fleet check comes before the test hook, so TestLevel never changes an office
            // ship's band.
            if (OfficeEntry.OfficeFleet.IndexOf(boat) >= 0) return 2;
            if (TestLevel >= 0) return Rules.RepBand(TestLevel);

            // The home account is tried first; only when it is negative is the account taken from
            // where the trader is.
            int account = Rules.HomeAccount(boat.group, boat.home, PortRegion);
            // The first argument is true when the trader isn't sailing or has no destination; the
            // port it's at is used when set, otherwise its origin.
            if (account < 0)
                account = Rules.PlaceAccount(v.Phase != VisibleTraders.Phase.Sail || boat.destination < 0,
                                             v.Port >= 0 ? v.Port : boat.origin, boat.origin, boat.destination,
                                             boat.trip, boat.remaining, PortAccount);
            // With no account from home or place the trader falls to band 0, which Look, Round and
            // Greet all leave alone.
            return account >= 0 ? Rules.RepBand(MarketEntry.Reputations.Level(account)) : 0;
        }

        /// <summary>
        /// Forward vector from the yaw in degrees as (sin, cos): yaw 90 gives (1, 0). Half extents
        /// are half the length and half the width.
        /// </summary>
        private static HullBox BoxOf(VisibleTraders.Visual v)
        {
            return new HullBox(v.PX, v.PZ, Mathf.Sin(v.Yaw * Mathf.Deg2Rad), Mathf.Cos(v.Yaw * Mathf.Deg2Rad),
                               v.Size.x / 2f, v.Size.y / 2f);
        }

        /// <summary>
        /// Only the overall distance from Rules.BoxApart is kept; the across and along parts are
        /// thrown away.
        /// </summary>
        internal static double Gap(HullBox p, HullBox q)
        {
            double across, along;
            return Rules.BoxApart(p, q, out across, out along);
        }

        private static string Name(VisibleTraders.Visual v)
        {
            return "trader " + v.Boat.id + " (" + v.Boat.group + ", hull " + v.Hull + ", rep band "
                 + (v.Rep.Band == 2 ? "7-10" : v.Rep.Band == 1 ? "4-6" : "0-3") + ")";
        }

        /// <summary>
        /// Caches the band on the trader's State; every later method reads Rep.Band, except
        /// KeptFor, which calls BandOf afresh.
        /// </summary>
        internal static void Read(VisibleTraders.Visual v)
        {
            v.Rep.Band = BandOf(v);
        }

        /// <summary>
        /// These three wrappers turn the cached band into distances from Rules; only BesideGap also
        /// depends on whether the trader is at sea.
        /// </summary>
        internal static double BesideGap(VisibleTraders.Visual v)
        {
            return Rules.RepBesideGap(v.Rep.Band, v.Phase == VisibleTraders.Phase.Sail);
        }

        internal static double PassMargin(VisibleTraders.Visual v)
        {
            return Rules.RepPassMargin(v.Rep.Band);
        }

        internal static double Spare(VisibleTraders.Visual v)
        {
            return Rules.RepSingleFileSpare(v.Rep.Band);
        }

        /// <summary>
        /// Scratch list refilled by every Scan and read straight after by Give or Round, so results
        /// for one trader last only until the next Scan.
        /// </summary>
        private static readonly List<Span> spans = new List<Span>();

        // Where the player's hulls lie across a trader's way ahead, and whether one is just
        // astern of it.
        private static void Scan(VisibleTraders.Visual v, LanePath way, float place, double corridor, float ahead)
        {
            // Cleared before the early return below, so with no hulls or no path Give and Round
            // see nothing in the way and nothing astern.
            spans.Clear();
            v.Rep.AsternBlocked = false;
            List<HullBox> hulls = TraderContacts.PlayerHulls();
            // Velocities are matched to hulls by index; a hull with no matching entry is taken as
            // still.
            IList<Vector2> velocities = TraderContacts.PlayerVelocities;
            if (hulls.Count == 0 || way == null) return;

            float length = v.Size.x;
            float width = v.Size.y;
            // Bow and stern are distances along the path: place 30 and length 20 give bow 40 and
            // stern 20; with ahead 50 on an 80 m path, end is min(80, 90) = 80.
            float bow = place + length / 2f;
            float stern = Mathf.Max(0f, place - length / 2f);
            float end = Mathf.Min(way.Length, bow + ahead);
            HullBox own = BoxOf(v);
            // How old the hull sample is; moving hulls are carried forward by velocity times this
            // age.
            float age = Mathf.Max(0f, Clock.Now - TraderContacts.HullsAt);
            Vector2 bowDir = way.Direction(Mathf.Min(bow, way.Length), 5f);
            // The bow point is shifted sideways by the trader's lane offset along (dir.y, -dir.x),
            // so First is measured from where the bow actually is.
            Vector2 bowAt = way.At(Mathf.Min(bow, way.Length)) + new Vector2(bowDir.y, -bowDir.x) * v.Offset;

            for (int i = 0; i < hulls.Count; i++)
            {
                Vector2 velocity = i < velocities.Count ? velocities[i] : Vector2.zero;
                // Below 0.3 a hull counts as lying still; it isn't carried forward or stretched,
                // and Give treats it as still when counting towards the 60 s wait.
                bool moving = velocity.magnitude >= 0.3;
                HullBox hull = hulls[i];
                HullBox now = moving && age > 0f
                    ? new HullBox(hull.X + velocity.x * age, hull.Z + velocity.y * age, hull.Fx, hull.Fz, hull.A, hull.B)
                    : hull;
                // Moving hulls are tested with the box from Rules.Stretched, but Span.Gap below
                // still uses the unstretched box.
                HullBox swept = moving ? Rules.Stretched(now, velocity.x, velocity.y, 8d) : now;
                double dx = swept.X - v.PX;
                double dz = swept.Z - v.PZ;
                // Cheap cull by centre distance: with ahead 50, length 20, A 15 and B 5 a hull
                // more than 250 m away is skipped.
                if (Math.Sqrt(dx * dx + dz * dz) > ahead + length + swept.A + swept.B + 160d) continue;

                // Lo and Hi start inverted so the first hit sets both; a hull never hit keeps Lo
                // above Hi and is dropped at the end.
                Span s = new Span
                {
                    Lo = double.PositiveInfinity, Hi = double.NegativeInfinity, First = float.PositiveInfinity,
                    Moving = moving, Gap = Gap(own, now)
                };
                // Samples every 5 m from stern to end; the 0.01 slack lets the last sample reach
                // end despite float steps.
                for (float u = stern; u <= end + 0.01f; u += 5f)
                {
                    float w = Mathf.Min(u, way.Length);
                    Vector2 at = way.At(w);
                    Vector2 dir = way.Direction(w, 5f);
                    double lo, hi;
                    // lo and hi are compared with the trader's offset, so they are positions
                    // across the lane at this sample.
                    if (!Rules.BoxAcross(swept, at.x, at.y, dir.x, dir.y, 2.5, out lo, out hi)) continue;
                    s.Lo = Math.Min(s.Lo, lo);
                    s.Hi = Math.Max(s.Hi, hi);
                    // In the way when the hull's cross range overlaps the trader's width plus the
                    // corridor each side: offset 2, width 6, corridor 4 give the test hi >= -5 and
                    // lo <= 9.
                    if (hi >= v.Offset - width / 2f - corridor && lo <= v.Offset + width / 2f + corridor)
                    {
                        s.InWay = true;
                        // Only samples from just behind the bow onward set First, so a hull
                        // overlapping alongside makes the span in the way without making it ahead.
                        if (w >= bow - 2.5f)
                            s.First = Mathf.Min(s.First, (float)Rules.BoxDistance(swept, bowAt.x, bowAt.y));
                    }
                }
                // Checks up to 20 m behind the stern with the unstretched box and a fixed 3 m
                // margin; a hit stops backing in Speed.
                for (float u = Mathf.Max(0f, stern - 20f); u < stern; u += 5f)
                {
                    Vector2 at = way.At(u);
                    Vector2 dir = way.Direction(u, 5f);
                    double lo, hi;
                    if (Rules.BoxAcross(now, at.x, at.y, dir.x, dir.y, 2.5, out lo, out hi)
                        && hi >= v.Offset - width / 2f - 3f && lo <= v.Offset + width / 2f + 3f)
                        v.Rep.AsternBlocked = true;
                }
                if (s.Lo <= s.Hi) spans.Add(s);
            }
        }

        // A trader at sea looks ahead: band 7-10 gives way, the others go round.
        internal static void Look(VisibleTraders.Visual v)
        {
            State s = v.Rep;
            // EndSea clears the sea state for traders not sailing, band 0 or with no path.
            if (v.Phase != VisibleTraders.Phase.Sail || s.Band == 0 || v.Path == null)
            {
                EndSea(v);
                return;
            }
            float now = Clock.Now;
            // The first look counts as 0.25 s; later ones use the real interval clamped to 0..1 s,
            // which is what StillFor accumulates.
            float step = s.LastLook < 0f ? 0.25f : Mathf.Clamp(now - s.LastLook, 0f, 1f);
            s.LastLook = now;
            Scan(v, v.Path, v.S, Rules.RepCorridor(s.Band), (float)Rules.RepLookAhead(Mathf.Max(0f, v.Speed)));

            // While giving way, any rounding or stop is cleared so Speed and SeaTarget follow only
            // the giving branch.
            if (s.Band >= 2 && Give(v, step))
            {
                s.Aside = float.NaN;
                s.BlockGap = -1f;
                s.Rounding = false;
                return;
            }
            // Every false return from Give clears Giving, so it is still set here only when the
            // band fell below 2 and Give was skipped.
            if (s.Giving)
            {
                s.Giving = s.Hold = s.Backing = false;
                s.Resume = true;
                Plugin.Log?.LogInfo("Trader reputation: " + Name(v) + " stops giving way: its band is no longer 7-10.");
            }
            // The widest sideways shift allowed comes from the lane's half width at the trader,
            // its width and whether LaneMap.Scrambled is set.
            Round(v, Rules.RepAsideMost(LaneMap.HalfWidth(v.Path.At(v.S)), v.Size.y, LaneMap.Scrambled != null));
        }

        private static bool Give(VisibleTraders.Visual v, float step)
        {
            State s = v.Rep;
            float now = Clock.Now;
            bool ahead = false;
            bool near = false;
            bool allStill = true;
            float first = float.PositiveInfinity;
            double gap = 999d;
            // Gathers only spans in the way: any in the way makes near, the least gap is kept, and
            // the nearest First gives the distance to a hull ahead.
            foreach (Span x in spans)
            {
                if (!x.InWay) continue;
                near = true;
                gap = Math.Min(gap, x.Gap);
                if (x.Moving) allStill = false;
                if (!float.IsPositiveInfinity(x.First))
                {
                    ahead = true;
                    first = Mathf.Min(first, x.First);
                }
            }
            // Stays 999 when nothing is in the way, which Speed passes to Rules.BackStarts.
            s.Gap = (float)gap;
            if (near) s.LastNear = now;

            // allStill is also true with nothing in the way, so the count resets only on a moving
            // hull or after 3 s with nothing ahead or near, and grows only while giving to a hull
            // within 21 m.
            if (!allStill) s.StillFor = 0f;
            else if (ahead && s.Giving && first <= 21d) s.StillFor += step;
            else if (!ahead && now - s.LastNear >= 3d) s.StillFor = 0f;

            if (ahead)
            {
                s.LastInWay = now;
                s.Hold = false;
                // After 60 s on a hull lying still, Give keeps returning false while it stays
                // ahead, so Round steers past it; the log fires once because Giving is cleared.
                if (allStill && s.StillFor >= 60d)
                {
                    if (s.Giving)
                    {
                        s.Giving = s.Backing = false;
                        s.Resume = true;
                        Plugin.Log?.LogInfo("Trader reputation: " + Name(v) + " goes round the player's ship lying still in its way ("
                                          + s.StillFor.ToString("F0") + " s).");
                    }
                    return false;
                }
                // Speed scales its slowing to this distance, and backing can only start when it is
                // 21 m or less.
                s.GiveGap = first;
                if (!s.Giving)
                {
                    s.Giving = true;
                    s.Backed = 0f;
                    Plugin.Log?.LogInfo("Trader reputation: " + Name(v) + " gives way to the player's ship " + first.ToString("F1")
                                      + " m ahead (" + (allStill ? "lying still" : "moving") + ").");
                }
                return true;
            }

            if (!s.Giving) return false;
            // With nothing ahead the trader keeps holding still until 3 s have passed since a hull
            // was last ahead.
            if (now - s.LastInWay < 3d)
            {
                s.Hold = true;
                return true;
            }
            // Resume makes Speed ramp back up with Unroll instead of jumping to full speed.
            s.Giving = s.Hold = s.Backing = false;
            s.StillFor = 0f;
            s.Resume = true;
            Plugin.Log?.LogInfo("Trader reputation: " + Name(v) + " goes on, its way clear for 3 s (backed "
                              + s.Backed.ToString("F1") + " m).");
            return false;
        }

        private static void Round(VisibleTraders.Visual v, double most)
        {
            State s = v.Rep;
            // Half the trader's width, added with a pad to each span's edges in every overlap test
            // below.
            double half = v.Size.y / 2f;

            // A cross position is clear only if it is outside every span, in the way or not, by
            // half the width plus the pad.
            bool Clear(double at, double pad)
            {
                foreach (Span r in spans)
                    if (!(at <= r.Lo - half - pad) && !(at >= r.Hi + half + pad)) return false;
                return true;
            }

            double margin = Rules.RepPassMargin(s.Band);
            float sea = VisibleTraders.SeaHalf(v);
            // The trader's own lane place: LaneShare 0.5, sea half-width 10 and Avoid 3 give 8,
            // clamped to ±10.
            double place = Mathf.Clamp((float)Rules.LaneShare(v.Boat.id) * sea + v.Avoid, -sea, sea);
            // Kept so the stop is logged only when it first happens.
            float oldBlockGap = s.BlockGap;
            s.BlockGap = -1f;
            if (spans.Count == 0 || Clear(place, margin))
            {
                if (s.Rounding)
                {
                    s.Rounding = false;
                    Plugin.Log?.LogInfo("Trader reputation: " + Name(v) + " is past the player's ship, back to its place in the lane.");
                }
                s.Aside = float.NaN;
                return;
            }

            double to = v.Offset;
            float stopAt = float.PositiveInfinity;
            bool stuck = false;
            // Two passes nearest-first, since a shift past one span can land in another; spans
            // never ahead have First at infinity and sort last.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Span k in spans.OrderBy(x => x.First))
                {
                    if (to <= k.Lo - half - margin || to >= k.Hi + half + margin) continue;
                    double round = Rules.GoRound(-most, most, k.Lo, k.Hi, half, to, margin);
                    // When the full margin leaves no way round, a tighter 2 m margin is tried
                    // before giving up on this span.
                    if (double.IsNaN(round) && margin > 2d)
                        round = Rules.GoRound(-most, most, k.Lo, k.Hi, half, to, 2d);
                    if (double.IsNaN(round))
                    {
                        stuck = true;
                        // A span with no hull ahead leaves stopAt at infinity, so being stuck on
                        // it sets no BlockGap.
                        stopAt = Mathf.Min(stopAt, k.First);
                    }
                    else to = round;
                }
            }
            // The found position must still clear every span by 2 m; otherwise the trader stops
            // for the nearest overlapping one.
            if (!stuck && !Clear(to, 2d))
            {
                stuck = true;
                foreach (Span n in spans)
                    if (!(to <= n.Lo - half - 2d) && !(to >= n.Hi + half + 2d))
                        stopAt = Mathf.Min(stopAt, n.First);
            }

            if (stuck)
            {
                s.Aside = float.NaN;
                // With nothing ahead to stop for, BlockGap stays at -1 and Speed doesn't slow for
                // it.
                if (!float.IsPositiveInfinity(stopAt))
                {
                    if (oldBlockGap < 0f)
                        Plugin.Log?.LogInfo("Trader reputation: " + Name(v) + " can't get round the player's ship at sea: it stops 8 m short ("
                                          + stopAt.ToString("F1") + " m ahead).");
                    s.BlockGap = stopAt;
                }
                return;
            }

            if (!s.Rounding)
            {
                s.Rounding = true;
                Plugin.Log?.LogInfo("Trader reputation: " + Name(v) + " goes round the player's ship at sea, to " + to.ToString("F1")
                                  + " m across its lane (from " + v.Offset.ToString("F1") + ").");
            }
            s.Aside = (float)to;
            // SeaTarget stops returning Aside 0.6 s later, so the shift lapses unless Round renews
            // it on each look.
            s.AsideTill = Clock.Now + 0.6f;
            s.RoundGap = -1f;
            // RoundGap is the nearest hull ahead that still overlaps the trader's present offset,
            // with 0.5 slack; Speed slows for it until the trader is within 1 m of Aside.
            foreach (Span o in spans)
            {
                if (float.IsPositiveInfinity(o.First) || v.Offset <= o.Lo - half - margin + 0.5
                    || v.Offset >= o.Hi + half + margin - 0.5) continue;
                if (s.RoundGap < 0f || o.First < s.RoundGap) s.RoundGap = o.First;
            }
        }

        private static void EndSea(VisibleTraders.Visual v)
        {
            State s = v.Rep;
            s.Aside = float.NaN;
            s.BlockGap = -1f;
            s.Rounding = false;
            // Giving is cleared here only at sea; on port legs PortGiveWay handles it.
            if (v.Phase == VisibleTraders.Phase.Sail && s.Giving)
            {
                s.Giving = s.Hold = s.Backing = false;
                s.Resume = true;
            }
        }

        // A band 7-10 trader on a leg into or out of port gives way to the player's ship.
        internal static bool PortGiveWay(VisibleTraders.Visual v)
        {
            State s = v.Rep;
            float now = Clock.Now;
            float step = s.LastLook < 0f ? 0.25f : Mathf.Clamp(now - s.LastLook, 0f, 1f);
            s.LastLook = now;
            // Below band 7-10 or off a leg, any giving way left over is ended with Resume set.
            if (s.Band < 2 || v.Leg == null)
            {
                if (s.Giving)
                {
                    s.Giving = s.Hold = s.Backing = false;
                    s.Resume = true;
                }
                return false;
            }
            // Port legs use a fixed 10 m corridor instead of the band's.
            Scan(v, v.Leg, v.U, 10d, (float)Rules.RepLookAhead(Mathf.Max(0f, v.Speed)));
            if (!Give(v, step)) return false;
            // While giving way, the leg's own stop gap, hold point and side shift are cleared so
            // they don't act at the same time.
            v.StopGap = -1f;
            v.HoldAt = -1f;
            v.Aside = float.NaN;
            return true;
        }

        internal static float SeaTarget(VisibleTraders.Visual v)
        {
            // The negated comparison is also true when AsideTill is NaN, so a stale or missing
            // target gives NaN.
            if (v.Phase != VisibleTraders.Phase.Sail || float.IsNaN(v.Rep.Aside) || !(Clock.Now < v.Rep.AsideTill))
                return float.NaN;
            return v.Rep.Aside;
        }

        internal static float Speed(VisibleTraders.Visual v, float speed, float own, float dt)
        {
            State s = v.Rep;
            bool atSea = v.Phase == VisibleTraders.Phase.Sail;
            bool onLeg = v.Phase == VisibleTraders.Phase.LegIn || v.Phase == VisibleTraders.Phase.LegOut;
            // Outside sea and legs nothing here applies, and leftover backing and resume flags are
            // dropped.
            if (!atSea && !onLeg)
            {
                s.Backing = s.Resume = false;
                return speed;
            }
            // When the trader is backing by other means, this backing is dropped and the speed
            // passed through.
            if (v.Back)
            {
                s.Backing = false;
                return speed;
            }

            if (s.Giving)
            {
                float along = atSea ? v.S : v.U;
                // Backing starts only with the hull within 21 m ahead, Rules.BackStarts agreeing,
                // nothing astern, more than 1 m along the path and less than a hull length backed
                // so far.
                if (!s.Backing && !s.Hold && s.GiveGap <= 21d && Rules.BackStarts(s.Gap) && !s.AsternBlocked
                    && along > 1f && s.Backed < v.Size.x)
                {
                    s.Backing = true;
                    Plugin.Log?.LogInfo("Trader reputation: " + Name(v) + " backs away from the player's ship (" + s.Gap.ToString("F1") + " m).");
                }
                // Backing ends on Rules.BackEnds, a ship astern, or within 0.5 m of the path
                // start.
                if (s.Backing && (Rules.BackEnds(s.Gap, s.Backed, v.Size.x) || s.AsternBlocked || along <= 0.5f))
                {
                    s.Backing = false;
                    Plugin.Log?.LogInfo("Trader reputation: " + Name(v) + " stops backing (gap " + s.Gap.ToString("F1") + " m, backed "
                                      + s.Backed.ToString("F1") + " m" + (s.AsternBlocked ? ", a ship astern" : "") + ").");
                }
                if (s.Backing)
                {
                    // The returned speed is negative, and Backed adds up the distance covered for
                    // the length limit above.
                    double back = Rules.BackSpeed(own, s.Gap);
                    s.Backed += (float)(back * dt);
                    return (float)(-back);
                }
                return s.Hold ? 0f : (float)Rules.GiveSpeed(own, s.GiveGap);
            }

            // A trader stopped short at sea or still moving over to its Aside slows for that
            // distance; giving way has already returned above.
            if (atSea && s.BlockGap >= 0f) return (float)Rules.InPortSpeed(speed, s.BlockGap);
            if (atSea && s.Rounding && !float.IsNaN(s.Aside) && s.RoundGap >= 0f && Mathf.Abs(v.Offset - s.Aside) > 1f)
                return (float)Rules.InPortSpeed(speed, s.RoundGap);
            // Resuming speed is scaled by Unroll with a floor of 0.1: Unroll 0.05 gives a tenth of
            // the speed, and at 0.99 the ramp ends.
            if (s.Resume)
            {
                if (v.Unroll >= 0.99f) s.Resume = false;
                else return speed * Mathf.Max(0.1f, v.Unroll);
            }
            return speed;
        }

        internal static bool SailsSet(VisibleTraders.Visual v, bool moving)
        {
            State s = v.Rep;
            // Sails are taken in while backing, holding or giving way to a hull within 21 m, or
            // when stopped short within 9 m at sea.
            if (s.Giving && (s.Backing || s.Hold || s.GiveGap <= 21d)) return false;
            if (v.Phase == VisibleTraders.Phase.Sail && s.BlockGap >= 0f && s.BlockGap <= 9d) return false;
            return moving;
        }

        // Simulation state that shouldn't survive into a new game: reputation is only ever in
        // memory, so it all needs to go back to a baseline between games.
        internal static void Reset()
        {
            // Per-trader State on each visual and the tick timers are left as they are.
            keptPort = visitPort = -1;
            doneThisVisit = false;
            stillFor = 0f;
            officeBerths.Clear();
        }

        // The berths nearest a port's trade office, kept from band 7-10 traders while the
        // player's ship comes in. The office is where the port's dude stands. Worked out once
        // for each harbour.
        private static readonly Dictionary<TraderHarbour, List<TraderBerth>> officeBerths =
            new Dictionary<TraderHarbour, List<TraderBerth>>();
        internal static List<TraderBerth> OfficeBerths(TraderHarbour h)
        {
            // A null harbour, or a missing dude or floating origin below, returns null without
            // caching, so it is tried again on the next call.
            if (h == null) return null;
            List<TraderBerth> cached;
            // A cached list is returned even when empty.
            if (officeBerths.TryGetValue(h, out cached)) return cached;

            Port port = Port.ports != null && h.Port >= 0 && h.Port < Port.ports.Length ? Port.ports[h.Port] : null;
            PortDude dude = port ? port.GetDude() : null;
            if (!dude || !FloatingOriginManager.instance) return null;

            // The dude's scene position is moved back by the world lag and converted to a real
            // position; its x and z are compared with berth centres.
            Vector3 at = FloatingOriginManager.instance.ShiftingPosToRealPos(
                dude.transform.position - VisibleTraders.WorldLag());
            // Fleet-only berths are left out; Rules.OfficeBerths picks by class and distance and
            // returns indices into this open list.
            List<TraderBerth> open = h.Berths.Where(b => !b.FleetOnly).ToList();
            List<TraderBerth> chosen = Rules.OfficeBerths(
                open.Select(b => b.Class).ToList(),
                open.Select(b => (double)Vector2.Distance(b.Centre, new Vector2(at.x, at.z))).ToList())
                .Select(i => open[i]).ToList();
            officeBerths[h] = chosen;
            Plugin.Log?.LogInfo("Trader reputation: " + port.GetPortName() + "'s berths nearest its trade office ("
                              + dude.name + "): " + string.Join(", ", chosen.Select(b => b.Number + " ("
                              + (b.Class == 0 ? "small" : b.Class == 1 ? "medium" : "large") + ", "
                              + Vector2.Distance(b.Centre, new Vector2(at.x, at.z)).ToString("F0")
                              + " m)").ToArray()) + ".");
            return chosen;
        }

        // Test hook: a reputation level every trader is taken to have, or -1 for their own.
        internal static int TestLevel = -1;
        // Test hook: the seconds a ship is taken to have lain still for, so the berth can be
        // given back without waiting ten minutes. Below zero means ten minutes.
        internal static float TestKeptStill = -1f;

        // The port whose berths by the office are kept from band 7-10 traders, or -1.
        private static int keptPort = -1;
        private static int visitPort = -1; // the port whose harbour the player's ship is in
        /// <summary>
        /// Read-only view of the kept port for other code.
        /// </summary>
        internal static int KeptPort { get { return keptPort; } }

        // Whether a berth is one kept by the office in the kept port, and the trader is one
        // of band 7-10.
        internal static bool KeptFor(VisibleTraders.Visual v, TraderBerth x)
        {
            // The band is worked out afresh with BandOf instead of the cached Rep.Band.
            if (keptPort < 0 || x == null || x.Port != keptPort) return false;
            List<TraderBerth> office = OfficeBerths(LaneMap.HarbourOf(keptPort));
            return office != null && office.Contains(x) && BandOf(v) >= 2;
        }

        // A moored trader with nowhere to go yields a kept berth when the player's ship is
        // within 60 m, checked every half second.
        internal static bool YieldDue(VisibleTraders.Visual v)
        {
            State s = v.Rep;
            // Only a moored trader with a berth and no destination is checked; NextYield starts at
            // 0, so the first check runs at once.
            if (v.Phase != VisibleTraders.Phase.Moored || v.Berth == null || v.Boat.destination >= 0
                || Clock.Now < s.NextYield) return false;
            s.NextYield = Clock.Now + 0.5f;

            HullBox ship = TraderContacts.LastShip;
            // Uses the last player ship sample; with none there is no yield.
            return ship != null && KeptFor(v, v.Berth) && Gap(ship, BoxOf(v)) <= 60d;
        }

        // The port whose harbour a point of the sea is inside, or none.
        private static int HarbourAt(double x, double z)
        {
            // Of the harbours Rules.InHarbour says the point is in, the one with the nearest port
            // point wins; the approach-to-port distance is passed as its size.
            int port = -1;
            double best = double.MaxValue;
            foreach (TraderHarbour h in LaneMap.Harbours)
            {
                double d = Math.Sqrt((x-h.PortPoint.x)*(x-h.PortPoint.x) + (z-h.PortPoint.y)*(z-h.PortPoint.y));
                if (Rules.InHarbour(d, Vector2.Distance(h.Approach, h.PortPoint)) && d < best) { best = d; port = h.Port; }
            }
            return port;
        }

        // Keeps the office berths of the port the player's ship is coming into, and frees them
        // once it has lain still there long enough or left the harbour.
        private static void Kept(float dt)
        {
            HullBox s = TraderContacts.LastShip;
            // With no ship sample the kept state is left unchanged.
            if (s == null) return;
            int port = HarbourAt(s.X, s.Z);
            if (port < 0)
            {
                if (keptPort >= 0) Plugin.Log?.LogInfo("Trader reputation: the player's ship left port " + keptPort + "'s harbour: its berths by the office are free again.");
                // Leaving every harbour ends the visit, frees the berths and clears the lain-still
                // count.
                keptPort = visitPort = -1; doneThisVisit = false; stillFor = 0f;
                return;
            }

            // A fresh visit, a fresh hold on a berth, and a visit to another port ends the
            // hold on the last one.
            if (port != visitPort)
            {
                visitPort = port; doneThisVisit = false; stillFor = 0f;
                // A hold left on another port is dropped when a new port's harbour is entered.
                if (keptPort >= 0 && keptPort != port) keptPort = -1;
            }

            float speed = TraderContacts.LastShipVelocity.magnitude;
            // Coming in under way, and nothing kept yet this visit: keep the office berths.
            if (keptPort < 0 && !doneThisVisit && speed >= 0.5
                && TraderPlaces.PortLoaded(port))
            {
                List<TraderBerth> office = OfficeBerths(LaneMap.HarbourOf(port));
                // Nothing is kept when no office berths could be found.
                if (office == null || office.Count == 0) return;
                keptPort = port;
                stillFor = 0f;
                Plugin.Log?.LogInfo("Trader reputation: the player's ship comes into " + Port.ports[port].GetPortName()
                                  + "'s harbour (" + speed.ToString("F1") + " m/s): berths "
                                  + String.Join(", ", office.Select(b => b.Number.ToString()).ToArray()) + " kept from its 7-10 traders.");
            }

            // Counting applies only while the port the ship is in is the kept one.
            if (keptPort != port) return;

            // Making way starts the count again; once the ship has lain still for ten minutes
            // of game time the berths are free again.
            if (speed < 0.3) stillFor += dt;
            else if (speed >= 0.5) stillFor = 0f;
            float needed = TestKeptStill >= 0f ? TestKeptStill : 600f;
            if (stillFor >= needed)
            {
                keptPort = -1;
                // doneThisVisit stops the berths being kept again until the ship leaves or changes
                // port.
                doneThisVisit = true;
                Plugin.Log?.LogInfo("Trader reputation: the player's ship has lain still " + needed
                                  + " s in port " + port + "'s harbour: its berths by the office are free again.");
            }
        }

        internal static void Tick()
        {
            if (!Settings.VisibleTradersEnabled || Clock.Now < nextTick) return;
            // dt is the real interval clamped to 0..2 s, and 0 on the first tick.
            float dt = lastTick > 0f ? Mathf.Clamp(Clock.Now - lastTick, 0f, 2f) : 0f;
            lastTick = Clock.Now;
            nextTick = Clock.Now + 0.25f;
            // The timers are advanced before this check, so ticks stay a quarter second apart even
            // while these are missing.
            if (!FloatingOriginManager.instance || !Refs.observerMirror || !LaneMap.Loaded) return;
            // PlayerHulls is called before Kept and Greet, and its result is discarded here.
            TraderContacts.PlayerHulls();
            Kept(dt);
            Greet();
        }

        // Banded traders greet the player's ship once it comes within 40 m, and again only
        // after it has been 300 m away.
        private static readonly List<KeyValuePair<VisibleTraders.Visual, double>> mid
            = new List<KeyValuePair<VisibleTraders.Visual, double>>();

        private static void Greet()
        {
            HullBox player = TraderContacts.Aboard;
            // With no player aboard there are no greetings and Greeted flags aren't reset.
            if (player == null) return;

            mid.Clear();
            foreach (VisibleTraders.Visual b in VisibleTraders.Shown)
            {
                if (b.Copy == null || !b.Copy.Go) continue;
                double gap = Gap(player, BoxOf(b));

                // Greeted is cleared past 300 m even for band 0, which never greets.
                if (gap > 300d) b.Rep.Greeted = false;
                if (b.Rep.Band == 0 || b.Rep.Greeted || gap > 40d) continue;
                // A trader whose bubble is up and not yet gone waits for the next tick.
                if (b.Copy.Bubble && b.Copy.BubbleGone == 0f) continue;

                // Band 7-10 always greets; band 4-6 waits its turn below.
                if (b.Rep.Band >= 2) { TraderBubble.Say(b, 3); b.Rep.Greeted = true; }
                else mid.Add(new KeyValuePair<VisibleTraders.Visual, double>(b, gap));
            }

            // No more than two band 4-6 greetings are up at once; the nearest go first.
            if (mid.Count == 0) return;
            // Band 4-6 greeting bubbles already up count against the two: with one up and three
            // waiting, only the nearest greets now; the others try again next tick.
            int lit = VisibleTraders.Shown.Count(x => x.Copy != null && x.Copy.Bubble && x.Copy.BubbleGone == 0f
                                                      && x.Copy.BubbleKind == 2);
            foreach (KeyValuePair<VisibleTraders.Visual, double> m in mid.OrderBy(k => k.Value)
                                                  .Take(Math.Max(0, 2 - lit)))
            {
                TraderBubble.Say(m.Key, 2);
                m.Key.Rep.Greeted = true;
            }
        }

        /// <summary>
        /// Per-trader reputation state; -1 gaps, a NaN Aside and a Gap of 999 mean none, and
        /// LastLook -1 marks the first look.
        /// </summary>
        internal sealed class State
        {
            internal int Band;
            internal float AsideTill;
            internal bool Giving;
            internal bool Hold;
            internal bool Backing;
            internal bool AsternBlocked;
            internal bool Resume;
            internal float Backed;
            internal float StillFor;
            internal bool Rounding;
            internal bool Greeted;
            internal bool ToAnchor;
            internal float NextYield;
            internal float Aside = float.NaN;
            internal float BlockGap = -1f;
            internal float GiveGap = -1f;
            internal float Gap = 999f;
            internal float LastInWay = -999f;
            internal float LastNear = -999f;
            internal float LastLook = -1f;
            internal float RoundGap = -1f;
        }

        /// <summary>
        /// One player hull seen along a trader's way: its cross range, its box gap to the trader,
        /// the distance from the bow if ahead, otherwise infinity, and whether it overlaps the
        /// corridor or is moving.
        /// </summary>
        private struct Span
        {
            internal double Lo;
            internal double Hi;
            internal double Gap;
            internal float First;
            internal bool InWay;
            internal bool Moving;
        }
    }
}
