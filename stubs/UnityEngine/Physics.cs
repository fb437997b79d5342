// Stand-in for the game engine's physics and terrain: colliders, rigidbodies, joints, cloth, terrain data, and queries answered from collider shapes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's physics and terrain types: enums, colliders, rigidbodies, joints,
    /// cloth, the static query class and terrain data. Queries gather the enabled colliders of
    /// active objects through FindObjectsOfType and filter them by layer mask and trigger setting.
    /// Each remaining collider is then tested against a ray, box or sphere using its world box, or
    /// its sphere for sphere colliders, and ray hits are sorted by distance. Rigidbodies, joints
    /// and cloth only hold settings, and no simulation step runs, so positions change only through
    /// explicit calls. Terrain data keeps heights, splat weights and detail densities as plain
    /// arrays.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        /// <summary>
        /// Always -1 in this stub; Unity reports the index of the hit triangle when the collider is
        /// a MeshCollider.
        /// </summary>
        public int triangleIndex => -1;
    }

    /// <summary>A collider: its shape is a box in its transform's space (a sphere for SphereCollider).</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>The local box of the shape (center, size).</summary>
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>The shape as a world box: center, unit axes and half sizes along them.</summary>
        internal virtual void WorldBox(out Vector3 center, out Vector3[] axes, out Vector3 half)
        {
            var m = transform.localToWorldMatrix; var box = LocalBox;
            center = m.MultiplyPoint3x4(box.center);
            axes = new Vector3[3]; half = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 col = m.GetColumn(i); float len = col.magnitude;
                axes[i] = len > 0f ? col / len : (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
                half[i] = box.extents[i] * len;
            }
        }
        /// <summary>World axis-aligned box around the shape.</summary>
        public virtual Bounds bounds
        {
            get
            {
                WorldBox(out var c, out var a, out var h);
                var e = new Vector3(
                    Math.Abs(a[0].x) * h.x + Math.Abs(a[1].x) * h.y + Math.Abs(a[2].x) * h.z,
                    Math.Abs(a[0].y) * h.x + Math.Abs(a[1].y) * h.y + Math.Abs(a[2].y) * h.z,
                    Math.Abs(a[0].z) * h.x + Math.Abs(a[1].z) * h.y + Math.Abs(a[2].z) * h.z);
                return new Bounds(c, e * 2f);
            }
        }
        internal virtual bool IntersectRay(Vector3 origin, Vector3 dir, bool backfaces, out float dist, out Vector3 normal)
        {
            WorldBox(out var c, out var a, out var h);
            dist = 0f; normal = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axMin = -1, axMax = -1; float sgnMin = 0, sgnMax = 0;
            var rel = origin - c;
            for (int i = 0; i < 3; i++)
            {
                float o = Vector3.Dot(rel, a[i]), d = Vector3.Dot(dir, a[i]);
                if (Math.Abs(d) < 1e-9f) { if (o < -h[i] || o > h[i]) return false; continue; }
                float t1 = (-h[i] - o) / d, t2 = (h[i] - o) / d; float s1 = -1f, s2 = 1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); (s1, s2) = (s2, s1); }
                if (t1 > tmin) { tmin = t1; axMin = i; sgnMin = s1; }
                if (t2 < tmax) { tmax = t2; axMax = i; sgnMax = s2; }
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            if (tmin >= 0f) { dist = tmin; normal = axMin >= 0 ? a[axMin] * sgnMin : -dir; return true; }
            // The ray starts inside: only a concave mesh with back faces on reports the way out.
            if (!backfaces || axMax < 0) return false;
            dist = tmax; normal = -(a[axMax] * sgnMax);
            return true;
        }
        internal virtual bool OverlapsBox(Vector3 c, Vector3[] a, Vector3 h)
        {
            WorldBox(out var c2, out var b, out var h2);
            return Physics.BoxesOverlap(c, a, h, c2, b, h2);
        }
        internal virtual bool OverlapsSphere(Vector3 p, float r)
        {
            WorldBox(out var c, out var a, out var h);
            var rel = p - c; var q = c;
            for (int i = 0; i < 3; i++) q += a[i] * Mathf.Clamp(Vector3.Dot(rel, a[i]), -h[i], h[i]);
            return (q - p).sqrMagnitude <= r * r;
        }
        public Vector3 ClosestPoint(Vector3 position)
        {
            WorldBox(out var c, out var a, out var h);
            var rel = position - c; var q = c;
            for (int i = 0; i < 3; i++) q += a[i] * Mathf.Clamp(Vector3.Dot(rel, a[i]), -h[i], h[i]);
            return q;
        }
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IntersectRay(ray.origin, ray.direction, false, out var d, out var n) || d > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = d, point = ray.GetPoint(d), normal = n };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        Vector3 WorldCenter => transform.TransformPoint(center);
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * WorldRadius * 2f);
        internal override bool IntersectRay(Vector3 origin, Vector3 dir, bool backfaces, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = Vector3.zero;
            var c = WorldCenter; float r = WorldRadius;
            var oc = origin - c; float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - r * r;
            if (cc <= 0f) return false; // starts inside
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) return false;
            dist = t; normal = (origin + dir * t - c).normalized;
            return true;
        }
        internal override bool OverlapsBox(Vector3 c, Vector3[] a, Vector3 h)
        {
            var p = WorldCenter; float r = WorldRadius;
            var rel = p - c; var q = c;
            for (int i = 0; i < 3; i++) q += a[i] * Mathf.Clamp(Vector3.Dot(rel, a[i]), -h[i], h[i]);
            return (q - p).sqrMagnitude <= r * r;
        }
        internal override bool OverlapsSphere(Vector3 p, float r2) => (p - WorldCenter).magnitude <= WorldRadius + r2;
    }

    /// <summary>Answered as the box around the capsule.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get
            {
                var s = Vector3.one * radius * 2f;
                s[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, s);
            }
        }
    }

    /// <summary>Answered as the box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        internal override bool IntersectRay(Vector3 origin, Vector3 dir, bool backfaces, out float dist, out Vector3 normal) =>
            base.IntersectRay(origin, dir, backfaces && !convex, out dist, out normal);
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; set; }
        public Vector3 velocity { get; private set; }
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
        /// <summary>
        /// Moves the transform by the full motion with no collision response and never updates
        /// isGrounded; Unity's Move stops at colliders, sets isGrounded and returns collision
        /// flags. Here velocity is simply motion divided by deltaTime.
        /// </summary>
        public void Move(Vector3 motion) { transform.position += motion; velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero; }
        /// <summary>
        /// Moves along all three axes and adds no gravity; Unity's SimpleMove ignores the y speed
        /// and applies gravity itself.
        /// </summary>
        public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return isGrounded; }
    }

    /// <summary>A rigidbody keeps its settings and velocities; nothing moves it here. Position and rotation are the transform's.</summary>
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float sleepThreshold { get; set; } = 0.005f;
        Vector3? m_CenterOfMass;
        /// <summary>
        /// Without a set value this gives the local origin; Unity computes the center of mass from
        /// the attached colliders.
        /// </summary>
        public Vector3 centerOfMass { get => m_CenterOfMass ?? Vector3.zero; set => m_CenterOfMass = value; }
        public void ResetCenterOfMass() => m_CenterOfMass = null;
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Sets the transform at once; Unity moves the body to this position during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        bool m_Sleeping;
        public void Sleep() => m_Sleeping = true;
        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;
        /// <summary>Changes the velocity as the force would over one fixed step.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // The velocity changes immediately here; Unity accumulates the force and applies it
            // during the next physics step.
            velocity += mode switch
            {
                ForceMode.Force => force / mass * Time.fixedDeltaTime,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / mass,
                _ => force,
            };
        }
        /// <summary>
        /// Empty, so angularVelocity never changes, unlike Unity, which applies the torque to the
        /// body.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }
        /// <summary>
        /// Only the linear part is applied; Unity also adds the torque that comes from the offset
        /// between the position and the center of mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }
    public class SpringJoint : Joint
    {
        public float spring { get; set; } = 10f;
        public float damper { get; set; } = 0.2f;
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float tolerance { get; set; } = 0.025f;
    }
    public class HingeJoint : Joint
    {
        public bool useLimits { get; set; }
        public bool useSpring { get; set; }
        public bool useMotor { get; set; }
        /// <summary>
        /// Always 0 in this stub; Unity reports the current angle of the hinge.
        /// </summary>
        public float angle => 0f;
    }
    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
    }

    public struct ClothSphereColliderPair
    {
        public SphereCollider first { get; set; }
        public SphereCollider second { get; set; }
        public ClothSphereColliderPair(SphereCollider a) { first = a; second = null; }
        public ClothSphereColliderPair(SphereCollider a, SphereCollider b) { first = a; second = b; }
    }
    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public CapsuleCollider[] capsuleColliders { get; set; } = Array.Empty<CapsuleCollider>();
        public ClothSphereColliderPair[] sphereColliders { get; set; } = Array.Empty<ClothSphereColliderPair>();
        public float worldVelocityScale { get; set; } = 0.5f;
        public float worldAccelerationScale { get; set; } = 1f;
        public Vector3 externalAcceleration { get; set; }
        public Vector3 randomAcceleration { get; set; }
        public float damping { get; set; }
        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; }
        public bool useGravity { get; set; } = true;
        public void ClearTransformMotion() { }
    }

    /// <summary>What a collision message receives; the host builds one when it sends OnCollisionEnter.</summary>
    public class Collision
    {
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; set; }
        public Vector3 impulse { get; set; }
    }

    /// <summary>
    /// Queries over the enabled colliders of active objects, each taken as a box in its transform's space (mesh colliders:
    /// their mesh's bounds; capsules: the box around them) or a sphere. A ray that starts inside a shape does not hit it,
    /// except a concave mesh collider when queriesHitBackfaces is on (it hits the way out).
    /// </summary>
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        internal static void Reset() { ignored.Clear(); queriesHitBackfaces = false; queriesHitTriggers = true; gravity = new Vector3(0f, -9.81f, 0f); }
        public static void SyncTransforms() { }
        static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (!collider1 || !collider2) return;
            if (ignore) ignored.Add(Pair(collider1, collider2)); else ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 && collider2 && ignored.Contains(Pair(collider1, collider2));
        /// <summary>
        /// Empty: no layer pair is recorded, unlike Unity, which stores the setting in its layer
        /// collision matrix.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        // ---- rays ----
        static RaycastHit[] Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var dir = direction.normalized;
            if (dir == Vector3.zero) return Array.Empty<RaycastHit>();
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (c.IntersectRay(origin, dir, queriesHitBackfaces && c is MeshCollider, out var d, out var n) && d <= maxDistance)
                    hits.Add(new RaycastHit { m_Collider = c, distance = d, point = origin + dir * d, normal = n });
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Results come nearest first here because Cast sorts them; Unity leaves the order of
        /// non-alloc raycast results undefined.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // ---- overlaps ----
        static Vector3[] Axes(Quaternion q) => new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            var a = Axes(orientation);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.OverlapsBox(center, a, halfExtents)).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.OverlapsSphere(position, radius)).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>Separating-axis test of two oriented boxes (centers, unit axes, half sizes).</summary>
        internal static bool BoxesOverlap(Vector3 ca, Vector3[] a, Vector3 ha, Vector3 cb, Vector3[] b, Vector3 hb)
        {
            var t = cb - ca;
            var axes = new List<Vector3>(15);
            axes.AddRange(a); axes.AddRange(b);
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { var x = Vector3.Cross(a[i], b[j]); if (x.sqrMagnitude > 1e-10f) axes.Add(x.normalized); }
            foreach (var l in axes)
            {
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += ha[i] * Math.Abs(Vector3.Dot(a[i], l)); rb += hb[i] * Math.Abs(Vector3.Dot(b[i], l)); }
                if (Math.Abs(Vector3.Dot(t, l)) > ra + rb + 1e-6f) return false;
            }
            return true;
        }
    }

    // ---- terrain ----
    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Texture2D normalMapTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15, 15);
        public Vector2 tileOffset { get; set; }
    }
    public sealed class DetailPrototype
    {
        public GameObject prototype { get; set; }
        public Texture2D prototypeTexture { get; set; }
        public bool usePrototypeMesh { get; set; }
        public float minWidth { get; set; } = 1f;
        public float maxWidth { get; set; } = 2f;
        public float minHeight { get; set; } = 1f;
        public float maxHeight { get; set; } = 2f;
    }

    /// <summary>Terrain data: size, a height grid, splat (alphamap) weights per layer and detail densities, kept as set.</summary>
    public sealed class TerrainData : Object
    {
        float[,] m_Heights = new float[33, 33];
        float[,,] m_Alpha = new float[16, 16, 0];
        TerrainLayer[] m_Layers = Array.Empty<TerrainLayer>();
        DetailPrototype[] m_Details = Array.Empty<DetailPrototype>();
        List<int[,]> m_DetailLayers = new List<int[,]>();
        int m_DetailRes = 16;

        internal override void AfterClone()
        {
            m_Heights = (float[,])m_Heights.Clone(); m_Alpha = (float[,,])m_Alpha.Clone();
            m_DetailLayers = m_DetailLayers.Select(d => (int[,])d.Clone()).ToList();
        }
        public Vector3 size { get; set; } = new Vector3(1000, 600, 1000);
        public int heightmapResolution
        {
            get => m_Heights.GetLength(0);
            // Allocates a zeroed grid of exactly the given size per side, so existing heights are
            // lost; Unity restricts the value to a power of two plus one.
            set { m_Heights = new float[value, value]; }
        }
        public float GetHeight(int x, int y) => m_Heights[y, x] * size.y;
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = m_Heights[yBase + y, xBase + x];
            return r;
        }
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++) for (int x = 0; x < heights.GetLength(1); x++) m_Heights[yBase + y, xBase + x] = heights[y, x];
        }
        /// <summary>Bilinear height at normalized (0..1) coordinates, in world units above the terrain.</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            int res = heightmapResolution; if (res < 2) return 0f;
            float fx = Mathf.Clamp01(x) * (res - 1), fy = Mathf.Clamp01(y) * (res - 1);
            int x0 = Math.Min((int)fx, res - 2), y0 = Math.Min((int)fy, res - 2); float tx = fx - x0, ty = fy - y0;
            float h = Mathf.LerpUnclamped(Mathf.LerpUnclamped(m_Heights[y0, x0], m_Heights[y0, x0 + 1], tx), Mathf.LerpUnclamped(m_Heights[y0 + 1, x0], m_Heights[y0 + 1, x0 + 1], tx), ty);
            return h * size.y;
        }

        public int alphamapResolution
        {
            get => m_Alpha.GetLength(0);
            // Takes the value as given and clears all weights; Unity restricts the value to a
            // power of two between 16 and 2048.
            set => m_Alpha = new float[value, value, m_Alpha.GetLength(2)];
        }
        public int alphamapWidth => m_Alpha.GetLength(1);
        public int alphamapHeight => m_Alpha.GetLength(0);
        public int alphamapLayers => m_Alpha.GetLength(2);
        /// <summary>Setting the layers keeps the weights of the layers that stay (by index) and gives new layers zero weight.</summary>
        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])m_Layers.Clone();
            set
            {
                m_Layers = (TerrainLayer[])(value ?? Array.Empty<TerrainLayer>()).Clone();
                int res = m_Alpha.GetLength(0), old = m_Alpha.GetLength(2), n = m_Layers.Length;
                if (old == n) return;
                var a = new float[res, res, n];
                for (int y = 0; y < res; y++) for (int x = 0; x < res; x++) for (int l = 0; l < Math.Min(old, n); l++) a[y, x, l] = m_Alpha[y, x, l];
                m_Alpha = a;
            }
        }
        /// <summary>Weights as [y, x, layer].</summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int n = alphamapLayers; var r = new float[height, width, n];
            for (int j = 0; j < height; j++) for (int i = 0; i < width; i++) for (int l = 0; l < n; l++) r[j, i, l] = m_Alpha[y + j, x + i, l];
            return r;
        }
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            if (map.GetLength(2) != alphamapLayers) throw new ArgumentException("map has " + map.GetLength(2) + " layers, the terrain " + alphamapLayers);
            for (int j = 0; j < map.GetLength(0); j++) for (int i = 0; i < map.GetLength(1); i++) for (int l = 0; l < map.GetLength(2); l++) m_Alpha[y + j, x + i, l] = map[j, i, l];
        }

        public int detailWidth => m_DetailRes;
        public int detailHeight => m_DetailRes;
        public int detailResolution => m_DetailRes;
        /// <summary>
        /// The resolutionPerPatch argument is ignored, and every detail layer is replaced by a
        /// zeroed grid; Unity uses the per-patch value to divide detail rendering into patches.
        /// </summary>
        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            m_DetailRes = detailResolution;
            m_DetailLayers = m_Details.Select(_ => new int[detailResolution, detailResolution]).ToList();
        }
        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])m_Details.Clone();
            set
            {
                m_Details = (DetailPrototype[])(value ?? Array.Empty<DetailPrototype>()).Clone();
                while (m_DetailLayers.Count < m_Details.Length) m_DetailLayers.Add(new int[m_DetailRes, m_DetailRes]);
                if (m_DetailLayers.Count > m_Details.Length) m_DetailLayers.RemoveRange(m_Details.Length, m_DetailLayers.Count - m_Details.Length);
            }
        }
        /// <summary>Densities as [y, x].</summary>
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            var r = new int[height, width]; var d = m_DetailLayers[layer];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = d[yBase + y, xBase + x];
            return r;
        }
        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            var d = m_DetailLayers[layer];
            for (int y = 0; y < details.GetLength(0); y++) for (int x = 0; x < details.GetLength(1); x++) d[yBase + y, xBase + x] = details[y, x];
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public bool drawTreesAndFoliage { get; set; } = true;
        public bool drawHeightmap { get; set; } = true;
        public float detailObjectDistance { get; set; } = 80f;
        public static Terrain activeTerrain => FindObjectOfType<Terrain>();
        public static Terrain[] activeTerrains => FindObjectsOfType<Terrain>();
        public Vector3 GetPosition() => transform.position;
        /// <summary>The terrain's height under the point, relative to the terrain's position.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            var p = worldPosition - transform.position; var s = terrainData.size;
            return terrainData.GetInterpolatedHeight(s.x != 0f ? p.x / s.x : 0f, s.z != 0f ? p.z / s.z : 0f);
        }
        public void Flush() { }
    }
}
