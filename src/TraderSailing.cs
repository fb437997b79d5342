using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Crest;

namespace EconomyOverhaul
{
    // Sails, propulsion and the ride, all computed from Rules (offshore.md) - only the reads
    // below touch the game.

    internal static class TraderSailing
    {
        // ----- pose: see where the ship is going and put it there --------------------------------

        // One real trader of any hull, applied every frame: turn to the heading, slide toward the
        // point, ride the waves - every rate and the curve shaped through Rules (offshore.md).
        // Fast and slow frames both take one frame's share of travel and turn; snap is the first
        // frame of a silence, which starts dead level. dt is game time (paused no time passes).
        internal static void Pose(VisibleTraders.Visual v, float dt, float fdt, bool snap)
        {
            Vector2 at, forward;
            float margin = 0f, yaw;
            float edge = float.NaN;        // a lateral place worked out for her, instead of her lane share
            bool held = false;
            double px, pz;
            TraderHarbour me = v.Port >= 0 ? LaneMap.HarbourOf(v.Port) : null;
            float s = VisibleTraders.Span(v);
            bool road = (v.Phase == VisibleTraders.Phase.LegOut || v.Phase == VisibleTraders.Phase.LegIn);
            bool straight = road && v.Leg.OnStraight(v.U);

            // what she is doing, of course - standing still slides nothing, turns to nothing
            switch (v.Phase)
            {
                case VisibleTraders.Phase.Sail:
                    at = v.Path.At(v.S);
                    forward = v.Path.Direction(v.S, s);
                    margin = VisibleTraders.SeaHalf(v);
                    edge = TraderRep.SeaTarget(v);
                    break;
                case VisibleTraders.Phase.LegOut:
                case VisibleTraders.Phase.LegIn:
                    at = v.Leg.At(v.U);
                    forward = straight ? v.Leg.StraightDir : v.Leg.Direction(v.U, s);
                    // the breadth at her stem, and which part of it she holds
                    {
                        // a kept heading or sternway ends once there is turning room, the
                        // leg has run out, or (for the heading) she has run her whole turn's need
                        // (offshore.md - Rules.TurnNeed)
                        if (v.KeepHeading || v.Sternway)
                        {
                            bool turnRoom = VisibleTraders.TurnRoomAt(v, v.Leg, v.U);
                            bool end = v.Back ? v.U <= 0.01f : v.U >= v.Leg.Length - 0.01f;
                            if (v.KeepHeading && (turnRoom || end ||
                                Mathf.Abs(v.U - v.KeepFrom) >= Rules.TurnNeed(v.Size.x, v.Size.y))) v.KeepHeading = false;
                            // and held she lets it go once she has room to turn - or runs out of leg
                            if (v.Sternway && !v.KeepHeading && (turnRoom || end)) v.Sternway = false;
                        }

                        // she hugs herself to the shallows coming up; and in open water there is
                        // nothing to reckon by, so for the practised hand sea room is infinite
                        float cap = v.Phase == VisibleTraders.Phase.LegIn && (v.Berth != null || v.Slot >= 0)
                            ? v.Leg.Length - v.U : v.Phase == VisibleTraders.Phase.LegOut ? v.U : 999f;
                        // and the straight at the end of the leg does not count as room to reckon by
                        if (v.Leg.StraightLength > 0f && cap < 999f) cap = Mathf.Max(0f, cap - v.Leg.StraightLength);
                        float room = v.Leg.RoomAt(v.U);
                        margin = (float)Rules.LegHalfWidth(cap, room, v.Size.y);
                        v.Leg.WidthAt(v.U, out float wa, out float wb);
                        if (!float.IsNaN(v.Aside) && Clock.Now < v.AsideTill)
                        {
                            // borrowed room: stand aside as far as the port offsets allow, and
                            // never closer than the wall margin to the edge of the room
                            Rules.PortOffsets(cap, wa, wb, v.Size.y / 2f, out double fa, out double fb);
                            // With infinite room the clamp to hold does nothing. Otherwise, for
                            // room 10 and beam 6, hold = 10 - 3 - 3 = 4. The port-offset clamp
                            // applies first and the hold clamp last, so the hold limit wins.
                            float hold = float.IsPositiveInfinity(room) ? float.PositiveInfinity
                                : Mathf.Max(0f, room - v.Size.y / 2f - 3f);
                            edge = Mathf.Clamp(Mathf.Clamp(v.Aside, (float)fa, (float)fb), -hold, hold);
                        }
                        // holding a heading or under sternway she stays on the line itself
                        else if (v.KeepHeading || v.Sternway) edge = 0f;
                        // where the leg keeps right, she takes the keep-right place over the
                        // width from her stern to twenty metres past her bow (offshore.md)
                        else if (Rules.KeepsRight(wa, wb))
                        {
                            float halfLength = v.Size.x / 2f;
                            // A 40 m hull at U = 100 reads the width over 80 to 140: her stern to
                            // 20 m past her bow.
                            v.Leg.WidthOver(v.U - halfLength, v.U + halfLength + 20f, out float ga, out float gb);
                            edge = (float)Rules.KeepRight(cap, ga, gb, v.Size.y);
                        }
                    }
                    break;
                case VisibleTraders.Phase.Moored:
                    at = v.Berth.Centre;
                    forward = VisibleTraders.DirOf(TraderPlaces.BerthYaw(v.Berth, v.Yaw));
                    held = true;
                    break;
                case VisibleTraders.Phase.Anchored:
                    at = me != null ? TraderPlaces.AnchorPoint(v, me) : v.Pos;
                    forward = -VisibleTraders.WindBlows();            // swinging on her tether
                    held = true;
                    break;
                default:
                    at = me != null ? TraderPlaces.WaitPoint(v, me) : v.Pos;
                    forward = -VisibleTraders.WindBlows();
                    held = true;
                    break;
            }
            // Only the first matching override below applies; any later rule is ignored while an
            // earlier one holds.
            yaw = VisibleTraders.YawOf(forward);
            // on a straight she holds the straight's own heading
            if (straight) yaw = TraderPlaces.StraightYaw(v);
            // keeping her heading, the bow stays where it was
            else if (road && v.KeepHeading) yaw = v.Yaw;
            // under sternway the bow points back along the leg
            else if (road && v.Sternway) yaw = VisibleTraders.YawOf(-forward);
            // going back she wears around once the way astern is done - never stern-first (offshore.md)
            else if (v.Back)
            {
                // Astern is only ever cleared here, never set again, so once the way astern is
                // done she stays turned bow-first.
                if (v.Astern && !TraderWays.BackAstern(v.Leg, v.U)) v.Astern = false;
                if (!v.Astern) yaw = VisibleTraders.YawOf(-forward);
            }
            // and coming in to a berth she swings to the berth's heading over the last thirty metres
            else if (v.Phase == VisibleTraders.Phase.LegIn && v.Berth != null)
            {
                float home = v.Leg.Length - v.U;
                // LerpAngle's t is home / 30: at 30 m she keeps her course heading, at 15 m she is
                // halfway, and at 0 m she lies on the berth's heading.
                if (home < 30f) yaw = Mathf.LerpAngle(TraderPlaces.BerthYaw(v.Berth, yaw), yaw, home / 30f);
            }
            bool path = false;

            if (held)
            {
                // A held ship creeps toward her point at 1.5 m/s of game time, unless she is
                // snapped there.
                if (snap) { px = at.x; pz = at.y; }
                else Rules.StepToward(v.PX, v.PZ, at.x, at.y, 1.5 * dt, out px, out pz);
            }
            else
            {
                // the lateral place she aims for: the edge worked out above, or her share of the
                // lane plus what the steer asks of her (LaneShare, offshore.md)
                float aim = !float.IsNaN(edge) ? edge
                    : Mathf.Clamp((float)Rules.LaneShare(v.Boat.id) * margin + v.Avoid, -margin, margin);
                // Her offset stays where it is, so she finishes going back on the same side of the
                // line.
                if (v.Back) aim = v.Offset;     // finishing her course first, not taking the berth (offshore.md)
                float rate = !road ? 1f
                    : (float)(straight ? Rules.StraightSlow(v.AimOff) : Rules.TurnSlow(v.AimOff));
                // The lateral slide runs at 1.5 m/s plus a fifth of her speed: at speed 10 that is
                // 3.5 m/s, scaled down by rate while she is still turning.
                v.Offset = snap ? aim : Mathf.MoveTowards(v.Offset, aim, (1.5f + 0.2f * Mathf.Abs(v.Speed)) * dt * rate);
                double gx = at.x, gz = at.y;
                // her exact place on her course, while the kept reading still holds
                if (v.Phase == VisibleTraders.Phase.Sail && v.S == v.SKept) v.Path.AtExact(v.SExact, out gx, out gz);
                Vector2 right = TraderPlaces.Across(forward);
                gx += right.x * v.Offset;
                gz += right.y * v.Offset;
                float berthRoom = v.Leg != null ? v.Leg.Length - v.U : 999f;
                // the walk the anchor arm owes its own approach (offshore.md)
                float armRadius = me != null ? Mathf.Clamp(me.AnchorRadius, 1f, 30f) : 0f;
                if (v.Phase == VisibleTraders.Phase.LegIn && v.Berth == null && v.Slot >= 0 && !v.Back
                    && me != null && berthRoom < armRadius)
                {
                    // inside the anchor arm a cubic Hermite from her line onto the anchor point -
                    // eased in and out, the course still ahead of her - and the chart
                    // (GhostShips.Pose), which reads this same curve, sails the line it draws too
                    Vector2 buoy = TraderPlaces.AnchorPoint(v, me);
                    // wa runs from 1 at the arm's edge to 0 at the anchor point; armRadius is
                    // clamped to at least 1, so the division cannot be by zero, and berthRoom <
                    // armRadius keeps wa below 1.
                    double wa = berthRoom / armRadius;
                    // ha is the smoothstep and dh its slope: at wa = 0.5, ha = 0.5 and dh = 1.5;
                    // at both ends dh is 0, so the curve leaves her line and meets the buoy
                    // without a kink.
                    double ha = wa * wa * (3.0 - 2.0 * wa), dh = 6.0 * wa * (1.0 - wa);
                    double vx = (buoy.x - gx) * dh / armRadius + forward.x * ha;
                    double vz = (buoy.y - gz) * dh / armRadius + forward.y * ha;
                    // At ha = 1 this is her own line point and at ha = 0 it is the buoy, so the
                    // blend only pulls her in as berthRoom shrinks.
                    gx = buoy.x + (gx - buoy.x) * ha;
                    gz = buoy.y + (gz - buoy.y) * ha;
                    path = true;
                    if (!v.KeepHeading && !v.Sternway)
                    {
                        // Right at the buoy both terms vanish, so a near-zero tangent keeps the
                        // yaw worked out so far rather than turning to a meaningless heading.
                        if (vx * vx + vz * vz > 1e-9) yaw = VisibleTraders.YawOf(new Vector2((float)vx, (float)vz));
                        // and over the last ten metres her head comes round to lie to the wind
                        if (berthRoom < 10f) yaw = Mathf.LerpAngle(VisibleTraders.YawOf(-VisibleTraders.WindBlows()), yaw, berthRoom / 10f);
                    }
                }
                if (snap) { px = gx; pz = gz; }
                else Rules.StepToward(v.PX, v.PZ, gx, gz, (Mathf.Abs(v.Speed) + 3f) * dt, out px, out pz);
            }

            // and the others BESIDE her (offshore.md): the part of her step that would carry her
            // toward a neighbour beside her is taken out, so the meeting passes clear
            if (!snap && v.BesideCount > 0 && Clock.Now < v.BesideTill)
            {
                // rx, rz is the step she meant to take this frame; only this step is trimmed,
                // never her goal.
                double rx = px - v.PX, rz = pz - v.PZ;
                Vector2 side = TraderPlaces.Across(VisibleTraders.DirOf(v.Yaw));
                // the direction to keep clear of: held, the neighbour's own; under way, only
                // the side of her the neighbour lies on, if it lies clearly to one side
                Vector2 Toward(Vector2 to) => held ? to : (Mathf.Abs(Vector2.Dot(to, side)) > 0.3f
                    ? side * Mathf.Sign(Vector2.Dot(to, side)) : Vector2.zero);
                for (int k = 0; k < v.BesideCount; k++) { Vector2 to = Toward(v.Beside[k]); if (to != Vector2.zero) Rules.WithoutToward(ref rx, ref rz, to.x, to.y); }
                // if the step still closes on any neighbour, she holds where she was
                bool clears = true;
                // A step that still has any positive part toward a neighbour is dropped whole
                // rather than shortened.
                for (int k = 0; k < v.BesideCount; k++) { Vector2 to = Toward(v.Beside[k]); if (to != Vector2.zero && rx * to.x + rz * to.y > 1e-9) clears = false; }
                if (clears) { px = v.PX + rx; pz = v.PZ + rz; }
                else { px = v.PX; pz = v.PZ; }
                // She does not turn while beside someone, so the heading cannot swing her hull
                // into the neighbour either.
                yaw = v.Yaw;                  // the turn too
                // Her offset is re-read from where she actually ended up, so next frame she does
                // not slide back across. This is skipped when held, where there is no lane, and on
                // the anchor curve, where the offset is not measured from her line.
                if (!held && !path) v.Offset = Vector2.Dot(new Vector2((float)px - at.x, (float)pz - at.y), TraderPlaces.Across(forward));
            }
            // the speed she left with - the push and the ride below read it
            if (!snap && fdt > 0f) v.Velocity = new Vector2((float)((px - v.PX) / fdt), (float)((pz - v.PZ) / fdt));
            v.PX = px;
            v.PZ = pz;
            v.Yaw = snap ? yaw : Mathf.MoveTowardsAngle(v.Yaw, yaw, (float)Rules.TurnRate(v.Class) * dt);
            // AimOff is the turn still owed after this frame; next frame it slows the lateral
            // slide through StraightSlow and TurnSlow.
            v.AimOff = Mathf.Abs(Mathf.DeltaAngle(v.Yaw, yaw));
            float d = (new Vector2((float)px, (float)pz) - VisibleTraders.PlayerReal()).magnitude;

            // the hull rides the waves: four points sampled on the LIVE ocean - its own height
            // evaluation, where the mesh is drawn - stem/stern for pitch, sides for roll, and the
            // mean as the seas' height (offshore.md)
            Vector2 toward = VisibleTraders.DirOf(v.Yaw);
            Vector2 across = TraderPlaces.Across(toward);
            float sea = OceanRenderer.Instance ? OceanRenderer.Instance.SeaLevel : 0f;
            float bow = sea, stern = sea, port = sea, star = sea;
            if (d < 1500f && OceanRenderer.Instance)
            {
                // The sample points sit at 0.4 of length and beam, so they are 0.8 of each apart,
                // the same baseline used in the pitch and roll below. For a 30 m hull the bow and
                // stern points are 24 m apart, and a bow 1 m high gives about -2.4° of pitch.
                float halfX = v.Size.x * 0.4f, halfZ = v.Size.y * 0.4f;
                var h = v.Copy.Water;
                bow = Sample(h[0], new Vector2((float)px, (float)pz) + toward * halfX, v.Water, 0, sea);
                stern = Sample(h[1], new Vector2((float)px, (float)pz) - toward * halfX, v.Water, 1, sea);
                port = Sample(h[2], new Vector2((float)px, (float)pz) - across * halfZ, v.Water, 2, sea);
                star = Sample(h[3], new Vector2((float)px, (float)pz) + across * halfZ, v.Water, 3, sea);
            }
            else for (int i = 0; i < 4; i++) v.Water[i] = float.NaN;
            float y = (bow + stern + port + star) / 4f;
            // The sign is negative because in Unity a positive rotation about x pitches the nose
            // down, so a higher bow needs a negative pitch.
            float pitch = -Mathf.Atan2(bow - stern, v.Size.x * 0.8f) * Mathf.Rad2Deg;
            float roll = Mathf.Atan2(star - port, v.Size.y * 0.8f) * Mathf.Rad2Deg;
            bool calm = v.Phase == VisibleTraders.Phase.Moored || v.Phase == VisibleTraders.Phase.Anchored;
            // time-factored eases (offshore.md): the heel to the hull's own pitch/roll ease,
            // heave to its own height ease
            float blend = snap ? 1f : 1f - Mathf.Exp(-fdt / (float)Rules.TiltEase(v.Class, calm));
            v.Pitch += (pitch - v.Pitch) * blend;
            v.Roll += (roll - v.Roll) * blend;
            float ease = (float)Rules.HeightEase(calm);
            // A zero ease, or no heave yet, takes the sea height directly, so there is no division
            // by zero and no NaN carried forward.
            if (snap || ease <= 0f || float.IsNaN(v.Heave)) v.Heave = y;
            else v.Heave += (y - v.Heave) * (1f - Mathf.Exp(-fdt / ease));
            y = v.Heave;

            // where the real ship rides: her draft, the cargo's settle and the horizon drop,
            // crossfaded toward the port island's own horizon near a port
            float cam = Refs.ovrCameraRig ? Refs.ovrCameraRig.position.y : 2f;
            float drop = (float)Rules.HorizonDrop(d, cam, 1500.0);
            float pt = TraderPlaces.PortWeight(v);
            if (pt > 0f)
            {
                IslandHorizon isle = TraderPlaces.Island(v.Port);
                if (isle)
                {
                    Vector3 lp = isle.GetPosition();
                    Vector3 m = Refs.observerMirror.transform.position;
                    float lh = new Vector2(lp.x - m.x, lp.z - m.z).magnitude;
                    // pt = 0 keeps the open-sea drop and pt = 1 uses the island's horizon,
                    // measured from the observer mirror to the island.
                    drop = Mathf.Lerp(drop, (float)Rules.HorizonDrop(lh, cam, isle.fullyEmergedDistance), pt);
                }
            }
            // the keel's settle tracks the CARGO, not just the hull class, so a laden ship sinks
            // to her water line. the goods array is re-read each frame and the settle recomputed
            // whenever it is a different array.
            {
                int[] va = v.Boat.goods;
                // Without a PrefabsDirectory the array is not recorded as seen, so the settle is
                // tried again on a later frame.
                if (va != v.SinkGoods && (bool)PrefabsDirectory.instance)
                {
                    v.SinkGoods = va;
                    v.SinkTarget = (float)Rules.CargoSink(CargoMass(va), HullData.ForceMultiplier(v.Hull));
                }
            }
            // The settle eases toward its target with a 10 s time constant; on a snap, or with no
            // settle yet, it jumps straight there.
            v.Sink = snap || float.IsNaN(v.Sink) ? v.SinkTarget : v.Sink + (v.SinkTarget - v.Sink) * (1f - Mathf.Exp(-fdt / 10f));
            float realY = y + v.Draft - v.Sink - drop;

            v.TargetReal = new Vector3((float)px, realY, (float)pz);
            // the displayed and the real point are one and the same
            v.TX = px;
            v.TZ = pz;
            v.TargetRot = Quaternion.Euler(v.Pitch, v.Yaw, v.Roll);
            if (snap) v.Placed = false;
        }

        // the summed mass of the cargo goods - the load the keel has to carry, which the
        // settle reads (Rules.CargoSink)
        private static double CargoMass(int[] goods)
        {
            var pd = PrefabsDirectory.instance;
            // No goods or no directory counts as no load; ids with no good are skipped, and
            // repeated ids count once per entry.
            if (goods == null || !pd) return 0;
            double m = 0;
            foreach (int id in goods)
            {
                var it = pd.GetGood(id);
                if (it) m += it.mass;
            }
            return m;
        }

        // read the ocean where the hull sits, with the game's own height evaluation. an
        // unavailable reading keeps the LAST good one, and only without one falls back to sea level
        private static float Sample(SampleHeightHelper helper, Vector2 real, float[] last, int i, float sea)
        {
            helper.Init(VisibleTraders.Shift(real, 0f), 0.5f, false, null);
            // A good reading refreshes the per-corner cache used by the fallback below.
            if (helper.Sample(out float h)) { last[i] = h; return h; }
            return !float.IsNaN(last[i]) ? last[i] : sea;
        }

        // ----- sails: hoisted while she is under way, furled at the berth (offshore.md) ---------

        // hoists or furls her sails, parks them once furled for a second, and trims them to the
        // apparent wind (Trim)
        internal static void Sails(VisibleTraders.Visual v, float dt, float fdt)
        {
            // under way (Rules.SailsOut) - on her course, or on a leg not held - and furled when
            // moored or anchored
            bool shown = Rules.SailsOut(v.Copy.Template.AllSquare,
                v.Phase == VisibleTraders.Phase.Sail || ((v.Phase == VisibleTraders.Phase.LegOut || v.Phase == VisibleTraders.Phase.LegIn) && v.HoldAt < 0f),
                v.Phase == VisibleTraders.Phase.Moored || v.Phase == VisibleTraders.Phase.Anchored);
            shown = TraderRep.SailsSet(v, shown);
            // At 0.15 per second of game time, a full hoist or furl takes about 6.7 s.
            v.Unroll = Mathf.MoveTowards(v.Unroll, shown ? 1f : 0f, 0.15f * dt);

            // a furl held for a second parks the sails, once she is fully shown; hoisting
            // again unparks them
            if (!shown && v.Unroll < 0.04f)
            {
                // -1 marks that no furl is being timed; hoisting again resets it.
                if (v.FurledSince < 0f) v.FurledSince = Clock.Now;
                else if (!v.SailsParked && Clock.Now - v.FurledSince > 1f && v.ShowStep >= TraderPool.ShowSteps(v.Copy))
                {
                    TraderPool.ParkSails(v.Copy);
                    v.SailsParked = true;
                }
            }
            else
            {
                v.FurledSince = -1f;
                if (v.SailsParked) { TraderPool.UnparkSails(v.Copy); v.SailsParked = false; }
            }

            // This is game time per frame time, and zero when the frame time is zero, so the cloth
            // stops while paused.
            float clock = fdt > 0f ? dt / fdt : 0f;      // the cloth's own clock
            TraderPool.ClothClock(v.Copy, clock);
            Trim(v, shown, dt, clock, false);
        }

        // the sails set to the apparent wind, and every flag's cloth driven by the wind it is
        // rigged to (offshore.md)
        internal static void Trim(VisibleTraders.Visual v, bool moving, float dt, float clock, bool snap)
        {
            TraderCopy c = v.Copy;
            var rigs = c.Template.Sails;
            int n = c.SailT.Length;

            // the apparent wind: the ground wind less her own way through the water
            // (Rules.SailingSpeed)
            Vector2 water = v.Velocity * (float)Rules.SailingSpeed(1, clock);
            Vector2 blows = VisibleTraders.WindBlows();
            Vector3 ground = new Vector3(blows.x, 0f, blows.y) * v.Wind;
            Vector3 apparent = ground - new Vector3(water.x, 0f, water.y);
            v.Apparent = apparent;
            Vector2 fwd = VisibleTraders.DirOf(v.Yaw);
            // Below a tiny apparent wind the true wind's origin stands in, so the angle is not
            // read from noise.
            Vector2 from = apparent.sqrMagnitude > 1e-4f ? new Vector2(-apparent.x, -apparent.z) : -blows;

            // With no direction at all, the last Awa is kept; its sign follows which side of her
            // fore-aft line the wind comes from.
            if (from.sqrMagnitude > 1e-8f)
                v.Awa = Vector2.Angle(fwd, from) * (Vector2.Dot(from, TraderPlaces.Across(fwd)) <= 0f ? 1f : -1f);
            float off = Mathf.Abs(v.Awa);
            bool under = v.Phase == VisibleTraders.Phase.Sail;

            // the side each sail stands to: the hull's own side and each sail's, each changing
            // only once the wind has stayed past it long enough; running dead before the wind the
            // sails may goose-wing (offshore.md)
            if (v.SailSides == null || v.SailSides.Length != n) { v.SailSides = new int[n]; v.SailSideFor = new float[n]; }
            int side;
            // | binds tighter than &&, so a snap enters here only together with moving.
            if (moving && v.Unroll > 0.02f | snap)
            {
                if (v.Side == 0 | snap) { v.Side = Rules.Leeward(v.Awa); v.SideFor = 0f; }
                // Time past the edge builds up only while the wind stays past it, and any change
                // of side restarts the count.
                v.SideFor = Rules.SidePast(v.Side, v.Awa, 0) ? v.SideFor + dt : 0f;
                int bside = v.Side;
                v.Side = Rules.SailSideHeld(v.Side, v.Awa, 0, v.SideFor);
                if (v.Side != bside) v.SideFor = 0f;
                v.GooseFor = Rules.GooseTurns(v.Goose, off) ? v.GooseFor + dt : 0f;
                // A snap never starts goose-winging; it only builds up in live frames.
                bool goose = !snap && Rules.GooseHeld(v.Goose, off, v.GooseFor, under);
                if (goose != v.Goose)
                {
                    v.Goose = goose;
                    v.GooseFor = 0f;
                    if (goose)
                    {
                        v.GooseSide = v.Side;
                        // The goose side comes from the last order-0 sail that has a side, and
                        // otherwise from the hull's side.
                        for (int i = 0; i < n && i < rigs.Count; i++) if (rigs[i].Order == 0 && v.SailSides[i] != 0) v.GooseSide = v.SailSides[i];
                    }
                    else
                    {
                        // back to the leeward side of the wind
                        v.Side = Rules.Leeward(v.Awa);
                        v.SideFor = 0f;
                        // Leaving goose-wing puts every sail on the new leeward side with its
                        // timer cleared.
                        for (int i = 0; i < n; i++) { v.SailSides[i] = v.Side; v.SailSideFor[i] = 0f; }
                    }
                }
                for (int i = 0; i < n && i < rigs.Count; i++)
                {
                    var r = rigs[i];
                    if (v.Goose && r.Order >= 0) { v.SailSides[i] = Rules.GooseSide(r.Order, v.GooseSide); v.SailSideFor[i] = 0f; }
                    else
                    {
                        if (v.SailSides[i] == 0 | snap) { v.SailSides[i] = Rules.Leeward(v.Awa); v.SailSideFor[i] = 0f; }
                        // a square sail and a lateen turn around their yard both - each keeps the
                        // closest the wind gets to its own fore-aft line as its own AWA (offshore.md)
                        double fp = r.Kind == 1 || r.Kind == 2 ? r.Closest : 0;
                        v.SailSideFor[i] = Rules.SidePast(v.SailSides[i], v.Awa, fp) ? v.SailSideFor[i] + dt : 0f;
                        int bs = v.SailSides[i];
                        v.SailSides[i] = Rules.SailSideHeld(bs, v.Awa, fp, v.SailSideFor[i]);
                        if (v.SailSides[i] != bs) v.SailSideFor[i] = 0f;
                    }
                }
                side = v.Side;
            }
            // furling, the side holds while the sails are still mostly out; otherwise it is released
            else if (v.Unroll > 0.5f && v.Side != 0) { side = v.Side; }
            else { side = 0; v.Side = 0; v.Goose = false; v.GooseFor = 0f; for (int i = 0; i < n; i++) { v.SailSides[i] = 0; v.SailSideFor[i] = 0f; } }
            // the square sail: always set on an all-square rig, set on the legs where the
            // template keeps its squares, and otherwise set or taken in by the wind's angle
            bool squareSet = c.Template.AllSquare ||
                c.Template.SquaresKept && (v.Phase == VisibleTraders.Phase.LegOut || v.Phase == VisibleTraders.Phase.LegIn);
            // A snap, or entering the Sail phase, sets the square directly with no waiting time.
            if (snap || (under && v.TrimPhase != VisibleTraders.Phase.Sail))
            {
                v.SquareSet = squareSet || (under && Rules.SquareAtApproach(off));
                v.SquareFor = 0f;
            }
            else
            {
                // a change only after the wind has stayed past the edge long enough (offshore.md)
                v.SquareFor = Rules.SquareTurns(v.SquareSet, off) ? v.SquareFor + dt : 0f;
                bool was = v.SquareSet;
                v.SquareSet = Rules.SquareSet(v.SquareSet, off, v.SquareFor, under, squareSet);
                if (v.SquareSet != was) v.SquareFor = 0f;
            }
            v.TrimPhase = v.Phase;
            v.SquareUnroll = snap ? (v.SquareSet ? 1f : 0f)
                : Mathf.MoveTowards(v.SquareUnroll, v.SquareSet ? 1f : 0f, 0.15f * dt);
            // the yards to the same apparent wind the push is read from
            TraderPool.PoseSails(c, side, off, snap ? 1f : 1f - Mathf.Exp(-dt / 0.8f), v.SailSides, !snap);

            // and what she is pushed by: each sail's share of the apparent wind along its face
            Transform h = c.Go.transform;
            Vector3 f = h.forward, right = h.right;
            float speed = apparent.magnitude;
            Vector3 drive = speed > 1e-4f ? apparent / speed : Vector3.zero;
            for (int i = 0; i < c.Sails.Length && i < rigs.Count; i++)
            {
                Sail sail = c.Sails[i];
                if (!sail) continue;
                var rig = rigs[i];
                // each sail hoists with the hull's unroll - and the square with the lesser of
                // that and its own
                sail.currentUnroll = rig.Kind == 3 ? Mathf.Min(v.Unroll, v.SquareUnroll) : v.Unroll;
                // A released hull side (0) releases every sail; otherwise a sail with no side of
                // its own takes the hull's.
                int s = side == 0 ? 0 : v.SailSides[i] != 0 ? v.SailSides[i] : side;
                // With no side, no wind or no transform, the sail gets the raw apparent wind and
                // no push is worked out.
                if (s == 0 || speed <= 1e-4f || !c.SailT[i]) { sail.apparentWind = apparent; continue; }

                // the sail's face, turned to point forward for a square sail and to her side
                // for the others
                Vector3 face = c.SailT[i].rotation * rig.Face;
                // The face is turned to forward for kind 3 and toward her side s for the others,
                // so the push always has a fixed sense.
                if (Vector3.Dot(face, rig.Kind == 3 ? f : right * s) < 0) face = -face;

                // the driving share by the angle between the wind and the face (Rules.PushShare,
                // offshore.md)
                float drv = Mathf.Asin(Mathf.Clamp(Vector3.Dot(drive, face), -1f, 1f)) * Mathf.Rad2Deg;
                sail.apparentWind = face * (speed * (float)Rules.PushShare(drv));
            }

            // every flag: the apparent wind, a sail's own wind, or the true wind, as it is rigged
            var flags = c.Template.Flags; Vector3 trueWind = new Vector3(blows.x, 0f, blows.y) * v.Wind;
            for (int i = 0; i < c.FlagCloths.Length && i < flags.Count; i++)
            {
                Cloth cloth = c.FlagCloths[i];
                if (!cloth) continue;
                var flag = flags[i];
                // Drive 1 falls back to the true wind when the sail index is out of range or the
                // sail is missing.
                Vector3 wind = flag.Drive == 0 ? apparent
                    : flag.Drive == 1 && flag.Sail < c.Sails.Length && c.Sails[flag.Sail] ? c.Sails[flag.Sail].apparentWind
                    : trueWind;
                cloth.externalAcceleration = wind * flag.Mult;
            }
        }

        // the live storms: each running storm's (place, radius), and the region's storm range
        private static readonly List<Vector3> stormAt = new List<Vector3>();
        private static readonly List<float> stormRadius = new List<float>();
        private static float stormRange;
        private static FieldInfo stormsField;

        // the game's running storms, read live - their places and radii, and the weather's
        // own storm range
        internal static void ReadStorms()
        {
            stormAt.Clear();
            stormRadius.Clear();
            var ws = WeatherStorms.instance;
            if (!ws) return;
            // The field is looked up once by reflection; if it is missing the storm lists stay
            // empty and no storm lights a lantern.
            if (stormsField == null) stormsField = AccessTools.Field(typeof(WeatherStorms), "storms");
            var storms = stormsField?.GetValue(ws) as WanderingStorm[];
            if (storms == null) return;
            // With no region the range is 0.
            stormRange = Weather.instance && Weather.instance.currentRegion ? Weather.instance.currentRegion.stormRange : 0;
            foreach (var x in storms)
            {
                // stormAt and stormRadius are filled together, so one index refers to the same
                // storm in both.
                if (!x || !x.active) continue;
                stormAt.Add(x.transform.position);
                stormRadius.Add(x.GetRadius());
            }
        }

        // a lantern burns where it is night or stormy
        internal static bool Lit(Vector2 real)
        {
            bool storm = false;
            if (stormAt.Count > 0)
            {
                Vector3 at = VisibleTraders.Shift(real, 0f);
                for (int i = 0; i < stormAt.Count && !storm; i++)
                    // inside a storm's rain, a third of the way into its reach
                    storm = Rules.InStormRain(new Vector2(stormAt[i].x - at.x, stormAt[i].z - at.z).magnitude,
                        stormRadius[i], stormRange, 0.33);
            }
            // Without a sun the time is taken as noon.
            return Rules.LanternsLit(Sun.sun ? Sun.sun.localTime : 12, storm);
        }

        internal static float Strength(Vector2 at)
        {
            float ground = Wind.currentWind.magnitude;       // fallback if the game shape moves
            if (!Wind.instance) return ground;
            // the game's wind target, with the storm share by distance to land re-read at the
            // traders' place instead of the player's
            if (VisibleTraders.windTarget == null) VisibleTraders.windTarget = AccessTools.Field(typeof(Wind), "currentWindTarget");
            float target = VisibleTraders.windTarget != null ? ((Vector3)VisibleTraders.windTarget.GetValue(Wind.instance)).magnitude : 0;
            float dist = GameState.distanceToLand;           // by the detectors - ground truth
            // With no wind target, or the player's land distance unknown, the plain wind is used.
            if (target <= 0.01f || dist >= 999999f) return ground;

            float baseG = Wind.currentBaseWind.magnitude;
            float dAt = LandDistance(at);
            // The player's ocean share of the base wind, two-thirds of it, is swapped for the
            // share at the traders' distance from land.
            float t = target - baseG * 0.66f * Ocean(dist) + baseG * 0.66f * Ocean(dAt);
            // The ground wind is scaled by the same ratio: with target 10, ground 8 and t 5 the
            // result is 4.
            return Mathf.Max(0f, t) * ground / target;      // the windmill reads the force it drives with
        }

        // the ocean's share at a distance - pick up Chaotic Wind's own rule when it is
        // installed, so the fleet's winds are drawn the one way it wants; without it, or when
        // it fails, the game's own ocean rule.
        internal static void LookForChaoticWind()
        {
            // The lookup runs only once; if the plugin is absent the method stays null from then
            // on.
            if (VisibleTraders.chaoticLooked) return;
            VisibleTraders.chaoticLooked = true;
            var plugin = FleetCompat.TypeOf("ChaoticWind.ChaoticWindPlugin");
            VisibleTraders.chaoticLerp = plugin != null ? AccessTools.Method(plugin, "GetConfiguredOceanLerp", new[] { typeof(float), typeof(float), typeof(float) }) : null;
        }

        private static float Ocean(float distance)
        {
            LookForChaoticWind();
            if (VisibleTraders.chaoticLerp != null)
            {
                try { return (float)VisibleTraders.chaoticLerp.Invoke(null, new object[] { 1500f, 4000f, distance }); }
                catch (Exception e)
                {
                    VisibleTraders.chaoticLerp = null;   // a behaviour that throws must not throw again every ghost's every frame
                    Plugin.Log?.LogWarning("Visible traders: Chaotic Wind's GetConfiguredOceanLerp failed (" + (e.InnerException ?? e).Message
                        + "); the traders' wind uses the game's ocean rule from now on.");
                }
            }
            return (float)Rules.OceanLerp(distance);
        }

        private static float LandDistance(Vector2 at)
        {
            // 999999 is the same "no land known" value that Strength tests for.
            if (!IslandDistanceTracker.instance) return 999999f;
            Vector3 world = VisibleTraders.Shift(at, 0f);
            float best = 999999f;
            foreach (IslandHorizon isle in IslandDistanceTracker.instance.islands)
            {
                if (!isle) continue;
                Vector3 pos = isle.GetPosition();
                float d = new Vector2(pos.x - world.x, pos.z - world.z).magnitude;
                if (d < best) best = d;
            }
            return best;
        }
    }
}
