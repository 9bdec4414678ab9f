// Stand-in for the engine's physics (UnityEngine): colliders are plain shapes, queries search the
// colliders that exist plus flat ground at Physics.groundLevel, and bodies move by their velocity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Unlike Unity, which gives the attached Rigidbody's transform when there is one, this
        /// always gives the collider's own transform.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        PhysicsMaterial _material;
        /// <summary>Made on first ask, as the engine gives each collider its own.</summary>
        public PhysicsMaterial material { get => _material ??= new PhysicsMaterial(); set => _material = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>World box around the shape.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal virtual float Radius => 0;
        internal virtual (Vector3, Vector3) Segment => (transform.position, transform.position);
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
        static float Max(Vector3 s) => Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        internal override float Radius => radius * Max(transform.lossyScale);
        internal override (Vector3, Vector3) Segment { get { var c = transform.TransformPoint(center); return (c, c); } }
        public override Bounds bounds => new Bounds(Segment.Item1, Vector3.one * Radius * 2);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public Vector3 center;
        public int direction = 1;
        internal override float Radius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.z));
        internal override (Vector3, Vector3) Segment
        {
            get
            {
                float half = Mathf.Max(0, height * 0.5f - radius);
                var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
                return (transform.TransformPoint(center - axis * half), transform.TransformPoint(center + axis * half));
            }
        }
        public override Bounds bounds
        {
            get
            {
                var (a, b) = Segment;
                var box = new Bounds(a, Vector3.one * Radius * 2);
                box.Encapsulate(new Bounds(b, Vector3.one * Radius * 2));
                return box;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one, center;
        /// <summary>
        /// The box ignores the transform's rotation, and its size can come out negative under
        /// negative scale; Unity's bounds enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;
        /// <summary>
        /// The box is sized by the transform's scale alone and ignores sharedMesh; Unity's bounds
        /// come from the mesh itself.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction, staticFriction, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;
    }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool useGravity = true, isKinematic;
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public RigidbodyConstraints constraints;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool IsSleeping() => linearVelocity.sqrMagnitude < 1e-6f && angularVelocity.sqrMagnitude < 1e-6f;
        /// <summary>
        /// In this stub, velocity changes at once for every mode, even on kinematic bodies and
        /// whatever the constraints; Unity gathers forces and applies them during the next physics
        /// step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force / mass * dt; break;
                case ForceMode.Acceleration: linearVelocity += force * dt; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }
        /// <summary>
        /// The body jumps here at once; Unity moves a kinematic body to the new position during the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
    }

    public struct LayerMask
    {
        static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        /// <summary>Height of the stand-in world's flat ground, which sits on the "terrain" layer.</summary>
        public static float groundLevel;
        /// <summary>The ground's collider, on the terrain layer, reported by hits on the ground.</summary>
        public static Collider ground;

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && c != ground);

        static bool GroundInMask(int mask) => (mask & (1 << LayerMask.NameToLayer("terrain"))) != 0;

        public static bool Raycast(Vector3 origin, Vector3 dir, float distance, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, dir, out _, distance, mask, q);
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float distance = float.PositiveInfinity, int mask = -1,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // A ray whose origin lies inside a collider hits it at distance 0 here; Unity's
            // raycasts do not detect colliders that contain the origin.
            var all = Cast(origin, dir.normalized, 0, distance, mask, q);
            hit = all.FirstOrDefault();
            return all.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float distance = float.PositiveInfinity, int mask = -1,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, dir.normalized, 0, distance, mask, q).ToArray();

        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 dir, out RaycastHit hit, float distance, int mask,
            QueryTriggerInteraction q)
        {
            var all = CapsuleHits(p1, p2, radius, dir, distance, mask, q);
            hit = all.FirstOrDefault();
            return all.Count > 0;
        }

        public static int CapsuleCastNonAlloc(Vector3 p1, Vector3 p2, float radius, Vector3 dir, RaycastHit[] results, float distance,
            int mask, QueryTriggerInteraction q)
        {
            var all = CapsuleHits(p1, p2, radius, dir, distance, mask, q);
            int n = Math.Min(all.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = all[i];
            return n;
        }

        static List<RaycastHit> CapsuleHits(Vector3 p1, Vector3 p2, float radius, Vector3 dir, float distance, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            // The capsule sweep is approximated by three sphere casts, from each end and the
            // middle, keeping the nearest hit per collider; Unity sweeps the whole capsule shape.
            foreach (var origin in new[] { p1, (p1 + p2) * 0.5f, p2 })
                foreach (var h in Cast(origin, dir, radius, distance, mask, q))
                    if (!hits.Any(x => x.collider == h.collider)) hits.Add(h);
                    else
                    {
                        int i = hits.FindIndex(x => x.collider == h.collider);
                        if (h.distance < hits[i].distance) hits[i] = h;
                    }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>Hits of a sphere of the given radius (0 for a ray) moving along dir, nearest first.</summary>
        static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float radius, float distance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(mask, q))
            {
                float t;
                if (c is BoxCollider || c is MeshCollider) t = RayBox(origin, dir, c.bounds, radius);
                else t = RayCapsule(origin, dir, c.Segment, c.Radius + radius);
                if (t < 0 || t > distance) continue;
                var p = origin + dir * t;
                var (a, b) = c.Segment;
                // The normal points away from the collider's centre or segment rather than from
                // the face that was struck, so a box hit gives a slanted normal; Unity reports the
                // surface normal.
                var n = (p - Closest(a, b, p)).normalized;
                hits.Add(new RaycastHit { point = p - n * radius, normal = n, distance = t, collider = c });
            }
            if (GroundInMask(mask) && dir.y < 0)
            {
                float t = (origin.y - radius - groundLevel) / -dir.y;
                if (t >= 0 && t <= distance)
                    hits.Add(new RaycastHit { point = origin + dir * t - Vector3.up * radius, normal = Vector3.up, distance = t, collider = ground });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float len = ab.sqrMagnitude;
            return len < 1e-8f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        static float RayCapsule(Vector3 o, Vector3 d, (Vector3 a, Vector3 b) seg, float r)
        {
            // Inside the capsule: 0. Else the nearest hit on spheres of radius r at both ends and the middle.
            var c = Closest(seg.a, seg.b, o);
            if ((o - c).magnitude <= r) return 0;
            float best = -1;
            for (int i = 0; i < 3; i++)
            {
                var point = i == 0 ? seg.a : i == 1 ? seg.b : (seg.a + seg.b) * 0.5f;
                var oc = o - point;
                float bq = Vector3.Dot(oc, d), cq = oc.sqrMagnitude - r * r, disc = bq * bq - cq;
                if (disc < 0) continue;
                float t = -bq - Mathf.Sqrt(disc);
                if (t >= 0 && (best < 0 || t < best)) best = t;
            }
            return best;
        }

        static float RayBox(Vector3 o, Vector3 d, Bounds box, float r)
        {
            var lo = box.min - Vector3.one * r; var hi = box.max + Vector3.one * r;
            float tmin = 0, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return -1;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                tmin = Mathf.Max(tmin, Mathf.Min(t1, t2));
                tmax = Mathf.Min(tmax, Mathf.Max(t1, t2));
                if (tmin > tmax) return -1;
            }
            return tmin;
        }

        public static int OverlapSphereNonAlloc(Vector3 center, float radius, Collider[] results, int mask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (var c in Candidates(mask, q))
            {
                if (n >= results.Length) break;
                bool inside = c is BoxCollider || c is MeshCollider
                    ? (Vector3.Max(c.bounds.min, Vector3.Min(center, c.bounds.max)) - center).magnitude <= radius
                    : (Closest(c.Segment.Item1, c.Segment.Item2, center) - center).magnitude <= radius + c.Radius;
                if (inside) results[n++] = c;
            }
            return n;
        }

        /// <summary>Moves the bodies that are not kinematic by their velocity, with gravity, and stops them on the ground.</summary>
        internal static void Step(float dt)
        {
            // This stub applies gravity and ground stops only: no damping, no spin, no collisions
            // between bodies and no constraints but FreezeAll, unlike Unity's simulation.
            foreach (var body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (body.isKinematic || body.constraints == RigidbodyConstraints.FreezeAll) continue;
                if (body.useGravity) body.linearVelocity += gravity * dt;
                var p = body.position + body.linearVelocity * dt;
                if (p.y < groundLevel) { p.y = groundLevel; if (body.linearVelocity.y < 0) body.linearVelocity.y = 0; }
                body.position = p;
            }
        }
    }
}
