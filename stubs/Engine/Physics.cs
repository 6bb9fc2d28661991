// Stand-in for UnityEngine's physics queries: Physics (Raycast, SphereCast, CapsuleCast, Linecast, Overlap*,
// Check*, ComputePenetration, layer collision table), RaycastHit, QueryTriggerInteraction. Every query is
// answered from the colliders that exist now (box, sphere, capsule and character controller shapes in world
// space, mesh colliders as their bounding box), honouring layer masks, triggers and disabled/inactive objects.
// There is no simulation; the physics step only sends the trigger messages (OnTriggerEnter/OnTriggerExit).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers Unity-style physics queries by geometry alone. Every collider that passes the layer,
    /// trigger and activity filter becomes a world Shape, either a swollen segment or an oriented
    /// box. Casts run Sweep, which ray-tests each shape, inflated by the query radius, from one or
    /// more points along the query segment. Overlap and check calls test shapes pairwise with
    /// Overlaps. First, Sorted and Fill then pick the nearest hit, sort every hit, or copy hits
    /// into the caller's array. SendTriggers keeps the trigger pairs that overlapped at its last
    /// call in s_Inside and diffs against them, so it must run once per step to give enter and exit
    /// messages.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    /// <summary>A convex shape in world space: a segment (or point) swollen by a radius, or an oriented box.</summary>
    internal struct Shape
    {
        public bool IsBox;
        public Vector3 A, B;
        public float Radius;
        public Vector3 Center;
        public Quaternion Rot;
        public Vector3 Half;

        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { A = a, B = b, Radius = r, Rot = Quaternion.identity };
        public static Shape Box(Vector3 c, Quaternion rot, Vector3 half) => new Shape { IsBox = true, Center = c, Rot = rot, Half = half, A = c, B = c };

        public Vector3 Centroid => IsBox ? Center : (A + B) * 0.5f;

        /// <summary>Closest point of the core (segment or box) to p.</summary>
        public Vector3 CoreClosest(Vector3 p)
        {
            if (!IsBox) return Physics.ClosestOnSegment(p, A, B);
            Vector3 l = Quaternion.Inverse(Rot) * (p - Center);
            l = new Vector3(Mathf.Clamp(l.x, -Half.x, Half.x), Mathf.Clamp(l.y, -Half.y, Half.y), Mathf.Clamp(l.z, -Half.z, Half.z));
            return Center + Rot * l;
        }

        /// <summary>Closest point of the whole shape to p (p itself when inside).</summary>
        public Vector3 Closest(Vector3 p)
        {
            Vector3 c = CoreClosest(p);
            if (IsBox || Radius <= 0f) return c;
            Vector3 d = p - c;
            float m = d.magnitude;
            return m <= Radius ? p : c + d / m * Radius;
        }

        public Bounds WorldBounds
        {
            get
            {
                if (!IsBox)
                {
                    var b = new Bounds(A, Vector3.zero);
                    b.Encapsulate(B);
                    b.Expand(Radius * 2f);
                    return b;
                }
                Vector3 ext = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 axis = Rot * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
                    float h = Half[i];
                    ext += new Vector3(Math.Abs(axis.x) * h, Math.Abs(axis.y) * h, Math.Abs(axis.z) * h);
                }
                return new Bounds(Center, ext * 2f);
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }

        private static readonly bool[,] s_IgnoreLayers = new bool[32, 32];
        private static readonly HashSet<long> s_IgnorePairs = new HashSet<long>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            s_IgnoreLayers[layer1, layer2] = ignore;
            s_IgnoreLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoreLayers[layer1 & 31, layer2 & 31];

        private static long PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? ((long)x << 32) | (uint)y : ((long)y << 32) | (uint)x;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_IgnorePairs.Add(PairKey(collider1, collider2));
            else s_IgnorePairs.Remove(PairKey(collider1, collider2));
        }

        internal static bool IgnoresCollision(Collider a, Collider b) => s_IgnorePairs.Contains(PairKey(a, b));

        // ---- geometry helpers ----

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        /// <summary>Distance between the cores of two shapes (alternating projection, exact for boxes by SAT).</summary>
        internal static float CoreDistance(Shape s, Shape t, out Vector3 ps, out Vector3 pt)
        {
            ps = s.CoreClosest(t.Centroid);
            pt = t.CoreClosest(ps);
            for (int i = 0; i < 32; i++)
            {
                Vector3 nps = s.CoreClosest(pt);
                Vector3 npt = t.CoreClosest(nps);
                bool done = (nps - ps).sqrMagnitude < 1e-12f && (npt - pt).sqrMagnitude < 1e-12f;
                ps = nps;
                pt = npt;
                if (done) break;
            }
            return (ps - pt).magnitude;
        }

        internal static bool Overlaps(Shape s, Shape t)
        {
            if (s.IsBox && t.IsBox) return BoxPenetration(s, t, out _, out _);
            if (!s.WorldBounds.Intersects(t.WorldBounds)) return false;
            return CoreDistance(s, t, out _, out _) <= s.Radius + t.Radius + 1e-5f;
        }

        private static Vector3 Axis(Quaternion r, int i) => r * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);

        private static float Project(Shape b, Vector3 axis)
            => Math.Abs(Vector3.Dot(Axis(b.Rot, 0), axis)) * b.Half.x + Math.Abs(Vector3.Dot(Axis(b.Rot, 1), axis)) * b.Half.y + Math.Abs(Vector3.Dot(Axis(b.Rot, 2), axis)) * b.Half.z;

        /// <summary>Separating axis test of two boxes; the direction moves a out of b by depth.</summary>
        private static bool BoxPenetration(Shape a, Shape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero;
            depth = float.MaxValue;
            var axes = new List<Vector3>(15);
            for (int i = 0; i < 3; i++) axes.Add(Axis(a.Rot, i));
            for (int i = 0; i < 3; i++) axes.Add(Axis(b.Rot, i));
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 c = Vector3.Cross(Axis(a.Rot, i), Axis(b.Rot, j));
                    if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
                }
            Vector3 d = a.Center - b.Center;
            foreach (Vector3 axis in axes)
            {
                float dist = Vector3.Dot(d, axis);
                float overlap = Project(a, axis) + Project(b, axis) - Math.Abs(dist);
                if (overlap < 0f) return false;
                if (overlap < depth)
                {
                    depth = overlap;
                    dir = dist >= 0f ? axis : -axis;
                }
            }
            return true;
        }

        /// <summary>Least translation moving s out of t.</summary>
        internal static bool Penetration(Shape s, Shape t, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero;
            depth = 0f;
            if (s.IsBox && t.IsBox) return BoxPenetration(s, t, out dir, out depth);
            float dist = CoreDistance(s, t, out Vector3 ps, out Vector3 pt);
            float r = s.Radius + t.Radius;
            if (dist > r) return false;
            if (dist > 1e-5f)
            {
                dir = (ps - pt) / dist;
                depth = r - dist;
                return depth > 0f;
            }
            // the cores touch: push out through the nearest face (box) or sideways (segments)
            if (t.IsBox || s.IsBox)
            {
                Shape box = t.IsBox ? t : s;
                Vector3 p = t.IsBox ? ps : pt;
                Vector3 l = Quaternion.Inverse(box.Rot) * (p - box.Center);
                int best = 0;
                float bestGap = float.MaxValue, sign = 1f;
                for (int i = 0; i < 3; i++)
                {
                    float gap = box.Half[i] - Math.Abs(l[i]);
                    if (gap < bestGap) { bestGap = gap; best = i; sign = l[i] >= 0f ? 1f : -1f; }
                }
                Vector3 n = Axis(box.Rot, best) * sign;
                dir = t.IsBox ? n : -n;
                depth = bestGap + r;
                return true;
            }
            Vector3 side = Vector3.Cross(s.B - s.A, t.B - t.A);
            if (side.sqrMagnitude < 1e-10f) side = Vector3.Cross(s.B - s.A + new Vector3(0f, 0f, 1e-3f), Vector3.up);
            if (side.sqrMagnitude < 1e-10f) side = Vector3.right;
            dir = side.normalized;
            depth = r;
            return true;
        }

        /// <summary>First hit of a ray on a shape swollen by inflate; false when missed or when it starts inside.</summary>
        internal static bool RayShape(Shape s, Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            if (s.IsBox)
            {
                Quaternion inv = Quaternion.Inverse(s.Rot);
                Vector3 lo = inv * (o - s.Center), ld = inv * d;
                Vector3 h = s.Half + new Vector3(inflate, inflate, inflate);
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                int axis = -1;
                float sign = 0f;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(ld[i]) < 1e-9f)
                    {
                        if (lo[i] < -h[i] || lo[i] > h[i]) return false;
                        continue;
                    }
                    float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                    float s1 = -1f;
                    if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s1 = 1f; }
                    if (t1 > tmin) { tmin = t1; axis = i; sign = s1; }
                    tmax = Math.Min(tmax, t2);
                    if (tmin > tmax) return false;
                }
                if (axis < 0 || tmin < 0f) return false;
                t = tmin;
                Vector3 ln = Vector3.zero;
                ln[axis] = sign;
                n = s.Rot * ln;
                return true;
            }
            float R = s.Radius + inflate;
            Vector3 ba = s.B - s.A, oa = o - s.A;
            float baba = Vector3.Dot(ba, ba);
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.zero;
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float a = baba - bard * bard;
                if (a > 1e-9f)
                {
                    float b = baba * rdoa - baoa * bard;
                    float c = baba * oaoa - baoa * baoa - R * R * baba;
                    float h = b * b - a * c;
                    if (h >= 0f)
                    {
                        float tt = (-b - (float)Math.Sqrt(h)) / a;
                        float y = baoa + tt * bard;
                        if (y > 0f && y < baba && tt >= 0f)
                        {
                            best = tt;
                            Vector3 p = o + d * tt;
                            bestN = (p - (s.A + ba * (y / baba))).normalized;
                        }
                    }
                }
            }
            for (int k = 0; k < (baba > 1e-12f ? 2 : 1); k++)
            {
                Vector3 cap = k == 0 ? s.A : s.B;
                Vector3 oc = o - cap;
                float b = Vector3.Dot(d, oc), c = Vector3.Dot(oc, oc) - R * R;
                float h = b * b - c;
                if (h < 0f) continue;
                float tt = -b - (float)Math.Sqrt(h);
                if (tt >= 0f && tt < best)
                {
                    best = tt;
                    bestN = (o + d * tt - cap).normalized;
                }
            }
            // starting inside the shape is no hit
            Vector3 core = s.CoreClosest(o);
            if ((o - core).sqrMagnitude < R * R) return false;
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            n = bestN;
            return true;
        }

        // ---- collider filter ----

        private static bool Wanted(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (Object.IsDead(c) || !c.enabled || c.m_GameObject == null || !c.HasShape) return false;
            GameObject go = c.m_GameObject;
            if (go.m_SceneHandle == 0 || !go.activeInHierarchy) return false;
            if ((layerMask & (1 << go.m_Layer)) == 0) return false;
            if (c.isTrigger)
            {
                if (q == QueryTriggerInteraction.Ignore) return false;
                if (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers) return false;
            }
            return true;
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Collider.Live())
                if (Wanted(c, layerMask, q)) yield return c;
        }

        // ---- casts ----

        /// <summary>Every hit of a shape swept along dir: sphere samples along a..b with radius r. Hits starting
        /// inside are reported at distance 0 when includeStarting.</summary>
        internal static List<RaycastHit> Sweep(Vector3 a, Vector3 b, float r, Vector3 dir, float maxDistance, int layerMask, QueryTriggerInteraction q, bool includeStarting)
        {
            var hits = new List<RaycastHit>();
            float len = dir.magnitude;
            if (len < 1e-9f) return hits;
            dir /= len;
            if (float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            Shape query = Shape.Capsule(a, b, r);
            // A capsule is swept as at most nine spheres placed along point1..point2, so for a
            // capsule longer than about 16 radii the samples sit more than a diameter apart, and a
            // thin collider passing between them is missed; Unity sweeps the whole capsule. For
            // example, a=(0,0,0), b=(0,4,0) and r=0.25 give 4/0.25+2=18, capped to 9 samples 0.5
            // apart, exactly one diameter.
            int samples = (a - b).sqrMagnitude < 1e-10f ? 1 : Math.Max(2, Math.Min(9, (int)((a - b).magnitude / Math.Max(r, 0.05f)) + 2));
            bool finite = !float.IsPositiveInfinity(maxDistance);
            Bounds sweep = query.WorldBounds;
            if (finite) sweep.Encapsulate(new Bounds(query.Centroid + dir * maxDistance, sweep.size));
            foreach (Collider c in Candidates(layerMask, q))
            {
                Shape s = c.WorldShape();
                if (finite && !sweep.Intersects(s.WorldBounds)) continue;
                if (r > 0f || samples > 1)
                {
                    if (Overlaps(query, s))
                    {
                        if (includeStarting)
                            hits.Add(new RaycastHit { m_Collider = c, m_Distance = 0f, m_Point = Vector3.zero, m_Normal = -dir });
                        continue;
                    }
                }
                float best = float.PositiveInfinity;
                Vector3 bestN = Vector3.zero, bestP = Vector3.zero;
                for (int i = 0; i < samples; i++)
                {
                    Vector3 o = samples == 1 ? a : Vector3.Lerp(a, b, i / (float)(samples - 1));
                    if (RayShape(s, o, dir, r, out float t, out Vector3 n) && t <= maxDistance && t < best)
                    {
                        best = t;
                        bestN = n;
                        bestP = o + dir * t - n * r;
                    }
                }
                if (!float.IsPositiveInfinity(best))
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = best, m_Point = bestP, m_Normal = bestN });
            }
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in hits)
                if (!found || h.m_Distance < hitInfo.m_Distance) { hitInfo = h; found = true; }
            return found;
        }

        private static RaycastHit[] Sorted(List<RaycastHit> hits)
        {
            // All-hit casts and the NonAlloc casts come back sorted from nearest to farthest here,
            // while Unity leaves the order of these results undefined, so callers that rely on the
            // order get it here but not in Unity.
            hits.Sort((x, y) => x.m_Distance.CompareTo(y.m_Distance));
            return hits.ToArray();
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            hits.Sort((x, y) => x.m_Distance.CompareTo(y.m_Distance));
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sorted(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false));

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sorted(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true));

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        // ---- overlaps ----

        private static List<Collider> Overlap(Shape query, int layerMask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
                if (Overlaps(query, c.WorldShape())) l.Add(c);
            return l;
        }

        // ---- trigger messages ----

        private static HashSet<(Collider, Collider)> s_Inside = new HashSet<(Collider, Collider)>();

        /// <summary>The physics step's trigger messages: OnTriggerEnter when a trigger and another collider, one of
        /// the two on a Rigidbody or a character controller, come to overlap, OnTriggerExit when they part; each to
        /// the scripts on both.</summary>
        internal static void SendTriggers()
        {
            // Only enter and exit are sent; Unity also sends OnTriggerStay on every physics step
            // while a pair keeps overlapping, which never happens here.
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider t in Candidates(AllLayers, QueryTriggerInteraction.Collide))
                if (t.isTrigger)
                    foreach (Collider c in Overlap(t.WorldShape(), AllLayers, QueryTriggerInteraction.Collide))
                        if (c != t && !now.Contains((c, t)) && (Moves(t) || Moves(c))) now.Add((t, c));
            var was = s_Inside;
            s_Inside = now;
            foreach (var p in now) if (!was.Contains(p) && !was.Contains((p.Item2, p.Item1))) Tell(p, "OnTriggerEnter");
            foreach (var p in was) if (!now.Contains(p) && !now.Contains((p.Item2, p.Item1))) Tell(p, "OnTriggerExit");
        }

        /// <summary>What a trigger's contact needs on one side: a Rigidbody, or a character controller (which the
        /// engine moves as a kinematic body).</summary>
        private static bool Moves(Collider c) => c.attachedRigidbody != null || c is CharacterController;

        private static void Tell((Collider, Collider) p, string message)
        {
            // Messages go only to scripts on each collider's own GameObject; Unity also sends them
            // to the GameObject of the attached Rigidbody when that is a different object.
            foreach (var (to, other) in new[] { p, (p.Item2, p.Item1) })
                if (!Object.IsDead(to) && to.m_GameObject != null)
                    foreach (MonoBehaviour m in to.m_GameObject.GetComponents<MonoBehaviour>())
                    {
                        // Disabled scripts are skipped here, whereas Unity delivers trigger
                        // messages to disabled MonoBehaviours too.
                        System.Reflection.MethodInfo mi = m.enabled ? Messages.FindAny(m.GetType(), message) : null;
                        if (mi != null) Messages.Invoke(mi, m, mi.GetParameters().Length == 1 ? new object[] { other } : null);
                    }
        }

        private static int Fill(List<Collider> found, Collider[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Shape.Box(center, Fix(orientation), halfExtents), mask, queryTriggerInteraction), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Shape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Shape.Box(center, Fix(orientation), halfExtents), layermask, queryTriggerInteraction).Count > 0;

        private static Quaternion Fix(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;

        /// <summary>The least move of colliderA (placed at positionA/rotationA) out of colliderB (placed likewise).</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            Shape a = colliderA.ShapeAt(positionA, Fix(rotationA)), b = colliderB.ShapeAt(positionB, Fix(rotationB));
            if (!Penetration(a, b, out direction, out distance)) return false;
            return distance > 0f;
        }
    }
}
