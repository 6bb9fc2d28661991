/*
 * Finds grid A* paths between two points, with the search spread over frames under a time budget.
 * It also loads Herobrine's bow, arrow and golden-apple voxel meshes, and holds the pose tables,
 * timers and orbit pose for the Herobrine component. Two Harmony postfixes attach to the game's
 * startup: one on Rho's altar disables the collider walls of "Safety" faces so he can reach it.
 * The others register the hnr-herobrine-life and hnr-herobrine-storm console commands. Both
 * commands act only on a raging Herobrine that is vulnerable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Grid A* search between two points. Step runs it within a time budget, so a
    /// search can be spread over several frames.
    /// </summary>
    internal static class HerobrinePath
    {
        /// <summary>
        /// Cells are 1 unit wide on X and Z but only 0.5 units tall, so height is resolved twice as
        /// finely as ground position.
        /// </summary>
        private const float CellXZ = 1f;
        private const float CellY = 0.5f;
        /// <summary>
        /// Extra cells added round the start/goal box on each side. On Y this is doubled, which
        /// gives the same 8 world units as on X and Z.
        /// </summary>
        private const int Margin = 8;
        private const int MaxSpan = 64;
        /// <summary>
        /// Default cap on expanded cells per search. Once it is reached, Step ends the search as
        /// done but not found.
        /// </summary>
        private const int MaxNodes = 4000;

        internal sealed class Search
        {
            /// <summary>
            /// Blocked/free result for each cell already tested with a capsule check. It lives for
            /// one search and is cleared by Begin.
            /// </summary>
            private readonly Dictionary<Vector3Int, bool> free = new Dictionary<Vector3Int, bool>(CellEq.Of);
            /// <summary>
            /// Lowest known cost to reach each cell, plus the cell it was reached from. Step
            /// follows these parent links back to rebuild the path.
            /// </summary>
            private readonly Dictionary<Vector3Int, (float g, Vector3Int from)> best =
                new Dictionary<Vector3Int, (float, Vector3Int)>(CellEq.Of);
            /// <summary>
            /// Binary min-heap of open cells, ordered by f and then by insertion id. Older entries
            /// for a cell are not removed when a cheaper one is pushed; Step skips them when they
            /// are popped.
            /// </summary>
            private readonly List<(float f, float g, int id, Vector3Int c)> open = new List<(float, float, int, Vector3Int)>();
            /// <summary>
            /// Static, so all Search instances share one stopwatch. Each Step call restarts it.
            /// </summary>
            private static readonly Stopwatch clock = new Stopwatch();

            private Vector3 to;
            private Vector3Int a;
            private Vector3Int b;
            private Vector3Int lo;
            private Vector3Int hi;
            private float radius;
            private float half;
            private int mask;
            private int maxNodes;
            private int ids;
            private int expanded;

            internal bool Found { get; private set; }

            /// <summary>
            /// Resets every per-search collection and flag, then seeds the heap with the start
            /// cell. When the start/goal box is too large, the search is marked Done with Found
            /// false and Step returns at once. Example: from (0,0,0) to (10,2,0) gives cells
            /// a=(0,0,0) and b=(10,4,0). That makes lo=(-8,-16,-8), hi=(18,20,8) and span
            /// (26,36,16), which is within limits.
            /// </summary>
            internal Search Begin(Vector3 from, Vector3 to, float radius, float height, LayerMask mask, int maxNodes = MaxNodes)
            {
                free.Clear(); best.Clear(); open.Clear();
                Result.Clear();
                ids = expanded = 0;
                Done = Found = false;
                this.to = to;
                this.radius = radius;
                this.mask = mask;
                this.maxNodes = maxNodes;
                // Distance from the cell centre to each capsule end-sphere centre. Example: height
                // 2.25 and radius 0.4 give 0.725, so the capsule covers 0.725+0.4=1.125 above and
                // below the centre, 2.25 in all. Clamped at 0 so a short body still tests as a
                // sphere.
                half = Mathf.Max(0f, height * 0.5f - radius);

                a = Cell(from);
                b = Cell(to);
                lo = Vector3Int.Min(a, b) - new Vector3Int(Margin, Margin * 2, Margin);
                hi = Vector3Int.Max(a, b) + new Vector3Int(Margin, Margin * 2, Margin);
                Vector3Int span = hi - lo;
                // Limits are 64 cells on X and Z and 128 cells on Y, both 64 world units, since Y
                // cells are half as tall.
                if (span.x > MaxSpan || span.y > MaxSpan * 2 || span.z > MaxSpan) { Done = true; return this; }

                best[a] = (0f, a);
                Push(Dist(a, b), 0f, a);
                return this;
            }

            /// <summary>
            /// Equal f values are broken by the lower id, so cells pushed earlier pop first and the
            /// expansion order stays fixed for the same world.
            /// </summary>
            private static bool Before((float f, float g, int id, Vector3Int c) p, (float f, float g, int id, Vector3Int c) q)
                => p.f < q.f || (p.f == q.f && p.id < q.id);

            /// <summary>
            /// Sift-up insert: each parent that should come after the new item moves down one
            /// level, and the item is then written once into the slot left free. Each push takes
            /// the next id.
            /// </summary>
            private void Push(float f, float g, Vector3Int c)
            {
                var item = (f, g, ids++, c);
                int i = open.Count; open.Add(item);
                while (i > 0)
                {
                    int parent = (i - 1) >> 1;
                    if (!Before(item, open[parent])) break;
                    open[i] = open[parent]; i = parent;
                }
                open[i] = item;
            }

            /// <summary>
            /// Removes and returns the root; the heap must not be empty. The last element is taken
            /// off the list and sifted down from the root, moving the better child up at each
            /// level. When it was the only element, the list is simply left empty.
            /// </summary>
            private (float f, float g, int id, Vector3Int c) Pop()
            {
                var result = open[0];
                int n = open.Count - 1;
                var last = open[n]; open.RemoveAt(n);
                if (n > 0)
                {
                    int i = 0;
                    while (true)
                    {
                        int child = i * 2 + 1;
                        if (child >= n) break;
                        if (child + 1 < n && Before(open[child + 1], open[child])) child++;
                        if (!Before(open[child], last)) break;
                        open[i] = open[child]; i = child;
                    }
                    open[i] = last;
                }
                return result;
            }

            /// <summary>
            /// Cells outside the lo–hi box always count as blocked, which keeps the search inside
            /// the box. Inside it, a capsule at the cell centre is tested once against the mask,
            /// ignoring triggers, and the answer is cached.
            /// </summary>
            private bool Free(Vector3Int c)
            {
                if (c.x < lo.x || c.y < lo.y || c.z < lo.z ||
                    c.x > hi.x || c.y > hi.y || c.z > hi.z) return false;
                if (!free.TryGetValue(c, out bool f))
                {
                    Vector3 at = Centre(c);
                    f = !Physics.CheckCapsule(at - Vector3.up * half, at + Vector3.up * half, radius, mask,
                        QueryTriggerInteraction.Ignore);
                    free[c] = f;
                }
                return f;
            }

            /// <summary>
            /// Runs the search until it ends or the budget in milliseconds runs out. Returns false
            /// when out of time, meaning it should be called again with its state kept. Returns
            /// true when finished; Found then tells whether Result holds a path.
            /// </summary>
            internal bool Step(float budgetMs)
            {
                if (Done) return true;
                clock.Restart();
                while (open.Count > 0 && expanded < maxNodes)
                {
                    // The clock is checked only when the expanded count is a multiple of 16, so a
                    // Step can run somewhat past budgetMs.
                    if ((expanded & 15) == 0 && clock.Elapsed.TotalMilliseconds > budgetMs) return false;

                    var cur = Pop();
                    Vector3Int at = cur.c;
                    // A stale heap entry: a cheaper route to this cell was recorded after it was
                    // pushed.
                    if (cur.g > best[at].g) continue;
                    expanded++;

                    // The goal is detected when it is popped, not when it is pushed, so its
                    // recorded cost is final for this search.
                    if (at == b)
                    {
                        // Follows parent links from goal to start, adding cell centres, then
                        // reverses that run so Result goes start to goal. The last point is then
                        // replaced by the exact target position instead of the goal cell's centre.
                        int from = Result.Count;
                        Result.Add(Centre(at));
                        while (at != a)
                        {
                            at = best[at].from;
                            Result.Add(Centre(at));
                        }
                        Result.Reverse(from, Result.Count - from);
                        Result[Result.Count - 1] = to;
                        Found = Done = true;
                        return true;
                    }

                    float g = cur.g;
                    foreach (Vector3Int d in dirs)
                    {
                        Vector3Int next = at + d;
                        // The goal cell is exempt from the free test, so a target standing inside
                        // geometry can still be reached.
                        if (next != b && !Free(next)) continue;
                        // Step cost is the real distance between centres. A flat diagonal costs
                        // about 1.414, and a full 3D diagonal costs √(1+0.25+1)=1.5.
                        float cost = g + Dist(at, next);
                        if (best.TryGetValue(next, out var so) && so.g <= cost) continue;
                        best[next] = (cost, at);
                        Push(cost + Dist(next, b), cost, next);
                    }
                }
                // Reached when the heap is empty or maxNodes is hit: the search ends with Found
                // false.
                Done = true;
                return true;
            }

            /// <summary>
            /// Starts true, so a Search that was never begun reports itself finished and Step
            /// returns at once.
            /// </summary>
            internal bool Done { get; private set; } = true;

            /// <summary>
            /// Filled by Step only after a successful search; Begin clears it.
            /// </summary>
            internal readonly List<Vector3> Result = new List<Vector3>();
        }

        /// <summary>
        /// All 26 neighbour offsets of a cell: every combination of -1, 0 and 1 on three axes
        /// except (0,0,0).
        /// </summary>
        private static Vector3Int[] BuildDirs()
        {
            var list = new List<Vector3Int>();
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                        if (x != 0 || y != 0 || z != 0)
                            list.Add(new Vector3Int(x, y, z));
            return list.ToArray();
        }
        private static readonly Vector3Int[] dirs = BuildDirs();

        /// <summary>
        /// Straight-line distance between two cell centres.
        /// </summary>
        private static float Dist(Vector3Int p, Vector3Int q) => Vector3.Distance(Centre(p), Centre(q));
        /// <summary>
        /// Rounds to the nearest cell. Example: (1.4, 1.3, -2.6) gives 1.3/0.5=2.6 and so the cell
        /// (1, 3, -3).
        /// </summary>
        private static Vector3Int Cell(Vector3 p) => new Vector3Int(Mathf.RoundToInt(p.x / CellXZ), Mathf.RoundToInt(p.y / CellY), Mathf.RoundToInt(p.z / CellXZ));
        /// <summary>
        /// Inverse of Cell for whole cells: (1, 3, -3) gives (1, 1.5, -3).
        /// </summary>
        private static Vector3 Centre(Vector3Int c) => new Vector3(c.x * CellXZ, c.y * CellY, c.z * CellXZ);

        /// <summary>
        /// Component-wise equality, with a hash that multiplies each axis by its own constant and
        /// XORs the results. Integer overflow simply wraps here.
        /// </summary>
        private sealed class CellEq : IEqualityComparer<Vector3Int>
        {
            internal static readonly CellEq Of = new CellEq();
            public bool Equals(Vector3Int p, Vector3Int q) => p.x == q.x && p.y == q.y && p.z == q.z;
            public int GetHashCode(Vector3Int c) => c.x * 73856093 ^ c.y * 19349663 ^ c.z * 83492791;
        }
    }

    /// <summary>
    /// His bow, arrow and golden apple, built as voxel meshes the way the pickaxe is.
    /// </summary>
    internal static class HerobrineBow
    {
        internal static readonly Mesh[] Meshes = new Mesh[4];
        internal static readonly Material[] Mats = new Material[4];
        internal static Mesh ArrowMesh;
        internal static Mesh AppleMesh;
        internal static Material ArrowMat;
        internal static Material AppleMat;
        internal static Texture2D AppleTex;

        /// <summary>
        /// Load runs its body once. Later calls return the first outcome even if the asset files
        /// change.
        /// </summary>
        private static bool tried, ok;

        /// <summary>
        /// Builds the four bow frames, then the optional arrow and golden apple, from PNGs in the
        /// herobrine asset folder. A missing bow frame logs a warning and returns false, and that
        /// false is returned from then on. A missing arrow or apple leaves its mesh and material
        /// null, and Load still returns true.
        /// </summary>
        internal static bool Load()
        {
            if (tried) return ok;
            tried = true;
            string dir = Path.Combine(Plugin.AssetDir, "miner", "herobrine");
            string[] names = { "bow", "bow_pulling_0", "bow_pulling_1", "bow_pulling_2" };
            // The materials are cloned from the first breakable pickaxe tier that has a material,
            // falling back to MCItems.WorldMat.
            Material src = MinerPickaxe.Tiers.Find(t => !t.unbreakable && t.mat != null)?.mat ?? MCItems.WorldMat;
            for (int i = 0; i < 4; i++)
            {
                Texture2D tex = MinerPickaxe.Load(Path.Combine(dir, names[i] + ".png"));
                if (tex == null || src == null) { Plugin.Log.LogWarning("[herobrine] bow art missing: " + names[i]); return false; }
                Meshes[i] = MinerPickaxe.BuildVoxelMesh(tex, 0);
                Mats[i] = new Material(src) { name = "Herobrine_" + names[i], mainTexture = tex };
                // Offset and scale are reset so each clone shows its whole texture, and colour is
                // set to white so the source material's tint does not carry over.
                Mats[i].mainTextureScale = Vector2.one; Mats[i].mainTextureOffset = Vector2.zero;
                if (Mats[i].HasProperty("_Color")) Mats[i].color = Color.white;
            }
            Texture2D arrow = MinerPickaxe.Load(Path.Combine(dir, "arrow.png"));
            if (arrow != null && arrow.width >= 16 && arrow.height >= 5)
            {
                // The top 16x5 strip is the arrow seen from the side.
                var side = new Texture2D(16, 5, TextureFormat.RGBA32, false)
                    { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "herobrine_arrow_side" };
                // Unity texture rows count from the bottom, so the top 5 rows start at height-5.
                // Apply(false) uploads the pixels without building mipmaps.
                side.SetPixels(arrow.GetPixels(0, arrow.height - 5, 16, 5)); side.Apply(false);
                ArrowMat = new Material(src) { name = "Herobrine_Arrow", mainTexture = side };
                ArrowMat.mainTextureScale = Vector2.one; ArrowMat.mainTextureOffset = Vector2.zero;
                if (ArrowMat.HasProperty("_Color")) ArrowMat.color = Color.white;
                ArrowMesh = MinerPickaxe.BuildVoxelMesh(side, 0);
            }
            AppleTex = MinerPickaxe.Load(Path.Combine(dir, "golden_apple.png"));
            if (AppleTex != null)
            {
                AppleMesh = MinerPickaxe.BuildVoxelMesh(AppleTex, 0);
                AppleMat = new Material(src) { name = "Herobrine_GoldenApple", mainTexture = AppleTex };
                AppleMat.mainTextureScale = Vector2.one; AppleMat.mainTextureOffset = Vector2.zero;
                if (AppleMat.HasProperty("_Color")) AppleMat.color = Color.white;
            }
            ok = true;
            return true;
        }
    }

    public partial class Herobrine : MonoBehaviour
    {
        internal enum Look { Herobrine, Steve, Half }
        private enum HeldItem { Pickaxe, Bow }
        private enum Mode { Chase, Stare, Circle, Lunge }
        private enum Seized { None, Pulled, Loose }

        private sealed class SpotSearch
        {
            public bool blink, rested;
            public int tried, searches;
            public float bestScore;
            public float startedAt;
            public Vector3 best, candCentre, candFeet;
            public HerobrinePath.Search astar;
        }

        /// <summary>
        /// Shared across all instances, keyed by string.
        /// </summary>
        private static readonly Dictionary<string, Mesh> partMeshes = new Dictionary<string, Mesh>();

        // Pickaxe pose.
        private static readonly Vector3 PickPos = new Vector3(1f, -9.5f, 6f);
        private static readonly Quaternion PickRot = new Quaternion(0.67438f, 0.21263f, 0.67438f, 0.21263f);
        internal static float PinnedUntil = -1f;

        // The pickaxe pose while he shields.
        private static readonly Vector3 ShieldPos = new Vector3(-1.8786f, -10.4207f, 0.607f);
        private static readonly Quaternion ShieldRot = new Quaternion(0.37361f, -0.19996f, -0.08283f, 0.90198f);

        // A fresh spot is a searched one, so the work to find it is spread out and
        // given up at a set time rather than allowed to run forever.
        private static readonly Stopwatch spotClock = new Stopwatch();
        private readonly List<Vector3> path = new List<Vector3>();
        internal float speed = 4f;

        /// <summary>
        /// The six axis directions, positive and negative on each axis.
        /// </summary>
        private static readonly Vector3[] Outward =
        {
            Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back,
        };
        /// <summary>
        /// Fixed buffers reused by physics queries so they do not allocate. Results past 16
        /// colliders or 32 hits are not captured.
        /// </summary>
        private static readonly Collider[] overlapHits = new Collider[16];

        private float backAt = -1f;
        private float hurtUntil = -1f;
        private float teleportAt = -1f;
        internal float rageLife = 307.5f;
        internal float stasisUntil = -1f;
        private int rageApples = 2;
        private float shieldUntil = -1f;
        internal int blockedFrame = -1;
        private static readonly Stopwatch frameClock = new Stopwatch();
        private static readonly Color ResistColour = new Color(145f / 255f, 70f / 255f, 240f / 255f);

        // Where the golden apple sits in his hand.
        private static readonly Vector3 ApplePos = new Vector3(1f, -9f, 5f);
        private static readonly Quaternion AppleRot = new Quaternion(0.70711f, 0f, 0f, 0.70711f);

        // Bow pose.
        internal static readonly Vector3 BowPos = new Vector3(0f, -7.5f, 0f);
        internal static readonly Quaternion BowRot = new Quaternion(0.57889f, 0.28175f, 0.69795f, 0.31365f);
        private readonly HerobrinePath.Search spotSearch = new HerobrinePath.Search();
        private float height = 2.25f;

        private static readonly float[] GroundHeights = { 0.45f, 0.9f };
        private static readonly float[] AirHeights = { 0.25f, 0.55f, 0.9f };
        private float circleSign = 1f;
        private float circleRadius = 4f;
        private float crouchTapAt = -1f;
        private float takeoffAt = -1f;
        private bool hasApple = true;
        private float resistUntil = -1f;
        private int bowStage = -1;
        private float drawStart = -1f;
        private float switchBackAt = -1f;
        private float leadGuess = 1f;
        private float dropGuess = 1f;
        private float strafeSign = 1f;
        private readonly HerobrinePath.Search aimSearch = new HerobrinePath.Search();
        private readonly Vector3[] candidates = { Vector3.zero, Vector3.zero, Vector3.up, Vector3.down };
        private static readonly RaycastHit[] castHits = new RaycastHit[32];
        private float nextStep = 1f;
        private float rageLandSince = -1f;
        private float dashStart = -1f;
        private float nextDash = -1f;
        private float attackTime = -1f;
        private float fbStart = -1f;
        private float fbNextAt = -1f;
        private readonly float[] fbPose = new float[9];
        private readonly float[] fbBreakPose = new float[9];
        private float nextMinionAt = -1f;
        private float looseAt = -1f;
        private float noticeAt = -1f;
        private float throwAt = -1f;
        private static float showingSteveAt = -1f;
        private float zapSeenAt = -1f;
        private float startleAt = -1f;
        private float saidAt = -1f;

        /// <summary>
        /// Two parallel arrays of ten values each.
        /// </summary>
        private readonly float[] lifeX = new float[10];
        private readonly float[] lifeV = new float[10];
        /// <summary>
        /// Seven values, matching the pose part of each ThrowKeys row after its t and ease.
        /// </summary>
        private readonly float[] throwPose = new float[7];

        // Keyframes: t, ease, then the pose.
        private static readonly float[][] ThrowKeys =
        {
            new float[] { 0f,    0f,    0.35f,  0f,    1.15f,  0.30f,  0f,    -1.10f, -0.10f },
            new float[] { 0.14f, 2f,   -1.75f, -0.40f, 0.10f, -1.45f,  0.35f, 0f,     0.12f },
            new float[] { 0.20f, 0f,   -2.30f, -0.15f, 0f,    -1.55f,  0.30f, 0f,     0.14f },
            new float[] { 0.26f, 1f,   -1.35f, -0.80f, 0f,    -1.55f,  0.30f, 0f,     0.18f },
            new float[] { 0.37f, 0f,   -2.30f, -0.15f, 0f,    -1.6f,   0.30f, 0f,     0.14f },
            new float[] { 0.44f, 1f,   -1.35f, -0.80f, 0f,    -1.6f,   0.30f, 0f,     0.2f },
            new float[] { 0.56f, 2f,   -0.2f,   0f,    0.8f,  -1.85f,  0.15f, -0.05f,  0.05f },
            new float[] { 0.70f, 2f,    0.25f,  0f,    1.0f,  -2.95f,  0.15f, -0.25f, -0.32f },
            new float[] { 0.78f, 1f,    0.15f,  0f,    0.95f, -1.25f,  0.2f,  -0.05f,  0.42f },
            new float[] { 1.00f, 2f,    0.30f,  0f,    1.10f, -0.85f,  0f,    -0.15f,  0.22f },
            new float[] { 1.35f, 0f,    0.35f,  0f,    1.15f,  0.30f,  0f,    -1.10f, -0.10f },
        };

        // Keyframes: t, ease, then the pose.
        private static readonly float[][] FbKeys =
        {
            new float[] { 0f,    0f,    -0.314f, 0f, 0f,     0f,     0f,     0f, 0f, 0f, 0f    },
            new float[] { 0.30f, 2f,     0.550f, 0f, 0.35f,  0.55f,  0f,    -0.35f, 0.3f, 0.35f, 0f },
            new float[] { 0.90f, 0f,    -1.750f,-0.5f, 0f,    -1.55f, 0.3f,  0f, 0f, 0.15f, 0f },
            new float[] { 1.05f, 0f,    -2.300f,-0.15f, 0f,   -1.55f, 0.3f,  0f, 0f, 0.15f, 0f },
            new float[] { 1.15f, 1f,    -1.350f,-0.8f, 0f,    -1.55f, 0.30f, 0f, 0.05f, 0.15f, 0f },
            new float[] { 1.32f, 0f,    -2.300f,-0.15f, 0f,   -1.6f,  0.3f,  0f, 0f, 0.15f, 0f },
            new float[] { 1.42f, 1f,    -1.350f,-0.8f, 0f,    -1.6f,  0.3f,  0f, 0.05f, 0.15f, 0f },
            new float[] { 1.75f, 0f,    -1.950f,-0.45f, 0.1f, -1.95f, 0.45f, -0.1f, -0.1f, 0.20f, 0f },
            new float[] { 3.10f, 0f,    -2.100f,-0.40f, 0.1f, -2.10f, 0.40f, -0.1f, -0.18f, 0.25f, 0f },
            new float[] { 3.45f, 2f,    -2.950f,-0.2f, 0.15f,-2.95f, 0.20f, -0.15f, -0.42f, 0.45f, 0.25f },
            new float[] { 3.55f, 1f,    -1.150f,-0.25f, 0.05f,-1.15f, 0.25f, -0.05f, 0.45f, -0.1f, 0.05f },
            new float[] { 3.95f, 2f,    -0.900f, 0.0f,  0f,   -0.90f, 0f,     0f,     0.2f,  0.1f, 0.55f },
            new float[] { 4.50f, 0f,    -0.314f, 0f,    0f,    0f,    0f,     0f,     0f,    0f, 0.45f },
        };

        // Keyframes for the charged ball: t, ease, then its placement.
        private static readonly float[][] FbBallKeys =
        {
            new float[] { 1.42f, 0f, 25f, 15f, 0.15f },
            new float[] { 1.75f, 0f, 26f, 17f, 0.30f },
            new float[] { 3.10f, 0f, 27f, 18f, 1.0f },
            new float[] { 3.45f, 0f, 41f,  1f, 1.0f },
            new float[] { 3.55f, 0f, 22f, 18f, 1.0f },
        };

        internal static readonly string[] StormLines =
        {
            "Your way, hm?",
            "I can do things my own way too.",
            "I couldn't help but notice you found my servant.",
            "Thank you for the skulls. I cannot simply conjure them, their magic only answers to the real thing.",
            "Not enough of them. But it will do, for now.",
        };
        private float orbitDir = 1f;

        /// <summary>
        /// Writes arm and leg angles through the ref parameters; headX and headY are only read. The
        /// folded-arm base pose is blended toward the casting pose by castW.
        /// </summary>
        private void OrbitPose(ref float rArmX, ref float rArmY, ref float rArmZ,
                               ref float lArmX, ref float lArmY, ref float lArmZ,
                               ref float rLegX, ref float lLegX, float headX, float headY)
        {
            float t = UnityEngine.Time.time;

            // One arm holds the other flat across the chest, as humanoids do. The
            // wander at each end reads as leaning on it rather than standing frozen.
            float sway = UnityEngine.Mathf.Sin(t * 1.3f) * 0.03f;
            rArmX = 0.62f + sway;
            rArmY = 0.32f;
            rArmZ = -0.5f;
            // This works out to 0.62 - sway, so the left arm wanders opposite to the right.
            lArmX = 0.62f + sway - sway * 2f;
            lArmY = -0.32f;
            lArmZ = 0.5f;

            // The right arm is drawn toward the cast as it winds up.
            float lerp = castW;
            // At castW 0 the folded pose stands. At 1 the right arm's X is -π/2 plus the head's X,
            // its Y follows the head's Y, and its Z is 0.
            rArmX = UnityEngine.Mathf.Lerp(rArmX, -UnityEngine.Mathf.PI / 2f + headX, lerp);
            rArmY = UnityEngine.Mathf.Lerp(rArmY, headY, lerp);
            rArmZ = UnityEngine.Mathf.Lerp(rArmZ, 0f, lerp);

            // Both legs swing by ±0.06 in opposite phase around different resting offsets, 0.05
            // and 0.08.
            rLegX = UnityEngine.Mathf.Sin(t * 0.9f) * 0.06f + 0.05f;
            lLegX = -UnityEngine.Mathf.Sin(t * 0.9f) * 0.06f + 0.08f;
        }

        /// <summary>
        /// Does nothing unless he is orbiting or a stormCall is set. Otherwise it clears StormQuiet
        /// and BarHidden and destroys the rift's GameObject if there is one.
        /// </summary>
        private void StormCallGone()
        {
            if (!orbiting && stormCall == null) return;
            StormQuiet = BarHidden = false;
            if (rift != null) Destroy(rift.gameObject);
        }

        /// <summary>
        /// Opens the safety walls of the level round Rho's altar so he can get in.
        /// </summary>
        [HarmonyPatch(typeof(ENV_RhoAltar), "Start")]
        private static class AltarOpen
        {
            /// <summary>
            /// Runs after the altar's Start, and only while HnrMachines.Run is set. The search root
            /// is the altar's parent M_Level, or its transform root when there is none. Every
            /// enabled non-trigger collider under a face whose name contains "Safety" (any case) is
            /// disabled, inactive children included. Errors are logged as warnings and not
            /// rethrown.
            /// </summary>
            private static void Postfix(ENV_RhoAltar __instance)
            {
                try
                {
                    if (!HnrMachines.Run || __instance == null) return;
                    Transform root = __instance.GetComponentInParent<M_Level>()?.transform ?? __instance.transform.root;
                    int opened = 0;
                    foreach (UT_FaceController face in root.GetComponentsInChildren<UT_FaceController>(true))
                    {
                        if (face.name.IndexOf("Safety", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        foreach (Collider wall in face.GetComponentsInChildren<Collider>(true))
                        {
                            if (!wall.isTrigger && wall.enabled) { wall.enabled = false; opened++; }
                        }
                    }
                    if (opened > 0)
                        Plugin.Log.LogInfo(string.Format("[herobrine] Rho's safe area opened to him ({0} wall(s) round {1})", opened, root.name));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[herobrine] altar: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class FadingCommands
        {
            /// <summary>
            /// Adds hnr-herobrine-life, which acts on the first raging Herobrine listed in
            /// HerobrineManager.All.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-herobrine-life", (string[] args) =>
                    {
                        Herobrine him = HerobrineManager.All.Find(x => x != null && x.rage);
                        if (him == null || !him.vulnerable)
                        {
                            CommandConsole.Log("Only with the arena's Herobrine, after Rho's trade.");
                            return;
                        }
                        if (args == null || args.Length == 0 ||
                            !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float percent))
                        {
                            CommandConsole.Log("hnr-herobrine-life <percent>");
                            return;
                        }
                        // The percent is clamped to 1–100 before scaling RageLife. Example: 50
                        // sets half his life, 250 sets all of it, and 0 sets 1%. The clamped value
                        // is also what the confirmation reports.
                        him.rageLife = him.RageLife * Mathf.Clamp(percent, 1f, 100f) / 100f;
                        CommandConsole.Log(string.Format("Herobrine at {0:0}% of his life.", Mathf.Clamp(percent, 1f, 100f)));
                    }, true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[herobrine] console: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class StormCallCommands
        {
            /// <summary>
            /// A second postfix on the same InitializeCommands, adding hnr-herobrine-storm under
            /// the same raging-and-vulnerable check.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-herobrine-storm", (string[] args) =>
                    {
                        Herobrine him = HerobrineManager.All.Find(x => x != null && x.rage);
                        if (him == null || !him.vulnerable)
                        {
                            CommandConsole.Log("Only with the arena's Herobrine, after Rho's trade.");
                            return;
                        }
                        if (him.orbiting)
                        {
                            CommandConsole.Log("He has called it already.");
                            return;
                        }
                        // Only orbiting blocks the command. stormCalled is cleared whatever its
                        // value, and CallStorm is then invoked.
                        him.stormCalled = false;
                        him.CallStorm();
                    }, true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[herobrine] console: " + e.Message);
                }
            }
        }
    }
}
