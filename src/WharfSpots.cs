/*
 * Holds fixed placement data for wharves at three places, keyed by the integer house numbers 205,
 * 204 and 206: scene paths, mesh and resource names, matching tolerances, and tables of position,
 * rotation and scale for each wharf part. Callers read poses through Of, which filters one house's
 * table to a single part and sorts it by Index, or through TryGet, which takes the lowest-indexed
 * pose of that part. WallMatches and FenceMatches test a found mesh against stored names, vertex
 * counts and bounds before it counts as the expected object. Nothing in the class writes to its
 * tables after static initialization, so the order of calls does not matter.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Marking the tables readonly fixes only their references. The dictionaries and arrays can
    /// still be changed by any code in the assembly, and such a change would alter what Of returns.
    /// </summary>
    internal static class WharfSpots
    {
        internal const float OldCleatReach = 0.3f;
        internal const float MoorSavedReach = 40f;
        internal const float MoorSavedFor = 30f;
        internal const int TablePrefab = 67;
        /// <summary>
        /// These are slash-separated scene hierarchy paths with the object name after the last
        /// slash. Spaces and bracketed numbers must match exactly.
        /// </summary>
        internal const string LampPostPath = "island 22 E (serpent isle) scenery/east light pole with rope (2)";
        internal const string LampRopePath = "island 22 E (serpent isle) scenery/east_street_rope (3)";
        internal const string HaloName = "halo";
        /// <summary>
        /// In house 205's table, Lamp poses 1 to 7 all sit at height 9.46, while poses 8 to 12 each
        /// have their own height. This index is where that uniform run ends.
        /// </summary>
        internal const int FirstPathLamp = 8;
        internal const float PathLampOverGround = 3.3005f;
        internal const string StairMesh = "ita_building_3_interior_stairs";
        /// <summary>
        /// Release poses share Yard's position in every house, at height 0 (or -0.0001 in 204's
        /// third component). In 205 and 204 they share its rotation too. In 206 the Release
        /// rotation is a half-turn about y from Yard's, about -29.4° against 150.6°.
        /// </summary>
        internal const float ReleaseOverSea = 0.2f;
        /// <summary>
        /// This is a Unity layer index, so it must stay within 0 to 31.
        /// </summary>
        internal const int DockLayer = 14;
        /// <summary>
        /// These are manifest resource names: namespace, folder and file joined by dots. Renaming
        /// the Data folder or any of the files changes the string these must equal.
        /// </summary>
        internal const string DockResource = "EconomyOverhaul.Data.wharf_dock.obj";
        internal const string DockMaterial = "buildings_A_paint";
        /// <summary>
        /// WallMatches compares against WallMesh, which is the last segment of this path.
        /// </summary>
        internal const string WallPath = "island cave church town/Cube.022";
        internal const string WallMesh = "Cube.022";
        internal const string WallResource = "EconomyOverhaul.Data.grotto_wall.obj";
        /// <summary>
        /// WallMatches requires exactly this vertex count, so a mesh with the right name but a
        /// different count is rejected.
        /// </summary>
        internal const int WallVertices = 1956;
        /// <summary>
        /// Together with WallGapTo this bounds a span 3.1 units long (17.6 - 14.5).
        /// </summary>
        internal const float WallGapFrom = 14.5f;
        internal const float WallGapTo = 17.6f;
        internal const float WallThick = 0.697f;
        internal const string PlatformResource = "EconomyOverhaul.Data.grotto_platform.obj";
        /// <summary>
        /// House 206's LampPath also begins with this segment.
        /// </summary>
        internal const string SceneryRoot = "scenery";
        internal const string FencePath = "fence stone (7)";
        internal const string CombinedPath = "_mesh combiner ( buildings_A_paint/New Game Object";
        internal const string CombinedResource = "EconomyOverhaul.Data.grotto_scenery_a.obj";
        /// <summary>
        /// FenceMatches requires exactly this count, alongside the combined bounds. The fence check
        /// has no vertex count of its own.
        /// </summary>
        internal const int CombinedVertices = 1404;
        internal const string LadderMesh = "ladder";
        internal const string LadderMaterial = "wood4";
        internal const float LadderInward = 0.45f;
        internal const float AreaBelow = 0.6f;
        internal const float AreaAbove = 3f;
        internal const float OriginOver = 0.3f;
        /// <summary>
        /// This is half of 1.8, the y scale used by every Keeper pose in the table.
        /// </summary>
        internal const float KeeperMarkerHalf = 0.9f;
        internal const string KeeperNight = "trade office wharf keeper night switch";

        /// <summary>
        /// Builds one pose from raw floats in this order: part, index, position x-y-z, rotation
        /// x-y-z-w, scale x-y-z. Unity's Quaternion constructor does not normalise, so each table
        /// row must hold a unit quaternion; a mistyped component skews the rotation without any
        /// error.
        /// </summary>
        private static WharfPose W(WharfPart part, int index, float x, float y, float z,
            float qx, float qy, float qz, float qw, float sx, float sy, float sz)
        {
            return new WharfPose
            {
                Part = part,
                Index = index,
                Position = new Vector3(x, y, z),
                Turn = new Quaternion(qx, qy, qz, qw),
                Scale = new Vector3(sx, sy, sz)
            };
        }

        /// <summary>
        /// An unknown house gives an empty array, never null. Otherwise the poses are filtered to
        /// the part and ordered by ascending Index, and since OrderBy is stable, equal indices keep
        /// table order. Indices are labels, not positions: 205's Lamp run starts at 1, and 204's
        /// LampPost run goes 10, 11, 20, 21 up to 81. A new array is built on every call.
        /// </summary>
        internal static WharfPose[] Of(int house, WharfPart part)
        {
            WharfPose[] poses;
            if (!Poses.TryGetValue(house, out poses))
                return new WharfPose[0];
            return poses.Where(p => p.Part == part).OrderBy(p => p.Index).ToArray();
        }

        /// <summary>
        /// Reports whether Of found anything and hands out the lowest Index. For Ladder that is
        /// index 0, the upper rung: 3.3813 against 1.7481 in house 205, 1.6332 apart as in 204,
        /// while 206's pair is only 0.8166 apart. With nothing found, the out value is
        /// default(WharfPose) and the result is false.
        /// </summary>
        internal static bool TryGet(int house, WharfPart part, out WharfPose pose)
        {
            WharfPose[] found = Of(house, part);
            pose = found.Length == 0 ? default(WharfPose) : found[0];
            return found.Length != 0;
        }

        /// <summary>
        /// Only 205 and 204 have a path. House 206 and any other number return null, which callers
        /// must check.
        /// </summary>
        internal static string PiecePath(int house)
        {
            switch (house)
            {
                case 205: return "island 20 A (oasis) scenery/dock (13)";
                case 204: return "island 22 E (serpent isle) scenery/east_dock (31)";
                default: return null;
            }
        }

        /// <summary>
        /// Unlike PiecePath this never returns null. 204 maps to east_dock, and every other value,
        /// unknown ones included, maps to dock.
        /// </summary>
        internal static string PieceMesh(int house)
        {
            return house == 204 ? "east_dock" : "dock";
        }

        /// <summary>
        /// Every house other than 205 and 204 gets the M name, including 206 and unknown numbers.
        /// </summary>
        internal static string CleatName(int house)
        {
            switch (house)
            {
                case 205: return "dock_mooring (4)";
                case 204: return "dock_mooring E";
                default: return "dock_mooring M";
            }
        }

        /// <summary>
        /// 206 and 205 have a lamp path, but 204 returns null. 204's table holds LampPost, LampRope
        /// and Lantern poses in place of Lamp poses.
        /// </summary>
        internal static string LampPath(int house)
        {
            switch (house)
            {
                case 206: return "scenery/streetlamp medi (1)";
                case 205: return "island 20 A (oasis) scenery/lamppost A (1)";
                default: return null;
            }
        }

        /// <summary>
        /// All four checks must pass: exact name, exact vertex count, then bounds centre and size
        /// each within 0.01 by vector length. An error of 0.006 on two axes gives about 0.0085 and
        /// passes. An error of 0.008 on two axes gives about 0.0113 and fails.
        /// </summary>
        internal static bool WallMatches(string name, int vertices, Vector3 centre, Vector3 size)
        {
            return name == WallMesh && vertices == WallVertices
                && (centre - WallBoundsCentre).magnitude < 0.01f
                && (size - WallBoundsSize).magnitude < 0.01f;
        }

        /// <summary>
        /// No name is checked. The match rests on the local position lying within 0.05 of FenceAt,
        /// a vertex count of exactly CombinedVertices, and bounds centre and size within 0.01. The
        /// position tolerance is five times looser than the bounds tolerance.
        /// </summary>
        internal static bool FenceMatches(Vector3 local, int vertices, Vector3 centre, Vector3 size)
        {
            return (local - FenceAt).magnitude < 0.05f && vertices == CombinedVertices
                && (centre - CombinedBoundsCentre).magnitude < 0.01f
                && (size - CombinedBoundsSize).magnitude < 0.01f;
        }

        /// <summary>
        /// Houses 205 and 206 keep height in the second component. House 204 keeps small values
        /// (about 0 to 9.6) in the third and values near -462 to -544 in the second, so its rows
        /// use another axis layout. Neighbouring rows step evenly: 205's Cross and Stem poses are
        /// 12.0 apart (8.4853 on two axes), 204's Cross poses 8.0, and 206's Low poses 6.0. In 204,
        /// each Lantern n and LampRope n lie midway between LampPost 10n and 10n+1 in the first two
        /// components, with the lantern 1.62 below the rope.
        /// </summary>
        internal static readonly Dictionary<int, WharfPose[]> Poses = new Dictionary<int, WharfPose[]>
        {
            {
                205, new[]
                {
                    W(WharfPart.Cross, 0, 111.2217f, 2.4f, -391.0501f, -0.270598f, -0.653281f, -0.653282f, 0.270598f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cross, 1, 119.707f, 2.4f, -382.5648f, -0.270598f, -0.653281f, -0.653282f, 0.270598f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cross, 2, 128.1923f, 2.4f, -374.0795f, -0.270598f, -0.653281f, -0.653282f, 0.270598f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cross, 3, 136.6776f, 2.4f, -365.5942f, -0.270598f, -0.653281f, -0.653282f, 0.270598f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 0, 75.0767f, 2.4f, -329.0687f, -0.653287f, -0.270584f, -0.270584f, 0.653287f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 1, 83.5615f, 2.4f, -337.5543f, -0.653287f, -0.270584f, -0.270584f, 0.653287f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 2, 92.0464f, 2.4f, -346.04f, -0.653287f, -0.270584f, -0.270584f, 0.653287f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 3, 100.5314f, 2.4f, -354.5256f, -0.653287f, -0.270584f, -0.270584f, 0.653287f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 4, 109.0163f, 2.4f, -363.0113f, -0.653287f, -0.270584f, -0.270584f, 0.653287f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 5, 117.5012f, 2.4f, -371.4969f, -0.653287f, -0.270584f, -0.270584f, 0.653287f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Ramp, 0, 66.4647f, 1.5046f, -320.456f, -0.597807f, -0.291759f, -0.247605f, 0.704411f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cleat, 0, 109.0085f, 2.636f, -396.9969f, 0.274944f, 0.651464f, 0.651465f, -0.274944f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cleat, 1, 117.4937f, 2.636f, -388.5116f, 0.274944f, 0.651464f, 0.651465f, -0.274944f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cleat, 2, 134.4643f, 2.636f, -371.541f, 0.274944f, 0.651464f, 0.651465f, -0.274944f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cleat, 3, 142.9496f, 2.636f, -363.0557f, 0.274944f, 0.651464f, 0.651465f, -0.274944f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Table, 0, 127.5319f, 3.3894f, -372.594f, 0.653281f, 0.270598f, 0.270598f, -0.653281f, 1f, 1f, 1f),
                    W(WharfPart.Documents, 0, 126.9298f, 3.6431f, -371.8262f, -0.173265f, 0.68555f, 0.68555f, 0.173265f, 0.6589f, 1f, 1f),
                    W(WharfPart.Keeper, 0, 129.3704f, 4.1886f, -370.7555f, 0f, 0.92388f, 0f, -0.382683f, 0.5f, 1.8f, 0.5f),
                    W(WharfPart.Yard, 0, 132f, 0f, -386f, 0f, 0.382683f, 0f, 0.923879f, 1f, 1f, 1f),
                    W(WharfPart.Edit, 0, 136.2424f, 6f, -390.2428f, 0f, 0.382683f, 0f, 0.923879f, 1f, 1f, 1f),
                    W(WharfPart.Release, 0, 132f, 0f, -386f, 0f, 0.382683f, 0f, 0.923879f, 1f, 1f, 1f),
                    W(WharfPart.Ladder, 0, 126.3945f, 3.3813f, -380.0962f, -0.270598f, 0.653281f, 0.653281f, 0.270598f, 1f, 1f, 1f),
                    W(WharfPart.Ladder, 1, 126.3945f, 1.7481f, -380.0962f, -0.270598f, 0.653281f, 0.653281f, 0.270598f, 1f, 1f, 1f),
                    W(WharfPart.Lamp, 1, 105.5934f, 9.46f, -393.6799f, -0.275655f, 0.651163f, 0.651164f, 0.275655f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 2, 114.1767f, 9.46f, -385.0966f, -0.275655f, 0.651163f, 0.651164f, 0.275655f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 3, 131.1473f, 9.46f, -368.126f, -0.275655f, 0.651163f, 0.651164f, 0.275655f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 4, 139.6326f, 9.46f, -359.6407f, -0.275655f, 0.651163f, 0.651164f, 0.275655f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 5, 106.4848f, 9.46f, -357.4809f, 0.265539f, 0.655354f, 0.655354f, -0.265539f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 6, 89.5149f, 9.46f, -340.5096f, 0.265539f, 0.655354f, 0.655354f, -0.265539f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 7, 72.4472f, 9.46f, -323.4403f, 0.265539f, 0.655354f, 0.655354f, -0.265539f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 8, 50.4556f, 8.1143f, -300.6633f, -0.606423f, 0.363664f, 0.363664f, 0.606423f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 9, 31.6574f, 11.5187f, -255.3252f, -0.611584f, 0.354916f, 0.354916f, 0.611584f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 10, 3.0698f, 18.767f, -214.897f, -0.617272f, 0.344928f, 0.344928f, 0.617272f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 11, -10.8f, 18.1295f, -166.1055f, -0.5f, 0.5f, 0.5f, 0.5f, 0.65f, 0.65f, 0.65f),
                    W(WharfPart.Lamp, 12, -24.8652f, 19.7868f, -125.3972f, -0.509518f, 0.490298f, 0.490298f, 0.509518f, 0.65f, 0.65f, 0.65f)
                }
            },
            {
                204, new[]
                {
                    W(WharfPart.Cross, 0, 13.5445f, -465.8451f, 2.6f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cross, 1, 19.2013f, -471.502f, 2.6f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cross, 2, 24.8582f, -477.1588f, 2.6f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cross, 3, 30.515f, -482.8156f, 2.6f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cross, 4, 36.1719f, -488.4725f, 2.6f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cross, 5, 41.8287f, -494.1293f, 2.6f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 0, 5.373f, -502.7663f, 2.6f, 0f, 0f, 0.384452f, 0.923145f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 1, 11.0082f, -497.0878f, 2.6f, 0f, 0f, 0.384452f, 0.923145f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 2, 16.6433f, -491.4093f, 2.6f, 0f, 0f, 0.384452f, 0.923145f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stem, 3, 22.2785f, -485.7308f, 2.6f, 0f, 0f, 0.384452f, 0.923145f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Ramp, 0, -0.0962f, -508.2775f, 2.0325f, 0.031368f, -0.07532f, 0.38317f, 0.920067f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cleat, 0, 13.9643f, -462.1672f, 2.495f, 0f, 0f, 0.92388f, 0.382683f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cleat, 1, 24.2789f, -472.3757f, 2.4739f, 0f, 0f, 0.92388f, 0.382683f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cleat, 2, 35.6719f, -483.7687f, 2.4739f, 0f, 0f, 0.92388f, 0.382683f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cleat, 3, 45.8792f, -494.0846f, 2.4941f, 0f, 0f, 0.92388f, 0.382683f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Table, 0, 31.0808f, -486.1647f, 3.2356f, 0f, 0f, -0.382684f, 0.923879f, 1f, 1f, 1f),
                    W(WharfPart.Documents, 0, 30.4787f, -486.9325f, 3.4893f, 0f, 0f, 0.969515f, 0.245034f, 0.6589f, 1f, 1f),
                    W(WharfPart.Keeper, 0, 33.1078f, -488.4941f, 4.0357f, -0.270598f, 0.653282f, 0.653282f, -0.270598f, 0.5f, 1.8f, 0.5f),
                    W(WharfPart.Yard, 0, 36f, -472.0002f, -0.0001f, 0.653282f, 0.270598f, 0.270598f, 0.653282f, 1f, 1f, 1f),
                    W(WharfPart.Edit, 0, 40.2264f, -467.7413f, 5.9999f, 0.653282f, 0.270598f, 0.270598f, 0.653282f, 1f, 1f, 1f),
                    W(WharfPart.Release, 0, 36f, -472.0002f, -0.0001f, 0.653282f, 0.270598f, 0.270598f, 0.653282f, 1f, 1f, 1f),
                    W(WharfPart.Ladder, 0, 30.424f, -477.9346f, 3.3681f, 0f, 0f, 0.92388f, 0.382683f, 1f, 1f, 1f),
                    W(WharfPart.Ladder, 1, 30.424f, -477.9346f, 1.7349f, 0f, 0f, 0.92388f, 0.382683f, 1f, 1f, 1f),
                    W(WharfPart.LampPost, 10, 12.0403f, -468.7516f, 5.0243f, 0f, 0f, -0.375566f, 0.926796f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampPost, 11, 19.5074f, -475.9923f, 5.0243f, 0f, 0f, -0.375566f, 0.926796f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampRope, 1, 15.7739f, -472.372f, 7.7643f, 0f, 0f, 0.920909f, -0.389778f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Lantern, 1, 15.7739f, -472.372f, 6.1443f, 0f, 0f, 0.920909f, -0.389778f, 0.5f, 0.495f, 0.509f),
                    W(WharfPart.LampPost, 20, 31.7686f, -488.4798f, 5.0199f, 0f, 0f, -0.375566f, 0.926796f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampPost, 21, 39.2356f, -495.7206f, 5.0199f, 0f, 0f, -0.375566f, 0.926796f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampRope, 2, 35.5021f, -492.1002f, 7.7599f, 0f, 0f, 0.920909f, -0.389778f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Lantern, 2, 35.5021f, -492.1002f, 6.1399f, 0f, 0f, 0.920909f, -0.389778f, 0.5f, 0.495f, 0.509f),
                    W(WharfPart.LampPost, 30, 10.4203f, -493.6714f, 4.949f, 0f, 0f, 0.382683f, 0.92388f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampPost, 31, 17.7742f, -486.3175f, 4.949f, 0f, 0f, 0.382683f, 0.92388f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampRope, 3, 14.0972f, -489.9945f, 7.689f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Lantern, 3, 14.0972f, -489.9945f, 6.069f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.495f, 0.509f),
                    W(WharfPart.LampPost, 50, 0.9026f, -503.1043f, 5.0243f, 0f, 0f, 0.382683f, 0.92388f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampPost, 51, 8.2565f, -495.7503f, 5.0243f, 0f, 0f, 0.382683f, 0.92388f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampRope, 5, 4.5796f, -499.4273f, 7.7643f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Lantern, 5, 4.5796f, -499.4273f, 6.1443f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.495f, 0.509f),
                    W(WharfPart.LampPost, 60, 21.102f, -477.733f, 5.8999f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 1.057f),
                    W(WharfPart.LampPost, 61, 28.456f, -485.0869f, 5.8999f, 0f, 0f, -0.382683f, 0.92388f, 0.5f, 0.5f, 1.057f),
                    W(WharfPart.LampRope, 6, 24.779f, -481.4099f, 9.5879f, 0f, 0f, 0.92388f, -0.382683f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Lantern, 6, 24.779f, -481.4099f, 7.9679f, 0f, 0f, 0.92388f, -0.382683f, 0.5f, 0.495f, 0.509f),
                    W(WharfPart.LampPost, 70, -5.6267f, -510.2966f, 4.4575f, 0f, 0f, -0.765631f, 0.64328f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampPost, 71, -7.4195f, -520.541f, 5.4711f, 0f, 0f, -0.765631f, 0.64328f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampRope, 7, -6.5231f, -515.4188f, 7.7043f, 0.004201f, 0.048376f, 0.995075f, 0.086414f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Lantern, 7, -6.5231f, -515.4188f, 6.0843f, 0f, 0f, 0.99625f, 0.086516f, 0.5f, 0.495f, 0.509f),
                    W(WharfPart.LampPost, 80, -9.7815f, -534.0385f, 6.1611f, 0f, 0f, -0.765631f, 0.64328f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampPost, 81, -11.5743f, -544.2828f, 6.7047f, 0f, 0f, -0.765631f, 0.64328f, 0.5f, 0.5f, 0.82f),
                    W(WharfPart.LampRope, 8, -10.6779f, -539.1607f, 9.1729f, 0.002259f, 0.02601f, 0.995911f, 0.086485f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Lantern, 8, -10.6779f, -539.1607f, 7.5529f, 0f, 0f, 0.996251f, 0.086515f, 0.5f, 0.495f, 0.509f),
                    W(WharfPart.Walk, 0, -3.0127f, -513.1227f, 2.3598f, -0.057278f, -0.048125f, -0.763485f, 0.641478f, 0.5699f, 0.5f, 0.5f),
                    W(WharfPart.Walk, 1, -4.4901f, -521.5647f, 3.1333f, -0.002357f, -0.00198f, -0.765627f, 0.643278f, 0.4501f, 0.5f, 0.5f),
                    W(WharfPart.Walk, 2, -5.7267f, -528.6307f, 3.3785f, -0.024388f, -0.020491f, -0.765242f, 0.642954f, 0.4501f, 0.5f, 0.5f),
                    W(WharfPart.Walk, 3, -6.9685f, -535.7272f, 3.8206f, -0.02248f, -0.018888f, -0.7653f, 0.643003f, 0.4501f, 0.5f, 0.5f),
                    W(WharfPart.Walk, 4, -8.2113f, -542.8288f, 4.1923f, -0.016784f, -0.014102f, -0.765446f, 0.643126f, 0.4501f, 0.5f, 0.5f)
                }
            },
            {
                206, new[]
                {
                    W(WharfPart.Low, 0, -30.4225f, 1.2f, -1075.749f, -0.683897f, -0.179682f, -0.179682f, 0.683897f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Low, 1, -27.4733f, 1.2f, -1080.9741f, -0.683897f, -0.179682f, -0.179682f, 0.683897f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Low, 2, -24.5241f, 1.2f, -1086.1992f, -0.683897f, -0.179682f, -0.179682f, 0.683897f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Low, 3, -21.5749f, 1.2f, -1091.4244f, -0.683897f, -0.179682f, -0.179682f, 0.683897f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Low, 4, -18.6256f, 1.2f, -1096.6495f, -0.683897f, -0.179682f, -0.179682f, 0.683897f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Low, 5, -15.6764f, 1.2f, -1101.8748f, -0.683897f, -0.179682f, -0.179682f, 0.683897f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Stair, 0, -22.8045f, 1.2346f, -1090.3345f, -0.683896f, -0.179682f, -0.179682f, 0.683897f, 1f, 1f, 0.6396f),
                    W(WharfPart.Platform, 0, -21.4515f, 2.915f, -1091.2335f, -0.610642f, 0.356534f, 0.356534f, 0.610642f, 0.5f, 0.5f, 0.5f),
                    W(WharfPart.Cleat, 0, -30.686f, 1.524f, -1072.585f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 0.9f, 0.9f, 0.9f),
                    W(WharfPart.Cleat, 1, -24.7876f, 1.524f, -1083.0352f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 0.9f, 0.9f, 0.9f),
                    W(WharfPart.Cleat, 2, -18.8892f, 1.524f, -1093.4855f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 0.9f, 0.9f, 0.9f),
                    W(WharfPart.Cleat, 3, -12.9907f, 1.524f, -1103.9359f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 0.9f, 0.9f, 0.9f),
                    W(WharfPart.Table, 0, -25.022f, 1.6856f, -1086.3075f, 0.356533f, 0.610642f, 0.610642f, -0.356533f, 1f, 1f, 1f),
                    W(WharfPart.Documents, 0, -25.4726f, 1.8125f, -1086.4945f, -0.552654f, 0.441105f, 0.441105f, 0.552654f, 0.6589f, 1f, 1f),
                    W(WharfPart.Keeper, 0, -25.5273f, 2.0981f, -1085.1945f, 0f, 0.967176f, 0f, 0.254109f, 0.5f, 1.8f, 0.5f),
                    W(WharfPart.Yard, 0, -18.1438f, 0f, -1086.1943f, 0f, 0.967176f, 0f, 0.254109f, 1f, 1f, 1f),
                    W(WharfPart.Edit, 0, -15.5312f, 3f, -1084.7197f, 0f, 0.967176f, 0f, 0.254109f, 1f, 1f, 1f),
                    W(WharfPart.Release, 0, -18.1438f, 0f, -1086.1943f, 0f, -0.254109f, 0f, 0.967176f, 1f, 1f, 1f),
                    W(WharfPart.Square, 0, -29.65755f, 2.739f, -1086.756f, 0f, 0.967249f, 0f, 0.253829f, 2.7f, 1f, 13f),
                    W(WharfPart.Square, 1, -34.26674f, 2.739f, -1085.9103f, 0f, 0.967249f, 0f, 0.253829f, 4.5f, 1f, 10f),
                    W(WharfPart.Ladder, 0, -21.7033f, 1.7409f, -1088.167f, -0.610642f, 0.356534f, 0.356534f, 0.610642f, 1f, 1f, 1f),
                    W(WharfPart.Ladder, 1, -21.7033f, 0.9243f, -1088.167f, -0.610642f, 0.356534f, 0.356534f, 0.610642f, 1f, 1f, 1f),
                    W(WharfPart.Lamp, 1, -15.4377f, 1.5924f, -1104.4558f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 1f, 1f, 1f),
                    W(WharfPart.Lamp, 2, -18.387f, 1.5924f, -1099.2305f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 1f, 1f, 1f),
                    W(WharfPart.Lamp, 3, -20.5902f, 1.5949f, -1095.3068f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 1f, 1f, 1f),
                    W(WharfPart.Lamp, 4, -27.2346f, 1.5924f, -1083.555f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 1f, 1f, 1f),
                    W(WharfPart.Lamp, 5, -30.1838f, 1.5924f, -1078.33f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 1f, 1f, 1f),
                    W(WharfPart.Lamp, 6, -32.387f, 1.5949f, -1074.4062f, 0.356534f, 0.610642f, 0.610642f, -0.356534f, 1f, 1f, 1f)
                }
            }
        };

        /// <summary>
        /// There are four points per house, matching the four Cleat poses, in the same axis layout
        /// (204 again has small third components). Each row follows the same order along the dock
        /// as Cleat 0 to 3. The first old point lies about 1.43 from Cleat 0 in house 205, 0.72 in
        /// 206 and 0.12 in 204, so only 204's pair falls within OldCleatReach.
        /// </summary>
        internal static readonly Dictionary<int, Vector3[]> OldCleats = new Dictionary<int, Vector3[]>
        {
            {
                205, new[]
                {
                    new Vector3(109.8504f, 2.5318f, -395.8459f),
                    new Vector3(120.1387f, 2.5318f, -385.5577f),
                    new Vector3(131.5582f, 2.5318f, -374.1382f),
                    new Vector3(141.8465f, 2.5318f, -363.8499f)
                }
            },
            {
                204, new[]
                {
                    new Vector3(13.9137f, -462.2175f, 2.4022f),
                    new Vector3(24.1753f, -472.4791f, 2.4022f),
                    new Vector3(35.5683f, -483.872f, 2.4022f),
                    new Vector3(45.8299f, -494.1336f, 2.4022f)
                }
            },
            {
                206, new[]
                {
                    new Vector3(-30.4416f, 1.4058f, -1073.2561f),
                    new Vector3(-24.8996f, 1.4058f, -1083.0748f),
                    new Vector3(-18.9644f, 1.4058f, -1093.5903f),
                    new Vector3(-13.4224f, 1.4058f, -1103.4092f)
                }
            }
        };

        /// <summary>
        /// The three rows have unequal lengths (33, 28 and 34 entries) and a fixed, unsorted order
        /// that must be kept as written. Readers must not assume a shared length or sorted values.
        /// </summary>
        internal static readonly int[][] Sails =
        {
            new[] { 4, 0, 1, 3, 9, 7, 8, 6, 10, 12, 11, 2, 15, 16, 14, 13, 59, 60, 61, 70, 71, 72, 75, 76, 77, 80, 81, 82, 78, 79, 73, 62, 63 },
            new[] { 24, 25, 20, 21, 22, 29, 28, 27, 26, 17, 18, 19, 23, 53, 95, 96, 97, 98, 90, 91, 100, 101, 102, 106, 107, 103, 92, 93 },
            new[] { 37, 36, 30, 5, 39, 38, 34, 31, 40, 41, 42, 43, 33, 44, 45, 32, 48, 49, 50, 51, 52, 47, 46, 119, 120, 110, 111, 121, 114, 115, 117, 118, 116, 113 }
        };

        /// <summary>
        /// Each row holds six consecutive integers, and together the rows cover 0 to 17 once each.
        /// Colours and Sails both have three rows, so one row index can address either.
        /// </summary>
        internal static readonly int[][] Colours =
        {
            new[] { 12, 13, 14, 15, 16, 17 },
            new[] { 0, 1, 2, 3, 4, 5 },
            new[] { 6, 7, 8, 9, 10, 11 }
        };

        internal static readonly Vector3 YardArea = new Vector3(11f, 27.5f, 44.5f);
        internal static readonly Vector3 PaperBox = new Vector3(1.187f, 0.861f, 0.102f);
        internal static readonly Vector3 PaperCentre = new Vector3(-0.311f, -0.156f, 0.033f);
        /// <summary>
        /// DockPoles holds two points 12.0 apart along the second axis. That axis is also this
        /// box's longest extent, about 12.45.
        /// </summary>
        internal static readonly Vector3 DockBox = new Vector3(6.239688f, 12.448506f, 2.8511288f);
        internal static readonly Vector3 DockBoxCentre = new Vector3(-0.0023959875f, 0.26352006f, -1.5380343f);
        internal static readonly Vector3[] DockPoles =
        {
            new Vector3(-2.64f, -5.77f, -0.36f),
            new Vector3(-2.64f, 6.23f, -0.36f)
        };
        /// <summary>
        /// These are compared within 0.01, so they must stay at full precision. Rounding a
        /// component by more than that makes every WallMatches call fail.
        /// </summary>
        internal static readonly Vector3 WallBoundsCentre = new Vector3(-85.10155f, 12.12055f, -1127.5872f);
        internal static readonly Vector3 WallBoundsSize = new Vector3(146.2853f, 32.0897f, 117.3944f);
        internal static readonly Vector2 WallRunStart = new Vector2(-31.221807f, -1079.6023f);
        /// <summary>
        /// The axis has unit length (0.49103² + 0.87114² ≈ 1.0000), so a step of t along it covers
        /// t world units. Its direction matches the 6.0-unit step between 206 Low poses: (2.9492,
        /// -5.2251) / 6.0 ≈ (0.4915, -0.8709). Its start lies about 3.9 from Low 0 in x and z.
        /// </summary>
        internal static readonly Vector2 WallRunAxis = new Vector2(0.49103f, -0.87114f);
        internal static readonly Vector3 FenceAt = new Vector3(-25.060059f, 3f, -1097.2305f);
        internal static readonly Vector3 CombinedBoundsCentre = new Vector3(-74.93225f, 2.18845f, -1079.381f);
        internal static readonly Vector3 CombinedBoundsSize = new Vector3(104.1121f, 4.2915f, 95.1418f);
        internal static readonly Vector2 LadderBox = new Vector2(1.2f, 0.4f);
    }
}
