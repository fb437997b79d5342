using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace EconomyOverhaul
{
    /// <summary>
    /// Any trader within 3,000 m of the player is drawn: a copy comes off the shelf and
    /// sails the route the trader is on, or lies at the wharf or in the anchorage while it
    /// is in port. Beyond 3,200 m the copy is given back.
    /// </summary>
    internal static class VisibleTraders
    {
        internal sealed class Visual
        {
            internal BoatState Boat;
            internal TraderCopy Copy;
            internal int Hull;
            internal int Class;
            internal string Key;          // the mesh set worn this visit
            internal Vector2 Size;
            internal float Draft;
            internal int[] SinkGoods;
            internal float SinkTarget;
            internal float Sink = float.NaN;
            internal Phase Phase;
            internal LanePath Path;       // the sea track between the two ports
            internal float S;
            internal double SExact;
            internal double PX;
            internal double PZ;
            /// <summary>
            /// A float view of the double position PX, PZ.
            /// </summary>
            internal Vector2 Pos
            {
                get { return new Vector2((float)PX, (float)PZ); }
                set { PX = value.x; PZ = value.y; }
            }
            internal float SKept = float.NaN;
            internal int From = -1, To = -1; // the ports of the trip it is on
            internal LanePath Leg;        // the port leg being walked right now
            internal float U;             // metres along that leg
            /// <summary>
            /// 3 is a berth's direct way.
            /// </summary>
            internal int Way = 1;
            internal TraderBerth Berth;   // the berth it is moored at or walks to
            internal Vector2 AnchorAt;    // its place in the anchorage
            internal bool Shares;
            internal int Slot = -1;
            internal int Port = -1;
            internal float Yaw, Pitch, Roll; // degrees
            internal float Offset, Speed;
            internal float Avoid, AvoidTill;
            internal float Wind, NextWind = -1f;
            internal float Unroll;        // how far out its sails are set: 0 furled to 1 set
            internal float Heave = float.NaN;
            internal float NextContact, NextCheck, FurledSince = -1f;
            internal Vector2 Velocity;
            internal int Side;
            internal bool Placed;
            internal bool Settled;
            internal float BackTo = -1f;
            internal float HoldAt = -1f;
            internal float StopGap = -1f;
            internal float Aside = float.NaN;
            internal readonly Vector2[] Beside = new Vector2[4];
            internal readonly float[] Water = { float.NaN, float.NaN, float.NaN, float.NaN };
            internal readonly TraderRep.State Rep = new TraderRep.State();
            internal int LastGood;        // the cargo it sailed in on
            internal float NextShips;
            internal bool SailsParked;
            internal int ShowStep;        // how far it has got in putting itself up
            internal Vector3 TargetReal;
            internal Quaternion TargetRot;
            internal double TX, TZ;
            internal Vector3 Apparent;
            internal float Awa;
            internal float SideFor;
            internal int[] SailSides;
            internal float[] SailSideFor;
            internal bool Goose;
            internal float GooseFor;
            internal int GooseSide;
            internal bool SquareSet;
            internal float SquareFor;
            internal float SquareUnroll;
            internal Phase TrimPhase;
            internal bool KeepHeading;
            internal bool Sternway;
            internal bool Back;
            internal float KeepFrom, AimOff;
            internal bool Astern;
            internal float AsideTill;
            internal float NextWays;
            internal float NextAlt;
            internal float NextLeave;
            internal int BesideCount;
            internal float BesideTill;
        }

        internal enum Phase
        {
            Sail,
            LegOut,
            Wait,
            LegIn,
            Moored,
            Anchored
        }

        /// <summary>
        /// Keyed by boat id.
        /// </summary>
        private static readonly Dictionary<int, Visual> shown = new Dictionary<int, Visual>();
        /// <summary>
        /// The key holds only while berth numbers stay under 1000. Berth 3 at port 12 is 12003.
        /// </summary>
        internal static readonly Dictionary<int, int> berthHolders = new Dictionary<int, int>();    // port*1000+number -> boat id
        /// <summary>
        /// Keyed by port.
        /// </summary>
        internal static readonly Dictionary<int, List<Visual>> anchorPlaces = new Dictionary<int, List<Visual>>();
        internal static readonly Dictionary<int, IslandHorizon> islandOf = new Dictionary<int, IslandHorizon>();
        internal static readonly Collider[] found = new Collider[256];
        internal static double TrafficDt;
        internal static int ShowStepsRun;                                    // how many put-up steps have run
        internal static readonly double[] ShowStepMs = new double[3];        // the longest cost of a put-up step, per step kind
        internal static readonly List<string> ClothMs = new List<string>();  // the cost of each cloth step, as it came
        private static readonly Stopwatch watch = new Stopwatch();
        internal static double LastShowMs, MaxShowMs, MaxFrameMs, LastFrameMs, BeginMs;
        internal static System.Reflection.FieldInfo windTarget;
        internal static System.Reflection.MethodInfo chaoticLerp;
        internal static bool chaoticLooked;
        private static readonly Dictionary<int, int> rankCache = new Dictionary<int, int>(); // the place in its fleet, reset when the fleet list changes
        private static object rankFleet;
        private static int rankFleetCount;
        private static readonly Dictionary<int, string> planCache = new Dictionary<int, string>(); // the build each trader wears, reset when the fleet list changes
        private static object planFleet;
        private static int planFleetCount;
        private static readonly List<BoatState> toBegin = new List<BoatState>();
        private static readonly List<Visual> stepping = new List<Visual>();
        private static readonly Plane[] frustum = new Plane[6];
        private static Transform marker;
        private static int lagSteps;
        private static bool framed;
        private static Vector3 frameLag;
        private static Vector2 framePlayer;

        internal static IEnumerable<Visual> Shown { get { return shown.Values; } }

        internal static Visual Of(int id)
        {
            Visual v;
            return shown.TryGetValue(id, out v) ? v : null;
        }

        // A ship of the player's office takes the hull set for its fleet slot; any other
        // trader is sized by the rules from its group, home and place in its fleet.
        internal static int HullOf(BoatState b)
        {
            int mine = OfficeEntry.OfficeFleet.IndexOf(b);
            if (mine >= 0)
            {
                OfficeState o = World.State.office;
                // -1 when the office keeps no hull for this slot or names one not in
                // HullData.Hulls. KeyOf then gives null and the ship is not drawn.
                return o?.fleetHull != null && mine < o.fleetHull.Length && HullData.Hulls.Contains(o.fleetHull[mine])
                    ? o.fleetHull[mine] : -1;
            }
            int place = -1;
            // The place in the fleet is worked out only when the definition offers more than one
            // hull; otherwise -1 is passed.
            if ((TraderEntry.FleetDefinitions.Look(b.group, b.home, false) ?? TraderEntry.FleetDefinitions.Look(b.group, b.home, true)) is FleetDefinition d && d.Hulls.Length > 1)
            {
                List<BoatState> fleet = World.State.fleet;
                // The ranks are kept only while the same list object holds the same number of
                // boats.
                if (!ReferenceEquals(rankFleet, fleet) || rankFleetCount != fleet.Count) { rankCache.Clear(); rankFleet = fleet; rankFleetCount = fleet.Count; }
                if (!rankCache.TryGetValue(b.id, out place)) rankCache[b.id] = place = TraderEntry.FleetDefinitions.Place(b, fleet);
            }
            return Rules.TraderHull(b.group, b.home, place);
        }

        // Which build this trader wears, picked once per fleet list.
        internal static string PlanOf(BoatState b)
        {
            List<BoatState> fleet = World.State.fleet;
            // The builds are kept only while the same list object holds the same number of boats.
            if (!ReferenceEquals(planFleet, fleet) || planFleetCount != fleet.Count) { planCache.Clear(); planFleet = fleet; planFleetCount = fleet.Count; }
            return planCache.TryGetValue(b.id, out string p) ? p : (planCache[b.id] = FindPlan(b, fleet));
        }

        private static string FindPlan(BoatState b, List<BoatState> fleet)
        {
            bool lagoon = Lagoon(b);
            var definition = TraderEntry.FleetDefinitions.Look(b.group, b.home, lagoon);
            int place = definition != null && definition.Plans.Length > 1 ? TraderEntry.FleetDefinitions.Place(b, fleet) : -1;
            return Rules.TraderPlan(b.group, b.home, lagoon, place);
        }

        private static bool Lagoon(BoatState b)
        {
            return TraderEntry.FleetDefinitions.HasLagoonRow(b.group) && b.network != null && b.network.Any(p => Rules.LagoonPort(p));
        }

        // Which pool set a trader is drawn from: the office fleet's own copy, else the build its
        // plan names if that is catalogued, else the generic set of its hull. A hull not built
        // at all has no set, so no trader of that size is drawn.
        internal static string KeyOf(BoatState b)
        {
            int hull = HullOf(b);
            if (hull < 0) return null;
            if (OfficeEntry.OfficeFleet.IndexOf(b) >= 0) return FleetCopies.FleetDrawKey(b.id, hull);
            string plan = PlanOf(b);
            return plan != null && TraderHulls.Template(plan) != null ? plan : Rules.TraderKey(null, hull);
        }

        // The helmsman is dressed in an outfit of the style its group asks for, avoiding the
        // outfits the other drawn traders already wear.
        private static void Wear(BoatState b, TraderCopy copy)
        {
            var outfits = TraderOutfits.Outfits;
            if (outfits.Count == 0 || !copy.HelmLook) return;
            int want = Rules.HelmsmanStyle(b.group, b.home, Lagoon(b));
            var taken = new HashSet<int>(TraderHulls.Copies.Where(c => !ReferenceEquals(c, copy) && c.Boat != null && c.Outfit >= 0).Select(c => c.Outfit));
            // Unity's Random.value can return exactly 1. The scale keeps the draw below 1.
            int pick = Rules.PickOutfit(want, outfits.Select(o => o.Kind).ToList(), taken, Random.value * 0.999999);
            TraderOutfits.Dress(copy, pick);
            if (pick >= 0) Plugin.Log?.LogInfo("Visible traders: trader " + b.id + " (" + b.group + ", style " + (want >= 0 ? Rules.OutfitNames[want] : "any") + ") wears outfit " + pick + " (" + (outfits[pick].Kind >= 0 ? Rules.OutfitNames[outfits[pick].Kind] : "unknown") + ", from " + outfits[pick].From + "); outfits worn by the other drawn: " + taken.Count + ".");
        }

        internal static LanePath TripOf(BoatState b)
        {
            return b.destination < 0 ? null : LaneMap.Trip(b.origin, b.destination, b.lane);
        }

        internal static bool PlaceOf(BoatState b, out Vector2 at)
        {
            at = default(Vector2);
            if (b.destination >= 0)
            {
                LanePath path = TripOf(b);
                if (path == null) return false;
                at = path.At((float)Rules.TripPlace(b.trip, b.remaining, path.Length));
                return true;
            }
            TraderHarbour h = LaneMap.HarbourOf(b.origin);
            if (h == null) return false;
            TraderBerth kept = KeptBerth(b);
            if (kept != null) { at = kept.Centre; return true; }
            // The anchorage is used only when the harbour has an anchor leg, a player exists and
            // the port is not loaded; otherwise the approach.
            at = h.AnchorLeg != null && Refs.observerMirror != null && !TraderPlaces.PortLoaded(b.origin) ? h.Anchorage : h.Approach;
            return true;
        }

        internal static void OnDepart(BoatState b, double time)
        {
            // With the lane map not loaded there are 0 lane choices.
            int choices = LaneMap.Loaded ? LaneMap.Choices(b.origin, b.destination) : 0;
            b.lane = Rules.PickLane(b.id, time, choices);
        }

        // ---- the world frame -------------------------------------------------
        // The world lag and the player's position are read once per frame while the traders
        // are stepped; outside that frame they are measured on each call.
        private static void Frame(bool on)
        {
            // The cache flag is cleared before measuring, so WorldLag and PlayerReal below really
            // measure instead of returning last frame's values. The lag is stored first because
            // PlayerReal subtracts it.
            framed = false;
            if (on)
            {
                frameLag = WorldLag();
                framePlayer = PlayerReal();
                framed = true;
            }
        }

        internal static Vector3 WorldLag()
        {
            return framed ? frameLag : MeasureLag();
        }

        // How far the shifting world has moved from where the floating origin says it is: a
        // marker parented to the shifting world is compared with the real origin.
        private static Vector3 MeasureLag()
        {
            FloatingOriginManager fom = FloatingOriginManager.instance;
            if (!fom || !Refs.shiftingWorld) return Vector3.zero;
            Vector3 origin = fom.RealPosToShiftingPos(Vector3.zero);
            if (!marker)
            {
                // The marker is made on the first call, at the origin, and parented without
                // keeping world position. That first call reports no lag.
                marker = new GameObject("EconomyOverhaul world marker").transform;
                marker.SetParent(Refs.shiftingWorld, false);
                marker.position = origin;
                lagSteps = 0;
                return Vector3.zero;
            }
            Vector3 lag = marker.position - origin;
            // Only the horizontal lag counts.
            lag.y = 0f;
            // A lag under 1 cm, a squared length of 0.0001, is taken as none.
            return lag.sqrMagnitude < 0.0001f ? Vector3.zero : lag;
        }

        // A lag that lasts more than five physics steps is taken as the marker's own drift and reset.
        private static void CheckMarker()
        {
            // Runs every physics step. After six steps in a row with a lag, the marker is put back
            // on the origin and the count starts again.
            if (WorldLag() == Vector3.zero) { lagSteps = 0; return; }
            if (++lagSteps > 5)
            {
                marker.position = FloatingOriginManager.instance.RealPosToShiftingPos(Vector3.zero);
                lagSteps = 0;
            }
        }

        internal static Vector2 PlayerReal()
        {
            if (framed) return framePlayer;
            // The lag is taken off the shifting position before it is turned into a real one.
            Vector3 real = FloatingOriginManager.instance.ShiftingPosToRealPos(Refs.observerMirror.transform.position - WorldLag());
            return new Vector2(real.x, real.z);
        }

        internal static Vector3 Shift(Vector2 real, float y = 0f)
        {
            return Shifted(new Vector3(real.x, y, real.y));
        }

        internal static Vector3 Shifted(Vector3 real)
        {
            return FloatingOriginManager.instance.RealPosToShiftingPos(real) + WorldLag();
        }

        private static Vector3 ShiftedTarget(Visual v)
        {
            // The double TX and TZ are added to the offset before the cast to float, so
            // coordinates far from the origin are not rounded before the shift.
            Vector3 offset = FloatingOriginManager.instance.outCurrentOffset;
            Vector3 lag = WorldLag();
            return new Vector3((float)(v.TX + offset.x) + lag.x, v.TargetReal.y + offset.y + lag.y, (float)(v.TZ + offset.z) + lag.z);
        }

        internal static float YawOf(Vector2 d)
        {
            // Yaw 0 is +z and 90 is +x, turning clockwise. The direction (1, 0) gives 90.
            return Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
        }

        internal static Vector2 DirOf(float yaw)
        {
            return new Vector2(Mathf.Sin(yaw * Mathf.Deg2Rad), Mathf.Cos(yaw * Mathf.Deg2Rad));
        }

        internal static Vector2 WindBlows()
        {
            Vector2 w = new Vector2(Wind.currentWind.x, Wind.currentWind.z);
            // With no wind, +z is used so a heading can still be taken from it.
            return w.sqrMagnitude > 0.0001f ? w.normalized : Vector2.up;
        }

        internal static void SettingChanged()
        {
            if (!Settings.VisibleTradersEnabled) Off();
        }

        internal static void Off()
        {
            ReleaseAll();
            TraderPool.ClearPool();
            TraderContacts.NpcBoats(false);
        }

        internal static void Reset()
        {
            ReleaseAll();
            FleetCopies.FleetAbort();
            TraderRep.Reset();
            keptBerth.Clear();
            scrambled = null;
            askedEarly = false;
            islandOf.Clear();
            TraderPlaces.islandMiss.Clear();
            failedOnce = false;
            TraderContacts.nextRegistered = 0f;
            TraderContacts.nextHulls = -1f;
            TraderContacts.hullPartOf.Clear();
            TraderContacts.npcBoatOf.Clear();
            TraderEntry.ScrambledLanes.Cancel();
            LaneMap.Use(null);
        }

        private static void ReleaseAll()
        {
            foreach (Visual v in shown.Values.ToList())
                Release(v);
            berthHolders.Clear();
            anchorPlaces.Clear();
            toBegin.Clear();
        }

        /// <summary>
        /// FrameParts.End runs even when a part throws.
        /// </summary>
        internal static void Update() { long clock = FrameParts.Now; try { UpdateParts(); TraderRep.Tick(); TraderBubble.Step(); } finally { FrameParts.End(clock, shown.Count); } }

        private static float nextScan, nextEarly;
        private static bool? scrambled;   // whether the ports are moved on this map: decided once per game
        private static bool askedEarly;   // the routes for this map were asked for while the game was still loading
        private static bool failedOnce;

        private static void AskEarly()
        {
            // Asked only once, and only while the game prepares or loads and before the map has
            // been judged.
            if (askedEarly || scrambled.HasValue || !Startup.IsPreparing && !GameState.currentlyLoading && !World.Loading) return;
            if (!FloatingOriginManager.instance || !LaneMap.Loaded || Refs.islands == null || Clock.Real < nextEarly) return;
            nextEarly = Clock.Real + 0.5f;
            double moved = TraderEntry.MapStretch.MaxMove();
            // Moves of 50 m or less count as the shipped map. The same 50 m limit decides
            // scrambled below.
            if (moved <= 50) return;   // the ports are where the shipped routes expect them
            askedEarly = true;
            Plugin.Log?.LogInfo("Visible traders: the ports are moved (by " + moved.ToString("F0") + " m) while the game " + (Startup.IsPreparing ? "prepares its economy" : "loads") + ": the routes for this map are asked for now.");
            try { TraderEntry.ScrambledLanes.Request(TraderEntry.ScrambledInput.Read()); }
            catch (Exception e) { Plugin.Log?.LogError("Visible traders: the routes for this map could not be started early (they are asked for again once play begins): " + e); }
        }

        private static void UpdateParts()
        {
            long clock = FrameParts.Now;
            TraderHulls.Poll();
            FrameParts.Add(FrameParts.Templates, clock);   // 17: the hull poll
            // TrafficDt is read and zeroed, so each frame steps exactly the time that built up
            // since the last one.
            double step = TrafficDt;
            TrafficDt = 0;
            if (!Settings.VisibleTradersEnabled || Uninstall.Prepared)
            {
                // Switched off, or the mod is being removed: nothing is left drawn.
                if (shown.Count > 0 || TraderPool.HasPool || TraderContacts.npcOff.Count > 0 || TraderContacts.NpcBoatsHidden) { long off = FrameParts.Now; Off(); FrameParts.Add(FrameParts.Release, off); }
                return;
            }
            if (!TraderHulls.Captured) return;   // no trader is drawn until the mesh sets are catalogued
            // The copies are built one step a frame, never while the game loads.
            clock = FrameParts.Now; if (!TraderPool.PoolDone && !GameState.currentlyLoading) { TraderPool.BuildStep(); FrameParts.Add(FrameParts.Build, clock); } else if (!TraderPool.LooksReady && !GameState.currentlyLoading) { TraderPool.LookStep(); FrameParts.Add(FrameParts.Looks, clock); }
            if (!World.Ready || World.Loading || Startup.BlocksGameplay || GameState.currentlyLoading || !Refs.observerMirror || !FloatingOriginManager.instance || !LaneMap.Loaded)
            { if (shown.Count > 0) ReleaseAll(); AskEarly(); return; }   // nothing new begins while anything above is not settled
            if (!scrambled.HasValue)
            {
                double moved = TraderEntry.MapStretch.MaxMove();
                scrambled = moved > 50;
                if (scrambled.Value)
                {
                    Plugin.Log?.LogInfo("Visible traders: the ports are moved (by " + moved.ToString("F0") + " m): the routes for this map are being made; no trader is drawn until they are ready.");
                    try { TraderEntry.ScrambledLanes.Request(TraderEntry.ScrambledInput.Read()); }
                    catch (Exception e) { Plugin.Log?.LogError("Visible traders: the routes for this map could not be started: " + e); }
                }
                else
                {
                    // An early request is cancelled when the map turns out not to be moved.
                    if (askedEarly) TraderEntry.ScrambledLanes.Cancel();   // the map as shipped: nothing left running in the background
                    LaneMap.Use(null);
                    Plugin.Log?.LogInfo("Visible traders: on.");
                }
            }
            if (scrambled.Value)
            {
                ScrambledMap grid = TraderEntry.ScrambledLanes.Ready;
                // The reference check makes the switch to the new routes, and its log line, happen
                // once.
                if (grid != null && !ReferenceEquals(LaneMap.Scrambled, grid)) { LaneMap.Use(grid); Plugin.Log?.LogInfo("Visible traders: the routes for this map are ready (" + (Clock.Real - TraderEntry.ScrambledLanes.RequestedAt).ToString("F1") + " s after they were asked for): traders are drawn."); }
                if (grid == null)
                {
                    // failedOnce is shared with the trader failures below, so only the first error
                    // of a game is logged. Reset clears it.
                    if (TraderEntry.ScrambledLanes.Failure != null && !failedOnce)
                    { failedOnce = true; Plugin.Log?.LogError("Visible traders: the routes for this map failed; no trader is drawn in this game: " + TraderEntry.ScrambledLanes.Failure); }
                    if (TraderContacts.npcOff.Count > 0 || TraderContacts.NpcBoatsHidden) TraderContacts.NpcBoats(false);
                    if (shown.Count > 0) ReleaseAll();
                    return;   // wait for the routes; nothing is drawn
                }
            }
            // The office fleet's copies are built once the pool is ready and nothing waits to be put up.
            if (TraderPool.PoolDone && TraderPool.LooksReady && toBegin.Count == 0) { clock = FrameParts.Now; if (FleetCopies.FleetStep()) FrameParts.Add(FrameParts.Build, clock); }

            // When every trader is hidden no scan or put-up runs, but the traders already drawn
            // are still stepped.
            clock = FrameParts.Now; bool hideAll = TraderContacts.NpcBoats(true); FrameParts.Add(FrameParts.Npc, clock);

            watch.Restart();
            try
            {
                Frame(true);
                clock = FrameParts.Now;
                // The traders wanted are scanned twice a second.
                bool scanned = false;
                if (!hideAll && Clock.Real >= nextScan) { nextScan = Clock.Real + 0.5f; Scan(); scanned = true; FrameParts.Add(FrameParts.Scan, clock); }
                // At most one trader is put up a frame, and none on a frame that scanned.
                clock = FrameParts.Now;
                // Entries already drawn are skipped. At most one Begin runs, and the entry is
                // dropped from the queue even if Begin draws nothing; the next scan queues it
                // again.
                while (!scanned && !hideAll && toBegin.Count > 0) { var w = toBegin[0]; toBegin.RemoveAt(0); if (shown.ContainsKey(w.id)) continue; Begin(w); FrameParts.Add(FrameParts.Begin, clock); break; }
                clock = FrameParts.Now; TraderPool.EnableQueued(); FrameParts.Add(FrameParts.Cloth, clock);
                float fdt = Time.deltaTime;
                // Step and Release can remove entries from shown while they run, so the loop walks
                // a copy.
                stepping.Clear(); stepping.AddRange(shown.Values);
                foreach (Visual v in stepping)
                    try { Step(v, (float)step, fdt); if (shown.ContainsKey(v.Boat.id)) Place(v); }
                    catch (Exception e) { if (!failedOnce) { failedOnce = true; Plugin.Log?.LogError("Visible traders: trader " + v.Boat.id + " failed: " + e); } Release(v); }
            }
            catch (Exception e) { if (!failedOnce) { failedOnce = true; Plugin.Log?.LogError("Visible traders: " + e); } }
            finally { Frame(false); }
            LastFrameMs = watch.Elapsed.TotalMilliseconds; if (LastFrameMs > MaxFrameMs) MaxFrameMs = LastFrameMs;
        }

        private static void Place(Visual v)
        {
            TraderCopy c = v.Copy;
            if (!c.Go) return;
            Vector3 target = ShiftedTarget(v);
            c.Go.transform.SetPositionAndRotation(target, v.TargetRot);
            // Only the first placement moves the rigidbody straight to the target. After that
            // FixedUpdate moves it with MovePosition, which keeps collisions and interpolation
            // smooth.
            if (!v.Placed && c.Body) { c.Body.position = target; c.Body.rotation = v.TargetRot; }
            v.Placed = true;
        }

        internal static void FixedUpdate()
        {
            if (!Settings.VisibleTradersEnabled || !FloatingOriginManager.instance) return;
            CheckMarker();
            if (shown.Count == 0) return;
            float fdt = Time.fixedDeltaTime;
            foreach (Visual v in shown.Values)
            {
                TraderCopy c = v.Copy;
                if (!c.Go || !c.Body || !v.Placed) continue;
                // The copy collides only when the rules say it should at its speed.
                bool wanted = Rules.CopySolid(v.Velocity.magnitude);
                // The flag is written only when it changes.
                if (c.Body.detectCollisions != wanted) c.Body.detectCollisions = wanted;
                // The body is moved to the target plus one fixed step of its velocity, so it lies
                // where the copy will be after the step.
                c.Body.MovePosition(ShiftedTarget(v) + new Vector3(v.Velocity.x, 0f, v.Velocity.y) * fdt);
                c.Body.MoveRotation(v.TargetRot);
            }
        }

        // ---- the books -------------------------------------------------------
        private static void Scan()
        {
            // Which traders are wanted: within 3,000 m of the player (3,200 m for one already
            // drawn), with a hull that has a catalogued set, and whether it is in sight.
            Vector2 player = PlayerReal();
            bool seeing = Camera.main;
            if (seeing) GeometryUtility.CalculateFrustumPlanes(Camera.main, frustum);
            var want = new List<Want>();

            void Consider(BoatState b)
            {
                Vector2 at;
                // A drawn trader is measured where its copy is, not where the economy puts it.
                if (shown.TryGetValue(b.id, out Visual drawn)) at = drawn.Pos;
                else if (!PlaceOf(b, out at)) return;
                float d = (at - player).magnitude;
                // Keeping a drawn trader out to 3,200 m but drawing a new one only within 3,000 m
                // stops it flickering in and out at the edge.
                if (d > (drawn != null ? 3200f : 3000f)) return;
                int hull = HullOf(b);
                // A drawn trader keeps the mesh set it was drawn with for this visit, even if
                // KeyOf would now name another.
                string key = drawn != null ? drawn.Key : KeyOf(b);
                if (hull < 0 || TraderHulls.Template(key) == null) return;
                want.Add(new Want { B = b, D = d, Hull = hull, Key = key, Drawn = drawn != null, Sight = seeing && (drawn != null ? InSight(drawn) : PlaceInSight(b, hull, at)) });
            }

            long clock = FrameParts.Now;
            foreach (BoatState b in World.State.fleet)
                if (!TraderEntry.Fleet.LaidUp(b))
                    Consider(b);
            var extra = World.State.playerFleet;
            if (extra != null)
                foreach (BoatState b in extra)
                    Consider(b);
            FrameParts.Add(FrameParts.ScanPlaces, clock);   // 4: the walk over the whole fleet
            // Per pool set, the rules pick which of the wanted are drawn.
            var keep = new HashSet<int>();
            // Each mesh set has its own cap from Rules.TraderPool, so the pick is made per set.
            foreach (var pool in want.GroupBy(w => w.Key))
            {
                List<Want> list = pool.ToList();
                bool[] make = Rules.PickDrawn(list.Select(w => (double)w.D).ToList(), list.Select(w => w.Drawn).ToList(), list.Select(w => w.Sight).ToList(), Rules.TraderPool(pool.Key));
                for (int i = 0; i < list.Count; i++)
                    if (make[i]) keep.Add(list[i].B.id);
            }
            // Those no longer picked are given back.
            clock = FrameParts.Now;
            // A copy is taken because Release removes from shown.
            foreach (Visual v in shown.Values.Where(x => !keep.Contains(x.Boat.id)).ToList())
                Release(v);
            FrameParts.Add(FrameParts.Release, clock);   // 5: release

            // The new ones are put up nearest first.
            toBegin.Clear();
            // The queue is rebuilt each scan, nearest first.
            foreach (Want w in want.OrderBy(x => x.D))
                if (keep.Contains(w.B.id) && !shown.ContainsKey(w.B.id)) toBegin.Add(w.B);

            clock = FrameParts.Now;
            TraderSailing.ReadStorms();
            foreach (Visual v in shown.Values)
            {
                bool lit = TraderSailing.Lit(v.Pos);
                if (v.Copy.Lit != lit) TraderPool.SetLit(v.Copy, lit);
                SetDeck(v);
            }
            FrameParts.Add(FrameParts.LitCargo, clock);   // 6: deck and lights of the traders already drawn
        }

        // What the copy's deck shows: the cargo it carries, or the one it sailed in on while it lies in port.
        private static void SetDeck(Visual v)
        {
            BoatState b = v.Boat;
            // With no goods the deck good is 0.
            int seen = b.goods != null && b.goods.Length > 0 ? Rules.MainGood(b.goods) : 0;
            // LastGood changes only while a trip is set, so in port it still holds the cargo the
            // ship came in with.
            if (b.destination >= 0) v.LastGood = seen;
            TraderPool.SetCargo(v.Copy, Rules.DeckGood(seen, b.destination < 0, v.Settled, v.LastGood));
        }

        // Whether a drawn copy is in the main camera's view.
        private static bool InSight(Visual v)
        {
            if (!v.Copy.Go || !v.Copy.Shown) return false;   // mid put-up: not visible yet
            float span = Mathf.Max(v.Size.x, v.Size.y);
            // The box is centred 12 m above the copy and is 30 m tall, from 3 m below to 27 m
            // above, the hull's longer side wide.
            var bounds = new Bounds(v.Copy.Go.transform.position + Vector3.up * 12f, new Vector3(span, 30f, span));
            return GeometryUtility.TestPlanesAABB(frustum, bounds);
        }

        // Whether a trader not yet drawn would be in view: in port, anywhere from the approach
        // over the anchorage to its berths; at sea, around its place on the track.
        private static bool PlaceInSight(BoatState b, int hull, Vector2 at)
        {
            Vector2 size = HullData.Size(hull);
            float span = Mathf.Max(size.x, size.y);
            TraderHarbour h = b.destination < 0 ? LaneMap.HarbourOf(b.origin) : null;
            Bounds bounds;
            if (h != null)
            {
                bounds = new Bounds(Shift(h.Approach, 12f), new Vector3(span, 30f, span));
                // The anchorage box is widened by the anchor radius on each side.
                float anchorSpan = span + 2f * h.AnchorRadius;
                bounds.Encapsulate(new Bounds(Shift(h.Anchorage, 12f), new Vector3(anchorSpan, 30f, anchorSpan)));
                foreach (TraderBerth berth in h.Berths) bounds.Encapsulate(new Bounds(Shift(berth.Centre, 12f), new Vector3(span, 30f, span)));
            }
            else bounds = new Bounds(Shift(at, 12f), new Vector3(span + 120f, 30f, span + 120f));
            return GeometryUtility.TestPlanesAABB(frustum, bounds);
        }

        private static bool SetTrip(Visual v)
        {
            BoatState b = v.Boat;
            LanePath path = TripOf(b);
            if (path == null) return false;
            v.Path = path; v.From = b.origin; v.To = b.destination;
            return true;
        }

        private static void Begin(BoatState b)
        {
            var timer = Stopwatch.StartNew();
            int hull = HullOf(b);
            string key = KeyOf(b);
            TraderCopy t = TraderPool.Take(key);
            // With no copy in the pool nothing is drawn this time.
            if (t == null) return;                  // a build is drawn only once its copy is in the pool
            var v = new Visual { Boat = b, Copy = t, Hull = hull, Key = key, Class = Rules.HullClass(hull), Size = HullData.Size(hull), Draft = HullData.Draft(hull) };
            if (b.destination >= 0)
            {
                if (!SetTrip(v)) return;
                v.Phase = Phase.Sail;
                v.S = (float)Rules.TripPlace(b.trip, b.remaining, v.Path.Length);
                Vector2 dir = v.Path.Direction(v.S, v.Size.x * 0.5f);
                // The offset is the lane share times half the lane width. A positive offset puts
                // it to the right of the track: heading +z, the side is +x.
                v.Offset = (float)Rules.LaneShare(b.id) * SeaHalf(v);
                v.Pos = v.Path.At(v.S) + new Vector2(dir.y, -dir.x) * v.Offset;
                v.Yaw = YawOf(dir);
                v.Unroll = 1f;
            }
            else
            {
                TraderHarbour h = LaneMap.HarbourOf(b.origin);
                if (h == null) return;
                v.Port = b.origin;
                TraderBerth kept = KeptBerth(b);
                // A kept berth is taken again only if no other boat holds it, no ship lies in it,
                // it is not kept for the player, and, when only the fleet may use it, the office
                // allows this ship there.
                if (kept != null && (!berthHolders.TryGetValue(kept.Port * 1000 + kept.Number, out int by) || by == b.id)
                    && !TraderPlaces.ShipIn(kept) && !TraderRep.KeptFor(v, kept)
                    && (!kept.FleetOnly || OfficeEntry.OfficeFleet.WharfBerth(b, kept.Port)))
                { TraderPlaces.FreePlace(v); v.Berth = kept; berthHolders[kept.Port * 1000 + kept.Number] = b.id; v.Phase = Phase.Moored; v.Pos = kept.Centre; v.Yaw = TraderPlaces.BerthYaw(kept, YawOf(kept.InLeg.Direction(kept.InLeg.Length, 10f))); }
                else if (TraderPlaces.TakePlace(v, h, TraderPlaces.PortLoaded(b.origin), false))
                {
                    if (v.Berth != null) { v.Phase = Phase.Moored; v.Pos = v.Berth.Centre; v.Yaw = TraderPlaces.BerthYaw(v.Berth, YawOf(v.Berth.InLeg.Direction(v.Berth.InLeg.Length, 10f))); }
                    else { v.Phase = Phase.Anchored; v.Yaw = YawOf(-WindBlows()); v.Pos = TraderPlaces.AnchorPoint(v, h); }
                }
                else { v.Phase = Phase.Wait; v.Yaw = YawOf(-WindBlows()); v.Pos = TraderPlaces.WaitPoint(v, h); }
                v.Unroll = Rules.SailsOut(t.Template.AllSquare, false, v.Phase == Phase.Moored || v.Phase == Phase.Anchored) ? 1f : 0f;
            }
            t.Boat = b;
            shown[b.id] = v;
            Wear(b, t);
            // Placed false makes the first Place move the rigidbody straight to the target. The
            // put-up starts again from its first step.
            v.Placed = false;
            v.ShowStep = 0;
            TraderSailing.Pose(v, 0, 0, true);
            // A trader drawn in port is settled at once.
            if (b.destination < 0) v.Settled = true;
            TraderSailing.ReadStorms();
            TraderPool.SetLit(t, TraderSailing.Lit(v.Pos));          // a storm in progress when it is shown
            SetDeck(v);
            TraderSailing.Trim(v, (v.Unroll > 0.5f), 0f, 1f, true);
            Place(v);
            BeginMs = Math.Max(BeginMs, timer.Elapsed.TotalMilliseconds);
        }

        // ---- what the system keeps -------------------------------------------

        // The berth a trader lay at when it was given back: it goes back to the same berth when it
        // is drawn again, as long as it is still at that port and has not worked on since.
        private static readonly Dictionary<int, Kept> keptBerth = new Dictionary<int, Kept>();

        private static TraderBerth KeptBerth(BoatState b)
        {
            if (b.destination >= 0 || !keptBerth.TryGetValue(b.id, out Kept k)) return null;
            // A kept berth is dropped once the ship has left that port or its remaining time has
            // grown, a sign it has worked on since. 1e-6 absorbs rounding.
            if (k.Berth.Port != b.origin || b.remaining > k.Remaining + 1e-6)
            { keptBerth.Remove(b.id); return null; }
            return k.Berth;
        }

        private static void Release(Visual v)
        {
            // A trader moored at its berth keeps that berth for when it is drawn again.
            if (v.Phase == Phase.Moored && v.Berth != null && v.Boat.destination < 0)
                keptBerth[v.Boat.id] = new Kept { Berth = v.Berth, Remaining = v.Boat.remaining };
            else keptBerth.Remove(v.Boat.id);
            TraderPlaces.FreePlace(v);
            shown.Remove(v.Boat.id);
            TraderPool.Give(v.Copy);
        }

        // A drawn trader's progress is carried over into the economy: the seconds walked here are
        // the seconds the economy counts for it. Returns whether the drawn trader accounted for them.
        internal static bool Clocked(BoatState b, double dt)
        {
            Visual v;
            // false: the drawn trader did not account for these seconds.
            if (shown.Count == 0 || !shown.TryGetValue(b.id, out v)) return false;
            try
            {
                float walk = (float)(v.Speed * dt);
                switch (v.Phase)
                {
                    case Phase.Sail:
                        // Sail: the trip the drawn ship has measured.
                        if (b.destination < 0 || v.Path == null || b.origin != v.From || b.destination != v.To) return false;
                        // S is a float, so it is rounded far along a long trip: at 40,000 m a
                        // float steps by about 0.004 m, and a smaller walk would be lost. While S
                        // still equals the value written here last time, the double SExact is
                        // carried forward instead. Once anything else has set S, such as a new
                        // trip or a start at 0, that S is taken.
                        double ds = Math.Max(0, Math.Min((v.S == v.SKept ? v.SExact : v.S) + walk, v.Path.Length));
                        v.SExact = ds; v.S = v.SKept = (float)ds;
                        // The economy's remaining time is derived from the distance the drawn ship
                        // has measured, so the two cannot drift apart while it is drawn.
                        b.remaining = Rules.TripRemaining(b.trip, ds, v.Path.Length);
                        return true;
                    case Phase.LegOut:
                        // Backing walks U down but never below BackTo.
                        v.U = v.Back ? Mathf.Max(v.BackTo, v.U - walk) : Mathf.Clamp(v.U + walk, 0f, v.Leg.Length);
                        // The trip does not count down until the leg out of the port is walked.
                        if (b.destination >= 0) { b.remaining = b.trip; return true; }
                        return Rules.WaitHeld(true, v.Settled);
                    case Phase.LegIn:
                        // LegIn: slowing down over the last 30 m.
                        v.U = v.Back ? Mathf.Max(v.BackTo, v.U - walk) : Mathf.Clamp(v.U + walk * Mathf.Clamp((v.Leg.Length - v.U) / 30f, 0.25f, 1f), 0f, v.Leg.Length);
                        return Rules.WaitHeld(b.destination < 0, v.Settled);
                    case Phase.Wait:
                        return Rules.WaitHeld(b.destination < 0, v.Settled);
                    case Phase.Moored:
                    case Phase.Anchored:
                        // Moored or Anchored: held still; a departed trip waits until the ship is out
                        if (b.destination >= 0) { b.remaining = b.trip; return true; }
                        return false;
                }
                return false;
            }
            catch { return false; }
        }

        // ---- the sailing -----------------------------------------------------
        private static void Step(Visual v, float dt, float fdt)
        {
            BoatState b = v.Boat;
            long clock = FrameParts.Now;
            // One put-up step a frame, so the copy is shown piece by piece.
            if (v.ShowStep < TraderPool.ShowSteps(v.Copy) && TraderPool.MayStep(v.Copy, v.ShowStep)) { var clk = Stopwatch.StartNew(); TraderPool.ShowStep(v.Copy, v.ShowStep); double ms = clk.Elapsed.TotalMilliseconds; int kind = TraderPool.StepKind(v.Copy, v.ShowStep); ShowStepMs[kind] = Math.Max(ShowStepMs[kind], ms); LastShowMs = ms; if (ms > MaxShowMs) MaxShowMs = ms; if (kind == 1 && ClothMs.Count < 60) ClothMs.Add("hull " + v.Hull + " trader " + b.id + " cloth " + v.ShowStep + " of " + v.Copy.Cloths.Length + ": " + ms.ToString("F2") + " ms"); v.ShowStep++; ShowStepsRun++; FrameParts.Add(FrameParts.Show, clock); }   // 9: the put-up steps
            clock = FrameParts.Now;
            // Each trader reads its wind every 2 s.
            if (Clock.Now >= v.NextWind) { v.NextWind = Clock.Now + 2f; v.Wind = TraderSailing.Strength(v.Pos); }
            FrameParts.Add(FrameParts.Wind, clock);   // 10: the wind read
            clock = FrameParts.Now;
            // The economy moved the trader on: arrived, or on another trip.
            if (v.Phase == Phase.Sail && b.destination < 0) Arrived(v);
            else if (v.Phase == Phase.Sail && (b.origin != v.From || b.destination != v.To))
            {
                // Another trip: it jumps to that trip's place. Without a lane it is given back.
                if (!SetTrip(v)) { Release(v); return; }
                v.S = (float)Rules.TripPlace(b.trip, b.remaining, v.Path.Length);
            }

            // Leaving is tried only with a trip set and once NextLeave has passed. A false from
            // Leave means the trader is given back.
            if (b.destination >= 0 && Clock.Now >= v.NextLeave)
                if (v.Phase == Phase.Wait || v.Phase == Phase.LegIn || v.Phase == Phase.Moored || v.Phase == Phase.Anchored)
                    if (!Leave(v))
                    {
                        Release(v);
                        return;
                    }

            // 1 cm of tolerance.
            if (v.Back && v.U <= v.BackTo + 0.01f) TraderPlaces.EndBack(v);            // backed up as far as it should
            // At the end of the leg out it goes to sea from 0 if it has a trip. Otherwise, as
            // after yielding a berth, it waits again in port.
            if (v.Phase == Phase.LegOut && !v.Back && v.U >= v.Leg.Length - 0.01f)     // the leg out of the port is walked
            {
                if (b.destination >= 0)
                {
                    TraderPlaces.FreePlace(v);
                    v.Rep.ToAnchor = false;
                    if (!SetTrip(v)) { Release(v); return; }
                    v.Phase = Phase.Sail;
                    v.S = 0f;
                }
                else
                {
                    TraderPlaces.FreePlace(v);
                    v.Phase = Phase.Wait;
                    // 0 makes the wait check run on the next frame.
                    v.NextCheck = 0f;
                }
            }
            FrameParts.Add(FrameParts.Trips, clock);   // 11: the trip changes

            clock = FrameParts.Now;
            if (v.Phase == Phase.Wait && b.destination < 0 && Clock.Now >= v.NextCheck)
            {
                v.NextCheck = Clock.Now + 1f;
                TraderHarbour h = LaneMap.HarbourOf(v.Port);
                // A waiting trader takes a berth or an anchorage place when one is free.
                if (h != null && TraderPlaces.TakePlace(v, h, TraderPlaces.PortLoaded(v.Port) && !v.Rep.ToAnchor, true))
                { v.Rep.ToAnchor = false; StartLeg(v, v.Berth != null ? v.Berth.In(v.Way) : h.AnchorIn(v.Way), v.Way, Phase.LegIn); }
                else if (h == null || h.AnchorLeg == null && (h.Berths.Count == 0 || !TraderPlaces.PortLoaded(v.Port))) v.Settled = true;
            }

            if (v.Phase == Phase.LegIn && !v.Back && v.U >= v.Leg.Length - 0.01f)      // in at its berth or anchorage place
            { v.Phase = v.Berth != null ? Phase.Moored : Phase.Anchored; v.Settled = true; v.HoldAt = -1f; }
            if ((v.Phase == Phase.LegIn || v.Phase == Phase.LegOut) && Clock.Now >= v.NextWays) TraderPlaces.Ways(v);
            // This check runs every 2 s.
            if (v.Phase == Phase.LegIn && !v.Back && b.destination < 0 && Clock.Now >= v.NextCheck)   // the place it walks to was taken: it backs out
            {
                v.NextCheck = Clock.Now + 2f;
                TraderHarbour h = LaneMap.HarbourOf(v.Port);
                if (v.Berth != null && (TraderPlaces.ShipIn(v.Berth) || TraderRep.KeptFor(v, v.Berth))) TraderPlaces.GoBack(v, 0f);
                else if (v.Berth == null && v.Slot >= 0 && h != null && TraderPlaces.PlaceHeld(v, h, v.AnchorAt) && !TraderPlaces.MovePlace(v, h)) TraderPlaces.GoBack(v, 0f);
            }
            if (v.Phase == Phase.Moored && b.destination < 0 && Clock.Now >= v.NextCheck)   // a ship put in at its berth: it leaves
            {
                v.NextCheck = Clock.Now + 2f;
                // OutWay gives 0 when no way out is clear; then it stays.
                int way = TraderPlaces.ShipIn(v.Berth) ? TraderContacts.OutWay(v, 0) : 0;
                if (way > 0) { LanePath leg = v.Berth.Out(way); TraderPlaces.FreePlace(v); StartLeg(v, leg, way, Phase.LegOut); }
            }
            if (v.Phase == Phase.Moored && TraderRep.YieldDue(v)) YieldBerth(v);   // the player's ship wants the berth
            if (v.Phase == Phase.Anchored && b.destination < 0 && Clock.Now >= v.NextCheck)   // an anchored trader moves to a berth that comes free
            {
                v.NextCheck = Clock.Now + 2f;
                TraderHarbour h = LaneMap.HarbourOf(v.Port);
                int at = 0;
                int way = h != null && h.AnchorLeg != null && TraderPlaces.PortLoaded(v.Port) ? TraderPlaces.FreeBerthWay(v, h, out at, null, 0, true) : -1;
                // at 3 means the berth is reached by its direct way, and the value returned is
                // then the berth's index. Any other free berth is reached by going out and round.
                if (way >= 0 && at == 3)
                { TraderPlaces.FreePlace(v); v.Berth = h.Berths[way]; berthHolders[h.Port * 1000 + v.Berth.Number] = v.Boat.id; StartLeg(v, v.Berth.Direct, 3, Phase.LegIn); }
                else if (way >= 0) { int outWay = TraderContacts.OutWay(v, 0); if (outWay > 0) StartLeg(v, h.AnchorOut(outWay), outWay, Phase.LegOut); }
                else if (v.Shares && h != null)   // a shared anchorage place: it looks for one of its own
                {
                    // It first looks for a place of its own. It shares again only if no unshared
                    // holder lies on the same spot, within 0.1 m.
                    if (TraderPlaces.FindPlace(v, h, out Vector2 a2, out bool s2, false)) { v.AnchorAt = a2; v.Shares = false; }
                    else if (!anchorPlaces[v.Port].Any(o => !o.Shares && (o.AnchorAt - v.AnchorAt).sqrMagnitude < 1e-2f) && TraderPlaces.FindPlace(v, h, out Vector2 a3, out bool s3, true)) { v.AnchorAt = a3; v.Shares = s3; }
                }
            }

            FrameParts.Add(FrameParts.Berths, clock);   // 12: the phase walk
            clock = FrameParts.Now;
            // Its speed right now: its pace, trimmed by the wind over it.
            v.Speed = (float)Rules.TraderSpeed(b.speed, v.Wind, Vector2.Dot(DirOf(v.Yaw), WindBlows()));
            // The speed from the wind is kept before the phase below can zero it.
            float objective = v.Speed;
            // Only at sea and on port legs does it move.
            if (v.Phase != Phase.Sail && v.Phase != Phase.LegOut && v.Phase != Phase.LegIn) v.Speed = 0f;
            else if (v.Phase != Phase.Sail && !v.Back)
            {
                if (v.HoldAt >= 0f) v.Speed = 0f;
                else if (v.StopGap >= 0f) v.Speed = (float)Rules.InPortSpeed(v.Speed, v.StopGap);
            }
            v.Speed = TraderRep.Speed(v, v.Speed, objective, dt);
            if (v.Phase == Phase.LegIn || v.Phase == Phase.LegOut)
            {
                // On a port leg it slows while its heading is off the leg, and more so in a turn
                // where it keeps its heading or goes astern.
                if (v.Leg.OnStraight(v.U))
                    v.Speed *= (float)(Rules.StraightSlow(v.AimOff) * TraderPlaces.StraightShare(v));

                else v.Speed *= (float)(Rules.TurnSlow(v.AimOff) * ((v.KeepHeading || v.Sternway) ? 0.5 : 1));
            }
            if (Clock.Now >= v.NextShips) { TraderContacts.SaleShips(v); FrameParts.Add(FrameParts.SaleShips, clock); clock = FrameParts.Now; }
            if (Clock.Now >= v.NextContact) { TraderContacts.Contacts(v, v.Phase == Phase.Sail || v.Phase == Phase.LegOut || v.Phase == Phase.LegIn); FrameParts.Add(FrameParts.Contacts, clock); clock = FrameParts.Now; }

            TraderSailing.Pose(v, dt, fdt, false);
            FrameParts.Add(FrameParts.Pose, clock);   // 15: the pose
            clock = FrameParts.Now;
            TraderSailing.Sails(v, dt, fdt);
            FrameParts.Add(FrameParts.Sails, clock);   // 16: the sails
        }

        private static void Arrived(Visual v)
        {
            v.Phase = Phase.Wait;
            v.Port = v.Boat.origin;
            v.Path = null; v.Leg = null;
            v.NextCheck = 0f;
            v.Settled = false;
        }

        // The trader sets off on its trip: from waiting straight to sea, from a berth or the
        // anchorage out along a port leg, from a leg in back out along it.
        private static bool Leave(Visual v)
        {
            TraderHarbour h = LaneMap.HarbourOf(v.Port);
            switch (v.Phase)
            {
                case Phase.Wait:
                    TraderPlaces.FreePlace(v);
                    if (!SetTrip(v)) return false;
                    v.Phase = Phase.Sail;
                    v.S = 0f;
                    return true;
                case Phase.Moored:
                case Phase.Anchored:
                    // An anchored trader with no anchor leg cannot leave by a leg, so it is given
                    // back.
                    if (v.Phase == Phase.Anchored && (h == null || h.AnchorLeg == null)) { TraderPlaces.FreePlace(v); return false; }
                    int way = TraderContacts.OutWay(v, 0);
                    // true keeps it drawn while it waits.
                    if (way == 0) { v.NextLeave = Clock.Now + 1f; return true; }   // no way out is clear: tried again in a second
                    StartLeg(v, v.Phase == Phase.Moored ? v.Berth.Out(way) : h.AnchorOut(way), way, Phase.LegOut);
                    break;
                case Phase.LegIn:
                    if (v.Way == 3)   // the direct way: back out along it first
                    { if (!v.Back) TraderPlaces.GoBack(v, 0f); v.NextLeave = Clock.Now + 1f; }
                    else
                    {
                        // It leaves from where it is on the leg, walking it back out.
                        LanePath back = v.Leg;
                        float at = v.U;
                        TraderPlaces.FreePlace(v);
                        // The reversed leg starts where it stands. On a 200 m leg walked to 150 m
                        // it starts at 50 m.
                        StartLeg(v, back.Reversed(), v.Way, Phase.LegOut, Mathf.Max(0, back.Length - at));
                    }
                    break;
            }
            return true;
        }

        private static void StartLeg(Visual v, LanePath leg, int way, Phase phase, float u = 0f)
        {
            v.Leg = leg; v.Way = way; v.U = u; v.Phase = phase;
            // Any backing, hold or stop from the last leg is cleared.
            v.Back = v.Astern = false; v.BackTo = v.HoldAt = v.StopGap = -1f;
            v.Aside = float.NaN;
            v.NextWays = 0f;
            // On a straight the turn is taken against the straight's yaw. Elsewhere it is taken
            // against the leg's direction one hull span ahead.
            float turn = Mathf.Abs(Mathf.DeltaAngle(v.Yaw, leg.OnStraight(u) ? TraderPlaces.StraightYaw(v) : YawOf(leg.Direction(u, Span(v)))));
            bool room = TurnRoomAt(v, leg, u);
            // Over 10° without room it keeps its heading; over 90° it goes astern.
            v.KeepHeading = !room && turn > 10f;       // no room to turn: it keeps its heading
            v.KeepFrom = u; v.Sternway = !room && turn > 90f; v.AimOff = 0f;   // and goes astern when the leg points behind it
        }

        // The hull length it keeps along the lanes.
        internal static float Span(Visual v) { return Mathf.Max(8f, v.Size.x * 0.6f); }

        // Whether the leg has room for the hull to turn at u.
        internal static bool TurnRoomAt(Visual v, LanePath leg, float u)
        { leg.WidthAt(u, out float w, out float g); return Rules.TurnRoom(leg.RoomAt(u), w, g, v.Size.x, v.Size.y); }

        // Half the width of the sea lane at its place on the track, eased near the ports.
        internal static float SeaHalf(Visual v) { return LaneMap.HalfWidth(v.Path.At(v.S)) * (float)Rules.LaneEase(v.S, v.Path.Length); }

        // ---- the berthed yield -----------------------------------------------

        // The player's ship wants this trader's berth: the trader goes to the anchorage, back
        // along its direct way when that is clear, else out by a way to sea and round to the
        // anchorage.
        private static void YieldBerth(Visual v)
        {
            TraderHarbour h = LaneMap.HarbourOf(v.Port);
            TraderBerth b = v.Berth;
            if (h == null || b == null || h.AnchorLeg == null) return;
            string how;
            // The direct way is checked reversed because the ship walks it backwards.
            if (b.Direct != null && TraderContacts.WayClear(v, b.Direct.Reversed(), true))
            {
                TraderPlaces.FreePlace(v);
                // Way 3 is the direct way.
                StartLeg(v, b.Direct, 3, Phase.LegIn, b.Direct.Length);   // at the berth end of its direct way, then backs down it
                TraderPlaces.GoBack(v, 0f);
                how = "back along its direct way to the anchorage";
            }
            else
            {
                int way = TraderContacts.OutWay(v, 0);
                if (way == 0) return;   // no way out is clear
                LanePath leg = b.Out(way);
                TraderPlaces.FreePlace(v);
                StartLeg(v, leg, way, Phase.LegOut);
                v.Rep.ToAnchor = true;   // it comes back in to the anchorage
                how = "out by its way " + way + ", then to the anchorage";
            }
            TraderBubble.Say(v, 4, -1);
            Plugin.Log?.LogInfo("Trader reputation: trader " + v.Boat.id + " (" + v.Boat.group + ", hull " + v.Hull + ") yields berth " + b.Number + " at port " + v.Port + " to the player: " + how + ".");
        }

        // A trader wanted by a scan.
        private sealed class Want { internal BoatState B; internal float D; internal int Hull; internal string Key; internal bool Drawn, Sight; }

        // A berth kept for a trader that was given back while moored.
        private sealed class Kept { internal TraderBerth Berth; internal double Remaining; }
    }
}
