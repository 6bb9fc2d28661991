// Stand-in for UnityEngine's Collider and its kinds (BoxCollider, SphereCollider, CapsuleCollider, MeshCollider,
// CharacterController), Rigidbody with its enums (ForceMode, RigidbodyInterpolation, CollisionDetectionMode,
// RigidbodyConstraints, CollisionFlags) and Collision. Shapes are placed from the Transform in world space for
// the physics queries (a mesh collider as its mesh's box); a Rigidbody keeps its values plainly and moves by its
// velocity each fixed step (no gravity or contacts), a CharacterController moves by sweeping its capsule against the
// other colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        private static readonly List<Collider> s_All = new List<Collider>();
        private static int s_Dead;

        internal bool m_Enabled = true;

        public Collider() { s_All.Add(this); }

        internal override void ResetForClone(GameObject owner)
        {
            base.ResetForClone(owner);
            s_All.Add(this);
        }

        internal override void OnDestroyedInternal()
        {
            if (++s_Dead > 256)
            {
                s_All.RemoveAll(c => c.m_Destroyed);
                s_Dead = 0;
            }
        }

        internal static IEnumerable<Collider> Live()
        {
            for (int i = 0; i < s_All.Count; i++)
            {
                Collider c = s_All[i];
                if (!c.m_Destroyed) yield return c;
            }
        }

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => m_GameObject != null ? m_GameObject.GetComponentInParent<Rigidbody>(true) : null;

        public Bounds bounds => m_GameObject == null || !enabled || !m_GameObject.activeInHierarchy ? new Bounds() : WorldShape().WorldBounds;

        internal Shape WorldShape()
        {
            Transform t = transform;
            return ShapeAt(t.position, t.rotation, t.lossyScale);
        }

        internal Shape ShapeAt(Vector3 position, Quaternion rotation) => ShapeAt(position, rotation, transform.lossyScale);

        internal virtual bool HasShape => true;

        /// <summary>The collider's shape with its transform at this pose.</summary>
        internal virtual Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
            => Shape.Capsule(position, position, 0f);

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public Vector3 ClosestPoint(Vector3 position) => WorldShape().Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Physics.RayShape(WorldShape(), ray.origin, ray.direction, 0f, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, m_Distance = t, m_Point = ray.GetPoint(t), m_Normal = n };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
            => Shape.Box(position + rotation * Vector3.Scale(center, scale), rotation, Abs(Vector3.Scale(size, scale)) * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Vector3 c = position + rotation * Vector3.Scale(center, scale);
            Vector3 s = Abs(scale);
            return Shape.Capsule(c, c, radius * Math.Max(s.x, Math.Max(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
            => CapsuleShape(position, rotation, scale, center, radius, height, direction);

        internal static Shape CapsuleShape(Vector3 position, Quaternion rotation, Vector3 scale, Vector3 center, float radius, float height, int direction)
        {
            Vector3 s = Abs(scale);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = s[direction];
            float across = direction == 0 ? Math.Max(s.y, s.z) : direction == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y);
            float r = radius * across;
            float half = Math.Max(0f, height * along * 0.5f - r);
            Vector3 c = position + rotation * Vector3.Scale(center, scale);
            Vector3 w = rotation * axis * half;
            return Shape.Capsule(c - w, c + w, r);
        }
    }

    /// <summary>A mesh collider takes the mesh of the MeshFilter beside it and is queried as the box of that
    /// mesh's bounds; without a mesh it is hit by nothing.</summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }

        private Mesh Mesh => m_GameObject != null ? m_GameObject.GetComponent<MeshFilter>()?.sharedMesh : null;

        internal override bool HasShape => Mesh != null;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Mesh mesh = Mesh;
            Bounds b = mesh != null ? mesh.bounds : new Bounds();
            return Shape.Box(position + rotation * Vector3.Scale(b.center, scale), rotation, Abs(Vector3.Scale(b.extents, scale)));
        }
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
            => CapsuleCollider.CapsuleShape(position, Quaternion.identity, scale, center, radius, height, 1);

        /// <summary>Moves by motion, stopping short of the first collider the capsule would run into; one it starts in or
        /// touching stops a motion into it, not one away from it, as the engine's controller does.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            Transform t = transform;
            Vector3 start = t.position;
            CollisionFlags flags = CollisionFlags.None;
            float dist = motion.magnitude;
            if (dist >= minMoveDistance && enabled)
            {
                Shape me = WorldShape();
                Vector3 dir = motion / dist;
                float allowed = Free(me, dir, dist, out Vector3 stopN);
                if (allowed < dist) flags = stopN.y > 0.7f ? CollisionFlags.Below : stopN.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
                t.position = start + dir * allowed;
                // a ledge no higher than stepOffset is stepped onto, as the engine's controller does
                if (flags == CollisionFlags.Sides && stepOffset > 0f && Math.Abs(dir.y) < 0.5f)
                {
                    Vector3 lift = Vector3.up * stepOffset;
                    float free = Free(Shape.Capsule(me.A + lift, me.B + lift, me.Radius), dir, dist, out _);
                    if (free > allowed) { t.position = start + lift + dir * free; flags = CollisionFlags.None; }
                }
                // the rest of the motion slides along what stopped it, and on along what stops that, as the engine's
                // controller does
                Vector3 rest = dir * (dist - allowed);
                for (int pass = 0; pass < 3 && flags != CollisionFlags.None; pass++)
                {
                    rest = Vector3.ProjectOnPlane(rest, stopN);
                    float len = rest.magnitude;
                    if (len < minMoveDistance) break;
                    float go = Free(WorldShape(), rest / len, len, out stopN);
                    t.position += rest / len * go;
                    rest *= 1f - go / len;
                }
            }
            if (flags == CollisionFlags.None && motion.y <= 0f)
            {
                // standing on something just below counts as grounded
                Shape me = WorldShape();
                foreach (RaycastHit g in Physics.Sweep(me.A, me.B, me.Radius * 0.95f, Vector3.down, skinWidth * 2f + 0.01f, Physics.AllLayers, QueryTriggerInteraction.Ignore, false))
                    if (Blocks(g)) { flags |= CollisionFlags.Below; break; }
            }
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (t.position - start) / dt : Vector3.zero;
            return flags;
        }

        /// <summary>How far the capsule me goes along dir (a unit vector), up to dist: skinWidth short of the first
        /// collider it would run into, and not at all into one it starts in or touching; stop is that one's normal.</summary>
        private float Free(Shape me, Vector3 dir, float dist, out Vector3 stop)
        {
            float free = dist;
            stop = Vector3.zero;
            foreach (RaycastHit h in Physics.Sweep(me.A, me.B, me.Radius, dir, dist + skinWidth, Physics.AllLayers, QueryTriggerInteraction.Ignore, true))
            {
                if (!Blocks(h)) continue;
                Vector3 n = h.distance > 0f ? h.normal : Away(me, h.collider.WorldShape());
                float d = Math.Max(0f, h.distance - skinWidth);
                if (Vector3.Dot(n, dir) < 0f && d < free) { free = d; stop = n; }
            }
            return free;
        }

        /// <summary>The way out of a collider the capsule me is in or touches.</summary>
        private static Vector3 Away(Shape me, Shape other)
        {
            float d = Physics.CoreDistance(me, other, out Vector3 ps, out Vector3 pt);
            if (d > 1e-5f) return (ps - pt) / d;
            Physics.Penetration(me, other, out Vector3 dir, out _);
            return dir;
        }

        /// <summary>A hit on another collider that this one collides with (its layer, and not ignored by IgnoreCollision).</summary>
        private bool Blocks(RaycastHit h)
            => h.collider != this && !h.collider.transform.IsChildOf(transform) && !Physics.IgnoresCollision(this, h.collider)
               && !Physics.GetIgnoreLayerCollision(m_GameObject.layer, h.collider.gameObject.layer);
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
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

    /// <summary>Plain values; forces change the velocity at once, and each fixed step a body that isn't kinematic
    /// moves by its velocity (nothing else: no gravity, no contacts).</summary>
    public class Rigidbody : Component
    {
        private static readonly List<Rigidbody> s_All = new List<Rigidbody>();

        public Rigidbody() { s_All.Add(this); }

        internal override void ResetForClone(GameObject owner)
        {
            base.ResetForClone(owner);
            s_All.Add(this);
        }

        /// <summary>One fixed step: the live bodies that aren't kinematic move by their velocity.</summary>
        internal static void Move(float dt)
        {
            s_All.RemoveAll(b => b.m_Destroyed);
            foreach (Rigidbody b in s_All.ToArray())
                if (!b.isKinematic && b.m_GameObject.m_SceneHandle != 0 && b.m_GameObject.activeInHierarchy && b.linearVelocity != Vector3.zero)
                    b.transform.position += b.linearVelocity * dt;
        }

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;

        /// <summary>Older names of linearVelocity, linearDamping and angularDamping.</summary>
        public float drag
        {
            get => linearDamping;
            set => linearDamping = value;
        }

        public float angularDrag
        {
            get => angularDamping;
            set => angularDamping = value;
        }

        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public void MovePosition(Vector3 position) => transform.position = position;

        private Vector3 Change(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Impulse: return force / Math.Max(mass, 1e-6f);
                case ForceMode.VelocityChange: return force;
                case ForceMode.Acceleration: return force * Time.fixedDeltaTime;
                default: return force * Time.fixedDeltaTime / Math.Max(mass, 1e-6f);
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) linearVelocity += Change(force, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = worldCenterOfMass - explosionPosition;
            float dist = d.magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = (dist > 1e-5f ? d / dist : Vector3.up) + Vector3.up * upwardsModifier;
            AddForce(dir.normalized * explosionForce * falloff, mode);
        }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
    }
}
