/*
 * Finds paths for a capsule-shaped body through a grid of cells 1 block wide and half a block
 * tall, limited to a box around the start and goal. Begin resets a Search and seeds A*. Step then
 * expands nodes within a millisecond budget and can be called again on later frames until it
 * returns true, leaving the route in Result when Found is set. Whether a cell is free and whether
 * it touches a surface are physics queries cached for each search. Launches, Nearest and PathTo
 * read the explored cost table to choose and trace partial routes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// Incremental A* over free voxel cells, with keyed cells and a binary-heap open set.
    internal static class HerobrinePath
    {
        /// <summary>
        /// Example: world y 1.3 maps to cell y round(2.6) = 3, whose centre is at y 1.5.
        /// </summary>
        const float CellXZ = 1f, CellY = 0.5f;
        /// <summary>
        /// Margin pads the box around start and goal, doubled vertically because cells are half as
        /// tall. MaxSpan caps the box size, and MaxNodes caps the number of expansions.
        /// </summary>
        const int Margin = 8, MaxSpan = 64, MaxNodes = 4000;
        static Vector3Int[] BuildDirs()
        {
            List<Vector3Int> dirs = new List<Vector3Int>();
            // Produces all 26 neighbours, diagonals included. Their true lengths range from 0.5
            // for a straight vertical step to 1.5 for a full corner.
            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                if (dx != 0 || dy != 0 || dz != 0) dirs.Add(new Vector3Int(dx, dy, dz));
            return dirs.ToArray();
        }
        static float Dist(Vector3Int p, Vector3Int q) { return Vector3.Distance(Centre(p), Centre(q)); }
        static Vector3Int Cell(Vector3 p) { return new Vector3Int(Mathf.RoundToInt(p.x / CellXZ), Mathf.RoundToInt(p.y / CellY), Mathf.RoundToInt(p.z / CellXZ)); }
        static Vector3 Centre(Vector3Int c) { return new Vector3(c.x * CellXZ, c.y * CellY, c.z * CellXZ); }

        sealed class CellEq : IEqualityComparer<Vector3Int>
        {
            public static readonly CellEq Of = new CellEq();

            public bool Equals(Vector3Int p, Vector3Int q) { return p.x == q.x && p.y == q.y && p.z == q.z; }
            /// <summary>
            /// Three large multipliers are XORed to spread nearby cells across buckets. Integer
            /// overflow simply wraps.
            /// </summary>
            public int GetHashCode(Vector3Int c) { return c.x * 73856093 ^ c.y * 19349663 ^ c.z * 83492791; }
        }

        internal sealed class Search
        {
            static readonly Vector3Int[] dirs = BuildDirs();
            /// <summary>
            /// free caches the capsule test and touch caches the surface test for each cell. Begin
            /// clears both.
            /// </summary>
            readonly Dictionary<Vector3Int, bool> free = new Dictionary<Vector3Int, bool>(CellEq.Of), touch = new Dictionary<Vector3Int, bool>(CellEq.Of);
            public readonly List<Vector3> Result = new List<Vector3>();
            /// <summary>
            /// Starts true so that calling Step on a search that was never begun returns at once.
            /// </summary>
            public bool Done { get; private set; } = true;
            Vector3 to;
            Vector3Int a, b, lo, hi;
            float radius, half;
            int mask, maxNodes;
            /// <summary>
            /// For each cell, g is the cheapest known cost and from is its predecessor. The start
            /// cell links to itself, which is where path walks stop.
            /// </summary>
            readonly Dictionary<Vector3Int, (float g, Vector3Int from)> best = new Dictionary<Vector3Int, (float, Vector3Int)>(CellEq.Of);
            readonly List<Open> open = new List<Open>();
            int ids, expanded;
            internal bool Found { get; private set; }
            internal static Vector3Int CellOf(Vector3 p) { return Cell(p); }
            internal Search Begin(Vector3 from, Vector3 to, float radius, float height, LayerMask mask, int maxNodes = MaxNodes, bool cling = false)
            {
                this.cling = cling;
                touch.Clear(); free.Clear(); best.Clear(); open.Clear(); Result.Clear();
                ids = expanded = 0; Done = Found = false;
                this.to = to; this.radius = radius; this.mask = mask; this.maxNodes = maxNodes;
                // half is zero for a body no taller than it is wide, which turns the capsule into
                // a sphere.
                half = Mathf.Max(0f, height * 0.5f - radius);
                a = Cell(from); b = Cell(to);
                // Example: start cell (0,0,0) and goal (10,4,0) give lo (-8,-16,-8) and hi
                // (18,20,8).
                lo = Vector3Int.Min(a, b) - new Vector3Int(Margin, Margin * 2, Margin); hi = Vector3Int.Max(a, b) + new Vector3Int(Margin, Margin * 2, Margin);
                Vector3Int box = hi - lo;
                // When the box is too large, the search ends immediately with Done true and Found
                // false, and Step does nothing.
                if (box.x > MaxSpan || box.y > MaxSpan * 2 || box.z > MaxSpan) { Done = true; return this; }
                // In cling mode, a blocked start is replaced by the nearest free cell touching a
                // surface within 2 cells sideways and 4 vertically. If no cell qualifies, the
                // start stays where it was.
                if (cling && !Free(a))
                {
                    Vector3Int nearest = a; float bd = float.MaxValue;
                    for (int dx = -2; dx <= 2; dx++) for (int dy = -4; dy <= 4; dy++) for (int dz = -2; dz <= 2; dz++)
                    {
                        Vector3Int c = a + new Vector3Int(dx, dy, dz); float d = (Centre(c) - from).sqrMagnitude;
                        if (d < bd && Free(c) && Touches(c)) { bd = d; nearest = c; }
                    }
                    a = nearest;
                }
                best[a] = (0f, a); Push(Dist(a, b), 0f, a);
                return this;
            }
            /// <summary>
            /// Equal f values pop in insertion order through the id counter, which keeps expansion
            /// order deterministic.
            /// </summary>
            static bool Before(in Open p, in Open q) { return p.f < q.f || (p.f == q.f && p.id < q.id); }
            void Push(float f, float g, Vector3Int c)
            {
                Open item = new Open { f = f, g = g, id = ids++, c = c };
                int child = open.Count;
                open.Add(item);
                // Sift-up: parents that should come after the new item move down rather than being
                // swapped, and the item is written once at its final slot.
                while (child > 0)
                {
                    int parent = (child - 1) >> 1;
                    Open u = open[parent];
                    if (!Before(in item, in u)) break;
                    open[child] = open[parent];
                    child = parent;
                }
                open[child] = item;
            }
            /// <summary>
            /// The caller must ensure open is not empty. The last item replaces the root and sifts
            /// down toward the cheaper child.
            /// </summary>
            Open Pop()
            {
                Open root = open[0], item = open[open.Count - 1];
                open.RemoveAt(open.Count - 1);
                int count = open.Count;
                if (count > 0)
                {
                    int parent = 0;
                    while (true)
                    {
                        int left = parent * 2 + 1;
                        if (left >= count) break;
                        int right = left + 1, child = right < count && Before(open[right], open[left]) ? right : left;
                        Open u = open[child];
                        if (!Before(in u, in item)) break;
                        open[parent] = open[child];
                        parent = child;
                    }
                    open[parent] = item;
                }
                return root;
            }
            bool Free(Vector3Int c)
            {
                if (c.x < lo.x || c.y < lo.y || c.z < lo.z || c.x > hi.x || c.y > hi.y || c.z > hi.z) return false;
                // Cells outside the box count as blocked, which keeps the search inside it.
                // Inside, a cell is free when the capsule centred there overlaps nothing in mask.
                if (!free.TryGetValue(c, out bool r)) { Vector3 p = Centre(c); free[c] = r = !Physics.CheckCapsule(p - Vector3.up * half, p + Vector3.up * half, radius, mask, QueryTriggerInteraction.Ignore); }
                return r;
            }
            /// A walked cell must touch something: ground right below, a surface around it, or a ceiling right above.
            bool Touches(Vector3Int c)
            {
                if (touch.TryGetValue(c, out bool t)) return t;
                Vector3 p = Centre(c); float h = half + radius;
                // Three boxes are tested: a thin slab just below the capsule's bottom, a wide box
                // reaching 1.5 cells to each side of its body, and a thin slab just above its top.
                t = Physics.CheckBox(p - Vector3.up * (h + .3f), new Vector3(radius * .9f, .3f, radius * .9f), Quaternion.identity, mask, QueryTriggerInteraction.Ignore)
                 || Physics.CheckBox(p, new Vector3(CellXZ * 1.5f, h - .1f, CellXZ * 1.5f), Quaternion.identity, mask, QueryTriggerInteraction.Ignore)
                 || Physics.CheckBox(p + Vector3.up * (h + .3f), new Vector3(radius * .9f, .3f, radius * .9f), Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
                touch[c] = t;
                return t;
            }

            /// <summary>
            /// Shared by every Search. Step restarts it at the start of each call.
            /// </summary>
            static readonly Stopwatch clock = new Stopwatch();

            /// Up to `count` reached cells that touch a surface, within maxDist and maxRise of the target,
            /// ranked by path cost plus twice their distance to the target.
            internal void Launches(Vector3 target, float maxDist, float maxRise, int count, List<Vector3Int> into)
            {
                into.Clear();
                launchTmp.Clear();
                float maxSq = maxDist * maxDist;
                foreach (var kv in best)
                {
                    Vector3Int c = kv.Key;
                    if (c == b) continue;
                    Vector3 p = Centre(c);
                    float dSq = (p - target).sqrMagnitude;
                    // maxRise rejects cells lying more than maxRise below the target. Cells above
                    // the target always pass this test.
                    if (dSq > maxSq || target.y - p.y > maxRise) continue;
                    // Only cells with a cached true Touches result count. Touches runs only in
                    // cling mode, so after a search without cling no cell qualifies.
                    if (!touch.TryGetValue(c, out bool ok) || !ok) continue;
                    // Example: a cell reached at cost 6 and lying 3 blocks from the target scores
                    // 6 + 2×3 = 12.
                    launchTmp.Add((kv.Value.g + 2f * Mathf.Sqrt(dSq), c));
                }
                launchTmp.Sort((x, y) => x.score.CompareTo(y.score));
                for (int i = 0; i < launchTmp.Count && into.Count < count; i++) into.Add(launchTmp[i].c);
            }

            readonly List<(float score, Vector3Int c)> launchTmp = new List<(float, Vector3Int)>();

            internal static Vector3 CellPos(Vector3Int c) { return Centre(c); }
            /// <summary>
            /// Returns false when no explored cell other than the goal has cached contact. In that
            /// case cell remains the start.
            /// </summary>
            internal bool Nearest(Vector3 target, out Vector3Int cell)
            {
                cell = a; float bd = float.MaxValue;
                foreach (var kv in best)
                {
                    Vector3Int c = kv.Key;
                    if (c == b || !touch.TryGetValue(c, out bool ok) || !ok) continue;
                    float d = (Centre(c) - target).sqrMagnitude;
                    if (d < bd) { bd = d; cell = c; }
                }
                return bd < float.MaxValue;
            }
            internal void PathTo(Vector3Int c, List<Vector3> into)
            {
                into.Clear();
                if (!best.ContainsKey(c)) return;
                int guard = 0;
                // guard limits the walk to 100000 links.
                while (c != a && guard++ < 100000) { into.Add(Centre(c)); c = best[c].from; }
                into.Add(Centre(a));
                into.Reverse();
            }

            /// A*, time-budgeted across frames.
            internal bool Step(float budgetMs)
            {
                if (Done) return true;
                clock.Restart();
                while (open.Count > 0 && expanded < maxNodes)
                {
                    // The clock is checked every 16 expansions. Returning false keeps open and
                    // best intact, so the next call resumes where this one stopped.
                    if ((expanded & 15) == 0 && clock.Elapsed.TotalMilliseconds > budgetMs) return false;
                    Open o = Pop(); Vector3Int c = o.c;
                    // Lazy deletion: an entry whose g is worse than the recorded best was
                    // superseded by a cheaper push and is skipped.
                    if (o.g > best[c].g) continue;
                    expanded++;
                    if (c == b)
                    {
                        int start = Result.Count; Result.Add(Centre(c));
                        while (c != a) { c = best[c].from; Result.Add(Centre(c)); }
                        Result.Reverse(start, Result.Count - start);
                        // The last point is replaced by the exact goal position rather than the
                        // goal cell's centre.
                        Result[Result.Count - 1] = this.to;
                        Found = Done = true; return true;
                    }
                    float baseG = o.g;
                    foreach (Vector3Int dir in dirs)
                    {
                        Vector3Int n = c + dir;
                        // The goal cell is accepted even if its capsule test fails.
                        if (n != b && !Free(n)) continue;
                        // In cling mode, a neighbour with no surface contact is allowed only as a
                        // downward step. That step must go straight down or start from a cell that
                        // itself touches something, so the body can drop but not move across open
                        // air.
                        if (cling && n != b && !Touches(n) && !(dir.y < 0 && (dir.x == 0 && dir.z == 0 || Touches(c)))) continue;
                        // Cling mode scales costs: upward moves ×1.25, downward moves into open
                        // air ×1.6, all others ×1. Example: a straight step up of 0.5 costs 0.625.
                        float ng = baseG + Dist(c, n) * (cling ? (dir.y > 0 ? 1.25f : (dir.y < 0 && n != b && !Touches(n) ? 1.6f : 1f)) : 1f);
                        // Penalty is an optional extra cost per cell, read at each expansion. The
                        // goal cell is exempt.
                        if (Penalty != null && n != b && Penalty.TryGetValue(n, out float p)) ng += p;
                        if (best.TryGetValue(n, out var ex) && ex.g <= ng) continue;
                        best[n] = (ng, c); Push(ng + Dist(n, b), ng, n);
                    }
                }
                // Reached when open runs out or maxNodes expansions have happened. Found stays
                // false and Result empty, but best still holds the explored cells for Launches,
                // Nearest and PathTo.
                Done = true; return true;
            }
            internal Dictionary<Vector3Int, float> Penalty;
            bool cling;
            struct Open
            {
                internal float f, g; internal int id; internal Vector3Int c;
            }
        }
    }
}
