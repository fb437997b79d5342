/*
 * Draws the economy's trading boats as physical ship copies near the player and drives them so
 * they match the simulated fleet. A scan every half second picks which fleet boats to draw for
 * each hull template, within range and the pool's limit, and queues new ones; at most one copy is
 * begun per frame. Each frame every drawn copy steps through its phases: sailing a lane, taking a
 * leg into or out of a harbour, waiting off the approach, mooring at a berth or lying at an anchor
 * slot. Static tables of berth holders, anchor-slot claims and kept berths are shared by all
 * copies, so a boat frees its old place before it claims a new one. Positions are kept in real
 * coordinates and converted into the shifting world when applied, by transform in Update and by
 * rigidbody in FixedUpdate. Clocked lets a drawn copy drive its boat's trip progress in place of
 * the economy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    /// <summary>
    /// All state is static and keyed by the economy boat's id, so one boat has at most one drawn
    /// copy at a time.
    /// </summary>
    internal static class VisibleTraders
    {
        /// <summary>
        /// Sail follows the lane Path by distance S; LegOut and LegIn follow the harbour Leg by
        /// distance U; Wait lies off the approach; Moored lies at Berth; Anchored lies at anchor
        /// Slot.
        /// </summary>
        internal enum Phase { Sail, LegOut, Wait, LegIn, Moored, Anchored }

        /// <summary>
        /// The per-copy state of one drawn trader, created in Begin and dropped in Release; every
        /// position in it is in real (unshifted) coordinates on the x-z plane.
        /// </summary>
        internal sealed class Visual
        {
            internal BoatState Boat;
            internal TraderCopy Copy;
            /// <summary>
            /// Hull index from HullOf; Class is derived from it and is used to choose berths and
            /// set turn and tilt rates.
            /// </summary>
            internal int Hull;
            internal int Class;
            internal string Key;
            /// <summary>
            /// Hull length in x and beam in y, in metres; Pose, the boxes and the slot spacing all
            /// read it that way.
            /// </summary>
            internal Vector2 Size;
            internal float Draft;
            internal Phase Phase;
            internal LanePath Path;
            /// <summary>
            /// Distance along Path; Clocked advances it by speed times the economy's dt and clamps
            /// it to the path's length.
            /// </summary>
            internal float S;
            /// <summary>
            /// From, To and Lane record the trip the current Path was built for; Step compares them
            /// with the boat to notice a new trip and rebuild the path.
            /// </summary>
            internal int From = -1;
            internal int To = -1;
            internal int Lane = -1;
            internal LanePath Leg;
            /// <summary>
            /// Distance along Leg; it shrinks toward BackTo while backing and grows toward the
            /// leg's length otherwise.
            /// </summary>
            internal float U;
            internal TraderBerth Berth;
            /// <summary>
            /// Index 0 to 2 into the port's three anchor slots, or -1 when the boat holds no slot.
            /// </summary>
            internal int Slot = -1;
            internal int Port = -1;
            /// <summary>
            /// Which way in or out of the harbour the current leg uses: 1 or 2, or 3 for the direct
            /// leg from the anchorage to a berth.
            /// </summary>
            internal int Way = 1;
            internal Vector2 Pos;
            internal float Yaw;
            internal float Pitch;
            internal float Roll;
            /// <summary>
            /// Sideways displacement from the path or leg line, positive toward starboard since
            /// Across gives the right-hand perpendicular.
            /// </summary>
            internal float Offset;
            /// <summary>
            /// Extra lateral shift set by Contacts when something lies ahead; it is held until
            /// AvoidTill and then eased back to zero.
            /// </summary>
            internal float Avoid;
            internal float AvoidTill;
            /// <summary>
            /// Starts at -1 so the first Step reads the wind at once.
            /// </summary>
            internal float NextWind = -1f;
            /// <summary>
            /// How far the sails are set, 0 furled to 1 fully set; it moves at 0.15 per second.
            /// </summary>
            internal float Unroll;
            internal float Speed;
            internal float Wind;
            internal float NextContact;
            internal float NextCheck;
            /// <summary>
            /// Real-world velocity from the last Pose, (new position minus old) divided by the
            /// frame's delta time; FixedUpdate leads the body with it and Rules.CopySolid judges
            /// from its magnitude.
            /// </summary>
            internal Vector2 Velocity;
            /// <summary>
            /// Leeward side the sails stand on, 0 when no side is chosen.
            /// </summary>
            internal int Side;
            /// <summary>
            /// False until Place has put the copy there; while false, Place teleports the rigidbody
            /// and FixedUpdate leaves the body alone.
            /// </summary>
            internal bool Placed;
            /// <summary>
            /// True once the boat has reached its berth or anchorage or is standing by;
            /// Rules.WaitHeld and the deck cargo read it.
            /// </summary>
            internal bool Settled;
            /// <summary>
            /// Main good of the last trip, updated only while the boat has a destination, so in
            /// port the deck can still show what it carried.
            /// </summary>
            internal int LastGood;
            internal float NextShips;
            internal bool SailsParked;
            /// <summary>
            /// NaN forces the next Pose to take the water height directly rather than easing toward
            /// it.
            /// </summary>
            internal float Heave = float.NaN;
            internal float FurledSince = -1f;
            /// <summary>
            /// Number of show slices already run for this copy; Step runs one more per frame until
            /// TraderHulls.ShowSteps is reached.
            /// </summary>
            internal int ShowStep;
            /// <summary>
            /// TargetReal and TargetRot are Pose's output, applied by Place each frame and by
            /// FixedUpdate each physics step.
            /// </summary>
            internal Vector3 TargetReal;
            internal Quaternion TargetRot;
            /// <summary>
            /// Apparent wind as the true wind scaled by strength minus the boat's own motion; Awa
            /// is its signed angle off the bow in degrees.
            /// </summary>
            internal Vector3 Apparent;
            internal float Awa;
            internal float SideFor;
            /// <summary>
            /// Per-sail side and the time each sail's side has been past its limit, resized in Trim
            /// to the copy's sail slot count.
            /// </summary>
            internal int[] SailSides;
            internal float[] SailSideFor;
            internal bool Goose;
            internal float GooseFor;
            internal int GooseSide;
            internal bool SquareSet;
            internal float SquareFor;
            internal float SquareUnroll;
            internal Phase TrimPhase;
            internal bool Back;
            internal bool Astern;
            /// <summary>
            /// BackTo is the leg distance a backing boat stops at, HoldAt the distance it holds at,
            /// StopGap the free distance ahead of the bow to a block; -1 means unset.
            /// </summary>
            internal float BackTo = -1f;
            internal float HoldAt = -1f;
            internal float StopGap = -1f;
            /// <summary>
            /// Lateral place across the leg suggested by the way check, NaN when none; it applies
            /// until AsideTill.
            /// </summary>
            internal float Aside = float.NaN;
            internal float AsideTill;
            internal float NextWays;
            internal float NextAlt;
            internal float NextLeave;
            /// <summary>
            /// Directions toward up to four player hulls overlapping this one, filled by Beside;
            /// BesideCount says how many are valid and BesideTill how long they hold.
            /// </summary>
            internal readonly Vector2[] Beside = new Vector2[4];
            internal int BesideCount;
            internal float BesideTill;
            /// <summary>
            /// Last good water heights fore, aft, to port and to starboard; NaN means no sample has
            /// succeeded yet.
            /// </summary>
            internal readonly float[] Water = { float.NaN, float.NaN, float.NaN, float.NaN };
        }

        /// <summary>
        /// One fleet boat considered in a scan: its distance to the player, hull, template key,
        /// whether it is drawn already and whether it is in the camera's view.
        /// </summary>
        private sealed class Want
        {
            internal BoatState B;
            internal float D;
            internal int Hull;
            internal string Key;
            internal bool Drawn;
            internal bool Sight;
        }

        /// <summary>
        /// The berth a boat lay at when released, and the boat's remaining value then, used by
        /// KeptBerth to put it back in the same berth.
        /// </summary>
        private sealed class Kept { internal TraderBerth Berth; internal double Remaining; }

        /// <summary>
        /// Economy time gathered between frames; UpdateParts takes it and resets it to zero, so
        /// each step is applied once.
        /// </summary>
        internal static double TrafficDt;
        private static float nextScan;
        /// <summary>
        /// Null until the first ready frame of a game checks the map; true means no trader is drawn
        /// for the rest of that game.
        /// </summary>
        private static bool? scrambled;
        /// <summary>
        /// Only the first error is logged, so a failure repeating every frame does not flood the
        /// log.
        /// </summary>
        private static bool failedOnce;
        private static FieldInfo windTarget;
        private static MethodInfo chaoticLerp;
        private static bool chaoticLooked;
        internal static double LastShowMs;
        internal static double MaxShowMs;
        internal static double MaxFrameMs;
        internal static double LastFrameMs;
        internal static double BeginMs;
        internal static int ShowStepsRun;
        /// <summary>
        /// Fleet list and count the plan cache was built for; a change in either clears the cache.
        /// </summary>
        private static object planFleet;
        private static int planFleetCount;
        /// <summary>
        /// Object parented to the shifting world at the real origin; its drift from where the
        /// origin manager puts the origin is the world lag.
        /// </summary>
        private static Transform marker;
        /// <summary>
        /// Consecutive physics steps with a nonzero lag, counted by CheckMarker.
        /// </summary>
        private static int lagSteps;
        private static float nextNpc;
        private static FieldInfo npcField;
        private static float stormRange;
        private static FieldInfo stormsField;
        private static float nextRegistered;

        /// <summary>
        /// Drawn copies by boat id.
        /// </summary>
        private static readonly Dictionary<int, Visual> shown = new Dictionary<int, Visual>();
        /// <summary>
        /// Berth claims, keyed by port times 1000 plus berth number, mapped to the holding boat's
        /// id; port 4 berth 7 gives key 4007.
        /// </summary>
        private static readonly Dictionary<int, int> berthHolders = new Dictionary<int, int>();
        /// <summary>
        /// Three anchor-slot claims per port, each a boat id or -1 when free.
        /// </summary>
        private static readonly Dictionary<int, int[]> anchorSlots = new Dictionary<int, int[]>();
        private static readonly Dictionary<int, IslandHorizon> islandOf = new Dictionary<int, IslandHorizon>();
        /// <summary>
        /// Shared buffer for the non-allocating overlap queries, so a query reports at most 256
        /// colliders.
        /// </summary>
        private static readonly Collider[] found = new Collider[256];
        internal static readonly double[] ShowStepMs = new double[3];
        internal static readonly List<string> ClothMs = new List<string>();
        private static readonly Stopwatch watch = new Stopwatch();
        /// <summary>
        /// Plan key per boat id, cleared when the fleet list changes.
        /// </summary>
        private static readonly Dictionary<int, string> planCache = new Dictionary<int, string>();
        private static readonly List<GameObject> npcOff = new List<GameObject>();
        private static readonly List<GameObject> npcBoats = new List<GameObject>();
        private static readonly List<BoatState> toBegin = new List<BoatState>();
        /// <summary>
        /// Snapshot of the drawn copies for the frame's stepping, since a step can release a copy
        /// and change shown.
        /// </summary>
        private static readonly List<Visual> stepping = new List<Visual>();
        private static readonly Plane[] frustum = new Plane[6];
        private static readonly Dictionary<int, Kept> keptBerth = new Dictionary<int, Kept>();
        /// <summary>
        /// playerHulls is rebuilt from playerShips at most every 0.25 s by PlayerHulls.
        /// </summary>
        private static readonly List<HullBox> playerHulls = new List<HullBox>();
        private static readonly List<Transform> playerShips = new List<Transform>();
        private static float nextHulls = -1f;
        /// <summary>
        /// Hull collider found per ship instance id; cleared when it holds more than 256 entries.
        /// </summary>
        private static readonly Dictionary<int, Component> hullPartOf = new Dictionary<int, Component>();
        /// <summary>
        /// Real time before which a failed island lookup for a port is not retried.
        /// </summary>
        private static readonly Dictionary<int, float> islandMiss = new Dictionary<int, float>();
        private static readonly List<Vector3> stormAt = new List<Vector3>();
        private static readonly List<float> stormRadius = new List<float>();
        /// <summary>
        /// Ship transform found per rigidbody instance id, null included; cleared when it holds
        /// more than 4096 entries.
        /// </summary>
        private static readonly Dictionary<int, Transform> shipOfBody = new Dictionary<int, Transform>();
        private static readonly List<PurchasableBoat> saleShips = new List<PurchasableBoat>();

        internal static IEnumerable<Visual> Shown { get { return shown.Values; } }

        /// <summary>
        /// Null when the boat has no drawn copy.
        /// </summary>
        internal static Visual Of(int id)
        {
            Visual v;
            return shown.TryGetValue(id, out v) ? v : null;
        }

        /// <summary>
        /// For an independent trader the hull depends on its index among all independents sorted by
        /// id; ids 3, 9 and 12 give boat 9 an index of 1. Other groups pass -1.
        /// </summary>
        internal static int HullOf(BoatState b)
        {
            int n = -1;
            if (b.group == "independent")
                n = World.State.fleet.Where(x => x.group == "independent").OrderBy(x => x.id).ToList()
                          .FindIndex(x => x.id == b.id);
            return Rules.TraderHull(b.group, b.home, n);
        }

        /// <summary>
        /// Plans are cached per boat id; the cache is dropped when the fleet is a different list
        /// object or its count changes.
        /// </summary>
        internal static string PlanOf(BoatState b)
        {
            List<BoatState> fleet = World.State.fleet;
            if (!ReferenceEquals(planFleet, fleet) || planFleetCount != fleet.Count)
            {
                planCache.Clear();
                planFleet = fleet;
                planFleetCount = fleet.Count;
            }
            string key;
            // On a miss the plan is found, stored and returned in one expression.
            return planCache.TryGetValue(b.id, out key) ? key : planCache[b.id] = FindPlan(b, fleet);
        }

        /// <summary>
        /// A small trader whose network includes any port numbered 22 to 25 counts as a fisher. An
        /// independent gets its index among independents by ascending id; a non-fisher small trader
        /// its index among non-fisher small traders of the same home by descending id, so ids 5, 8
        /// and 11 give boat 8 an index of 1.
        /// </summary>
        private static string FindPlan(BoatState b, List<BoatState> fleet)
        {
            bool fisher = b.group == "small" && b.network != null &&
                          b.network.Any(p => p >= 22 && p <= 25);
            int n = -1, f = -1;
            if (b.group == "independent")
                n = fleet.Where(x => x.group == "independent").OrderBy(x => x.id).ToList()
                         .FindIndex(x => x.id == b.id);
            else if (b.group == "small" && !fisher)
                f = fleet.Where(x => x.group == "small" && x.home == b.home &&
                                     (x.network == null ||
                                      !x.network.Any(p => p >= 22 && p <= 25)))
                         .OrderByDescending(x => x.id).ToList()
                         .FindIndex(x => x.id == b.id);
            return Rules.TraderPlan(b.group, b.home, fisher, n, f);
        }

        /// <summary>
        /// Null when the boat has no hull; otherwise the planned key when a template exists for it,
        /// else the generic key for the hull.
        /// </summary>
        internal static string KeyOf(BoatState b)
        {
            int hull = HullOf(b);
            if (hull < 0) return null;
            string planned = PlanOf(b);
            return planned != null && TraderHulls.Template(planned) != null
                ? planned
                : Rules.TraderKey(null, hull);
        }

        // Dresses the copy's helmsman in an outfit fitting the trader's style,
        // preferring one that no other drawn trader is wearing.
        private static void Wear(BoatState b, TraderCopy copy)
        {
            // Nothing is done when no outfits are known or the copy has no helmsman parts.
            IList<TraderHulls.Outfit> outfits = TraderHulls.Outfits;
            if (outfits.Count == 0 || copy.HelmParts == null) return;
            bool fisher = b.group == "small" && b.network != null &&
                          b.network.Any(p => p >= 22 && p <= 25);
            int style = Rules.HelmsmanStyle(b.group, b.home, fisher);
            // Outfits of the other copies that currently carry a boat, so Rules.PickOutfit can
            // prefer one not yet worn.
            HashSet<int> outfitted = new HashSet<int>(TraderHulls.Copies
                .Where(c => !ReferenceEquals(c, copy) && c.Boat != null && c.Outfit >= 0)
                .Select(c => c.Outfit));
            // The random value is kept just below 1 before it is passed on.
            int outfit = Rules.PickOutfit(style, outfits.Select(o => o.Kind).ToList(),
                                          outfitted, UnityEngine.Random.value * 0.999999);
            TraderHulls.Dress(copy, outfit);
            // A negative outfit means none was picked; then nothing is logged.
            if (outfit >= 0)
                Plugin.Log?.LogInfo("Visible traders: trader " + b.id + " (" + b.group + ", style "
                    + (style >= 0 ? Rules.OutfitNames[style] : "any") + ") wears outfit "
                    + outfit + " (" + (outfits[outfit].Kind >= 0
                        ? Rules.OutfitNames[outfits[outfit].Kind] : "unknown") + ", from "
                    + outfits[outfit].From + "); outfits worn by the other drawn: "
                    + outfitted.Count + ".");
        }

        /// <summary>
        /// Null while the boat is in port (destination below zero).
        /// </summary>
        internal static LanePath TripOf(BoatState b)
        {
            return b.destination < 0 ? null : LaneMap.Trip(b.origin, b.destination, b.lane);
        }

        /// <summary>
        /// Where a boat would be drawn if begun now: on the trip's path at its progress, or in port
        /// at its kept berth, else at the anchorage when the harbour has an anchor leg and the port
        /// is not loaded, else at the approach. False when there is no path or harbour.
        /// </summary>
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
            // Boats in ports that are not loaded are placed at the anchorage, since a berth is
            // only taken when the port is loaded.
            at = h.AnchorLeg != null && Refs.observerMirror && !PortLoaded(b.origin)
                ? h.Anchorage : h.Approach;
            return true;
        }

        /// <summary>
        /// Picks the lane for a new trip from the number of lane choices between its ports, passing
        /// 0 when the lane map is not loaded.
        /// </summary>
        internal static void OnDepart(BoatState b, double time)
        {
            int ways = LaneMap.Loaded ? LaneMap.Choices(b.origin, b.destination) : 0;
            b.lane = Rules.PickLane(b.id, time, ways);
        }

        // ----- the shifting world --------------------------------------------

        // The offset between where the floating origin says the real origin is
        // and where a marker placed in the shifting world actually stands.
        internal static Vector3 WorldLag()
        {
            // Zero lag when there is no origin manager or shifting world.
            FloatingOriginManager o = FloatingOriginManager.instance;
            if (!o || !Refs.shiftingWorld) return Vector3.zero;
            Vector3 inWorld = o.RealPosToShiftingPos(Vector3.zero);
            // The first call, or one after the marker was destroyed, plants the marker at the
            // origin and reports no lag.
            if (!marker)
            {
                marker = new GameObject("EconomyOverhaul world marker").transform;
                marker.SetParent(Refs.shiftingWorld, false);
                marker.position = inWorld;
                lagSteps = 0;
                return Vector3.zero;
            }
            Vector3 lag = marker.position - inWorld;
            // Height is ignored, and a lag under 1 cm (square 0.0001) counts as none.
            lag.y = 0;
            return lag.sqrMagnitude < 0.0001f ? Vector3.zero : lag;
        }

        // A lag that persists for more than a few physics steps is taken as the
        // marker being out of place, and the marker is put back on the origin.
        private static void CheckMarker()
        {
            // Called each physics step: five lagging steps in a row are tolerated, and the sixth
            // resets the marker onto the origin.
            if (WorldLag() == Vector3.zero) { lagSteps = 0; return; }
            if (++lagSteps <= 5) return;
            marker.position = FloatingOriginManager.instance.RealPosToShiftingPos(Vector3.zero);
            lagSteps = 0;
        }

        /// <summary>
        /// The observer's position with the lag removed, turned into real coordinates and flattened
        /// to x and z.
        /// </summary>
        internal static Vector2 PlayerReal()
        {
            Vector3 pos = FloatingOriginManager.instance.ShiftingPosToRealPos(
                Refs.observerMirror.transform.position - WorldLag());
            return new Vector2(pos.x, pos.z);
        }

        /// <summary>
        /// Real x-z point to a shifted position at height y.
        /// </summary>
        private static Vector3 Shift(Vector2 real, float y = 0f)
        {
            return Shifted(new Vector3(real.x, y, real.y));
        }

        /// <summary>
        /// Inverse of the conversion in PlayerReal and Real: the origin manager's shift plus the
        /// lag.
        /// </summary>
        internal static Vector3 Shifted(Vector3 real)
        {
            return FloatingOriginManager.instance.RealPosToShiftingPos(real) + WorldLag();
        }

        /// <summary>
        /// Degrees clockwise from +z: (0,1) gives 0 and (1,0) gives 90. DirOf turns a yaw back into
        /// that unit vector.
        /// </summary>
        private static float YawOf(Vector2 d)
        {
            return Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
        }

        private static Vector2 DirOf(float yaw)
        {
            float a = yaw * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(a), Mathf.Cos(a));
        }

        /// <summary>
        /// Unit direction the wind blows toward on the x-z plane; when nearly calm it falls back to
        /// +z so headings stay defined.
        /// </summary>
        private static Vector2 WindBlows()
        {
            Vector3 w = Wind.currentWind;
            Vector2 d = new Vector2(w.x, w.z);
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector2.up;
        }

        // ----- setup and tear-down ------------------------------------------

        internal static void SettingChanged()
        {
            // Only turning the feature off acts here; turning it on is picked up by the next
            // UpdateParts.
            if (!Settings.VisibleTradersEnabled) Off();
        }

        /// <summary>
        /// Releases every copy, empties the hull pool and puts the stock NPC boats back.
        /// </summary>
        internal static void Off()
        {
            ReleaseAll();
            TraderHulls.ClearPool();
            NpcBoats(false);
        }

        // ----- the world's own NPC boats ------------------------------------
        // The stock NPC boats are switched off while traders are drawn and
        // switched back on with them; boats of BetterNPCFishingBoat are left alone.
        internal static int NpcBoatsOff
        {
            // Counts boats this class switched off that still exist and are still inactive.
            get { return npcOff.Count(g => g && !g.activeSelf); }
        }

        internal static bool NpcBoatsHidden { get; private set; }

        /// <summary>
        /// With false, reactivates every boat switched off and clears the timer so the next sweep
        /// runs at once. With true, sweeps at most once every 5 s of real time and returns true
        /// only on a frame that swept.
        /// </summary>
        private static bool NpcBoats(bool off)
        {
            NpcBoatsHidden = off;
            if (!off)
            {
                foreach (GameObject go in npcOff)
                    if (go) go.SetActive(true);
                npcOff.Clear();
                nextNpc = 0f;
                return false;
            }
            if (Time.realtimeSinceStartup < nextNpc) return false;
            nextNpc = Time.realtimeSinceStartup + 5f;

            // The save manager's NPC boat array is private, so it is read by reflection; the field
            // is looked up once.
            if (npcField == null)
                npcField = AccessTools.Field(typeof(SaveLoadManager), "npcBoats");
            npcBoats.Clear();
            if (SaveLoadManager.instance)
            {
                NPCBoatController[] list = npcField?.GetValue(SaveLoadManager.instance)
                    as NPCBoatController[];
                if (list != null)
                    foreach (NPCBoatController c in list)
                        if (c) npcBoats.Add(c.gameObject);
            }

            Transform world = Refs.shiftingWorld;
            // Active direct children of the shifting world that carry either NPC boat component
            // are also collected.
            if (world)
                for (int i = 0; i < world.childCount; i++)
                {
                    Transform t = world.GetChild(i);
                    if (t.gameObject.activeSelf
                        && (t.GetComponent<NPCFishingBoat>() || t.GetComponent<NPCBoatController>()))
                        npcBoats.Add(t.gameObject);
                }

            // Each collected boat still active is switched off and remembered once in npcOff for
            // restoring, unless it carries the other mod's component.
            foreach (GameObject go in npcBoats)
                if (go && go.activeSelf && !OtherModsBoat(go.transform))
                {
                    go.SetActive(false);
                    if (!npcOff.Contains(go)) npcOff.Add(go);
                }
            return true;
        }

        /// <summary>
        /// Looks the component up by its type name string, so no reference to that mod is needed.
        /// </summary>
        internal static bool OtherModsBoat(Transform boat)
        {
            return boat && boat.GetComponent("BetterNPCFishingBoat");
        }

        /// <summary>
        /// Per-game state is dropped here, but unlike Off the hull pool and NPC boats are left as
        /// they are.
        /// </summary>
        internal static void Reset()
        {
            ReleaseAll();
            keptBerth.Clear();
            scrambled = null;
            islandOf.Clear();
            islandMiss.Clear();
            failedOnce = false;
            nextRegistered = 0f;
            nextHulls = -1f;
            hullPartOf.Clear();
        }

        /// <summary>
        /// Release removes from shown, so the values are copied first; the claim tables and the
        /// begin queue are then emptied.
        /// </summary>
        private static void ReleaseAll()
        {
            foreach (Visual v in shown.Values.ToList()) Release(v);
            berthHolders.Clear();
            anchorSlots.Clear();
            toBegin.Clear();
        }

        // ----- the per-frame driver ------------------------------------------

        internal static void Update()
        {
            // The frame timing is closed in finally, so it is recorded even when a step throws.
            long ph = FrameParts.Now;
            try
            {
                UpdateParts();
                TraderBubble.Step();
            }
            finally
            {
                FrameParts.End(ph, shown.Count);
            }
        }

        /// <summary>
        /// Runs in order: pool polling and building, readiness checks, the one-time map check, the
        /// NPC sweep, the scan or one begin, enabling queued copies, then stepping every drawn
        /// copy.
        /// </summary>
        private static void UpdateParts()
        {
            long ph = FrameParts.Now;
            TraderHulls.Poll();
            FrameParts.Add(17, ph);
            // The economy time is taken and zeroed at once, so it is never applied twice even when
            // this frame returns early.
            double traffic = TrafficDt;
            TrafficDt = 0d;
            if (!Settings.VisibleTradersEnabled || Uninstall.Prepared)
            {
                // Tears down only when something is still up, so the disabled path costs nothing
                // on later frames.
                if (shown.Count > 0 || TraderHulls.HasPool || npcOff.Count > 0 || NpcBoatsHidden)
                {
                    long off = FrameParts.Now;
                    Off();
                    FrameParts.Add(5, off);
                }
                return;
            }
            if (!TraderHulls.Captured) return;

            ph = FrameParts.Now;
            // Pool building and then look preparation advance one step per frame, and not while
            // the game is loading.
            if (!TraderHulls.PoolDone && !GameState.currentlyLoading)
            {
                TraderHulls.BuildStep();
                FrameParts.Add(0, ph);
            }
            else if (!TraderHulls.LooksReady && !GameState.currentlyLoading)
            {
                TraderHulls.LookStep();
                FrameParts.Add(1, ph);
            }

            // While the world, lane map or observer is not ready, every drawn copy is let go.
            if (!World.Ready || World.Loading || Startup.BlocksGameplay || GameState.currentlyLoading
                || !Refs.observerMirror || !FloatingOriginManager.instance || !LaneMap.Loaded)
            {
                if (shown.Count > 0) ReleaseAll();
                return;
            }

            if (!scrambled.HasValue)
            {
                double moved = MapStretch.MaxMove();
                // Ports moved by more than 50 m from their usual places make lanes and harbours
                // unusable, so drawing is off for the whole game.
                scrambled = moved > 50d;
                Plugin.Log?.LogInfo(scrambled.Value
                    ? "Visible traders: the ports are moved (by " + moved.ToString("F0")
                      + " m): no trader is drawn in this game."
                    : "Visible traders: on.");
            }
            if (scrambled.Value)
            {
                if (npcOff.Count > 0 || NpcBoatsHidden) NpcBoats(false);
                return;
            }

            ph = FrameParts.Now;
            bool swept = NpcBoats(true);
            FrameParts.Add(2, ph);

            watch.Restart();
            try
            {
                ph = FrameParts.Now;
                bool scanned = false;
                // Scans every 0.5 s of real time, but not on a frame that swept NPC boats,
                // spreading the cost over frames.
                if (!swept && Time.realtimeSinceStartup >= nextScan)
                {
                    nextScan = Time.realtimeSinceStartup + 0.5f;
                    Scan();
                    scanned = true;
                    FrameParts.Add(3, ph);
                }

                // At most one new copy is begun per frame, and none on a frame
                // that already scanned or swept.
                ph = FrameParts.Now;
                // Queue entries that were drawn meanwhile are dropped until one not yet drawn is
                // begun.
                while (!scanned && !swept && toBegin.Count > 0)
                {
                    BoatState next = toBegin[0];
                    toBegin.RemoveAt(0);
                    if (!shown.ContainsKey(next.id))
                    {
                        Begin(next);
                        FrameParts.Add(7, ph);
                        break;
                    }
                }

                ph = FrameParts.Now;
                TraderHulls.EnableQueued();
                FrameParts.Add(8, ph);

                float fdt = Time.deltaTime;
                stepping.Clear();
                stepping.AddRange(shown.Values);
                foreach (Visual v in stepping)
                {
                    try
                    {
                        // Step may release the copy, so it is placed only when still drawn.
                        Step(v, (float)traffic, fdt);
                        if (shown.ContainsKey(v.Boat.id)) Place(v);
                    }
                    catch (Exception e)
                    {
                        if (!failedOnce)
                        {
                            failedOnce = true;
                            Plugin.Log?.LogError("Visible traders: trader " + v.Boat.id + " failed: " + e);
                        }
                        Release(v);
                    }
                }
            }
            catch (Exception e)
            {
                if (!failedOnce)
                {
                    failedOnce = true;
                    Plugin.Log?.LogError("Visible traders: " + e);
                }
            }
            // Recorded even after an exception, since the watch runs across the whole try block.
            LastFrameMs = watch.Elapsed.TotalMilliseconds;
            if (LastFrameMs > MaxFrameMs) MaxFrameMs = LastFrameMs;
        }

        /// <summary>
        /// Applies the target to the transform; the rigidbody is also teleported the first time
        /// after a snap, and later physics steps move it in FixedUpdate.
        /// </summary>
        private static void Place(Visual v)
        {
            TraderCopy copy = v.Copy;
            if (!copy.Go) return;
            Vector3 to = Shifted(v.TargetReal);
            copy.Go.transform.SetPositionAndRotation(to, v.TargetRot);
            if (!v.Placed && copy.Body)
            {
                copy.Body.position = to;
                copy.Body.rotation = v.TargetRot;
            }
            v.Placed = true;
        }

        /// <summary>
        /// Moves each placed copy's body to its target plus one physics step of its velocity, and
        /// sets collisions on or off by speed through Rules.CopySolid.
        /// </summary>
        internal static void FixedUpdate()
        {
            if (!Settings.VisibleTradersEnabled || !FloatingOriginManager.instance) return;
            CheckMarker();
            if (shown.Count == 0) return;
            float step = Time.fixedDeltaTime;
            foreach (Visual v in shown.Values)
            {
                TraderCopy copy = v.Copy;
                if (!copy.Go || !copy.Body || !v.Placed) continue;
                bool solid = Rules.CopySolid(v.Velocity.magnitude);
                if (copy.Body.detectCollisions != solid) copy.Body.detectCollisions = solid;
                copy.Body.MovePosition(Shifted(v.TargetReal)
                                       + new Vector3(v.Velocity.x, 0f, v.Velocity.y) * step);
                copy.Body.MoveRotation(v.TargetRot);
            }
        }

        // Decides which traders of the fleet are drawn: those near enough, per
        // hull kind as many as its pool allows.
        private static void Scan()
        {
            // Without a main camera nothing counts as in sight.
            Vector2 player = PlayerReal();
            Camera cam = Camera.main;
            bool seeing = cam;
            if (seeing) GeometryUtility.CalculateFrustumPlanes(cam, frustum);

            List<Want> wants = new List<Want>();
            long ph = FrameParts.Now;
            foreach (BoatState b in World.State.fleet)
            {
                Vector2 at;
                Visual v;
                // A drawn boat is judged where its copy is; an undrawn one where PlaceOf would put
                // it, and skipped when it has no place.
                if (shown.TryGetValue(b.id, out v)) at = v.Pos;
                else if (!PlaceOf(b, out at)) continue;
                float d = (at - player).magnitude;
                // Boats are begun within 3000 m but kept to 3200 m, so one near the edge is not
                // begun and released over and over; a drawn boat at 3100 m stays, an undrawn one
                // there is skipped.
                if (d > (v != null ? 3200d : 3000d)) continue;
                int hull = HullOf(b);
                string key = v != null ? v.Key : KeyOf(b);
                // Only boats with a hull and a loaded template for their key are candidates.
                if (hull >= 0 && TraderHulls.Template(key) != null)
                    wants.Add(new Want
                    {
                        B = b, D = d, Hull = hull, Key = key, Drawn = v != null,
                        Sight = seeing && (v != null ? InSight(v) : PlaceInSight(b, hull, at))
                    });
            }
            FrameParts.Add(4, ph);

            HashSet<int> keep = new HashSet<int>();
            // Copies come from a pool per template key, so the choice of which to draw is made per
            // key with that key's pool size.
            foreach (IGrouping<string, Want> group in wants.GroupBy(x => x.Key))
            {
                List<Want> list = group.ToList();
                bool[] drawn = Rules.PickDrawn(list.Select(x => (double)x.D).ToList(),
                                               list.Select(x => x.Drawn).ToList(),
                                               list.Select(x => x.Sight).ToList(),
                                               Rules.TraderPool(group.Key));
                for (int n = 0; n < list.Count; n++)
                    if (drawn[n]) keep.Add(list[n].B.id);
            }

            ph = FrameParts.Now;
            // Drawn boats not chosen this time are released first, returning their copies to the
            // pool before new ones are taken.
            foreach (Visual v in shown.Values.Where(x => !keep.Contains(x.Boat.id)).ToList())
                Release(v);
            FrameParts.Add(5, ph);

            // New boats are queued nearest first, so the one-per-frame begin takes the closest
            // first.
            toBegin.Clear();
            foreach (Want w in wants.OrderBy(x => x.D))
                if (keep.Contains(w.B.id) && !shown.ContainsKey(w.B.id)) toBegin.Add(w.B);

            ph = FrameParts.Now;
            // Storms are read once per scan, then lanterns and deck cargo of every drawn copy are
            // brought up to date.
            ReadStorms();
            foreach (Visual v in shown.Values)
            {
                bool lit = Lit(v.Pos);
                if (v.Copy.Lit != lit) TraderHulls.SetLit(v.Copy, lit);
                SetDeck(v);
            }
            FrameParts.Add(6, ph);
        }

        /// <summary>
        /// MainGood is used only when the boat carries goods, else 0; the deck shows a good chosen
        /// by Rules.DeckGood from the current and last goods, whether the boat is in port and
        /// whether it has settled.
        /// </summary>
        private static void SetDeck(Visual v)
        {
            BoatState b = v.Boat;
            int good = b.goods != null && b.goods.Length != 0 ? Rules.MainGood(b.goods) : 0;
            if (b.destination >= 0) v.LastGood = good;
            TraderHulls.SetCargo(v.Copy, Rules.DeckGood(good, b.destination < 0, v.Settled, v.LastGood));
        }

        /// <summary>
        /// A square box of the hull's longer side, 30 m high and centred 12 m above the copy,
        /// tested against the camera frustum; an unshown copy never counts.
        /// </summary>
        private static bool InSight(Visual v)
        {
            if (!v.Copy.Go || !v.Copy.Shown) return false;
            float size = Mathf.Max(v.Size.x, v.Size.y);
            Bounds box = new Bounds(v.Copy.Go.transform.position + Vector3.up * 12f,
                                    new Vector3(size, 30f, size));
            return GeometryUtility.TestPlanesAABB(frustum, box);
        }

        /// <summary>
        /// A boat in port may be drawn anywhere about its harbour, so the box covers the approach,
        /// the anchorage widened by twice its radius, and every berth; a sailing boat gets a 120 m
        /// margin round its place.
        /// </summary>
        private static bool PlaceInSight(BoatState b, int hull, Vector2 at)
        {
            Vector2 dims = HullData.Size(hull);
            float size = Mathf.Max(dims.x, dims.y);
            TraderHarbour h = b.destination < 0 ? LaneMap.HarbourOf(b.origin) : null;
            Bounds box;
            if (h != null)
            {
                box = new Bounds(Shift(h.Approach, 12f), new Vector3(size, 30f, size));
                float anchorage = size + 2f * h.AnchorRadius;
                box.Encapsulate(new Bounds(Shift(h.Anchorage, 12f), new Vector3(anchorage, 30f, anchorage)));
                foreach (TraderBerth berth in h.Berths)
                    box.Encapsulate(new Bounds(Shift(berth.Centre, 12f), new Vector3(size, 30f, size)));
            }
            else
                box = new Bounds(Shift(at, 12f), new Vector3(size + 120f, 30f, size + 120f));
            return GeometryUtility.TestPlanesAABB(frustum, box);
        }

        /// <summary>
        /// Reads the trip path for the boat's current origin, destination and lane; false, changing
        /// nothing, when no path exists.
        /// </summary>
        private static bool SetTrip(Visual v)
        {
            BoatState b = v.Boat;
            LanePath path = TripOf(b);
            if (path == null) return false;
            v.Path = path;
            v.From = b.origin;
            v.To = b.destination;
            v.Lane = b.lane;
            return true;
        }

        /// <summary>
        /// Takes a pooled copy for the boat's key and places it where the economy says the boat is:
        /// on its lane when sailing, or in port at its kept berth, a berth or anchor slot, or
        /// waiting off the approach. It returns early when no copy is free.
        /// </summary>
        private static void Begin(BoatState b)
        {
            Stopwatch took = Stopwatch.StartNew();
            int hull = HullOf(b);
            string key = KeyOf(b);
            TraderCopy copy = TraderHulls.Take(key);
            if (copy == null) return;
            Visual v = new Visual
            {
                Boat = b, Copy = copy, Hull = hull, Key = key, Class = Rules.HullClass(hull),
                Size = HullData.Size(hull), Draft = HullData.Draft(hull)
            };
            // A sailing boat is set on its path at its trip progress, shifted sideways by its lane
            // share times the lane's half-width there.
            if (b.destination >= 0)
            {
                if (!SetTrip(v)) return;
                v.Phase = Phase.Sail;
                v.S = (float)Rules.TripPlace(b.trip, b.remaining, v.Path.Length);
                Vector2 dir = v.Path.Direction(v.S, v.Size.x * 0.5f);
                v.Offset = (float)Rules.LaneShare(b.id) * LaneMap.HalfWidth(v.Path.At(v.S));
                v.Pos = v.Path.At(v.S) + Across(dir) * v.Offset;
                v.Yaw = YawOf(dir);
                v.Unroll = 1f;
            }
            else
            {
                // In port, the kept berth is reused when no other boat holds it and no ship stands
                // in it; otherwise a place is claimed without checking ways in, since the boat is
                // put there directly.
                TraderHarbour h = LaneMap.HarbourOf(b.origin);
                if (h == null) return;
                v.Port = b.origin;
                // Templates whose sails are all square keep them set even in port.
                v.Unroll = copy.Template.AllSquare ? 1f : 0f;
                TraderBerth kept = KeptBerth(b);
                int holder;
                if (kept != null
                    && (!berthHolders.TryGetValue(kept.Port * 1000 + kept.Number, out holder) || holder == b.id)
                    && !ShipIn(kept))
                {
                    FreePlace(v);
                    v.Berth = kept;
                    berthHolders[kept.Port * 1000 + kept.Number] = b.id;
                    v.Phase = Phase.Moored;
                    v.Pos = kept.Centre;
                    // The yaw follows the end of the berth's way in, turned to whichever of the
                    // berth's heading or its reverse is nearer.
                    v.Yaw = BerthYaw(kept, YawOf(kept.InLeg.Direction(kept.InLeg.Length, 10f)));
                }
                else if (TakePlace(v, h, PortLoaded(b.origin), false))
                {
                    if (v.Berth != null)
                    {
                        v.Phase = Phase.Moored;
                        v.Pos = v.Berth.Centre;
                        v.Yaw = BerthYaw(v.Berth, YawOf(v.Berth.InLeg.Direction(v.Berth.InLeg.Length, 10f)));
                    }
                    else
                    {
                        v.Phase = Phase.Anchored;
                        // At anchor or waiting the bow faces into the wind.
                        v.Yaw = YawOf(-WindBlows());
                        v.Pos = AnchorPoint(v, h);
                    }
                }
                else
                {
                    v.Phase = Phase.Wait;
                    v.Yaw = YawOf(-WindBlows());
                    v.Pos = WaitPoint(v, h);
                }
            }
            copy.Boat = b;
            shown[b.id] = v;
            Wear(b, copy);
            v.Placed = false;
            v.ShowStep = 0;
            // Snapping Pose sets position, angles and water height directly, with no easing from
            // the copy's old pool place.
            Pose(v, 0f, 0f, true);
            if (b.destination < 0) v.Settled = true;
            ReadStorms();
            TraderHulls.SetLit(copy, Lit(v.Pos));
            SetDeck(v);
            // Sails are trimmed at once, set when more than half unrolled.
            Trim(v, v.Unroll > 0.5f, 0f, 1f, true);
            Place(v);
            // The slowest begin seen is kept.
            BeginMs = Math.Max(BeginMs, took.Elapsed.TotalMilliseconds);
        }

        // The berth a trader lay at when it was last released, while it is still
        // in that port and its wait has not been reset.
        private static TraderBerth KeptBerth(BoatState b)
        {
            // Only boats in port can have a kept berth.
            Kept k;
            if (b.destination >= 0 || !keptBerth.TryGetValue(b.id, out k)) return null;
            // The kept berth is dropped when the boat is in another port or its remaining wait
            // rose, meaning a new wait; kept at 3.0, a remaining of 2.5 keeps it and 4.0 drops it.
            if (k.Berth.Port != b.origin || b.remaining > k.Remaining + 1e-6)
            { keptBerth.Remove(b.id); return null; }
            return k.Berth;
        }

        /// <summary>
        /// A boat released while moored in port keeps its berth for a later Begin; otherwise any
        /// kept berth is forgotten. Its claims are freed and its copy returned to the pool.
        /// </summary>
        private static void Release(Visual v)
        {
            if (v.Phase == Phase.Moored && v.Berth != null && v.Boat.destination < 0)
                keptBerth[v.Boat.id] = new Kept { Berth = v.Berth, Remaining = v.Boat.remaining };
            else
                keptBerth.Remove(v.Boat.id);
            FreePlace(v);
            shown.Remove(v.Boat.id);
            TraderHulls.Give(v.Copy);
        }

        // Advances a drawn trader by the economy's clock; true when the drawn
        // copy has taken over the boat's progress for this tick.
        internal static bool Clocked(BoatState b, double dt)
        {
            Visual v;
            // The copy covers distance speed times the economy's dt on this tick.
            if (shown.Count == 0 || !shown.TryGetValue(b.id, out v)) return false;
            try
            {
                float run = (float)(v.Speed * dt);
                switch (v.Phase)
                {
                    case Phase.Sail:
                        // When the boat's trip changed under the copy, the economy advances it
                        // itself until Step rebuilds the path.
                        if (b.destination < 0 || v.Path == null || b.origin != v.From || b.destination != v.To)
                            return false;
                        v.S = Mathf.Min(v.S + run, v.Path.Length);
                        // The economy's remaining value is derived back from the copy's distance
                        // along the path, so both agree.
                        b.remaining = Rules.TripRemaining(b.trip, v.S, v.Path.Length);
                        return true;
                    case Phase.LegOut:
                        // While a boat with a destination is still leaving port, its remaining is
                        // held at the full trip, so the trip starts only when Sail begins.
                        v.U = v.Back ? Mathf.Max(v.BackTo, v.U - run) : Mathf.Min(v.U + run, v.Leg.Length);
                        if (b.destination >= 0)
                        {
                            b.remaining = b.trip;
                            return true;
                        }
                        return Rules.WaitHeld(true, v.Settled);
                    case Phase.LegIn:
                        if (v.Back)
                            v.U = Mathf.Max(v.BackTo, v.U - run);
                        else
                            v.U = Mathf.Min(v.U + run * Mathf.Clamp((v.Leg.Length - v.U) / 30f, 0.25f, 1f),
                                            v.Leg.Length);
                        return Rules.WaitHeld(b.destination < 0, v.Settled);
                    case Phase.Wait:
                        return Rules.WaitHeld(b.destination < 0, v.Settled);
                    case Phase.Moored:
                    case Phase.Anchored:
                        // A boat due to sail but still lying in port is held at the full trip
                        // until it gets away.
                        if (b.destination >= 0)
                        {
                            b.remaining = b.trip;
                            return true;
                        }
                        return false;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One frame of a drawn trader: a show slice, wind, phase changes from the economy and from
        /// leg ends, port checks, speed, contact checks, then pose and sails.
        /// </summary>
        private static void Step(Visual v, float dt, float fdt)
        {
            BoatState b = v.Boat;
            // One slice of the copy's show work per frame, timed.
            long ph = FrameParts.Now;
            // Show slices are spread one per frame and only when TraderHulls allows the next one.
            if (v.ShowStep < TraderHulls.ShowSteps(v.Copy) && TraderHulls.MayStep(v.Copy, v.ShowStep))
            {
                Stopwatch step = Stopwatch.StartNew();
                TraderHulls.ShowStep(v.Copy, v.ShowStep);
                double sm = step.Elapsed.TotalMilliseconds;
                int sk = TraderHulls.StepKind(v.Copy, v.ShowStep);
                // The slowest time per step kind is kept; kind 1, logged as cloth, is also noted
                // in up to 60 lines.
                ShowStepMs[sk] = Math.Max(ShowStepMs[sk], sm);
                LastShowMs = sm;
                if (sm > MaxShowMs) MaxShowMs = sm;
                if (sk == 1 && ClothMs.Count < 60)
                    ClothMs.Add("hull " + v.Hull + " trader " + b.id + " cloth " + v.ShowStep
                                + " of " + v.Copy.Cloths.Length + ": "
                                + sm.ToString("F2") + " ms");
                v.ShowStep++;
                ShowStepsRun++;
                FrameParts.Add(9, ph);
            }
            ph = FrameParts.Now;
            // The wind at the trader is recomputed every 2 s.
            if (Time.time >= v.NextWind)
            {
                v.NextWind = Time.time + 2f;
                v.Wind = Strength(v.Pos);
            }
            FrameParts.Add(10, ph);
            ph = FrameParts.Now;
            // A boat still sailing whose economy boat has reached port switches to waiting off the
            // harbour.
            if (v.Phase == Phase.Sail && b.destination < 0)
                Arrived(v);
            else if (v.Phase == Phase.Sail)
            {
                // When the economy gave the boat a new trip while sailing, the path is rebuilt and
                // the copy jumps to the new trip's progress.
                if (b.origin != v.From || b.destination != v.To)
                {
                    if (!SetTrip(v)) { Release(v); return; }
                    v.S = (float)Rules.TripPlace(b.trip, b.remaining, v.Path.Length);
                }
            }

            // A boat due to sail while in any port phase starts leaving, checked no more often
            // than NextLeave allows; when it cannot be drawn leaving it is released.
            if (b.destination >= 0 && Time.time >= v.NextLeave
                && (v.Phase == Phase.Wait || v.Phase == Phase.LegIn || v.Phase == Phase.Moored
                    || v.Phase == Phase.Anchored)
                && !Leave(v))
            { Release(v); return; }

            if (v.Back && v.U <= v.BackTo + 0.01f)
                EndBack(v);

            // At the end of a way out, a boat with a destination starts its trip at the path's
            // start; one without one waits off the harbour.
            if (v.Phase == Phase.LegOut && !v.Back && v.U >= v.Leg.Length - 0.01f)
            {
                if (b.destination >= 0)
                { FreePlace(v); if (!SetTrip(v)) { Release(v); return; } v.Phase = Phase.Sail; v.S = 0f; }
                else
                {
                    FreePlace(v);
                    v.Phase = Phase.Wait;
                    v.NextCheck = 0f;
                }
            }
            FrameParts.Add(11, ph);
            ph = FrameParts.Now;

            // A waiting boat in port tries once a second to claim a berth or slot with a clear way
            // in, and heads in along it when one is found.
            if (v.Phase == Phase.Wait && b.destination < 0 && Time.time >= v.NextCheck)
            {
                v.NextCheck = Time.time + 1.0f;
                TraderHarbour harbour = LaneMap.HarbourOf(v.Port);
                if (harbour != null && TakePlace(v, harbour, PortLoaded(v.Port), true))
                    StartLeg(v, v.Berth != null ? v.Berth.In(v.Way)
                                 : harbour.AnchorIn(v.Way), v.Way, Phase.LegIn);
                else if (harbour == null || harbour.Berths.Count == 0 && harbour.AnchorLeg == null)
                    v.Settled = true;       // nowhere ashore to go: standing by
            }

            // Reaching the end of a way in puts the boat in its berth or at anchor.
            if (v.Phase == Phase.LegIn && !v.Back && v.U >= v.Leg.Length - 0.01f)
            {
                v.Phase = v.Berth != null ? Phase.Moored : Phase.Anchored;
                v.Settled = true;
                v.HoldAt = -1f;
            }

            if ((v.Phase == Phase.LegIn || v.Phase == Phase.LegOut) && Time.time >= v.NextWays)
                Ways(v);

            // Every 2 s on the way in: a ship in the target berth, or a player's hull on the
            // target slot with no other slot to move to, sends the boat back.
            if (v.Phase == Phase.LegIn && !v.Back && b.destination < 0 && Time.time >= v.NextCheck)
            {
                v.NextCheck = Time.time + 2f;
                TraderHarbour harbour = LaneMap.HarbourOf(v.Port);
                if (v.Berth != null && ShipIn(v.Berth))
                    GoBack(v, 0f);
                else if (v.Berth == null && v.Slot >= 0 && harbour != null
                         && SlotHeld(v, harbour, v.Slot) && !MoveSlot(v, harbour))
                    GoBack(v, 0f);          // nowhere clear to let go at
            }
            if (v.Phase == Phase.Moored && b.destination < 0 && Time.time >= v.NextCheck)
            {
                v.NextCheck = Time.time + 2f;
                // A moored boat leaves by the shorter clear way out once a ship stands in its
                // berth, and stays otherwise.
                int way = ShipIn(v.Berth) ? OutWay(v, 0) : 0;
                if (way > 0)
                {
                    LanePath path = v.Berth.Out(way);
                    FreePlace(v);
                    StartLeg(v, path, way, Phase.LegOut);
                }
            }
            // In a loaded port, an anchored boat looks every 2 s for a free berth; for way 3 it
            // takes the direct leg, otherwise it leaves the anchorage by its shorter clear way out
            // before coming in.
            if (v.Phase == Phase.Anchored && b.destination < 0 && Time.time >= v.NextCheck)
            {
                v.NextCheck = Time.time + 2f;
                TraderHarbour harbour = LaneMap.HarbourOf(v.Port);
                int w = 0, first;
                int best = harbour != null && harbour.AnchorLeg != null && PortLoaded(v.Port)
                    ? FreeBerthWay(v, harbour, out w, null, 0, true) : -1;
                if (best >= 0 && w == 3)
                {
                    FreePlace(v);
                    v.Berth = harbour.Berths[best];
                    berthHolders[harbour.Port * 1000 + v.Berth.Number] = b.id;
                    StartLeg(v, v.Berth.Direct, 3, Phase.LegIn);
                }
                else if (best >= 0 && (first = OutWay(v, 0)) > 0)
                    StartLeg(v, harbour.AnchorOut(first), first, Phase.LegOut);
            }
            FrameParts.Add(12, ph);

            ph = FrameParts.Now;
            // Speed is set by the boat's speed, the wind and the heading against the wind; it is
            // zero when lying still, zero while holding on a leg, and slowed near a block.
            v.Speed = (float)Rules.TraderSpeed(b.speed, v.Wind,
                Vector2.Dot(DirOf(v.Yaw), WindBlows()));
            if (v.Phase != Phase.Sail && v.Phase != Phase.LegOut && v.Phase != Phase.LegIn)
                v.Speed = 0f;
            else if (v.Phase != Phase.Sail && !v.Back)
            {
                if (v.HoldAt >= 0f) v.Speed = 0f;
                else if (v.StopGap >= 0f)
                    v.Speed = (float)Rules.InPortSpeed(v.Speed, v.StopGap);
            }

            // Boats for sale and contacts are checked on their own timers; contacts probe ahead
            // only while the boat is moving.
            if (Time.time >= v.NextShips) { SaleShips(v); FrameParts.Add(13, ph); ph = FrameParts.Now; }
            if (Time.time >= v.NextContact)
            { Contacts(v, v.Phase == Phase.Sail || v.Phase == Phase.LegOut || v.Phase == Phase.LegIn); FrameParts.Add(14, ph); ph = FrameParts.Now; }

            Pose(v, dt, fdt, false);
            FrameParts.Add(15, ph);
            ph = FrameParts.Now;
            Sails(v, dt, fdt);
            FrameParts.Add(16, ph);
        }

        /// <summary>
        /// Settled is cleared so the new wait is not yet held, and the wait check runs on the next
        /// Step.
        /// </summary>
        private static void Arrived(Visual v)
        {
            v.Phase = Phase.Wait;
            v.Port = v.Boat.origin;
            v.Path = null;
            v.Leg = null;
            v.NextCheck = 0f;
            v.Settled = false;
        }

        // The trader is due to sail: it puts out from wherever it is in port.
        // False when it cannot be drawn leaving.
        private static bool Leave(Visual v)
        {
            // The harbour lookup may be null; only the anchored case relies on it.
            TraderHarbour h = LaneMap.HarbourOf(v.Port);
            switch (v.Phase)
            {
                case Phase.Wait:
                    FreePlace(v);
                    if (!SetTrip(v)) return false;
                    v.Phase = Phase.Sail;
                    v.S = 0f;
                    return true;
                case Phase.Moored:
                case Phase.Anchored:
                    // A boat at anchor in a harbour without an anchor leg has no way out to draw,
                    // so its claims are freed and false makes Step release it.
                    if (v.Phase == Phase.Anchored && (h == null || h.AnchorLeg == null))
                    {
                        FreePlace(v);
                        return false;
                    }
                    int way = OutWay(v, 0);
                    // With no clear way out the boat stays, and Leave is retried in a second.
                    if (way == 0)
                    {
                        v.NextLeave = Time.time + 1f;
                        return true;
                    }
                    StartLeg(v, v.Phase == Phase.Moored ? v.Berth.Out(way) : h.AnchorOut(way), way, Phase.LegOut);
                    break;
                case Phase.LegIn:
                    // On the direct leg to a berth the boat backs off toward the anchorage instead
                    // of turning round; on other ways in it turns round onto the reversed leg at
                    // the mirrored distance, so leg 80 at U 30 becomes U 50 going out.
                    if (v.Way == 3)
                    {
                        if (!v.Back) GoBack(v, 0f);
                        v.NextLeave = Time.time + 1f;
                    }
                    else
                    {
                        LanePath leg = v.Leg;
                        float u = v.U;
                        FreePlace(v);
                        StartLeg(v, leg.Reversed(), v.Way, Phase.LegOut, Mathf.Max(0f, leg.Length - u));
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Starting a leg clears every backing, holding and aside state, so a new leg never
        /// inherits a hold from the last.
        /// </summary>
        private static void StartLeg(Visual v, LanePath leg, int way, Phase phase, float u = 0f)
        {
            v.Leg = leg;
            v.Way = way;
            v.U = u;
            v.Phase = phase;
            v.Back = v.Astern = false;
            v.BackTo = v.HoldAt = v.StopGap = -1f;
            v.Aside = float.NaN;
            v.NextWays = 0f;
        }

        // ----- keeping clear of the player's boats ----------------------------
        // The player's boats are the purchased ones registered for saving and
        // the boat the player currently stands in.
        internal static List<HullBox> PlayerHulls()
        {
            // The list is cached for 0.25 s; callers share it and must not keep it past that.
            if (Time.time < nextHulls) return playerHulls;
            nextHulls = Time.time + 0.25f;
            playerHulls.Clear();
            playerShips.Clear();
            if (!FloatingOriginManager.instance) return playerHulls;

            foreach (PurchasableBoat sg in RegisteredShips())
                if (sg && PlayersShip(sg.transform)) playerShips.Add(sg.transform);

            Transform boat = GameState.currentBoat;
            if (boat)
            {
                Transform root = null;
                // Walks up from the current boat to its first ancestor with a boat component,
                // stopping at the shifting world.
                for (Transform t = boat; t && t != Refs.shiftingWorld && !root; t = t.parent)
                    if (t.GetComponent<PurchasableBoat>() || t.GetComponent<BoatRefs>())
                        root = t;
                if (root && !playerShips.Contains(root)) playerShips.Add(root);
            }

            foreach (Transform t in playerShips)
            {
                HullBox box = HullOf(t);
                if (box != null) playerHulls.Add(box);
            }
            return playerHulls;
        }

        // The hull box of a ship, measured off its hull collider mesh, or else
        // off a capsule collider tagged "Boat".
        internal static HullBox HullOf(Transform ship)
        {
            int id = ship.GetInstanceID();
            Component part;
            // The hull part is looked up again when not cached or when the cached component was
            // destroyed.
            if (!hullPartOf.TryGetValue(id, out part) || !part)
            {
                part = ship.GetComponentInChildren<HullPlayerCollider>(true);
                if (!part)
                    foreach (CapsuleCollider cc in ship.GetComponentsInChildren<CapsuleCollider>(true))
                        if (cc.CompareTag("Boat")) { part = cc; break; }
                if (hullPartOf.Count > 256) hullPartOf.Clear();
                hullPartOf[id] = part;
            }
            Bounds local;
            Transform collider;
            HullPlayerCollider graded = part as HullPlayerCollider;
            if (graded != null)
            {
                Mesh mesh = graded.GetComponent<MeshCollider>() ? graded.GetComponent<MeshCollider>().sharedMesh : null;
                if (!mesh) return null;
                local = mesh.bounds;
                collider = graded.transform;
            }
            else
            {
                CapsuleCollider cap = part as CapsuleCollider;
                if (cap == null) return null;
                // A capsule becomes a box of its diameter across and its height along its axis;
                // radius 2, height 10 along z gives 4 by 4 by 10.
                Vector3 size = Vector3.one * cap.radius * 2f;
                size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
                local = new Bounds(cap.center, size);
                collider = cap.transform;
            }
            return Box(collider, local);
        }

        /// <summary>
        /// Builds a top-down box from a collider's local bounds: the centre in real coordinates,
        /// forward along the longest horizontal projection of the box's axes, and half-extents
        /// summing each axis's projection onto forward and right.
        /// </summary>
        private static HullBox Box(Transform t, Bounds local)
        {
            Vector2 c = Real(t.TransformPoint(local.center));
            Vector3 e = local.extents;
            Vector3[] axes = { t.TransformVector(new Vector3(e.x, 0, 0)),
                               t.TransformVector(new Vector3(0, e.y, 0)),
                               t.TransformVector(new Vector3(0, 0, e.z)) };
            // Forward is the longest of the axes seen from above.
            Vector2 forward = new Vector2(axes[0].x, axes[0].z);
            foreach (Vector3 a in axes) if (new Vector2(a.x, a.z).sqrMagnitude > forward.sqrMagnitude) forward = new Vector2(a.x, a.z);
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector2.up;
            Vector2 right = Across(forward);
            float along = 0f, away = 0f;
            foreach (Vector3 a in axes)
            {
                Vector2 h = new Vector2(a.x, a.z);
                along += Mathf.Abs(Vector2.Dot(h, forward));
                away += Mathf.Abs(Vector2.Dot(h, right));
            }
            return new HullBox(c.x, c.y, forward.x, forward.y, along, away);
        }

        /// <summary>
        /// Inverse of Shifted: removes the lag, then turns the shifted position into real x and z.
        /// </summary>
        private static Vector2 Real(Vector3 shifted)
        {
            Vector3 real = FloatingOriginManager.instance.ShiftingPosToRealPos(shifted - WorldLag());
            return new Vector2(real.x, real.z);
        }

        /// <summary>
        /// Distance from a point to the copy's hull box, which BoxOf builds from its position, yaw
        /// and half-size.
        /// </summary>
        internal static double HullDistance(Visual v, Vector2 p)
        {
            return Rules.BoxDistance(BoxOf(v), p.x, p.y);
        }

        private static HullBox BoxOf(Visual v)
        {
            return new HullBox(v.Pos.x, v.Pos.y, DirOf(v.Yaw).x, DirOf(v.Yaw).y,
                v.Size.x / 2f, v.Size.y / 2f);
        }

        // ----- ways in and out of a port ---------------------------------------

        private static bool WayClear(Visual v, LanePath leg, bool placeAtEnd)
        {
            // A missing leg counts as blocked; the whole leg from its start is checked against the
            // player's hulls.
            if (leg == null) return false;
            return !TraderWays.Look(leg, 0f, placeAtEnd, PlayerHulls(),
                                    v.Size.x, v.Size.y, 0f).Blocked;
        }

        // The shorter of the clear ways out (1 or 2), 0 when neither is clear.
        private static int OutWay(Visual v, int skip)
        {
            // A boat with no harbour gets no way.
            TraderHarbour h = LaneMap.HarbourOf(v.Port);
            if (h == null) return 0;
            double[] lens = new double[2];
            for (int n = 1; n <= 2; n++)
            {
                LanePath path = v.Berth != null ? v.Berth.Out(n) : h.AnchorOut(n);
                // The skipped way and a blocked way both become NaN, which Rules.ShorterWay treats
                // as unusable.
                lens[n - 1] = n != skip && WayClear(v, path, false) ? path.Length : double.NaN;
            }
            return Rules.ShorterWay(lens);
        }

        /// <summary>
        /// Slots 0, 1 and 2 are spread across the wind from the anchorage, slot 1 in the centre,
        /// spaced by beam plus 4 m; a 6 m beam puts slots 0 and 2 at 10 m either side.
        /// </summary>
        private static Vector2 SlotPoint(Visual v, TraderHarbour h, int slot)
        {
            return h.Anchorage + Across(-WindBlows()) * (float)(slot - 1) * (v.Size.y + 4f);
        }

        /// <summary>
        /// True when any player's hull covers the slot's point, judged by Rules.SlotHeld with the
        /// boat's length.
        /// </summary>
        private static bool SlotHeld(Visual v, TraderHarbour h, int slot)
        {
            Vector2 sp = SlotPoint(v, h, slot);
            foreach (HullBox hb in PlayerHulls())
            {
                if (Rules.SlotHeld(sp.x, sp.y, hb, v.Size.x)) return true;
            }
            return false;
        }

        // A clear anchor slot that is free or already this boat's; failing that,
        // any clear one picked by the boat's id; -1 when none is clear.
        private static int FreeSlot(Visual v, TraderHarbour h, int[] slots)
        {
            // The first clear slot that is free or already this boat's wins; when none is, a clear
            // slot is picked by id modulo the clear count.
            int first = -1, free = 0;
            bool[] clear = new bool[3];
            for (int n = 0; n < 3; n++)
            {
                clear[n] = !SlotHeld(v, h, n);
                if (clear[n]) free++;
                if (clear[n] && first < 0 && (slots[n] == -1 || slots[n] == v.Boat.id))
                    first = n;
            }
            if (first >= 0 || free == 0) return first;
            // With clear slots 0 and 2 only and id 7, pick is 7 % 2 = 1, so slot 2 is returned.
            int pick = v.Boat.id % free;
            for (int n = 0; n < 3; n++)
                if (clear[n] && pick-- == 0) return n;
            return -1;
        }

        /// <summary>
        /// Gives up this boat's slot claim and picks another clear slot; the new slot is claimed
        /// only when free, so a boat may lie on a slot another boat claimed. False when the port
        /// has no slot table or no slot is clear.
        /// </summary>
        private static bool MoveSlot(Visual v, TraderHarbour h)
        {
            int[] slots;
            if (!anchorSlots.TryGetValue(h.Port, out slots)) return false;
            if (v.Slot >= 0 && slots[v.Slot] == v.Boat.id) slots[v.Slot] = -1;
            int best = FreeSlot(v, h, slots);
            if (best < 0) return false;
            v.Slot = best;
            if (slots[best] == -1) slots[best] = v.Boat.id;
            return true;
        }

        /// <summary>
        /// Checks the leg ahead every 0.25 s, except while backing: a clear leg lifts any hold, a
        /// block sets StopGap, and when it is close the boat backs off or holds.
        /// </summary>
        private static void Ways(Visual v)
        {
            v.NextWays = Time.time + 0.25f;
            if (v.Back) return;

            WayLook look = TraderWays.Look(v.Leg, v.U, v.Phase == Phase.LegIn,
                                           PlayerHulls(), v.Size.x, v.Size.y, v.Offset);
            if (!look.Blocked)
            {
                v.StopGap = -1f;
                v.HoldAt = -1f;
                if (!float.IsNaN(look.Aside))
                { v.Aside = look.Aside; v.AsideTill = Time.time + 2f; }
                return;
            }
            // The gap is measured from the bow, U plus half the length, to where the block starts.
            v.StopGap = Mathf.Max(0f, look.At - (v.U + v.Size.x / 2f));
            // Further than 9 m off the boat keeps moving, slowed by StopGap, unless it is already
            // holding.
            if (v.StopGap > 9d && v.HoldAt < 0f) return;

            // Backing or holding is decided at most once a second.
            if (Time.time < v.NextAlt) return;
            v.NextAlt = Time.time + 1f;

            // With somewhere else to go the boat backs to the leg's start; in a single-file
            // stretch it backs to 2 m before the stretch so others can pass; otherwise it holds
            // where it is.
            if (Alternative(v))
                GoBack(v, 0f);
            else if (look.SingleFile && v.U + v.Size.x / 2f > look.StretchStart)
                GoBack(v, Mathf.Max(0f, look.StretchStart - v.Size.x / 2f - 2f));
            else
                v.HoldAt = v.U;
        }

        // Whether a blocked boat has somewhere else to go instead.
        private static bool Alternative(Visual v)
        {
            TraderHarbour h = LaneMap.HarbourOf(v.Port);
            if (h == null) return false;
            // A boat on the direct leg can always back to the anchorage.
            if (v.Phase == Phase.LegIn && v.Way == 3) return true;

            // A leaving boat that still has its berth or slot can go out the other clear way.
            if (v.Phase == Phase.LegOut)
                return (v.Berth != null || v.Slot >= 0)
                    && OutWay(v, v.Way) > 0;
            int way;
            // A boat heading in can switch to another berth or way when the port is loaded.
            if (PortLoaded(v.Port) && FreeBerthWay(v, h, out way, v.Berth, v.Way) >= 0) return true;
            if (h.AnchorLeg == null) return false;
            // One heading for the anchorage tries the other anchor way in.
            if (v.Berth == null)
                return WayClear(v, h.AnchorIn(v.Way == 2 ? 1 : 2), true);
            int[] held;
            // One heading for a berth can anchor instead when a slot is free and either anchor way
            // is clear.
            int[] slots = anchorSlots.TryGetValue(h.Port, out held) ? held : new[] { -1, -1, -1 };
            return FreeSlot(v, h, slots) >= 0
                   && (WayClear(v, h.AnchorIn(1), true) || WayClear(v, h.AnchorIn(2), true));
        }

        /// <summary>
        /// The back target never lies ahead of the boat, and backing clears any hold, gap and
        /// aside.
        /// </summary>
        private static void GoBack(Visual v, float to)
        {
            v.Back = true;
            v.BackTo = Mathf.Min(to, v.U);
            v.HoldAt = -1f;
            v.StopGap = -1f;
            v.Aside = float.NaN;
            v.Astern = TraderWays.BackAstern(v.Leg, v.U);
        }

        /// <summary>
        /// Ends a backing run: short of the start the boat holds; on the direct leg it anchors
        /// again; on a way in it waits; on a way out it returns to its berth or slot and is due to
        /// try leaving at once.
        /// </summary>
        private static void EndBack(Visual v)
        {
            v.Back = false;
            v.StopGap = -1f;
            if (v.BackTo > 0.01f) { v.HoldAt = v.U; return; }     // could not finish
            if (v.Phase == Phase.LegIn && v.Way == 3)
            { BackToAnchorage(v); return; }
            if (v.Phase == Phase.LegIn)
            {
                FreePlace(v);
                v.Phase = Phase.Wait;
                v.NextCheck = 0f;
                v.Leg = null;
                return;
            }
            if (v.Berth != null || v.Slot >= 0)
            {
                v.Phase = v.Berth != null ? Phase.Moored : Phase.Anchored;
                v.NextLeave = 0f;
                v.NextCheck = Time.time + 2f;
                return;
            }
            v.HoldAt = v.U;
        }

        // A boat that backed off a direct way from the anchorage to a berth
        // anchors again if it can; otherwise it keeps its berth and holds.
        private static void BackToAnchorage(Visual v)
        {
            // TakePlace frees the berth first, so when anchoring fails the old berth is claimed
            // again.
            TraderHarbour h = LaneMap.HarbourOf(v.Port);
            TraderBerth was = v.Berth;
            if (h != null && h.AnchorLeg != null && TakePlace(v, h, false, false))
            {
                v.Phase = Phase.Anchored;
                v.Leg = null;
                v.NextLeave = 0f;
                v.NextCheck = Time.time + 2f;
                return;
            }
            if (was != null)
            {
                v.Berth = was;
                berthHolders[was.Port * 1000 + was.Number] = v.Boat.id;
            }
            v.HoldAt = v.U;
        }

        // Whether a port's island scene is loaded and the player is within its
        // emerged distance; without a known island, whether the port is within 1500 m.
        internal static bool PortLoaded(int port)
        {
            IslandHorizon island = Island(port);
            if (!island)
            {
                // Without a known island, distance from the observer to the port's transform
                // decides.
                Port p = Port.ports != null && port >= 0 && port < Port.ports.Length
                    ? Port.ports[port] : null;
                return p && Vector3.Distance(p.transform.position,
                                              Refs.observerMirror.transform.position) < 1500f;
            }
            // A non-zero island index is checked against its build scene only when it is within
            // the build settings' range.
            if (island.islandIndex > 0
                && island.islandIndex < SceneManager.sceneCountInBuildSettings
                && !SceneManager.GetSceneByBuildIndex(island.islandIndex).isLoaded) return false;
            Vector3 at = island.GetPosition();
            Vector3 me = Refs.observerMirror.transform.position;
            return new Vector2(at.x - me.x, at.z - me.z).magnitude <= island.fullyEmergedDistance;
        }

        // The island of a port, cached; a failed lookup is retried after 5 s.
        private static IslandHorizon Island(int port)
        {
            IslandHorizon held;
            // A cached island that was destroyed is looked up afresh.
            if (islandOf.TryGetValue(port, out held) && held) return held;
            float miss;
            if (islandMiss.TryGetValue(port, out miss) && Time.realtimeSinceStartup < miss) return null;
            Port p = Port.ports != null && port >= 0 && port < Port.ports.Length
                ? Port.ports[port] : null;
            if (!p || !IslandDistanceTracker.instance) return null;
            // Matches the tracked island whose economy is the port's island.
            held = IslandDistanceTracker.instance.islands.FirstOrDefault(
                i => i && p.island && i.economy == p.island);
            if (held)
            {
                islandOf[port] = held;
                islandMiss.Remove(port);
            }
            else
                islandMiss[port] = Time.realtimeSinceStartup + 5f;
            return held;
        }

        // ----- berths --------------------------------------------------------

        // A berth is taken when another trader holds it, when the boat does not
        // fit it, or when a ship stands in it.
        private static bool BerthTaken(Visual v, TraderBerth x)
        {
            // Only a berth free or held by this boat, and that this boat fits, goes on to the ship
            // check.
            int holder;
            if ((!berthHolders.TryGetValue(x.Port * 1000 + x.Number, out holder)
                 || holder == v.Boat.id)
                && Rules.BerthFits(x.Length, x.Beam, v.Size.x, v.Size.y))
                return ShipIn(x);
            return true;
        }

        /// <summary>
        /// Any free berth with a clear way in, the way itself unused.
        /// </summary>
        private static int FreeBerth(Visual v, TraderHarbour h)
        {
            int w;
            return FreeBerthWay(v, h, out w, null, 0);
        }

        // A free berth with a clear way in, and that way; from the anchorage the
        // way out of it is counted too, and way 3 is the direct one.
        private static int FreeBerthWay(Visual v, TraderHarbour h, out int way,
                                         TraderBerth skipBerth, int skipWay, bool anchored = false)
        {
            // Taken berths get no ways; the others list a length per clear way in, with NaN for
            // blocked ways.
            List<int> classes = h.Berths.Select(x => x.Class).ToList();
            List<bool> taken = h.Berths.Select(x => BerthTaken(v, x)).ToList();
            List<double[]> ways = new List<double[]>();
            double outLen = double.NaN;
            // From the anchorage, ways 1 and 2 mean leaving by the anchorage's shorter clear way
            // out first, so that leg's length is added; with none clear they are skipped and only
            // the direct way 3 can count.
            if (anchored)
            {
                int out1 = OutWay(v, 0);
                if (out1 > 0) outLen = h.AnchorOut(out1).Length;
            }
            for (int n = 0; n < h.Berths.Count; n++)
            {
                double[] wl = { double.NaN, double.NaN, double.NaN };
                if (!taken[n])
                {
                    for (int want = 1; want <= (anchored ? 3 : 2); want++)
                    {
                        LanePath path = h.Berths[n].In(want);
                        if (path == null) continue;
                        if (h.Berths[n] == skipBerth && want == skipWay) continue;
                        if (anchored && want < 3 && double.IsNaN(outLen)) continue;
                        if (WayClear(v, path, true))
                            wl[want - 1] = (anchored && want < 3 ? outLen : 0d) + path.Length;
                    }
                }
                ways.Add(wl);
            }
            return Rules.PickBerthWay(classes, taken, v.Class, ways, out way);
        }

        // Claims a berth (when asked for) or else an anchor slot in the harbour;
        // with `ways`, only where a way in is clear.
        private static bool TakePlace(Visual v, TraderHarbour h, bool berth, bool ways)
        {
            // Frees any earlier place first, so a boat never holds two.
            FreePlace(v);
            int way = 1;
            // Without a ways check, Rules.PickBerth chooses from class and taken flags alone, as
            // Begin places the boat directly.
            int best = !berth ? -1
                     : ways ? FreeBerthWay(v, h, out way, null, 0)
                     : Rules.PickBerth(h.Berths.Select(x => x.Class).ToList(),
                                       h.Berths.Select(x => BerthTaken(v, x)).ToList(), v.Class);
            if (best >= 0)
            {
                v.Berth = h.Berths[best];
                berthHolders[h.Port * 1000 + v.Berth.Number] = v.Boat.id;
                v.Port = h.Port;
                // Way is at least 1 even when Rules.PickBerth left it unset.
                v.Way = Math.Max(1, way);
                return true;
            }
            if (h.AnchorLeg == null) return false;
            // With a ways check the anchorage is entered by the shorter clear anchor way; without
            // one, way 1 is used.
            if (ways)
                way = Rules.ShorterWay(new[] { WayClear(v, h.AnchorIn(1), true) ? h.AnchorLeg.Length : double.NaN,
                                               WayClear(v, h.AnchorIn(2), true) ? h.AnchorSecond.Length : double.NaN });
            // Way 0 means no anchor way is clear.
            if (way == 0) return false;
            int[] slots;
            if (!anchorSlots.TryGetValue(h.Port, out slots)) anchorSlots[h.Port] = slots = new[] { -1, -1, -1 };
            int slot = FreeSlot(v, h, slots);
            if (slot < 0) return false;
            v.Slot = slot;
            if (slots[slot] == -1) slots[slot] = v.Boat.id;
            v.Berth = null;
            v.Port = h.Port;
            v.Way = way;
            return true;
        }

        /// <summary>
        /// Removes only the berth and slot claims this boat holds, then clears both on the boat.
        /// </summary>
        private static void FreePlace(Visual v)
        {
            int holder;
            if (v.Berth != null && berthHolders.TryGetValue(v.Berth.Port * 1000 + v.Berth.Number, out holder)
                && holder == v.Boat.id)
                berthHolders.Remove(v.Berth.Port * 1000 + v.Berth.Number);
            int[] slots;
            if (v.Slot >= 0 && v.Port >= 0 && anchorSlots.TryGetValue(v.Port, out slots) && slots[v.Slot] == v.Boat.id)
                slots[v.Slot] = -1;
            v.Berth = null;
            v.Slot = -1;
        }

        // Whether a ship stands at the berth: a player's hull, any collider
        // tagged "Boat", or a registered purchasable boat within the berth's box.
        private static bool ShipIn(TraderBerth berth)
        {
            if (berth == null) return false;
            // A 2 m margin is added round the berth in every test.
            const double clear = 2d;
            HullBox box = new HullBox(berth.Centre.x, berth.Centre.y,
                DirOf(berth.Heading).x, DirOf(berth.Heading).y,
                berth.Length / 2f, berth.Beam / 2f);
            foreach (HullBox h in PlayerHulls())
                if (Rules.BoxesOverlap(box, h, clear)) return true;
            Vector3 c = Shift(berth.Centre, 1f);
            Quaternion rot = Quaternion.Euler(0f, berth.Heading, 0f);
            // Physics overlap with half beam plus 2, 4 m half height and half length plus 2,
            // turned to the berth's heading; only colliders tagged Boat count.
            int n = Physics.OverlapBoxNonAlloc(c,
                new Vector3(berth.Beam / 2f + (float)clear, 4f, berth.Length / 2f + (float)clear),
                found, rot, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (found[i] && found[i].CompareTag("Boat")) return true;
            Quaternion inv = Quaternion.Inverse(rot);
            foreach (PurchasableBoat s in RegisteredShips())
                if (s)
                {
                    // A registered ship counts when its origin, turned into the berth's frame,
                    // lies within the enlarged box.
                    Vector3 q = inv * (s.transform.position - c);
                    if (Mathf.Abs(q.x) <= berth.Beam / 2f + clear && Mathf.Abs(q.z) <= berth.Length / 2f + clear) return true;
                }
            return false;
        }

        // How far into its port a trader is: 1 at a berth or anchor, rising
        // along a way in and falling along a way out.
        internal static float PortWeight(Visual v)
        {
            // On a way in of 100 m at U 25 the weight is 0.25; on a way out at the same place it
            // is 0.75. The direct leg counts as fully in port, and a leg without length as
            // outside.
            switch (v.Phase)
            {
                case Phase.Moored:
                case Phase.Anchored:
                    return 1f;
                case Phase.LegIn:
                    if (v.Way == 3) return 1f;
                    if (v.Leg == null || !(v.Leg.Length > 0f)) return 0f;
                    return Mathf.Clamp01(v.U / v.Leg.Length);
                case Phase.LegOut:
                    if (v.Leg == null || !(v.Leg.Length > 0f)) return 0f;
                    return 1f - Mathf.Clamp01(v.U / v.Leg.Length);
                default:
                    return 0f;
            }
        }

        // The berth's heading or its reverse, whichever is nearer the arriving heading.
        private static float BerthYaw(TraderBerth berth, float arriving)
        {
            // Heading 10 with arrival at 200 is 170 degrees apart, so the reverse, 190, is used.
            return Mathf.Abs(Mathf.DeltaAngle(arriving, berth.Heading)) <= 90f
                ? berth.Heading : berth.Heading + 180f;
        }

        /// <summary>
        /// Right-hand perpendicular on the x-z plane: (0,1) gives (1,0).
        /// </summary>
        private static Vector2 Across(Vector2 d)
        {
            return new Vector2(d.y, -d.x);
        }

        /// <summary>
        /// The same place as SlotPoint for the boat's slot; a boat without a slot (-1) lies two
        /// spacings to the left.
        /// </summary>
        private static Vector2 AnchorPoint(Visual v, TraderHarbour h)
        {
            Vector2 to = -WindBlows();
            float gap = v.Size.y + 4f;
            return h.Anchorage + Across(to) * (float)(v.Slot - 1) * gap;
        }

        // Off the harbour's approach, spread across the wind by the boat's lane share.
        private static Vector2 WaitPoint(Visual v, TraderHarbour h)
        {
            // Lane share is scaled by 20 m, so boats waiting off one approach spread across the
            // wind.
            return h.Approach + Across(-WindBlows()) * (float)Rules.LaneShare(v.Boat.id) * 20f;
        }

        // ----- position and trim ------------------------------------------------

        private static void Pose(Visual v, float dt, float fdt, bool snap)
        {
            // Works out the copy's target: a point and heading from the phase, a lateral offset
            // and eased movement, a guard against closing on the player's hulls, then pitch, roll
            // and height from the water and a sink below the horizon.
            Vector2 anchor;
            Vector2 dir;
            float outside = 0f;
            float aside = float.NaN;            // a set place across the way, when there is one
            bool held = false;                  // lying at a berth, at anchor or waiting
            TraderHarbour h = v.Port >= 0 ? LaneMap.HarbourOf(v.Port) : null;
            // Headings look ahead along the line by at least 8 m or 0.6 of the hull's length.
            float ahead = Mathf.Max(8f, v.Size.x * 0.6f);

            switch (v.Phase)
            {
                case Phase.Sail:
                    anchor = v.Path.At(v.S);
                    dir = v.Path.Direction(v.S, ahead);
                    outside = LaneMap.HalfWidth(anchor);
                    break;
                case Phase.LegOut:
                case Phase.LegIn:
                {
                    anchor = v.Leg.At(v.U);
                    dir = v.Leg.Direction(v.U, ahead);
                    // Distance to the end of a way in, or from the start of a way out, so width
                    // rules can tell how near the berth or anchorage the boat is; elsewhere 999.
                    float mouth = v.Phase == Phase.LegIn && (v.Berth != null || v.Slot >= 0)
                        ? v.Leg.Length - v.U : v.Phase == Phase.LegOut ? v.U : 999f;
                    float roomIn = v.Leg.RoomAt(v.U);
                    outside = (float)Rules.LegHalfWidth(mouth, roomIn, v.Size.y);
                    float roomOut, roomBack;
                    v.Leg.WidthAt(v.U, out roomOut, out roomBack);
                    // A suggested aside is kept within the port offsets and within the room on the
                    // inside less half the beam and 3 m.
                    if (!float.IsNaN(v.Aside) && Time.time < v.AsideTill)
                    {
                        double toBow, toStern;
                        Rules.PortOffsets(mouth, roomOut, roomBack, v.Size.y / 2f, out toBow, out toStern);
                        float aft = float.IsPositiveInfinity(roomIn) ? float.PositiveInfinity
                                    : Mathf.Max(0f, roomIn - v.Size.y / 2f - 3f);
                        aside = Mathf.Clamp(Mathf.Clamp(v.Aside, (float)toBow, (float)toStern), -aft, aft);
                    }
                    else if (Rules.KeepsRight(roomOut, roomBack))
                        aside = (float)Rules.KeepRight(mouth, roomOut, roomBack, v.Size.y);
                    break;
                }
                case Phase.Moored:
                    anchor = v.Berth.Centre;
                    dir = DirOf(BerthYaw(v.Berth, v.Yaw));
                    held = true;
                    break;

                case Phase.Anchored:
                    anchor = h != null ? AnchorPoint(v, h) : v.Pos;
                    dir = -WindBlows();
                    held = true;
                    break;

                default:                         // waiting for the way
                    anchor = h != null ? WaitPoint(v, h) : v.Pos;
                    dir = -WindBlows();
                    held = true;
                    break;
            }

            float yaw = YawOf(dir);
            // Backing turns the bow against the line, unless the leg lets it go astern, which is
            // dropped once the leg no longer allows it.
            if (v.Back)
            {
                if (v.Astern && !TraderWays.BackAstern(v.Leg, v.U)) v.Astern = false;
                if (!v.Astern) yaw = YawOf(-dir);
            }
            else if (v.Phase == Phase.LegIn && v.Berth != null)
            {
                // Over the last 30 m the bow is turned to the berth's heading.
                float left = v.Leg.Length - v.U;
                // At 15 m left the heading is halfway between the line's and the berth's.
                if (left < 30f) yaw = Mathf.LerpAngle(BerthYaw(v.Berth, yaw), yaw, left / 30f);
            }

            Vector2 pos;
            // A lying boat drifts to its point at 1.5 m/s.
            if (held)
                pos = snap ? anchor : Vector2.MoveTowards(v.Pos, anchor, 1.5f * dt);
            else
            {
                // The lateral place is the aside when set, else lane share times the half-width
                // plus the avoid shift, clamped to the half-width; backing keeps the current
                // offset.
                float raw = !float.IsNaN(aside) ? aside
                    : Mathf.Clamp((float)Rules.LaneShare(v.Boat.id) * outside + v.Avoid, -outside, outside);
                if (v.Back) raw = v.Offset;
                // The offset moves at 1.5 m/s plus 0.2 of the speed, so faster boats change lanes
                // faster.
                v.Offset = snap ? raw : Mathf.MoveTowards(v.Offset, raw, (1.5f + 0.2f * v.Speed) * dt);
                Vector2 to = anchor + Across(dir) * v.Offset;
                pos = snap ? to : Vector2.MoveTowards(v.Pos, to, (v.Speed + 3f) * dt);
            }

            // With a player's hull alongside, the move is kept from closing on it.
            if (!snap && v.BesideCount > 0 && Time.time < v.BesideTill)
            {
                // follow and across are the x and z parts of the move.
                double follow = pos.x - v.Pos.x, across = pos.y - v.Pos.y;
                Vector2 side = Across(DirOf(v.Yaw));
                // A lying boat keeps away from the full direction to the hull; a moving one only
                // from the hull's side, and not at all when the hull is less than 0.3 off its
                // beam.
                Vector2 Toward(Vector2 to)
                {
                    if (held) return to;
                    float onSide = Vector2.Dot(to, side);
                    return Mathf.Abs(onSide) > 0.3f ? side * Mathf.Sign(onSide) : Vector2.zero;
                }
                for (int n = 0; n < v.BesideCount; n++)
                {
                    Vector2 toward = Toward(v.Beside[n]);
                    if (toward != Vector2.zero)
                        Rules.WithoutToward(ref follow, ref across, toward.x, toward.y);
                }
                // After the closing parts are removed and the move is limited by
                // Rules.NoFloatToward, any move still toward a hull cancels it entirely.
                float x = v.Pos.x + (float)follow, z = v.Pos.y + (float)across;
                bool go = true;
                for (int n = 0; n < v.BesideCount; n++)
                {
                    Vector2 toward = Toward(v.Beside[n]);
                    if (toward != Vector2.zero)
                        Rules.NoFloatToward(v.Pos.x, v.Pos.y, ref x, ref z, toward.x, toward.y);
                }
                for (int n = 0; n < v.BesideCount; n++)
                {
                    Vector2 toward = Toward(v.Beside[n]);
                    if (toward != Vector2.zero
                        && (double)(x - v.Pos.x) * toward.x + (double)(z - v.Pos.y) * toward.y > 0d) go = false;
                }
                pos = go ? new Vector2(x, z) : v.Pos;
                yaw = v.Yaw;
                // The offset is recomputed from where the boat ended up, so the next frame eases
                // from there.
                if (!held) v.Offset = Vector2.Dot(pos - anchor, Across(dir));
            }

            // Velocity is measured only on non-snap frames with time passing.
            if (!snap && fdt > 0f)
                v.Velocity = (pos - v.Pos) / fdt;
            v.Pos = pos;
            // Yaw turns at the hull class's turn rate in degrees per second.
            v.Yaw = snap ? yaw : Mathf.MoveTowardsAngle(v.Yaw, yaw, (float)Rules.TurnRate(v.Class) * dt);

            // The water under the hull, sampled fore, aft, to port and to starboard.
            Vector2 player = PlayerReal();
            float range = (pos - player).magnitude;
            Vector2 fwd = DirOf(v.Yaw);
            Vector2 starboard = Across(fwd);

            float sea = Crest.OceanRenderer.Instance ? Crest.OceanRenderer.Instance.SeaLevel : 0f;
            float bow = sea, stern = sea, portSide = sea, starSide = sea;
            // Water is sampled only within 1500 m of the player, with the ocean present; farther
            // away the samples are dropped and sea level is used.
            if (range < 1500f && Crest.OceanRenderer.Instance)
            {
                float ax = v.Size.x * 0.4f, ay = v.Size.y * 0.4f;
                Crest.SampleHeightHelper[] helpers = v.Copy.Water;
                bow = Sample(helpers[0], pos + fwd * ax, v.Water, 0, sea);
                stern = Sample(helpers[1], pos - fwd * ax, v.Water, 1, sea);
                portSide = Sample(helpers[2], pos - starboard * ay, v.Water, 2, sea);
                starSide = Sample(helpers[3], pos + starboard * ay, v.Water, 3, sea);
            }
            else for (int n = 0; n < 4; n++) v.Water[n] = float.NaN;

            float here = (bow + stern + portSide + starSide) / 4f;
            // Bow 0.5 and stern -0.5 on a 20 m hull give atan2(1, 16), about 3.6 degrees, as pitch
            // -3.6 with bow up.
            float pitch = -Mathf.Atan2(bow - stern, v.Size.x * 0.8f) * Mathf.Rad2Deg;
            float roll = Mathf.Atan2(starSide - portSide, v.Size.y * 0.8f) * Mathf.Rad2Deg;

            bool moored = v.Phase == Phase.Moored || v.Phase == Phase.Anchored;
            // Exponential easing toward the new angles, with a time constant per class and moored
            // state.
            float ease = snap ? 1f
                       : 1f - Mathf.Exp(-fdt / (float)Rules.TiltEase(v.Class, moored));
            v.Pitch += (pitch - v.Pitch) * ease;
            v.Roll += (roll - v.Roll) * ease;
            float rate = (float)Rules.HeightEase(moored);
            // Height snaps when asked, when the rate is zero, or on the first pose; otherwise it
            // eases.
            if (snap || rate <= 0f || float.IsNaN(v.Heave)) v.Heave = here;
            else v.Heave += (here - v.Heave) * (1f - Mathf.Exp(-fdt / rate));
            here = v.Heave;

            // Sunk below the horizon by distance from the player's eye; in a port,
            // blended toward the drop the port's island uses.
            float eyeHigh = Refs.ovrCameraRig ? Refs.ovrCameraRig.position.y : 2.0f;
            float sink = (float)Rules.HorizonDrop(range, eyeHigh, 1500d);
            float inPort = PortWeight(v);
            // inPort 0.5 puts the sink halfway between the open-sea drop and the island's.
            if (inPort > 0f)
            {
                IslandHorizon isl = Island(v.Port);
                if (isl)
                {
                    Vector3 iat = isl.GetPosition();
                    Vector3 me = Refs.observerMirror.transform.position;
                    float measure = new Vector2(iat.x - me.x, iat.z - me.z).magnitude;
                    sink = Mathf.Lerp(sink, (float)Rules.HorizonDrop(measure, eyeHigh,
                        isl.fullyEmergedDistance), inPort);
                }
            }

            // The hull is set at the mean water height plus its draft, minus the sink.
            float laid = here + v.Draft - sink;
            v.TargetReal = new Vector3(pos.x, laid, pos.y);
            v.TargetRot = Quaternion.Euler(v.Pitch, v.Yaw, v.Roll);
            if (snap) v.Placed = false;     // the next frame settles it in place
        }

        // ----- riding the water and the wind ------------------------------------

        private static float Sample(Crest.SampleHeightHelper helper, Vector2 real, float[] last, int i, float sea)
        {
            // A failed sample returns the last good value for that point, or sea level when there
            // was none.
            helper.Init(Shift(real, 0f), 0.5f, false, null);
            float h;
            if (helper.Sample(out h)) { last[i] = h; return h; }
            return float.IsNaN(last[i]) ? sea : last[i];
        }

        private static void Sails(Visual v, float dt, float fdt)
        {
            // Sails are set while sailing or moving on a leg, always for all-square rigs, and furl
            // when holding or lying still; 0.15 per second takes about 6.7 s from furled to set.
            bool moving = v.Copy.Template.AllSquare || v.Phase == Phase.Sail
                          || ((v.Phase == Phase.LegOut || v.Phase == Phase.LegIn) && v.HoldAt < 0f);
            v.Unroll = Mathf.MoveTowards(v.Unroll, moving ? 1f : 0f, 0.15f * dt);
            // Sails furled for over a second are parked until set again.
            if (!moving && v.Unroll < 0.04f)
            {
                if (v.FurledSince < 0f) v.FurledSince = Time.time;
                else if (!v.SailsParked && Time.time - v.FurledSince > 1f
                         && v.ShowStep >= TraderHulls.ShowSteps(v.Copy))
                { TraderHulls.ParkSails(v.Copy); v.SailsParked = true; }
            }
            else
            {
                v.FurledSince = -1f;
                if (v.SailsParked)
                {
                    TraderHulls.UnparkSails(v.Copy);
                    v.SailsParked = false;
                }
            }
            // clock is the economy's time per frame over the frame's time, so cloth runs at the
            // traffic's pace.
            float clock = fdt > 0f ? dt / fdt : 0f;
            TraderHulls.ClothClock(v.Copy, clock);

            Trim(v, moving, dt, clock, false);
        }

        // Which side each sail stands on, how far it is set, and the wind each
        // sail and flag is driven by.
        private static void Trim(Visual v, bool moving, float dt, float clock, bool snap)
        {
            TraderCopy copy = v.Copy;
            List<SailRig> rigs = copy.Template.Sails;
            int slots = copy.SailT.Length;

            // Apparent wind is the true wind scaled by strength minus the boat's motion scaled by
            // Rules.SailingSpeed at that clock.
            Vector2 way = v.Velocity * (float)Rules.SailingSpeed(1d, clock);
            Vector2 blows = WindBlows();
            Vector3 apparent = new Vector3(blows.x, 0, blows.y) * v.Wind
                               - new Vector3(way.x, 0, way.y);
            v.Apparent = apparent;
            Vector2 fwd = DirOf(v.Yaw);
            Vector2 blow = apparent.sqrMagnitude > 1e-4f
                ? new Vector2(-apparent.x, -apparent.z) : -blows;   // at rest: the true wind
            // Awa is positive when the apparent wind comes from the port side and negative from
            // starboard; at rest the true wind is used.
            if (blow.sqrMagnitude > 1e-8f)
                v.Awa = Vector2.Angle(fwd, blow) *
                        (Vector2.Dot(blow, Across(fwd)) <= 0f ? 1f : -1f);
            float awa = Mathf.Abs(v.Awa);
            bool sailing = v.Phase == Phase.Sail;
            // Side arrays are remade when the copy's sail count differs.
            if (v.SailSides == null || v.SailSides.Length != slots)
            { v.SailSides = new int[slots]; v.SailSideFor = new float[slots]; }
            int side;
            if (moving && (v.Unroll > 0.02f || snap))
            {
                // A new side is taken when none is set; after that the side changes only once
                // Rules.SidePast has held long enough, timed by SideFor.
                if (v.Side == 0 || snap) { v.Side = Rules.Leeward(v.Awa); v.SideFor = 0f; }
                v.SideFor = Rules.SidePast(v.Side, v.Awa, 0) ? v.SideFor + dt : 0f;
                int before = v.Side;
                v.Side = Rules.SailSideHeld(v.Side, v.Awa, 0, v.SideFor);
                if (v.Side != before) v.SideFor = 0f;
                // Goose-winging is timed the same way and is never started while snapping.
                v.GooseFor = Rules.GooseTurns(v.Goose, awa) ? v.GooseFor + dt : 0f;
                bool held = !snap && Rules.GooseHeld(v.Goose, awa, v.GooseFor, sailing);
                if (held != v.Goose)
                {
                    v.Goose = held;
                    v.GooseFor = 0f;
                    if (held)
                    {
                        // Goose-winged on the main sail's side.
                        v.GooseSide = v.Side;
                        for (int s = 0; s < slots && s < rigs.Count; s++)
                            if (rigs[s].Order == 0 && v.SailSides[s] != 0)
                                v.GooseSide = v.SailSides[s];
                    }
                    else
                    {
                        // Leaving goose-wing puts the boat and every sail on the leeward side
                        // again.
                        v.Side = Rules.Leeward(v.Awa);
                        v.SideFor = 0f;
                        for (int s = 0; s < slots; s++) { v.SailSides[s] = v.Side; v.SailSideFor[s] = 0f; }
                    }
                }
                for (int s = 0; s < slots && s < rigs.Count; s++)
                {
                    SailRig rig = rigs[s];
                    // Goose-winged sails with an order take their side from Rules.GooseSide and
                    // skip the timed switch.
                    if (v.Goose && rig.Order >= 0)
                    {
                        v.SailSides[s] = Rules.GooseSide(rig.Order, v.GooseSide);
                        v.SailSideFor[s] = 0f;
                        continue;
                    }
                    if (v.SailSides[s] == 0 || snap)
                    {
                        v.SailSides[s] = Rules.Leeward(v.Awa);
                        v.SailSideFor[s] = 0f;
                    }
                    // Sails of kinds 1 and 2 switch sides past their own closest angle; others
                    // past 0.
                    double closest = rig.Kind == 1 || rig.Kind == 2 ? rig.Closest : 0;
                    v.SailSideFor[s] = Rules.SidePast(v.SailSides[s], v.Awa, closest) ? v.SailSideFor[s] + dt : 0f;
                    int beforeS = v.SailSides[s];
                    v.SailSides[s] = Rules.SailSideHeld(beforeS, v.Awa, closest, v.SailSideFor[s]);
                    if (v.SailSides[s] != beforeS) v.SailSideFor[s] = 0f;
                }
                side = v.Side;
            }
            else if (v.Unroll > 0.5f && v.Side != 0)
                side = v.Side;
            else
            { side = 0; v.Side = 0; v.Goose = false; v.GooseFor = 0f; for (int i = 0; i < slots; i++) { v.SailSides[i] = 0; v.SailSideFor[i] = 0f; } }

            bool allSquare = copy.Template.AllSquare;
            // The square setting is chosen afresh on a snap or when the boat starts a Sail phase;
            // otherwise it switches only after Rules.SquareTurns has held, timed by SquareFor.
            if (snap || (sailing && v.TrimPhase != Phase.Sail))
            {
                v.SquareSet = allSquare || (sailing && Rules.SquareAtApproach(awa));
                v.SquareFor = 0f;
            }
            else
            {
                v.SquareFor = Rules.SquareTurns(v.SquareSet, awa) ? v.SquareFor + dt : 0f;
                bool was = v.SquareSet;
                v.SquareSet = Rules.SquareSet(v.SquareSet, (double)awa, (double)v.SquareFor, sailing, allSquare);
                if (v.SquareSet != was) v.SquareFor = 0f;
            }
            v.TrimPhase = v.Phase;
            v.SquareUnroll = snap ? (v.SquareSet ? 1f : 0f)
                : Mathf.MoveTowards(v.SquareUnroll, v.SquareSet ? 1f : 0f, 0.15f * dt);

            // Sails ease to pose with a 0.8 s time constant, or at once when snapping.
            TraderHulls.PoseSails(copy, side, awa,
                                  snap ? 1f : 1f - Mathf.Exp(-dt / 0.8f),
                                  v.SailSides, !snap);

            Transform u = copy.Go.transform;
            Vector3 boatForward = u.forward, starboardAxis = u.right;
            // Each trimmed sail is driven by the share of the apparent wind that
            // blows squarely onto its canvas.
            float strength = apparent.magnitude;
            Vector3 pushBlown = strength > 1e-4f ? apparent / strength : Vector3.zero;
            for (int i = 0; i < copy.Sails.Length && i < rigs.Count; i++)
            {
                Sail S = copy.Sails[i];
                if (!S) continue;
                SailRig rig = rigs[i];
                // Kind 3 sails set no further than the square setting allows.
                S.currentUnroll = rig.Kind == 3 ? Mathf.Min(v.Unroll, v.SquareUnroll) : v.Unroll;
                // A sail without its own side uses the boat's side; with no side it gets the plain
                // apparent wind.
                int trimmed = side == 0 ? 0 : v.SailSides[i] != 0 ? v.SailSides[i] : side;
                if (trimmed == 0 || strength <= 1e-4f || !copy.SailT[i]) { S.apparentWind = apparent; continue; }
                Vector3 face = copy.SailT[i].rotation * rig.Face;   // where the canvas stands now
                // The canvas face is turned toward the bow for kind 3 sails and toward the trimmed
                // side for others.
                if (Vector3.Dot(face, rig.Kind == 3 ? boatForward : starboardAxis * trimmed) < 0) face = -face;
                // aft is the angle between the wind and the canvas; Rules.PushShare turns it into
                // the share of strength along the face.
                float aft = Mathf.Asin(Mathf.Clamp(Vector3.Dot(pushBlown, face), -1f, 1f)) * Mathf.Rad2Deg;
                S.apparentWind = face * (strength * (float)Rules.PushShare(aft));
            }
            // Flags fly in the apparent wind, a sail's wind, or the true wind.
            List<FlagRig> flags = copy.Template.Flags;
            Vector3 blownBow = new Vector3(blows.x, 0, blows.y) * v.Wind;
            for (int i = 0; i < copy.FlagCloths.Length && i < flags.Count; i++)
            {
                Cloth claw = copy.FlagCloths[i];
                if (!claw) continue;
                FlagRig rig = flags[i];
                // Drive 0 flies in the apparent wind, drive 1 in its sail's wind when that sail
                // exists, anything else in the true wind.
                Vector3 along = rig.Drive == 0 ? apparent
                    : rig.Drive == 1 && rig.Sail < copy.Sails.Length && copy.Sails[rig.Sail]
                        ? copy.Sails[rig.Sail].apparentWind : blownBow;
                claw.externalAcceleration = along * rig.Mult;
            }
        }

        // ----- light and weather -------------------------------------------------

        // The positions and radii of the active storms, read from the game's
        // private storm list.
        private static void ReadStorms()
        {
            // With no storm manager or list the storm lists stay empty and no trader is in rain.
            stormAt.Clear();
            stormRadius.Clear();
            WeatherStorms ws = WeatherStorms.instance;
            if (!ws) return;
            if (stormsField == null) stormsField = AccessTools.Field(typeof(WeatherStorms), "storms");
            WanderingStorm[] storms = stormsField?.GetValue(ws) as WanderingStorm[];
            if (storms == null) return;
            // The storm range of the current weather region, 0 when there is none.
            stormRange = Weather.instance && Weather.instance.currentRegion
                ? Weather.instance.currentRegion.stormRange : 0f;
            foreach (WanderingStorm st in storms)
                if (st && st.active)
                {
                    stormAt.Add(st.transform.position);
                    stormRadius.Add(st.GetRadius());
                }
        }

        // Whether a trader's lanterns burn: by the time of day, or in a storm's rain.
        private static bool Lit(Vector2 real)
        {
            bool stormed = false;
            if (stormAt.Count > 0)
            {
                // Storm positions are scene positions, so the trader is shifted to compare.
                Vector3 here = Shift(real, 0f);
                for (int i = 0; i < stormAt.Count && !stormed; i++)
                {
                    Vector3 at = stormAt[i];
                    stormed = Rules.InStormRain(new Vector2(at.x - here.x, at.z - here.z).magnitude,
                                                stormRadius[i], stormRange, 0.33);
                }
            }
            // With no sun, noon is assumed.
            return Rules.LanternsLit(Sun.sun ? Sun.sun.localTime : 12f, stormed);
        }

        // ----- the wind a trader feels -----------------------------------------

        // The game's wind rescaled from the player's distance to land to the
        // trader's own, by the game's ocean lerp.
        private static float Strength(Vector2 at)
        {
            float strength = Wind.currentWind.magnitude;
            if (!Wind.instance) return strength;
            if (windTarget == null) windTarget = AccessTools.Field(typeof(Wind), "currentWindTarget");
            float above = windTarget != null ? ((Vector3)windTarget.GetValue(Wind.instance)).magnitude : 0f;
            float toLand = GameState.distanceToLand;
            // The raw wind is used when there is no target wind or the player's distance to land
            // is the far value.
            if (above <= 0.01f || toLand >= 999999f) return strength;
            float follow = Wind.currentBaseWind.magnitude;
            float near = LandDistance(at);
            // The ocean share of the base wind at the player's distance to land is taken out and
            // the share at the trader's put in; target 10, base 6, ocean 1 there and 0 here gives
            // 6.04, and a wind of 8 scales to 4.83.
            float blown = above - follow * 0.66f * Ocean(toLand) + follow * 0.66f * Ocean(near);
            return Mathf.Max(0f, blown) * strength / above;
        }

        // The Chaotic Wind mod's ocean lerp when it is loaded, else the game's own.
        private static float Ocean(float distance)
        {
            LookForChaoticWind();
            if (chaoticLerp != null)
                try { return (float)chaoticLerp.Invoke(null, new object[] { 1500f, 4000f, distance }); }
                catch { chaoticLerp = null; }
            return (float)Rules.OceanLerp(distance);
        }

        /// <summary>
        /// The lookup is made once per session.
        /// </summary>
        internal static void LookForChaoticWind()
        {
            if (chaoticLooked) return;
            chaoticLooked = true;
            Type plugin = AccessTools.TypeByName("ChaoticWind.ChaoticWindPlugin");
            chaoticLerp = plugin != null
                ? AccessTools.Method(plugin, "GetConfiguredOceanLerp",
                    new[] { typeof(float), typeof(float), typeof(float) }) : null;
        }

        private static float LandDistance(Vector2 at)
        {
            // 999999 stands for no land known, as in Strength.
            if (!IslandDistanceTracker.instance) return 999999f;
            Vector3 there = Shift(at, 0f);
            float best = 999999f;
            foreach (IslandHorizon isl in IslandDistanceTracker.instance.islands)
            {
                if (!isl) continue;
                Vector3 s = isl.GetPosition();
                float d = new Vector2(s.x - there.x, s.z - there.z).magnitude;
                if (d < best) best = d;
            }
            return best;
        }

        // ----- being met ------------------------------------------------------

        // Looks for boats ahead to steer round, and for ships about the hull to
        // set collisions with.
        private static void Contacts(Visual v, bool ahead)
        {
            v.NextContact = Time.time + 0.25f;
            Beside(v);
            Vector2 player = PlayerReal();
            // Beyond 1000 m from the player, only the Beside record is updated.
            if ((v.Pos - player).magnitude > 1000d) return; // out of reach

            Vector2 along = DirOf(v.Yaw);
            Quaternion rot = Quaternion.Euler(0f, v.Yaw, 0f);
            bool inXml = v.Phase == Phase.LegIn || v.Phase == Phase.LegOut;
            if (ahead)
            {
                // The probe ahead is at least 20 m or 8 s of travel, so 5 m/s probes 40 m; its box
                // is the beam plus 3 m wide.
                float probe = Mathf.Max(20f, v.Speed * 8f);
                int n = Physics.OverlapBoxNonAlloc(
                    Shift(v.Pos + along * (v.Size.x * 0.5f + probe * 0.5f), 2f),
                    new Vector3(v.Size.y / 2f + 3f, 8f, probe / 2f),
                    found, rot, ~0, QueryTriggerInteraction.Ignore);
                float dodge = 0f;
                bool saw = false;
                Vector3 me = Shift(v.Pos);
                Vector3 across = new Vector3(Across(along).x, 0, Across(along).y);
                for (int i = 0; i < n; i++)
                {
                    Collider c = found[i];
                    if (!c) continue;
                    Rigidbody rb = c.attachedRigidbody;
                    if (rb && rb == v.Copy.Body) continue;
                    bool copy = rb && TraderHulls.IsCopy(rb);
                    Transform ship = copy ? null : ShipOf(c);
                    if (!copy && !ship) continue;
                    if (ship) Meet(v, ship);
                    // On a leg the way checks deal with the player's own ships, so those are not
                    // dodged here.
                    if (ship && inXml && PlayersShip(ship)) continue; // handled by the way checks
                    float lateral = Vector3.Dot(c.bounds.center - me, across);
                    // The hit nearest the centre line decides the dodge.
                    if (!saw || Mathf.Abs(lateral) < Mathf.Abs(dodge)) dodge = lateral;
                    saw = true;
                }
                if (saw)
                {
                    // The boat dodges to the side away from that hit; one within 1 m of dead ahead
                    // is passed to starboard, by twice the beam or at least 12 m for 6 s.
                    float side = Mathf.Abs(dodge) < 1f ? 1f : -Mathf.Sign(dodge);
                    v.Avoid = side * Mathf.Max(v.Size.y * 2f, 12f);
                    v.AvoidTill = Time.time + 6f;
                }
                else if (Time.time > v.AvoidTill)
                    v.Avoid = Mathf.MoveTowards(v.Avoid, 0f, 1f);
            }

            // A box round the hull plus 3 m finds ships alongside, and Meet sets collisions with
            // them.
            int t = Physics.OverlapBoxNonAlloc(Shift(v.Pos, 2f),
                new Vector3(v.Size.y / 2f + 3f, 8f, v.Size.x / 2f + 3f),
                found, rot, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < t; i++)
            {
                Collider c = found[i];
                if (!c) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb && (rb == v.Copy.Body || TraderHulls.IsCopy(rb))) continue;
                Transform ship = ShipOf(c);
                if (ship) Meet(v, ship);
            }
        }

        // Records the directions toward the player's hulls overlapping this one.
        private static void Beside(Visual v)
        {
            // The record is valid for 0.5 s, covering the 0.25 s gap between contact checks.
            v.BesideCount = 0;
            v.BesideTill = Time.time + 0.5f;
            List<HullBox> hulls = PlayerHulls();
            if (hulls.Count == 0) return;
            HullBox mine = BoxOf(v);
            foreach (HullBox h in hulls)
            {
                // Hulls count within 3 m; at most four are kept.
                if (v.BesideCount < v.Beside.Length && Rules.BoxesOverlap(mine, h, 3d))
                {
                    double x, z;
                    Rules.BoxApart(mine, h, out x, out z);
                    v.Beside[v.BesideCount++] = new Vector2((float)x, (float)z);
                }
            }
        }

        // The ship a collider belongs to: the nearest parent that is a boat, or
        // the body itself when the collider is tagged "Boat"; cached per body.
        private static Transform ShipOf(Collider c)
        {
            Rigidbody rb = c.attachedRigidbody;
            if (!rb) return null;
            int id = rb.GetInstanceID();
            Transform ship;
            // A cached null is returned as is; a cached ship that was destroyed is looked up
            // again.
            if (shipOfBody.TryGetValue(id, out ship) && (ship || ReferenceEquals(ship, null))) return ship;
            ship = null;
            for (Transform t = rb.transform; t && t != Refs.shiftingWorld && !ship; t = t.parent)
                if (t.GetComponent<PurchasableBoat>() || t.GetComponent<BoatRefs>() || t.GetComponent<NPCBoatController>())
                    ship = t;
            if (!ship && c.CompareTag("Boat")) ship = rb.transform;
            if (shipOfBody.Count > 4096) shipOfBody.Clear();
            shipOfBody[id] = ship;
            return ship;
        }

        // Collisions with other ships are ignored; with the player's they are
        // restored.
        private static void Meet(Visual v, Transform ship)
        {
            if (!PlayersShip(ship))
            {
                IgnoreWith(v.Copy, ship);
                return;
            }
            // Collisions are restored only when they were ignored before.
            if (!v.Copy.Ignored.Remove(ship.GetInstanceID())) return;
            Collider[] theirs = ship.GetComponentsInChildren<Collider>();
            foreach (Collider mine in v.Copy.Colliders)
                if (mine && mine.enabled && mine.gameObject.activeInHierarchy)
                    foreach (Collider other in theirs)
                        if (other && other.enabled && !other.isTrigger)
                            Physics.IgnoreCollision(mine, other, false);
        }

        /// <summary>
        /// A purchased boat, or the boat the player is in, its parent or its child.
        /// </summary>
        internal static bool PlayersShip(Transform ship)
        {
            PurchasableBoat boat = ship.GetComponent<PurchasableBoat>();
            if (boat && boat.isPurchased()) return true;
            Transform current = GameState.currentBoat;
            return current && (current == ship || current.IsChildOf(ship) || ship.IsChildOf(current));
        }

        private static void IgnoreWith(TraderCopy copy, Transform ship)
        {
            // The time is recorded against the ship's instance id; Meet removes the entry when
            // collisions are restored.
            copy.Ignored[ship.GetInstanceID()] = Time.time;
            Collider[] theirs = ship.GetComponentsInChildren<Collider>();
            foreach (Collider mine in copy.Colliders)
                if (mine && mine.enabled && mine.gameObject.activeInHierarchy)
                    foreach (Collider other in theirs)
                        if (other && other.enabled && !other.isTrigger)
                            Physics.IgnoreCollision(mine, other, true);
        }

        // The purchasable boats (not houses) registered for saving, re-read every 2 s.
        private static List<PurchasableBoat> RegisteredShips()
        {
            SaveableObject[] objects = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
            if (objects == null)
            {
                // Without a save list the next call re-reads at once.
                saleShips.Clear();
                nextRegistered = 0f;
                return saleShips;
            }
            if (Time.realtimeSinceStartup >= nextRegistered)
            {
                nextRegistered = Time.realtimeSinceStartup + 2f;
                saleShips.Clear();
                foreach (SaveableObject o in objects)
                {
                    PurchasableBoat boat = o ? o.GetComponent<PurchasableBoat>() : null;
                    if (boat && !boat.isHouse) saleShips.Add(boat);
                }
            }
            return saleShips;
        }

        // Boats for sale within 300 m do not collide with the copy.
        private static void SaleShips(Visual v)
        {
            v.NextShips = Time.time + 2f;
            if (!SaveLoadManager.instance || SaveLoadManager.instance.GetCurrentObjects() == null) return;
            Vector3 here = Shift(v.Pos, 0f);
            foreach (PurchasableBoat boat in RegisteredShips())
            {
                if (!boat || !boat.gameObject.activeInHierarchy || PlayersShip(boat.transform)) continue;
                Vector3 d = boat.transform.position - here;
                d.y = 0f;
                // 90000 is 300 squared, so ships within 300 m on the x-z plane do not collide with
                // the copy.
                if (d.sqrMagnitude < 90000f) IgnoreWith(v.Copy, boat.transform);
            }
        }
    }
}
