/*
 * Holds fixed placement records for trading-office pieces, keyed by island id, and applies them to
 * transforms. Each record is an array of poses built by P. TryGet looks up one part's pose, and
 * TablePrefab picks a prefab index per island. Place parents a transform to the island and sets
 * its local position and rotation from the pose. It converts the recorded scale into a local scale
 * by dividing by the island's lossy scale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Where each piece of the trading office stands on each island, with its turn and scale.
    /// </summary>
    internal static class OfficeSpots
    {
        /// <summary>
        /// Packs one pose. The four rotation numbers go into Quaternion's constructor in x, y, z, w
        /// order and are not normalised here.
        /// </summary>
        private static OfficePose P(OfficePart part,
            float x, float y, float z, float qx, float qy, float qz, float qw,
            float sx, float sy, float sz)
        {
            return new OfficePose
            {
                Part = part,
                Position = new Vector3(x, y, z),
                Turn = new Quaternion(qx, qy, qz, qw),
                Scale = new Vector3(sx, sy, sz),
            };
        }

        /// <summary>
        /// Positions and turns in these arrays are read in the island's local space by Place.
        /// Because TryGet returns the first entry whose Part matches, the order within an array
        /// decides which pose is used for a part.
        /// </summary>
        private static readonly Dictionary<int, OfficePose[]> poses = new Dictionary<int, OfficePose[]>
        {
            { 201, new[] {
                P(OfficePart.Table, 1483.357f, 7.451f, -422.3593f, -0.63066f, -0.31979f, -0.31979f, 0.63066f, 1f, 1f, 1f),
                P(OfficePart.Clerk, 1481.746f, 6.16f, -423.4599f, 0f, -0.37511f, 0f, -0.92698f, 1f, 1f, 1f),
                P(OfficePart.Paper, 1482.609f, 7.58829f, -422.0315f, 0.0206f, -0.70681f, -0.70681f, -0.0206f, 0.65891f, 1f, 1f),
                P(OfficePart.Book, 1484.176f, 7.72261f, -422.9937f, 0.67395f, -0.21259f, -0.21161f, -0.67515f, 0.9f, 0.9f, 0.9f),
                P(OfficePart.Chest, 1482.219f, 7.5252f, -421.7002f, 0.57637f, -0.40825f, -0.4016f, -0.58296f, 0.5f, 0.5f, 0.5f),
                P(OfficePart.Drop, 1479.98f, 6.06f, -417.4f, 0f, 0.29519f, 0f, -0.95544f, 1f, 1f, 1f),
                P(OfficePart.Sign, 1485.678f, 8.25732f, -411.2229f, 0f, 0.46686f, 0f, 0.88433f, 1.31778f, 2f, 2.00008f),
                P(OfficePart.CartDude, 1489.543f, 5.78f, -415.3724f, 0f, -0.46686f, 0f, -0.88433f, 1f, 1f, 1f),
                P(OfficePart.Cart, 1.99001f, 0.26f, 0.89f, -0.43474f, -0.43474f, -0.55767f, 0.55767f, 0f, 0f, 0f),
            } },
            { 202, new[] {
                P(OfficePart.Table, -95.12244f, 3.64536f, -532.0798f, 0.67377f, -0.21456f, -0.21456f, -0.67377f, 1f, 1.2f, 1f),
                P(OfficePart.Clerk, -95.7446f, 3.17f, -531.4538f, 0f, 0.90354f, 0f, 0.42851f, 1f, 1f, 1f),
                P(OfficePart.Paper, -94.89932f, 3.77539f, -531.7388f, 0.3142f, 0.63347f, 0.63347f, -0.3142f, 0.65891f, 1f, 1f),
                P(OfficePart.Book, -95.31735f, 3.81955f, -532.4807f, -0.39253f, 0.58889f, 0.58734f, 0.39265f, 0.9f, 0.9f, 0.9f),
                P(OfficePart.Chest, -95.02292f, 3.74525f, -531.4939f, -0.19256f, 0.68508f, 0.67571f, 0.19236f, 0.5f, 0.5f, 0.5f),
                P(OfficePart.Drop, -97.60553f, 3.14f, -534.5459f, 0f, 0.38392f, 0f, 0.92336f, 1f, 1f, 1f),
                P(OfficePart.Sign, -93.79465f, 4.19515f, -535.6884f, 0f, 0.9284f, 0f, 0.37159f, 1.19803f, 1.81818f, 1.81819f),
                P(OfficePart.CartDude, -94.03271f, 2.89f, -536.4647f, 0f, 0.92339f, 0f, 0.38386f, 1f, 1f, 1f),
                P(OfficePart.Cart, 1.59418f, 0.57f, 0.79165f, 0.70174f, -0.08693f, 0.08693f, -0.70174f, 0f, 0f, 0f),
            } },
            { 203, new[] {
                P(OfficePart.Table, 35.25494f, 2.20823f, 50.04955f, -0.02302f, -0.70324f, -0.71019f, 0.02362f, 1f, 1f, 1f),
                P(OfficePart.Clerk, 36.16647f, 1.51f, 49.91183f, -0.00375f, 0.68776f, 0.0032f, -0.72592f, 1f, 1f, 1f),
                P(OfficePart.Paper, 35.25009f, 2.27724f, 49.67418f, 0.64849f, -0.27302f, -0.27606f, -0.65476f, 0.65891f, 1f, 1f),
                P(OfficePart.Book, 35.28165f, 2.32307f, 50.58957f, 0.5031f, 0.4916f, 0.49543f, -0.50968f, 0.9f, 0.9f, 0.9f),
                P(OfficePart.Chest, 35.37857f, 2.23751f, 49.35931f, 0.60143f, 0.3594f, 0.35938f, -0.6164f, 0.5f, 0.5f, 0.5f),
                P(OfficePart.Drop, 34.10489f, 1.5f, 45.66727f, 0f, 0.99732f, 0f, -0.07317f, 1f, 1f, 1f),
                P(OfficePart.Sign, 28.49008f, 2.76866f, 50.12129f, 0f, -0.65347f, 0f, 0.75695f, 1.31783f, 2f, 2f),
                P(OfficePart.CartDude, 19.99548f, 1.10001f, 45.74745f, 0f, -0.60316f, 0f, -0.79762f, 1f, 1f, 1f),
            } },
            { 204, new[] {
                P(OfficePart.Table, -9.08173f, -553.4279f, 5.77405f, 0f, 0f, -0.71560f, -0.69851f, 1f, 1f, 1f),
                P(OfficePart.Clerk, -9.32777f, -555.215f, 4.39002f, 0.01957f, 0.70684f, 0.70684f, 0.01957f, 1f, 1f, 1f),
                P(OfficePart.Paper, -8.32144f, -553.7532f, 5.79450f, 0f, 0f, 0.42714f, -0.90419f, 0.65891f, 1f, 1f),
                P(OfficePart.Book, -10.1985f, -553.7061f, 5.92999f, -0.00016f, 0.00109f, 0.99978f, -0.02085f, 0.9f, 0.9f, 0.9f),
                P(OfficePart.Chest, -7.83075f, -554.0832f, 5.67822f, -0.00244f, 0.00616f, 0.98053f, -0.19627f, 0.5f, 0.5f, 0.5f),
                P(OfficePart.Drop, -14.28584f, -553.6184f, 4.35004f, 0.50681f, 0.49309f, 0.49309f, 0.50681f, 1f, 1f, 1f),
                P(OfficePart.Sign, -10.98195f, -546.6915f, 6.52033f, 0.00218f, 0.70710f, 0.70710f, 0.00218f, 1.19803f, 1.81818f, 1.81819f),
                P(OfficePart.CartDude, -12.39359f, -545.9074f, 3.65002f, 0.01155f, 0.70701f, 0.70701f, 0.01155f, 1f, 1f, 1f),
                P(OfficePart.Cart, 1.59417f, 0.51f, 0.79167f, -0.70174f, 0.08693f, -0.08693f, 0.70174f, 0f, 0f, 0f),
            } },
            { 205, new[] {
                P(OfficePart.Table, -32.31406f, 14.17241f, -93.55090f, 0.70560f, 0.04607f, 0.04607f, -0.70560f, 1f, 1f, 1f),
                P(OfficePart.Clerk, -33.90811f, 13.18f, -93.54987f, 0f, 0.65011f, 0f, 0.75984f, 1f, 1f, 1f),
                P(OfficePart.Paper, -32.32385f, 14.42612f, -92.57526f, 0.05647f, 0.70485f, 0.70485f, -0.05647f, 0.65891f, 1f, 1f),
                P(OfficePart.Book, -32.01813f, 14.52570f, -94.27856f, -0.53745f, 0.45958f, 0.45834f, 0.53838f, 0.9f, 0.9f, 0.9f),
                P(OfficePart.Chest, -32.87021f, 14.32598f, -92.58008f, -0.41897f, 0.57227f, 0.56387f, 0.42311f, 0.5f, 0.5f, 0.5f),
                P(OfficePart.Drop, -31.30814f, 13.18f, -99.54987f, 0f, 0f, 0f, 1f, 1f, 1f, 1f),
                P(OfficePart.Sign, -26.27866f, 15.57732f, -90.66351f, 0f, 0.70711f, 0f, 0.70711f, 1.31778f, 2f, 2.00008f),
                P(OfficePart.CartDude, -24.90811f, 12.94f, -95.48987f, 0f, 0.70711f, 0f, 0.70711f, 1f, 1f, 1f),
                P(OfficePart.Cart, 1.65997f, 0.39f, 0.65999f, -0.70443f, 0.06145f, -0.16225f, 0.68824f, 0f, 0f, 0f),
            } },
            { 206, new[] {
                P(OfficePart.Table, -36.99274f, 3.94237f, -1100.723f, -0.56775f, -0.4215f, -0.4215f, 0.56775f, 1f, 1f, 1f),
                P(OfficePart.Clerk, -37.1454f, 3.23f, -1101.708f, 0f, -0.08706f, 0f, -0.9962f, 1f, 1f, 1f),
                P(OfficePart.Paper, -37.34946f, 3.95444f, -1100.855f, 0.30476f, -0.63806f, -0.63806f, -0.30476f, 0.65891f, 1f, 1f),
                P(OfficePart.Book, -36.49525f, 4.00795f, -1101.093f, 0.69662f, -0.11677f, -0.11679f, -0.69817f, 0.9f, 0.9f, 0.9f),
                P(OfficePart.Chest, -37.60294f, 3.9229f, -1100.888f, 0.68956f, -0.13753f, -0.13412f, -0.69828f, 0.5f, 0.5f, 0.5f),
                P(OfficePart.Drop, -33.17388f, 3.23f, -1100.344f, 0f, 0.61161f, 0f, -0.79116f, 1f, 1f, 1f),
                P(OfficePart.Sign, -35.49774f, 4.51866f, -1096.397f, 0f, 0.12697f, 0f, 0.99191f, 1.31783f, 2f, 2f),
                P(OfficePart.CartDude, -32.0435f, 2.73801f, -1095.676f, 0f, 0.61837f, 0f, -0.78589f, 1f, 1f, 1f),
                P(OfficePart.Cart, -0.008f, 0.522f, -0.882f, -0.43951f, -0.42994f, -0.55393f, 0.56138f, 0f, 0f, 0f),
            } },
        };

        internal static bool TryGet(int house, OfficePart part, out OfficePose pose)
        {
            // The out value is set to default first, so callers get a zeroed pose whenever false
            // is returned. That covers both an unknown island id and an array with no entry for
            // the requested part.
            pose = default(OfficePose);
            OfficePose[] record;
            if (!poses.TryGetValue(house, out record)) return false;
            // This is a linear scan over a handful of entries. The first pose whose Part equals
            // the request is returned at once.
            foreach (OfficePose item in record)
                if (item.Part == part) { pose = item; return true; }
            return false;
        }

        /// <summary>The table prefab used on this island.</summary>
        internal static int TablePrefab(int house)
        {
            // Example: 203 shares prefab 65 with 201, and 205 shares 67 with 202. Any other id
            // falls through to 72, including 204, 206 and ids with no pose record, so this method
            // never fails.
            switch (house)
            {
                case 201:
                case 203:
                    return 65;
                case 202:
                case 205:
                    return 67;
                default:
                    return 72;
            }
        }

        /// <summary>
        /// Sits one piece on the island with its recorded pose.
        /// </summary>
        internal static void Place(Transform t, Transform island, OfficePose pose)
        {
            // Unpacks the pose into the overload below, so both entry points share the same
            // parenting and scale rules.
            Place(t, island, pose.Position, pose.Turn, pose.Scale);
        }

        /// <summary>
        /// Overload for callers that supply their own values. Position and turn are taken as local
        /// to the island, and scale is treated as the wanted world scale.
        /// </summary>
        internal static void Place(Transform t, Transform island,
            Vector3 position, Quaternion turn, Vector3 scale)
        {
            // Passing false keeps the transform's current local values rather than its world
            // placement. Those values are overwritten on the next lines, so only the parent change
            // carries over.
            t.SetParent(island, false);
            t.localPosition = position;
            t.localRotation = turn;
            // lossyScale is the island's accumulated world scale. It is read after parenting, and
            // only the island's value is used, not the piece's.
            Vector3 ls = island.lossyScale;
            // Example: with an island lossyScale of (2, 2, 0.5) and a recorded scale of (1, 1.2,
            // 1), localScale becomes (0.5, 0.6, 2). The piece's world scale then comes back to (1,
            // 1.2, 1) when no rotated parent skews it.
            t.localScale = new Vector3(scale.x / ls.x, scale.y / ls.y, scale.z / ls.z);
        }
    }
}
