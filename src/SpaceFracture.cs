/*
 * Builds a pixel-art tear through a surface as a clickable component: a jagged 16-point polygon is
 * rasterized onto a cell grid, hole cells become a dark "Void" mesh, and the cells around them are
 * painted into a rim texture with cracks and shown on a "Rim" mesh, lit by a point light.
 * ReplaceAtm only creates the object; its Start calls Open, which sizes and places the opening
 * from the machine's mesh bounds and a raycast. Open then runs Survey, and Survey must finish
 * before Build. Floor and Rift call Build at once with no survey, so their meshes stay flat.
 * Survey fills the depth grid that DepthAt interpolates for every mesh vertex, the collider and
 * the sparks. Clicks go to Dungeon.Enter with a key built from the tear's level and local
 * position.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // ── space fracture: rips tear through reality on a generated surface ───────────
    //
    // A ragged tear through space: deep violet beyond a jagged opening, magenta fracture
    // lines around it. One textured rim mesh over the surface, one void mesh in the opening.
    // Three makers: ReplaceAtm tears the machine's front, Floor lays a tear on a floor,
    // Rift tears through the arena.
    public class SpaceFracture : MonoBehaviour, Clickable
    {
        // Shared palette (alpha = fracture depth): void stars -> fracture lines -> bright core.
        static readonly Color32 Obs0 = new Color32(8, 5, 14, 255), Obs1 = new Color32(20, 12, 31, 255),
            Obs2 = new Color32(37, 22, 58, 255), Obs3 = new Color32(62, 38, 98, 255),
            Tip = new Color32(8, 5, 14, 150), Leak0 = new Color32(98, 24, 170, 255),
            Leak1 = new Color32(150, 60, 230, 255), Leak2 = new Color32(214, 150, 255, 255);

        /// <summary>
        /// The machine the tear is placed on; only ReplaceAtm sets it, and Open destroys the object
        /// if it is still null.
        /// </summary>
        Transform atm;
        /// <summary>
        /// floor skips Open and the click collider; rift adds more sparks, a wider spark range and
        /// coarser pixels on top of floor.
        /// </summary>
        bool floor, rift;
        /// <summary>
        /// Layer given to the Glow, Rim and Void children: the caller's layer for Floor, 0 for
        /// Rift, the machine's layer for Open.
        /// </summary>
        int seen;
        const float RiftPx = 0.15625f;                          // 6.4 px/unit, coarser pixels for the rift
        /// <summary>
        /// World size of one texture cell; Rift overwrites it before Build, and every cell grid in
        /// Survey and Build derives from it.
        /// </summary>
        float Px = 0.05f;                                       // 20 px/unit
        Texture2D tex, litTex;
        Material mat;
        Mesh rimMesh;
        /// <summary>
        /// Centres of hole cells in the opening's local plane, filled by Build; used for the
        /// collider's depth span and as spark origins.
        /// </summary>
        Vector2[] inside;                                       // opening cells, spark anchors
        float tickClock;

        // ── where the hole is: placed on the machine's front, sized off its mesh bounds ──
        internal static void ReplaceAtm(Transform machine)
        {
            // Any failure is only logged, and the tear is not created.
            try
            {
                // The tear becomes a sibling of the machine, so a parent is required.
                if (machine == null || machine.parent == null) return;
                var h = new GameObject("HNR_SpaceFracture");
                h.transform.SetParent(machine.parent, false);
                var lip = machine.Find("ENV_FloppyInserter");   // the layer follows the floppy inserter when present
                h.layer = lip != null ? lip.gameObject.layer : machine.gameObject.layer;
                // Nothing is built yet: Start runs Open once the component is live and atm is set.
                h.AddComponent<SpaceFracture>().atm = machine;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[fracture] atm: " + e); }
        }

        // ── depth survey: how far behind the opening plane the surface lies ──
        const int Margin = 15;                                  // whole-pixel margin around the opening
        const float DepStep = 0.1f;                             // survey grid step, also the rim mesh's grid step
        const float DepFront = 0.5f, DepBack = 2f;              // rays start this far in front and reach this far behind the plane
        /// <summary>
        /// Indexed [column, row]; stays null unless Survey got at least one hit, and DepthAt then
        /// returns 0 everywhere.
        /// </summary>
        float[,] dep;                                           // the surface's depth relative to the opening plane
        Vector2 depLo;                                          // the grid's low corner: DepthAt's origin

        // Floor tear: built at creation, no click collider.
        internal static SpaceFracture Floor(Transform parent, Vector3 at, float halfW, float halfH, int layer, int seed)
        {
            var go = new GameObject("HNR_HubFracture") { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            // LookRotation(up, forward) turns local +Z upward, so the opening's local XY plane
            // lies flat and its depth axis is vertical.
            go.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
            var f = go.AddComponent<SpaceFracture>();
            f.floor = true;
            f.seen = layer;
            // No Survey runs here, so dep stays null and the meshes sit at fixed small offsets
            // above the plane.
            f.Build(halfW, halfH, new System.Random(seed));
            return f;
        }

        // The arena's rift: a floor tear with coarser pixels, more sparks and a stronger light.
        internal static SpaceFracture Rift(Transform parent, Vector3 at, float halfW, float halfH, int seed)
        {
            try
            {
                var go = new GameObject("HNR_ArenaRift") { layer = 0 };
                // With worldPositionStays true and a world pose set after it, `at` is a world
                // position here, while Floor treats it as local.
                go.transform.SetParent(parent, true);
                go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(Vector3.up, Vector3.forward));
                var f = go.AddComponent<SpaceFracture>();
                f.floor = f.rift = true;
                f.seen = 0;
                f.Px = RiftPx;
                f.Build(halfW, halfH, new System.Random(seed));
                var lt = go.GetComponentInChildren<Light>();
                // The only Light under the tear is Build's Glow; this widens it and lifts it 1.2
                // along local Z, which points up.
                if (lt != null) { lt.range = 11f; lt.intensity = 2.2f; lt.transform.localPosition = new Vector3(0, 0, 1.2f); }
                return f;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[fracture] rift: " + e); return null; }
        }

        // Lamps on/off swap the rim texture between the lit and the dim version.
        internal void Lit(bool on)
        {
            // litTex exists only for floor tears, so for the machine tear this does nothing.
            if (mat != null && litTex != null) mat.mainTexture = on ? litTex : tex;
        }

        void Start()
        {
            // Floor and Rift objects have no atm, and Build already ran for them.
            if (floor) return;      // floor tears are built at creation
            // A failed Open removes the whole tear object.
            try { Open(); }
            catch (Exception e) { Plugin.Log.LogWarning("[fracture] open: " + e); Destroy(gameObject); }
        }

        void Open()
        {
            // ── find the opening: project the mesh bounds onto the machine's facing and
            // place the hole on the wall found behind it ──
            if (atm == null) { Destroy(gameObject); return; }
            var mf = atm.GetComponent<MeshFilter>();
            // Without a mesh it falls back to local bounds centred one unit up, 0.9 x 2 x 0.6 in
            // size.
            var bounds = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds
                : new Bounds(Vector3.up, new Vector3(0.9f, 2f, 0.6f));
            var cen = atm.TransformPoint(bounds.center);
            var lip = atm.Find("ENV_FloppyInserter");
            // Outward is horizontal: from the bounds centre toward the inserter if one exists,
            // otherwise the machine's forward.
            var outW = Vector3.ProjectOnPlane(lip != null ? lip.position - cen : atm.forward, Vector3.up);
            if (outW.sqrMagnitude < 0.0001f) outW = Vector3.ProjectOnPlane(atm.forward, Vector3.up);
            // A degenerate direction falls back to the machine's forward, and finally to world
            // forward.
            outW = outW.sqrMagnitude > 0.0001f ? outW.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, outW).normalized;

            float mn = float.MaxValue, mx = float.MinValue, lo = float.MaxValue, hi = float.MinValue,
                fo = float.MaxValue, ba = float.MinValue;
            // The bits of i pick each corner's signs: bit 0 for x, bit 1 for y, bit 2 for z, so i
            // = 5 gives (+, -, +).
            for (int i = 0; i < 8; i++)
            {
                var c = atm.TransformPoint(bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                // r measures spread along right, o along outward; fo to ba is the machine's depth.
                float r = Vector3.Dot(c - cen, right), o = Vector3.Dot(c - cen, outW);
                mn = Mathf.Min(mn, r); mx = Mathf.Max(mx, r); fo = Mathf.Min(fo, o); ba = Mathf.Max(ba, o);
                lo = Mathf.Min(lo, c.y); hi = Mathf.Max(hi, c.y);
            }
            seen = atm.gameObject.layer;
            // Example: a 1.2 wide machine gives 1.08, which is inside [0.7, 1.4], so hw = 0.54; a
            // 2 tall one gives hh = 0.6.
            float hw = Mathf.Clamp((mx - mn) * 0.9f, 0.7f, 1.4f) * 0.5f;
            float hh = Mathf.Clamp((hi - lo) * 0.6f, 0.9f, 1.5f) * 0.5f;
            // Height above the lowest corner is at least 1.2; with hh = 0.6 it is exactly lo +
            // 1.2.
            float qy = lo + Mathf.Max(1.2f, hh + 0.35f);    // in the middle of where you stand
            float et; LayerMask ma;
            HerobrineManager.Standard(out et, out ma);
            var eye = new Vector3(cen.x, qy, cen.z);
            // Without a wall hit the hole sits halfway through the machine's depth; a wall
            // facing back along the machine's front takes the hole and its orientation.
            var centre = eye - outW * ((ba - fo) * 0.5f);
            var kick = outW;
            // The ray runs back from eye across the machine's depth plus 1.5; a hit counts only if
            // its normal is within about 60 degrees of outward, and then the opening faces that
            // normal.
            if (Physics.Raycast(eye, -outW, out var ring, ba - fo + 1.5f, ma, QueryTriggerInteraction.Ignore)
                && Vector3.Dot(ring.normal, outW) > 0.5f) { centre = ring.point; right = Vector3.ProjectOnPlane(ring.normal, Vector3.up); kick = right.normalized; }
            // Local +Z points out of the surface, so the opening lies in the local XY plane.
            transform.SetPositionAndRotation(new Vector3(centre.x, qy, centre.z), Quaternion.LookRotation(kick, Vector3.up));
            var ps = transform.parent.lossyScale;
            // Dividing out the parent's scale keeps local units at world size; a zero scale axis
            // is left at 1.
            transform.localScale = new Vector3(ps.x != 0 ? 1f / ps.x : 1f, ps.y != 0 ? 1f / ps.y : 1f, ps.z != 0 ? 1f / ps.z : 1f);
            Survey(hw, hh, ma);
            // The seed comes from the rounded position, so the same spot gives the same shape:
            // centre (1, _, 2) and qy 1.2 give 31 + 34 + 8.4, which rounds to 73.
            Build(hw, hh, new System.Random(Mathf.RoundToInt(centre.x * 31f + centre.z * 17f + qy * 7f)));
            Plugin.Log.LogInfo("[fracture] where " + atm.name + " was (" + transform.position + ", " + (hw * 2f).ToString("0.00")
                + " x " + (hh * 2f).ToString("0.00") + ")");
        }

        void Survey(float halfW, float halfH, LayerMask mask)
        {
            // Same extent as Build's texture: the half-size in whole cells plus Margin cells. With
            // hw 0.54 and Px 0.05, ceil(10.8) = 11, plus 15 gives W = 1.3.
            float W = (Mathf.CeilToInt(halfW / Px) + Margin) * Px, H = (Mathf.CeilToInt(halfH / Px) + Margin) * Px;
            int cols = Mathf.CeilToInt(2f * W / DepStep) + 1, rows = Mathf.CeilToInt(2f * H / DepStep) + 1;
            depLo = new Vector2(-W, -H);
            float[,] m = new float[cols, rows];
            bool[,] done = new bool[cols, rows];
            var outW = transform.forward;
            int hit = 0;
            for (int j = 0; j < rows; j++)
            {
                for (int i = 0; i < cols; i++)
                {
                    // Each ray starts DepFront in front of the plane and runs 2.5 units back, so
                    // depth = DepFront - distance lies between -2 and 0.5, with 0 on the plane.
                    var o2 = transform.TransformPoint(new Vector3(depLo.x + i * DepStep, depLo.y + j * DepStep, DepFront));
                    // Hits on faces that do not face outward (dot of 0.2 or less) are treated as
                    // misses.
                    if (Physics.Raycast(o2, -outW, out var h2, DepFront + DepBack, mask, QueryTriggerInteraction.Ignore)
                        && Vector3.Dot(h2.normal, outW) > 0.2f)
                    { m[i, j] = DepFront - h2.distance; done[i, j] = true; hit++; }
                }
            }
            // With no hit at all, dep stays null and all meshes stay flat.
            if (hit == 0) return;
            // Each pass fills unknown cells that border known ones with the mean of their known
            // 4-neighbours. Fills are collected first and applied after, so a pass only reads
            // values known when it started; it stops when nothing changes.
            for (int pass = 0; pass < cols + rows && hit < cols * rows; pass++)   // outward fill of cells without a hit
            {
                var fill = new List<(int, int, float)>();
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                    {
                        if (done[i, j]) continue;
                        float s = 0f; int n = 0;
                        if (i > 0 && done[i - 1, j]) { s += m[i - 1, j]; n++; }
                        if (i < cols - 1 && done[i + 1, j]) { s += m[i + 1, j]; n++; }
                        if (j > 0 && done[i, j - 1]) { s += m[i, j - 1]; n++; }
                        if (j < rows - 1 && done[i, j + 1]) { s += m[i, j + 1]; n++; }
                        if (n > 0) fill.Add((i, j, s / n));
                    }
                if (fill.Count == 0) break;
                foreach (var f in fill) { m[f.Item1, f.Item2] = f.Item3; done[f.Item1, f.Item2] = true; hit++; }
            }
            dep = new float[cols, rows];
            var w9 = new List<float>(9);
            // Edge windows hold fewer values; at a corner, 4 values give index 2, the upper
            // middle.
            for (int j = 0; j < rows; j++)           // 3x3 median smooths out single stray hits
                for (int i = 0; i < cols; i++)
                {
                    w9.Clear();
                    for (int b = Mathf.Max(0, j - 1); b <= Mathf.Min(rows - 1, j + 1); b++)
                        for (int a = Mathf.Max(0, i - 1); a <= Mathf.Min(cols - 1, i + 1); a++) w9.Add(m[a, b]);
                    w9.Sort();
                    dep[i, j] = w9[w9.Count / 2];
                }
        }

        /// <summary>
        /// Bilinear lookup clamped to the grid, so points outside it take the edge value; p.x =
        /// depLo.x + 0.25 gives fx 2.5, blending columns 2 and 3 half and half.
        /// </summary>
        float DepthAt(Vector2 p)
        {
            if (dep == null) return 0f;
            int cols = dep.GetLength(0), rows = dep.GetLength(1);
            float fx = Mathf.Clamp((p.x - depLo.x) / DepStep, 0f, cols - 1), fy = Mathf.Clamp((p.y - depLo.y) / DepStep, 0f, rows - 1);
            // i0 is capped at cols - 2 so that i1 exists; a point on the last column gets i0 =
            // cols - 2 and u = 1.
            int i0 = Mathf.Clamp((int)fx, 0, Mathf.Max(0, cols - 2)), j0 = Mathf.Clamp((int)fy, 0, Mathf.Max(0, rows - 2));
            int i1 = Mathf.Min(i0 + 1, cols - 1), j1 = Mathf.Min(j0 + 1, rows - 1);
            float u = Mathf.Clamp01(fx - i0), v = Mathf.Clamp01(fy - j0);
            return Mathf.Lerp(Mathf.Lerp(dep[i0, j0], dep[i1, j0], u), Mathf.Lerp(dep[i0, j1], dep[i1, j1], u), v);
        }

        void Build(float halfW, float halfH, System.Random rng)
        {
            // Uniform float in [a, b) from the seeded generator, so equal seeds give equal shapes.
            float R(double a, double b) => (float)(a + rng.NextDouble() * (b - a));
            // The hole: a 16-point star-like polygon with alternating long and short radii.
            var rad = new Vector2[16];
            for (int i = 0; i < 16; i++)
            {
                // Angles are jittered by up to a quarter step. Even points reach 0.84 to 1.0 of
                // the half-size and odd ones 0.42 to 0.68, which gives the spikes; 15% of points
                // are shrunk by a further 0.8.
                float th = (i + R(-0.25, 0.25)) / 16f * Mathf.PI * 2f;
                float rr = (i % 2 == 0) ? R(0.84, 1.0) : R(0.42, 0.68);
                if (rng.NextDouble() < 0.15) rr *= 0.8f;
                rad[i] = new Vector2(Mathf.Cos(th) * halfW * rr, Mathf.Sin(th) * halfH * rr);
            }
            // Cell counts are even: the hole's extent in cells plus Margin on each side, so halfW
            // 0.54 at Px 0.05 gives 2 * (11 + 15) = 52.
            int w = 2 * (Mathf.CeilToInt(halfW / Px) + Margin), h = 2 * (Mathf.CeilToInt(halfH / Px) + Margin);
            var hole = new bool[w, h];
            var list = new List<Vector2>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var p = At(x + 0.5f, y + 0.5f, w, h);
                    // The assignment stores the test result and also decides whether the cell
                    // centre is recorded.
                    if (hole[x, y] = Inside(rad, p)) list.Add(p);
                }
            inside = list.ToArray();

            Void(hole, w, h);
            Paint(hole, w, h, rng);

            if (!floor)
            {
                // The click volume spans the depths the opening actually covers.
                float zn = 0f, zf = 0f;
                if (dep != null && inside.Length > 0)
                {
                    zn = float.MaxValue; zf = float.MinValue;
                    foreach (var p in inside) { float d = DepthAt(p); zn = Mathf.Min(zn, d); zf = Mathf.Max(zf, d); }
                }
                var col = gameObject.AddComponent<BoxCollider>();
                // Centred between the nearest and farthest opening depth, pushed 0.06 outward and
                // padded by 0.12; flat tears get a box 0.12 thick.
                col.center = new Vector3(0, 0, (zn + zf) * 0.5f + 0.06f);
                col.size = new Vector3(halfW * 2f, halfH * 2f, zf - zn + 0.12f);
                // Clicks are recognised through this tag, which GetTagger returns.
                gameObject.AddComponent<ObjectTagger>().tags = new List<string> { "Button" };
            }
            var gl = new GameObject("Glow") { layer = seen };
            gl.transform.SetParent(transform, false);
            // The glow sits 0.4 in front of the surface at the opening's centre.
            gl.transform.localPosition = new Vector3(0, 0, DepthAt(Vector2.zero) + 0.4f);
            var li = gl.AddComponent<Light>();
            li.type = LightType.Point;
            li.color = new Color(0.55f, 0.3f, 0.9f);
            li.range = 3.5f;
            li.intensity = 1.2f;
            li.shadows = LightShadows.None;
        }

        /// <summary>
        /// Maps cell coordinates to the local plane with the grid centred on the origin: (0, 0) is
        /// the low corner and (w, h) the high one.
        /// </summary>
        Vector2 At(float x, float y, int w, int h) => new Vector2((x - w * 0.5f) * Px, (y - h * 0.5f) * Px);
        /// <summary>
        /// Even-odd test: each polygon edge that straddles q.y and crosses to the right of q flips
        /// the result. The straddle check rules out division by a zero height.
        /// </summary>
        static bool Inside(Vector2[] p, Vector2 q)
        {
            bool hit = false;
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                if (((p[i].y > q.y) != (p[j].y > q.y))
                    && (q.x < (p[j].x - p[i].x) * (q.y - p[i].y) / (p[j].y - p[i].y) + p[i].x)) hit = !hit;
            return hit;
        }

        // The void inside the opening: quads along each row of hole cells, following the surveyed depth.
        void Void(bool[,] hole, int w, int h)
        {
            // Runs are capped at 2 cells when depth is known so the quads follow it, 6 otherwise.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int y = 0; y < h; y++)
            {
                int x = 0;
                while (x < w)
                {
                    if (!hole[x, y]) { x++; continue; }
                    int e = x;
                    while (e < w && hole[e, y] && e - x < (dep != null ? 2 : 6)) e++;
                    var lo2 = At(x, y, w, h);
                    var hi2 = At(e, y + 1, w, h);
                    int v = verts.Count;
                    // At +0.02 the void lies 0.002 in front of the rim mesh at +0.018.
                    verts.Add(new Vector3(lo2.x, lo2.y, DepthAt(lo2) + 0.02f));
                    verts.Add(new Vector3(hi2.x, lo2.y, DepthAt(new Vector2(hi2.x, lo2.y)) + 0.02f));
                    verts.Add(new Vector3(hi2.x, hi2.y, DepthAt(hi2) + 0.02f));
                    verts.Add(new Vector3(lo2.x, hi2.y, DepthAt(new Vector2(lo2.x, hi2.y)) + 0.02f));
                    tris.AddRange(new[] { v, v + 1, v + 2, v, v + 2, v + 3 });
                    x = e;
                }
            }
            // With no hole cells, no void mesh is made.
            if (verts.Count > 0) EndPortalSurface.Make(transform, "Void", verts.ToArray(), tris.ToArray(), seen);
        }

        // ── the torn surface: one texture over a mesh on the survey grid ──
        void Paint(bool[,] hole, int w, int h, System.Random rng)
        {
            // Row-major, bottom row first, matching SetPixels32; untouched cells stay (0, 0, 0,
            // 0), fully transparent.
            var px = new Color32[w * h];
            var crown = new List<Vector2Int>();                 // cells directly bordering the hole
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (hole[x, y]) continue;
                    int far = Far(hole, x, y, w, h);            // distance to the hole, capped at 3
                    var r = rng.NextDouble();
                    if (far == 1)
                    {
                        crown.Add(new Vector2Int(x, y));
                        // Odds for a rim cell: Leak1 4%, Leak0 11%, Obs2 15%, Obs3 6%, Obs1 64%.
                        px[y * w + x] = r < 0.04 ? Leak1 : r < 0.15 ? Leak0 : r < 0.3 ? Obs2 : r < 0.36 ? Obs3 : Obs1;
                    }
                    else if (far == 2 && r < 0.5) px[y * w + x] = r < 0.2 ? Obs1 : Obs0;
                }
            // Draws 5 to 7 cracks.
            int n = 5 + rng.Next(3);                            // few long lines, not a bush at every corner
            float first = (float)rng.NextDouble() * Mathf.PI * 2f;
            for (int i = 0; i < n && crown.Count > 0; i++)
            {
                // Each crack starts at the rim cell that lies furthest out in its direction.
                float way = first + ((i + (float)rng.NextDouble() * 0.6f - 0.3f) / n) * Mathf.PI * 2f;
                var dirW = new Vector2(Mathf.Cos(way), Mathf.Sin(way));
                var src = crown[0];
                float best = float.MinValue;
                foreach (var cc in crown)
                {
                    var off = new Vector2(cc.x + 0.5f - w * 0.5f, cc.y + 0.5f - h * 0.5f);
                    // Alignment with the direction (weight 4) dominates; the small bonus of 0.02
                    // per cell of distance favours outer cells among similar angles.
                    float s = Vector2.Dot(off.normalized, dirW) * 4f + off.magnitude * 0.02f;
                    if (s > best) { best = s; src = cc; }
                }
                px[src.y * w + src.x] = Leak2;
                // Each crack is 5 to 13 steps long and may branch.
                Crack(px, hole, w, h, src.x + 0.5f, src.y + 0.5f, way, 5 + rng.Next(9), rng, true);
            }
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "hnr_fracture" };
            tex.SetPixels32(px);
            // No mipmaps, and the CPU copy is released, so the texture cannot be read back
            // afterwards.
            tex.Apply(false, true);
            if (floor)
            {
                // Lamps-lit twin: the rim cells turn white
                var bright = (Color32[])px.Clone();
                foreach (var c in crown) bright[c.y * w + c.x] = new Color32(255, 255, 255, 255);
                litTex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "hnr_fracture_lit" };
                litTex.SetPixels32(bright);
                litTex.Apply(false, true);
            }
            // Queue 2999 draws just before the default transparent queue.
            mat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_fracture_rim", mainTexture = tex, renderQueue = 2999 };
            Vector2 lo = At(0, 0, w, h), hi = At(w, h, w, h);
            rimMesh = new Mesh { name = "hnr_fracture_rim" };
            int dcols = dep != null ? dep.GetLength(0) : 2, drows = dep != null ? dep.GetLength(1) : 2;
            // Both grids start from the same whole-cell extent, so lo matches depLo and the
            // vertices land on the survey points.
            var verts = new Vector3[dcols * drows];   // the survey's grid IS the mesh; a 2x2 quad is the full-size fallback
            var uvs = new Vector2[dcols * drows];
            for (int j = 0; j < drows; j++)
                for (int i = 0; i < dcols; i++)
                {
                    // The last column or row is clamped to the texture edge so UVs stay within 0
                    // to 1.
                    float x = dep != null ? Mathf.Min(lo.x + i * DepStep, hi.x) : (i == 0 ? lo.x : hi.x);
                    float y = dep != null ? Mathf.Min(lo.y + j * DepStep, hi.y) : (j == 0 ? lo.y : hi.y);
                    verts[j * dcols + i] = new Vector3(x, y, DepthAt(new Vector2(x, y)) + 0.018f);
                    uvs[j * dcols + i] = new Vector2((x - lo.x) / (hi.x - lo.x), (y - lo.y) / (hi.y - lo.y));
                }
            var tri = new List<int>((dcols - 1) * (drows - 1) * 6);
            for (int j = 0; j < drows - 1; j++)
                for (int i = 0; i < dcols - 1; i++)
                {
                    int a = j * dcols + i;
                    // Two triangles per grid cell over corners a, a+1, a+dcols+1 and a+dcols.
                    tri.AddRange(new[] { a, a + 1, a + dcols + 1, a, a + dcols + 1, a + dcols });
                }
            rimMesh.vertices = verts;
            rimMesh.uv = uvs;
            rimMesh.triangles = tri.ToArray();
            rimMesh.RecalculateBounds();
            var rimGo = new GameObject("Rim") { layer = seen };
            rimGo.transform.SetParent(transform, false);
            rimGo.AddComponent<MeshFilter>().sharedMesh = rimMesh;
            var rimR = rimGo.AddComponent<MeshRenderer>();
            rimR.sharedMaterial = mat;
            rimR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rimR.receiveShadows = false;
        }

        /// <summary>
        /// Chebyshev distance to the nearest hole cell in a 5x5 window, with 3 for none; a hole at
        /// (dx 1, dy -2) gives 2.
        /// </summary>
        static int Far(bool[,] hole, int x, int y, int w, int h)
        {
            int best = 3;
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    int tx = x + dx, ty = y + dy;
                    if (tx >= 0 && ty >= 0 && tx < w && ty < h && hole[tx, ty])
                        best = Mathf.Min(best, Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)));
                }
            return best;
        }

        /// <summary>
        /// Random walk in unit steps. Each step pulls the heading 35% back toward `way` and adds up
        /// to ±0.65 rad of jitter. The walk stops on leaving the grid or reaching a hole cell.
        /// </summary>
        static void Crack(Color32[] px, bool[,] hole, int w, int h, float x, float y, float way, int len, System.Random rng, bool branch)
        {
            float a = way;
            for (int s = 0; s < len; s++)
            {
                a = Mathf.LerpAngle(a * Mathf.Rad2Deg, way * Mathf.Rad2Deg, 0.35f) * Mathf.Deg2Rad
                    + ((float)rng.NextDouble() - 0.5f) * 1.3f;
                x += Mathf.Cos(a);
                y += Mathf.Sin(a);
                int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
                if (xi < 0 || yi < 0 || xi >= w || yi >= h || hole[xi, yi]) return;
                // The first two pixels are Leak0, the last two Tip, the rest Obs0; a walk may
                // repaint rim cells it crosses.
                px[yi * w + xi] = s < 2 ? Leak0 : s < len - 2 ? Obs0 : Tip;
                // Only cracks of 8 or more steps may branch: once, at the midpoint, with a 60%
                // chance, ±0.9 rad to the side and half the length, and the branch itself never
                // branches.
                if (branch && s == len / 2 && len > 7 && rng.NextDouble() < 0.6)
                    Crack(px, hole, w, h, x, y, way + (rng.Next(2) * 2 - 1) * 0.9f, len / 2, rng, false);
            }
        }

        void Update()
        {
            // Sparks run for the machine tear and the rift, never for plain floor tears.
            if ((floor && !rift) || inside == null || inside.Length == 0) return;
            tickClock += Time.deltaTime;
            if (tickClock < 0.05f) return;
            // Ticks every 0.05 s; a backlog over 0.1 s is dropped instead of caught up.
            tickClock = tickClock > 0.1f ? 0f : tickClock - 0.05f;
            var p = ENT_Player.playerObject;
            float range = rift ? 60f : 16f;
            if (p == null || (p.transform.position - transform.position).sqrMagnitude > range * range) return;
            for (int i = 0; i < (rift ? 6 : 2); i++)   // glowing sparks over the opening
            {
                // A random effect from Generic indexes 0 to 7; if it returns none, the whole tick
                // stops.
                var s = HerobrineFX.Generic(UnityEngine.Random.Range(0, 8));
                if (s == null) return;
                var o = inside[UnityEngine.Random.Range(0, inside.Length)];
                // Sparks start 0.03 in front of the surface at a random hole cell and move mostly
                // outward (+Z 0.2 to 0.9), scaled by 1.25.
                var wp = transform.TransformPoint(new Vector3(o.x, o.y, DepthAt(o) + 0.03f));
                var vel = transform.TransformVector(new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f),
                    UnityEngine.Random.Range(-0.5f, 0.3f), UnityEngine.Random.Range(0.2f, 0.9f)) * 1.25f);
                MCParticles.Portal(s, wp, vel);
            }
        }

        void OnDestroy()
        {
            // Frees the material, the textures and the rim mesh that Paint created.
            if (mat != null) Destroy(mat);
            if (tex != null) Destroy(tex);
            if (litTex != null) Destroy(litTex);
            if (rimMesh != null) Destroy(rimMesh);
        }

        /// <summary>
        /// Clicks are offered only when Dungeon.CanEnter allows entry and no MinerInvUI is open.
        /// </summary>
        public bool CanInteract(Interaction info) => Dungeon.CanEnter(out _) && !MinerInvUI.AnyOpen;

        /// <summary>
        /// Interact repeats the same check before entering.
        /// </summary>
        public void Interact(Clickable.InteractionInfo info) { if (Dungeon.CanEnter(out _) && !MinerInvUI.AnyOpen) Dungeon.Enter(Key()); }
        string Key()
        {
            try   // identifies this hole: which level it sits in and where, in that level's own space
            {
                // Key is level name, '#', then local position in tenths, rounded: (1.234, 0.5,
                // -2.06) gives "name#12,5,-21".
                var lv = MCWorld.LevelParent(transform.position, out string level);
                var lp = lv != null ? lv.InverseTransformPoint(transform.position) : transform.position;
                return level + "#" + Mathf.RoundToInt(lp.x * 10) + "," + Mathf.RoundToInt(lp.y * 10) + "," + Mathf.RoundToInt(lp.z * 10);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[fracture] which: " + e.Message); return "fracture"; }
        }

        public GameObject GetGameObject() => gameObject;
        public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
    }
}
