// CargoPlacement — stacking, sloped and walk checked cargo placement
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Crest;

namespace EconomyOverhaul
{
    /// <summary>
    /// Plans cargo spots inside a market's warehouse box. Place tries up to three turns of the
    /// market frame, Plan gathers floor and stack candidates by raycasts and tests each one, and
    /// the shared tables near the end tune which ports rest sets on slopes, hide zones, cap stacks
    /// and limit tilt.
    /// </summary>
    internal static class CargoPlacement
    {
        /// <summary>
        /// Clearance in world units kept between a set and whatever it rests on or stands beside.
        /// Centers are lifted by Gap plus half height, and grid steps add Gap to each footprint
        /// side.
        /// </summary>
        internal const float Gap = 0.03f;

        // the box around every collider of a good, measured in the given rotation's frame
        internal static Bounds Footprint(Good good, Quaternion rotation)
        {
            // found records whether the box has been seeded. Without it the default Bounds at the
            // origin would be encapsulated, and the box would always stretch to the good's pivot.
            var found = false;
            var bounds = new Bounds();
            // Corners are turned back by the inverse, so the box comes out axis aligned in the
            // placement frame rather than in world space.
            var inverse = Quaternion.Inverse(rotation);
            foreach (var collider in good.GetComponentsInChildren<Collider>())
            {
                Bounds local;
                switch (collider)
                {
                    case null:
                        throw new InvalidOperationException("Unsupported cargo shape");
                    case BoxCollider box:
                        local = new Bounds(box.center, box.size);
                        break;
                    // A mesh collider without a shared mesh fails this guard and falls through to
                    // the default case, which throws like any collider type not listed.
                    case MeshCollider mesh when mesh.sharedMesh:
                        local = mesh.sharedMesh.bounds;
                        break;
                    case SphereCollider sphere:
                        local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2);
                        break;
                    case CapsuleCollider capsule:
                        // The capsule's box is its diameter on every axis, stretched along its
                        // direction axis to the height when the height is larger. For example,
                        // radius 0.2 and height 1 along y give 0.4 by 1 by 0.4.
                        var size = Vector3.one * capsule.radius * 2;
                        size[capsule.direction] = Mathf.Max(capsule.height, size[capsule.direction]);
                        local = new Bounds(capsule.center, size);
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported cargo shape");
                }

                for (var i = 0; i < 8; i++)
                {
                    // Each local corner goes to world space through the collider's own transform,
                    // then is taken relative to the good's pivot. The box therefore includes child
                    // offsets and scale.
                    var point = local.center + Vector3.Scale(local.extents, Corner(i));
                    point = inverse * (collider.transform.TransformPoint(point) - good.transform.position);
                    if (!found)
                    {
                        // the first corner seeds the box's zero size, later corners grow it to cover all eight
                        bounds = new Bounds(point, Vector3.zero);
                        found = true;
                        continue;
                    }

                    bounds.Encapsulate(point);
                }
            }

            // A good with no colliders at all leaves found false.
            if (!found)
            {
                throw new InvalidOperationException("Cargo shape unavailable");
            }

            // The box is relative to the good's position. Plan later subtracts its turned center
            // so the pivot lands where the box center should be.
            return bounds;
        }

        // eight sign triples: the corners of an axis-aligned box, taken before the turn
        private static Vector3 Corner(int i) => new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);

        // after the turn each corner lands in the area's frame and must sit inside its half extents
        internal static bool Inside(BoxCollider area, Vector3 center, Vector3 half, Quaternion rotation)
        {
            for (var i = 0; i < 8; i++)
            {
                // Each corner is taken into the area's local space and measured from the area's
                // center. A rotated or scaled area is thus tested by its own box, not by its world
                // bounds.
                var local = area.transform.InverseTransformPoint(center + rotation * Vector3.Scale(half, Corner(i))) - area.center;
                if (Mathf.Abs(local.x) > area.size.x * 0.5f || Mathf.Abs(local.y) > area.size.y * 0.5f || Mathf.Abs(local.z) > area.size.z * 0.5f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A collider counts as cargo when any parent carries a ShipItem or an ItemRigidbody.
        /// </summary>
        private static bool Cargo(Collider c) => c.GetComponentInParent<ShipItem>() || c.GetComponentInParent<ItemRigidbody>();

        // height of the set's lower face above the first non-cargo surface below it
        private static float AboveGround(Vector3 center, float halfHeight, HashSet<Collider> own)
        {
            // center2 is the set's lower face lowered by Gap, the height a supporting surface
            // would have. The ray starts 0.01 above it so a surface lying exactly there is still
            // hit.
            var center2 = center - Vector3.up * (halfHeight + Gap);
            var point = center2 + Vector3.up * (0.01f);
            // Hits are sorted because RaycastAll gives no fixed order. Own colliders and cargo are
            // skipped, so the result measures down through any stack to the nearest floor. With no
            // such surface within 30 units the height is infinite, which any finite MaxStack
            // rejects.
            foreach (var hit in Physics.RaycastAll(point, Vector3.down, 30, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (!own.Contains(hit.collider) && !Cargo(hit.collider))
                {
                    return center2.y - hit.point.y;
                }
            }

            return float.PositiveInfinity;
        }

        /// <summary>
        /// Own colliders are always ignored. Triggers are ignored unless they belong to cargo, so a
        /// cargo trigger still blocks or supports.
        /// </summary>
        private static bool Ignored(Collider c, HashSet<Collider> own) => own.Contains(c) || (c.isTrigger && !Cargo(c));

        // cargo the game is moving, or carried, does not count as a surface to rest on
        private static bool StableCargo(Collider c)
        {
            if (!Cargo(c))
            {
                return false;
            }

            // The item and its body are looked up from either side, so the checks below work
            // whether the collider sits under the ShipItem or under the ItemRigidbody.
            var item = c.GetComponentInParent<ShipItem>();
            var rb = item ? item.GetItemRigidbody() : c.GetComponentInParent<ItemRigidbody>();
            if (!item && rb)
            {
                item = rb.GetShipItem();
            }

            if (item)
            {
                // A held item, or one whose inventory slot index is 100 or more, is not a surface
                // to rest on.
                if (item.held || item.GetCurrentInventorySlot() >= 100)
                {
                    return false;
                }
            }

            // Without an ItemRigidbody the collider's attached rigidbody is used. A kinematic
            // body, or no body at all, counts as steady.
            var body = rb ? rb.GetBody() : c.attachedRigidbody;
            if (body && !body.isKinematic)
            {
                // Both squared speeds must be below 0.04, that is a linear speed under 0.2 and an
                // angular speed under 0.2 radians per second.
                return body.velocity.sqrMagnitude < 0.04f && body.angularVelocity.sqrMagnitude < 0.04f;
            }

            return true;
        }

        // four corner rays and one at the middle: each must find a level, close and steady face under the set
        private static bool Supported(Vector3 center, Vector3 half, Quaternion rotation, HashSet<Collider> own)
        {
            // plane is the height the supporting surface should have: the lower face minus Gap.
            var plane = center.y - half.y - Gap;
            for (var i = 0; i < 5; i++)
            {
                // For i from 0 to 3, the two low bits pick one of the four corners, inset 0.005
                // inside the edges. For i equal to 4 the ray is at the middle.
                var s = i == 4 ? Vector3.zero : new Vector3((i & 1) == 0 ? -half.x + 0.005f : half.x - 0.005f, 0, (i & 2) == 0 ? -half.z + 0.005f : half.z - 0.005f);
                var p = center + rotation * s;
                // Each ray starts 0.06 above the plane and runs 0.12, so only surfaces within 0.06
                // of the plane are seen. The nearest of them must then lie within 0.025.
                p.y = plane + 0.06f;

                // Triggers are collided so that cargo triggers count; Ignored then drops own
                // colliders and non-cargo triggers.
                var hits = (from h in Physics.RaycastAll(p, Vector3.down, 0.12f, -1, QueryTriggerInteraction.Collide) where !Ignored(h.collider, own) orderby h.distance select h).ToArray();
                if (hits.Length == 0)
                {
                    return false;
                }

                var nearest = hits[0];
                // The nearest face must be nearly level (normal y at least 0.98) and close to the
                // plane. It must also be either steady cargo or a collider with no rigidbody.
                if (nearest.normal.y >= 0.98f && Mathf.Abs(nearest.point.y - plane) <= 0.025f && (Cargo(nearest.collider) ? StableCargo(nearest.collider) : !nearest.collider.attachedRigidbody))
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Tests the center against the port's hidden rectangles. These are given in the market
        /// frame's x and z, with the market's position as origin; a port with no entry has no
        /// hidden zones.
        /// </summary>
        internal static bool InHidden(IslandMarket market, Vector3 center)
        {
            if (!Hidden.TryGetValue(market.GetPortIndex(), out var rects))
            {
                return false;
            }

            var local = Quaternion.Inverse(Frame(market)) * (center - market.transform.position);
            return rects.Any(a => a.Contains(new Vector2(local.x, local.z)));
        }

        /// <summary>
        /// Floor steepness threshold for rough ports, the cosine of MaxTilt: 0.866 at the default
        /// 30 degrees.
        /// </summary>
        private static float FloorNormal => Mathf.Cos(MaxTilt * Mathf.Deg2Rad);

        // the steepest tilt a set of this size takes before it would tip, capped by MaxTilt
        internal static float TiltLimit(Vector3 size)
        {
            // The tip angle is the angle whose tangent is the narrower base side over the height,
            // less TipMargin. For example, size 1 by 2 by 1 gives atan2(1,2) = 26.6, minus 4 =
            // 22.6 degrees; size 2 by 1 by 2 gives 59.4, capped at 30. A result at or below zero
            // forbids any tilt.
            return Mathf.Min(MaxTilt, Mathf.Atan2(Mathf.Min(size.x, size.z), size.y) * Mathf.Rad2Deg - TipMargin);
        }

        /// <summary>
        /// Finds where a set can rest. A set fully borne by Supported stays as it is, with level
        /// true. Only rough ports go on to fit a plane to the ground, moving center and rotation
        /// onto it with level false. Returns false when no pose is found.
        /// </summary>
        private static bool Rest(ref Vector3 center, ref Quaternion rotation, Vector3 half, HashSet<Collider> own, bool rough, out bool level)
        {
            level = Supported(center, half, rotation, own);
            if (level || !rough)
            {
                return level;
            }

            var limit = TiltLimit(half * 2);
            if (limit <= 0)
            {
                return false;
            }

            var bottom = center.y - half.y - Gap;
            // reach is how far above and below the lower face each ground ray looks. For example,
            // half extents of 0.5 give 0.1 plus 0.275, which is 0.375.
            var reach = 0.1f + 0.55f * Mathf.Max(half.x, half.z);
            // a grid of ground samples under the footprint
            var columns = half.x > 1.2f ? 5 : 4;
            // A side longer than 2.4 gets five samples, a shorter one four. A 1 by 3 footprint
            // therefore gives 4 by 5, that is 20 samples.
            var rows = half.z > 1.2f ? 5 : 4;
            var points = new List<Vector3>();
            for (var i = 0; i < columns; i++)
            {
                for (var j = 0; j < rows; j++)
                {
                    // Samples run from 0.02 inside one edge to 0.02 inside the other. Their x and
                    // z stay in the set's own frame, while y becomes the world height of the hit.
                    var local = new Vector3(Mathf.Lerp(-half.x + 0.02f, half.x - 0.02f, i / (columns - 1f)), 0, Mathf.Lerp(-half.z + 0.02f, half.z - 0.02f, j / (rows - 1f)));
                    var p = center + rotation * local;
                    var start = new Vector3(p.x, bottom + reach, p.z);

                    // Casting each hit to a nullable lets FirstOrDefault yield null when every hit
                    // is ignored. One sample with no ground fails the whole pose.
                    var hit = Physics.RaycastAll(start, Vector3.down, reach * 2, -1, QueryTriggerInteraction.Collide).Where(h => !Ignored(h.collider, own)).OrderBy(h => h.distance).Select(h => (RaycastHit?)h).FirstOrDefault();
                    if (!hit.HasValue)
                    {
                        return false;
                    }

                    var hitCollider = hit.Value.collider;
                    if (Cargo(hitCollider) || hitCollider.attachedRigidbody)
                    {
                        // a tilted set rests only on solid ground, never on other cargo or moving bodies
                        return false;
                    }

                    points.Add(new Vector3(local.x, hit.Value.point.y, local.z));
                }
            }

            // With at least four samples per axis there are at least 16 points here, so this
            // guards the triple loops below.
            if (points.Count < 3)
            {
                return false;
            }

            // Every triple of samples is tried as a candidate plane, 560 triples for 16 points.
            // The first triple that passes every test decides the pose.
            for (var a = 0; a < points.Count; a++)
            {
                for (var b = a + 1; b < points.Count; b++)
                {
                    for (var c = b + 1; c < points.Count; c++)
                    {
                        var q = points[a];
                        var r = points[b];
                        var s = points[c];
                        // The cross product's y is zero when the three points line up in x and z;
                        // such a triple gives no plane over the footprint.
                        var normal = Vector3.Cross(r - q, s - q);
                        if (Mathf.Abs(normal.y) < 0.00001f)
                        {
                            continue;
                        }

                        // The normal is turned to point upward, whatever order the three points
                        // came in.
                        if (normal.y < 0)
                        {
                            normal = -normal;
                        }

                        // barycentric weights of the footprint's middle decide whether it falls well inside the sampled triangle
                        var den = (r.x - q.x) * (s.z - q.z) - (s.x - q.x) * (r.z - q.z);
                        if (Mathf.Abs(den) < 0.000001f)
                        {
                            continue;
                        }

                        // The three weights are those of the footprint's middle, local point
                        // (0,0), against the three samples. All must be at least 0.1, so the
                        // middle lies inside the triangle and clear of its edges.
                        var wr = (r.x * s.z - s.x * r.z) / den;
                        var ws = (s.x * q.z - q.x * s.z) / den;
                        var wq = 1 - wr - ws;
                        if (wr < 0.1f || ws < 0.1f || wq < 0.1f)
                        {
                            continue;
                        }

                        // every sample must lie on or under the plane, none deeper than MaxDip
                        normal.Normalize();
                        var fits = true;
                        var nA = normal;
                        foreach (var p in points)
                        {
                            var dist = Vector3.Dot(p - q, nA);
                            // A sample more than 0.002 above the plane would poke into the set.
                            // One more than MaxDip below leaves the set hanging over a hole.
                            if (dist > 0.002f || dist < -MaxDip)
                            {
                                fits = false;
                                break;
                            }
                        }

                        if (!fits)
                        {
                            continue;
                        }

                        // The first plane that fits decides. If it is steeper than this size's
                        // tilt limit, the whole rest fails rather than trying another triple.
                        if (Vector3.Angle(normal, Vector3.up) > limit)
                        {
                            return false;
                        }

                        // height is the plane's world y under the footprint's middle, solved from
                        // the plane through q at local x and z of zero.
                        var height = q.y - (normal.x * (0 - q.x) + normal.z * (0 - q.z)) / normal.y;
                        // The normal's x and z are in the set's frame, so only they are turned by
                        // rotation. Its y is kept, giving the world direction the set's up should
                        // take.
                        var direction = (rotation * new Vector3(normal.x, 0, normal.z) + Vector3.up * normal.y).normalized;
                        rotation = Quaternion.FromToRotation(Vector3.up, direction) * rotation;
                        // The center moves to the plane point under the middle and is lifted along
                        // the new up by Gap plus half height. The lower face then sits Gap off the
                        // slope.
                        center = new Vector3(center.x, height, center.z) + direction * (Gap + half.y);
                        return true;
                    }
                }
            }

            return false;
        }

        // half extents of a turned box, measured along the frame's axes
        private static Vector3 Extent(Quaternion rotation, Quaternion frame, Vector3 size)
        {
            // Each size axis is turned into the frame and halved, and the absolute parts are
            // summed. For example, size 2 by 1 by 1 turned 90 degrees about y gives half extents
            // 0.5, 0.5, 1.
            var local = Quaternion.Inverse(frame) * rotation;
            var total = Vector3.zero;
            for (var axis = 0; axis < 3; axis++)
            {
                var world = local * new Vector3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0) * size[axis] * 0.5f;
                total += new Vector3(Mathf.Abs(world.x), Mathf.Abs(world.y), Mathf.Abs(world.z));
            }

            return total;
        }

        // the market's walk map, built once per market; null where it could not be built
        internal static WalkMap Walk(IslandMarket market)
        {
            // Failed maps are cached too, so each market's walk map is built and logged only once.
            if (!Walks.TryGetValue(market, out var walk))
            {
                var name = "port " + market.GetPortIndex() + (market.GetPort() ? " " + market.GetPort().GetPortName() : "");
                try
                {
                    // Any exception while building becomes a failed map that carries the
                    // exception's message.
                    walk = new WalkMap(market, market.GetWarehouseArea().GetComponent<BoxCollider>());
                }
                catch (Exception e)
                {
                    walk = WalkMap.Failed("the walk map failed: " + e.Message);
                }

                Walks[market] = walk;
                if (walk.Sealed != null)
                {
                    Plugin.Log?.LogWarning("Warehouse walk map, " + name + ": " + walk.Sealed + "; cargo placed as before at this port");
                }
                else
                {
                    Plugin.Log?.LogInfo("Warehouse walk map, " + name + ": " + walk.ReachedCount + " of " + walk.Points.Count + " floor points reached from the market's origin, made in " + walk.BuildMs.ToString("F0") + " ms");
                }
            }

            // A failed map comes back as null, and Plan then skips reach checks at this port.
            return walk.Sealed != null ? null : walk;
        }

        internal static bool Reachable(IslandMarket market, WalkMap walk, Vector3 center)
        {
            // Back faces are switched on so a center inside a solid hits that solid's inner face.
            // The old setting is restored in finally, even if a cast throws.
            var backfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                var hit = WalkMap.First(center, Vector3.down, 100);
                // A hit whose normal points down is the inside of a solid, and a floor steeper
                // than WalkNormal cannot be walked on. Either one makes the spot unreachable.
                if (!hit.HasValue || Vector3.Dot(hit.Value.normal, Vector3.down) > 0 || hit.Value.normal.y < WalkMap.WalkNormal)
                {
                    return false;
                }

                // The floor point under the center must border a point the walk map reached.
                return walk.Steps(hit.Value.point, market.transform.position, Frame(market));
            }
            finally
            {
                Physics.queriesHitBackfaces = backfaces;
            }
        }

        // the market's rotation, or its heading kept level where the market is tipped
        internal static Quaternion Frame(IslandMarket market)
        {
            var transform = market.transform;
            // A market whose up axis is within the threshold of world up keeps its full rotation.
            if (Vector3.Dot(transform.up, Vector3.up) > 0.9999f)
            {
                return transform.rotation;
            }

            // Otherwise the heading is the forward axis flattened onto the horizontal. When
            // forward is nearly vertical (flattened length under 0.5), the flattened up axis
            // serves as the heading instead.
            var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.25f)
            {
                forward = Vector3.ProjectOnPlane(transform.up, Vector3.up);
            }

            return Quaternion.LookRotation(forward.normalized, Vector3.up);
        }

        /// <summary>
        /// Returns true when every good has a spot. found reports how many were placed; for ports
        /// not in RoughPorts it is the best count among the turns tried.
        /// </summary>
        internal static bool Place(IslandMarket market, List<Good> goods, out int found)
        {
            var frame = Frame(market);
            var pending = new List<Good>(goods);
            found = 0;
            // Three turns are tried in order: the market frame, then a quarter turn each way.
            var frames = new[] { frame, frame * Quaternion.Euler(0f, 90f, 0f), frame * Quaternion.Euler(0f, -90f, 0f) };
            var rough = RoughPorts.Contains(market.GetPortIndex());
            if (!rough)
            {
                // the whole order in one turn, or nothing
                foreach (var rotation in frames)
                {
                    foreach (var good in goods)
                    {
                        // Goods are turned before Plan because Footprint measures their colliders
                        // in world space. The turn must already be set for the box to come out in
                        // that turn's frame.
                        good.transform.rotation = rotation;
                    }

                    // With partial placement off, Plan moves nothing unless all goods fit.
                    var placed = Plan(market, goods, rotation, false, false);
                    if (placed == goods.Count)
                    {
                        found = placed;
                        return true;
                    }

                    found = Math.Max(found, placed);
                }

                return false;
            }

            // rough ports place what fits in each turn and try the rest again while any pass makes progress
            var progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (var rotation in frames)
                {
                    if (pending.Count == 0)
                    {
                        break;
                    }

                    foreach (var good in pending)
                    {
                        good.transform.rotation = rotation;
                    }

                    // Plan fills goods from the start of the list in order, which is why the first
                    // placed entries are the ones removed.
                    var placed = Plan(market, pending, rotation, rough, true);
                    if (placed > 0)
                    {
                        found += placed;
                        pending.RemoveRange(0, placed);
                        progress = true;
                    }
                }
            }

            return pending.Count == 0;
        }

        internal static void Drop(IslandMarket market, Good good)
        {
            // The good is set one unit above the market origin, in the market frame. Transforms
            // are synced so physics sees the good before the watcher is attached.
            good.transform.SetPositionAndRotation(market.transform.position + Vector3.up * 1, Frame(market));
            Physics.SyncTransforms();
            CoverDropWatcher.Attach(good.GetComponent<ShipItem>());
        }

        /// <summary>
        /// Collects candidate centers and tests each in turn: resting pose, sea level, area box,
        /// hidden zones, spacing from sets already planned, overlap with the scene, and walk reach.
        /// Goods move only after planning, and only if all fit or allowPartial is set. Returns how
        /// many spots were found.
        /// </summary>
        private static int Plan(IslandMarket market, List<Good> goods, Quaternion rotation, bool rough, bool allowPartial)
        {
            // Rough ports accept floor as steep as MaxTilt allows and cap stacks at MaxStack.
            // Other ports need nearly level floor and stack without limit.
            var floorNormal = rough ? FloorNormal : 0.98f;
            var stackNormal = 0.98f;
            var maxStack = rough ? MaxStack : float.PositiveInfinity;
            var area = market.GetWarehouseArea().GetComponent<BoxCollider>();
            if (!area)
            {
                throw new InvalidOperationException("Warehouse placement area unavailable");
            }

            // Syncing first lets raycasts and overlaps see the goods in the turn Place just gave
            // them.
            Physics.SyncTransforms();
            // Every collider of every good is collected, so the goods never block or support their
            // own planning.
            var own = new HashSet<Collider>(goods.SelectMany(g => g.GetComponentsInChildren<Collider>()));
            var origin = market.transform.position;
            var walk = Walk(market);
            // Without an ocean the sea height is minus infinity, so the sea test never rejects.
            var sea = OceanRenderer.Instance ? OceanRenderer.Instance.transform.position.y : float.NegativeInfinity;
            // The first good's box stands for every good in the list.
            var footprint = Footprint(goods[0], rotation);
            var half = footprint.extents;
            var inverse = Quaternion.Inverse(rotation);

            // the area's extent in the placement frame
            var min = Vector3.one * float.PositiveInfinity;
            var max = Vector3.one * float.NegativeInfinity;
            for (var i = 0; i < 8; i++)
            {
                // The area's eight corners, relative to the market origin and in the placement
                // frame, give the area's extent in that frame.
                var corner = inverse * (area.transform.TransformPoint(area.center + Vector3.Scale(area.size * 0.5f, Corner(i))) - origin);
                min = Vector3.Min(min, corner);
                max = Vector3.Max(max, corner);
            }

            var stepX = Mathf.Max(0.1f, footprint.size.x + Gap);
            var stepZ = Mathf.Max(0.1f, footprint.size.z + Gap);
            // Grid indices are chosen so each whole footprint fits inside the extent. For example,
            // min.x of -3, half.x of 0.5 and step 1.03 give ceil(-2.43) = -2: a center at -2.06
            // whose edge at -2.56 stays inside.
            var firstX = Mathf.CeilToInt((min.x + half.x) / stepX);
            var lastX = Mathf.FloorToInt((max.x - half.x) / stepX);
            var firstZ = Mathf.CeilToInt((min.z + half.z) / stepZ);
            var lastZ = Mathf.FloorToInt((max.z - half.z) / stepZ);
            var floor = new List<Candidate>();
            var stacks = new List<Candidate>();

            // first pass: a grid of whole footprints, floor spots and stable cargo tops
            for (var z = firstZ; z <= lastZ; z++)
            {
                for (var x = firstX; x <= lastX; x++)
                {
                    var point = origin + rotation * new Vector3(x * stepX, 0f, z * stepZ);
                    // Floor rays start 0.1 above the market origin and reach at least 4 units, or
                    // to 1 below the area's bottom.
                    var start = new Vector3(point.x, origin.y + 0.1f, point.z);
                    var reach = Mathf.Max(4f, start.y - area.bounds.min.y + 1f);
                    foreach (var hit in Physics.RaycastAll(start, Vector3.down, reach, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
                    {
                        // The nearest hit that is not ignored, not cargo, has no rigidbody and is
                        // level enough becomes a floor spot. The negated test accepts a normal of
                        // exactly floorNormal.
                        if (!Ignored(hit.collider, own) && !Cargo(hit.collider) && !hit.collider.attachedRigidbody && !(hit.normal.y < floorNormal))
                        {
                            floor.Add(new Candidate { Center = new Vector3(point.x, hit.point.y + Gap + half.y, point.z) });
                            break;
                        }
                    }

                    // Stack rays start above the area's top and cross its full height. Every
                    // steady, nearly level cargo top becomes a stack spot, so one column can give
                    // several.
                    start.y = area.bounds.max.y + 0.1f;
                    foreach (var hit in Physics.RaycastAll(start, Vector3.down, area.bounds.size.y + 0.2f, -1, QueryTriggerInteraction.Collide))
                    {
                        if (!Ignored(hit.collider, own) && StableCargo(hit.collider) && hit.normal.y > stackNormal)
                        {
                            stacks.Add(new Candidate { Center = new Vector3(point.x, hit.point.y + Gap + half.y, point.z), Stack = true });
                        }
                    }
                }
            }

            // Floor spots are tried nearest the origin first.
            floor = floor.OrderBy(c => (c.Center - origin).sqrMagnitude).ToList();
            var centers = new List<Vector3>();
            var rotations = new List<Quaternion>();
            Vector3? seed = null;
            if (floor.Count > 0)
            {
                // The seed is the floor surface under the nearest spot, found by taking off the
                // lift added above.
                seed = floor[0].Center - Vector3.up * (Gap + half.y);
            }

            if (!seed.HasValue)
            {
                var reach = Mathf.Max(4f, origin.y - area.bounds.min.y + 1f);
                // With no floor spots, the seed is the first level solid under the origin;
                // triggers are ignored for this ray.
                foreach (var hit in Physics.RaycastAll(origin + Vector3.up * 0.1f, Vector3.down, reach, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    if (!Ignored(hit.collider, own) && !Cargo(hit.collider) && !hit.collider.attachedRigidbody && hit.normal.y >= floorNormal)
                    {
                        seed = hit.point;
                        break;
                    }
                }
            }

            var refined = false;
            var sorted = false;
            var next = 0;
            // The loop runs until both candidate lists are empty and the finer second pass has
            // been made.
            while (next < floor.Count || stacks.Count > 0 || !refined)
            {
                if (next == floor.Count && !refined)
                {
                    // second pass: a quarter-step grid over the whole area, heights taken from the floor map where it knows them
                    refined = true;
                    floor.Clear();
                    next = 0;
                    // With no seed no floor map is built, and heights come from the rays alone.
                    var map = seed.HasValue ? new FloorMap(origin, rotation, min, max, seed.Value, own) : null;
                    // left, right, near and far bound where a center may lie, inset 0.006 so a
                    // footprint's corners stay inside.
                    var left = min.x + half.x + 0.006f;
                    var right = max.x - half.x - 0.006f;
                    var near = min.z + half.z + 0.006f;
                    var far = max.z - half.z - 0.006f;
                    // Samples are a quarter step apart. For example, a range of 2.06 with step
                    // 1.03 gives 8 intervals, that is 9 positions 0.2575 apart. The loops do not
                    // run when a range is negative, as when the area is narrower than one
                    // footprint.
                    var columns = Mathf.Max(1, Mathf.CeilToInt((right - left) / (stepX * 0.25f)));
                    var rows = Mathf.Max(1, Mathf.CeilToInt((far - near) / (stepZ * 0.25f)));
                    for (var row = 0; row <= rows && far >= near; row++)
                    {
                        for (var column = 0; column <= columns && right >= left; column++)
                        {
                            var point = origin + rotation * new Vector3(Mathf.Lerp(left, right, (float)column / columns), 0f, Mathf.Lerp(near, far, (float)row / rows));
                            var height = 0f;
                            // The map gives a height reached from the seed, and a higher floor
                            // found straight down replaces it. Either one alone is enough to make
                            // a spot.
                            var known = map != null && map.Height(point, out height);
                            var start = new Vector3(point.x, origin.y + 0.1f, point.z);
                            var reach = Mathf.Max(4f, start.y - area.bounds.min.y + 1f);
                            foreach (var hit in Physics.RaycastAll(start, Vector3.down, reach, -1, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
                            {
                                if (!Ignored(hit.collider, own) && !Cargo(hit.collider) && !hit.collider.attachedRigidbody && !(hit.normal.y < floorNormal))
                                {
                                    if (!known || hit.point.y > height)
                                    {
                                        height = hit.point.y;
                                    }

                                    known = true;
                                    break;
                                }
                            }

                            if (known)
                            {
                                floor.Add(new Candidate { Center = new Vector3(point.x, height + Gap + half.y, point.z) });
                            }

                            var top = new Vector3(point.x, area.bounds.max.y + 0.1f, point.z);
                            foreach (var hit in Physics.RaycastAll(top, Vector3.down, area.bounds.size.y + 0.2f, -1, QueryTriggerInteraction.Collide))
                            {
                                if (!Ignored(hit.collider, own) && StableCargo(hit.collider) && hit.normal.y > stackNormal)
                                {
                                    stacks.Add(new Candidate { Center = new Vector3(point.x, hit.point.y + Gap + half.y, point.z), Stack = true });
                                }
                            }
                        }
                    }

                    floor = floor.OrderBy(c => (c.Center - origin).sqrMagnitude).ToList();
                    // If the finer pass finds nothing to try, planning ends here.
                    if (floor.Count == 0 && stacks.Count == 0)
                    {
                        break;
                    }
                }

                Candidate candidate;
                if (next < floor.Count)
                {
                    candidate = floor[next++];
                }
                else
                {
                    // stacks are taken lowest first, then nearest
                    if (!sorted)
                    {
                        // Stack spots are sorted highest, then farthest, first, so the last entry
                        // taken below is the lowest and, among equals, the nearest. The list is
                        // sorted again only after a new spot is added.
                        stacks = stacks.OrderByDescending(c => c.Center.y).ThenByDescending(c => (c.Center - origin).sqrMagnitude).ToList();
                        sorted = true;
                    }

                    candidate = stacks[stacks.Count - 1];
                    stacks.RemoveAt(stacks.Count - 1);
                }

                var center = candidate.Center;
                var turn = rotation;
                // A stack spot is dropped when its lower face would sit more than MaxStack above
                // the ground under the stack.
                if (candidate.Stack && maxStack < float.PositiveInfinity && AboveGround(center, half.y, own) > maxStack)
                {
                    continue;
                }

                var level = true;
                // A reserved stack spot sits on a set that is only planned and not yet moved, so
                // physics cannot see it. Rest is skipped for such spots and they count as level.
                if (!candidate.ReservedSupport && !Rest(ref center, ref turn, half, own, rough, out level))
                {
                    continue;
                }

                // The turned set's half extents in the placement frame, used by the sea, spacing
                // and overlap tests.
                var extent = Extent(turn, rotation, footprint.size);
                // The set is rejected if its lowest point is under the sea, if any corner leaves
                // the area by more than 0.005, or if its center falls in a hidden zone.
                if (center.y - extent.y - Gap < sea || !Inside(area, center, half + Vector3.one * 0.005f, turn) || InHidden(market, center))
                {
                    continue;
                }

                var clear = true;
                for (var i = 0; i < centers.Count; i++)
                {
                    // Planned sets are compared as boxes in the placement frame; two clash when
                    // every axis offset is below the summed half extents plus Gap. A reserved spot
                    // sits exactly size.y plus Gap above its support, equal to the limit on y, so
                    // it passes.
                    var offset = inverse * (center - centers[i]);
                    var limit = extent + Extent(rotations[i], rotation, footprint.size);
                    if (Mathf.Abs(offset.x) < limit.x + Gap - 0.0001f && Mathf.Abs(offset.y) < limit.y + Gap - 0.0001f && Mathf.Abs(offset.z) < limit.z + Gap - 0.0001f)
                    {
                        clear = false;
                        break;
                    }
                }

                if (!clear)
                {
                    continue;
                }

                // The box is widened by nearly Gap sideways but only 0.005 up and down, less than
                // the Gap under the set, so the surface it rests on does not count. The area
                // collider and non-cargo triggers are skipped.
                foreach (var collider in Physics.OverlapBox(center, half + new Vector3(Gap - 0.005f, 0.005f, Gap - 0.005f), turn, -1, QueryTriggerInteraction.Collide))
                {
                    if (!own.Contains(collider) && collider != area && (!collider.isTrigger || Cargo(collider)))
                    {
                        clear = false;
                        break;
                    }
                }

                if (!clear)
                {
                    continue;
                }

                // Reach is checked only where the port's walk map was built.
                if (walk != null && !Reachable(market, walk, center))
                {
                    continue;
                }

                centers.Add(center);
                rotations.Add(turn);
                if (centers.Count == goods.Count)
                {
                    break;
                }

                // Only a set resting level offers its top; a tilted set gets no reserved spot
                // above it.
                if (level)
                {
                    // a level set offers its top to the next one
                    stacks.Add(new Candidate { Center = center + Vector3.up * (footprint.size.y + Gap), ReservedSupport = true, Stack = true });
                    sorted = false;
                }
            }

            // Without partial placement, a short count is returned and no good is moved.
            if (!allowPartial && centers.Count < goods.Count)
            {
                return centers.Count;
            }

            for (var i = 0; i < centers.Count; i++)
            {
                // The pivot is placed so the turned footprint center lands on the planned center.
                goods[i].transform.SetPositionAndRotation(centers[i] - rotations[i] * footprint.center, rotations[i]);
            }

            // A single sync after all moves lets the watchers and later casts see the new
            // positions.
            Physics.SyncTransforms();
            for (var i = 0; i < centers.Count; i++)
            {
                CoverDropWatcher.Attach(goods[i].GetComponent<ShipItem>());
            }

            return centers.Count;
        }

        /// <summary>
        /// Port indices, as returned by GetPortIndex, whose sets may rest on slopes and whose
        /// orders may be placed in part.
        /// </summary>
        internal static readonly HashSet<int> RoughPorts = new HashSet<int>{ 1, 32 };
        /// <summary>
        /// Keyed by port index: rectangles in the market frame's x and z, relative to the market's
        /// position, where no center may be placed.
        /// </summary>
        internal static readonly Dictionary<int, Rect[]> Hidden = new Dictionary<int, Rect[]> { { 1, new[] { Rect.MinMaxRect(7.75f, 7.75f, 1000, 1000), Rect.MinMaxRect(4.75f, 8.75f, 1000, 1000), Rect.MinMaxRect(9.25f, 1, 1000, 7.75f) } } };

        /// <summary>
        /// Adjustable settings. MaxTilt (degrees) caps the tilt and the steepness of rough floor,
        /// and TipMargin (degrees) comes off each size's tip angle. MaxStack caps a stack spot's
        /// lower face above ground on rough ports, and MaxDip is how far a ground sample may lie
        /// under a fitted plane.
        /// </summary>
        internal static float MaxTilt = 30, TipMargin = 4, MaxStack = float.PositiveInfinity, MaxDip = 1;

        /// <summary>
        /// Walk maps cached by market, failed ones included.
        /// </summary>
        internal static readonly Dictionary<IslandMarket, WalkMap> Walks = new Dictionary<IslandMarket, WalkMap>();

        /// <summary>
        /// A proposed center. Stack marks spots on cargo tops, and ReservedSupport marks tops of
        /// sets planned in the same run.
        /// </summary>
        private sealed class Candidate
        {
            internal Vector3 Center;
            internal bool ReservedSupport;
            internal bool Stack;
        }

        // heights of level floor reachable in small steps from a seed point, over a grid in the placement frame
        private sealed class FloorMap
        {
            /// <summary>
            /// Step is both the largest height change between neighbouring cells and the half reach
            /// of each surface ray. Rise caps how far above the seed a surface may be.
            /// </summary>
            private const float Step = 0.35f;
            private const float Rise = 1.2f;

            internal FloorMap(Vector3 origin, Quaternion rotation, Vector3 min, Vector3 max, Vector3 seed, HashSet<Collider> own)
            {
                this.origin = origin;
                this.rotation = rotation;
                this.min = min;
                this.own = own;
                baseHeight = seed.y;
                // Cells are at least 0.25 wide, with at most about 160 along the longer side; for
                // example, a 60 wide area gives cells of 0.375.
                cell = Mathf.Max(0.25f, Mathf.Max(max.x - min.x, max.z - min.z) / 160f);
                var width = Mathf.CeilToInt((max.x - min.x) / cell) + 1;
                var cells = Mathf.CeilToInt((max.z - min.z) / cell) + 1;
                heights = new float[width, cells];
                for (var x = 0; x < width; x++)
                {
                    for (var z = 0; z < cells; z++)
                    {
                        // NaN marks a cell where no surface has been found yet.
                        heights[x, z] = float.NaN;
                    }
                }

                var queue = new Queue<Vector2Int>();
                for (var x = 0; x < width; x++)
                {
                    for (var z = 0; z < cells; z++)
                    {
                        float height;
                        // Every cell with a surface within Step of the seed's height starts the
                        // flood.
                        if (Surface(Point(x, z), baseHeight, out height))
                        {
                            heights[x, z] = height;
                            queue.Enqueue(new Vector2Int(x, z));
                        }
                    }
                }

                var dx = new[] { -1, 1, 0, 0 }; var dz = new[] { 0, 0, -1, 1 };
                // spread to neighbours, keeping the highest surface each cell can reach
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    for (var n = 0; n < 4; n++)
                    {
                        var x = current.x + dx[n];
                        var z = current.y + dz[n];
                        if (x < 0 || z < 0 || x >= width || z >= cells)
                        {
                            continue;
                        }

                        float height;
                        // A neighbour's surface is searched near the current cell's height, so
                        // heights may climb or fall by up to Step per cell.
                        if (!Surface(Point(x, z), heights[current.x, current.y], out height))
                        {
                            continue;
                        }

                        // A cell is updated only when the new surface is more than 0.01 higher.
                        // This keeps the highest reachable surface and lets the flood end.
                        if (!float.IsNaN(heights[x, z]) && height <= heights[x, z] + 0.01f)
                        {
                            continue;
                        }

                        heights[x, z] = height;
                        queue.Enqueue(new Vector2Int(x, z));
                    }
                }
            }

            /// <summary>
            /// Cell positions in the placement frame, counted from the extent's min corner.
            /// </summary>
            private Vector3 Point(int x, int z) => origin + rotation * new Vector3(((min.x + x * cell)), 0, ((min.z + z * cell)));

            // the first level, solid, non-cargo surface within a step of the given height
            private bool Surface(Vector3 point, float near, out float height)
            {
                // The ray starts Step plus 0.01 above near and runs twice that, covering surfaces
                // up to Step either side.
                point.y = near + Step + 0.01f;
                height = 0;
                foreach (var hit in Physics.RaycastAll(point, Vector3.down, Step * 2 + 0.02f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    // Accepts the nearest level, solid, non-cargo surface that is no higher than
                    // Rise above the seed and within Step of near.
                    if (!Ignored(hit.collider, own) && !Cargo(hit.collider) && !hit.collider.attachedRigidbody && !(hit.normal.y < 0.98f) && !(hit.point.y > baseHeight + Rise) && !(Mathf.Abs(hit.point.y - near) > Step))
                    {
                        height = hit.point.y;
                        return true;
                    }
                }

                return false;
            }

            internal bool Height(Vector3 point, out float height)
            {
                var local = Quaternion.Inverse(rotation) * (point - origin);
                // Points off the grid are clamped to the nearest edge cell.
                var x = Mathf.Clamp(Mathf.RoundToInt((local.x - min.x) / cell), 0, heights.GetLength(0) - 1);
                var z = Mathf.Clamp(Mathf.RoundToInt((local.z - min.z) / cell), 0, heights.GetLength(1) - 1);
                height = 0;
                // The cell's height is only a hint: the surface is measured again at the exact
                // point, within Step of that height.
                return !float.IsNaN(heights[x, z]) && Surface(point, heights[x, z], out height);
            }

            private readonly float cell;

            private readonly float baseHeight;

            private readonly Vector3 origin;

            private readonly Vector3 min;

            private readonly Quaternion rotation;

            private readonly float[,] heights;

            private readonly HashSet<Collider> own;
        }

        // walkable floor points of the warehouse area and which of them a player reaches from the market's origin
        internal sealed class WalkMap
        {
            /// <summary>
            /// Cell is the spacing of walk points, Line the most head room used as eye height, and
            /// MaxRise the largest height change between points a walker may take.
            /// </summary>
            internal const float Cell = 0.5f;
            internal const float Line = 1f;
            internal const float MaxRise = 1f;

            /// <summary>
            /// Sealed holds the reason the map failed; null means the map is usable.
            /// </summary>
            internal string Sealed;
            internal int ReachedCount;
            internal double BuildMs;

            /// <summary>
            /// x fills the high 32 bits and z the low 32, so negative indices still give distinct
            /// keys.
            /// </summary>
            private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

            /// <summary>
            /// Solid colliders block walking and sight; triggers, cargo, rigidbodies and character
            /// controllers do not.
            /// </summary>
            private static bool Solid(Collider c) => !c.isTrigger && !Cargo(c) && !c.attachedRigidbody && !(c is CharacterController);

            // the nearest solid hit along the ray
            internal static RaycastHit? First(Vector3 from, Vector3 direction, float distance)
            {
                // The hit buffer is static and shared by every call, so at most 64 hits are seen
                // per cast.
                var count = Physics.RaycastNonAlloc(from, direction, hits, distance, -1, QueryTriggerInteraction.Ignore);
                RaycastHit? best = null;
                for (var i = 0; i < count; i++)
                {
                    if (!Solid(hits[i].collider))
                    {
                        continue;
                    }

                    // The hits come unsorted, so the nearest solid one is kept by comparing
                    // distances.
                    if (best.HasValue && !(hits[i].distance < best.Value.distance))
                    {
                        continue;
                    }

                    best = hits[i];
                }

                return best;
            }

            internal static bool Clear(Vector3 a, Vector3 b)
            {
                var line = b - a;
                var length = line.magnitude;
                // Points closer than 0.0001 count as in sight without a cast.
                if (length < 0.0001f)
                {
                    return true;
                }

                return !First(a, line / length, length).HasValue;
            }

            /// <summary>
            /// Points are stored relative to the market origin in the market frame; this turns one
            /// back into world space.
            /// </summary>
            internal Vector3 World(int i, Vector3 origin, Quaternion frame) => origin + frame * Points[i];

            internal readonly List<Vector3> Points = new List<Vector3>();
            internal readonly List<float> Heights = new List<float>();
            internal readonly List<bool> Reached = new List<bool>();
            internal int Start = -1;
            /// <summary>
            /// Maps a cell key to every point in that column, one per floor level.
            /// </summary>
            private readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();

            private WalkMap(string why)
            {
                Sealed = why;
            }

            internal static CargoPlacement.WalkMap Failed(string why)
            {
                return new CargoPlacement.WalkMap(why);
            }

            private void Add(int x, int z, float y)
            {
                if (!cells.TryGetValue(Key(x, z), out var list))
                {
                    cells[Key(x, z)] = list = new List<int>();
                }

                list.Add(Points.Count);
                // x and z are cell indices; y is the floor's height relative to the market origin.
                Points.Add(new Vector3(x * Cell, y, z * Cell));
            }

            internal WalkMap(IslandMarket market, BoxCollider area)
            {
                var watch = Stopwatch.StartNew();
                var frame = CargoPlacement.Frame(market);
                var inverse = Quaternion.Inverse(frame);
                var origin = market.transform.position;
                // min and max start at zero, so the scanned range always includes the market
                // origin's column.
                var min = Vector3.zero;
                var max = Vector3.zero;
                for (var i = 0; i < 8; i++)
                {
                    var point = inverse * (area.transform.TransformPoint(area.center + Vector3.Scale(area.size * 0.5f, Corner(i))) - origin);
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }

                var castTop = area.bounds.max.y + 0.1f;
                var castBottom = area.bounds.min.y - 1;
                var backfaces = Physics.queriesHitBackfaces;
                try
                {
                    Physics.queriesHitBackfaces = false;
                    // every walkable floor in each column, top to bottom
                    for (var x = Mathf.CeilToInt(min.x / Cell); x <= Mathf.FloorToInt(max.x / Cell); x++)
                    {
                        for (var z = Mathf.CeilToInt(min.z / Cell); z <= Mathf.FloorToInt(max.z / Cell); z++)
                        {
                            var eye = origin + frame * new Vector3(x * Cell, 0f, z * Cell);
                            eye.y = castTop;
                            // Up to 16 floors per column are found by casting down, then casting
                            // again from just below each hit.
                            for (var i = 0; i < 16 && eye.y > castBottom; i++)
                            {
                                var hit = First(eye, Vector3.down, eye.y - castBottom);
                                if (!hit.HasValue)
                                {
                                    break;
                                }

                                // Only faces within 50 degrees of level become walk points;
                                // steeper hits still move the next cast down.
                                if (hit.Value.normal.y >= WalkNormal)
                                {
                                    Add(x, z, hit.Value.point.y - origin.y);
                                }

                                eye.y = hit.Value.point.y - 0.02f;
                            }
                        }
                    }

                    // The start is the floor straight under the market origin.
                    var ground = First(origin + Vector3.up * 0.1f, Vector3.down, Mathf.Max(4f, origin.y - area.bounds.min.y + 1f));
                    if (!ground.HasValue || ground.Value.normal.y < WalkNormal)
                    {
                        Sealed = "no floor under the market's origin";
                        return;
                    }

                    var floor = ground.Value.point.y - origin.y;
                    if (cells.TryGetValue(Key(0, 0), out var here))
                    {
                        foreach (var index in here)
                        {
                            // A point already in the origin's column within 0.05 of that floor
                            // becomes the start; if several match, the last one wins.
                            if (Mathf.Abs(Points[index].y - floor) < 0.05f)
                            {
                                Start = index;
                            }
                        }
                    }

                    if (Start < 0)
                    {
                        // Otherwise that floor is added as a new point, and its index becomes
                        // Start.
                        Start = Points.Count;
                        Add(0, 0, floor);
                    }

                    // head room above each point, capped at a line of sight height
                    Physics.queriesHitBackfaces = true;
                    for (var i = 0; i < Points.Count; i++)
                    {
                        // The roof ray starts 0.02 above the floor and runs 1.05 with back faces
                        // on, so a ceiling met from inside still counts. Room is the distance less
                        // Gap; below 0.1 it becomes zero, marking a point no one can stand on.
                        var roof = First(World(i, origin, frame) + Vector3.up * 0.02f, Vector3.up, 1.05f);
                        var room = roof.HasValue ? Mathf.Min(Line, roof.Value.distance - Gap) : Line;
                        Heights.Add(room < 0.1f ? 0f : room);
                        Reached.Add(false);
                    }

                    // a start whose five rays all hit back faces sits inside a solid
                    var start = World(Start, origin, frame) + Vector3.up * Heights[Start];
                    var inside = 0;
                    foreach (var direction in new[] { Vector3.up, frame * Vector3.right, frame * Vector3.left, frame * Vector3.forward, frame * Vector3.back })
                    {
                        var hit = First(start, direction, 200f);
                        // A hit whose normal points along the ray is a back face.
                        if (hit.HasValue && Vector3.Dot(hit.Value.normal, direction) > 0)
                        {
                            inside++;
                        }
                    }

                    // A start with no head room, or enclosed on all five sides, seals the map.
                    if (Heights[Start] <= 0 || inside == 5)
                    {
                        Sealed = "the start is sealed inside a solid";
                        return;
                    }

                    var queue = new Queue<int>();
                    Reached[Start] = true;
                    queue.Enqueue(Start);
                    ReachedCount = 1;
                    // Breadth first walk over the eight neighbouring columns. A neighbour joins
                    // when it has head room, its floor is within MaxRise, and the line between the
                    // two eye heights is clear of solids.
                    while (queue.Count > 0)
                    {
                        var current = queue.Dequeue();
                        var point = Points[current];
                        var x = Mathf.RoundToInt(point.x / Cell);
                        var z = Mathf.RoundToInt(point.z / Cell);
                        var eye = World(current, origin, frame) + Vector3.up * Heights[current];
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            for (var dz = -1; dz <= 1; dz++)
                            {
                                if (dx == 0 && dz == 0)
                                {
                                    continue;
                                }

                                if (!cells.TryGetValue(Key(x + dx, z + dz), out var neighbours))
                                {
                                    continue;
                                }

                                foreach (var neighbour in neighbours)
                                {
                                    if (!Reached[neighbour] && Heights[neighbour] > 0 && Mathf.Abs(Points[neighbour].y - point.y) <= MaxRise && Clear(eye, World(neighbour, origin, frame) + Vector3.up * Heights[neighbour]))
                                    {
                                        Reached[neighbour] = true;
                                        ReachedCount++;
                                        queue.Enqueue(neighbour);
                                    }
                                }
                            }
                        }
                    }

                    // A walk that reaches only its start is treated as a failure.
                    if (ReachedCount < 2)
                    {
                        Sealed = "the walk reaches no neighbour of the start";
                    }
                }
                finally
                {
                    // The back face setting is restored and the build time recorded even when the
                    // build stops early.
                    Physics.queriesHitBackfaces = backfaces;
                    BuildMs = watch.Elapsed.TotalMilliseconds;
                }
            }

            // whether a floor point lies next to a reached point in plain sight
            internal bool Steps(Vector3 floor, Vector3 origin, Quaternion frame)
            {
                // The floor is taken into the map's frame; its own cell and the eight around it
                // are searched.
                var local = Quaternion.Inverse(frame) * (floor - origin);
                var x = Mathf.RoundToInt(local.x / Cell);
                var z = Mathf.RoundToInt(local.z / Cell);
                for (var dx = -1; dx <= 1; dx++)
                {
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        if (!cells.TryGetValue(Key(x + dx, z + dz), out var indices))
                        {
                            continue;
                        }

                        foreach (var index in indices)
                        {
                            // The sight line runs at the reached point's eye height from both
                            // ends.
                            if (Reached[index] && Mathf.Abs(Points[index].y - local.y) <= MaxRise && Clear(floor + Vector3.up * Heights[index], World(index, origin, frame) + Vector3.up * Heights[index]))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Walkable faces may tilt up to 50 degrees: normal y of at least cos 50, about 0.643.
            /// </summary>
            internal static readonly float WalkNormal = Mathf.Cos(50f * Mathf.Deg2Rad);

            private static readonly RaycastHit[] hits = new RaycastHit[64];
        }

        /// <summary>
        /// Exception whose message reports how many of the order found space.
        /// </summary>
        internal sealed class NoRoom : InvalidOperationException
        {
            internal NoRoom(int found, int count) : base("Found space for " + found + " of " + count + " cargo; full order needs more clear warehouse space")
            {
            }

            internal const string Notice = "Not enough space for Bulk Trading. Please buy one by one";
        }
    }
}
