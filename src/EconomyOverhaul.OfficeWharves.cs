/*
 * Two static classes track a wharf for each member house. WharfSpots reads each house's wharf row
 * and placement list from Content once, on first use, and answers lookups from that cache. It also
 * holds fixed names, sizes and mesh checks for the helpers that build the wharf. OfficeWharves
 * keeps one Wharf record per house in a shared dictionary. Poll and BuildEarly create and update
 * these records and hand the work to WharfMooring, WharfBuild, WharfYard, WharfLamps and
 * OasisPath, and Remove takes the pieces down in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace EconomyOverhaul {
    // What a pledge's wharf is made of, read from the content's part list
    // under each member's house number.
    static internal class WharfSpots {
        /// <summary>
        /// Stays null until the first read. Read fills this and oldCleats together, so the first
        /// access to either property loads both.
        /// </summary>
        private static Dictionary<int, WharfPose[]> poses;
        static internal Dictionary<int, WharfPose[]> Poses { get { if (poses == null) Read(); return poses; } }

        // A member's own parts in order; empty if it has none: —
        static internal WharfPose[] Of(int house, WharfPart part) {
            // A house with no entry gets an empty array, never null, so callers can check Length
            // without a null test.
            if (!Poses.TryGetValue(house, out WharfPose[] all)) return new WharfPose[0];
            // Parts are filtered and sorted by Index, so stored indices 2, 0, 1 come back as 0, 1,
            // 2.
            return all.Where(pose => pose.Part == part).OrderBy(pose => pose.Index).ToArray();
        }

        // A member's part; false if it has none —
        static internal bool TryGet(int house, WharfPart part, out WharfPose pose) {
            // Of already sorts by Index, so the pose returned is the lowest-indexed one. When
            // there is none, pose is left as the default struct and the method returns false.
            var all = Of(house, part);
            pose = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        // A member's wharf; null if it has none or is no member at all —
        static private WharfRow Row(int house) => Content.House(house)?.Wharf;
        /// <summary>
        /// Turns an empty string into null, so the "??" fallbacks below also apply to blank values,
        /// not just missing ones.
        /// </summary>
        static private string Text(string s) => string.IsNullOrEmpty(s) ? null : s;

        // Under the row's key the value; null for a value not given —
        static internal string Kind(int house) => Row(house)?.Kind;
        static internal string PiecePath(int house) => Text(Row(house)?.Piece);
        /// <summary>
        /// Falls back to "dock" when the row, the house or the Mesh value is missing or empty.
        /// </summary>
        static internal string PieceMesh(int house) => Text(Row(house)?.Mesh) ?? "dock";
        static internal string CleatName(int house) => Text(Row(house)?.Cleat);
        static internal string LampPath(int house) => Text(Row(house)?.Lamp);
        static internal string LampPost(int house) => Text(Row(house)?.Post);
        static internal string LampRope(int house) => Text(Row(house)?.Rope);
        /// <summary>
        /// Results go into locals first and are stored only at the end. If Enum.Parse meets an
        /// unknown part name, or a V array is too short, both fields stay null and the next access
        /// tries the whole read again. Each V holds a position in 0–2, a quaternion (x, y, z, w) in
        /// 3–6 and a scale in 7–9.
        /// </summary>
        static private void Read() {
            var readPoses = new Dictionary<int, WharfPose[]>();
            var readCleats = new Dictionary<int, Vector3[]>();
            foreach (var m in Content.Houses()) {
                // A house without a wharf row gets no Poses entry, so Of returns empty for it.
                if (m.Wharf == null) continue;
                // Every real part —
                readPoses[m.House] = m.WharfPlaces.Where(x => x.Part != OldCleat)
                    .Select(x => new WharfPose { Part = (WharfPart)Enum.Parse(typeof(WharfPart), x.Part), Index = x.Index,
                        Position = new Vector3(x.V[0], x.V[1], x.V[2]), Turn = new Quaternion(x.V[3], x.V[4], x.V[5], x.V[6]),
                        Scale = new Vector3(x.V[7], x.V[8], x.V[9]) }).ToArray();
                // And the old cleats, in order
                var cleats = m.WharfPlaces.Where(x => x.Part == OldCleat).OrderBy(x => x.Index)
                    .Select(x => new Vector3(x.V[0], x.V[1], x.V[2])).ToArray();
                // Only houses that have old cleats get an entry, so callers must use TryGetValue
                // on OldCleats.
                if (cleats.Length > 0) readCleats[m.House] = cleats;
            }
            // Both caches are replaced together, so one is never read while the other is still
            // unset.
            oldCleats = readCleats;
            poses = readPoses;
        }
        static private Dictionary<int, Vector3[]> oldCleats;

        // Per member —
        static internal Dictionary<int, Vector3[]> OldCleats { get { if (oldCleats == null) Read(); return oldCleats; } }

        // The part name an old cleat is read under —
        internal const string OldCleat = "OldCleat";

        internal const float OldCleatReach = 0.3f;

        /// <summary>
        /// MoorSavedFor is read by Poll as a number of seconds after BuiltAt, measured in unscaled
        /// time.
        /// </summary>
        internal const float MoorSavedReach = 40f, MoorSavedFor = 30f;

        internal const int TablePrefab = 67;

        internal const string HaloName = "halo";

        internal const int FirstPathLamp = 8;
        internal const float PathLampOverGround = 3.3005f;

        internal const string StairMesh = "ita_building_3_interior_stairs";

        internal const float ReleaseOverSea = 0.2f;

        // The layer our own wharf belongs to —
        internal const int DockLayer = 14;

        internal const string DockResource = "EconomyOverhaul.Data.wharf_dock.obj";
        internal const string DockMaterial = "buildings_A_paint";

        // The member whose wharf is the oasis one; -1 if none —
        static private int oasisHouse = int.MinValue;
        /// <summary>
        /// int.MinValue means "not looked up yet" and -1 means "looked up, none found". The lookup
        /// therefore runs only once, and later calls return the cached house.
        /// </summary>
        static internal int OasisHouse {
            get {
                if (oasisHouse == int.MinValue) {
                    // Takes the first house whose wharf Path is exactly "oasis".
                    var row = Content.Houses().FirstOrDefault(h => h.Wharf != null && h.Wharf.Path == "oasis");
                    oasisHouse = row == null ? -1 : row.House;
                }
                return oasisHouse;
            }
        }

        // Each region's yard sails, as indices into the game's sail prefabs —
        static internal readonly int[][] Sails = new[] {
            new[]{4,0,1,3,9,7,8,6,10,12,11,2,15,16,14,13,
                  59,60,61,70,71,72,75,76,77,80,81,82,78,79,73,62,63},
            new[]{24,25,20,21,22,29,28,27,26,17,18,19,23,
                  53,95,96,97,98,90,91,100,101,102,106,107,103,92,93},
            new[]{37,36,30,5,39,38,34,31,40,41,42,43,33,44,45,32,
                  48,49,50,51,52,47,46,
                  119,120,110,111,121,114,115,117,118,116,113}};
        static internal readonly int[][] Colours = new[] {
            new[]{ 12, 13, 14, 15, 16, 17 },
            new[]{  0,  1,  2,  3,  4,  5 },
            new[]{  6,  7,  8,  9, 10, 11 }};

        static internal readonly Vector3 YardArea = new Vector3(11f, 27.5f, 44.5f);

        static internal readonly Vector3 PaperBox = new Vector3(1.187f, 0.861f, 0.102f);
        static internal readonly Vector3 PaperCentre = new Vector3(-0.311f, -0.156f, 0.033f);
        static internal readonly Vector3 DockBox = new Vector3(6.239688f, 12.448506f, 2.8511288f);
        static internal readonly Vector3 DockBoxCentre = new Vector3(-0.0023959875f, 0.26352006f, -1.5380343f);
        // The dock's pole bases, local to the dock's root —
        static internal readonly Vector3[] DockPoles = new[] {
            new Vector3(-2.64f, -5.77f, -0.36f), new Vector3(-2.64f, 6.23f, -0.36f) };

        internal const string WallPath = "island cave church town/Cube.022";
        static internal readonly Vector3 WallBoundsCentre = new Vector3(-85.10155f, 12.12055f, -1127.5872f);
        static internal readonly Vector3 WallBoundsSize = new Vector3(146.2853f, 32.0897f, 117.3944f);
        static internal readonly Vector2 WallRunStart = new Vector2(-31.221807f, -1079.6023f);
        static internal readonly Vector2 WallRunAxis = new Vector2(0.49103f, -0.87114f);
        internal const int WallVertices = 1956;
        internal const string WallMesh = "Cube.022";
        internal const string WallResource = "EconomyOverhaul.Data.grotto_wall.obj";
        internal const float WallGapFrom = 14.5f;
        internal const float WallGapTo = 17.6f;
        internal const float WallThick = 0.697f;
        internal const string PlatformResource = "EconomyOverhaul.Data.grotto_platform.obj";

        static internal readonly Vector3 FenceAt = new Vector3(-25.060059f, 3f, -1097.2305f);
        internal const string SceneryRoot = "scenery";
        internal const string FencePath = "fence stone (7)";
        static internal readonly Vector3 CombinedBoundsCentre = new Vector3(-74.93225f, 2.18845f, -1079.381f);
        static internal readonly Vector3 CombinedBoundsSize = new Vector3(104.1121f, 4.2915f, 95.1418f);
        internal const int CombinedVertices = 1404;
        internal const string CombinedPath = "_mesh combiner ( buildings_A_paint/New Game Object";
        internal const string CombinedResource = "EconomyOverhaul.Data.grotto_scenery_a.obj";

        // Whether a mesh is the game's wall as we know it —
        static internal bool WallMatches(string name, int vertices, Vector3 centre, Vector3 size) =>
            name == WallMesh && vertices == WallVertices
            && (centre - WallBoundsCentre).magnitude < 0.01f && (size - WallBoundsSize).magnitude < 0.01f;

        // Whether the fence's combined mesh is the game's as we know it —
        static internal bool FenceMatches(Vector3 local, int vertices, Vector3 centre, Vector3 size) =>
            (local - FenceAt).magnitude < 0.05f && vertices == CombinedVertices
            && (centre - CombinedBoundsCentre).magnitude < 0.01f && (size - CombinedBoundsSize).magnitude < 0.01f;

        internal const string LadderMesh = "ladder";
        internal const string LadderMaterial = "wood4";
        static internal readonly Vector2 LadderBox = new Vector2(1.2f, 0.4f);
        internal const float LadderInward = 0.45f;
        internal const float AreaBelow = 0.6f;
        internal const float AreaAbove = 3f;
        internal const float OriginOver = 0.3f;
        internal const float KeeperMarkerHalf = 0.9f;
        internal const string KeeperNight = "trade office wharf keeper night switch";
    }

    // Every member's wharf: built while it stands and its island is loaded,
    // dropped when it is not.
    static internal class OfficeWharves {
        internal const string CleatName = "trade office wharf cleat";

        /// <summary>
        /// Keyed by house. Poll and BuildEarly add entries, and only Remove or the fallback in
        /// RemoveSafe takes them out.
        /// </summary>
        static internal readonly Dictionary<int, Wharf> wharves = new Dictionary<int, Wharf>();
        static private readonly HashSet<string> warned = new HashSet<string>();

        // Each warning once —
        static internal void Warn(int house, string what) {
            // The key is the house number joined to the text. House 3 with "x" gives "3x".
            // Messages that include exception text differ whenever that text differs, so each
            // distinct failure is logged once.
            if (warned.Add(house + what))
                Plugin.Log.LogWarning("Trade office: the " + LoanEntry.Pledges.Name(house) + "'s wharf: " + what);
        }

        /// <summary>
        /// A house stands only when all three checks pass, so losing any one of them makes Poll
        /// remove its wharf.
        /// </summary>
        static internal bool Standing(int house) =>
            Rules.WharfHouse(house) && Office.Live(house) && Office.Has(house, OfficeUpgrade.Wharf);

        static internal IEnumerable<int> StandingPorts() {
            foreach (int house in Office.Houses) {
                if (!Standing(house)) continue;
                Port port = Office.PortOf(house);
                // Houses with no port found are skipped. The sequence is lazy, so these checks run
                // again on each enumeration.
                if (port) yield return port.portIndex;
            }
        }

        /// <summary>
        /// A yard counts while it is still being released, as well as while any wharf owns it.
        /// </summary>
        static internal bool IsYard(Shipyard yard) =>
            yard && (WharfYard.releasing.Contains(yard) || wharves.Values.Any(w => w.Yard == yard));

        /// <summary>
        /// Returns null when there is no record or when the Documents object has been destroyed,
        /// because Unity's bool conversion treats destroyed objects as false.
        /// </summary>
        static internal GameObject Documents(int house) =>
            wharves.TryGetValue(house, out Wharf w) && w.Documents ? w.Documents : null;

        // Each second —
        static internal void Poll() {
            foreach (int house in Office.Houses) {
                // Houses that fail these checks are skipped entirely, so an existing wharf for
                // them is neither updated nor removed here.
                if (!Rules.WharfHouse(house) || !Office.HouseBoat(house)) continue;
                wharves.TryGetValue(house, out Wharf w);
                // A house that no longer stands loses its wharf. If it is the oasis house, its
                // path is put back even when no record exists.
                if (!Standing(house)) {
                    if (w != null) RemoveSafe(w);
                    if (house == OasisPath.House) {
                        try { OasisPath.PutBack(); }
                        catch (Exception e) { Warn(house, "its path not put back: " + e); }
                    }
                    continue;
                }
                if (w == null) wharves[house] = w = new Wharf { House = house };
                // The island root may not be found yet. The record is kept, and the next poll
                // tries again.
                if (!w.Island) w.Island = Office.IslandRoot(house);
                if (!w.Island) continue;
                try {
                    // Cleats are remade when never made or when any of them has been destroyed.
                    if (w.Cleats == null || w.Cleats.Any(c => !c)) WharfMooring.MakeCleats(w);
                    bool loaded = SceneLoaded(house);
                    // Building follows whether the island's scene is loaded: it is built on load
                    // and the built parts are dropped on unload, while the cleats and the record
                    // stay.
                    if (loaded && !w.Built) WharfBuild.Build(w);
                    else if (!loaded && w.Built) WharfBuild.DropBuilt(w);
                    // For MoorSavedFor seconds after a build, MoorSaved is called on every poll.
                    if (w.Built && Time.unscaledTime < w.BuiltAt + WharfSpots.MoorSavedFor) WharfMooring.MoorSaved(w);
                    bool working = w.Built && Office.Working(house, OfficeUpgrade.Wharf);
                    // The yard exists only while the wharf is built and the upgrade is working. It
                    // is never dropped or renewed while the player is at it (InUse), and it is
                    // renewed only when stale and not moving.
                    if (working && !w.YardRoot) WharfYard.MakeYard(w);
                    else if (!working && w.YardRoot && !InUse(w)) WharfYard.DropYard(w);
                    else if (working && w.YardRoot && WharfYard.Stale(w) && !InUse(w) && !WharfYard.Moving(w)) WharfYard.Renew(w);
                    // OasisPath.Tick runs only while the oasis wharf is built.
                    if (house == OasisPath.House && w.Built) OasisPath.Tick(w.Island);
                } catch (Exception e) {
                    // One failing house does not stop the loop. The remaining houses are still
                    // polled.
                    Warn(house, "an error; the step is tried again (the yard 30 s later, anything else the next second): " + e);
                }
            }
        }

        static internal void RemoveAll() {
            // ToList is needed because RemoveSafe takes entries out of the dictionary. Removing
            // during a direct loop over Values would throw.
            foreach (var w in wharves.Values.ToList()) RemoveSafe(w);
            // Runs even when there was no oasis wharf record, so the path is restored regardless.
            try { OasisPath.PutBack(); }
            catch (Exception e) { Plugin.Log.LogWarning("Trade office: Oasis's path not put back: " + e); }
        }

        // Remove; failing that, take down what can be —
        static private void RemoveSafe(Wharf w) {
            // If Remove fails partway, each teardown step below runs in its own try, so one
            // failure does not block the rest. The record is then dropped anyway, so the next Poll
            // starts from a new record.
            try {
                Remove(w);
            } catch (Exception e) {
                try { WharfYard.DropYard(w); } catch { }
                try { WharfBuild.RestoreWall(w); } catch { }
                try { WharfBuild.RestoreFence(w); } catch { }
                try { WharfLamps.DropLamps(w); } catch { }
                if (w.Built) UnityEngine.Object.Destroy(w.Built);
                if (w.Cleats != null) {
                    foreach (var cleat in w.Cleats) {
                        if (!cleat) continue;
                        // Each cleat is switched off before it is destroyed, matching the order in
                        // Remove.
                        try { WharfMooring.Switched(w, cleat, false); } catch { }
                        UnityEngine.Object.Destroy(cleat);
                    }
                }
                wharves.Remove(w.House);
                Plugin.Log.LogWarning("Trade office: the " + LoanEntry.Pledges.Name(w.House) + "'s wharf not wholly removed: " + e);
            }
        }

        /// <summary>
        /// Only the built parts go. The records, cleats and yard are left for Poll to handle.
        /// </summary>
        static internal void DropBuilt() {
            foreach (var w in wharves.Values) {
                try { WharfBuild.DropBuilt(w); }
                catch (Exception e) { Warn(w.House, "its built parts not wholly dropped: " + e); }
            }
        }

        // At an island's load, before the first poll —
        static internal void BuildEarly() {
            // Mirrors the building half of Poll, without the yard, the drop or the moor-saved
            // steps, so a loaded island gets its wharf before the first poll.
            foreach (int house in Office.Houses) {
                if (!Rules.WharfHouse(house)) continue;
                // A wharf that is already built is left alone.
                if (wharves.TryGetValue(house, out Wharf w) && w.Built) continue;
                if (!Standing(house) || !SceneLoaded(house) || !Office.HouseBoat(house)) continue;
                if (w == null) wharves[house] = w = new Wharf { House = house };
                if (!w.Island) w.Island = Office.IslandRoot(house);
                if (!w.Island) continue;
                try {
                    if (w.Cleats == null || w.Cleats.Any(c => !c)) WharfMooring.MakeCleats(w);
                    WharfBuild.Build(w);
                } catch (Exception e) {
                    Warn(house, "not built at the load (tried again): " + e);
                }
            }
        }

        static internal int SceneIndex(int house) => OfficeCarts.IslandOf(house);
        /// <summary>
        /// Reads whether the Unity scene at the house's island index is loaded.
        /// </summary>
        static private bool SceneLoaded(int house) => OfficeCarts.IslandScene(SceneIndex(house)).isLoaded;

        /// <summary>
        /// True only while the game's current shipyard is this wharf's yard. A destroyed or missing
        /// yard counts as not in use.
        /// </summary>
        static internal bool InUse(Wharf w) => w.Yard && GameState.currentShipyard == w.Yard;

        /// <summary>
        /// The order is: put the path back, drop the yard, let go of the moorings, drop the built
        /// parts, then switch off and destroy the cleats. Any throw stops the rest and leaves the
        /// cleanup to RemoveSafe.
        /// </summary>
        static private void Remove(Wharf w) {
            if (w.House == OasisPath.House) {
                try { OasisPath.PutBack(); }
                catch (Exception e) { Warn(w.House, "its path not put back: " + e); }
            }
            WharfYard.DropYard(w);
            WharfMooring.LetGo(w);
            WharfBuild.DropBuilt(w);
            if (w.Cleats != null) {
                foreach (var cleat in w.Cleats) {
                    if (!cleat) continue;
                    WharfMooring.Switched(w, cleat, false);
                    UnityEngine.Object.Destroy(cleat);
                }
            }
            // The record goes only after every step has succeeded, so a throw above leaves it in
            // place for RemoveSafe's fallback.
            wharves.Remove(w.House);
            Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(w.House) + "'s wharf removed.");
        }

        /// <summary>
        /// State for one house's wharf, shared by the building, mooring, yard and lamp helpers.
        /// Poll reads Island, Cleats, Built, BuiltAt, YardRoot and Yard to decide each step.
        /// </summary>
        internal sealed class Wharf {
            internal int House;
            internal Transform Island;
            internal GameObject[] Cleats;
            internal float RetryAt;
            internal float YardRetryAt;
            internal GameObject Built;
            internal BoxCollider[] Areas;
            internal Vector3[] Origins;
            internal GameObject YardRoot;
            internal GameObject Documents;
            internal GameObject Keeper;
            internal Shipyard Yard;
            internal MeshFilter WallFilter;
            internal MeshCollider WallCollider;
            internal Mesh WallGame;
            internal BoxCollider FenceCollider;
            internal MeshFilter CombinedFilter;
            internal Mesh CombinedGame;
            internal List<GameObject> Lamps;
            internal IslandStreetlightsManager LampManager;
            internal float BuiltAt;
            internal int YardVersion;
        }
    }
}
