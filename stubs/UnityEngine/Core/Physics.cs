// Stand-in for UnityEngine physics: colliders (sphere/box/capsule/mesh-as-box), rigidbodies integrated by velocity and gravity,
// and queries (ray/sphere/capsule casts, overlaps) against the existing colliders plus a flat ground plane at y = 0.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine's physics in plain C#: each collider adds itself to a shared list when
    /// constructed and leaves it when destroyed, and every query walks that list, filters each
    /// collider by live state, layer mask and trigger setting, and asks the collider's own shape to
    /// sweep a sphere, with radius zero for rays. Shapes are reduced to spheres, oriented boxes and
    /// capsule segments, recomputed in world space from the transform on each call. Rigidbodies sit
    /// in a second list and move only when Simulate integrates them. A flat ground plane, answered
    /// by a hidden collider, joins any query whose mask shares a bit with groundMask.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        int m_Mask;

        static LayerMask()
        {
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[6] = "FakeActor";
            names[7] = "NoCollision";
            names[8] = "Pickups";
            names[9] = "PlayerBody";
            names[10] = "EnemyBody";
            names[11] = "World";
            names[12] = "EntityPrecise";
            names[13] = "Debris";
            names[14] = "Projectile";
            names[15] = "Manual Render";
            names[16] = "SceneOnly";
            names[17] = "Ragdoll";
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public override string ToString() => m_Mask.ToString();
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        bool enabledFlag = true;

        public Collider()
        {
            all.Add(this);
        }

        public bool enabled
        {
            get => enabledFlag;
            set => enabledFlag = value;
        }

        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;

        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        internal bool Live => !destroyed && enabledFlag && gameObject != null && gameObject.Live;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!SweepSphere(ray.origin, ray.direction, 0f, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * t, normal = n, distance = t, collider = this };
            return true;
        }

        // Sweeps a sphere of radius r from o along unit d; t = distance at first contact, n = surface normal.
        internal virtual bool SweepSphere(Vector3 o, Vector3 d, float r, out float t, out Vector3 n)
        {
            return Physics.SweepSphereVsSphere(o, d, r, transform.position, 0f, out t, out n);
        }

        internal override void DestroyNow()
        {
            all.Remove(this);
            base.DestroyNow();
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(WorldCenter, new Vector3(2f * r, 2f * r, 2f * r));
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = WorldCenter;
            Vector3 d = p - c;
            float r = WorldRadius;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }

        internal override bool SweepSphere(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) => Physics.SweepSphereVsSphere(o, d, r, WorldCenter, WorldRadius, out t, out n);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 WorldHalf
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f;
            }
        }

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        public override Bounds bounds => Physics.ObbBounds(WorldCenter, transform.rotation, WorldHalf);

        public override Vector3 ClosestPoint(Vector3 p) => Physics.ObbClosest(WorldCenter, transform.rotation, WorldHalf, p);

        internal override bool SweepSphere(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) => Physics.SweepSphereVsObb(o, d, r, WorldCenter, transform.rotation, WorldHalf, out t, out n);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Mathf.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float other = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)) : direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            r = radius * other;
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = transform.rotation * axis;
            a = c - w * half;
            b = c + w * half;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out var r);
                var bb = new Bounds(a, Vector3.zero);
                bb.Encapsulate(b);
                bb.Expand(2f * r);
                return bb;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out var r);
            Vector3 s = Physics.ClosestOnSegment(a, b, p);
            Vector3 d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }

        internal override bool SweepSphere(Vector3 o, Vector3 d, float r, out float t, out Vector3 n)
        {
            Segment(out var a, out var b, out var cr);
            return Physics.SweepSphereVsCapsule(o, d, r, a, b, cr, out t, out n);
        }
    }

    /// <summary>
    /// Unlike Unity, which tests the mesh's triangles, this collider is an oriented box built from
    /// the mesh bounds and scaled by lossyScale; with no mesh, or mesh bounds of zero size, it is a
    /// unit cube around the local origin.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        Bounds LocalBounds
        {
            get
            {
                if (sharedMesh != null && sharedMesh.bounds.size.sqrMagnitude > 0f) return sharedMesh.bounds;
                return new Bounds(Vector3.zero, Vector3.one);
            }
        }

        Vector3 WorldHalf
        {
            get
            {
                Vector3 s = transform.lossyScale;
                Vector3 e = LocalBounds.extents;
                return new Vector3(Mathf.Abs(e.x * s.x), Mathf.Abs(e.y * s.y), Mathf.Abs(e.z * s.z));
            }
        }

        public override Bounds bounds => Physics.ObbBounds(transform.TransformPoint(LocalBounds.center), transform.rotation, WorldHalf);

        public override Vector3 ClosestPoint(Vector3 p) => Physics.ObbClosest(transform.TransformPoint(LocalBounds.center), transform.rotation, WorldHalf, p);

        internal override bool SweepSphere(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) => Physics.SweepSphereVsObb(o, d, r, transform.TransformPoint(LocalBounds.center), transform.rotation, WorldHalf, out t, out n);
    }

    // The collider that answers for the flat ground plane (an object kept outside the scene, on the "World" layer).
    internal sealed class GroundPlaneCollider : Collider
    {
        static GroundPlaneCollider instance;

        internal static GroundPlaneCollider Instance
        {
            get
            {
                if (IsNull(instance))
                {
                    var go = new GameObject("Ground");
                    go.layer = Physics.groundLayer;
                    go.MakePrefabAsset();
                    instance = go.AddComponent<GroundPlaneCollider>();
                    all.Remove(instance);
                }
                return instance;
            }
        }

        public override Bounds bounds => new Bounds(new Vector3(0f, Physics.groundHeight - 0.5f, 0f), new Vector3(1e6f, 1f, 1e6f));

        public override Vector3 ClosestPoint(Vector3 p) => p.y > Physics.groundHeight ? new Vector3(p.x, Physics.groundHeight, p.z) : p;
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        Vector3 vel;

        public Rigidbody()
        {
            all.Add(this);
        }

        public Vector3 velocity
        {
            get => vel;
            set => vel = value;
        }

        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        /// <summary>
        /// None of detectCollisions, maxAngularVelocity, maxDepenetrationVelocity, sleepThreshold,
        /// solverIterations, interpolation, collisionDetectionMode or inertiaTensor is read in this
        /// stub, while Unity's solver uses each; for example, Unity caps angular speed at
        /// maxAngularVelocity, but Integrate never clamps it.
        /// </summary>
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e10f;
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        bool sleeping;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            float m = mass <= 0f ? 1f : mass;
            switch (mode)
            {
                case ForceMode.Force: vel += force * (dt / m); break;
                case ForceMode.Acceleration: vel += force * dt; break;
                case ForceMode.Impulse: vel += force / m; break;
                default: vel += force; break;
            }
            sleeping = false;
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = mass <= 0f ? 1f : mass;
            // Unity scales torque by the inverse inertia tensor; here Force and Impulse divide by
            // mass instead, so inertiaTensor has no effect on the spin.
            angularVelocity += mode == ForceMode.VelocityChange ? torque : mode == ForceMode.Impulse ? torque / m : mode == ForceMode.Acceleration ? torque * Time.fixedDeltaTime : torque * (Time.fixedDeltaTime / m);
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);

        /// <summary>
        /// Unlike Unity, the body never collides with other colliders: gravity, drag and position
        /// freezes shape the velocity, and the only contact is a clamp that keeps the collider's
        /// bottom from sinking below y = 0 while the body's position starts at or above it.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (isKinematic || sleeping || destroyed || gameObject == null || !gameObject.Live) return;
            if (useGravity) vel += Physics.gravity * dt;
            if (drag > 0f) vel *= 1f / (1f + drag * dt);
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) vel.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) vel.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) vel.z = 0f;
            Vector3 p = transform.position + vel * dt;
            float bottom = 0f;
            var col = GetComponent<Collider>();
            if (col != null && !col.isTrigger && col.enabled) bottom = transform.position.y - col.bounds.min.y;
            if (Physics.groundEnabled && p.y - bottom < 0f && transform.position.y >= -0.001f)   // a spinning body's bottom moves: its centre decides
            {
                p.y = bottom;
                if (vel.y < 0f) vel.y = 0f;
            }
            transform.position = p;
            Vector3 w = angularVelocity;
            if (angularDrag > 0f) w *= 1f / (1f + angularDrag * dt);
            // Any rotation-freeze bit, or freezeRotation, zeroes all three angular axes; Unity
            // freezes only the flagged axes, so FreezeRotationY alone still lets a Unity body spin
            // about X and Z.
            if ((c & RigidbodyConstraints.FreezeRotation) != 0 || freezeRotation) w = Vector3.zero;
            angularVelocity = w;
            float ang = w.magnitude * dt * Mathf.Rad2Deg;
            if (ang > 0f) transform.rotation = Quaternion.AngleAxis(ang, w.normalized) * transform.rotation;
        }

        internal override void DestroyNow()
        {
            all.Remove(this);
            base.DestroyNow();
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSimulation { get; set; } = true;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static float bounceThreshold { get; set; } = 2f;
        public static int defaultSolverIterations { get; set; } = 6;

        // The flat ground plane at y = 0 (no collider object). A query hits it when its layer mask shares a bit with groundMask
        // (Default and the host's "World" layer 11).
        public static bool groundEnabled { get; set; } = true;
        public static int groundMask { get; set; } = (1 << 0) | (1 << 11);
        static int groundLayerValue = 11;

        // The layer of the ground's collider; setting it also makes the ground answer to that layer (and Default).
        public static int groundLayer
        {
            get => groundLayerValue;
            set
            {
                groundLayerValue = value;
                groundMask = (1 << 0) | (1 << value);
                GroundPlaneCollider.Instance.gameObject.layer = value;
            }
        }
        public static float groundHeight { get; set; } = 0f;

        internal static void ResetAll()
        {
            ignored.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        /// <summary>
        /// Only moves rigidbodies by step seconds; unlike Unity's Physics.Simulate there is no
        /// collision solving, no trigger or collision callbacks, and autoSimulation is not
        /// consulted.
        /// </summary>
        public static void Simulate(float step)
        {
            Collider.all.RemoveAll(c => c.destroyed);
            Rigidbody.all.RemoveAll(r => r.destroyed);
            foreach (var rb in Rigidbody.all.ToArray()) rb.Integrate(step);
        }

        /// <summary>
        /// Empty in this stub: queries read each transform directly when they run, unlike Unity,
        /// where transform changes reach the physics scene only once transforms are synced.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        static bool Accept(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.Live) return false;
            if ((mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger)
            {
                if (q == QueryTriggerInteraction.Ignore) return false;
                if (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers) return false;
            }
            return true;
        }

        static bool GroundInMask(int mask) => groundEnabled && (mask & groundMask) != 0;

        // ---- sweeps (the core of every cast) ----

        static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 d = direction.normalized;
            if (float.IsInfinity(maxDistance) || maxDistance > 1e7f) maxDistance = 1e7f;
            foreach (var c in Collider.all.ToArray())
            {
                if (!Accept(c, mask, q)) continue;
                // A collider the sweep starts inside is reported at distance 0, with a normal
                // pointing from it toward the origin; Unity's Raycast and SphereCast instead skip
                // colliders that contain the start point.
                if (c.SweepSphere(origin, d, radius, out float t, out Vector3 n) && t <= maxDistance)
                {
                    Vector3 center = origin + d * t;
                    hits.Add(new RaycastHit { point = radius > 0f ? center - n * radius : center, normal = n, distance = t, collider = c });
                }
            }
            // Unity has no implicit ground; here a plane at groundHeight joins any query whose
            // mask overlaps groundMask, is hit only from above while moving downward, and is
            // reported with the shared ground collider.
            if (GroundInMask(mask))
            {
                float h = origin.y - groundHeight - radius;
                if (h >= -1e-4f && d.y < -1e-6f)
                {
                    float t = Mathf.Max(0f, h / -d.y);
                    if (t <= maxDistance)
                    {
                        Vector3 p = origin + d * t;
                        p.y = groundHeight;
                        hits.Add(new RaycastHit { point = p, normal = Vector3.up, distance = t, collider = GroundPlaneCollider.Instance });
                    }
                }
            }
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (var h in hits)
            {
                if (h.distance < hit.distance) hit = h;
            }
            return true;
        }

        // ---- Raycast ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            hitInfo = default;
            if (d.sqrMagnitude < 1e-12f) return false;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- SphereCast ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        // ---- CapsuleCast: the capsule is swept as spheres along its segment ----

        static List<RaycastHit> CapsuleSweep(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            RaycastHit? ground = null;
            // Unity sweeps the exact capsule; here five spheres at 0, 1/4, 1/2, 3/4 and 1 of the
            // way from p1 to p2 are swept, and each collider keeps its nearest hit, so a thin
            // object lying between two sample spheres can be missed.
            for (int i = 0; i <= 4; i++)
            {
                Vector3 o = Vector3.Lerp(p1, p2, i / 4f);
                foreach (var h in Sweep(o, direction, radius, maxDistance, mask, q))
                {
                    if (h.collider is GroundPlaneCollider)
                    {
                        if (ground == null || h.distance < ground.Value.distance) ground = h;
                    }
                    else if (!best.TryGetValue(h.collider, out var b) || h.distance < b.distance)
                    {
                        best[h.collider] = h;
                    }
                }
            }
            var list = best.Values.ToList();
            if (ground != null) list.Add(ground.Value);
            return list;
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        // ---- overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Collider.all.ToArray())
            {
                if (Accept(c, layerMask, queryTriggerInteraction) && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) list.Add(c);
            }
            if (GroundInMask(layerMask) && position.y - groundHeight <= radius) list.Add(GroundPlaneCollider.Instance);
            return list.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Collider.all.ToArray())
            {
                if (!Accept(c, layerMask, queryTriggerInteraction)) continue;
                Vector3 s = ClosestOnSegment(point0, point1, c.bounds.center);
                for (int i = 0; i < 3; i++)
                {
                    Vector3 cp = c.ClosestPoint(s);
                    s = ClosestOnSegment(point0, point1, cp);
                }
                if ((c.ClosestPoint(s) - s).sqrMagnitude <= radius * radius) list.Add(c);
            }
            if (GroundInMask(layerMask) && Mathf.Min(point0.y, point1.y) - groundHeight <= radius) list.Add(GroundPlaneCollider.Instance);
            return list.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            var list = new List<Collider>();
            foreach (var c in Collider.all.ToArray())
            {
                if (!Accept(c, layerMask, queryTriggerInteraction)) continue;
                Vector3 p = c.bounds.center;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 inBox = ObbClosest(center, orientation, halfExtents, p);
                    p = c.ClosestPoint(inBox);
                }
                if ((ObbClosest(center, orientation, halfExtents, p) - p).sqrMagnitude <= 1e-6f) list.Add(c);
            }
            if (GroundInMask(layerMask) && ObbBounds(center, orientation, halfExtents).min.y <= groundHeight) list.Add(GroundPlaneCollider.Instance);
            return list.ToArray();
        }

        // ---- geometry helpers ----

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
            return a + ab * t;
        }

        internal static Bounds ObbBounds(Vector3 c, Quaternion r, Vector3 half)
        {
            Vector3 ax = r * new Vector3(half.x, 0f, 0f), ay = r * new Vector3(0f, half.y, 0f), az = r * new Vector3(0f, 0f, half.z);
            Vector3 e = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, e * 2f);
        }

        internal static Vector3 ObbClosest(Vector3 c, Quaternion r, Vector3 half, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(r) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return c + r * l;
        }

        internal static bool SweepSphereVsSphere(Vector3 o, Vector3 d, float r, Vector3 c, float cr, out float t, out Vector3 n)
        {
            float R = r + cr;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - R * R;
            t = 0f;
            n = Vector3.up;
            if (cc <= 0f)
            {
                n = m.sqrMagnitude > 1e-12f ? m.normalized : -d;
                return true;
            }
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            if (t < 0f) t = 0f;
            n = (o + d * t - c).normalized;
            return true;
        }

        internal static bool SweepSphereVsObb(Vector3 o, Vector3 d, float r, Vector3 c, Quaternion rot, Vector3 half, out float t, out Vector3 n)
        {
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - c);
            Vector3 ld = inv * d;
            Vector3 h = half + new Vector3(r, r, r);
            t = 0f;
            n = Vector3.up;
            float tmin = 0f, tmax = float.MaxValue;
            int axis = -1;
            float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-9f)
                {
                    if (lo[i] < -h[i] || lo[i] > h[i]) return false;
                    continue;
                }
                float inv1 = 1f / ld[i];
                float t1 = (-h[i] - lo[i]) * inv1;
                float t2 = (h[i] - lo[i]) * inv1;
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    s = 1f;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = s;
                }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            t = tmin;
            Vector3 ln = Vector3.zero;
            if (axis >= 0) ln[axis] = sign;
            else
            {
                Vector3 q = lo;
                ln = q.sqrMagnitude > 1e-12f ? q.normalized : -ld;
            }
            n = rot * ln;
            return true;
        }

        internal static bool SweepSphereVsCapsule(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, float cr, out float t, out Vector3 n)
        {
            float R = r + cr;
            t = 0f;
            n = Vector3.up;
            Vector3 s0 = ClosestOnSegment(a, b, o);
            if ((o - s0).sqrMagnitude <= R * R)
            {
                n = (o - s0).sqrMagnitude > 1e-12f ? (o - s0).normalized : -d;
                return true;
            }
            float best = float.MaxValue;
            bool hit = false;
            Vector3 ab = b - a;
            float abl = ab.magnitude;
            if (abl > 1e-6f)
            {
                Vector3 ax = ab / abl;
                Vector3 m = o - a;
                Vector3 dp = d - ax * Vector3.Dot(d, ax);
                Vector3 mp = m - ax * Vector3.Dot(m, ax);
                float A = Vector3.Dot(dp, dp), B = Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - R * R;
                if (A > 1e-12f)
                {
                    float disc = B * B - A * C;
                    if (disc >= 0f)
                    {
                        float tc = (-B - Mathf.Sqrt(disc)) / A;
                        if (tc >= 0f)
                        {
                            float proj = Vector3.Dot(m + d * tc, ax);
                            if (proj >= 0f && proj <= abl)
                            {
                                best = tc;
                                hit = true;
                            }
                        }
                    }
                }
            }
            foreach (var end in new[] { a, b })
            {
                if (SweepSphereVsSphere(o, d, r, end, cr, out float te, out _) && te < best)
                {
                    best = te;
                    hit = true;
                }
            }
            if (!hit) return false;
            t = best;
            Vector3 p = o + d * t;
            n = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }
    }
}
