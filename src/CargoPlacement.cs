/*
 * Finds room for an order of goods in a market's warehouse area, or in wharf areas, by raycasting
 * the physics scene for floor and for resting cargo, and then moves the goods onto the spots
 * found. Place and PlaceOnWharf turn the goods to up to three quarter-turns of a frame and hand
 * each try to Plan. Plan gathers floor and stack candidates, seats each with Rest, rejects spots
 * below the sea, outside the area, in a hidden region, overlapping, or not reachable on foot by
 * the market's WalkMap, and finally moves the goods. While PlaceOnWharf runs, the static WharfArea
 * and WharfOrigin redirect Plan and switch Walk off. Walk maps are built on first use and cached
 * per market, failed ones included.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Holds mutable static state (the wharf fields, the caches and the tuning values), so every
    /// call in this class reads whatever the last caller left there.
    /// </summary>
    internal static class CargoPlacement
    {
        /// <summary>
        /// Clearance kept between placed pieces, between a piece and the surface under it, and
        /// taken off the headroom in the walk map.
        /// </summary>
        internal const float Gap = 0.03f;
        /// <summary>
        /// Degrees of lean that RestTilt allows a laid piece at a calm port.
        /// </summary>
        internal const float LieTilt = 3f;
        /// <summary>
        /// Plan gives floor spots Layer 0 and each reserved spot on top one more than the piece
        /// below it. Laid pieces fill reserved spots with Layer below this value (1 to 3) before
        /// the finer sweep.
        /// </summary>
        internal const int LieLayers = 4;

        // The wharf area being filled, or null. PlaceOnWharf resets it on exit.
        internal static BoxCollider WharfArea;
        // The origin that goes with WharfArea.
        internal static Vector3 WharfOrigin;

        /// <summary>
        /// Prefab index to lay turn. The turn is worked out from the first good of a prefab seen
        /// and reused for every later good of that prefab.
        /// </summary>
        private static readonly Dictionary<int, Quaternion> lays = new Dictionary<int, Quaternion>();

        // Regions, by port index and in the market's frame, where no cargo is placed.
        internal static readonly Dictionary<int, Rect[]> Hidden = new Dictionary<int, Rect[]>
        {
            { 1, new[] { Rect.MinMaxRect(7.75f, 7.75f, 1000f, 1000f),
                         Rect.MinMaxRect(4.75f, 8.75f, 1000f, 1000f),
                         Rect.MinMaxRect(9.25f, 1f, 1000f, 7.75f) } }
        };

        // MaxTilt is the steepest lean allowed, TipMargin what is kept from
        // tipping over, MaxStack the highest a stacked piece may stand over
        // the ground, and MaxDip how far a sample may lie below a resting plane.
        internal static float MaxTilt = 30f;
        internal static float TipMargin = 4f;
        /// <summary>
        /// Infinity turns the stack height check in Plan off; Plan applies this cap only at rough
        /// ports.
        /// </summary>
        internal static float MaxStack = float.PositiveInfinity;
        internal static float MaxDip = 1f;

        /// <summary>
        /// Failed maps are stored too, so a failed build is not retried. Nothing in this class
        /// removes entries.
        /// </summary>
        internal static readonly Dictionary<IslandMarket, WalkMap> Walks = new Dictionary<IslandMarket, WalkMap>();

        /// <summary>
        /// Center is a box centre in world space. ReservedSupport marks the top of a piece placed
        /// in the same Plan call; such spots skip Rest. Stack marks spots on top of cargo, which
        /// the MaxStack check applies to.
        /// </summary>
        private sealed class Candidate
        {
            internal Vector3 Center;
            internal bool ReservedSupport;
            internal bool Stack;
            internal int Layer;
        }

        // A height map of level floor over the area, spreading from the seed's
        // height to neighbouring cells no more than a step apart.
        private sealed class FloorMap
        {
            /// <summary>
            /// Largest height difference between neighbouring cells; Surface also probes Step above
            /// and below its reference height.
            /// </summary>
            private const float Step = .35f;
            /// <summary>
            /// Highest a floor may sit above the seed's height and still enter the map.
            /// </summary>
            private const float Rise = 1.2f;

            private readonly float cell, baseHeight;
            private readonly Vector3 origin, min;
            private readonly Quaternion rotation;
            private readonly float[,] heights;
            private readonly HashSet<Collider> own;

            /// <summary>
            /// The cell is the longer side over 160, but at least .25, so the longer axis has at
            /// most about 161 cells. An 80 by 20 area gives cell .5 and a 161 by 41 grid; an 8 by 8
            /// area gives cell .25 and 33 by 33. min and max are in the rotation's frame relative
            /// to origin.
            /// </summary>
            internal FloorMap(Vector3 origin, Quaternion rotation, Vector3 min, Vector3 max,
                Vector3 seed, HashSet<Collider> own)
            {
                this.origin = origin; this.rotation = rotation; this.min = min; this.own = own;
                baseHeight = seed.y;
                cell = Mathf.Max(.25f, Mathf.Max(max.x - min.x, max.z - min.z) / 160f);
                int nx = Mathf.CeilToInt((max.x - min.x) / cell) + 1;
                int nz = Mathf.CeilToInt((max.z - min.z) / cell) + 1;
                heights = new float[nx, nz];
                for (int x = 0; x < nx; x++) for (int z = 0; z < nz; z++)
                    heights[x, z] = float.NaN;
                Queue<Vector2Int> open = new Queue<Vector2Int>();
                // The first pass seeds every cell whose floor lies within Step of the seed height,
                // not only the seed's own cell.
                for (int x = 0; x < nx; x++) for (int z = 0; z < nz; z++)
                {
                    if (!Surface(Point(x, z), baseHeight, out float height)) continue;
                    heights[x, z] = height;
                    open.Enqueue(new Vector2Int(x, z));
                }
                // Spreads to each neighbour whose floor lies within a step of
                // the cell it is reached from, keeping the highest such floor.
                int[] dx = { -1, 1, 0, 0 }, dz = { 0, 0, -1, 1 };
                while (open.Count > 0)
                {
                    Vector2Int at = open.Dequeue();
                    for (int i = 0; i < 4; i++)
                    {
                        int x = at.x + dx[i], z = at.y + dz[i];
                        if (x < 0 || z < 0 || x >= nx || z >= nz ||
                            !Surface(Point(x, z), heights[at.x, at.y], out float height))
                            continue;
                        // A cell is updated and requeued only when it is new or its floor is more
                        // than 1 cm higher. Heights only rise and are capped by Rise, so the queue
                        // drains.
                        if (float.IsNaN(heights[x, z]) || height > heights[x, z] + .01f)
                        {
                            heights[x, z] = height;
                            open.Enqueue(new Vector2Int(x, z));
                        }
                    }
                }
            }

            private Vector3 Point(int x, int z)
            {
                // Turns a cell index into a world point; y is left at zero for Surface to replace.
                return origin + rotation * new Vector3(min.x + x * cell, 0f, min.z + z * cell);
            }

            /// <summary>
            /// Casts down from Step plus 1 cm above near, over twice Step, so it sees surfaces
            /// about Step above or below near. The nearest hit wins if it is static, not cargo,
            /// nearly flat (normal.y of .98, about 11.5 degrees), no higher than Rise over the
            /// seed, and within Step of near. A rejected hit is skipped, so a lower floor can show
            /// through a slanted or moving top.
            /// </summary>
            private bool Surface(Vector3 point, float near, out float height)
            {
                point.y = near + Step + .01f;
                height = 0f;
                RaycastHit[] hits = Physics.RaycastAll(point, Vector3.down, Step * 2f + .02f,
                    ~0, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
                {
                    if (Ignored(hit.collider, own) || Cargo(hit.collider) ||
                        hit.collider.attachedRigidbody || hit.normal.y < .98f ||
                        hit.point.y > baseHeight + Rise || Mathf.Abs(hit.point.y - near) > Step)
                        continue;
                    height = hit.point.y;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Rounds to the nearest cell and clamps it, so points past the grid use the edge cell.
            /// It then re-probes at the exact point, using the stored height as the reference, so
            /// the result is the real surface near that height.
            /// </summary>
            internal bool Height(Vector3 point, out float height)
            {
                Vector3 at = Quaternion.Inverse(rotation) * (point - origin);
                int x = Mathf.Clamp(Mathf.RoundToInt((at.x - min.x) / cell), 0, heights.GetLength(0) - 1);
                int z = Mathf.Clamp(Mathf.RoundToInt((at.z - min.z) / cell), 0, heights.GetLength(1) - 1);
                height = 0f;
                return !float.IsNaN(heights[x, z]) && Surface(point, heights[x, z], out height);
            }
        }

        // Whether a centre falls into one of the port's excluded regions.
        internal static bool InHidden(IslandMarket market, Vector3 center)
        {
            // Ports without an entry have no excluded region.
            if (!Hidden.TryGetValue(market.GetPortIndex(), out Rect[] blocked))
                return false;
            // The test uses Frame, which is level, so only x and z of the local point matter.
            Vector3 local = Quaternion.Inverse(Frame(market)) * (center - market.transform.position);
            return blocked.Any(a => a.Contains(new Vector2(local.x, local.z)));
        }

        // The bounds of all of the good's colliders, relative to its position,
        // in the frame of the given rotation.
        internal static Bounds Footprint(Good good, Quaternion rotation)
        {
            // Each collider's local box is reduced to its eight corners. They are moved to world
            // space, made relative to the good's position and rotated into the given frame, then
            // wrapped in one axis-aligned box. For colliders turned against the frame this is
            // larger than the shape.
            bool hasBounds = false;
            Bounds result = new Bounds();
            Quaternion inverse = Quaternion.Inverse(rotation);
            Collider[] colliders = good.GetComponentsInChildren<Collider>();
            foreach (Collider collider in colliders)
            {
                Bounds local;
                if (collider is BoxCollider box)
                    local = new Bounds(box.center, box.size);
                else if (collider is MeshCollider mesh && mesh.sharedMesh)
                    local = mesh.sharedMesh.bounds;
                else if (collider is SphereCollider sphere)
                    local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2);
                else if (collider is CapsuleCollider capsule)
                {
                    Vector3 size = Vector3.one * capsule.radius * 2;
                    // Along the capsule's axis the size is the larger of height and diameter:
                    // radius .5, height 3, direction 1 gives (1, 3, 1).
                    size[capsule.direction] = Mathf.Max(capsule.height, size[capsule.direction]);
                    local = new Bounds(capsule.center, size);
                }
                else
                    throw new InvalidOperationException("Unsupported cargo shape");

                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = local.center + Vector3.Scale(local.extents, Corner(i));
                    point = inverse * (collider.transform.TransformPoint(point) - good.transform.position);
                    if (!hasBounds)
                    {
                        result = new Bounds(point, Vector3.zero);
                        hasBounds = true;
                    }
                    else result.Encapsulate(point);
                }
            }
            // A good with no colliders also throws.
            if (!hasBounds) throw new InvalidOperationException("Cargo shape unavailable");
            return result;
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i give the signs of x, y and z. For example 5 (binary 101) gives (1,
        /// -1, 1).
        /// </summary>
        private static Vector3 Corner(int i) => new Vector3(
            (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);

        // The turn that lays a good of a flat-lying kind on its side, cached
        // per prefab; identity for every other good.
        internal static Quaternion Lay(Good good)
        {
            // Goods without SaveablePrefab get identity and are not cached.
            SaveablePrefab save = good.GetComponent<SaveablePrefab>();
            if (!save) return Quaternion.identity;
            int item = save.prefabIndex;
            if (lays.TryGetValue(item, out Quaternion memo)) return memo;
            memo = Quaternion.identity;
            if (Rules.LiesFlat(PrefabsDirectory.ItemToGoodIndex(item)))
            {
                (int, int) axes = Rules.LieAxes(Footprint(good, good.transform.rotation).size);
                // LookRotation maps forward to the first axis and up to the second, so its inverse
                // turns the good's first chosen axis onto forward and its second onto up. For axes
                // (1, 0), the good's y axis goes to forward and its x axis to up.
                memo = Quaternion.Inverse(Quaternion.LookRotation(Axis(axes.Item1), Axis(axes.Item2)));
            }
            lays[item] = memo;
            return memo;
        }
        /// <summary>
        /// Unit vector for index 0, 1 or 2; any other index gives zero.
        /// </summary>
        private static Vector3 Axis(int k) => new Vector3(k == 0 ? 1 : 0, k == 1 ? 1 : 0, k == 2 ? 1 : 0);

        // Whether every corner of the box lies within the area collider.
        internal static bool Inside(BoxCollider area, Vector3 center, Vector3 half, Quaternion rotation)
        {
            // InverseTransformPoint also undoes the area's scale, so corners are compared against
            // the unscaled size around area.center.
            for (int i = 0; i < 8; i++)
            {
                Vector3 local = area.transform.InverseTransformPoint(
                    center + rotation * Vector3.Scale(half, Corner(i))) - area.center;
                if (Mathf.Abs(local.x) > area.size.x * .5f || Mathf.Abs(local.y) > area.size.y * .5f ||
                    Mathf.Abs(local.z) > area.size.z * .5f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True for any collider with a ShipItem or ItemRigidbody on itself or a parent.
        /// </summary>
        private static bool Cargo(Collider collider) =>
            collider.GetComponentInParent<ShipItem>() || collider.GetComponentInParent<ItemRigidbody>();

        // Height of the box's bottom above the first surface below it that is
        // neither cargo nor one of the pieces being placed.
        private static float AboveGround(Vector3 center, float halfHeight, HashSet<Collider> own)
        {
            // The ray starts Gap below the box and skips own pieces and all cargo, so a stacked
            // piece measures its height down to the ground under the pile, within 30 m. With
            // nothing found it returns infinity, which fails any finite MaxStack.
            Vector3 origin = center - Vector3.up * (halfHeight + Gap);
            RaycastHit[] hits = Physics.RaycastAll(origin + Vector3.up * .01f, Vector3.down,
                30f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
            {
                if (own.Contains(hit.collider) || Cargo(hit.collider)) continue;
                return origin.y - hit.point.y;
            }
            return float.PositiveInfinity;
        }

        // Colliders rays pass through: the pieces being placed, and triggers
        // that are not cargo.
        private static bool Ignored(Collider collider, HashSet<Collider> own) =>
            own.Contains(collider) || (collider.isTrigger && !Cargo(collider));

        // Whether a collider belongs to cargo that may carry another piece:
        // not held, not in an inventory slot, and at rest.
        private static bool StableCargo(Collider collider)
        {
            if (!Cargo(collider)) return false;
            ShipItem shipItem = collider.GetComponentInParent<ShipItem>();
            // Each of ShipItem and ItemRigidbody is found from the other when only one sits above
            // the collider.
            ItemRigidbody itemBody = shipItem ? shipItem.GetItemRigidbody()
                : collider.GetComponentInParent<ItemRigidbody>();
            if (!shipItem && itemBody) shipItem = itemBody.GetShipItem();
            if (shipItem && (shipItem.held || shipItem.GetCurrentInventorySlot() >= 100)) return false;
            Rigidbody body = itemBody ? itemBody.GetBody() : collider.attachedRigidbody;
            // The thresholds are speeds under .2 m/s and .2 rad/s. Kinematic cargo, or cargo with
            // no body, counts as at rest.
            if (body && !body.isKinematic)
                return body.velocity.sqrMagnitude < .04f && body.angularVelocity.sqrMagnitude < .04f;
            return true;
        }

        // Whether the box stands level: under each corner and its middle a
        // flat surface lies right at its bottom, and that surface is fixed
        // or cargo at rest.
        private static bool Supported(Vector3 center, Vector3 half, Quaternion rotation, HashSet<Collider> own)
        {
            // The expected surface is Gap below the box.
            float bottom = center.y - half.y - Gap;
            // Rays are cast under the four corners, inset 5 mm, and the middle (i == 4). Each
            // starts 6 cm above the expected surface and reaches 12 cm down. The nearest
            // non-ignored hit must be nearly flat and within 2.5 cm of the surface. Cargo triggers
            // count as hits, because Ignored drops only non-cargo triggers.
            for (int i = 0; i < 5; i++)
            {
                Vector3 offset = i == 4 ? Vector3.zero : new Vector3(
                    (i & 1) == 0 ? -half.x + .005f : half.x - .005f, 0f,
                    (i & 2) == 0 ? -half.z + .005f : half.z - .005f);
                Vector3 from = center + rotation * offset;
                from.y = bottom + .06f;
                RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, .12f, ~0, QueryTriggerInteraction.Collide)
                    .Where(h => !Ignored(h.collider, own)).OrderBy(h => h.distance).ToArray();
                if (hits.Length == 0) return false;
                RaycastHit hit = hits[0];
                if (hit.normal.y < .98f || Mathf.Abs(hit.point.y - bottom) > .025f) return false;
                // Cargo must be at rest; a non-cargo surface must have no rigidbody.
                if (Cargo(hit.collider) ? !StableCargo(hit.collider) : hit.collider.attachedRigidbody != null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// With MaxTilt at 30 this is about .866, the least normal.y a rough port accepts as floor.
        /// </summary>
        private static float FloorNormal => Mathf.Cos(MaxTilt * Mathf.Deg2Rad);

        // How far a box of this size may lean: no more than MaxTilt, and
        // TipMargin short of the angle at which it would tip over.
        internal static float TiltLimit(Vector3 size)
        {
            // atan of the narrowest horizontal side over the height is the lean at which the box
            // tips onto an edge. Size (1, 2, 1) gives 26.6 degrees, minus 4, so 22.6 under MaxTilt
            // 30. A tall thin box can get zero or less, and Rest then allows no lean.
            return Mathf.Min(MaxTilt, Mathf.Atan2(Mathf.Min(size.x, size.z), size.y) * Mathf.Rad2Deg - TipMargin);
        }

        // The lean a piece may rest at: MaxTilt at a rough port, LieTilt for a
        // piece laid on its side, none otherwise.
        internal static float RestTilt(bool rough, bool lie)
        {
            // A rough port wins even for a laid piece.
            return rough ? MaxTilt : (lie ? LieTilt : 0f);
        }

        // Half extents of a rotated box along the frame's axes.
        private static Vector3 Extent(Quaternion rotation, Quaternion frame, Vector3 size)
        {
            // Each box axis is turned into the frame and scaled to half its size, and the absolute
            // parts are summed. A (2, 1, 1) box turned 90 degrees about y gives (.5, .5, 1).
            Quaternion local = Quaternion.Inverse(frame) * rotation;
            Vector3 extent = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 edge = local * (Vector3.right * (i == 0 ? 1 : 0) + Vector3.up * (i == 1 ? 1 : 0)
                    + Vector3.forward * (i == 2 ? 1 : 0)) * (size[i] * .5f);
                extent += new Vector3(Mathf.Abs(edge.x), Mathf.Abs(edge.y), Mathf.Abs(edge.z));
            }
            return extent;
        }

        // The market's walk map, built once per market. Null while a wharf
        // area is being filled, and where the map could not be made.
        internal static WalkMap Walk(IslandMarket market)
        {
            // Any wharf area being filled switches the reachability check off.
            if (WharfArea) return null;
            if (!Walks.TryGetValue(market, out WalkMap map))
            {
                // The port label is used only in the log lines.
                string port = "port " + market.GetPortIndex() + (market.GetPort() ? " " + market.GetPort().GetPortName() : "");
                try { map = new WalkMap(market, market.GetWarehouseArea().GetComponent<BoxCollider>()); }
                catch (Exception e) { map = WalkMap.Failed("the walk map failed: " + e.Message); }
                Walks[market] = map;
                if (map.Sealed != null) Plugin.Log?.LogWarning("Warehouse walk map, " + port + ": " + map.Sealed + "; cargo placed as before at this port");
                else Plugin.Log?.LogInfo("Warehouse walk map, " + port + ": " + map.ReachedCount + " of " + map.Points.Count + " floor points reached from the market's origin, made in " + map.BuildMs.ToString("F0") + " ms");
            }
            // A failed map is cached but returned as null, so Plan skips the reachability check at
            // that market.
            return map.Sealed == null ? map : null;
        }

        // Whether the walkable floor under a centre can be reached on foot
        // from the market's origin.
        internal static bool Reachable(IslandMarket market, WalkMap walk, Vector3 center)
        {
            bool oldBackfaces = Physics.queriesHitBackfaces;
            // With backfaces on, a centre inside a mesh hits that mesh's inner face. That hit has
            // a normal pointing down along the ray and is rejected, as is floor steeper than
            // WalkNormal. The old setting is restored in finally.
            Physics.queriesHitBackfaces = true;
            try
            {
                // First skips cargo, triggers, rigidbodies and character controllers, so the ray
                // reaches the floor under stacked cargo.
                RaycastHit? hit = WalkMap.First(center, Vector3.down, 100f);
                if (!hit.HasValue || Vector3.Dot(hit.Value.normal, Vector3.down) > 0f ||
                    hit.Value.normal.y < WalkMap.WalkNormal) return false;
                return walk.Steps(hit.Value.point, market.transform.position, CargoPlacement.Frame(market));
            }
            finally { Physics.queriesHitBackfaces = oldBackfaces; }
        }

        // The market's rotation, or, where the market is not upright, a
        // level frame facing along its forward (or up) axis.
        internal static Quaternion Frame(IslandMarket market)
        {
            Transform transform = market.transform;
            // .9999 allows under a degree of roll or pitch.
            if (Vector3.Dot(transform.up, Vector3.up) > .9999f) return transform.rotation;
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            // A projected length under .5 means forward points more than 60 degrees from level, so
            // the projected up axis is used instead.
            if (forward.sqrMagnitude < .25f) forward = Vector3.ProjectOnPlane(transform.up, Vector3.up);
            return Quaternion.LookRotation(forward.normalized, Vector3.up);
        }

        /// <summary>
        /// Notice is a fixed user message; the exception text gives found and count.
        /// </summary>
        internal sealed class NoRoom : InvalidOperationException
        {
            internal const string Notice = "Not enough space for Bulk Trading. Please buy one by one";
            internal NoRoom(int found, int count) : base("Found space for " + found + " of " + count +
                " cargo; full order needs more clear warehouse space") { }
        }

        // The warehouse's walkable floor points, in cells of the market's
        // frame, and which of them can be walked to from the market's origin.
        internal sealed class WalkMap
        {
            /// <summary>
            /// One buffer shared by every map; RaycastNonAlloc puts at most 64 hits in it per ray.
            /// </summary>
            private static readonly RaycastHit[] hits = new RaycastHit[64];
            /// <summary>
            /// Grid spacing of floor samples, in the market's frame.
            /// </summary>
            internal const float Cell = .5f;
            /// <summary>
            /// Headroom, capped at this height, that sight lines are raised to above each floor
            /// point.
            /// </summary>
            internal const float Line = 1f;
            /// <summary>
            /// Largest height change allowed between linked points.
            /// </summary>
            internal const float MaxRise = 1f;
            /// <summary>
            /// cos 50 degrees, about .643: a surface with a normal at least this upright is
            /// walkable.
            /// </summary>
            internal static readonly float WalkNormal = Mathf.Cos(50f * Mathf.Deg2Rad);
            /// <summary>
            /// Null when the map is usable, otherwise the reason it is not.
            /// </summary>
            internal string Sealed;
            internal int ReachedCount;
            internal double BuildMs;
            /// <summary>
            /// Points, Heights and Reached are parallel lists by point index. Points hold grid x
            /// and z times Cell and a height relative to the market origin.
            /// </summary>
            internal readonly List<Vector3> Points = new List<Vector3>();
            internal readonly List<float> Heights = new List<float>();
            internal readonly List<bool> Reached = new List<bool>();
            /// <summary>
            /// Index of the floor point under the market origin, set during the build.
            /// </summary>
            internal int Start = -1;
            /// <summary>
            /// Grid cell key to the indices of every floor level found in that cell.
            /// </summary>
            private readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();

            private WalkMap(string why) { Sealed = why; }
            internal static WalkMap Failed(string why) { return new WalkMap(why); }

            /// <summary>
            /// x fills the high 32 bits and z the low 32 as unsigned, so a negative z does not
            /// spill into x. (1, -1) gives 0x1FFFFFFFF.
            /// </summary>
            private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }
            private void Add(int x, int z, float y)
            {
                if (!cells.TryGetValue(Key(x, z), out List<int> cell)) cells[Key(x, z)] = cell = new List<int>();
                cell.Add(Points.Count);
                Points.Add(new Vector3(x * Cell, y, z * Cell));
            }

            internal Vector3 World(int i, Vector3 origin, Quaternion frame)
            {
                return origin + frame * Points[i];
            }

            /// <summary>
            /// Colliders that block walking and sight: not triggers, cargo, rigidbodies or
            /// character controllers.
            /// </summary>
            private static bool Solid(Collider c)
            {
                return !c.isTrigger && !Cargo(c) && !c.attachedRigidbody && !(c is CharacterController);
            }

            /// <summary>
            /// Nearest solid hit along the ray, or null. Non-solid hits are skipped, not treated as
            /// blocking.
            /// </summary>
            internal static RaycastHit? First(Vector3 from, Vector3 direction, float distance)
            {
                int found = Physics.RaycastNonAlloc(from, direction, hits, distance, ~0, QueryTriggerInteraction.Ignore);
                RaycastHit? best = null;
                for (int i = 0; i < found; i++)
                    if (Solid(hits[i].collider) && (!best.HasValue || hits[i].distance < best.Value.distance))
                        best = hits[i];
                return best;
            }

            /// <summary>
            /// Zero length counts as clear; otherwise the ray from a to b must hit nothing solid.
            /// </summary>
            internal static bool Clear(Vector3 a, Vector3 b)
            {
                Vector3 delta = b - a; float length = delta.magnitude;
                return length < .0001f || !First(a, delta / length, length).HasValue;
            }

            internal WalkMap(IslandMarket market, BoxCollider area)
            {
                Stopwatch watch = Stopwatch.StartNew();
                Quaternion frame = CargoPlacement.Frame(market), inverse = Quaternion.Inverse(frame);
                // min and max start at zero, so the grid always covers the origin's column, cell
                // (0, 0).
                Vector3 origin = market.transform.position, min = Vector3.zero, max = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = inverse * (area.transform.TransformPoint(area.center + Vector3.Scale(area.size * .5f, CargoPlacement.Corner(i))) - origin);
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                }
                // Columns are probed from just above the area's top to 1 m below its bottom.
                float high = area.bounds.max.y + .1f, low = area.bounds.min.y - 1f;
                bool oldBackfaces = Physics.queriesHitBackfaces;
                try
                {
                    Physics.queriesHitBackfaces = false;
                    for (int x = Mathf.CeilToInt(min.x / Cell); x <= Mathf.FloorToInt(max.x / Cell); x++)
                        for (int z = Mathf.CeilToInt(min.z / Cell); z <= Mathf.FloorToInt(max.z / Cell); z++)
                        {
                            Vector3 probe = origin + frame * new Vector3(x * Cell, 0f, z * Cell);
                            probe.y = high;
                            // Up to 16 surfaces per column: each walkable hit is recorded, then
                            // the probe restarts 2 cm below it. This finds floors under roofs and
                            // upper decks. Backfaces are off here, so a restarted ray does not hit
                            // the inside of the mesh it just hit.
                            for (int step = 0; step < 16 && probe.y > low; step++)
                            {
                                RaycastHit? hit = First(probe, Vector3.down, probe.y - low);
                                if (!hit.HasValue) break;
                                if (hit.Value.normal.y >= WalkNormal) Add(x, z, hit.Value.point.y - origin.y);
                                probe.y = hit.Value.point.y - .02f;
                            }
                        }
                    // The start floor is searched at least 4 m below, or 1 m past the area's
                    // bottom.
                    RaycastHit? startHit = First(origin + Vector3.up * .1f, Vector3.down, Mathf.Max(4f, origin.y - area.bounds.min.y + 1f));
                    if (!startHit.HasValue || startHit.Value.normal.y < WalkNormal) { Sealed = "no floor under the market's origin"; return; }
                    float start = startHit.Value.point.y - origin.y;
                    // A point already in cell (0, 0) within 5 cm of the start height becomes the
                    // start (the last such one); otherwise a new point is added there.
                    if (cells.TryGetValue(Key(0, 0), out List<int> sameCell))
                        foreach (int index in sameCell) if (Mathf.Abs(Points[index].y - start) < .05f) Start = index;
                    if (Start < 0) { Start = Points.Count; Add(0, 0, start); }
                    // Backfaces are on from here, so a ray starting inside a solid hits that
                    // solid's inner face.
                    Physics.queriesHitBackfaces = true;
                    for (int i = 0; i < Points.Count; i++)
                    {
                        RaycastHit? headroom = First(World(i, origin, frame) + Vector3.up * .02f, Vector3.up, Line + .05f);
                        // Headroom is the ceiling distance less Gap, capped at Line. Under 10 cm
                        // the point gets zero and the walk never uses it.
                        float space = headroom.HasValue ? Mathf.Min(Line, headroom.Value.distance - Gap) : Line;
                        Heights.Add(space < .1f ? 0f : space);
                        Reached.Add(false);
                    }
                    // An inward-facing first hit means the eye is inside that solid; if all five
                    // rays see one, the start is sealed.
                    Vector3 eye = World(Start, origin, frame) + Vector3.up * Heights[Start];
                    int blocked = 0;
                    foreach (Vector3 toward in new[] { Vector3.up, frame * Vector3.right, frame * Vector3.left, frame * Vector3.forward, frame * Vector3.back })
                    {
                        RaycastHit? hidden = First(eye, toward, 200);
                        if (hidden.HasValue && Vector3.Dot(hidden.Value.normal, toward) > 0f) blocked++;
                    }
                    if (Heights[Start] <= 0f || blocked == 5) { Sealed = "the start is sealed inside a solid"; return; }
                    // Breadth-first walk from the start over floor points.
                    Queue<int> pending = new Queue<int>(); Reached[Start] = true; pending.Enqueue(Start); ReachedCount = 1;
                    while (pending.Count > 0)
                    {
                        int index = pending.Dequeue();
                        Vector3 p = Points[index];
                        int cx = Mathf.RoundToInt(p.x / Cell), cz = Mathf.RoundToInt(p.z / Cell);
                        Vector3 from = World(index, origin, frame) + Vector3.up * Heights[index];
                        // Neighbours are every floor level in the eight surrounding cells that has
                        // headroom, lies within MaxRise, and has a clear line between the two
                        // raised eyes.
                        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++) if (dx != 0 || dz != 0)
                        {
                            if (!cells.TryGetValue(Key(cx + dx, cz + dz), out List<int> neighbours)) continue;
                            foreach (int neighbour in neighbours)
                            {
                                if (Reached[neighbour] || Heights[neighbour] <= 0f || Mathf.Abs(Points[neighbour].y - p.y) > MaxRise) continue;
                                if (!Clear(from, World(neighbour, origin, frame) + Vector3.up * Heights[neighbour])) continue;
                                Reached[neighbour] = true; ReachedCount++; pending.Enqueue(neighbour);
                            }
                        }
                    }
                    // A count of one means only the start was reached.
                    if (ReachedCount < 2) Sealed = "the walk reaches no neighbour of the start";
                }
                finally { Physics.queriesHitBackfaces = oldBackfaces; BuildMs = watch.Elapsed.TotalMilliseconds; }
            }

            // Whether a reached sample in or next to the floor point's cell is
            // within MaxRise of it and in clear line of it.
            internal bool Steps(Vector3 floor, Vector3 origin, Quaternion frame)
            {
                // Cells are found by rounding in the frame; every floor level in the 3 by 3 block
                // is tried. The sight line runs at the sample's headroom over both points.
                Vector3 at = Quaternion.Inverse(frame) * (floor - origin);
                int cx = Mathf.RoundToInt(at.x / Cell), cz = Mathf.RoundToInt(at.z / Cell);
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                {
                    if (!cells.TryGetValue(Key(cx + dx, cz + dz), out List<int> samples)) continue;
                    foreach (int index in samples) if (Reached[index] && Mathf.Abs(Points[index].y - at.y) <= MaxRise &&
                        Clear(floor + Vector3.up * Heights[index], World(index, origin, frame) + Vector3.up * Heights[index])) return true;
                }
                return false;
            }
        }

        // Seats the box: level where Supported says so, otherwise leaned onto
        // the plane of a grid of floor samples under it, if that plane is
        // within the allowed tilt and no sample lies above it.
        private static bool Rest(ref Vector3 center, ref Quaternion rotation, Vector3 half,
            HashSet<Collider> own, float tilt, out bool level)
        {
            // Level support is tried first. With no tilt allowed, only level spots are accepted.
            level = Supported(center, half, rotation, own);
            if (level || tilt <= 0f) return level;
            // The lean is capped both by the caller and by the box's tip angle.
            float limit = Mathf.Min(tilt, TiltLimit(half * 2f));
            if (limit <= 0f) return false;
            float from = center.y - half.y - Gap;
            // Samples are searched over a band of range above and below the expected surface; half
            // sizes of .5 give .375 m each way.
            float range = .1f + .55f * Mathf.Max(half.x, half.z);
            // Sides over 2.4 m get five samples instead of four along that axis.
            int xCount = half.x > 1.2f ? 5 : 4, zCount = half.z > 1.2f ? 5 : 4;
            List<Vector3> points = new List<Vector3>();
            for (int x = 0; x < xCount; x++)
                for (int z = 0; z < zCount; z++)
                {
                    Vector3 offset = new Vector3(
                        Mathf.Lerp(-half.x + .02f, half.x - .02f, x / (float)(xCount - 1)), 0f,
                        Mathf.Lerp(-half.z + .02f, half.z - .02f, z / (float)(zCount - 1)));
                    Vector3 column = center + rotation * offset;
                    // The nearest non-ignored hit is taken. A miss, cargo or a rigidbody under any
                    // sample refuses the spot.
                    RaycastHit? hit = Physics.RaycastAll(new Vector3(column.x, from + range, column.z),
                        Vector3.down, range * 2f, ~0, QueryTriggerInteraction.Collide)
                        .Where(h => !Ignored(h.collider, own)).OrderBy(h => h.distance).Cast<RaycastHit?>().FirstOrDefault();
                    if (!hit.HasValue) return false;
                    Collider below = hit.Value.collider;
                    if (Cargo(below) || below.attachedRigidbody) return false;
                    // x and z are offsets in the box's frame; y is world height.
                    points.Add(new Vector3(offset.x, hit.Value.point.y, offset.z));
                }
            if (points.Count < 3) return false;
            // Every triple of samples is tried as a plane, up to 2300 triples for 25 samples.
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                    for (int k = j + 1; k < points.Count; k++)
                    {
                        Vector3 a = points[i], b = points[j], c = points[k];
                        Vector3 normal = Vector3.Cross(b - a, c - a);
                        if (Mathf.Abs(normal.y) < 1e-5f) continue;
                        if (normal.y < 0f) normal = -normal;
                        // u, v and wv are the barycentric weights of the box centre, offset (0,
                        // 0), in the triangle. Each must be at least .1, so the centre lies well
                        // inside the triangle.
                        float denom = (b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z);
                        if (Mathf.Abs(denom) < 1e-6f) continue;
                        float u = (b.x * c.z - c.x * b.z) / denom, v = (c.x * a.z - a.x * c.z) / denom;
                        float wv = 1f - u - v;
                        if (u < .1f || v < .1f || wv < .1f) continue;
                        normal.Normalize();
                        bool touched = true;
                        foreach (Vector3 point in points)
                        {
                            // Every sample must lie at most 2 mm above the plane, so nothing pokes
                            // through, and at most MaxDip below it.
                            float gap = Vector3.Dot(point - a, normal);
                            if (gap > .002f || gap < -CargoPlacement.MaxDip) { touched = false; break; }
                        }
                        if (!touched) continue;
                        // The first plane passing the sample test decides. If it is too steep the
                        // spot fails, without trying other triples.
                        if (Vector3.Angle(normal, Vector3.up) > limit) return false;
                        // Height of the plane under the box centre, from n·(p − a) = 0 at x = z =
                        // 0.
                        float atY = a.y - (normal.x * (0f - a.x) + normal.z * (0f - a.z)) / normal.y;
                        // The normal's x and z are in the box's frame, so they are turned back by
                        // rotation; its y is kept as world up.
                        Vector3 toward = (rotation * new Vector3(normal.x, 0f, normal.z)
                            + Vector3.up * normal.y).normalized;
                        rotation = Quaternion.FromToRotation(Vector3.up, toward) * rotation;
                        // The centre sits Gap plus half the height along the new up from the plane
                        // point under it.
                        center = new Vector3(center.x, atY, center.z) + toward * (Gap + half.y);
                        return true;
                    }
            return false;
        }

        // Places goods over the warehouse floor, trying the market's frame and
        // its two quarter turns. At a calm port the whole order must fit in one
        // turn or nothing is moved; at a rough port the turns are tried in a
        // loop, each taking as many pieces as it can. found receives the most
        // pieces there was room for.
        internal static bool Place(IslandMarket market, List<Good> goods, out int found)
        {
            Quaternion frame = Frame(market);
            List<Good> leftover = new List<Good>(goods);
            found = 0;
            bool placedAny = true;
            Quaternion[] frames = new[] { frame, frame * Quaternion.Euler(0f, 90f, 0f), frame * Quaternion.Euler(0f, -90f, 0f) };
            // Kept so goods that end up unplaced get their rotations back.
            Quaternion[] original = goods.Select(g => g.transform.rotation).ToArray();
            bool rough = Rules.RoughPort(market.GetPortIndex());
            if (!rough)
            {
                foreach (Quaternion axis in frames)
                {
                    // Plan reads the footprint and lay from the goods' current rotations, so they
                    // are turned before each try.
                    foreach (Good good in goods) good.transform.rotation = axis * CargoPlacement.Lay(good);
                    int fits = Plan(market, goods, axis, false, false);
                    // Plan without partial moves nothing unless all fit, so on success the goods
                    // are already in place.
                    if (fits == goods.Count) { found = fits; return true; }
                    found = Math.Max(found, fits);
                }
                for (int i = 0; i < goods.Count; i++) goods[i].transform.rotation = original[i];
                return false;
            }
            // Each pass tries every turn for the pieces still left, and goes on
            // while some turn placed at least one.
            while (leftover.Count > 0 && placedAny)
            {
                placedAny = false;
                foreach (Quaternion axis in frames)
                {
                    if (leftover.Count == 0) break;
                    foreach (Good good in leftover) good.transform.rotation = axis * CargoPlacement.Lay(good);
                    // Plan places from the front of the list, so the first fits entries are the
                    // ones placed.
                    int fits = Plan(market, leftover, axis, rough, true);
                    if (fits > 0) { found += fits; leftover.RemoveRange(0, fits); placedAny = true; }
                }
            }
            // leftover keeps the list's order, so the unplaced goods are the last leftover.Count
            // of goods.
            for (int i = goods.Count - leftover.Count; i < goods.Count; i++) goods[i].transform.rotation = original[i];
            return leftover.Count == 0;
        }

        // Puts a good just above the market's origin, laid in the market's frame.
        internal static void Drop(IslandMarket market, Good good)
        {
            // One metre above the origin. SyncTransforms makes the colliders follow before the
            // next physics query.
            good.transform.SetPositionAndRotation(market.transform.position + Vector3.up, Frame(market) * Lay(good));
            Physics.SyncTransforms();
            WaterEntry.CoverDropWatcher.Attach(good.GetComponent<ShipItem>());
        }

        // Places goods on the given wharf areas in turn, each area taking what
        // it can. The whole order is tried at three turns of the areas'
        // frames; found receives the most pieces any turn had room for.
        internal static bool PlaceOnWharf(IslandMarket market, List<Good> goods, BoxCollider[] areas, Vector3[] origins, out int found)
        {
            found = 0;
            // Only positions are saved and restored between turns.
            List<Vector3> start = goods.Select(g => g.transform.position).ToList();
            int n = areas.Length;
            try
            {
                for (int axisTurn = 0; axisTurn < 3; axisTurn++)
                {
                    List<Good> leftover = new List<Good>(goods);
                    int total = 0;
                    // Areas are filled in order, each taking what it can of what is left.
                    for (int a = 0; a < n && leftover.Count > 0; a++)
                    {
                        Quaternion basis = areas[a].transform.rotation;
                        float tilt = 0f;
                        int turn = axisTurn == 1 ? 90 : axisTurn == 2 ? -90 : 0;
                        Quaternion axis = basis * Quaternion.Euler(tilt, turn, 0);
                        foreach (Good good in leftover) good.transform.rotation = axis * CargoPlacement.Lay(good);
                        // Plan and Walk read these, so Plan works in this area from this origin
                        // with no walk check.
                        WharfArea = areas[a]; WharfOrigin = origins[a];
                        int fits = Plan(market, leftover, axis, false, true);
                        total += fits;
                        leftover.RemoveRange(0, fits);
                    }
                    found = Math.Max(found, total);
                    if (leftover.Count == 0) return true;
                    // A failed turn leaves the pieces it placed where they
                    // were put: move them back.
                    for (int i = 0; i < goods.Count; i++) goods[i].transform.position = start[i];
                    Physics.SyncTransforms();
                }
                return false;
            }
            finally { WharfArea = null; }
        }

        // The packing: finds spots on the floor of the area (the warehouse's,
        // or the wharf area being filled) and on top of resting cargo and of
        // pieces it placed, and returns how many pieces from the front of the
        // list have a spot. Floor spots come first, nearest the origin first;
        // a finer sweep over the area follows when the grid runs out. Unless
        // partial, nothing is moved when not every piece fits.
        private static int Plan(IslandMarket market, List<Good> goods, Quaternion rotation, bool rough, bool partial)
        {
            // A rough port takes floor up to MaxTilt; a calm one only about 11.5 degrees.
            float gripNormal = rough ? FloorNormal : .98f;
            float stackNormal = .98f;
            float maxStack = rough ? CargoPlacement.MaxStack : float.PositiveInfinity;
            BoxCollider area = market.GetWarehouseArea().GetComponent<BoxCollider>();
            if (WharfArea) area = WharfArea;
            if (!area) throw new InvalidOperationException("Warehouse placement area unavailable");
            // Colliders must follow the turns just given to the goods.
            Physics.SyncTransforms();
            // The goods being placed: rays pass through their colliders.
            HashSet<Collider> own = new HashSet<Collider>(goods.SelectMany(g => g.GetComponentsInChildren<Collider>()));
            Vector3 origin = market.transform.position;
            if (WharfArea) origin = WharfOrigin;
            var walk = Walk(market);
            float sea = Crest.OceanRenderer.Instance ? Crest.OceanRenderer.Instance.transform.position.y : float.NegativeInfinity;
            // Every piece is packed with the first good's footprint and lay.
            Bounds footprint = Footprint(goods[0], rotation);
            Vector3 half = footprint.extents;
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 min = Vector3.one * float.PositiveInfinity, max = Vector3.one * float.NegativeInfinity;
            // Area corners in the rotation's frame, relative to the origin.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = inverse * (area.transform.TransformPoint(area.center + Vector3.Scale(area.size * .5f, Corner(i))) - origin);
                min = Vector3.Min(min, corner); max = Vector3.Max(max, corner);
            }
            // Grid step is the footprint plus Gap, at least .1: a 1.2 by .8 footprint gives 1.23
            // by .83.
            float cellX = Mathf.Max(.1f, footprint.size.x + Gap), cellZ = Mathf.Max(.1f, footprint.size.z + Gap);
            // Grid indices whose whole box stays in the area, on a grid anchored at the origin.
            // min.x of −5 with half .6 and step 1.23 gives ceil(−3.58) = −3.
            int firstX = Mathf.CeilToInt((min.x + half.x) / cellX);
            int lastX = Mathf.FloorToInt((max.x - half.x) / cellX);
            int firstZ = Mathf.CeilToInt((min.z + half.z) / cellZ);
            int lastZ = Mathf.FloorToInt((max.z - half.z) / cellZ);
            List<Candidate> floor = new List<Candidate>(), stacks = new List<Candidate>();
            for (int z = firstZ; z <= lastZ; z++)
                for (int x = firstX; x <= lastX; x++)
                {
                    Vector3 at = origin + rotation * new Vector3(x * cellX, 0f, z * cellZ);
                    Vector3 top = new Vector3(at.x, origin.y + .1f, at.z);
                    // The floor ray starts .1 above the origin's height, so floor higher than that
                    // is not seen. It reaches at least 4 m down, or 1 m past the area's bottom.
                    float depth = Mathf.Max(4f, top.y - area.bounds.min.y + 1f);
                    foreach (RaycastHit hit in Physics.RaycastAll(top, Vector3.down, depth, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
                    {
                        if (Ignored(hit.collider, own) || Cargo(hit.collider) || hit.collider.attachedRigidbody || hit.normal.y < gripNormal)
                            continue;
                        floor.Add(new Candidate { Center = new Vector3(at.x, hit.point.y + Gap + half.y, at.z) });
                        break;
                    }
                    top.y = area.bounds.max.y + .1f;
                    // This ray keeps all hits, not just the first, so every resting cargo top in
                    // the column becomes a stack spot.
                    foreach (RaycastHit hit in Physics.RaycastAll(top, Vector3.down, area.bounds.size.y + .2f, ~0, QueryTriggerInteraction.Collide))
                        if (!Ignored(hit.collider, own) && StableCargo(hit.collider) && hit.normal.y > stackNormal)
                            stacks.Add(new Candidate { Center = new Vector3(at.x, hit.point.y + Gap + half.y, at.z), Stack = true });
                }
            floor = floor.OrderBy(c => (c.Center - origin).sqrMagnitude).ToList();
            List<Vector3> centers = new List<Vector3>();
            List<Quaternion> turns = new List<Quaternion>();
            // The floor level the finer sweep's height map grows from.
            Vector3? seed = floor.Count > 0 ? floor[0].Center - Vector3.up * (Gap + half.y) : (Vector3?)null;
            if (!seed.HasValue)
            {
                // Fallback seed: the first usable floor under the origin.
                float depth = Mathf.Max(4f, origin.y - area.bounds.min.y + 1f);
                foreach (RaycastHit hit in Physics.RaycastAll(origin + Vector3.up * .1f, Vector3.down, depth, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    if (Ignored(hit.collider, own) || Cargo(hit.collider) || hit.collider.attachedRigidbody || hit.normal.y < gripNormal)
                        continue;
                    seed = hit.point;
                    break;
                }
            }
            bool swept = false, sorted = false;
            // A laid good has a non-identity lay turn.
            bool lie = Lay(goods[0]) != Quaternion.identity;
            int next = 0;
            float tilt = RestTilt(rough, lie);
            // Runs while grid floor spots remain, any stack spot remains, or the finer sweep has
            // not run.
            while (next < floor.Count || stacks.Count > 0 || !swept)
            {
                if (next == floor.Count && !swept)
                {
                    // Pieces laid on their side fill their reserved layers
                    // before the finer sweep looks for more floor.
                    if (!lie || !stacks.Exists(c => c.ReservedSupport && c.Layer < LieLayers))
                    {
                        swept = true;
                        floor.Clear();
                        next = 0;
                        // Without a seed there is no height map, and only direct rays find floor.
                        FloorMap map = seed.HasValue ? new FloorMap(origin, rotation, min, max, seed.Value, own) : null;
                        float x0 = min.x + half.x + .006f, x1 = max.x - half.x - .006f;
                        float z0 = min.z + half.z + .006f, z1 = max.z - half.z - .006f;
                        // Samples at a quarter of the grid step: a 10 m span with a 1.23 step
                        // gives 33 steps, 34 samples.
                        int xSteps = Mathf.Max(1, Mathf.CeilToInt((x1 - x0) / (cellX * .25f)));
                        int zSteps = Mathf.Max(1, Mathf.CeilToInt((z1 - z0) / (cellZ * .25f)));
                        for (int zi = 0; zi <= zSteps && z1 >= z0; zi++)
                            for (int xi = 0; xi <= xSteps && x1 >= x0; xi++)
                            {
                                Vector3 at = origin + rotation * new Vector3(
                                    Mathf.Lerp(x0, x1, (float)xi / xSteps), 0f, Mathf.Lerp(z0, z1, (float)zi / zSteps));
                                float height = 0f;
                                // The height map's value is raised to the direct ray's hit when
                                // that is higher.
                                bool grounded = map != null && map.Height(at, out height);
                                Vector3 top = new Vector3(at.x, origin.y + .1f, at.z);
                                float depth = Mathf.Max(4f, top.y - area.bounds.min.y + 1f);
                                foreach (RaycastHit hit in Physics.RaycastAll(top, Vector3.down, depth, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
                                {
                                    if (Ignored(hit.collider, own) || Cargo(hit.collider) || hit.collider.attachedRigidbody || hit.normal.y < gripNormal)
                                        continue;
                                    if (!grounded || hit.point.y > height) height = hit.point.y;
                                    grounded = true;
                                    break;
                                }
                                if (grounded)
                                    floor.Add(new Candidate { Center = new Vector3(at.x, height + Gap + half.y, at.z) });
                                top.y = area.bounds.max.y + .1f;
                                foreach (RaycastHit hit in Physics.RaycastAll(top, Vector3.down, area.bounds.size.y + .2f, ~0, QueryTriggerInteraction.Collide))
                                    if (!Ignored(hit.collider, own) && StableCargo(hit.collider) && hit.normal.y > stackNormal)
                                        stacks.Add(new Candidate { Center = new Vector3(at.x, hit.point.y + Gap + half.y, at.z), Stack = true });
                            }
                        floor = floor.OrderBy(c => (c.Center - origin).sqrMagnitude).ToList();
                        // Nothing left to try ends the search.
                        if (floor.Count == 0 && stacks.Count == 0) break;
                    }
                }

                Candidate candidate;
                if (next < floor.Count) candidate = floor[next++];
                else
                {
                    // Stacks are taken lowest first, then nearest the origin.
                    if (!sorted)
                    {
                        stacks = stacks.OrderByDescending(c => c.Center.y)
                            .ThenByDescending(c => (c.Center - origin).sqrMagnitude).ToList();
                        sorted = true;
                    }
                    // Before the sweep, laid pieces take the lowest and nearest reserved spot
                    // under LieLayers, which the check above guarantees exists.
                    int pick = lie && !swept
                        ? stacks.FindLastIndex(c => c.ReservedSupport && c.Layer < LieLayers)
                        : stacks.Count - 1;
                    candidate = stacks[pick];
                    stacks.RemoveAt(pick);
                }

                Vector3 center = candidate.Center;
                Quaternion turn = rotation;
                // A stack spot too high above the ground is dropped.
                if (candidate.Stack && maxStack < float.PositiveInfinity && AboveGround(center, half.y, own) > maxStack)
                    continue;
                bool level = true;
                // Reserved spots skip Rest and keep level true, so they reserve the layer above in
                // turn.
                if (!candidate.ReservedSupport && !Rest(ref center, ref turn, half, own, tilt, out level))
                    continue;
                Vector3 extent = Extent(turn, rotation, footprint.size);
                // A bottom below sea level is rejected; with no ocean, sea is negative infinity.
                // Inside allows 5 mm past the footprint.
                if (center.y - extent.y - Gap < sea || !Inside(area, center, half + Vector3.one * .005f, turn) ||
                    InHidden(market, center))
                    continue;
                bool clear = true;
                // Boxes overlap when, along all three axes, the centres are closer than their
                // summed extents plus Gap. Two upright 1 m boxes 1.02 m apart in x, with equal y
                // and z, overlap, since 1.02 < 1.0299.
                for (int i = 0; i < centers.Count; i++)
                {
                    Vector3 apart = inverse * (center - centers[i]);
                    Vector3 reach = extent + Extent(turns[i], rotation, footprint.size);
                    if (Mathf.Abs(apart.x) < reach.x + Gap - .0001f && Mathf.Abs(apart.y) < reach.y + Gap - .0001f &&
                        Mathf.Abs(apart.z) < reach.z + Gap - .0001f)
                    {
                        clear = false;
                        break;
                    }
                }
                if (!clear) continue;
                // The probe box is Gap less 5 mm wider each side and 5 mm taller. Own colliders
                // still sit at their old places and are skipped, as is the area. A solid collider
                // or any cargo collider blocks the spot.
                foreach (Collider other in Physics.OverlapBox(center, half + new Vector3(Gap - .005f, .005f, Gap - .005f), turn, ~0, QueryTriggerInteraction.Collide))
                {
                    if (own.Contains(other) || other == area) continue;
                    if (!other.isTrigger || Cargo(other)) { clear = false; break; }
                }
                if (!clear) continue;
                if (walk != null && !Reachable(market, walk, center)) continue;
                centers.Add(center);
                turns.Add(turn);
                // Stops once every piece has a spot.
                if (centers.Count == goods.Count) break;
                // A piece standing level reserves the spot on top of it.
                if (level)
                {
                    stacks.Add(new Candidate
                    {
                        Center = center + Vector3.up * (footprint.size.y + Gap),
                        ReservedSupport = true,
                        Stack = true,
                        Layer = candidate.Layer + 1
                    });
                    // The new spot must be sorted into the stack list before the next pick.
                    sorted = false;
                }
            }
            // Without partial, a short plan returns its count and moves nothing.
            if (!partial && centers.Count < goods.Count) return centers.Count;
            for (int i = 0; i < centers.Count; i++)
                goods[i].transform.SetPositionAndRotation(centers[i] - turns[i] * footprint.center, turns[i] * Lay(goods[i]));
            Physics.SyncTransforms();
            for (int i = 0; i < centers.Count; i++)
                WaterEntry.CoverDropWatcher.Attach(goods[i].GetComponent<ShipItem>());
            return centers.Count;
        }
    }
}
