/*
 * Replaces the manhole hatch of each bazaar entrance a level builds with a hinged iron trapdoor
 * whose chamber loader opens a generated void chamber, and adds console commands that open that
 * chamber, or a unit room, straight away. A Harmony postfix on level initialisation walks each
 * chamber loader up to an entrance ancestor and calls Convert once per entrance. Convert loads the
 * art lazily through Load, points the loader at a shared inactive chamber prefab, builds the door
 * with Door and gives it a nearby lightmap. Islands and CaveIsland turn a seed into a byte voxel
 * grid of rock, returned with its offset and key distances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using DG.Tweening;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

/// The bazaar door: the level's bazaar entrance gets an iron trapdoor in place of its
/// manhole hatch, leading into a generated void chamber; console commands lead there too.
internal static class HnrBazaar
{
    internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "hnr_bazaar");

    private static Texture2D trapTex;
    private static Mesh trapMesh;
    private static Material trapMat, stoneMat;
    internal static Material StoneMat => stoneMat;
    /// <summary>
    /// Filled by Load in index order from portal_00 upward, stopping at the first missing file, so
    /// a gap ends the sequence: portal_00 to portal_02 present and portal_03 missing gives three
    /// frames.
    /// </summary>
    private static readonly List<Texture2D> portalFrames = [];
    internal static List<Texture2D> PortalFrames => portalFrames;

    /// <summary>
    /// trapMat is the loaded flag and is set only after both textures and the world material were
    /// found, so a failed load returns false and is retried on every later call.
    /// </summary>
    private static bool Load()
    {
        if (trapMat) return true;
        trapTex = MinerPickaxe.Load(Path.Combine(Dir, "iron_trapdoor.png"));
        var stone = MinerPickaxe.Load(Path.Combine(Dir, "stone.png"));
        if (!trapTex || !stone || !MCItems.WorldMat) { Plugin.Log.LogWarning("[bazaar] art missing (iron_trapdoor, stone)"); return false; }
        trapMesh = MinerPickaxe.BuildVoxelMesh(trapTex, 0);
        // Sounds load asynchronously, so OpenSounds stays empty until the coroutine ends, and
        // stays empty for good if there is no plugin instance.
        if (Plugin.Instance) Plugin.Instance.StartCoroutine(LoadSounds());
        trapMat = MCItems.TexturedMat(trapTex, false);
        stoneMat = MCItems.TexturedMat(stone, false);
        for (var i = 0; ; i++)
        {
            var f = MinerPickaxe.Load(Path.Combine(Dir, $"portal_{i:00}.png"));
            if (!f) break;
            portalFrames.Add(f);
        }
        return true;
    }

    /// <summary>
    /// Replaced as a whole when LoadSounds finishes; readers must cope with an empty array.
    /// </summary>
    internal static AudioClip[] OpenSounds = [];
    private static IEnumerator LoadSounds()
    {
        var got = new List<AudioClip>();
        // Tries trapdoor_open1 to trapdoor_open4, skipping missing files and failed requests, so
        // the array holds zero to four clips in number order.
        for (var i = 1; i <= 4; i++)
        {
            var path = Path.Combine(Dir, $"trapdoor_open{i}.ogg");
            if (!File.Exists(path)) continue;
            using var r = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
            yield return r.SendWebRequest();
            if (r.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(r));
        }
        OpenSounds = got.ToArray();
    }

    // the level path: swap the entrance's manhole hatch for our door
    private static void Convert(Transform entrance, int levelSeed)
    {
        if (!Load()) return;
        var hatch = entrance.Find("Prop_ManholeHatch_01");
        var lid = hatch != null ? hatch.GetComponentInChildren<UT_ChamberLoader>(true) : null;
        var prop = hatch != null ? hatch.GetComponent<MeshFilter>() : null;
        // A loader that already carries a BazaarDoor is left alone, which keeps a second call on
        // the same entrance from adding a second door.
        if (!lid || !prop || !prop.sharedMesh || lid.GetComponent<BazaarDoor>()) return;

        // The level path keeps the chamber on exit, whereas the console path sets
        // destroyChamberOnExit only for the unit room.
        lid.chambers = [Prefab()];
        lid.destroyChamberOnExit = false;
        var door = lid.gameObject.AddComponent<BazaarDoor>();
        door.levelSeed = levelSeed;

        // hide the hatch's own mesh
        var hide = hatch.GetComponent<MeshRenderer>();
        if (hide) hide.enabled = false;

        // the door's facing from the hatch mesh's thinnest axis, turned away from a wall
        // if there is one on that side and not on the other
        var sb = prop.sharedMesh.bounds; var bs = sb.size;
        // Picks the mesh's thinnest axis, preferring x then y on ties; a size of (1.2, 0.1, 1.2)
        // gives a0 = 1, so bv is up and other is right.
        int a0 = bs.x <= bs.y && bs.x <= bs.z ? 0 : bs.y <= bs.z ? 1 : 2;
        var bv = a0 == 0 ? Vector3.right : (a0 == 1 ? Vector3.up : Vector3.forward);
        // other is forward only when the thin axis is x, so it is never parallel to bv; with bv up
        // and other right, cross comes out as back (0, 0, -1).
        var other = a0 == 0 ? Vector3.forward : Vector3.right;
        var cross = Vector3.Cross(bv, other);
        var centre = hatch.TransformPoint(sb.center);
        // Looks 0.8 units from the hatch centre, ignoring triggers and the entrance's own
        // colliders.
        bool Wall(Vector3 dir)
        {
            foreach (var h in Physics.RaycastAll(centre, dir, 0.8f, ~0, QueryTriggerInteraction.Ignore))
                if (h.collider && !h.collider.transform.IsChildOf(entrance)) return true;
            return false;
        }
        var worldBv = hatch.TransformDirection(bv).normalized;
        // Flips only when exactly one side is blocked; both or neither blocked keep the mesh's own
        // axis.
        if (Wall(worldBv) && !Wall(-worldBv)) bv = -bv;

        // the access button: its layer goes to the door
        var headUp = hatch.Find("Access_Button");
        // buttonLayer is static and read by Door for the leaf's layer, so it must be set before
        // Door is called; a hatch without a button leaves the previous hatch's value, or 0.
        if (headUp) buttonLayer = headUp.gameObject.layer;

        var bvW = hatch.TransformDirection(bv).normalized;
        var otherW = hatch.TransformDirection(cross).normalized;
        // bvW points out of the door face, otherW runs along it and crossW completes the frame
        // used to place the probes.
        var crossW = Vector3.Cross(otherW, bvW).normalized;
        // probe the centre and four corners for the surface under the hatch and set the
        // door just above the highest one found
        float off = -bs[a0] * 0.5f * Mathf.Abs(hatch.lossyScale[a0]);
        bool inset = false;
        foreach (var q in new[] { Vector2.zero, new(-1, -1), new(1, -1), new(-1, 1), new(1, 1) })
        {
            // Each probe starts 0.3 above the hatch along bvW, at the centre or 0.625 out along
            // both face axes, and casts 2.3 units back down.
            var o = centre + (crossW * q.x + otherW * q.y) * 0.625f + bvW * 0.3f;
            float hit = float.MaxValue;
            foreach (var h in Physics.RaycastAll(o, -bvW, 2.3f, ~0, QueryTriggerInteraction.Ignore))
                if (h.collider && !h.collider.transform.IsChildOf(entrance) && h.distance < hit) hit = h.distance;
            if (hit == float.MaxValue) continue;
            // cover is the surface height relative to the centre along bvW: a hit at 0.35 gives
            // -0.05.
            float cover = 0.3f - hit;
            // The first hit replaces the default depth and later hits keep the largest, so the
            // door rests on the highest surface found.
            if (!inset || cover > off) off = cover;
            inset = true;
        }
        var mid = centre + bvW * off;
        var cont = new GameObject("HNR_BazaarDoor").transform;
        cont.SetParent(hatch, true);
        // The door sits a hair above the found surface, facing along bvW, with other's world
        // direction as its up.
        cont.SetPositionAndRotation(
            mid + bvW * 0.003f,
            Quaternion.LookRotation(bvW, hatch.TransformDirection(other)));
        // undo the hatch's scale so the door keeps its own size
        cont.localScale = new Vector3(1f / hatch.lossyScale.x, 1f / hatch.lossyScale.y, 1f / hatch.lossyScale.z);
        // Door returns the leaf, which is a child of the Hinge under cont, so
        // slab.transform.parent is the hinge.
        var slab = Door(cont, 1.25f, 1.25f);
        BorrowLight(slab.GetComponent<MeshRenderer>(), hatch, entrance);
        var btn = headUp ? headUp.GetComponent<CL_Button>() : null;
        // The leaf is linked to the hatch's own button, and that button's press sound is cleared.
        if (btn) { slab.AddComponent<DoorButton>().target = btn; btn.pressSound = null; }
        // This is the BazaarDoor added earlier in this method, now given the hinge that turns the
        // leaf.
        lid.GetComponent<BazaarDoor>().hinge = slab.transform.parent.GetComponent<TrapdoorHinge>();
        Plugin.Log.LogInfo($"[bazaar] a door ({entrance.name}, level seed {levelSeed})");
    }

    /// <summary>
    /// Gives the door the lightmap of the nearest lightmapped renderer under the hatch; the
    /// entrance is searched only when the hatch has none.
    /// </summary>
    private static void BorrowLight(MeshRenderer mine, Transform hatch, Transform entrance)
    {
        if (mine == null) return;
        Renderer best = null; float bestD = float.MaxValue;
        foreach (var anchor in new[] { hatch, entrance })
        {
            if (anchor == null) continue;
            foreach (var r in anchor.GetComponentsInChildren<Renderer>(true))
            {
                // Skips the door itself, renderers without a lightmap or with index 65534 and
                // above, and anything under the leaf's parent.
                if (r == mine || r.lightmapIndex < 0 || r.lightmapIndex >= 65534 || r.transform.IsChildOf(mine.transform.parent)) continue;
                // Squared distance from the door to the closest point of the renderer's bounds, 0
                // when the door is inside them.
                float dist = (r.bounds.ClosestPoint(mine.transform.position) - mine.transform.position).sqrMagnitude;
                if (dist < bestD) { bestD = dist; best = r; }
            }
            if (best != null) break;
        }
        if (best == null)
        {
            Plugin.Log.LogInfo("[bazaar] the door: nothing lightmapped near to take its light from");
            return;
        }
        var mf = mine.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null) return;
        // The shared voxel mesh is copied so other doors keep their mesh; zero uv2 on every vertex
        // makes the whole door read one lightmap point.
        var mesh = UnityEngine.Object.Instantiate(mf.sharedMesh);
        mesh.name = "hnr_bazaar_door_lit";
        mesh.uv2 = new Vector2[mesh.vertexCount];
        mf.sharedMesh = mesh;
        var lm = best.lightmapScaleOffset;
        mine.lightmapIndex = best.lightmapIndex;
        // Zero scale with the offset at the middle of the donor's lightmap rectangle gives flat
        // light from its centre: lm = (0.25, 0.25, 0.5, 0) gives an offset of (0.625, 0.125).
        mine.lightmapScaleOffset = new Vector4(0f, 0f, lm.z + lm.x * 0.5f, lm.w + lm.y * 0.5f);
        Plugin.Log.LogInfo($"[bazaar] the door lit as {best.name} (lightmap {best.lightmapIndex})");
    }

    // the door itself: a hinged iron trapdoor with the portal picture behind it
    internal static int buttonLayer;
    /// <summary>
    /// Builds a Hinge at the top edge, the iron leaf hanging from it and a portal quad behind it,
    /// all under parent; only the leaf is returned.
    /// </summary>
    internal static GameObject Door(Transform parent, float w, float h)
    {
        // For the 1.25 square door this is about 0.234.
        float t = Mathf.Min(w, h) * 3f / 16f;       // the trapdoor's thickness

        // the hinge sits on the face's top edge
        var hinge = new GameObject("Hinge");
        hinge.transform.SetParent(parent, false);
        hinge.transform.localPosition = new Vector3(0f, h * 0.5f, 0f);
        hinge.AddComponent<TrapdoorHinge>();

        // the iron trapdoor: the voxel mesh of its texture, tagged as a button
        var leaf = new GameObject("IronTrapdoor");
        leaf.transform.SetParent(hinge.transform, false);
        // Dropping the leaf back by h/2 puts its face centre on the parent's origin, and it is
        // pushed half its thickness along z.
        leaf.transform.localPosition = new Vector3(0f, -h * 0.5f, t * 0.5f);
        leaf.transform.localScale = new Vector3(w, h, 3f * Mathf.Min(w, h));
        leaf.layer = buttonLayer;
        leaf.AddComponent<MeshFilter>().sharedMesh = trapMesh;
        leaf.AddComponent<MeshRenderer>().sharedMaterial = trapMat;
        // The collider's z size of 1/16 times the leaf's z scale of 3 × min(w, h) equals the
        // thickness t.
        leaf.AddComponent<BoxCollider>().size = new Vector3(1, 1, 1f / 16);
        leaf.AddComponent<ObjectTagger>().tags = ["Button"];

        // the portal picture behind it
        var glass = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // DestroyImmediate removes the quad's collider at once, so the portal has none.
        UnityEngine.Object.DestroyImmediate(glass.GetComponent<Collider>());
        glass.name = "Portal";
        glass.transform.SetParent(parent, false);
        // The portal sits 0.6/16 of the smaller side along z, inside the leaf's 3/16 span, and is
        // turned 180° about y.
        glass.transform.localPosition = new Vector3(0f, 0f, Mathf.Min(w, h) * 0.6f / 16f);
        glass.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        glass.transform.localScale = new Vector3(w, h, 1f);
        glass.layer = parent.gameObject.layer;
        glass.AddComponent<PortalFX>();
        return leaf;
    }

    // the chamber prefabs, kept under an inactive holder
    private static M_Chamber prefab;
    private static M_Chamber unitPrefab;
    private static GameObject holder;

    /// <summary>
    /// Both prefabs are built on first use and reused by every later loader.
    /// </summary>
    private static M_Chamber Prefab() => prefab ? prefab : (prefab = Make("HNR_Bazaar_Void"));
    internal static M_Chamber UnitPrefab()
    {
        if (unitPrefab) return unitPrefab;
        unitPrefab = Make("HNR_Unit_Void");
        // The unit prefab differs from the bazaar prefab only by this UnitRoom component.
        unitPrefab.gameObject.AddComponent<UnitRoom>();
        return unitPrefab;
    }

    // the rock under the door: a lobed outline filled solid downward, thickest in the
    // middle, with a raised rim on the side facing away from the door, a few blocks
    // stepping off that rim and single blocks beside it
    private static void CaveIsland(byte[,,] g, System.Random rnd, int salt, float ra, int ox, int oy, int oz)
    {
        // Grid cells are world positions minus the offsets (ox, oy, oz); Put and At do that
        // translation and clip to the grid.
        int sx = g.GetLength(0), sy = g.GetLength(1), sz = g.GetLength(2);
        float fm1 = (float)rnd.NextDouble() * 6.28f;
        float fm2 = (float)rnd.NextDouble() * 6.28f;
        float fm3 = (float)rnd.NextDouble() * 6.28f;
        // depth is 4 or 5, since Next(0, 2) returns 0 or 1.
        int depth = 4 + rnd.Next(0, 2);
        var up = new int[sx, sz];
        // Each k reads a separate Perlin field, shifted by the salt and the layer.
        float H(float u, float v, int k) => Mathf.PerlinNoise(u + salt % 97 + k * 31.7f, v + salt % 89 + k * 17.3f);
        // Sampling around a circle of radius s makes the value wrap smoothly with the angle.
        float Ang(float th, int k, float s) => H(Mathf.Cos(th) * s + 50f, Mathf.Sin(th) * s + 50f, k);
        // the body and its raised rim
        for (int px = 0; px < sx; px++) for (int pz = 0; pz < sz; pz++)
        {
            int x = px + ox, z = pz + oz;
            if (z > 7) continue;
            float r = Mathf.Sqrt(x * x + z * z), a = Mathf.Atan2(x, z);
            float blob = 0.65f * Mathf.Sin(2 * a + fm1) + 0.45f * Mathf.Sin(3 * a + fm2) + 0.30f * Mathf.Sin(5 * a + fm3) + (Ang(a, 0, 2.5f) - 0.5f) * 1.2f;
            // Shape noise is damped to 0.45 on the +z side, so the outline is rounder there.
            float radius = ra + blob * (z > 0 ? 0.45f : 1f);
            // The origin column is always kept, even if the outline misses it.
            if (r > radius && !(x == 0 && z == 0)) continue;
            float frac = 1f - Mathf.Min(1f, r / radius) * Mathf.Min(1f, r / radius);
            // frac is 1 at the centre and 0 at the edge; at the centre with depth 4 and noise 0.5
            // this gives h = 4.
            int h = 1 + Mathf.RoundToInt((depth - 1) * Mathf.Pow(frac, 0.7f) + (H(x * 0.5f, z * 0.5f, 1) - 0.5f) * 2f);
            float spur = H(x * 0.9f, z * 0.9f, 2);
            if (spur > 0.66f && frac > 0.2f) h += 1 + Mathf.RoundToInt((spur - 0.66f) * 14f);
            h = Mathf.Clamp(h, 1, 8);
            for (int k = -h; k <= -1; k++) Put(x, k, z);   // solid below the floor
            // lean is 1 straight toward -z and -1 toward +z; the rim only rises where lean is at
            // least -0.2 and within lap of the edge.
            float lean = r > 0.01f ? -z / r : 0f;
            float lap = 1.1f + Ang(a, 3, 1.6f) * 2f;     // how far in from the edge the rim reaches
            if (lean < -0.2f || r < radius - lap) continue;
            int hUp = Mathf.RoundToInt(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.2f, 0.8f, lean)) * (4f + Ang(a, 4, 2.4f) * 3f) + (H(x * 0.8f, z * 0.8f, 5) - 0.5f) * 1.8f);
            if (r > radius - 0.7f && H(x * 1.3f, z * 1.3f, 6) > 0.6f) hUp--;
            // The centre strip on the -z side always rises at least 4 blocks.
            if (Mathf.Abs(x) <= 1 && z < 0) hUp = Mathf.Max(hUp, 4);
            hUp = Mathf.Clamp(hUp, 0, 6);
            for (int k = 0; k < hUp; k++) Put(x, k, z);
            // up keeps the rim heights for the two later passes.
            up[px, pz] = hUp;
        }
        // steps off the rim's inner side
        for (int px = 0; px < sx; px++) for (int pz = 0; pz < sz; pz++)
        {
            int x = px + ox, z = pz + oz;
            // Only floor cells with rock under them, no rim and not the origin can take a step.
            if (up[px, pz] > 0 || !At(x, -1, z) || (x == 0 && z == 0)) continue;
            float r = Mathf.Sqrt(x * x + z * z);
            if (r < 0.01f) continue;
            // The neighbour one step further out along the radius decides the step's height.
            int nx = x + Mathf.RoundToInt(x / r), nz = z + Mathf.RoundToInt(z / r);
            int hUp = nx - ox >= 0 && nx - ox < sx && nz - oz >= 0 && nz - oz < sz ? up[nx - ox, nz - oz] : 0;
            if (hUp < 4 || -z / r <= 0.35f || H(x * 0.7f, z * 0.7f, 7) <= 0.42f) continue;
            // The step is one block below the rim top; the cell one step inward may get a second
            // block when the rim is 5 or more high.
            Put(x, hUp - 1, z);
            int ex = x - Mathf.RoundToInt(x / r), ez = z - Mathf.RoundToInt(z / r);
            if (hUp >= 5 && H(ex * 0.7f, ez * 0.7f, 8) > 0.6f && (ex != 0 || ez != 0)) Put(ex, hUp - 1, ez);
        }
        // single blocks on the floor next to the rim
        for (int px = 0; px < sx; px++) for (int pz = 0; pz < sz; pz++)
        {
            int x = px + ox, z = pz + oz;
            // The centre strip |x| ≤ 1 gets no single blocks, and a block needs a rim cell as a
            // 4-neighbour.
            if (up[px, pz] > 0 || !At(x, -1, z) || Mathf.Abs(x) <= 1 || H(x * 1.1f, z * 1.1f, 9) <= 0.58f) continue;
            bool touching = (px + 1 < sx && up[px + 1, pz] > 0) || (px > 0 && up[px - 1, pz] > 0) || (pz + 1 < sz && up[px, pz + 1] > 0) || (pz > 0 && up[px, pz - 1] > 0);
            if (touching) Put(x, 0, z);
        }
        void Put(int wx, int y, int wz)
        {
            int px = wx - ox, py = y - oy, pz = wz - oz;
            if (px >= 0 && py >= 0 && pz >= 0 && px < sx && py < sy && pz < sz) g[px, py, pz] = 1;
        }
        bool At(int wx, int y, int wz)
        {
            int px = wx - ox, py = y - oy, pz = wz - oz;
            return px >= 0 && py >= 0 && pz >= 0 && px < sx && py < sy && pz < sz && g[px, py, pz] != 0;
        }
    }

    // The void's rock in voxels, with the grid's offset and the layout's key distances.
    internal static byte[,,] Islands(int seed, out int x0, out int y0, out int z0, out float farZ, out float exitZ, out int bTop, out float splitZ)
    {
        // The grid depends only on the seed and the order of rnd draws; adding or moving a draw
        // changes every later value.
        var rnd = new System.Random(seed);
        float R() => (float)rnd.NextDouble();
        // Ranges: ra 3.2–3.8, rb 5.8–6.8, rc 4.4–5.2, rd 3–4.
        float ra = 3.2f + R() * 0.6f, rb = 5.8f + R() * 1f, rc = 4.4f + R() * 0.8f;
        float rd = 3f + R() * 1f;
        // ra 3.5, rd 3.5 and rc 4.8 give off = 12.
        float off = Mathf.Round(ra + rd + rc);          // B at +z past the rock
        bTop = rnd.Next(0, 2);
        farZ = off;
        splitZ = ra + rd * 0.5f;
        // World (0, 0, 0) is grid cell (9, 9, 7).
        x0 = -9; y0 = -9; z0 = -7;
        const int sx = 19, sy = 17;
        // With off 12 and rc 4.8 the grid is ceil(16.8) + 10 = 27 cells deep.
        int sz = Mathf.CeilToInt(off + rc) + 10;
        var g = new byte[sx, sy, sz];
        int salt = rnd.Next();
        CaveIsland(g, rnd, salt, ra, -9, -9, -7);
        // The second island is centred at z = off with radii rb in x and rc in z, its top at -1 or
        // 0, and is 5 or 6 layers deep.
        Island(0f, off, rb, rc, -1 + bTop, 5 + rnd.Next(0, 2));
        void Island(float cx, float cz, float rx, float rz, int top, int depth)
        {
            for (int d = 0; d < depth; d++)
            {
                float f = d / (float)depth;
                // Layers narrow downward: s is 1 on top and 0.376 at f = 0.8.
                float s = 1f - f * f * 0.85f - f * 0.1f;    // the under of a layer
                for (int px = 0; px < sx; px++) for (int pz = 0; pz < sz; pz++)
                {
                    float u = (px - 9 + 0.5f - cx) / (rx * s), v = (pz - 7 + 0.5f - cz) / (rz * s);
                    // Noise loosens the ellipse edge, by 0.35 on the top layer and 0.6 below, and
                    // d*7 shifts the noise per layer.
                    if (u * u + v * v > 1f + Wobble(px, pz + d * 7) * (d == 0 ? 0.35f : 0.6f)) continue;
                    int py = top - d + 9;
                    if (py < 0 || py >= sy) continue;
                    g[px, py, pz] = 1;
                }
            }
        }
        // B's bed
        for (int x = -4; x <= 3; x++) for (int z = (int)off - 4; z <= (int)off + 1; z++)
            for (int y = -2 + bTop; y <= -1 + bTop; y++)
                if (x - x0 >= 0 && x - x0 < sx && z - z0 >= 0 && z - z0 < sz && y - y0 >= 0 && y - y0 < sy)
                    g[x - x0, y - y0, z - z0] = 1;
        g[9, 8, 7] = 1;                                  // the step out of the door
        // Clears world y 0 to 2 above the step.
        for (int y = 0; y <= 2; y++) g[9, y - y0, 7] = 0;    // headroom above it
        exitZ = -1.6f;
        // Scans the world x = 0, y = 0 column from z = -1 toward -7 and takes the first rock's z +
        // 0.5; without rock it stays -1.6.
        for (int z = -1; z >= -7; z--) if (g[9, 9, z - z0] == 1) { exitZ = z + 0.5f; break; }
        // Ranges from -0.45 to 0.45.
        float Wobble(int x, int z) => Mathf.PerlinNoise((x + salt % 97) * 0.45f, (z + salt % 89) * 0.45f) * 0.9f - 0.45f;
        return g;
    }

    private static M_Chamber Make(string name)
    {
        // The holder is inactive and survives scene loads, so prefabs under it stay inactive and
        // live.
        if (!holder) { holder = new GameObject("HNR_Bazaar_Prefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.SetActive(false);
        var spawn = new GameObject("Player Spawn").transform;
        spawn.SetParent(go.transform, false);
        spawn.localPosition = Vector3.up * 0.05f;
        spawn.localRotation = Quaternion.identity;
        var ch = go.AddComponent<M_Chamber>();
        ch.playerSpawn = spawn;
        go.AddComponent<BazaarVoid>();
        return ch;
    }

    // an ENV_Bazaar_Entrance the level gen builds gets the door in place of its manhole
    [HarmonyPatch(typeof(M_Level), nameof(M_Level.Initialize))]
    private static class LevelPatch
    {
        /// <summary>
        /// Runs after M_Level.Initialize with its seed, and only during a run where HnrMachines.Run
        /// is set.
        /// </summary>
        private static void Postfix(M_Level __instance, int seed)
        {
            try
            {
                if (!HnrMachines.Run || !__instance) return;
                var root = __instance.transform;
                HashSet<Transform> seen = null;
                foreach (var lid in __instance.GetComponentsInChildren<UT_ChamberLoader>(true))
                {
                    // Climbs from each loader to the level root and converts the first ancestor
                    // named ENV_Bazaar_Entrance; seen keeps an entrance holding several loaders
                    // from being converted twice.
                    for (var t = lid ? lid.transform : null; t && t != root; t = t.parent)
                    {
                        if (!t.name.StartsWith("ENV_Bazaar_Entrance", StringComparison.Ordinal)) continue;
                        seen ??= [];
                        if (!seen.Add(t)) break;
                        Convert(t, seed);
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[bazaar] level: " + e); }
        }
    }

    // the test console: straight into the chamber
    [HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.InitializeCommands))]
    private static class Commands
    {
        private static void Postfix()
        {
            try
            {
                CommandConsole.AddCommand("hnr-bazaar", _ => Into(false), true);
                CommandConsole.AddCommand("hnr-unitroom", _ => Into(true), true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[bazaar] console: " + e.Message); }
        }

        private static void Into(bool unit)
        {
            var p = ENT_Player.playerObject;
            // Needs a player, a run where HnrMachines.Run is set, and loaded art.
            if (!p || !HnrMachines.Run || !Load()) { CommandConsole.Log("Only in a Herobrine Not Removed run."); return; }
            if (BazaarVoid.Inside) { CommandConsole.Log("Not from inside a bazaar."); return; }
            // A fresh loader object at the player's position; the unit room is destroyed on exit
            // and the bazaar kept.
            var go = new GameObject(unit ? "HNR_UnitDoor_Console" : "HNR_BazaarDoor_Console");
            go.transform.position = p.transform.position;
            var lid = go.AddComponent<UT_ChamberLoader>();
            lid.chambers = [unit ? UnitPrefab() : Prefab()];
            lid.destroyChamberOnExit = unit;
            lid.hideWorldOnLoad = true;
            lid.teleportPlayerToChamberSpawn = true;
            lid.enterEvent = new UnityEngine.Events.UnityEvent();
            lid.enterEvent.AddListener(() => CL_UIManager.instance?.FlashVignette("fade"));
            lid.leaveEvent = new UnityEngine.Events.UnityEvent();
            var door = go.AddComponent<BazaarDoor>();
            // A seed from the tick count gives each console door a different layout.
            door.levelSeed = new System.Random(Environment.TickCount).Next();
            // The chamber is entered at once instead of waiting for the door.
            lid.EnterChamber();
            CommandConsole.Log(unit ? "Into his room." : "Into a bazaar's void.");
        }
    }
}
